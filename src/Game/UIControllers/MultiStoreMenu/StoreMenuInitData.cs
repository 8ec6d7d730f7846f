/*
 * Carries optional scroll and open target page types for the store menu, and refuses to load the
 * dialog while the base is in combat. In that case it shows a popup on the warning layer and
 * returns false; otherwise it defers to the base check.
 */
#region Using

using Game.Entity;

using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.UIManagement;

#endregion

namespace Game.UIControllers.MultiStoreMenu
{
    /// <summary>
    /// Init data for the store menu dialog.
    /// </summary>
    internal class StoreMenuInitData : DialogInitProperties
    {
        #region Fields

        /// <summary>
        /// Empty means no target; the controller tests with IsNullOrEmpty, so assigning null also
        /// means no target.
        /// </summary>
        private string storeMenuScrollTarget = string.Empty;
        private string storeMenuOpenTarget = string.Empty;

        #endregion

        #region Properties

        public string ScrollTarget { get { return this.storeMenuScrollTarget; } set { this.storeMenuScrollTarget = value; } }
        public string OpenTarget { get { return this.storeMenuOpenTarget; } set { this.storeMenuOpenTarget = value; } }

        #endregion // Properties

        #region DialogInitProperties

        public override bool CanLoadDialog()
        {
            if (Singleton<RootView>.Inst.BaseInCombat)
            {
                Singleton<GameEventManager>.Inst.AddPopupDialog("buaim", "/dialog.messagebox.buaim", null, string.Empty, string.Empty, "UIAssets/Prefabs/UI/Popups/GenericPopupDialog.prefab", RootView.LAYER_WARNING_DIALOGS, 0);
                return false;
            }

            return base.CanLoadDialog();
        }

        #endregion // DialogInitProperties
    }
}
