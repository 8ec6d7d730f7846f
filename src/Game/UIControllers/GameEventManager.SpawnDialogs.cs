/*
 * Queues the game's dialogs and popups and wires each one to its controller once its prefab has
 * loaded. Each Spawn method calls UIManager.QueueDialog with a dialog name, prefab path, layer and
 * sub-priority, plus a Call that binds extra arguments to a private or public loaded handler. The
 * handler receives the dialog GameObject with those arguments, finds the controller component and
 * calls its Init. Other methods create HUD notifications whose click action calls back into a
 * Spawn method, and keep notification and process fields shared with the rest of the class. Timed
 * sales choose the sale with the most remaining time, and guest level-ups can schedule an
 * account-linking prompt.
 */
using UnityEngine;
using System.Collections.Generic;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.GameData;
using Lib.Engine.UIManagement;
using Lib.Engine.Graphics;
using Lib.Engine.Audio;
using Lib.Engine.Event;
using Game.Controllers;
using Game.Controllers.Base;
using Game.Controllers.Meta;
using Game.Entity;
using Game.UIControllers;
using Game.UIControllers.ShipFactoryHullSelectorDialog;
using Game.UIControllers.ShipFactoryHullSelectorDialog.Components;
using Game.UIControllers.ShipFactoryHullSelectorDialog.Components.Handheld;
using Game.UIControllers.FleetManagerDialogV2;
using Game.UIControllers.PlayerFeed;
using Game.UIControllers.Blueprints.Components;
using Game.UIControllers.Common;
using Game.UIControllers.Blueprints.Components.Handheld;
using Game.UIControllers.PlayerSettingsDialog;
using Game.UIControllers.NewPlayerIncentive;
using Game.UIControllers.HullSelector;
using Game.UIControllers.TimedSales;
using Game.UIControllers.LootDialog;
using Game.UIControllers.HullTokenEquipDialog.Common;
using Game.UIControllers.FindPersistentComponent.Common;
using Game.UIControllers.Common.BlueprintPopupDialog.Handheld;
using Game.UIControllers.PlayerInfo;
using Game.UIControllers.AccountLinking;
using Game.UIControllers.Common.ShipUpgradePopupDialog;
using Game.UIControllers.AllianceDialog.Components.Management;

namespace Game.UIControllers
{
    /// <summary>
    /// Can accept incoming events from anywhere in the game to perfom tasks,
    /// usually UIManager related since intializing UI tasks in classes that are not
    /// MonoBehaviours are problematic.
    /// </summary>
    public partial class GameEventManager : Singleton<GameEventManager>
    {
        /// <summary>
        /// Plays the "uibuttonbuild" sound from the audio bank; the GameObject argument is not
        /// read.
        /// </summary>
        private void OnSpawnConstructDialog(GameObject dialog)
        {
            AudioEngine audio = AudioEngine.Inst;
            audio.Play(audio.GetSoundFromBankName("uibuttonbuild"));
        }

        // Ship Factory dialog
        public void SpawnShipFactoryHullSelector(bool asStandalone = false)
        {
            // Binds asStandalone into the Call, so OnHullSelectorLoaded receives it right after
            // the loaded GameObject; primary dialog layer, sub-priority 5.
            UIManager.Inst.QueueDialog("Ship Factory Hull Selector", "GameAssets/UI/Prefabs/Desktop/ShipFactoryDialog/SFHullSelectorDialog.prefab", Call<GameObject>.Make(OnHullSelectorLoaded, asStandalone), RootView.LAYER_PRIMARY_DIALOGS, 5);
        }

        /// <summary>
        /// The prefab is checked for a desktop and a handheld controller independently, so a prefab
        /// carrying both would have both initialized. Only the handheld controller uses the
        /// standalone flag.
        /// </summary>
        private void OnHullSelectorLoaded(GameObject dialog, bool asStandalone = false)
        {
            ShipFactoryHullSelectorDialogController hullSelectorController = dialog.GetComponent<ShipFactoryHullSelectorDialogController>();
            if (hullSelectorController != null)
            {
                hullSelectorController.Init();
            }

            HandheldSFHullSelectorDialogController hhDialog = dialog.GetComponent<HandheldSFHullSelectorDialogController>();
            if (hhDialog != null)
            {
                // Set before Init, so the flag already holds its value while Init runs.
                hhDialog.IsStandalone = asStandalone;
                hhDialog.Init();
            }
        }

        // Fleet dialog
        public void SpawnRepairYard()
        {
            // The empty fleet id is passed unchanged to FleetManagerControllerV2.Init through
            // OnFleetManagementDialogLoaded.
            SpawnRepairYardAtFleet(string.Empty);
        }

