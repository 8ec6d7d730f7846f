/*
 * Drives the buttons and view state of one construct entry, and is used both by scrolling cards
 * and by the construct popup. Init records the owning dialog, switches between the item and
 * in-progress views from the build queue, and recomputes build time and instant coin cost through
 * CostModifier. It also subscribes to modifier updates until destroyed. Button handlers start
 * normal or instant builds through BaseComms, request missing resources and close the dialogs once
 * bought, or open the construct popup for this entry or for the queued module.
 */
using UnityEngine;

using Lib.Core.Components;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Components;
using Lib.Engine.GameData;
using Lib.Engine.UIManagement;
using Game.Controllers;
using Game.Controllers.Base;
using Game.Entity;
using Game.UIControllers.SpendConfirmation.InitData;
using Game.Utils;

namespace Game.UIControllers.Construct.Components.Handheld
{
    public class HandheldConstructModuleDetails : TaldevexBehaviour
    {
        /// <summary>
        /// Serialized, but Init overwrites it with the dialog that owns this component; used for
        /// CloseAll after a build or a purchase.
        /// </summary>
        [SerializeField]
        private DialogController mDialogController;

        /// <summary>
        /// Holds this entry's "objects.&lt;key&gt;" path; removing "objects." gives the key sent to
        /// Build.
        /// </summary>
        [SerializeField]
        private ContextPathComponent mItemContext;

        [SerializeField]
        private GameObject mConstructItem;

        [SerializeField]
        private GameObject mConstructProcess;

        [SerializeField]
        private ContextPathComponent mConstructingContextPath;

        /// <summary>
        /// The popup opened from here; cleared when that popup reports it has closed.
        /// </summary>
        private HandheldConstructPopupDialog mConstructPopupDialog;
        /// <summary>
        /// Store whose purchase event is awaited; held only between a resource request and its
        /// completion event.
        /// </summary>
        private BuyBulkResourcesController mBulkResourcesStore;
        private bool mMaxedOut = false;
        private bool mHasStartedConstruct;

        public void Init(DialogController dc)
        {
            mDialogController = dc;

            Context context = Context.Root.Get("buildqueues");
            string currentModuleType;
            // Views switch only while a build is queued, meaning a type is present and is not
            // "none". The process view shows on the entry whose key equals the queued type, and
            // the item view on every other entry; for example "objects.lab" with build.type "lab"
            // shows the process view.
            if (context.TryGetValue("build.type", out currentModuleType) && currentModuleType != "none")
            {
                SetConstructItemProcess(currentModuleType == mItemContext.FullContextPath.Replace("objects.", string.Empty));
            }

            AdjustConstructTime();
            // Paired with the unsubscribe in OnTaldevexDestroy.
            Singleton<CostModifier>.Inst.OnModifierUpdated += HandleOnModifiersUpdated;
        }

        protected override void OnTaldevexDestroy()
        {
            Singleton<CostModifier>.Inst.OnModifierUpdated -= HandleOnModifiersUpdated;
            base.OnTaldevexDestroy();
        }

        private void HandleOnModifiersUpdated(string category, string subCategory, string currency)
        {
            // Reacts only to time modifiers, and only for entries whose "cost.Time" is positive; a
            // missing cost reads as -1 and is skipped.
            if (currency != "time")
            {
                return;
            }

            if (Context.Root.Get(mItemContext.FullContextPath).GetValueOrElse("cost.Time", -1) > 0)
            {
                AdjustConstructTime();
            }
        }

        private void AdjustConstructTime()
        {
            Context itemContext = Context.Root.Get(mItemContext.FullContextPath);
            // Entries with a nonzero "instantOnlyCost" keep their costs unchanged.
            if (itemContext.GetValueOrElse("instantOnlyCost", 0) == 0)
            {
                // The modified build time is converted by CalculateInstantCost, and that result
                // feeds the "cost.Coins" modification, so the coin price follows any time
                // reduction.
                int updatedConstructTime = Singleton<CostModifier>.Inst.ModifyCost(itemContext, "time", "build", string.Empty, "cost.Time");
                int updatedInstantConstructCost = Singleton<RootView>.Inst.CalculateInstantCost(updatedConstructTime, 0.0f);
                Singleton<CostModifier>.Inst.ModifyCost(itemContext, "cost", "build", string.Empty, "cost.Coins", updatedInstantConstructCost);
            }
        }

        private void RegisterToBulkResourceStore(BuyBulkResourcesController controller)
        {
            // Drops any earlier store subscription, so at most one store is tracked.
            UnRegisterBulkResourceStore();
            
            mBulkResourcesStore = controller;
            if (mBulkResourcesStore != null)
            {
                mBulkResourcesStore.OnPurchaseBulkResources += OnBulkBuyResourcesCompleted;
            }
        }

        private void UnRegisterBulkResourceStore()
        {
            if (mBulkResourcesStore != null)
            {
                mBulkResourcesStore.OnPurchaseBulkResources -= OnBulkBuyResourcesCompleted;
                mBulkResourcesStore = null;
            }
        }

        private void OnBulkBuyResourcesCompleted(bool purchased)
        {
            DebugUtils.Assert(mBulkResourcesStore != null, "OnBulkBuyResourcesCompleted: mBulkResourcesStore is null");
            // Unsubscribes on the first event whatever its outcome; only a completed purchase
            // closes all dialogs.
            UnRegisterBulkResourceStore();

            if (purchased && mDialogController != null)
            {
                mDialogController.CloseAll();
            }
        }

