/*
 * Store panel for one module. It keeps the module's coin price in step with its modified build
 * time and handles the buttons for instant build, normal build, buying resources, the coin store
 * and VIP. Start, context-path changes and updates to time modifiers all run AdjustConstructTime.
 * The build actions close the dialog. They then build through BaseComms when the base view is
 * current, or hand the module to ConstructModuleOnBaseLoad otherwise. A resource purchase
 * registers for one completion callback, which unregisters and closes the dialog on success.
 * mMaxedOut blocks the three purchase actions.
 */
using Game.Controllers;
using Game.Controllers.Base;
using Game.Entity;
using Game.UIControllers.Common;
using Game.UIControllers.Common.MultiStateButton;
using Game.UIControllers.SpendConfirmation.InitData;
using Game.Utils;

using Lib.Core.Components;
using Lib.Core.Utils;
using Lib.Core.Process;
using Lib.Engine.Components;
using Lib.Engine.GameData;
using Lib.Engine.UIManagement;


using UnityEngine;

namespace Game.UIControllers.StoreDialog.Components.Construct
{
    public class ConstructModuleDetails : TaldevexBehaviour
    {
        public ContextPathComponent mContext;
        public ModuleTabContent mTabContent;

        public MultiStateButton mInstant;
        public MultiStateButton mConstruct;
        public MultiStateButton mBuyResource;

        public GameObject mBuyButtons;
        public GameObject mBuyResButton;
        public StatsList mStatsList;

        [SerializeField]
        private DialogController mDialogController;

        /// <summary>
        /// At most one store is subscribed at a time; it is released on completion and on destroy.
        /// </summary>
        private BuyBulkResourcesController mBulkResourcesStore;
        /// <summary>
        /// When true, the construct, instant and resource-purchase handlers return without doing
        /// anything.
        /// </summary>
        private bool mMaxedOut;

        public StatsList StatsList { get { return mStatsList; } }

        private void Start()
        {
            mContext.OnContextChanged += OnContextPathChanged;
            Singleton<CostModifier>.Inst.OnModifierUpdated += HandleOnModifiersUpdated;
            AdjustConstructTime();
        }

        protected override void OnTaldevexDestroy()
        {
            mContext.OnContextChanged -= OnContextPathChanged;
            Singleton<CostModifier>.Inst.OnModifierUpdated -= HandleOnModifiersUpdated;
            UnRegisterBulkResourceStore();

            base.OnTaldevexDestroy();
        }

        private void HandleOnModifiersUpdated(string category, string subCategory, string currency)
        {
            // Only updates to the "time" currency matter, and only modules with a positive
            // "cost.Time" (-1 when absent) are recomputed.
            if (currency != "time")
            {
                return;
            }

            Context context = Context.Root.Get(mContext.FullContextPath);
            int instantOnly = context.GetValueOrElse("cost.Time", -1);
            
            if (instantOnly > 0 )
            {
                AdjustConstructTime();
            }
        }

        private void OnContextPathChanged()
        {
            AdjustConstructTime();
        }

        private void AdjustConstructTime()
        {
            Context context = Context.Root.Get(mContext.FullContextPath);

            // Modules with a non-zero "instantOnlyCost" are left as they are. For the others, the
            // build time is modified under the "time"/"build" category, converted to a coin price
            // by CalculateInstantCost, and passed to ModifyCost for "cost.Coins".
            if (context.GetValueOrElse("instantOnlyCost", 0) == 0)
            {
                int timeCost = Singleton<CostModifier>.Inst.ModifyCost(context, "time", "build", string.Empty, "cost.Time", -1);
                int coinCost = Singleton<RootView>.Inst.CalculateInstantCost(timeCost, 0);

                Singleton<CostModifier>.Inst.ModifyCost(context, "cost", "build", string.Empty, "cost.Coins", coinCost);
            }
        }

