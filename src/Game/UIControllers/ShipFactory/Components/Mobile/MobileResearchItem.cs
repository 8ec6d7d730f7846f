/*
 * Research entry that opens the mobile research popup. SpawnResearchPopup queues the dialog only
 * when a research lab index is set. The load callback then hooks the close event and initialises
 * the dialog with that lab and the item context. Closing or destroying the item unhooks and drops
 * the dialog.
 */
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.UIManagement;

using UnityEngine;
using Game.UIControllers.Common.ResearchPopupDialog.Mobile;
using Game.Entity;

namespace Game.UIControllers.ShipFactory.Components.Mobile
{
    public class MobileResearchItem : ResearchItem
    {
        MobileResearchPopupDialog mPopupDialog;

        public MobileResearchItem()
            : base()
        {
        }

        protected override void OnTaldevexDestroy()
        {
            HandleOnPopupDialogClosed();

            base.OnTaldevexDestroy();
        }

        public void SpawnResearchPopup()
        {
            // -1 marks that no lab is set; when the dialog loads, mResLabs is indexed by this
            // value.
            if (mResearchLab == -1)
            {
                return;
            }

            Singleton<UIManager>.Inst.QueueDialog("ResearchPopup", "GameAssets/UI/Prefabs/Handheld/Research/Mobile/Mobile-ResearchPopupDialog.prefab", Call<GameObject>.Make(OnPopupDialogLoaded), RootView.LAYER_PRIMARY_SUB_DIALOGS, 0);
        }

        protected override void SetResearch(bool isResearching)
        {
            // Both research context paths are hidden whatever isResearching is.
            mResearchContextPath.gameObject.SetActive(false);
            mResearchingContextPath.gameObject.SetActive(false);
        }

        void OnPopupDialogLoaded(GameObject obj)
        {
            mPopupDialog = obj.GetComponent<MobileResearchPopupDialog>();

            if (mPopupDialog != null)
            {
                mPopupDialog.OnDialogClosed += this.HandleOnPopupDialogClosed;
                mPopupDialog.Init(mResLabs[mResearchLab], mItemContext);
            }
        }

        void HandleOnPopupDialogClosed()
        {
            if (mPopupDialog != null)
            {
                mPopupDialog.OnDialogClosed -= this.HandleOnPopupDialogClosed;
                // Cleared so that the destroy path does nothing for a dialog that is already
                // closed.
                mPopupDialog = null;
            }
        }
    }
}
