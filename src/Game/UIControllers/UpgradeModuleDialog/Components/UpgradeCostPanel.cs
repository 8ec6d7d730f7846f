/*
 * Cost panel of the module upgrade dialog that keeps the upgrade's time and coin cost in step with
 * cost modifiers and turns button clicks into base commands. InitUpgradeCostPanel binds to a
 * module controller, runs the upgrade time through the modifier and derives the instant-upgrade
 * coin cost from the result, then listens for modifier updates and module disposal. Instant
 * actions with a positive coin cost pass through a spend confirmation dialog first; free ones are
 * sent at once. Disposal of the module or of the panel removes the modified time and detaches the
 * listeners.
 */
using System;
using Game.Controllers;
using Game.Controllers.Base;
using Game.Entity;
using Game.UIControllers.SpendConfirmation.InitData;
using Game.UIControllers.TBar.Components;
using Game.Utils;
using Lib.Core.Utils;
using Lib.Engine.GameData;
using Lib.Engine.UIManagement;
using UnityEngine;
using Call = Lib.Core.Process.Call;
using Delegate = Lib.Core.Process.Delegate;

namespace Game.UIControllers.UpgradeModuleDialog.Components
{
    public class UpgradeCostPanel : CostsPanel
    {
        /// <summary>
        /// Every command sent from this panel uses this id; OnUpgradeInstantClicked looks the
        /// module up again by it.
        /// </summary>
        private string mModuleId;
        private ModuleController mController;
        
        /// <summary>
        /// May be called again with another controller: the old controller's listeners are removed
        /// first, so only one set stays attached.
        /// </summary>
        public void InitUpgradeCostPanel(ModuleController controller)
        {
            if (mController != null)
            {
                mController.OnDisposing -= HandleOnDisposing;
                Singleton<CostModifier>.Inst.OnModifierUpdated -= HandleOnModifiersUpdated;
            }
            
            mModuleId = controller.Id;
            mController = controller;
            AdjustConstructTime();

            Singleton<CostModifier>.Inst.OnModifierUpdated += HandleOnModifiersUpdated;
            mController.OnDisposing += HandleOnDisposing;
        }
        
        protected override void OnTaldevexDestroy()
        {
            // Runs the same cleanup as module disposal; HandleOnDisposing does not use its
            // argument.
            HandleOnDisposing(mController);
            base.OnTaldevexDestroy();
        }

        /// <summary>
        /// Always unhooks the modifier listener; the module-side cleanup runs only while the
        /// controller is alive, and max-level modules skip removing the time modification because
        /// AdjustConstructTime never modifies their cost.
        /// </summary>
        private void HandleOnDisposing(ObjectController obj)
        {
            Singleton<CostModifier>.Inst.OnModifierUpdated -= HandleOnModifiersUpdated;
            if (Lib.Core.Process.Disposable.IsAlive(mController))
            {
                if (mController.IsMaxLevel == false)
                {
                    Singleton<CostModifier>.Inst.RemoveModifiedCostInfo(mController, "type.upgradesTo.cost.Time");
                }
                
                mController.OnDisposing -= HandleOnDisposing;
            }
        }

        /// <summary>
        /// The base time comes from "type.upgradesTo.cost.Time" (-1 when absent) and goes through
        /// the time modifier; the instant coin price is computed from that modified time and goes
        /// through the coin modifier under "type.upgradesTo.cost.Coins".
        /// </summary>
        private void AdjustConstructTime()
        {
            if (mController.IsMaxLevel == false)
            {
                int unmodifiedTime = mController.CurrentContext.GetValueOrElse("type.upgradesTo.cost.Time", -1);
                int timeCost = Singleton<CostModifier>.Inst.ModifyCost(mController, "time", "upgrade", string.Empty, "type.upgradesTo.cost.Time", unmodifiedTime);
                
                int coinCost = Singleton<RootView>.Inst.CalculateInstantCost(timeCost, 0);
                Singleton<CostModifier>.Inst.ModifyCost(mController, "cost", "upgrade", string.Empty, "type.upgradesTo.cost.Coins", coinCost);
            }
        }

        /// <summary>
        /// Only time-currency changes matter, and only when the module has a positive base upgrade
        /// time; a time of 0 or a missing key (-1) skips the recalculation.
        /// </summary>
        private void HandleOnModifiersUpdated(string category, string subCategory, string currency)
        {
            if (currency != "time")
            {
                return;
            }

            if (mController.CurrentContext.GetValueOrElse("type.upgradesTo.cost.Time", -1) > 0)
            {
                AdjustConstructTime();
            }
        }

        /// <summary>
        /// Closes the parent dialog before sending the normal, non-instant upgrade.
        /// </summary>
        public void OnUpgradeClicked()
        {
            mParentDialog.Close();
            Singleton<RootView>.Inst.BaseComms.Upgrade(mModuleId, false);
        }

