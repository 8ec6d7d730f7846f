/*
 * Registers dialog, popup, store, HUD and scene-icon prefabs with a DialogRegistration. Each call
 * pairs a controller type, or an init interface, with an init-data type, and gives a prefab path,
 * a name string, a layer and a final numeric argument. Register runs six grouping methods in a
 * fixed sequence, and each group only makes Register calls. Several registrations reuse one
 * controller or prefab and differ only in their init-data type or layer.
 */
using Game.UIControllers.MetaEscalationHUD;
using Game.UIControllers.MetaEscalationHUD.InitData;
using Lib.Engine.UIManagement.Registration;
using Game.UIControllers.Login;
using Game.UIControllers.TutorialBreadcrumb;
using Game.UIControllers.BaseEncounterEvent;
using Game.UIControllers.EventHUDElements;
using Game.UIControllers.EventHUDElements.InitData;
using BaseEncounterHUDInitData = Game.UIControllers.BaseEncounterEvent.BaseEncounterHUDInitData;
using Game.UIControllers.TutorialBreadcrumb.InitData;
using ContextPopupInitData = Game.UIControllers.GenericPopup.ContextPopupInitData;
using Game.UIControllers.ResearchDialogV2;
using Game.UIControllers.ResearchDialogV2.InitData;
using Game.UIControllers.ItemMarket.InitData;
using GenericPopupInitData = Game.UIControllers.GenericPopup.GenericPopupInitData;
using ErrorPopupInitData = Game.UIControllers.GenericPopup.ErrorPopupInitData;
using PriorityErrorPopupInitData = Game.UIControllers.GenericPopup.PriorityErrorPopupInitData;
using Game.UIControllers.ShipFactoryDialog;
using Game.UIControllers.ShipFactoryDialog.InitData;
using Game.UIControllers.ItemMarket;
using Game.UIControllers.ModuleCTA;
using Game.UIControllers.ModuleCTA.InitData;
using Game.UIControllers.FWRetention;
using Game.UIControllers.FWRetention.InitData;
using Game.UIControllers.BattleReportDialog;
using Game.UIControllers.BattleReportDialog.InitData;
using Game.UIControllers.Breadcrumb.InitData;
using Game.UIControllers.Event;
using Game.UIControllers.Event.InitData;
using Game.UIControllers.MultiStoreMenu;
using Game.UIControllers.Blueprints.DynamicBlueprintsDialog;
using Game.UIControllers.SpendConfirmation;
using Game.UIControllers.SpendConfirmation.InitData;
using Game.UIControllers.GenericInputStringPopup;
using Game.UIControllers.GenericInputStringPopup.InitData;
using UIControllers.FleetManagerDialogV2.Components.StackingBonuses;
using Game.Entity;

namespace Game.UIRegistration
{
    public static class RegisterDialogs  
    {
        /// <summary>
        /// The groups are split by kind of UI. Every registration goes through the same rm
        /// instance.
        /// </summary>
        public static void Register(DialogRegistration rm)
        {
            RegisterPopups(rm);
            RegisterStores(rm);
            RegisterInventoryDialogs(rm);
            RegisterEditDialogs(rm);
            RegisterBaseSceneUI(rm);
            RegisterHUD(rm);
        }

        static void RegisterEditDialogs(DialogRegistration rm)
        {
            // The two Ship Factory registrations use the same prefab, name, layer and number; they
            // differ only in the init-data type, refit versus new ship.
            rm.Register<ShipFactoryDialogController, RefitShipInitData>(
                            "GameAssets/UI/Prefabs/Desktop/ShipFactoryDialog/ShipFactoryDialog.prefab",
                            "Ship Factory",
                            RootView.LAYER_PRIMARY_DIALOGS,
                            6);

            rm.Register<ShipFactoryDialogController, EditNewShipInitData>(
                            "GameAssets/UI/Prefabs/Desktop/ShipFactoryDialog/ShipFactoryDialog.prefab",
                            "Ship Factory",
                            RootView.LAYER_PRIMARY_DIALOGS,
                            6);
        }