        public void OnBuyResourcesButtonClick()
        {
            // mMaxedOut short-circuits every build and purchase action in this component.
            if(mMaxedOut)
            {
                return;
            }

            BaseController baseController = Singleton<RootView>.Inst.BaseControl;
            string typeName;
            string type = mItemContext.FullContextPath + ".type";
            if(baseController != null && Context.Root.TryGetValue(type, out typeName))
            {
                // The store is registered before the request is sent, so its completion event
                // reaches OnBulkBuyResourcesCompleted.
                RegisterToBulkResourceStore(baseController.FindFirstObj<BuyBulkResourcesController>());
                baseController.BaseComms.PurchaseResourcesForNewModule(typeName);
            }
        }

        public void OnGoToCoinStoreButtonClick()
        {
            Singleton<GameEventManager>.Inst.OpenBuyCoinsDialog(string.Empty, false, false);
        }

        public void OnGoToVIPDialogButtonClick()
        {
            Singleton<GameEventManager>.Inst.SpawnVIPIncentivesDialog();
        }

        public void OnInstantConstructModuleClick()
        {
            if(mMaxedOut)
            {
                return;
            }

            // A positive coin cost queues a spend confirmation whose callback is
            // OnConfirmInstantConstructModule; a zero or missing cost builds immediately with the
            // same steps.
            int costCoins = Context.Root.Get(mItemContext.FullContextPath).GetValueOrElse("cost.Coins", 0);
            if (costCoins > 0)
            {
                Singleton<UIManager>.Inst.QueueDialog(new SpendConfirmInitData(costCoins, Call.Make(OnConfirmInstantConstructModule),
                    gameObject, "buildmodule_instant"));
            }
            else
            {
                // The true argument is what separates this call from the non-instant Build in
                // OnConstructModuleClick.
                Singleton<RootView>.Inst.BaseComms.Build(mItemContext.FullContextPath.Replace("objects.", string.Empty), true);
                if (mDialogController != null)
                {
                    mDialogController.CloseAll();
                }
                // After the dialogs close, the view switches to the base when it is not already
                // shown.
                if (Singleton<RootView>.Inst.CurrentViewType != RootView.ViewType.Base)
                {
                    Singleton<RootView>.Inst.RequestBaseView();
                }
            }
        }

        public void OnConfirmInstantConstructModule()
        {
            Singleton<RootView>.Inst.BaseComms.Build(mItemContext.FullContextPath.Replace("objects.", string.Empty), true);
            if (mDialogController != null)
            {
                mDialogController.CloseAll();
            }
            if (Singleton<RootView>.Inst.CurrentViewType != RootView.ViewType.Base)
            {
                Singleton<RootView>.Inst.RequestBaseView();
            }
        }

        public void OnConstructModuleClick()
        {
            // mHasStartedConstruct is set here and never cleared, so each instance sends at most
            // one normal build request.
            if(mMaxedOut || mHasStartedConstruct)
            {
                return;
            }

            mHasStartedConstruct = true;
            Singleton<RootView>.Inst.BaseComms.Build(mItemContext.FullContextPath.Replace("objects.", string.Empty));
            if (mDialogController != null)
            {
                mDialogController.CloseAll();
            }
            if (Singleton<RootView>.Inst.CurrentViewType != RootView.ViewType.Base)
            {
                Singleton<RootView>.Inst.RequestBaseView();
            }
        }

        /// <summary>
        /// Requires both objects to be assigned; show true displays the process view and hides the
        /// item, and false does the reverse.
        /// </summary>
        private void SetConstructItemProcess(bool show)
        {
            if (mConstructItem != null && mConstructProcess != null)
            {
                NGUITools.SetActive(mConstructProcess, show);
                NGUITools.SetActive(mConstructItem, !show);
            }
        }

        public void SpawnConstructPopup()
        {
            // Both spawn methods queue the same prefab under the "ConstructPopup" tag that the
            // dialog controller looks up; they differ only in the context given to the loaded
            // popup.
            Singleton<UIManager>.Inst.QueueDialog("ConstructPopup", "UIAssets/Prefabs/Platforms/HandheldDevice/ConstructModule/Handheld-ConstructPopupDialog.prefab", 
                Call<GameObject>.Make(OnConstructPopupDialogLoaded));
        }

        private void OnConstructPopupDialogLoaded(GameObject obj)
        {
            // The close handler clears mConstructPopupDialog when the popup reports it has closed.
            mConstructPopupDialog = obj.GetComponent<HandheldConstructPopupDialog>();
            if (mConstructPopupDialog != null)
            {
                mConstructPopupDialog.OnDialogClosed += HandleOnPopupDialogClosed;
                mConstructPopupDialog.Init(mItemContext.FullContextPath);
            }
        }

        public void SpawnConstructingPopup()
        {
            Singleton<UIManager>.Inst.QueueDialog("ConstructPopup", "UIAssets/Prefabs/Platforms/HandheldDevice/ConstructModule/Handheld-ConstructPopupDialog.prefab",
                Call<GameObject>.Make(OnConstructingPopupDialogLoaded));
        }

        private void OnConstructingPopupDialogLoaded(GameObject obj)
        {
            mConstructPopupDialog = obj.GetComponent<HandheldConstructPopupDialog>();
            if (mConstructPopupDialog != null)
            {
                mConstructPopupDialog.OnDialogClosed += HandleOnPopupDialogClosed;
                Context context = Context.Root.Get("buildqueues");
                string currentModuleType;
                // The popup is bound to the currently queued module rather than this entry; with
                // no "build.type" it is left uninitialised.
                if (context.TryGetValue("build.type", out currentModuleType))
                {
                    mConstructPopupDialog.Init("objects." + currentModuleType);
                }
            }
        }

        private void HandleOnPopupDialogClosed()
        {
            if (mConstructPopupDialog != null)
            {
                mConstructPopupDialog.OnDialogClosed -= HandleOnPopupDialogClosed;
                mConstructPopupDialog = null;
            }
        }
    }
}