        /// <summary>
        /// Checks run in a fixed order: close the calling dialog, stop if the base is in combat,
        /// then look up the RepairYard module. Unless the "ignore_ry_damage" feature is on, a yard
        /// that is repairing or below full health opens nothing. An unpowered yard shows the
        /// unpowered dialog instead of the fleet manager.
        /// </summary>
        public void SpawnRepairYardAtFleet(string fleetId, DialogController spawnDialog = null)
        {
            // The caller's dialog closes first, so it closes even when every later check stops the
            // repair yard from opening.
            if (spawnDialog != null)
            {
                spawnDialog.Close();
            }
            // Returns silently; no dialog or message is shown while the base is in combat.
            if (Singleton<RootView>.Inst.BaseInCombat)
            {
                return;
            }

            // The as cast gives null when the object is missing or is not a ModuleController, and
            // then nothing at all happens.
            ModuleController repairModule = Singleton<RootView>.Inst.BaseControl.GetMainBaseObject("RepairYard") as ModuleController;
            if (repairModule != null)
            {
                if (!Singleton<RootView>.Inst.IsFeatureEnabled("ignore_ry_damage"))
                {
                    // Example: Health 0.95 or ActivityName "repair" returns here with no feedback;
                    // only Health of 1.0 or more with another activity continues.
                    if (repairModule.ActivityName == "repair" || repairModule.Health < 1.0f){ return; }
                }
                if (repairModule.IsPowered)
                {
                    // The fleet id is bound into the Call so the fleet manager opens on that
                    // fleet; sub-priority comes from DialogTags.REPAIR_YARD_SUBPRIORITY.
                    Singleton<UIManager>.Inst.QueueDialog("Repair Yard", "GameAssets/UI/Prefabs/Desktop/FleetManager/FleetManagerDialogV2.prefab",
                        Call<GameObject>.Make<string>(OnFleetManagementDialogLoaded, fleetId), RootView.LAYER_PRIMARY_DIALOGS, DialogTags.REPAIR_YARD_SUBPRIORITY);
                }
                else
                {
                    Singleton<RootView>.Inst.SpawnModuleUnpoweredDialog(repairModule.FullContextStr, false);
                }
            }
        }

        /// <summary>
        /// The fleet id is an empty string when reached through SpawnRepairYard.
        /// </summary>
        private void OnFleetManagementDialogLoaded(GameObject dialog, string fleetId)
        {
            FleetManagerControllerV2 fleetControl = dialog.GetComponent<FleetManagerControllerV2>();
            if (fleetControl != null)
            {
                fleetControl.Init(fleetId);
            }
        }

        // Fleet manager HullSelector
        public void SpawnFleetManagerHullSelector(BaseFleetController selectedFleet, string selectedSlot)
        {
            // The selected fleet and slot are both bound, in that order, to match the handler's
            // parameters after the GameObject; sub-priority 7.
            UIManager.Inst.QueueDialog("Hull Selector",
                "GameAssets/UI/Prefabs/Desktop/FleetManager/DynamicHullSelector/DynamicHullSelector.prefab",
                Call<GameObject>.Make<BaseFleetController, string>(OnFleetManagerHullSelectorLoaded, selectedFleet, selectedSlot),
                RootView.LAYER_PRIMARY_DIALOGS,
                7);
        }

        private void OnFleetManagerHullSelectorLoaded(GameObject obj, BaseFleetController selectedFleet, string selectedSlot)
        {
            DynamicHullSelectorController hsController = obj.GetComponent<DynamicHullSelectorController>();
            if (hsController != null)
            {
                hsController.Init(selectedFleet, selectedSlot);
            }
        }

        // Player Settings dialog
        public void SpawnPlayerSettings(string tab = "")
        {
            // The tab defaults to an empty string and reaches PlayerSettingsDialog.Init unchanged
            // through OnPlayerSettingsDialogLoaded.
            UIManager.Inst.QueueDialog("PlayerSettings",
                "GameAssets/UI/Prefabs/Desktop/PlayerSettings/PlayerSettings.prefab",
                Call<GameObject>.Make<string>(OnPlayerSettingsDialogLoaded, tab),
                RootView.LAYER_PRIMARY_DIALOGS,
                DialogTags.PLAYER_SETTINGS_SUBPRIORITY);
        }

        // New Player Incentive
        public void SpawnNewPlayerIncentiveDialog(string contextPath)
        {
            // The context path is bound so the loaded handler can attach it to the dialog's
            // GameObject.
            UIManager.Inst.QueueDialog("New Player Incentives",
                "GameAssets/UI/Prefabs/Desktop/NewPlayerIncentive/NewPlayerIncentive.prefab",
                Call<GameObject>.Make(OnNewPlayerIncentiveDialogLoaded, contextPath),
                RootView.LAYER_PRIMARY_DIALOGS,
                DialogTags.NEW_PLAYER_INCENTIVE_SUBPRIORITY);
        }

