/*
 * Popup listing a mystery box's possible contents, opened either for an owned box through its
 * controller or for a bare box id. The controller form watches the controller's disposal to close
 * itself, takes the box id from the controller's "type.type" value and shows the open-box button.
 * The id form hides that button. Both forms set the context path to /objects.<id>, start the info
 * loader, and show the drop chance container only when a loot table path is given.
 */
#region Using

using Game.Controllers.Base;

using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Components;
using Lib.Engine.UIManagement;

using UnityEngine;

#endregion

namespace Game.UIControllers.MysteryBox
{
    /// <summary>
    /// Controller for an item info popup that lists the possible content of a mystery box.
    /// </summary>
    public sealed class MysteryBoxInfoPopup : DialogController
    {
        #region Fields

        [SerializeField]
        private ContextPathComponent m_ContextPath;
        [SerializeField]
        private MysteryBoxInfoLoader m_InfoLoader;
        [SerializeField]
        private GameObject m_OpenBoxButton;
        [SerializeField]
        private ContextPathComponent m_DropChanceContainer;

        /// <summary>
        /// Controller whose box the open button unboxes; it stays null when the popup is opened by
        /// id only.
        /// </summary>
        private MysteryBoxController mController; 
        #endregion // Fields

        public void Init(MysteryBoxController controller, string lootTablePath)
        {
            // A missing or disposed controller closes the popup at once, before any setup.
            if (Disposable.IsNullOrDisposed(controller))
            {
                Close();
                return;
            }
            
            // The previous controller is detached before being replaced, so its disposal no longer
            // closes this popup.
            UnregisterFromController();
            mController = controller;
            RegisterToControllerEvents();
            
            // The id-based Init hides the open button, so the button is shown again only after
            // that call returns.
            Init(controller.CurrentContext.GetValueOrElse("type.type", string.Empty), lootTablePath);

            if (m_OpenBoxButton != null)
            {
                m_OpenBoxButton.SetActive(true);
            }
        }

        public void Init(string mysteryBoxId, string lootTablePath)
        {
            if (m_OpenBoxButton != null)
            {
                m_OpenBoxButton.SetActive(false);
            }

            if (m_ContextPath != null)
            {
                // For example, an id of "box1" gives "/objects.box1".
                m_ContextPath.Path = StringUtil.EmptyStringBuilder.Append("/objects.").Append(mysteryBoxId).ToString();
            }

            if (m_InfoLoader != null)
            {
                m_InfoLoader.Init(mysteryBoxId);
            }

            // An empty loot table path hides the drop chance container instead of binding it.
            if (!string.IsNullOrEmpty(lootTablePath))
            {
                if (m_DropChanceContainer != null)
                {
                    m_DropChanceContainer.gameObject.SetActive(true);
                    m_DropChanceContainer.Path = lootTablePath;
                }
            }
            else if (m_DropChanceContainer != null)
            {
                m_DropChanceContainer.gameObject.SetActive(false);
            }
        }

        #region TaldevexBehaviour
        protected override void OnTaldevexDestroy()
        {
            base.OnTaldevexDestroy();
            // Detaches from the controller's disposal event and drops the reference so the
            // controller no longer calls Close on a destroyed popup.
            UnregisterFromController();
            mController = null;
        }
        #endregion //TaldevexBehaviour

        #region Event Handling

        /// <summary>
        /// Does nothing without a controller; it unsubscribes first, so repeated registration
        /// leaves one Close handler.
        /// </summary>
        private void RegisterToControllerEvents()
        {
            if (mController == null)
            {
                return;
            }
            
            UnregisterFromController();
            mController.OnDisposed += Close;
        }

        private void UnregisterFromController()
        {
            if (mController == null)
            {
                return;
            }
            
            mController.OnDisposed -= Close;
        }

        #endregion // Event Handling
        
        /// <summary>
        /// Acts only while the controller exists and is not disposed, spawning the unboxing popup
        /// with "workshop" and then closing this one.
        /// </summary>
        public void OnOpenMysteryBoxButton()
        {
            if (!Disposable.IsNullOrDisposed(mController))
            {
                Singleton<GameEventManager>.Inst.SpawnMysteryUnboxingPopup(mController, "workshop");
                Close();    
            }
        }

        /// <summary>
        /// Works with or without a controller.
        /// </summary>
        public void OnOpenAllBoxesButtonPressed()
        {
            Singleton<GameEventManager>.Inst.SpawnOpenAllBoxesPopup();
            Close();
        }
    }
}
