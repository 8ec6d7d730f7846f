/*
 * Adds a buy-resources flow to a details panel. On the button click, a subclass sends the purchase
 * command through the root view's base controller. If that reports success, the panel listens to
 * the first BuyBulkResourcesController found there. The completion message unsubscribes at once,
 * so each purchase is heard one time. A successful purchase closes the parent dialog when
 * mCloseParentDialogOnResourcePurchase is set, and the subscription is also dropped on destroy.
 */
using Game.Entity;
using Lib.Core;
using Lib.Core.Components;
using Lib.Core.Utils;
using UnityEngine;
using Game.Controllers.Base;

namespace Game.UIControllers.TBar.Components
{
    public class CostsPanel : DetailsPanel
    {
        private BuyBulkResourcesController mBulkResourcesStore;
        protected bool mCloseParentDialogOnResourcePurchase = true;

        protected override void OnTaldevexDestroy()
        {
            this.UnRegisterBulkResourceStore();
            base.OnTaldevexDestroy();
        }

        private void RegisterToBulkResourceStore(BuyBulkResourcesController controller)
        {
            // Drops any earlier store first, so at most one store is listened to at a time.
            this.UnRegisterBulkResourceStore();
            this.mBulkResourcesStore = controller;
            if (this.mBulkResourcesStore != null)
            {
                this.mBulkResourcesStore.OnPurchaseBulkResources += OnBulkBuyResourcesCompleted;
            }
        }

        private void UnRegisterBulkResourceStore()
        {
            if (this.mBulkResourcesStore != null)
            {
                this.mBulkResourcesStore.OnPurchaseBulkResources -= OnBulkBuyResourcesCompleted;
                this.mBulkResourcesStore = null;
            }
        }

        #region Event Handlers

        public void OnBuyResourcesButtonClicked()
        {
            global::Game.Controllers.BaseController baseControl = Lib.Core.Utils.Singleton<global::Game.Entity.RootView>.Inst.BaseControl;
            if (baseControl != null)
            {
                if (this.SendPurchaseResourcesCommand(baseControl))
                {
                    this.RegisterToBulkResourceStore(baseControl.FindFirstObj<BuyBulkResourcesController>());
                }
            }
        }

        protected virtual bool SendPurchaseResourcesCommand(global::Game.Controllers.BaseController baseControl)
        {
            // The base sends nothing and returns false, so no store is listened to unless a
            // subclass overrides this.
            return false;
        }

        private void OnBulkBuyResourcesCompleted(bool purchased)
        {
            DebugUtils.Assert(this.mBulkResourcesStore != null, "Bulk resources store is null but received a message");
            // Unsubscribes before acting, including when the purchase did not go through.
            this.UnRegisterBulkResourceStore();
            if (purchased)
            {
                this.BulkBuyResourcesCompleted();
            }
        }

        protected virtual void BulkBuyResourcesCompleted()
        {
            if (this.mParentDialog != null && this.mCloseParentDialogOnResourcePurchase)
            {
                this.mParentDialog.Close();
            }
        }

        #endregion Event Handlers

    }
}
