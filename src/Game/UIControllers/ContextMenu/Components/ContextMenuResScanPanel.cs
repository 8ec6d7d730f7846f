/*
 * Shows a scan button for a planet base and, once pressed or triggered by the resource-scan key,
 * sends one resource info query for that base's player id. Visibility is switched through widget
 * alpha across three containers: resources, scan button and the in-progress scan view.
 */
namespace Game.UIControllers.ContextMenu.Components
{
	using UnityEngine;
	
	using global::Game.Controllers.Meta.Planet;
	using global::Game.Entity;

    public class ContextMenuResScanPanel : ContextMenuPanel
    {
        [SerializeField]
        UIWidget m_ResourceContainer;
        
        [SerializeField]
        UIWidget m_ScanButtonContainer;
        
        [SerializeField]
        UIWidget m_ScanContainer;
        
        /// <summary>
        /// Player id of the last base queried; a repeat request for the same id is ignored. Clear
        /// and Init reset it, LightClear does not, so a base scanned before a LightClear cannot be
        /// rescanned until a full Clear.
        /// </summary>
        string mLastScannedBase;
        
        public override int GetHeight() { return 30; }
        
        public override void Init(ContextMenuController c)
        {
            DisplayResources(false);
            mLastScannedBase = null;
            base.Init(c);
        }
            
        public override void Clear()
        {
			DisplayResources(false);
			mLastScannedBase = null;
			base.Clear();
        }
        
        public override void LightClear()
        {
            DisplayResources(false);
            base.LightClear();
        }

        public override bool TriggerContextMenuFromKey(int action)
        {
            // Consumes the key so the caller knows it was handled; any other action falls through
            // to the base, which returns false.
            if (action == (int)Lib.Engine.Event.InputManager.GameInputAction.ResourceScan)
            {
                StartScanRequest();
		  	    return true;
            }
            return base.TriggerContextMenuFromKey(action);
        }

        public void OnScanPressed()
        {
			StartScanRequest();
		}

        public void DisplayResources(bool showResources)
        {
			// The scan-in-progress view is always hidden here, so showing resources or resetting
			// both end a pending scan display.
			m_ResourceContainer.alpha = showResources ? 1 : 0;
			m_ScanButtonContainer.alpha = showResources ? 0 : 1;
			m_ScanContainer.alpha = 0;
        }

		private void StartScanRequest()
		{
			var objView = Lib.Core.Utils.Singleton<RootView>.Inst.ContextMenu.CurrentContextTarget() as PlanetBaseController;
			// Targets that are not planet bases are ignored.
			if (objView != null && objView.PlayerId != mLastScannedBase)
			{
				mLastScannedBase = objView.PlayerId;
				Lib.Core.Utils.Singleton<RootView>.Inst.BaseComms.InfoQuery(objView.PlayerId, "resources");
                m_ScanButtonContainer.alpha = 0;
                m_ScanContainer.alpha = 1;
			}
		}
    }
}
