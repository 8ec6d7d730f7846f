/*
 * Details panel for the selected blueprint. It watches mContextBlueprint, and on each new path it
 * resolves the blueprint's type context, toggles icons against the formation map, and finds the
 * matching BlueprintController by instance id, moving its OnBlueprintComplete subscription to the
 * new controller. The buy button gathers type, cost and missing pieces and queues a spend
 * confirmation dialog. That dialog's confirm callback finds the controller again, buys through it
 * and reports the purchase to store analytics. Completion marks a formation as equipped, and
 * destroy removes both event handlers.
 */
using UnityEngine;
using Lib.Core.Utils;
using Lib.Engine.GameData;
using Game.Entity;
using Game.Controllers.Base;
using Lib.Engine.Components;
using Lib.Engine.UIManagement;
using Game.UIControllers.FleetFormation.Components;
using Game.UIControllers.Common;
using Game.UIControllers.TBar.Components;
using Lib.Core.Process;
using Game.Controllers.Managers;
using System.Collections.Generic;
using Game.UIControllers.SpendConfirmation.InitData;

namespace Game.UIControllers.StoreDialog.Components.Blueprints
{
    public class BlueprintDetailsPanel : DetailsPanel
    {
        public StatsList mStatsList = null;
        public ContextPathComponent mContextBlueprint = null;

        [SerializeField]
        GameObject mIcons = null;

        [SerializeField]
        FormationPositionMap mFormationMap = null;

        /// <summary>
        /// Replaced only by FindNewBlueprint, which unsubscribes the old controller first, so at
        /// most one controller calls HandleOnBlueprintComplete.
        /// </summary>
        protected BlueprintController mBlueprintController = null;

        /// <summary>
        /// Last path seen; comparing against it ignores change events that leave the path the same.
        /// </summary>
        private string mCurrentContextString = string.Empty;
        private bool mIsFormation;

        public StatsList StatsList
        {
            get { return mStatsList; }
        }

        public void Start()
        {
            CheckBlueprintType();
            if (mContextBlueprint != null)
            {
                // Seeded before subscribing, so a first event with an unchanged path does nothing.
                mCurrentContextString = mContextBlueprint.FullContextPath;
                mContextBlueprint.OnContextChanged += HandleOnContextChanged;
            }
        }

        protected override void OnTaldevexDestroy()
        {
            base.OnTaldevexDestroy();
            if (mContextBlueprint != null)
            {
                mContextBlueprint.OnContextChanged -= HandleOnContextChanged;
            }
            if (mBlueprintController != null)
            {
                mBlueprintController.OnBlueprintComplete -= HandleOnBlueprintComplete;
            }
        }

        public override void SetContext(string context)
        {
            // Sets the base mContextPath, not mContextBlueprint.
            mContextPath.Path = context;
        }
        
        private void HandleOnContextChanged()
        {
            if(mContextBlueprint == null)
            {
                return;
            }
            if(mCurrentContextString != mContextBlueprint.FullContextPath)
            {
                mCurrentContextString = mContextBlueprint.FullContextPath;
                CheckBlueprintType();
            }
        }

        private void CheckBlueprintType()
        {
            if (mContextBlueprint == null)
            {
                return;
            }
            string tempContext = mContextBlueprint.FullContextPath;

            // if gameObject is an instance object determine what the type of blueprint it is
            if (tempContext.Contains("instance") && !tempContext.EndsWith("type"))
            {
                tempContext += ".type";
            }

            Context context = Context.Root.Get(tempContext);
            string blueprintType = context.GetValueOrElse("completedItem.type", string.Empty);
            string blueprintTag = context.GetValueOrElse("completedItem.tag", string.Empty);
            // A missing "cur" reads as -1, which gives the "blueprint" state.
            int formationValue = context.GetValueOrElse("cur", -1);

            // The controller is looked up again on every path change, before the formation check.
            FindNewBlueprint();
            mIsFormation = blueprintTag == "Formation";
            NGUITools.SetActive(mIcons, !mIsFormation);
            if (mFormationMap != null)
            {
                NGUITools.SetActive(mFormationMap.gameObject, mIsFormation);
                if (mIsFormation)
                {
                    mFormationMap.Init(blueprintType, (formationValue > 0 ? "equipped" : "blueprint"), false);
                }
            }
        }

