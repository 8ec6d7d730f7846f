/*
 * Blueprint entry that opens the mobile blueprint popup for its BlueprintController. Init or
 * SetController picks the controller, and SpawnResearchPopup queues the dialog. The load callback
 * subscribes to the dialog's close event and passes the controller on. HandleOnPopupDialogClosed
 * drops the dialog reference, and it also runs on destroy.
 */
using Game.Controllers.Base;
using Game.UIControllers.Common.BlueprintPopupDialog.Mobile;
using Game.Entity;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.UIManagement;

using UnityEngine;

namespace Game.UIControllers.ShipFactory.Components.Mobile
{
    public class MobileBlueprintItem : BuyBlueprint
    {

        MobileBlueprintPopupDialog mPopupDialog;

        public MobileBlueprintItem()
            : base()
        {
        }

        public override void Init(string path, string id)
        {
            // The controller is replaced only when a match for id is found; otherwise the previous
            // one stays. The path argument is not used.
            BlueprintController blueprintController = FindBlueprintController(id);

            if (blueprintController != null)
            {
                mCurrentBlueprintController = blueprintController;
            }
        }

        public void SetController(BlueprintController controller)
        {
            mCurrentBlueprintController = controller;
        }

        protected override void OnTaldevexDestroy()
        {
            // Unhooks from a dialog that is still open before the item goes away.
            HandleOnPopupDialogClosed();

            base.OnTaldevexDestroy();
        }

        public void SpawnResearchPopup()
        {
            Singleton<UIManager>.Inst.QueueDialog("BlueprintPopup", "UIAssets/Prefabs/Platforms/Mobile/Blueprint/Mobile-BlueprintPopupDialog.prefab", Call<GameObject>.Make(OnPopupDialogLoaded), RootView.LAYER_PRIMARY_SUB_DIALOGS, 0);
        }

        void OnPopupDialogLoaded(GameObject obj)
        {
            // A loaded object without the dialog component is ignored, and no close handler is
            // attached.
            mPopupDialog = obj.GetComponent<MobileBlueprintPopupDialog>();

            if (mPopupDialog != null)
            {
                mPopupDialog.OnDialogClosed += this.HandleOnPopupDialogClosed;
                mPopupDialog.Init(this.mCurrentBlueprintController);
            }
        }

        void HandleOnPopupDialogClosed()
        {
            if (mPopupDialog != null)
            {
                mPopupDialog.OnDialogClosed -= this.HandleOnPopupDialogClosed;
                // Clearing the reference makes a second call, such as the one on destroy, do
                // nothing.
                mPopupDialog = null;
            }
        }
    }
}