        static void RegisterHUD(DialogRegistration rm)
        {
            // The HUD elements all sit on RootView.LAYER_EVENT_HUD; the NPC attack timer uses 100
            // as its final argument and the other two use 0.
            rm.Register<MetaEscalationHUDDialogController, MetaEscalationHUDInitData>(
                            "UIAssets/Prefabs/UI/HUD/MetaEscalationHUD.prefab",
                            "MetaEscalationHUD",
                            RootView.LAYER_EVENT_HUD,
                            0);

            rm.Register<NPCAttackBaseEventTimer, NPCAttackBaseEventTimerInitData>(
                "UIAssets/Prefabs/UI/HUD/EventNPCAttackBaseHUD.prefab",
                "EventNPCAttackBaseHUD",
                RootView.LAYER_EVENT_HUD,
                100);

            rm.Register<BaseEncounterHUDDialogController, BaseEncounterHUDInitData>(
    "UIAssets/Prefabs/UI/HUD/BaseEncounterHUD.prefab",
                            "BaseEncounterHUD",
                            RootView.LAYER_EVENT_HUD,
                            0);
        }

        static void RegisterInventoryDialogs(DialogRegistration rm)
        {
            // The first type argument here is an interface rather than a concrete controller. The
            // final argument comes from a DialogTags constant instead of a literal.
            rm.Register<IResearchDialogPropertyInit, ResearchDialogInitData>(
                "GameAssets/UI/Prefabs/Desktop/Research/ResearchDialog.prefab",
                "Research Lab",
                RootView.LAYER_PRIMARY_DIALOGS,
                UIControllers.DialogTags.RESEARCH_LAB_SUBPRIORITY);

            rm.Register<BlueprintsDialogController, BlueprintsInitData>(
                "GameAssets/UI/Prefabs/Desktop/Blueprints/Web-DynamicBlueprints.prefab",
                "Blueprints",
                RootView.LAYER_PRIMARY_DIALOGS,
                5);
        }

        static void RegisterPopups(DialogRegistration rm)
        {
            // Passes the literal 1 as its layer instead of a RootView constant, as do the
            // input-string and username/password registrations below.
            rm.Register<FWRetController, FWRDialogInitData>(
                "UIAssets/Prefabs/FWRetention/FWRetDialog.prefab",
                "FWRet",
                1,
                10);


            // The context and generic popups share one prefab and the "GenericPopup_" name, and
            // differ only in init-data type.
            rm.Register<GenericPopupDialogController, ContextPopupInitData>(
                "UIAssets/Prefabs/UI/Popups/GenericPopupDialog.prefab",
                "GenericPopup_",
                RootView.LAYER_WARNING_DIALOGS,
                0);

            rm.Register<GenericPopupDialogController, GenericPopupInitData>(
                "UIAssets/Prefabs/UI/Popups/GenericPopupDialog.prefab",
                "GenericPopup_",
                RootView.LAYER_WARNING_DIALOGS,
                0);

            // ErrorPopupInitData and PriorityErrorPopupInitData use the same error prefab and
            // name. Only the layer differs: the priority variant goes on
            // LAYER_PRIORITY_WARNING_DIALOGS.
            rm.Register<GenericPopupDialogController, ErrorPopupInitData>(
                "UIAssets/Prefabs/UI/Popups/ErrorPopupDialog.prefab",
                "ErrorPopup_",
                RootView.LAYER_WARNING_DIALOGS,
                0);

            rm.Register<GenericPopupDialogController, PriorityErrorPopupInitData>(
                "UIAssets/Prefabs/UI/Popups/ErrorPopupDialog.prefab",
                "ErrorPopup_",
                RootView.LAYER_PRIORITY_WARNING_DIALOGS,
                0);

            // Sits on the priority warning sub-dialog layer, a separate layer from the priority
            // warning dialogs used by the fleet bonus popups.
            rm.Register<SpendConfirmationPopupController, SpendConfirmInitData>(
                "GameAssets/UI/Prefabs/Desktop/SpendConfirmationPopup/SpendConfirmationPopup.prefab",
                "SpendConfirmation",
                RootView.LAYER_PRIORITY_WARNING_SUB_DIALOGS,
                5);

            rm.Register<BattleReportDialogController, BattleReportInitData>(
                            "GameAssets/UI/Prefabs/Desktop/BattleReport/BattleReportDialog.prefab",
                            "BattleReport",
                            RootView.LAYER_PRIMARY_DIALOGS,
                            10);

            rm.Register<GenericInputStringPopupController, GenericInputStringPopupInitData>(
                            "UIAssets/Prefabs/GenericComponents/GenericInputStringPopupDialog.prefab",
                            "GenericInputStringPopup",
                            1,
                            10);

            rm.Register<LoginUsernamePasswordDialogController, LoginUsernamePasswordDialogInitData>(
                "GameAssets/UI/Prefabs/Shared/Accounts/ChinaLoginDialog.prefab",
                "LoginUsernamePassword",
                1,
                10);

            // The fleet bonus dialog and its info popup share the priority warning layer, with
            // final arguments of 10 and 5.
            rm.Register<FleetBonusesDialogController, FleetBonusesDialogInitData>(
                "GameAssets/UI/Prefabs/Desktop/FleetManager/Web-FleetBonus-Dialog.prefab",
                "FleetBonuses",
                RootView.LAYER_PRIORITY_WARNING_DIALOGS,
                10);

            rm.Register<FleetBonusInfoPopupDialogController, FleetBonusInfoPopupInitData>(
                "GameAssets/UI/Prefabs/Desktop/FleetManager/Web-FleetBonus-InfoPopup.prefab",
                "FleetBonusInfo",
                RootView.LAYER_PRIORITY_WARNING_DIALOGS,
                5);
        }

