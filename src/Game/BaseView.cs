/*
 * Runs the base screen. It listens to the BaseController's events, turns context-menu clicks into
 * server calls through BaseComms or into queued dialogs, and reloads module entities after a
 * rotation or an upgrade. It also picks a grid cell for each newly placed module and drives the
 * call-to-action (CTA) breadcrumb icons for each work queue. The inherited mModules list is the
 * shared lookup from controllers to their on-screen Module entities. A set of flags decides when
 * tutorial breadcrumbs may load and whether building placement is locked or disabled.
 * UpdateQueueCTAs always closes the idle-queue icons first and then rebuilds them from the
 * BaseQueueAgent's current state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using com.belvora.net.proto;
using Game.Controllers;
using Game.Controllers.Base;
using Game.Controllers.Fleet;
using Game.Controllers.Interfaces;
using Game.Entity;
using Game.Entity.Base;
using Game.UIControllers;
using Game.UIControllers.ContextMenu;
using Game.UIControllers.ModuleCTA.InitData;
using Game.UIControllers.Breadcrumb.InitData;
using Game.UIControllers.ManageModuleDialog;
using Game.UIControllers.RecycleModuleDialog;
using Game.UIControllers.ResearchDialogV2.InitData;
using Game.UIControllers.ShipFactoryDialog.InitData;
using Game.UIControllers.StoreDialog;
using Game.UIControllers.TutorialBreadcrumb.InitData;
using Game.UIControllers.UpgradeModuleDialog;
using Lib.Core.Logging;
using Lib.Core.Math;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Core.Worker;
using Lib.Engine;
using Lib.Engine.Audio;
using Lib.Engine.Entity;
using Lib.Engine.Graphics;
using Lib.Engine.UIManagement;
using Game.UIControllers.FleetManagerDialogV2;
using Lib.Core;
using UnityEngine;

namespace Game
{
    /// <summary>
    /// Controller is inherited from GameView. Every base-specific call reaches it through
    /// GetBaseController, so this view is only meaningful when its controller is a BaseController.
    /// </summary>
    public sealed class BaseView : GameView
    {
        /// <summary>
        /// Holds the controller whose first position update should move the camera. LookAtModule
        /// sets it when data has not loaded yet. It is cleared, and its handler removed, either by
        /// HandleOnModulePositionUpdated or by Dispose.
        /// </summary>
        private IModuleController mPendingLookController;

        /// <summary>
        /// One logger shared by all instances, used for placement, rotation and context-menu
        /// tracing.
        /// </summary>
        private static readonly Logger log = Log.GetLoggerForClass(typeof (BaseView));

        /// <summary>
        /// Raised from OnModulePositioned after the base class has finished positioning the module.
        /// </summary>
        public event Action<Module> OnModulePlaced;

        /// <summary>
        /// These four fields feed CheckPlacementLegalityAdditionalRules. While mPlacementLocked is
        /// true, only a placement whose truncated position and size match mPlacementLockPos and
        /// mPlacementLockSize exactly can pass.
        /// </summary>
        private bool mPlacementLocked = false;
        /// <summary>
        /// When true, this blocks every placement, whatever the lock state, because
        /// CheckPlacementLegalityAdditionalRules tests it first.
        /// </summary>
        private bool mPlacementDisabled = false;
        private Vector2 mPlacementLockPos = Vector2.zero;
        private Vector2 mPlacementLockSize = Vector2.zero;

        /// <summary>
        /// A one-way latch. Code in this class only sets it to true, and only outside an active
        /// tutorial. LoadContextTutorialBreadcrumb does nothing until it is set, so modules loaded
        /// earlier get their breadcrumbs in the bulk loop that sets it.
        /// </summary>
        private bool mLoadContextTutorialBreadcrumbs;

        /// <summary>
        /// The "as" cast gives null when Controller is not a BaseController, so the null checks
        /// elsewhere in this class cover that case.
        /// </summary>
        public BaseController GetBaseController { get { return Controller as BaseController; } }

        /// <summary>
        /// Reports a non-BaseController (naming its type, or "null") before running the base setup.
        /// If the data is already loaded at that point, it runs the same handler that the
        /// OnInitialDataLoaded subscription uses, so that processing still happens for a view
        /// created late.
        /// </summary>
        public override void Init(GlobalParams.ViewParams viewParams, GameController controller, IWorker viewSwitchWorker) {
            if(!(controller is BaseController))
                DebugUtils.Break("Controller is not a base controller: ", (controller == null) ? "null" : controller.GetType().FullName);
            base.Init(viewParams, controller, viewSwitchWorker);
            if(GetBaseController.InitialDataLoaded) {
                OnInitialBaseControllersLoaded(true);
            }
        }

        /// <summary>
        /// Drops the one-shot position subscription, so a pending camera jump cannot call back into
        /// a disposed view.
        /// </summary>
        public override void Dispose() {
            if(mPendingLookController != null) {
                mPendingLookController.OnPositionUpdated -= HandleOnModulePositionUpdated;
                mPendingLookController = null;
            }
            base.Dispose();
        }

        /// <summary>
        /// Hooks the base-specific events after the base class registration. Each subscription here
        /// has a matching removal in ClearControllerEvents.
        /// </summary>
        protected override void RegisterForControllerEvents() {
            base.RegisterForControllerEvents();

            if(GetBaseController != null) {
                GetBaseController.OnNewBaseObject += OnCreateBaseObjectController;
                GetBaseController.OnPowerDistanceChanged += SetPoweredDistance;
                GetBaseController.OnInitialDataLoaded += OnInitialBaseControllersLoaded;

                GetBaseController.OnNewEditModule += OnNewEditModuleController;
            }
        }

        /// <summary>
        /// Closes every CTA icon while the queue agent is still reachable, then unhooks the events.
        /// The OnCTAUpdate handler removed at the end is the one added by RegisterToBaseQueueAgent.
        /// </summary>
        protected override void ClearControllerEvents() {
            CloseAllCTAs();
            base.ClearControllerEvents();

            if(GetBaseController != null) {
                GetBaseController.OnNewBaseObject -= OnCreateBaseObjectController;
                GetBaseController.OnPowerDistanceChanged -= SetPoweredDistance;
                GetBaseController.OnInitialDataLoaded -= OnInitialBaseControllersLoaded;

                GetBaseController.OnNewEditModule -= OnNewEditModuleController;
            }

            if(Singleton<RootView>.Inst.QueueAgent != null) {
                Singleton<RootView>.Inst.QueueAgent.OnCTAUpdate -= UpdateQueueCTAs;
            }
        }

        /// <summary>
        /// Does nothing for partial data. For full data, it loads context breadcrumbs for every
        /// known module once (guarded by the latch and the tutorial state) and then runs
        /// OnControllerDataLoaded.
        /// </summary>
        private void OnInitialBaseControllersLoaded(bool isFullData) {
            if(isFullData) {
                if(!mLoadContextTutorialBreadcrumbs && Singleton<RootView>.Inst.TutorialState != RootView.TutorialStateType.Active)
                {
                    mLoadContextTutorialBreadcrumbs = true;

                    foreach(Module module in mModules)
                    {
                        LoadContextTutorialBreadcrumb(module);
                    }
                }

                OnControllerDataLoaded();
            }
        }

        /// <summary>
        /// Switches on the first token, so tokens must hold at least one element. "mid" reapplies
        /// the home planet context once the planet mesh is ready. "ista" triggers the same one-time
        /// breadcrumb load as full data does. Every token set is then passed on to the base class.
        /// </summary>
        public override void DispatchBase(string[] tokens) {
            switch(tokens[0]) {
                case "mid": {
                            if(mReadyForPlanetMesh) {
                                SetHomePlanetContext(Singleton<RootView>.Inst.HomePlanetTypeContext);
                            }
                            break;
                        }
                case "ista":
                    {
                        if (!mLoadContextTutorialBreadcrumbs && Singleton<RootView>.Inst.TutorialState != RootView.TutorialStateType.Active)
                        {
                            mLoadContextTutorialBreadcrumbs = true;

                            foreach (Module module in mModules)
                            {
                                LoadContextTutorialBreadcrumb(module);
                            }
                        }
                        break;
                    }
            }
            base.DispatchBase(tokens);
        }

        /// <summary>
        /// Short token sets, and any with a third token other than "cc", go to the base class. A
        /// "cc" event is handled here and is not forwarded.
        /// </summary>
        public override void DispatchEvent(string[] tokens) {
            if(tokens.Length < 4)
                base.DispatchEvent(tokens);
            else
            {
                switch (tokens[2])
                {
                    case "cc":
                        DialogPackage package = Singleton<UIManager>.Inst.GetDialogPackageWithTag("Repair Yard");
                        if (package != null && package.IsOpen)
                        {
                            // A direct cast, so a dialog tagged "Repair Yard" must be a
                            // FleetManagerControllerV2 or this throws.
                            FleetManagerControllerV2 fm = (FleetManagerControllerV2)package.Dialog;
                            if (fm != null)
                            {
                            }
                        }
                        break;
                    default:
                        base.DispatchEvent(tokens);
                        break;
                }
                
            }
        }

        private void OnCreateBaseObjectController(BaseObjectController controller) {
            OnCreateControllerObject(controller);
        }

        /// <summary>
        /// If a Manage Module dialog is already open, it is reloaded with the new edit controller
        /// instead of opening a second one. Otherwise a fresh dialog is queued.
        /// </summary>
        private void OnNewEditModuleController(EditModuleController controller)
        {
            DialogPackage package = Singleton<UIManager>.Inst.GetDialogPackageWithTag("Manage Module");
            if (package != null && package.IsOpen)
            {
                // A direct cast, so any open dialog tagged "Manage Module" must be a
                // ManageModuleV2Controller.
                ManageModuleV2Controller mm = (ManageModuleV2Controller)package.Dialog;
                if (mm != null)
                {
                    mm.ReloadDialogFromController(controller);
                }
            }
            else
            {
                SpawnManageDialog(controller);
            }
        }

        /// <summary>
        /// Covers modules that load after the bulk breadcrumb pass. For these, the latch is already
        /// set, so each one gets its breadcrumb on arrival.
        /// </summary>
        protected override void OnModuleLoaded(Module module)
        {
            base.OnModuleLoaded(module);
            LoadContextTutorialBreadcrumb(module);
        }

        /// <summary>
        /// Skips null, disposed or context-less modules. A breadcrumb is queued only once the latch
        /// is set, the initial data is loaded and the trigger system offers at least one script
        /// code for this module.
        /// </summary>
        private void LoadContextTutorialBreadcrumb(Module module)
        {
            if(module == null || module.IsDisposed || module.CurrentContext == null)
                return;

            BaseController baseController = GetBaseController;
            if(mLoadContextTutorialBreadcrumbs && baseController != null && baseController.InitialDataLoaded
                && baseController.ScriptTriggerSystem != null)
            {
                string[] scriptCodes = baseController.ScriptTriggerSystem.GetModuleBreadcrumbScriptCodes(module.BaseModuleControl);
                if(scriptCodes != null && scriptCodes.Length > 0)
                {
                    // Tags the dialog by module type, so a module with "type.type" X gets the tag
                    // "ContextBreadcrumb_X".
                    string dialogTag = StringUtil.EmptyStringBuilder.Append("ContextBreadcrumb_").Append(module.CurrentContext["type.type"]).ToString();
                    Singleton<UIManager>.Inst.QueueDialog(new TutorialBreadcrumbInitData(this, scriptCodes, module) { DialogTagOverride = dialogTag});
                }
            }
        }

        /// <summary>
        /// Rotates by swapping the grid width and height, so a 2x3 footprint becomes 3x2. A square
        /// footprint returns before GridSize or GridRot change.
        /// </summary>
        public void OnRotateModule(IGridPositionableController obj, Module mod) {
            if(obj != null) {
                Vector2 newSize = Vector2.zero;

                newSize.x = obj.GridSize.y;
                newSize.y = obj.GridSize.x;

                // Don't rotate a square module
                if(newSize.x == newSize.y)
                    return;

                obj.GridSize = newSize;
                // Toggles between 0 and 1. Any value other than 0 becomes 0.
                obj.GridRot = obj.GridRot == 0 ? 1 : 0;
                // The unrotated descriptor is used for rotation 0 and "type.rotateddescriptor" for
                // rotation 1. Each one names the params to load for that orientation.
                string descriptor = "type.descriptor";
                if(obj.GridRot == 1)
                    descriptor = "type.rotateddescriptor";

                string param_url = obj.CurrentContext[descriptor] as string;
                if(param_url != null) {
                    // The old entity's CTA is closed and the entity is disposed before the
                    // replacement loads. Only IModuleController objects reload; for other kinds
                    // the old entity is just removed.
                    CloseCTAForQueue(mod.BaseModuleControl.QueueRecommendation);
                    mod.Dispose();

                    log.Info("Creating: ", param_url, ", (", obj.GetType().Name, ")");
                    if(obj is IModuleController) {
                        param_url = GetParamsUrl(param_url);
                        Singleton<EntityManager>.Inst.LoadParams(param_url, Call<Lib.Engine.Entity.Entity>.Make(OnRotatedBaseObjectLoaded, param_url, obj), string.Empty);
                    }
                }
                else
                    log.Info("OnRotateModule: Unable to find descriptor for Id:", obj.Id, ", Kind:", obj.Kind, ", Type: ", obj.CurrentContext["type.type"]);
            }
        }

        /// <summary>
        /// Gives the new entity the controller's id before OnGridObjectLoaded registers it. The
        /// cast requires the rotated params to produce a Module.
        /// </summary>
        private void OnRotatedBaseObjectLoaded(Lib.Engine.Entity.Entity entity, string url, IGridPositionableController controller) {
            entity.Id = controller.Id;
            Module module = (Module)entity;
            OnGridObjectLoaded(entity, url, controller, null, null);
            module.ModulePickup(true);
        }

        /// <summary>
        /// Ignores null or disposed inputs. Otherwise it removes the old entity from mModules and
        /// disposes it, then reloads params from the controller's current state.
        /// OnModuleFinishedUpgrading is passed as the last argument to OnGridObjectLoaded.
        /// </summary>
        public void OnModuleUpgrade(Module entity, ModuleController controller)
        {
            if (entity == null || controller == null || entity.IsDisposed || controller.IsDisposed) { return; }
            mModules.Remove(entity);
            entity.Dispose();

            if (controller is IModuleController)
            {
                string param_url = GetParamsUrl((IGridPositionableController)controller);
                Singleton<EntityManager>.Inst.LoadParams(param_url, Call<Lib.Engine.Entity.Entity>.Make(OnGridObjectLoaded, param_url, controller, (MultiStageCallback)null,
                    Call<Lib.Engine.Entity.Entity>.Make(OnModuleFinishedUpgrading, controller)), string.Empty);
            }
        }

        /// <summary>
        /// The load is asynchronous, so the entity or the controller may already be disposed, or
        /// the entity may not be a Module, by the time this runs. In each of those cases it returns
        /// without notifying the module.
        /// </summary>
        private void OnModuleFinishedUpgrading(Lib.Engine.Entity.Entity entity, ModuleController controller)
        {
            if (Lib.Core.Process.Disposable.IsNullOrDisposed(entity) || Lib.Core.Process.Disposable.IsNullOrDisposed(controller) || !(entity is Module))
            { return; }
            ((Module)entity).OnUpgradeReloadCompleted();
        }

        /// <summary>
        /// Once data is loaded, the module's position is trusted and the camera jumps to it at
        /// once. Before that, the jump waits for the controller's next position update.
        /// </summary>
        public override void LookAtModule(Module module, IModuleController controller) {
            if(GetBaseController.InitialDataLoaded) {
                mScrollCamera.JumpTo(module.Pos);
            }
            else {
                mPendingLookController = controller;
                mPendingLookController.OnPositionUpdated += HandleOnModulePositionUpdated;
            }
        }

        /// <summary>
        /// A one-shot handler. It jumps to the reported position and then unsubscribes, so later
        /// moves of the module do not pull the camera.
        /// </summary>
        private void HandleOnModulePositionUpdated(Vector2 obj) {
            if(mPendingLookController != null) {
                mScrollCamera.JumpTo(obj);
                mPendingLookController.OnPositionUpdated -= HandleOnModulePositionUpdated;
                mPendingLookController = null;
            }
        }

        /// <summary>
        /// Routes the click by the target's type: module buttons, recycling a bonus node, or
        /// undocking a proxy fleet. Any button not listed under the target's type is logged and
        /// otherwise ignored.
        /// </summary>
        public override void OnContextMenuClick(ObjectController targetController, ContextMenuController.ContextButton type) {
            log.Info("Context Menu Click: ", type, ", Target: ", (targetController == null) ? "null" : targetController.GetType().Name,
                ", TargetID: ", (targetController == null) ? "null" : targetController.Id);
            if(targetController is ModuleController) {
                ModuleController mod = targetController as ModuleController;
                switch(type) {
                    case ContextMenuController.ContextButton.Construct: {
                            // The CLOUND device type opens the full store on its "modules" tab.
                            // Every other device gets the handheld construct prefab.
                            if(Singleton<Gfx>.Inst.QualitySettings.CurrentDevice == DeviceTypes.CLOUND) {
                                Singleton<UIManager>.Inst.QueueDialog(
                                    "Store",
                                    "UIAssets/Prefabs/ConstructDialog/ConstructDialog.prefab",
                                    Call<UnityEngine.GameObject>.Make(OnStoreDialogLoaded, "modules", string.Empty),
                                    RootView.LAYER_PRIMARY_DIALOGS,
                                    10);
                            } else {
                                Singleton<UIManager>.Inst.QueueDialog(
                                    "Store",
                                    "UIAssets/Prefabs/Platforms/HandheldDevice/ConstructModule/Handheld-ConstructModuleDialog.prefab",
                                    Call<UnityEngine.GameObject>.Make(OnSpawnConstructDialog),
                                    RootView.LAYER_PRIMARY_DIALOGS,
                                    10);
                            }
                    
                            }
                        break;
                    case ContextMenuController.ContextButton.Bank:
                        GetBaseController.BaseComms.Bank(mod.Id);
                        break;
                    case ContextMenuController.ContextButton.Upgrade:
                        Singleton<UIManager>.Inst.QueueDialog(
                            "Upgrade Module",
                            "UIAssets/Prefabs/UI/Dialogs/UpgradeModule/UpgradeModuleDialog.prefab",
                            Call<UnityEngine.GameObject>.Make(OnUpgradeModuleDialogLoaded, mod),
                            RootView.LAYER_PRIMARY_DIALOGS, 
                            10);                                 
                        break;
                    case ContextMenuController.ContextButton.Cancel:
                        Singleton<RootView>.Inst.OnCancelProcess(mod, null);
                        break;
                    case ContextMenuController.ContextButton.Instant:
                        GetBaseController.BaseComms.AccelProcess(mod.Id, mod.GetCurrentStateTag());
                        break;
                    case ContextMenuController.ContextButton.Manage_Fleet:

                        Singleton<GameEventManager>.Inst.SpawnRepairYardAtFleet(string.Empty, null);
                        break;
                    case ContextMenuController.ContextButton.Build:
                        Singleton<UIManager>.Inst.QueueDialog(new EditNewShipInitData());
                        break;
                    case ContextMenuController.ContextButton.Manage:
                        ManageModule(targetController);
                        break;
                    case ContextMenuController.ContextButton.Repair_All:
                        GetBaseController.BaseComms.RepairAllStore();
                        break;
                    case ContextMenuController.ContextButton.Craft:
                        Singleton<GameEventManager>.Inst.SpawnCraftingDialog(global::Game.UIControllers.Crafting.Web.CraftingDialog.OPEN_TO_TAB.DONT_CARE, string.Empty);
                        break;
                    // All four research buttons open the same research dialog, keyed by the
                    // clicked module's id.
                    case ContextMenuController.ContextButton.Research_Ship:
                    case ContextMenuController.ContextButton.Research_Tech:
                    case ContextMenuController.ContextButton.Research_Weapon:
                    case ContextMenuController.ContextButton.Research:
                        Singleton<UIManager>.Inst.QueueDialog(
                            new ResearchDialogInitData(targetController.Id)
                        );
                        break;
                    // Ore, Helium3 and All banking all send the same BankAll request for this
                    // module.
                    case ContextMenuController.ContextButton.Bank_Ore:
                    case ContextMenuController.ContextButton.Bank_Helium3:
                    case ContextMenuController.ContextButton.Bank_All:
                        GetBaseController.BaseComms.BankAll(mod.Id);
                        break;
                }
            }
            else if(targetController is BonusNodeController) {
                switch(type) {
                    case ContextMenuController.ContextButton.Dispose:                        
                        GetBaseController.BaseComms.Recycle(targetController.Id);
                        break;
                }
            }
            else if(targetController is ProxyFleet)
            {
                switch (type)
                {
                    case ContextMenuController.ContextButton.Undock:
                        ProxyFleet proxyFleet = targetController as ProxyFleet;
                        // Only a fleet whose MetaFleet is docked to the black market can be
                        // undocked. Anything else is logged as an error.
                        if(proxyFleet != null && proxyFleet.MetaFleet != null && proxyFleet.MetaFleet.IsDockedToBlackMarket)
                        {
                            proxyFleet.MetaFleet.RequestLeaveBlackMarket();
                        }
                        else
                        {
                            log.Error("Undock command but unable to find anything to undock");
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Looks up the module by id and does nothing when no such module exists.
        /// </summary>
        public void SpawnModuleRecycleDialog(string moduleID)
        {
            ModuleController mod = Controller.FindObj<ModuleController>(moduleID);
            if (mod != null)
            {
                Singleton<UIManager>.Inst.QueueDialog(
                    "Recycle Module",
                    "UIAssets/Prefabs/UI/Dialogs/RecycleModule/RecycleDialog.prefab",
                    Call<UnityEngine.GameObject>.Make(OnModuleRecycleDialogLoaded, mod),
                    RootView.LAYER_PRIMARY_DIALOGS,
                    10);
            }
        }

        /// <summary>
        /// When the refund would be reduced, the player must first confirm through a warning popup.
        /// Otherwise the recycle goes ahead immediately.
        /// </summary>
        public void RecycleBuilding(ModuleController controller, bool refundLost)
        {
            if (refundLost)
            {
                SpawnRecycleWarningDialog(controller);
            }
            else
            {
                ProcessModuleRecycle(controller);
            }
        }

        /// <summary>
        /// Builds a two-button popup whose button ids are "ok" and "cancel". The load callback
        /// compares the object's name with these ids.
        /// </summary>
        private void SpawnRecycleWarningDialog(ModuleController controller)
        {            
            var buttons = new[]  {
                    new GenericPopupDialogController.ButtonSetup
                        {
                            buttonType = GenericPopupDialogController.ButtonType.GenBlue,
                            label = "[/s.proceed]",
                            id = "ok"
                        },
                    new GenericPopupDialogController.ButtonSetup
                        {
                            buttonType = GenericPopupDialogController.ButtonType.GenBlue,
                            label = "[/s.contextbutton_cancel:U]",
                            id = "cancel"
                        }
                };

            Singleton<GameEventManager>.Inst.AddPopupDialog("scraprefundloss",
                        "[/s.unity_recycle_warning_title]",
                        "[/s.unity_recycle_reduced_refund]",
                        buttons,                        
                        Call<UnityEngine.GameObject>.Make(OnModuleRefundWarningLoaded, controller),
                        true,
                        false,
                        "UIAssets/Prefabs/UI/Popups/GenericPopupDialog.prefab", RootView.LAYER_WARNING_DIALOGS, 0, string.Empty);
        }

        /// <summary>
        /// Only the "ok" id continues to the recycle. Any other name, including "cancel", does
        /// nothing.
        /// </summary>
        private void OnModuleRefundWarningLoaded(UnityEngine.GameObject obj, ModuleController controller)
        {
            if (obj.name == "ok")
            {
                ProcessModuleRecycle(controller);
            }
        }

        /// <summary>
        /// Recycles only when a queue agent exists and reports the module as idle or producing. It
        /// then plays the recycle sound, sends the request and disposes the local controller. In
        /// every other state the call is silently dropped.
        /// </summary>
        private void ProcessModuleRecycle(ModuleController controller)
        {
            if (Singleton<RootView>.Inst.QueueAgent != null && Singleton<RootView>.Inst.QueueAgent.IsModuleIdleOrProducing(controller))
            {
                Singleton<AudioEngine>.Inst.Play(Singleton<AudioEngine>.Inst.GetSoundFromBankName("uimodulerecycle", null));
                Singleton<RootView>.Inst.BaseComms.Recycle(controller.Id);
                controller.Dispose();
            }
        }

        /// <summary>
        /// Only reached from the ModuleController branch of OnContextMenuClick, so the cast
        /// succeeds there. No dialog is opened here; the Manage Module dialog is opened or reloaded
        /// in OnNewEditModuleController.
        /// </summary>
        private void ManageModule(ObjectController controller)
        {
            ModuleController mod = controller as ModuleController;
            mod.EditModule();
        }

        /// <summary>
        /// The loaded callback fills the dialog only when the given controller is an
        /// EditModuleController.
        /// </summary>
        public void SpawnManageDialog(ObjectController moduleController)
        {
            Singleton<UIManager>.Inst.QueueDialog(
                "Manage Module",
                "GameAssets/UI/Prefabs/Desktop/ManageModule/ManageModuleV2Dialog.prefab",
                Call<UnityEngine.GameObject>.Make(OnManageModuleDialogLoaded, moduleController),
                RootView.LAYER_PRIMARY_DIALOGS,
                10);
        }

        /// <summary>
        /// The target must be non-null, because its Controller is read right after it becomes the
        /// selection.
        /// </summary>
        public void SetContextMenuTarget(BaseObject target)
        {
            SelectedEntity = target;
            Singleton<RootView>.Inst.SetContextMenuController(target.Controller);
        }

        /// <summary>
        /// The new module's cell is chosen and sent to the server before the base class finishes
        /// its placement handling.
        /// </summary>
        protected override void OnPlacementModuleLoaded(Module module) {
            DetermineLocationForNewModule(module);
            base.OnPlacementModuleLoaded(module);
        }

        /// <summary>
        /// Every other module and every bonus node is an obstacle; the new module's own controller
        /// is removed from the list so it does not block itself. An override on RootView gets the
        /// first attempt. If there is no override or it returns false, the manager tries cells next
        /// to the preferred adjacent targets, then falls back to a random cell.
        /// </summary>
        public void DetermineLocationForNewModule(Module module) {
            Vec2 location;

            ModuleController controller = module.Controller as ModuleController;

            List<ModuleController> controllerList = GetBaseController.FindAllObjectsOfAsList<ModuleController>((System.Predicate<ModuleController>)null);
            controllerList.Remove(controller);

            List<BonusNodeController> bonusNodeList = GetBaseController.FindAllObjectsOfAsList<BonusNodeController>((System.Predicate<BonusNodeController>)null);

            // The using block disposes the placement manager as soon as a location is chosen.
            using(GridPlacementManager manager = new GridPlacementManager(controllerList, bonusNodeList, controller)) {
                manager.Init();

                if(Singleton<RootView>.Inst.OverrideGridPlacementFunction == null || false == Singleton<RootView>.Inst.OverrideGridPlacementFunction(manager, module, out location)) {
                    if(!manager.TryFindPositionNear(controller.GetPreferredAdjacentPlacementTargets(), out location)) {
                        location = manager.RandomallyDetermineCell();
                    }
                }
            }

            ModuleController moduleController = module.BaseModuleControl;
            DebugUtils.Assert(moduleController != null, "Base module controller is null");
            log.Info("Placing new module '", moduleController.Id, "' at ", location);
            // The local grid position is set first, then the move is sent to the server, so the
            // view and the server agree on the chosen cell.
            moduleController.GridPos = location.ToVector2();

            GetBaseController.BaseComms.Move(moduleController.Id, location.X, location.Y, 0);
            // Lerp-Jump camera onto new module
            mScrollCamera.LerpTo(Iso.cartGridToIsoCellCenter(moduleController.GridPos, 1f, 1f), 1f, null);

            module.ModuleSelect();
        }

        /// <summary>
        /// Opens the store on the requested tab with the given blueprint id, which may be empty.
        /// </summary>
        private void OnStoreDialogLoaded(UnityEngine.GameObject dialog, string tab, string blueprintId) {
            var storeDialog = dialog.GetComponent<StoreDialogController>();
            storeDialog.Init(tab, blueprintId);
        }

        private void OnSpawnConstructDialog(UnityEngine.GameObject dialog)
        {
        }

        /// <summary>
        /// Queues the same store prefab that the CLOUND Construct button uses, but with a tab and
        /// blueprint chosen by the caller.
        /// </summary>
        public void SpawnStoreDialogAtTab(string tab, string blueprintId)
        {
            Singleton<UIManager>.Inst.QueueDialog(
                        "Store",
                        "UIAssets/Prefabs/ConstructDialog/ConstructDialog.prefab",
                        Call<UnityEngine.GameObject>.Make(OnStoreDialogLoaded, tab, blueprintId),
                        RootView.LAYER_PRIMARY_DIALOGS,
                        10);
        }

        private void OnManageModuleDialogLoaded(UnityEngine.GameObject dialog, ObjectController moduleController) {
            var manageModule = dialog.GetComponent<ManageModuleV2Controller>();
            if(manageModule != null && moduleController is EditModuleController) {
                manageModule.LoadDialogFromController(moduleController as EditModuleController);
            }
        }

        /// <summary>
        /// Asks the server for fresh data before the dialog is set up for the module being
        /// upgraded.
        /// </summary>
        private void OnUpgradeModuleDialogLoaded(UnityEngine.GameObject dialog, ModuleController moduleController) {
            var upgradeModule = dialog.GetComponent<UpgradeModuleController>();
            
            if(upgradeModule != null) {
                GetBaseController.BaseComms.Refresh();
                upgradeModule.InitUpgrade(moduleController);
            }
        }
        
        /// <summary>
        /// Binds the loaded recycle dialog to the module. It does nothing if the prefab has no
        /// RecycleModuleController.
        /// </summary>
        private void OnModuleRecycleDialogLoaded(UnityEngine.GameObject dialog, ModuleController moduleController)
        {
            var recycleModule = dialog.GetComponent<RecycleModuleController>();

            if (recycleModule != null)
            {
                recycleModule.Init(moduleController);
            }
        }
        
        public override void BookmarkObjectAt(Vector2 location) {
            Lib.Engine.Entity.Entity entity = RootEntity.FindAt(location.x, location.y);
        }

        /// <summary>
        /// Needs an entity under the point that is a ControlledEntity with a controller. When it
        /// finds one, it sets a chat hyperlink to that controller, using the home client
        /// coordinates.
        /// </summary>
        public override void ChatObjectAt(Vector2 location) {
            ControlledEntity entity = RootEntity.FindAt(location.x, location.y) as ControlledEntity;

            if(entity == null) {
                return;
            }

            if(entity.Controller == null) {
                return;
            }

            Singleton<RootView>.Inst.ChatController.SetHyperlink(Singleton<RootView>.Inst.HomeClientCoords, entity.Controller, false);
        }

        #region PLACEMENT LOCK METHODS
        /// <summary>
        /// Resets the lock and zeroes the stored rectangle. A disable set through
        /// DisableBuildingPlacement is unaffected.
        /// </summary>
        public void ClearPlacementLock() {
            mPlacementLocked = false;
            mPlacementLockPos = Vector2.zero;
            mPlacementLockSize = Vector2.zero;
        }

        public void SetPlacementLocked(Vector2 pos, Vector2 size) {
            mPlacementLocked = true;
            mPlacementLockPos = pos;
            mPlacementLockSize = size;
        }

        /// <summary>
        /// Called with no argument, it disables placement; passing false re-enables it.
        /// </summary>
        public void DisableBuildingPlacement(bool disabled = true) {
            mPlacementDisabled = disabled;
        }

        /// <summary>
        /// Order matters. Disabled always fails, then a lock demands an exact match, then the base
        /// rules apply. The comparison truncates to int: with a lock at (3,4) and size (2,2), a pos
        /// of (3.7,4.2) passes, but (2.9,4) fails because it truncates to 2.
        /// </summary>
        public override bool CheckPlacementLegalityAdditionalRules(Vector2 pos, Vector2 size) {
            if(mPlacementDisabled) {
                return false;
            }
            else if(mPlacementLocked) {
                return (int)mPlacementLockPos.x == (int)pos.x && (int)mPlacementLockPos.y == (int)pos.y
                    && (int)mPlacementLockSize.x == (int)size.x && (int)mPlacementLockSize.y == (int)size.y
                    && base.CheckPlacementLegalityAdditionalRules(pos, size);
            }
            else {
                return base.CheckPlacementLegalityAdditionalRules(pos, size);
            }
        }
        #endregion

        /// <summary>
        /// Subscribers to OnModulePlaced see the module only after the base class has positioned
        /// it.
        /// </summary>
        public override void OnModulePositioned(Module mod) {
            base.OnModulePositioned(mod);
            if(OnModulePlaced != null) {
                OnModulePlaced(mod);
            }
        }

        /// <summary>
        /// Sends BaseController a rectangle whose x origin is 0. Its width is mCoordee.x minus
        /// mCoord00.x, its y origin is mCoorde0.y, and its height is mCoord0e.y minus mCoorde0.y.
        /// </summary>
        protected override void CalcBounds() {
            var size = mCoordee.x - mCoord00.x;
            GetBaseController.SetBounds(new Rect(0, mCoorde0.y, size, mCoord0e.y - mCoorde0.y)); 
        }

        /// <summary>
        /// A linear scan of mModules that returns the first module whose ModuleControl equals the
        /// controller, or null when none matches.
        /// </summary>
        public Module GetModuleWithController(ModuleController controller) {
            foreach(Module module in mModules) {
                if(module.ModuleControl == controller) {
                    return module;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns false while the queue is locked. The condition groups as (upgradeMod equals m)
        /// OR (m not idle), so a lab that is the current upgrade target or is busy gets no CTA.
        /// Otherwise it returns true only when the queue is empty, the lab is undamaged and
        /// powered, tech is ready and SetCTA returns false. In that case it also stores the queue
        /// key as the lab's recommendation.
        /// </summary>
        private bool AssignResearchQueue(string key, ModuleController m, ModuleController upgradeMod) {
            BaseQueueAgent queueAgent = Singleton<RootView>.Inst.QueueAgent;
            if(!queueAgent.IsQueueUnlocked(key)) {
                return false;
            }
            if(m != null) {
                if(upgradeMod != null && upgradeMod == m || m.ActivityType != "idle") {
                }
                else if(queueAgent.IsQueueEmpty(key) && !queueAgent.IsDamagedOrRepairing(m) && queueAgent.IsPowered(m) && queueAgent.UnresearchedTechReadyForQueue(key)) {
                    Module module = GetModuleWithController(m);
                    if(queueAgent.SetCTA(key, module)) {
                        return false;
                    }
                    m.QueueRecommendation = key;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// True only when the craft queue is unlocked, the workshop is idle or producing, and at
        /// least one complete recipe exists.
        /// </summary>
        private bool IsCraftingPatternAvailable(ModuleController controller) {
            BaseQueueAgent queueAgent = Singleton<RootView>.Inst.QueueAgent;
            if(!queueAgent.IsQueueUnlocked("craft") || !queueAgent.IsModuleIdleOrProducing(controller)) {
                return false;
            }
            return queueAgent.DoesCompleteRecipeExist();
        }
        #region CTA's
        /// <summary>
        /// Removing the handler before adding it keeps repeated calls from subscribing twice. An
        /// immediate update brings the icons up to date at once.
        /// </summary>
        public void RegisterToBaseQueueAgent() {
            Singleton<RootView>.Inst.QueueAgent.OnCTAUpdate -= UpdateQueueCTAs;
            Singleton<RootView>.Inst.QueueAgent.OnCTAUpdate += UpdateQueueCTAs;
            UpdateQueueCTAs();
        }

        /// <summary>
        /// Rebuilds the CTAs from scratch. Idle-queue icons are closed on every call, and nothing
        /// more is shown while the base is in combat or its data is not loaded. ctaDestinations
        /// collects modules recommended for an empty queue and gets plain CTA icons. queueTargets
        /// collects modules whose queue is running and gets process icons with timers. Each branch
        /// also writes the module's QueueRecommendation, which is later read as the breadcrumb key.
        /// </summary>
        public void UpdateQueueCTAs() {
            CloseAllNonProcessCTAs();
            if(Singleton<RootView>.Inst.BaseInCombat || GetBaseController == null || !GetBaseController.InitialDataLoaded) {
                return;
            }
            BaseQueueAgent queueAgent = Singleton<RootView>.Inst.QueueAgent;
            if(queueAgent == null) {
                return;
            }
            List<ModuleController> ctaDestinations = new List<ModuleController>();
            List<ModuleController> queueTargets = new List<ModuleController>();
            queueAgent.UpdateModuleData();
            ModuleController lastUpgradedModule = null;
            ModuleController defensiveTarget = null;
            // With the build queue empty, an upgrade target is recommended first. Then the first
            // "Outpost" module gets a build CTA, unless it is the same module as the upgrade
            // target.
            if(queueAgent.IsQueueEmpty("build")) {
                CloseProcessCTAForQueue("build");
                if(queueAgent.EnableCTA) {
                    if(queueAgent.IsQueueUnlocked(BaseQueueAgent.CTA_UPGRADE) && queueAgent.UpgradableModulesExist() == BaseQueueAgent.CTA_UPGRADE) {
                        lastUpgradedModule = queueAgent.RecommendUpgradeTarget(true);
                        if(lastUpgradedModule != null) {
                            Module module = GetModuleWithController(lastUpgradedModule);
                            if(module != null && !module.IsTutorialBreadcrumbIconActive) {
                                queueAgent.SetCTA(BaseQueueAgent.CTA_UPGRADE, module);
                                lastUpgradedModule.QueueRecommendation = BaseQueueAgent.CTA_UPGRADE;
                                ctaDestinations.Add(lastUpgradedModule);
                            }
                        }
                    }
                    if(queueAgent.IsQueueUnlocked("build") && queueAgent.CanBuildModules()) {
                        defensiveTarget = queueAgent.GetFirstModuleWithTag("Outpost", true, true);
                        if(defensiveTarget != null && defensiveTarget != lastUpgradedModule) {
                            Module module = GetModuleWithController(defensiveTarget);
                            if(module != null) {
                                queueAgent.SetCTA("build", module);
                                defensiveTarget.QueueRecommendation = "build";
                                ctaDestinations.Add(defensiveTarget);
                            }
                        }
                    }
                }
            }
            else {
                // While the build queue is busy, the module in it (or, failing that, the module in
                // the upgrade queue) gets a process icon tagged "build".
                ModuleController moduleController = queueAgent.GetModuleInQueue("build");
                if(moduleController == null) {
                    moduleController = queueAgent.GetModuleInQueue(BaseQueueAgent.CTA_UPGRADE);
                }
                if(moduleController != null) {
                    moduleController.QueueRecommendation = "build";
                    queueTargets.Add(moduleController);
                }
            }
            // The three lab lookups follow one pattern. An empty queue may get a recommendation
            // through AssignResearchQueue, and the upgrade target is passed so it is excluded. A
            // running queue marks its lab as a process target.
            ModuleController nalLab = queueAgent.GetLabControllerWithTechType("NAL", false);
            ModuleController talLab = queueAgent.GetLabControllerWithTechType("TAL", false);
            ModuleController welLab = queueAgent.GetLabControllerWithTechType("WEL", false);
            if(queueAgent.IsQueueEmpty("research_NAL")) {
                CloseProcessCTAForQueue("research_NAL");
                if(queueAgent.EnableCTA && nalLab != null && AssignResearchQueue("research_NAL", nalLab, lastUpgradedModule)) {
                    ctaDestinations.Add(nalLab);
                }
            }
            else if(nalLab != null) {
                queueTargets.Add(nalLab);
                nalLab.QueueRecommendation = "research_NAL";
            }
            if(queueAgent.IsQueueEmpty("research_TAL")) {
                CloseProcessCTAForQueue("research_TAL");
                if(queueAgent.EnableCTA && talLab != null && AssignResearchQueue("research_TAL", talLab, lastUpgradedModule)) {
                    ctaDestinations.Add(talLab);
                }
            }
            else if(talLab != null) {
                queueTargets.Add(talLab);
                talLab.QueueRecommendation = "research_TAL";
            }
            if(queueAgent.IsQueueEmpty("research_WEL")) {
                CloseProcessCTAForQueue("research_WEL");
                if(queueAgent.EnableCTA && welLab != null && AssignResearchQueue("research_WEL", welLab, lastUpgradedModule)) {
                    ctaDestinations.Add(welLab);
                }
            }
            else if(welLab != null) {
                queueTargets.Add(welLab);
                welLab.QueueRecommendation = "research_WEL";
            }
            if(!queueAgent.IsQueueEmpty("shipconstruction")) {
                ModuleController shipFactory = queueAgent.GetFirstModuleWithTag("ShipFactory", false, false);
                if(shipFactory != null) {
                    queueTargets.Add(shipFactory);
                    shipFactory.QueueRecommendation = "shipconstruction";
                }
            }
            else {
                CloseProcessCTAForQueue("shipconstruction");
            }
            // The workshop gets a process icon while crafting runs. When its queue is empty, it
            // gets a CTA only if a complete recipe is available.
            ModuleController workshop = queueAgent.GetFirstModuleWithTag("Workshop", false, false);
            if(workshop != null) {
                if(!queueAgent.IsQueueEmpty("craft")) {
                    queueTargets.Add(workshop);
                    workshop.QueueRecommendation = "craft";
                } else if(queueAgent.EnableCTA) {
                    CloseProcessCTAForQueue("craft");
                    if(IsCraftingPatternAvailable(workshop)) {
                        ctaDestinations.Add(workshop);
                        queueAgent.SetCTA("craft", GetModuleWithController(workshop));
                        workshop.QueueRecommendation = "craft";
                    }
                }
            }
            if(!queueAgent.IsQueueEmpty("repair")) {
                ModuleController repairYard = queueAgent.GetFirstModuleWithTag("RepairYard", false, false);
                if(repairYard != null) {
                    queueTargets.Add(repairYard);
                    repairYard.QueueRecommendation = "repair";
                }
            }
            else {
                CloseProcessCTAForQueue("repair");
            }
            if(!queueAgent.IsQueueEmpty("edit")) {
                ModuleController moduleInQueue = queueAgent.GetModuleInQueue("edit");
                if(moduleInQueue != null) {
                    queueTargets.Add(moduleInQueue);
                    moduleInQueue.QueueRecommendation = "edit";
                }
            }
            else {
                CloseProcessCTAForQueue("edit");
            }
            // Destination icons are shown only for powered modules without an active tutorial
            // breadcrumb. Process icons also need the module to be undamaged and not moving, and
            // are skipped when a dialog tagged "QueueCTAIcon" plus the recommendation already
            // exists.
            if(queueAgent.EnableCTA) {
                foreach(ModuleController destination in ctaDestinations) {
                    Module module = GetModuleWithController(destination);
                    if(module != null && !module.IsTutorialBreadcrumbIconActive && module.IsPowered) {
                        LoadCTABreadcrumb(module, destination.QueueRecommendation);
                    }
                }
            }
            foreach(ModuleController target in queueTargets) {
                Module module = GetModuleWithController(target);
                if(module != null && !module.IsTutorialBreadcrumbIconActive && module.IsPowered && !queueAgent.IsDamagedOrRepairing(target) && !module.IsMoving && !Singleton<UIManager>.Inst.DialogPackageWithTagExists("QueueCTAIcon" + target.QueueRecommendation)) {
                    LoadProcCTABreadcrumb(module, target.QueueRecommendation);
                }
            }
        }

        /// <summary>
        /// Clears the agent's CTA and closes the plain, process and timer icons for all nine
        /// queues. ClearControllerEvents uses this on teardown.
        /// </summary>
        public void CloseAllCTAs() {
            CloseCTAForQueue(BaseQueueAgent.CTA_UPGRADE);
            CloseCTAForQueue("craft");
            CloseCTAForQueue("build");
            CloseCTAForQueue("research_NAL");
            CloseCTAForQueue("research_TAL");
            CloseCTAForQueue("research_WEL");
            CloseCTAForQueue("shipconstruction");
            CloseCTAForQueue("repair");
            CloseCTAForQueue("edit");
        }

        /// <summary>
        /// Closes only the plain CTA icons, so running-process icons and timers survive each call
        /// to UpdateQueueCTAs.
        /// </summary>
        private void CloseAllNonProcessCTAs() {
            CloseNonProcessCTA(BaseQueueAgent.CTA_UPGRADE);
            CloseNonProcessCTA("craft");
            CloseNonProcessCTA("build");
            CloseNonProcessCTA("research_NAL");
            CloseNonProcessCTA("research_TAL");
            CloseNonProcessCTA("research_WEL");
            CloseNonProcessCTA("shipconstruction");
            CloseNonProcessCTA("repair");
            CloseNonProcessCTA("edit");
        }

        private void CloseNonProcessCTA(string queue) {
            if (Singleton<RootView>.Inst.QueueAgent != null)
            {
                Singleton<RootView>.Inst.QueueAgent.ClearCTA(queue);
            }
            CloseCTAWithTag(queue);
        }

        /// <summary>
        /// For queue "craft", this closes the tags "QueueCTAIconcraft", "QueueCTAIcon_p_craft" and
        /// "QueueCTAIcon_t_craft", after clearing the agent's CTA for that queue.
        /// </summary>
        private void CloseCTAForQueue(string queue) {
            if(Singleton<RootView>.Inst.QueueAgent != null) {
                Singleton<RootView>.Inst.QueueAgent.ClearCTA(queue);
            }
            CloseCTAWithTag(queue);
            CloseCTAWithTag("_p_" + queue);
            CloseCTAWithTag("_t_" + queue);
        }

        /// <summary>
        /// Leaves the plain icon and the agent's CTA in place. It is used when a queue has gone
        /// empty and only its process icon and timer must go.
        /// </summary>
        private void CloseProcessCTAForQueue(string queue) {
            CloseCTAWithTag("_p_" + queue);
            CloseCTAWithTag("_t_" + queue);
        }

        /// <summary>
        /// An active tutorial breadcrumb takes priority: the module's recommendation is blanked and
        /// any CTA icon for the key is closed. Otherwise the module gets the "queueTarget-" effect
        /// for the key, and one icon dialog is queued only if no dialog with the same tag is
        /// already open.
        /// </summary>
        public void LoadCTABreadcrumb(Module module, string key) {
            if(module == null) {
                return;
            }
            if(module.IsTutorialBreadcrumbIconActive) {
                if(module.Controller is ModuleController) {
                    (module.Controller as ModuleController).QueueRecommendation = string.Empty;
                }
                CloseCTAWithTag(key);
                return;
            }
            module.SetCTAfx(StringUtil.EmptyStringBuilder.Append("queueTarget-").Append(key).ToString(), false);
            BaseController gb = GetBaseController;
            if(gb != null && gb.InitialDataLoaded) {
                string iconTag = StringUtil.EmptyStringBuilder.Append("QueueCTAIcon").Append(key).ToString();
                if(Singleton<UIManager>.Inst.GetDialogPackageWithTag(iconTag) != null) {
                    return;
                }
                Singleton<UIManager>.Inst.QueueDialog(new BreadcrumbDialogInitData(module, key, true) { DialogTagOverride = iconTag});
            }
        }

        /// <summary>
        /// Queues a process icon and a timer backing under the "_p_" and "_t_" tags. Each is
        /// created only when absent, so repeated updates do not stack them. Unlike
        /// LoadCTABreadcrumb, this sets no module effect.
        /// </summary>
        private void LoadProcCTABreadcrumb(Module module, string key) {
            if(module == null) {
                return;
            }
            if(module.IsTutorialBreadcrumbIconActive) {
                if(module.Controller is ModuleController) {
                    (module.Controller as ModuleController).QueueRecommendation = string.Empty;
                }
                CloseCTAWithTag(key);
                return;
            }
            BaseController gb = GetBaseController;
            if(gb != null && gb.InitialDataLoaded) {
                string iconTag = StringUtil.EmptyStringBuilder.Append("QueueCTAIcon").Append("_p_").Append(key).ToString();
                string timerTag = StringUtil.EmptyStringBuilder.Append("QueueCTAIcon").Append("_t_").Append(key).ToString();
                if(Singleton<UIManager>.Inst.GetDialogPackageWithTag(iconTag) == null) {
                    Singleton<UIManager>.Inst.QueueDialog(new BreadcrumbDialogInitData(module, key, true) {DialogTagOverride = iconTag});
                }
                if(Singleton<UIManager>.Inst.GetDialogPackageWithTag(timerTag) == null) {
                    Singleton<UIManager>.Inst.QueueDialog(new ProcessCTATimerBackingInitData(module) {DialogTagOverride = timerTag});
                }
            }
        }

        /// <summary>
        /// Every CTA tag in this class is prefixed with "QueueCTAIcon" here, so callers pass only
        /// the queue key with any "_p_" or "_t_" marker.
        /// </summary>
        public void CloseCTAWithTag(string key) {
            Singleton<UIManager>.Inst.CloseDialogWithTag(StringUtil.EmptyStringBuilder.Append("QueueCTAIcon").Append(key).ToString());
        }
        #endregion
        /// <summary>
        /// Queues the same Upgrade Module dialog, at the same layer and priority, that the context
        /// menu's Upgrade button opens.
        /// </summary>
        private void SpawnUpgradeModuleDialog(ModuleController m) {
            Singleton<UIManager>.Inst.QueueDialog(
                "Upgrade Module",
                "UIAssets/Prefabs/UI/Dialogs/UpgradeModule/UpgradeModuleDialog.prefab",
                Call<UnityEngine.GameObject>.Make(OnUpgradeModuleDialogLoaded, m),
                RootView.LAYER_PRIMARY_DIALOGS,
                10);
        }

    }
}