        /// <summary>
        /// The context path is set on the dialog's GameObject before Init is called; the VIP
        /// handler uses the same order.
        /// </summary>
        public void OnNewPlayerIncentiveDialogLoaded(GameObject dialog, string contextPath)
        {
            NewPlayerIncentiveDialogController newPlayerController = dialog.GetComponent<NewPlayerIncentiveDialogController>();
            newPlayerController.gameObject.SetContext(contextPath);
            newPlayerController.Init();
        }

        // New Player Incentive Notification
        public void CreateNewPLayerIncentiveNotification(string notificationType, string contextPath)
        {
            // The click action is SpawnNewPlayerIncentiveDialog bound to the same contextPath, so
            // the notification and the dialog it opens share one context. The scope string lists
            // Base, Planet and Sector.
            HUDNotificationItem notif = HUDNotificationManager.AddNotification(
                notificationType,
                "NewPlayerIncentive",
                string.Empty,
                string.Empty,
                false,
                false,
                true,
                true,
                Time.time,
                "Base,Planet,Sector",
                1,
                Call.Make(SpawnNewPlayerIncentiveDialog, contextPath),
                "GameAssets/UI/Prefabs/Shared/Notifications/NewPlayerIncentive-Notification.prefab",
                contextPath,
                string.Empty,
                false
            );

            // A null result is only logged, at trace level; no retry follows.
            if (notif == null)
            {
                log.Trace("Failed to create NewPlayerIncentive notification!");
            }
        }

        /// <summary>
        /// Calls the two-flag overload with both flags false; CreateVIPIncentivesNotification binds
        /// SpawnVIPIncentivesDialog with no arguments as its click action.
        /// </summary>
        public void SpawnVIPIncentivesDialog()
        {
            SpawnVIPIncentivesDialog(false, false);
        }

        /// <summary>
        /// Unlike most dialogs here, this one goes on the priority-warning layer with sub-priority
        /// 1. The context path is fixed to "/instances.base.VIP" and bound together with both
        /// flags.
        /// </summary>
        public void SpawnVIPIncentivesDialog(bool spawnedByCoinStoreDialog, bool spawnedByCommerceModuleConstruct)
        {
            UIManager.Inst.QueueDialog(
                "New Player Incentives",
                "GameAssets/UI/Prefabs/Desktop/VIP/VIPIncentivesDialog.prefab",
                Call<GameObject>.Make(OnVIPIncentivesDialogLoaded, "/instances.base.VIP", spawnedByCoinStoreDialog, spawnedByCommerceModuleConstruct),
                RootView.LAYER_PRIORITY_WARNING_DIALOGS,
                1
                );
        }

        /// <summary>
        /// The handler receives the fixed context path and both flags; the context is attached
        /// before Init gets the flags.
        /// </summary>
        public void OnVIPIncentivesDialogLoaded(GameObject dialog, string contextPath, bool spawnedByCoinStoreDialog, bool spawnedByCommerceModuleConstruct)
        {
            var VIPIncentivesController = dialog.GetComponent<VIPIncentivesDialogController>();
            VIPIncentivesController.gameObject.SetContext(contextPath);
            VIPIncentivesController.Init(spawnedByCoinStoreDialog, spawnedByCommerceModuleConstruct);
        }

        /// <summary>
        /// The click action does not carry contextPath, so the dialog it opens always uses the
        /// fixed VIP path; contextPath only reaches the notification itself.
        /// </summary>
        public void CreateVIPIncentivesNotification(string notificationType, string contextPath)
        {
            HUDNotificationItem notif = HUDNotificationManager.AddNotification(
                notificationType,
                "VIPIncentives",
                string.Empty,
                string.Empty,
                false,
                false,
                true,
                true,
                Time.time,
                "Base,Planet,Sector",
                1,
                Call.Make(SpawnVIPIncentivesDialog),
                "GameAssets/UI/Prefabs/Shared/Notifications/VIPIncentives-Notification.prefab",
                contextPath,
                string.Empty,
                false
            );

            // A null result is logged as an error here, while the new-player variant only traces
            // it.
            if (notif == null)
            {
                log.Error("Failed to create VIP Incentives notification!");
            }
        }

        /// <summary>
        /// Passes straight through to HUDNotificationManager; the type string must match the one
        /// given to AddNotification, such as "TimedSale".
        /// </summary>
        public void RemoveAllNotificationsByType(string type)
        {
            HUDNotificationManager.RemoveAllNotificationsByType(type);
        }

        /// <summary>
        /// Init receives the requested tab and the class's FeedManager.
        /// </summary>
        public void OnPlayerSettingsDialogLoaded(GameObject dialog, string tab)
        {
            PlayerSettingsDialog.PlayerSettingsDialog playerSettingsDialog = dialog.GetComponent<PlayerSettingsDialog.PlayerSettingsDialog>();
            playerSettingsDialog.Init(tab, FeedManager);
        }