        static void RegisterBaseSceneUI(DialogRegistration rm)
        {
            // The timer backing and the breadcrumb both use the name "QueueCTAIcon", but they load
            // different prefabs. The timer goes on LAYER_SCENE_HIDEABLE, while the breadcrumbs go
            // on LAYER_SCENE.
            rm.Register<ProcessCTATimerBacking, ProcessCTATimerBackingInitData>(
                "UIAssets/Prefabs/ModuleCTA/ProcessCTATimerBacking.prefab",
                "QueueCTAIcon",
                RootView.LAYER_SCENE_HIDEABLE,
                0
            );

            rm.Register<BreadcrumbDialogController, BreadcrumbDialogInitData>(
                "UIAssets/Prefabs/ModuleCTA/ModuleCTABreadcrumb.prefab",
                "QueueCTAIcon",
                RootView.LAYER_SCENE,
                0
            );

            rm.Register<TutorialBreadcrumbDialogController, TutorialBreadcrumbInitData>(
                "UIAssets/Prefabs/NUX/Breadcrumbs/ModuleBreadcrumbIcon.prefab",
                "ContextBreadcrumb",
                RootView.LAYER_SCENE,
                0);
        }

        static void RegisterStores(DialogRegistration rm)
        {
            rm.Register<ItemMarketDialogController, ItemMarketInitData>(
                "GameAssets/UI/Prefabs/Desktop/ItemMarketV2/ItemMarket-Dialog.prefab",
                "MarketItem",
                RootView.LAYER_PRIMARY_DIALOGS,
                8);
            
            // Like the research dialog, this registers against an interface type rather than a
            // concrete controller class.
            rm.Register<IEventDialogPropertyInit, EventInitData>(
                "UIAssets/Prefabs/Event/EventDialog.prefab",
                "EventDialog",
                RootView.LAYER_PRIMARY_DIALOGS,
                9);

            // The store menu's final argument is 100, the largest among the primary dialogs
            // registered here.
            rm.Register<StoreMenuDialogController, StoreMenuInitData>(
                "GameAssets/UI/Prefabs/Desktop/StoreMenu/Web-StoreMenuDialog.prefab",
                "StoreMenu",
                RootView.LAYER_PRIMARY_DIALOGS,
                100);
        }
    }
}
