/*
 * Shows the details of the blueprint at the root context path and offers to complete it for coins.
 * Awake and every later context change run CheckBlueprintType. It shows either the icons or a
 * formation map, depending on whether the completed item's tag is "Formation", and it re-resolves
 * the BlueprintController from "instance.Id". BuyBlueprint resolves the controller once more,
 * reads "completeCost.Coins.cost" (0 when missing) and queues a spend-confirmation dialog whose
 * confirm action buys through that controller.
 */
using Lib.Core;
using Lib.Core.Process;

using Lib.Core.Utils;
using Lib.Engine.Components;
using Lib.Engine.GameData;
using Lib.Engine.UIManagement;
using Game.Controllers;
using Game.Controllers.Base;
using Game.Entity;
using Game.UIControllers.FleetFormation.Components;
using Game.UIControllers.SpendConfirmation.InitData;
using Game.UIControllers.TBar.Components;

using UnityEngine;

namespace Game.UIControllers.StoreDialog.Components.Blueprints.Static
{
    public class StaticBlueprintDetailsPanel : DetailsPanel
    {
        [SerializeField]
        private ContextPathComponent m_RootContextPath = null;

        [SerializeField]
        private GameObject m_Icons = null;

        [SerializeField]
        private FormationPositionMap m_FormationMap = null;

        private BlueprintController mBlueprintController;
        private bool mIsFormation;

        private void Awake()
        {
            // Removing the handler before adding it leaves exactly one subscription.
            m_RootContextPath.OnContextChanged -= HandleOnContextChanged;
            m_RootContextPath.OnContextChanged += HandleOnContextChanged;

            CheckBlueprintType();
        }

        protected override void OnTaldevexDestroy()
        {
            m_RootContextPath.OnContextChanged -= HandleOnContextChanged;

            base.OnTaldevexDestroy();
        }

        public void BuyBlueprint()
        {
            //Refind blueprint at time of purchase in case we have navigated away
            FindNewBlueprint();

            if (mBlueprintController != null)
            {
                int cost = mBlueprintController.CurrentContext.GetValueOrElse("completeCost.Coins.cost", 0);
                Singleton<UIManager>.Inst.QueueDialog(new SpendConfirmInitData(cost, Call.Make(OnConfirmBlueprintPurchase), this.gameObject, "blueprint_complete"));
            }
        }

        /// <summary>
        /// Uses the controller resolved in BuyBlueprint, so the purchase targets the blueprint that
        /// was shown when the button was pressed.
        /// </summary>
        private void OnConfirmBlueprintPurchase()
        {
            mBlueprintController.BuyBlueprint();
        }

        private void FindNewBlueprint()
        {
            if (m_RootContextPath == null)
            {
                return;
            }

            // An empty "instance.Id" or a missing base leaves the previously found controller
            // unchanged.
            Context context = Context.Root.Get(m_RootContextPath.FullContextPath);
            string switchId = context.GetValueOrElse("instance.Id", string.Empty);
            if (!string.IsNullOrEmpty(switchId) && Singleton<RootView>.Inst.BaseControl != null)
            {
                mBlueprintController = Singleton<RootView>.Inst.BaseControl.FindObj<BlueprintController>(switchId);
            }
        }

        private void HandleOnContextChanged()
        {
            CheckBlueprintType();
        }

        private void CheckBlueprintType()
        {
            if (m_RootContextPath == null)
            {
                return;
            }

            Context context = Context.Root.Get(m_RootContextPath.FullContextPath);

            string completedModuleName = context.GetValueOrElse("completedItem.type", string.Empty);
            string completedModuleTag = context.GetValueOrElse("completedItem.tag", string.Empty);
            // Defaults to -1 when "cur" is absent, so an unpurchased formation opens the map in
            // "blueprint" mode.
            int currentPieces = context.GetValueOrElse("cur", -1);
            FindNewBlueprint();

            // Only the exact tag "Formation" switches the panel from icons to the formation map.
            mIsFormation = completedModuleTag == "Formation";

            if (m_Icons != null)
            {
                m_Icons.SetActive(!mIsFormation);
            }

            if (m_FormationMap != null)
            {
                m_FormationMap.gameObject.SetActive(mIsFormation);

                if (mIsFormation)
                {
                    // A formation with at least one piece is shown as "equipped"; one with zero
                    // pieces or no count is shown as "blueprint".
                    bool isFleetMap = currentPieces > 0;//When the formation has been purchased it will have a number of pieces
                    m_FormationMap.Init(completedModuleName, isFleetMap ? "equipped" : "blueprint", false);
                }
            }

        }
    }
}
