/*
 * Opens a queued blueprint popup dialog for this item and initialises it from the most specific
 * source available: the current blueprint controller, otherwise the root context path when
 * ObjectPath is null, otherwise ObjectPath. The item subscribes to the popup's OnDialogClosed
 * event and unsubscribes, dropping the reference, when the popup closes or when this item is
 * destroyed.
 */
using Game.Controllers.Base;
using Game.UIControllers.Common.BlueprintPopupDialog.Handheld;
using Game.UIControllers.ShipFactory.Components;
using Lib.Core.Process;
using Lib.Engine.UIManagement;
using UnityEngine;

namespace Game.UIControllers.Blueprints.Components.Handheld {
    public class HandheldBlueprintItem : BuyBlueprint {
        private HandheldBlueprintPopupDialog mPopupDialog;

        /// <summary>
        /// The path argument is not used. If no controller is found for the id, the existing
        /// controller is kept.
        /// </summary>
        public override void Init(string path, string id) {
            BlueprintController controller = this.FindBlueprintController(id);
            if(controller != null) {
                mCurrentBlueprintController = controller;
            }
        }

        public override void Init(BlueprintController bc) {
            base.Init(bc);
        }

        public void SetController(BlueprintController controller) {
            mCurrentBlueprintController = controller;
        }

        protected override void OnTaldevexDestroy() {
            HandleOnPopupDialogClosed();
            base.OnTaldevexDestroy();
        }

        public void SpawnBlueprintPopup() {
            // The dialog is queued, and OnPopupDialogLoaded receives its GameObject once it has
            // loaded.
            UIManager.Inst.QueueDialog("BlueprintPopup", "UIAssets/Prefabs/UI/Popups/BlueprintPopupDialog.prefab",
                Call<GameObject>.Make(OnPopupDialogLoaded));
        }

        private void OnPopupDialogLoaded(GameObject obj) {
            mPopupDialog = obj.GetComponent<HandheldBlueprintPopupDialog>();

            if(mPopupDialog != null) {
                // Subscribing before Init means a close during initialisation still releases this
                // reference.
                mPopupDialog.OnDialogClosed += HandleOnPopupDialogClosed;
                
                if(mCurrentBlueprintController != null) {
                    mPopupDialog.Init(mCurrentBlueprintController);
                } else if(ObjectPath == null) {
                    mPopupDialog.Init(mRootContextPath.FullContextPath);
                } else {
                    mPopupDialog.Init(ObjectPath);
                }
            }
        }

        /// <summary>
        /// Can be called more than once; after the first call mPopupDialog is null and nothing
        /// further happens.
        /// </summary>
        private void HandleOnPopupDialogClosed() {
            if(mPopupDialog != null) {
                mPopupDialog.OnDialogClosed -= HandleOnPopupDialogClosed;
                mPopupDialog = null;
            }
        }
    }
}