        /// <summary>
        /// Function used by buy button in Details panel
        /// </summary>
        public void BuyBlueprint()
        {
            string analyticsReason = @"Blueprint";
            string purchasedItemType;
            int itemCost;
            int piecesNeeded;

            // With no controller found, values come from the last seen raw path, without the
            // ".type" adjustment.
            if (mBlueprintController == null)
            {
                Context blueprintContext = Context.Root.Get(mCurrentContextString);
                purchasedItemType = blueprintContext.GetValueOrElse("type.type", string.Empty);
                // The context cost is negated, so a stored -250 becomes an itemCost of 250.
                itemCost = blueprintContext.GetValueOrElse("completeCost.Coins.cost", 0) * -1;
                // For example, pieces 10 and curPieces 7 give 3 pieces still needed.
                piecesNeeded = blueprintContext.GetValueOrElse("pieces", 0) - blueprintContext.GetValueOrElse("curPieces", 0);
            }
            else
            {
                purchasedItemType = mBlueprintController.CurrentContext.GetValueOrElse("type.type", string.Empty);
                itemCost = mBlueprintController.CurrentContext.GetValueOrElse("completeCost.Coins.cost", 0) * -1;
                piecesNeeded = mBlueprintController.CurrentContext.GetValueOrElse("pieces", 0) - mBlueprintController.CurrentContext.GetValueOrElse("curPieces", 0);
            }

            StoreFlowAnalyticsManager.AnalyticsPurchaseData purchaseData =
                               new StoreFlowAnalyticsManager.AnalyticsPurchaseData(analyticsReason,
                               new Dictionary<string, object> { { "blueprintType", purchasedItemType } },
                               new Dictionary<string, object> { { "coinCost", itemCost.ToString() } },
                               piecesNeeded);

            // The purchase happens only in the confirm callback, so cancelling the dialog buys
            // nothing.
            SpendConfirmInitData confirmData = new SpendConfirmInitData(cost: itemCost,
                                                                       onConfirm: Call.Make<StoreFlowAnalyticsManager.AnalyticsPurchaseData>(OnConfirmBlueprintPurchase, purchaseData),
                                                                       gameObj: gameObject,
                                                                       reason: "blueprint_complete");
            Singleton<UIManager>.Inst.QueueDialog(confirmData);
        }

        private void OnConfirmBlueprintPurchase(StoreFlowAnalyticsManager.AnalyticsPurchaseData purchaseData)
        {
            // Looks the controller up from the panel's path at confirm time; the purchase
            // analytics are sent only when a controller is found.
            FindNewBlueprint();
            if (mBlueprintController != null)
            {
                mBlueprintController.BuyBlueprint();
                Singleton<StoreFlowAnalyticsManager>.Inst.PerformPurchaseWithinDialog(purchaseData);
            }
        }

        private void HandleOnBlueprintComplete(string id)
        {
            if (mBlueprintController != null)
            {
                // The handler detaches itself, so it reacts to one completion only.
                mBlueprintController.OnBlueprintComplete -= HandleOnBlueprintComplete;
            }

            if (mFormationMap != null && mIsFormation)
            {
                mFormationMap.SetFormationState("equipped");
            }
        }

        private void FindNewBlueprint()
        {
            // Without a base controller the current controller and its subscription are kept
            // unchanged.
            if (mContextBlueprint == null || Singleton<RootView>.Inst.BaseControl == null)
            {
                return;
            }
            string tempContext = mContextBlueprint.FullContextPath;

            // if gameObject is an instance object determine what the type of blueprint it is
            if (tempContext.Contains("instance") && !tempContext.EndsWith("type"))
            {
                tempContext += ".type";
            }
            Context context = Context.Root.Get(tempContext);

            string itemId = context.GetValueOrElse("instance.Id", string.Empty);
            if (mBlueprintController != null)
            {
                // The old subscription is dropped even when the new lookup returns null.
                mBlueprintController.OnBlueprintComplete -= HandleOnBlueprintComplete;
            }

            mBlueprintController = Singleton<RootView>.Inst.BaseControl.FindObj<BlueprintController>(itemId);

            if (mBlueprintController != null)
            {
                mBlueprintController.OnBlueprintComplete += HandleOnBlueprintComplete;
            }
        }
    }
}