        /// <summary>
        /// Reads the coin cost from the module's current context (0 when absent); a positive cost
        /// queues a spend confirmation that calls OnUpgradeInstantConfirm, otherwise the instant
        /// upgrade is sent right away.
        /// </summary>
        public void OnUpgradeInstantClicked()
        {
            Context context = Singleton<RootView>.Inst.BaseControl.FindObj(mModuleId).CurrentContext;
            
            int cost = context.GetValueOrElse("type.upgradesTo.cost.Coins", 0);
            if (cost > 0)
            {
                Singleton<UIManager>.Inst.QueueDialog(
                    new SpendConfirmInitData(
                        cost,
                        Call.Make(OnUpgradeInstantConfirm),
                        gameObject,
                        "upgrademodule_instant"
                        ));
            }
            else
            {
                mParentDialog.Close();
                Singleton<RootView>.Inst.BaseComms.Upgrade(mModuleId, true);
            }
        }

        private void OnUpgradeInstantConfirm()
        {
            mParentDialog.Close();
            Singleton<RootView>.Inst.BaseComms.Upgrade(mModuleId, true);
        }

        /// <summary>
        /// Acts on whichever module is currently in the "build" queue, not on this panel's module;
        /// the price is read from "/buildqueues.build.build.instCost".
        /// </summary>
        public void OnInstantCurrentBuildClick()
        {
            ModuleController module = Singleton<RootView>.Inst.BaseControl.GetCurrentBuildingModule("build");
            if (module != null)
            {
                int cost = Context.Root.GetValueOrElse(StringUtil.EmptyStringBuilder
                                            .Append("/buildqueues.")
                                            .Append("build")
                                            .Append(".build.instCost").ToString(), 0);
                if (cost > 0)
                {
                    Singleton<UIManager>.Inst.QueueDialog(
                        new SpendConfirmInitData(
                            cost,
                            Lib.Core.Process.Call.Make<ModuleController>(OnConfirmInstantBuild, module),
                            gameObject,
                            "build_accelerateblocker"
                            ));
                }
                else
                {
                    Singleton<RootView>.Inst.BaseComms.AccelProcess(module.Id, module.GetCurrentStateTag());
                }
            }
        }
        
        /// <summary>
        /// Same flow as OnInstantCurrentBuildClick, but the price comes from
        /// ".building.activeProcess.instCost" and the confirmation is queued with the repair
        /// identifier.
        /// </summary>
        public void OnInstantRepairClick()
        {
            ModuleController module = Singleton<RootView>.Inst.BaseControl.GetCurrentBuildingModule("build");
            if (module != null)
            {
                int cost = Context.Root.GetValueOrElse(StringUtil.EmptyStringBuilder
                                                                      .Append("/buildqueues.")
                                                                      .Append("build")
                                                                      .Append(".building.activeProcess.instCost").ToString(), 0);

                if (cost > 0)
                {
                    Singleton<UIManager>.Inst.QueueDialog(
                        new SpendConfirmInitData(
                            cost,
                            Lib.Core.Process.Call.Make<ModuleController>(OnConfirmInstantBuild, module),
                            gameObject,
                            "repairmodule_accelerateblocker"
                        ));
                }
                else
                {
                    Singleton<RootView>.Inst.BaseComms.AccelProcess(module.Id, module.GetCurrentStateTag());
                }
            }
        }

        /// <summary>
        /// The module is captured when the confirmation is queued; its state tag is read when the
        /// player confirms.
        /// </summary>
        private void OnConfirmInstantBuild(ModuleController m)
        {
            if (m != null)
            {
                Singleton<RootView>.Inst.BaseComms.AccelProcess(m.Id, m.GetCurrentStateTag()); 
            }
        }

        public void OnCancelCurrentBuildClick()
        {
            ModuleController module = Singleton<RootView>.Inst.BaseControl.GetCurrentBuildingModule("build");
            if (module != null)
            {
                Singleton<RootView>.Inst.OnCancelProcess(module, null);
            }
        }

        /// <summary>
        /// Hides the panel before sending the recycle request.
        /// </summary>
        public void OnRecycleClicked()
        {
            gameObject.SetActive(false);
            Singleton<RootView>.Inst.BaseComms.RecycleRequest(mModuleId);
        }

        public void OnStartMissionClicked()
        {
            Singleton<RootView>.Inst.BaseComms.TriggerModuleUpgradeMission(mModuleId);
        }

        /// <summary>
        /// Requests the purchase of this module's resources and reports the command as sent.
        /// </summary>
        protected override bool SendPurchaseResourcesCommand(BaseController baseControl)
        {
            baseControl.BaseComms.PurchaseResources(mModuleId);
            return true;
        }
    }
}