        // Blueprints Dialog
        public void SpawnBlueprintsDialog(string blueprintId)
        {
            // Loads the handheld blueprints prefab; sub-priority 10.
            UIManager.Inst.QueueDialog("Blueprints",
                "UIAssets/Prefabs/Platforms/HandheldDevice/Blueprints/Handheld-BlueprintsDialog.prefab",
                Call<GameObject>.Make<string>(OnBlueprintsDialogLoaded, blueprintId),
                RootView.LAYER_PRIMARY_DIALOGS,
                10);
        }

        /// <summary>
        /// The sound plays before the component lookup, so it plays even when the handheld
        /// controller is absent.
        /// </summary>
        public void OnBlueprintsDialogLoaded(GameObject dialog, string blueprintId = null)
        {
            AudioEngine audio = AudioEngine.Inst;
            audio.Play(audio.GetSoundFromBankName("uibuttonbaseblueprints"));

            HandheldBlueprintsDialogController blueprintsDialog = dialog.GetComponent<HandheldBlueprintsDialogController>();
            if (blueprintsDialog != null)
            {
                blueprintsDialog.Init(blueprintId);
            }
        }

        // Blueprints Info PopupScreen
        public void SpawnBlueprintsInfoPopup(string contextPath)
        {
            // Placed on the sub-dialog layer with sub-priority 0, so it can sit over a primary
            // dialog.
            UIManager.Inst.QueueDialog("BlueprintPopup",
                "UIAssets/Prefabs/UI/Popups/BlueprintPopupDialog.prefab",
                Call<GameObject>.Make<string>(OnBlueprintPopupDialogLoaded, contextPath),
                RootView.LAYER_PRIMARY_SUB_DIALOGS,
                0);
        }

        private void OnBlueprintPopupDialogLoaded(GameObject obj, string contextPath)
        {
            HandheldBlueprintPopupDialog dialog = obj.GetComponent<HandheldBlueprintPopupDialog>();
            if (dialog != null)
            {
                dialog.Init(contextPath);
            }
        }

        // Loot Dialog
        public void SpawnLootDialog(List<string> lootTables)
        {
            // A null or empty list queues no dialog at all.
            if (lootTables == null || lootTables.Count == 0)
            {
                return;
            }

            UIManager.Inst.QueueDialog("Loot",
                "UIAssets/Prefabs/UI/Dialogs/LootDialog/WebLootDialog.prefab",
                Call<GameObject>.Make<List<string>>(OnLootDialogLoaded, lootTables),
                RootView.LAYER_PRIMARY_DIALOGS,
                5);
        }

        /// <summary>
        /// The desktop LootDialogController is preferred; the handheld controller is looked up only
        /// when the desktop one is missing. If neither exists, the dialog stays uninitialized.
        /// </summary>
        private void OnLootDialogLoaded(GameObject dialog, List<string> lootTables)
        {
            LootDialogController lootDialogController = dialog.GetComponent<LootDialogController>();
            if (lootDialogController != null)
            {
                lootDialogController.Init(lootTables);
            }
            else
            {
                HandheldLootDialogController handheldLootController =
                    dialog.GetComponent<HandheldLootDialogController>();
                if (handheldLootController != null)
                {
                    handheldLootController.Init(lootTables);
                }
            }
        }

        //Hull token equip hull dialog
        public void SpawnHullTokenEquipHullDialog(string shipType)
        {
            // The ship type is bound into the Call and later handed to
            // HullTokenEquipDialogController.Init.
            UIManager.Inst.QueueDialog("EquipToken",
               "UIAssets/Prefabs/UI/Dialogs/HullTokenEquip/HullTokenEquipDialog.prefab",
               Call<GameObject>.Make(OnEquipTokenDialogLoaded, shipType),
               RootView.LAYER_PRIMARY_DIALOGS,
               0);
        }

        private void OnEquipTokenDialogLoaded(GameObject obj, string shipType)
        {
            HullTokenEquipDialogController dialog = obj.GetComponent<HullTokenEquipDialogController>();
            if (dialog != null)
            {
                dialog.Init(shipType);
            }
        }

        public void SpawnFindPersistentComponentDialog(string itemType)
        {
            // The item type is bound into the Call and handed to
            // FindPersistentComponentDialogController.Init after loading.
            UIManager.Inst.QueueDialog("FindPersistentComponent",
                "GameAssets/UI/Prefabs/Desktop/PersistentComponent/FindPersistentComponentDialog.prefab",
                Call<GameObject>.Make<string>(OnFindPersistentComponentDialogLoaded, itemType),
                RootView.LAYER_PRIMARY_DIALOGS,
                0);
        }

