/*
 * Drives the action buttons of a hull selector's right-hand panel for the ship whose context path
 * is in Path: adding it to or removing it from a fleet, refit, info, upgrade and scrap, plus
 * speeding up or cancelling ship factory construction. Each handler resolves the ship through
 * GetController, which reads the "Id" value at the context path and looks that id up on the base
 * control. Fleet changes all go through AddRemoveFromFleet, which acts only while the fleet button
 * is enabled and active. A double-press on a ship already in a fleet also subscribes to the static
 * fleet configuration event, so that once a change reports the empty hull id, AddRemoveFromFleet
 * runs again for Path.
 */
namespace Game.UIControllers.HullSelector.Components
{
    using System;
    using UnityEngine;
    using Lib.Core;
    using Lib.Core.Utils;
    using Lib.Core.Process;
    using Lib.Engine;
    using Lib.Engine.GameData;
    using Lib.Engine.UIManagement;
    using global::Game.Controllers.Base;
    using global::Game.Entity;
    using global::Game.UIControllers.Common;
    using global::Game.UIControllers.Common.MultiStateButton;
    using global::Game.UIControllers.Common.HullSelectorPopupDialog.Handheld;
    using global::Game.UIControllers.Crafting.Web;
    using global::Game.UIControllers.ShipFactoryDialog.InitData;
    using global::Game.UIControllers.ShipUpgrade;

    public class DynamicHullRightPanel : RightHandPanelComponent
    {
        [SerializeField]
        private MultiStateButton m_FleetButton;

        [SerializeField]
        private MultiStateButton m_RefitButton;

        public BaseFleetController SelectedFleet { get; set; }

        public string SelectedSlot { get; set; }

        public DynamicHullSelectorController ParentDialog { get; set; }

        protected override void OnTaldevexDestroy()
        {
            // The event is static and keeps a reference to this handler, so it is detached here to
            // stop a destroyed panel from being called.
            BaseFleetController.OnFleetConfigurationChanged -= this.HandleOnFleetConfigurationChanged;
            base.OnTaldevexDestroy();
        }

        public override void OnItemDoublePress(object newItem, string path)
        {
            // Double-presses are ignored entirely while a script trigger runs, including the base
            // handling.
            if (Singleton<RootView>.Inst.ScriptTriggerRunning)
            {
                return;
            }
            base.OnItemDoublePress(newItem, path);
            BaseShipController controller = this.GetController(path);
            if (controller != null && controller.IsInFleet)
            {
                // Removing before adding keeps at most one subscription, however many times the
                // ship is double-pressed.
                BaseFleetController.OnFleetConfigurationChanged -= this.HandleOnFleetConfigurationChanged;
                BaseFleetController.OnFleetConfigurationChanged += this.HandleOnFleetConfigurationChanged;
            }
            this.AddRemoveFromFleet(controller);
        }

        private BaseShipController GetController(string path)
        {
            // The implicit Unity bool check treats a missing or destroyed base control as absent;
            // an empty path also yields null.
            if (!Singleton<RootView>.Inst.BaseControl || string.IsNullOrEmpty(path))
            {
                return null;
            }
            Context context = Context.Root.Get(path);
            // With no "Id" at the path the lookup uses "0".
            return Singleton<RootView>.Inst.BaseControl.FindObj<BaseShipController>(context.GetValueOrElse("Id", "0"));
        }

        private void HandleOnFleetConfigurationChanged(string equipId)
        {
            // Only a change carrying the main "EmptyHull" object's id counts, and the handler
            // detaches before acting so it runs once per subscription.
            if (equipId == Singleton<RootView>.Inst.BaseControl.GetMainBaseObject("EmptyHull").Id)
            {
                BaseFleetController.OnFleetConfigurationChanged -= this.HandleOnFleetConfigurationChanged;
                // Uses the panel's own Path, not the path passed to the double-press.
                BaseShipController controller = this.GetController(this.Path);
                this.AddRemoveFromFleet(controller);
            }
        }