        private void RegisterToBulkResourceStore(BuyBulkResourcesController controller)
        {
            // Unregistering first keeps a single handler, even if a previous purchase never
            // reported back.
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

        public void SetContextPath(string s)
        {
            mContext.Path = s;
            // The path is relative, and the stats list gets it prefixed: "X" becomes "objects.X".
            mStatsList.InitStatsList("objects." + s);
        }

        private void OnBulkBuyResourcesCompleted(bool purchased)
        {
            DebugUtils.Assert(mBulkResourcesStore != null, "Bulk resources store is null but received a message");
            // The callback is handled only once: the store is released before the purchase result
            // is checked.
            UnRegisterBulkResourceStore();

            if (purchased && mTabContent != null && mDialogController != null)
            {
                mDialogController.Close();
            }
        }

        public void OnBuyResourcesButtonClick()
        {
            if (mMaxedOut)
            {
                return;
            }

            BaseController baseController = Singleton<RootView>.Inst.BaseControl;
            // Needs a module type at "<FullContextPath>.type". Outside the base view the dialog
            // closes and the module is deferred with flags (true, false). Inside the base,
            // resources are requested and this panel waits for the store's callback.
            if (baseController != null && Context.Root.TryGetValue(string.Concat(mContext.FullContextPath, ".type"), out string moduleType))
            {
                if (Singleton<RootView>.Inst.CurrentViewType != RootView.ViewType.Base)
                {
                    if (mDialogController != null)
                    {
                        mDialogController.Close();
                    }
                    Singleton<RootView>.Inst.ConstructModuleOnBaseLoad(moduleType, true, false);
                }
                else
                {
                    RegisterToBulkResourceStore(baseController.FindFirstObj<BuyBulkResourcesController>());
                    baseController.BaseComms.PurchaseResourcesForNewModule(moduleType);
                }
            }
        }

        public void OnGoToCoinStoreButtonClick()
        {
            Singleton<GameEventManager>.Inst.OpenBuyCoinsDialog(string.Empty, false, false);
        }

        public void OnGoToVIPDialogButtonClick()
        {
            Singleton<GameEventManager>.Inst.SpawnVIPIncentivesDialog(false, true);
        }

        public void OnInstantConstructModuleClick()
        {
            if (mMaxedOut)
            {
                return;
            }

            // The instant price is read from "objects.<Path>.cost.Coins", and 0 is used when it is
            // missing.
            string coinCost = StringUtil.EmptyStringBuilder.Append("objects.").Append(mContext.Path).Append(".cost.Coins").ToString();
            int cost = Context.Root.GetValueOrElse(coinCost, 0);

            Singleton<UIManager>.Inst.QueueDialog(new SpendConfirmInitData(cost, Call.Make(OnConfirmModuleConstruct), this.gameObject, "constructmodule_instant"));
        }

        private void OnConfirmModuleConstruct()
        {
            // The path is read before closing the dialog, and the deferred call passes (false,
            // true) for an instant build.
            string moduleType = mContext.Path;
            if (mDialogController != null)
            {
                mDialogController.Close();
            }

            if (Singleton<RootView>.Inst.CurrentViewType != RootView.ViewType.Base)
            {
                Singleton<RootView>.Inst.ConstructModuleOnBaseLoad(moduleType, false, true);
            }
            else
            {
                Singleton<RootView>.Inst.BaseComms.Build(moduleType, true);
            }
        }

        public void OnConstructModuleClick()
        {
            if (mMaxedOut)
            {
                return;
            }

            string moduleType = mContext.Path;
            if (mDialogController != null)
            {
                mDialogController.Close();
            }

            if (Singleton<RootView>.Inst.CurrentViewType != RootView.ViewType.Base)
            {
                Singleton<RootView>.Inst.ConstructModuleOnBaseLoad(moduleType, false, false);
            }
            else
            {
                // Build's second argument is false here and true in the instant path.
                Singleton<RootView>.Inst.BaseComms.Build(moduleType, false);
            }
        }
    }
}