        private void OnFindPersistentComponentDialogLoaded(GameObject obj, string itemType)
        {
            FindPersistentComponentDialogController dialog = obj.GetComponent<FindPersistentComponentDialogController>();
            if (dialog != null)
            {
                dialog.Init(itemType);
            }
        }

        // Mission Dialog
        public void SpawnMissionsDialog(string missionId = "")
        {
            // missionId defaults to an empty string, not null, and that value is what the loaded
            // handler receives.
            UIManager.Inst.QueueDialog("Missions",
                "UIAssets/Prefabs/Missions/Missions2/MissionsDialog.prefab",
                Call<GameObject>.Make<string>(OnMissionsDialogLoaded, missionId),
                RootView.LAYER_PRIMARY_DIALOGS,
                10);
        }

        /// <summary>
        /// Init and the mission sound run only when the component exists and missionId is not null.
        /// Through SpawnMissionsDialog the default "" passes this test, so the dialog is
        /// initialized on "active" with an empty id; only an explicit null skips Init.
        /// </summary>
        public void OnMissionsDialogLoaded(GameObject dialog, string missionId = null)
        {
            MissionsDialogHH missionsDialog = dialog.GetComponent<MissionsDialogHH>();
            if (missionsDialog != null && !(missionId == null))
            {
                missionsDialog.Init("active", missionId);
                AudioEngine audio = AudioEngine.Inst;
                audio.Play(audio.GetSoundFromBankName("uimissions"));
            }
        }

        public void SpawnPlayerInfoPopup(string playerId, MetaObjectController targetController = null, string reqContextPath = "")
        {
            // No popup opens for an empty id or for the local player's own USER_ID.
            if (string.IsNullOrEmpty(playerId) || Singleton<Config>.Inst.USER_ID == playerId)
            {
                return;
            }

            // Fill in some empty default values so this works when the server sends back no data
            Context playerContext = Context.Root.Get("/dialog.infoPopup");
            playerContext["playerName"] = string.Empty;
            playerContext["playerId"] = string.Empty;
            playerContext["allianceId"] = string.Empty;
            playerContext["allianceTag"] = string.Empty;
            playerContext["allianceName"] = string.Empty;
            playerContext["playerLevel"] = -1;
            playerContext["playerRatingScore"] = 0;
            playerContext["metaId"] = 0;
            playerContext["sector"] = 0;
            playerContext["fromMeta"] = 0;
            playerContext["playerVIP"] = ">!/static.defaultVIPRank";

            // The context is reset on every call, before queueing, so values left from a
            // previously shown player do not carry into the new popup.
            UIManager.Inst.QueueDialog("PlayerInfo",
                "UIAssets/Prefabs/PlayerInfo/PlayerInfoPopup.prefab",
                Call<GameObject>.Make(HandleOnPlayerInfoPopupOpen, playerId, targetController, reqContextPath),
                RootView.LAYER_PRIMARY_SUB_DIALOGS,
                10);
        }

        /// <summary>
        /// SpawnPlayerInfoPopup already rejects empty ids, so through it the Close branch is not
        /// reached.
        /// </summary>
        private void HandleOnPlayerInfoPopupOpen(GameObject obj, string playerId, MetaObjectController targetController, string reqContextPath)
        {
            PlayerInfoController playerInfo = obj.GetComponent<PlayerInfoController>();
            if (playerInfo != null)
            {
                if (!string.IsNullOrEmpty(playerId)){ playerInfo.Init(playerId, targetController, reqContextPath); }
                else { playerInfo.Close(); }
            }
        }

        public void SpawnShipUpgradePopupDialog(BaseShipController shipController)
        {
            // This overload takes a ship controller and uses the primary dialog layer with
            // sub-priority 0; the string overload below uses the sub-dialog layer with
            // sub-priority 5.
            UIManager.Inst.QueueDialog("ShipUpgradePopup",
                "UIAssets/Prefabs/ShipUpgrade/ShipUpgradePopupDialog.prefab",
                Call<GameObject>.Make<BaseShipController>(OnShipUpgradePopupDialogLoaded, shipController),
                RootView.LAYER_PRIMARY_DIALOGS,
                0);
        }

        /// <summary>
        /// The Call's type argument picks which of the two same-named handlers is bound:
        /// BaseShipController here, string below.
        /// </summary>
        private void OnShipUpgradePopupDialogLoaded(GameObject obj, BaseShipController shipController)
        {
            ShipUpgradePopupDialog dialog = obj.GetComponent<ShipUpgradePopupDialog>();
            if (dialog != null)
            {
                dialog.Init(shipController);
            }
        }