        public void OnAddRemoveFromFleetButtonPressed()
        {
            BaseShipController controller = this.GetController(this.Path);
            this.AddRemoveFromFleet(controller);
        }

        private void AddRemoveFromFleet(BaseShipController controller)
        {
            // A null ship, a disabled button or an inactive button makes every fleet action a
            // no-op.
            if (controller != null && this.m_FleetButton.ButtonEnabled && this.m_FleetButton.isActiveAndEnabled)
            {
                if (controller.IsInFleet && controller.CurrentContext != null)
                {
                    // With no "Fleet.Id" in the ship's context nothing is removed.
                    string fleetId = controller.CurrentContext.GetValueOrElse("Fleet.Id", string.Empty);
                    if (!string.IsNullOrEmpty(fleetId))
                    {
                        BaseFleetController baseFleetController = Singleton<RootView>.Inst.BaseControl.FindObj<BaseFleetController>(fleetId);
                        if (baseFleetController != null)
                        {
                            // The dictionary key is the slot index; for a ship found under key 2,
                            // the removal is sent for slot "2" with the repair yard and empty hull
                            // ids.
                            System.Collections.Generic.Dictionary<int, BaseShipController> fleetShips = baseFleetController.getFleetShips();
                            foreach (System.Collections.Generic.KeyValuePair<int, BaseShipController> current in fleetShips)
                            {
                                if (current.Value != null && current.Value.Id == controller.Id)
                                {
                                    string id = Singleton<RootView>.Inst.BaseControl.GetMainBaseObject("RepairYard").Id, emptyHullId = Singleton<RootView>.Inst.BaseControl.GetMainBaseObject("EmptyHull").Id;
                                    baseFleetController.RemoveShipFromFleet(id, baseFleetController.Id, current.Key.ToString(), emptyHullId);
                                    break;
                                }
                            }
                        }
                    }
                }
                else if (controller != null && this.SelectedFleet != null)
                {
                    string id = Singleton<RootView>.Inst.BaseControl.GetMainBaseObject("RepairYard").Id;
                    // The fleet id is converted to an int, so a non-numeric id makes
                    // Convert.ToInt32 throw before any request is sent.
                    controller.SetInFleet(Convert.ToInt32(this.SelectedFleet.Id));
                    this.SelectedFleet.AddShipToFleet(id, this.SelectedFleet.Id, this.SelectedSlot, controller.Id);
                    if (this.ParentDialog != null)
                    {
                        // Closing the parent dialog follows a successful add only, not a removal.
                        this.ParentDialog.BackButtonClose();
                    }
                }
            }
        }

        public void OnRefitButtonPressed()
        {
            // Refit opens only from a base or meta view; the ship passed in may be null.
            if (Singleton<RootView>.Inst.CurrentView is BaseView || Singleton<RootView>.Inst.CurrentView is MetaView)
            {
                Singleton<UIManager>.Inst.QueueDialog(new RefitShipInitData(this.GetController(this.Path)));
            }
        }

        public void OnInfoButtonPressed()
        {
            BaseShipController controller = this.GetController(this.Path);
            if (controller != null)
            {
                // The ship travels with the load request and reaches
                // OnHullSelectorPopupDialogLoaded once the prefab is loaded.
                Singleton<UIManager>.Inst.QueueDialog("HullSelectorPopup", "UIAssets/Prefabs/Platforms/HandheldDevice/HullSelector/Handheld-HullSelectorPopupDialog.prefab", Call<GameObject>.Make<BaseShipController>(new Delegate<GameObject, BaseShipController>(this.OnHullSelectorPopupDialogLoaded), controller), RootView.LAYER_PRIMARY_DIALOGS, 6);
            }
        }