        public void SpawnShipUpgradePopupDialog(string shipContext)
        {
            // The string context is bound, so the string handler overload receives it and passes
            // it to ShipUpgradePopupDialog.Init.
            UIManager.Inst.QueueDialog("ShipUpgradePopup",
                "UIAssets/Prefabs/ShipUpgrade/ShipUpgradePopupDialog.prefab",
                Call<GameObject>.Make<string>(OnShipUpgradePopupDialogLoaded, shipContext),
                RootView.LAYER_PRIMARY_SUB_DIALOGS,
                5);
        }

        private void OnShipUpgradePopupDialogLoaded(GameObject obj, string shipContext)
        {
            ShipUpgradePopupDialog dialog = obj.GetComponent<ShipUpgradePopupDialog>();
            if (dialog != null)
            {
                dialog.Init(shipContext);
            }
        }

        //alliance dialog
        public void SpawnAllianceMemberManageDialog(RosterRowController rowControl)
        {
            // The roster row controller is bound into the Call and passed to
            // AllianceMemberManageController.Init; sub-dialog layer, sub-priority 5.
            UIManager.Inst.QueueDialog("AllianceMemberManagePopup",
                "GameAssets/UI/Prefabs/Desktop/Alliance/AllianceMemberManageDialog.prefab",
                Call<GameObject>.Make<RosterRowController>(OnAllianceMemberManageDialog, rowControl),
                 RootView.LAYER_PRIMARY_SUB_DIALOGS,
                 5);
        }

        private void OnAllianceMemberManageDialog(GameObject obj, RosterRowController rowControl)
        {
            AllianceMemberManageController dialog = obj.GetComponent<AllianceMemberManageController>();
            if (dialog != null)
            {
                dialog.Init(rowControl);
            }
        }

        /// <summary>
        /// Spawn the New User Sale Dialog process
        /// </summary>
        private void OpenNewUserSaleDialog()
        {
            // Opens the buy-coins dialog with an empty first argument and both flags false.
            OpenBuyCoinsDialog(string.Empty, false, false);
        }

        /// <summary>
        /// A linear search over every TimedSaleController under BaseController that returns the
        /// first with an exact FullContextStr match. It returns null when BaseController is null or
        /// nothing matches.
        /// </summary>
        public TimedSaleController GetTimedSaleControllerWithContextStr(string fullContextString)
        {
            if (BaseController != null)
            {
                TimedSaleController[] allControllers = BaseController.FindAllObjectsOf<TimedSaleController>();
                foreach (TimedSaleController controller in allControllers)
                {
                    if (controller.FullContextStr == fullContextString)
                    {
                        return controller;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// If NUS notification already active, close it. Assumes only one notification will happen at a time, which should be the case.
        /// </summary>
        public void CloseNUSNotification()
        {
            // The field is not cleared here; OnNUSNotificationDismiss clears it when it receives
            // this same item.
            if (mNUSNotificationItem != null)
            {
                HUDNotificationManager.ForceCloseItem(mNUSNotificationItem);
            }
        }

        /// <summary>
        /// Clear out stale data when a notification is dismissed.
        /// </summary>
        private void OnNUSNotificationDismiss(HUDNotificationItem callingNotif)
        {
            // Only the tracked item is handled. The handler is unsubscribed before the field is
            // nulled, so the item no longer holds a reference to this method.
            if (mNUSNotificationItem != null && callingNotif == mNUSNotificationItem)
            {
                mNUSNotificationItem.OnClose -= OnNUSNotificationDismiss;
                mNUSNotificationItem = null;
            }
        }

        public void OnGameEventStarted(DestroyCargoEventController eventCtrl)
        {
            // Only NPC base-attack events are handled; any other DestroyCargoEventController does
            // nothing.
            if (eventCtrl is NPCAttackPlayerBaseEventController)
            {
                if (eventCtrl == null ||
                    eventCtrl.IsDisposed ||
                    !eventCtrl.EventStarted ||
                    eventCtrl.EventCompleted)
                    return;

                // The timer HUD is queued through the init-data overload of QueueDialog, and only
                // for an event that is not disposed, has started and has not completed.
                UIManager.Inst.QueueDialog(new UIControllers.EventHUDElements.InitData.NPCAttackBaseEventTimerInitData((NPCAttackPlayerBaseEventController)eventCtrl));
                return;
            }
        }

        /// <summary>
        /// Iterates over all of the available time sales to see if there is one with remaining time.
        /// Typically called when the user closes the spawned saleDialog and needs to know if there is
        /// another sale to spawn a notification for or exit out of timed sales sale with no notifs left.
        /// </summary>
        public void CheckTimedSales()
        {
            // Keeps the valid sale with the largest "remaining" value, treating a missing value as
            // 0. The first valid sale is always taken, and a later one replaces it only if its
            // value is strictly larger. Example: remaining 30, 120, 120, 45 gives the first 120;
            // ties keep the earlier sale.
            float remaining = 0;
            TimedSaleController lastTimedSale = null;
            if (BaseController != null && !BaseController.IsDisposed)
            {
                TimedSaleController[] allTimedSales = BaseController.FindAllObjectsOf<TimedSaleController>();
                foreach (TimedSaleController timedSale in allTimedSales)
                {
                    // Disposed, purchased or context-less sales are skipped and take no part in
                    // the comparison.
                    if (timedSale != null && !timedSale.IsDisposed && !timedSale.IsPurchased && timedSale.CurrentContext != null)
                    {
                        Context timedSaleContext = timedSale.CurrentContext;
                        float timedSaleRemaining = timedSaleContext.GetValueOrElse("remaining", 0.0f);
                        if (lastTimedSale == null || remaining < timedSaleRemaining)
                        {
                            lastTimedSale = timedSale;
                            remaining = timedSaleRemaining;
                        }
                    }
                }
            }

            // When no valid sale exists, nothing is shown and no notification is created.
            if (lastTimedSale != null)
                TimedSaleStarted(lastTimedSale);
        }

        public void SpawnTimeSalesPopupDialog(TimedSaleController tController)
        {
            // The timed sale controller is bound and passed to ShipPackPopupController.Init;
            // primary layer, sub-priority 4.
            UIManager.Inst.QueueDialog("ShipPackPopup", "UIAssets/Prefabs/Platforms/HandheldDevice/SaleItems/Handheld-PackPopup.prefab", Lib.Core.Process.Call<UnityEngine.GameObject>.Make(OnShipPackPopupLoaded, tController), RootView.LAYER_PRIMARY_DIALOGS, 4);
        }

        private void OnShipPackPopupLoaded(GameObject obj, TimedSaleController tController)
        {
            ShipPackPopupController controller = obj.GetComponent<ShipPackPopupController>();
            controller.Init(tController);
        }

        /// <summary>
        /// Acts only on tablet platforms, with both BaseController and controller present, after
        /// the base's initial data has loaded, and for an unpurchased sale. Any tracked timed-sale
        /// notification is force-closed before a new one is stored, so this method tracks one at a
        /// time. Its click opens the hull selector as standalone.
        /// </summary>
        public void TimedSaleStarted(TimedSaleController controller)
        {
            if (Gfx.Inst.QualitySettings.IsAnyTabletPlatform() && BaseController != null && controller != null)
            {
                if (!BaseController.InitialDataLoaded)
                {
                    return;
                }
                if (!controller.IsPurchased)
                {
                    if (mTimedSaleNotification != null)
                    {
                        RootView.Inst.NotificationManager.ForceCloseItem(mTimedSaleNotification);
                    }
                    // The sale's FullContextStr is the notification's context, and the bound true
                    // reaches SpawnShipFactoryHullSelector as asStandalone.
                    mTimedSaleNotification = RootView.Inst.NotificationManager.AddNotification("TimedSale", string.Empty, string.Empty, string.Empty, false, false, true, true, Time.time, "Base,Planet,Sector", 3, Lib.Core.Process.Call.Make<bool>(SpawnShipFactoryHullSelector, true), TIMED_SALE_AVAILABLE_NOTIFICATION_PREFAB_PATH, controller.FullContextStr, string.Empty, false);
                    return;
                }
            }
        }

        /// <summary>
        /// Clears the tracked notification and every remaining "TimedSale" notification, then calls
        /// CheckTimedSales, which may post a fresh notification for the sale with the most time
        /// left.
        /// </summary>
        public void DeleteTimedSaleNotification()
        {
            if (mTimedSaleNotification != null)
            {
                HUDNotificationManager.ForceCloseItem(mTimedSaleNotification);
            }
            mTimedSaleNotification = null;

            if (HUDNotificationManager != null)
            {
                HUDNotificationManager.RemoveAllNotificationsByType("TimedSale");
            }
            CheckTimedSales();
        }

        public void OnPackPurchaseFailedUnknown()
        {
            // Title and body are resolved from string keys through Context.Root.Process; the popup
            // has a single red OK button.
            AddErrorPopupDialog("packPurchaseFailUnknown", Context.Root.Process("[/s.pack_purchaseFail_title]"),
                Context.Root.Process("[/s.pack_purchaseFail_other]"), GenericPopupDialogController.OkButtonSetup(GenericPopupDialogController.ButtonType.Red), null, true, false);
        }

        public void OnPackPurchaseFailedMaxReached(Context targetItem)
        {
            // The name is resolved against the item's own context and stored in scratch slot s0.
            // The limit message is then processed against Context.Scratch, so at that point s0
            // holds this item's name. The popup id is the same one the unknown-failure case uses.
            string itemName = targetItem.GetValueOrElse("name", string.Empty);
            Context.Scratch["s0"] = targetItem.Process(itemName);
            AddErrorPopupDialog("packPurchaseFailUnknown", Context.Root.Process("[/s.pack_purchaseFail_title]"),
                            Context.Scratch.Process("[/s.pack_purchaseFail_limitExceeded]"), GenericPopupDialogController.OkButtonSetup(GenericPopupDialogController.ButtonType.Red), null, true, false);
        }

        public void SpawnPurchaseSuccessfulNotif(string itemContext)
        {
            // Only an empty string is rejected here.
            if (itemContext != string.Empty)
            {
                RootView root = RootView.Inst;
                // Example: itemContext "pack" gives notification type "TimedSalePurchased.pack"
                // and context path "objects.pack", so each item gets its own notification type.
                string itemSizePath = StringUtil.EmptyStringBuilder.Append("objects.").Append(itemContext).ToString();
                // Clicking the notification opens the repair yard through RootView with an empty
                // fleet id.
                RootView.Inst.NotificationManager.AddNotification("TimedSalePurchased." + itemContext, string.Empty, string.Empty, string.Empty, true, false, true, true, Time.time, "Base,Planet,Sector", 3, Call.Make<string>(root.SpawnRepairYardAtFleetRoot, string.Empty), TIMED_SALE_PURCHASED_NOTIFICATION_PREFAB_PATH, itemSizePath, string.Empty, false);
            }
        }

        /// <summary>
        /// A prompt is scheduled when a level-up crosses a prompt level: the previous level is
        /// below it and the new level is at or above it. Example: with a prompt level of 5, going
        /// from 4 to 5 matches, while 5 to 6 does not.
        /// </summary>
        public void OnGuestLevelUp(int level)
        {
            log.Info("OnGuestLevelUp - ", mPreviousLevel, " -> ", level);

            // Even when linking is disabled, the new level is recorded before returning.
            if (!Singleton<Config>.Inst.ALLOW_ACCOUNT_LINKING)
            {
                log.Warn("OnGuestLevelUp. AccountLinking is disabled in this configuration.");
                mPreviousLevel = level;
                return;
            }

            // While a spawner process is pending, the method returns before mPreviousLevel is
            // updated, so the next call compares against the older level.
            if (mGuestUpgradeSpawnerProcess != null)
            {
                log.Warn("Spawner process already active for Guest Upgrade");
                return;
            }

            if (mPreviousLevel > -1) // Check to prevent first trigger on login
            {
                foreach (int lvl in mGuestUpgradePromptLevels)
                {
                    if (mPreviousLevel < lvl && level >= lvl)
                    {
                        log.Info("OnGuestLevelUp. Matched Trigger Level. Current Level: ",level, " matched prompt level: ", lvl);
                        // The scheduled process holds a Call to PromptUserToUpgradeFromGuest with
                        // the tutorial-skip layer; the field stays set until that method disposes
                        // it.
                        mGuestUpgradeSpawnerProcess = new GuestUpgradeSpawnerProcess(Call.Make<int>(PromptUserToUpgradeFromGuest, RootView.LAYER_TUTORIAL_SKIP));
                        Singleton<Scheduler>.Inst.Register(mGuestUpgradeSpawnerProcess);
                    }
                }
            }
            mPreviousLevel = level;
        }

        /// <summary>
        /// Builds an ok/cancel pair of buttons and disposes the pending spawner process before the
        /// popup is added. Button presses reach OnPromptAccountLinkButtonPressed. OnGuestLevelUp
        /// schedules nothing new while mGuestUpgradeSpawnerProcess is non-null.
        /// </summary>
        public void PromptUserToUpgradeFromGuest(int layer = RootView.LAYER_TUTORIAL_SKIP)
        {
            log.Info("PromptUserToUpgradeFromGuest");

            GenericPopupDialogController.ButtonSetup[] buttonSetups = new GenericPopupDialogController.ButtonSetup[]
            {
                new GenericPopupDialogController.ButtonSetup
                {
                    buttonType = GenericPopupDialogController.ButtonType.GenBlue,
                    id = "ok",
                    label = "[/s.ok:U]"
                },
                new GenericPopupDialogController.ButtonSetup
                {
                    buttonType = GenericPopupDialogController.ButtonType.Red,
                    id = "cancel",
                    label = "[/s.not_now]"
                }
            };
            Singleton<Scheduler>.Inst.SafeUnregisterAndDispose(ref mGuestUpgradeSpawnerProcess);
            AddPopupDialog("PROMPT_TO_ACCOUNT_LINK", "[/s.prompt_account_link_title]", "[/s.prompt_account_link_body]", buttonSetups, Call<GameObject>.Make(OnPromptAccountLinkButtonPressed), true, false, "UIAssets/Prefabs/UI/Popups/GenericPopupDialog.prefab", RootView.LAYER_WARNING_DIALOGS, 0, string.Empty);
        }
    }
}