        public void OnScrapButtonPressed()
        {
            BaseShipController controller = this.GetController(this.Path);
            if (controller != null)
            {
                // The parent is told about the scrap before the recycle request goes out.
                this.ParentDialog.OnScrapShipRequest(controller.Id);
                Singleton<RootView>.Inst.BaseComms.RecycleRequest(controller.Id);
            }
        }

        public void OnInstantCompleteConstructionPressed()
        {
            if (!Singleton<RootView>.Inst.BaseControl)
            {
                return;
            }
            // The cast gives null when the main "ShipFactory" object is not a
            // ShipFactoryController, and then nothing is sent.
            ShipFactoryController shipFactoryController = Singleton<RootView>.Inst.BaseControl.GetMainBaseObject("ShipFactory") as ShipFactoryController;
            if (shipFactoryController != null)
            {
                // The factory's current state tag picks which process is accelerated.
                Singleton<RootView>.Inst.BaseComms.AccelProcess(shipFactoryController.Id, shipFactoryController.GetCurrentStateTag());
            }
        }

        public void OnCancelConstructionPressed()
        {
            if (!Singleton<RootView>.Inst.BaseControl)
            {
                return;
            }
            ShipFactoryController shipFactoryController = Singleton<RootView>.Inst.BaseControl.GetMainBaseObject("ShipFactory") as ShipFactoryController;
            if (shipFactoryController != null)
            {
                // Cancelling is handed to the root view with the same state tag used for
                // acceleration.
                Singleton<RootView>.Inst.OnCancelProcess(shipFactoryController, shipFactoryController.GetCurrentStateTag());
            }
        }

        public void OnUpgradeButtonPressed()
        {
            BaseShipController controller = this.GetController(this.Path);
            if (controller != null)
            {
                // A consumable upgrade with a count above zero opens the upgrade dialog and stops
                // there; otherwise a recipe type, if any, opens the crafting dialog.
                if (controller.CurrentContext.GetValueOrElse("type.consumableContext.displayCount", 0) > 0)
                {
                    Singleton<UIManager>.Inst.QueueDialog("Upgrade Ship", "GameAssets/UI/Prefabs/Desktop/FleetManager/ShipUpgradeDialog.prefab", Call<GameObject>.Make<BaseShipController>(new Delegate<GameObject, BaseShipController>(this.OnUpgradeShipPopupLoaded), controller), RootView.LAYER_WARNING_DIALOGS, 0);
                    return;
                }
                string recipeType = controller.CurrentContext.GetValueOrElse("type.upgradeInfo.recipeType.type", string.Empty);
                if (!string.IsNullOrEmpty(recipeType))
                {
                    Singleton<GameEventManager>.Inst.SpawnCraftingDialog(CraftingDialog.OPEN_TO_TAB.DONT_CARE, recipeType);
                }
            }
        }

        private void OnUpgradeShipPopupLoaded(GameObject obj, BaseShipController controller)
        {
            ShipUpgradeDialog shipUpgradeDialog = obj.GetComponent<ShipUpgradeDialog>();
            if (shipUpgradeDialog != null)
            {
                // Without a product in the ship's context the loaded dialog is left uninitialised.
                string product = controller.CurrentContext.GetValueOrElse("type.consumableContext.type.product", string.Empty);
                if (!string.IsNullOrEmpty(product))
                {
                    shipUpgradeDialog.Init(controller, product);
                }
            }
        }

        private void OnHullSelectorPopupDialogLoaded(GameObject obj, BaseShipController controller)
        {
            HandheldHullSelectorPopupDialog component = obj.GetComponent<HandheldHullSelectorPopupDialog>();
            if (component != null)
            {
                // The popup is initialised with false as its second argument.
                component.Init(controller, false);
            }
        }

        public void OnUpgradeClick()
        {
            // The ship is passed even when GetController returns null.
            Singleton<GameEventManager>.Inst.SpawnShipUpgradePopupDialog(this.GetController(this.Path));
        }
    }
}
