/*
 * Turns server responses and game events into UI on the root view. Denied actions and stacking
 * limits become popups configured through the Context tree. Battle rewards are applied to the
 * current battle result toast when its battle id matches. Otherwise they are queued per battle id
 * in mPendingBattleResultCalls until ProcessPendingBattleResultCalls replays them and resets the
 * queue. Loot gains also record the last loot fields and raise HUD notifications. Further helpers
 * cancel module processes, play timed event sounds, gather objects across the live controllers,
 * and answer feature flag and Peak fleet lookups.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

using Client;
using Game.UIControllers;
using Game.Controllers;
using Game.Comms.Base;
using Game.Utils;
using Game.Entity;
using Game.Controllers.Base;
using Game.UIControllers.Tooltip;
using Game.Workers.Meta;
using Game.UIControllers.CivilWar;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.GameData;
using Lib.Engine.UIManagement;
using Lib.Engine.Audio;
using Game.UIControllers.PlayerFeed;
using Game.UIControllers.Crafting.Web;
using Game.UIControllers.Toasts;
using Game.UIControllers.Toasts.BattleResultToast;
using Game.UIControllers.EventPointsSplash;

namespace Game.Entity {
    public partial class RootView : Lib.Core.Utils.Singleton<RootView> {

        // Handles response from Server for denied stacking limit
        private void HandleStackingDeniedEvent(string messageType, string instanceTarget, string objTarget){
            // Two separate contexts are used: the config under /dialogs.<type> and the message box
            // under /dialog.messagebox.<type>. For messageType "stkc" they are "/dialogs.stkc" and
            // "/dialog.messagebox.stkc".
            string popupConfigTarget = StringUtil.EmptyStringBuilder.Append("/dialogs.").Append(messageType).ToString();
            string popupDialogTarget = StringUtil.EmptyStringBuilder.Append("/dialog.messagebox.").Append(messageType).ToString();

            // Both contexts are fetched before objTarget is checked. If objTarget is null or
            // empty, or /objects.<objTarget> does not exist, no popup is queued at all.
            Context popupConfig = Context.Root.Get(popupConfigTarget);
            Context popupDialog = Context.Root.Get(popupDialogTarget);
            if(!string.IsNullOrEmpty(objTarget)) {
                // Exists is cast with "as", so a missing path or a node that is not a Context both
                // give null here.
                Context objContext = Context.Root.Exists("/objects." + objTarget) as Context;
                if(objContext != null) {
                    string specialCategory = objContext.GetValueOrElse("specialCategory", string.Empty);
                    string messageToDisplay = string.Empty;
                    // A non-empty specialCategory picks a custom message in this branch. An empty
                    // one falls to the else branch below, which uses the generic per-type message
                    // key.
                    if(!string.IsNullOrEmpty(specialCategory)) {
                        switch(specialCategory) {
                            case "shield":
                                messageToDisplay = objContext.Process("[/s.dialog_stkmc_shields_message]");
                                break;
                            case "thruster":
                                messageToDisplay = objContext.Process("[/s.dialog_stkc_thrusters_message]");
                                break;
                            default:
                                // Categories other than shield and thruster choose their text by
                                // message type. "stkmc" and "stkc" get the stkmc specials string,
                                // and every other type gets the stkme specials string.
                                if(messageType == "stkmc" || messageType == "stkc") {
                                    messageToDisplay = objContext.Process("[/s.dialog_stkmc_specials_message]");
                                }
                                else {
                                    messageToDisplay = objContext.Process("[/s.dialog_stkme_specials_message]");
                                }
                                break;
                        }

                        // Special messages are not tied to particular message types
                        popupConfig["_inherits"] = StringUtil.EmptyStringBuilder.Append(">/instances.base.").Append(instanceTarget).ToString();
                        // This message is already processed against the object's context, so it is
                        // final text. The else branch instead stores an unresolved
                        // "[/s.dialog_<type>_message]" token.
                        popupDialog["message"] = messageToDisplay;

                        // Clear those out if they changed
                        popupConfig.ClearData("obj");

                        // Set the obj based on whether the object is owned or not.
                        if (Context.Root.Exists("/instances.base." + objTarget) != null) {
                            // The owned instance is preferred over the object definition. Each
                            // form is written as a prefixed reference path; a bare id is stored
                            // only when neither path exists.
                            popupConfig["obj"] = ">/instances.base." + objTarget;
                        } else if (Context.Root.Exists("/objects." + objTarget) != null) {
                            popupConfig["obj"] = ">!/objects." + objTarget;
                        } else {
                            // Non-specific passing of codex id; will just popup codex entry, would handle case of new frigid minerals for example
                            popupConfig["obj"] = objTarget;
                        }
                        // popupConfigTarget is bound into the close callback, so
                        // OnActionDeniedPopupClose can remove this config context once the popup
                        // closes.
                        GameEventManager.Inst.AddPopupDialog(messageType, popupDialogTarget, Call<GameObject>.Make(OnActionDeniedPopupClose, popupConfigTarget), popupConfigTarget, string.Empty, "UIAssets/Prefabs/UI/Popups/GenericPopupDialog.prefab", LAYER_WARNING_DIALOGS); 
                    }
                    else {
                        // In this branch objContext is known to exist, so obj always points at the
                        // object definition. Neither _inherits nor the earlier obj value is
                        // cleared here.
                        popupConfig["obj"] = ">/objects." + objTarget;
                        // Example: messageType "stke" stores the token "[/s.dialog_stke_message]".
                        popupDialog["message"] = StringUtil.EmptyStringBuilder.Append("[/s.dialog_").Append(messageType).Append("_message]").ToString();
                        GameEventManager.Inst.AddPopupDialog(messageType, popupDialogTarget, Call<GameObject>.Make(OnActionDeniedPopupClose, popupConfigTarget), popupConfigTarget, string.Empty, "UIAssets/Prefabs/UI/Popups/GenericPopupDialog.prefab", LAYER_WARNING_DIALOGS);
                    }
                }
            }     
        }

        /// <summary>
        /// A null objTarget makes the main overload skip the whole obj assignment step.
        /// </summary>
        public void HandleActionDeniedEvent(string messageType, string instanceTarget) {
            HandleActionDeniedEvent(messageType, instanceTarget, null);
        }

        // Handles response from Server for denied action
        public void HandleActionDeniedEvent(string messageType, string instanceTarget, string objTarget) {
            string popupDialogTarget = StringUtil.EmptyStringBuilder.Append("/dialog.messagebox.").Append(messageType).ToString();
            // Unlike the stacking handler, this checks that the message box exists first. If it is
            // missing, it logs remotely and returns without touching the config.
            if (Context.Root.Exists(popupDialogTarget) == null) {
                log.Remote("ERROR.RootView.HandleActionDeniedEvent", "Failed to find pop up dialog for message: ", messageType);
                return;
            }

            string popupConfigTarget = StringUtil.EmptyStringBuilder.Append("/dialogs.").Append(messageType).ToString();
            Context popupConfig = Context.Root.Get(popupConfigTarget);
            // _inherits is set even when no objTarget is given, so the dialog can read values
            // through the instance of instanceTarget.
            popupConfig["_inherits"] = StringUtil.EmptyStringBuilder.Append(">/instances.base.").Append(instanceTarget).ToString();
            if (!string.IsNullOrEmpty(objTarget)) {
                // Any obj left from an earlier denial of the same type is removed before the new
                // reference is written.
                popupConfig.ClearData("obj");
                // Set the obj based on whether the object is owned or not.
                if (Context.Root.Exists("/instances.base." + objTarget) != null) {
                    popupConfig["obj"] = ">/instances.base." + objTarget;
                } else if (Context.Root.Exists("/objects." + objTarget) != null) {
                    popupConfig["obj"] = ">!/objects." + objTarget;
                } else {
                    // Non-specific passing of codex id; will just popup codex entry, would handle case of new frigid minerals for example
                    popupConfig["obj"] = objTarget;
                }
            }
            
            // The message box path is rebuilt here and equals popupDialogTarget.
            GameEventManager.Inst.AddPopupDialog(messageType, StringUtil.EmptyStringBuilder.Append("/dialog.messagebox.").Append(messageType).ToString(), Call<GameObject>.Make(OnActionDeniedPopupClose, popupConfigTarget), popupConfigTarget, string.Empty, "UIAssets/Prefabs/UI/Popups/GenericPopupDialog.prefab", LAYER_WARNING_DIALOGS);
        }

        private void OnActionDeniedPopupClose(GameObject obj, string contextStr) {
            // This removes the whole /dialogs.<type> config, including _inherits and obj. The next
            // denial of that type starts from an empty config.
            Context.Root.ClearData(contextStr); // Clean up our way out!
        }

        #region Response Handlers
        // Response for name change required
        private void ResponseOnRequestNameChangeDialog() {

            // If there is already a name change dialog for a tutorial, then don't attempt to load another
            if (UIManager.Inst.DialogPackageWithTagExists("TutNameChange")) {
                // The tag check stops a second name change dialog from being queued while one is
                // already present.
                return;
            }

            // The load callback is empty, so nothing is configured on the dialog after it loads.
            UIManager.Inst.QueueDialog("TutNameChange", "UIAssets/Prefabs/NUX/SupportDialogs/NameChangeDialog.prefab", Call<GameObject>.Make((GameObject o) => {}), 1); 
        }

        private void ResponseOnBattleEventPointsGained(string battleId, int number, string eventId) {
            // This routing appears in several handlers here. The reward is applied now only when
            // the visible battle toast belongs to battleId; otherwise it is queued for that
            // battle.
            var battleResultToast = UIManager.Inst.CurrentBattleToast;

            if (battleResultToast != null && battleResultToast.BattleId == battleId) {
                // The direct path adds the points without a sound. The queued path goes through
                // AddEventPoints, which also plays "uieventpointsearned".
                battleResultToast.AddEventPointsReward(number, eventId);
            } else {
                // The list for a battle id is created on first use, and later rewards for the same
                // battle are appended to it.
                if (!mPendingBattleResultCalls.ContainsKey(battleId)) {
                    mPendingBattleResultCalls[battleId] = new List<Call<BattleResultToast>>();
                }
                mPendingBattleResultCalls[battleId].Add(Call<BattleResultToast>.Make(AddEventPoints, number, eventId));
            }
        }

        /// <summary>
        /// This runs from ProcessPendingBattleResultCalls, with the toast passed as the first
        /// argument ahead of the bound number and eventId.
        /// </summary>
        private void AddEventPoints(BattleResultToast dialog, int number, string eventId) {
            dialog.AddEventPointsReward(number, eventId);
            AudioEngine.Inst.Play(AudioEngine.Inst.GetSoundFromBankName("uieventpointsearned"));
        }

        /// <summary>
        /// The splash is queued on the HUD layer, and number is bound into the load callback for
        /// the dialog's Init.
        /// </summary>
        public void ShowEventPointsDialog(int number) {
            UIManager.Inst.QueueDialog("Points Splash",
                                       "UIAssets/Prefabs/UI/Popups/EventsPointSplash.prefab",
                                       Call<GameObject>.Make(OnEventsPointDialogLoaded, number), LAYER_HUD);


        }

        private void OnEventsPointDialogLoaded(GameObject obj, int number) {
            // The dialog is initialised with the point count before the earned sound plays.
            var dialog = obj.GetComponent<EventPointsSplashDialogController>();
            dialog.Init(number);

            AudioEngine.Inst.Play(AudioEngine.Inst.GetSoundFromBankName("uieventpointsearned"));
        }

        /// <summary>
        /// This is the shared form of the apply-or-queue routing. The callback receives the toast
        /// as its first argument, followed by the values bound when it was made.
        /// </summary>
        private void AddNewBattleReportReward(string battleId, Call<BattleResultToast> callback) {
            BattleResultToast battleResultToast = UIManager.Inst.CurrentBattleToast;

            if (battleResultToast != null && battleResultToast.BattleId == battleId) {
                callback.Process(battleResultToast);
            } else {
                if (!mPendingBattleResultCalls.ContainsKey(battleId)) {
                    mPendingBattleResultCalls[battleId] = new List<Call<BattleResultToast>>();
                }
                mPendingBattleResultCalls[battleId].Add(callback);
            }
        }

        public void AddCivilWarPoints(string battleId, string civilWarId, int number) {
            // civilWarId and number are bound now and consumed by OnAddCivilWarPoints once the
            // matching toast exists.
            AddNewBattleReportReward(battleId, Call<BattleResultToast>.Make(OnAddCivilWarPoints, civilWarId, number));
        }

        private void OnAddCivilWarPoints(BattleResultToast dialog, string civilWarId, int number) {
            // Zero points adds a "no points" text line. Any other value adds a "+" entry whose
            // label is processed against /instances.base.<civilWarId>. For example, 5 shows as +5
            // with the processed civil_war_points string.
            if(number == 0) {
                dialog.AddTextReward("[/s.civil_war_no_points]", string.Empty, "/instances.base." + civilWarId);
            } else {
                Context civilWarContext = Context.Root.Get("/instances.base." + civilWarId);
                dialog.AddGenericReward("+", number, civilWarContext.Process("[/s.civil_war_points]"), "[currencyData.pointsIcon]", "[currencyData.pointsIconRootPath]", "/instances.base." + civilWarId);
            }         
        }

        public void InvalidCivilWarTarget(string battleId, string civilWarId, int reason) {
            AddNewBattleReportReward(battleId, Call<BattleResultToast>.Make(OnInvalidCivilWarTarget, civilWarId, reason));
        }

        /// <summary>
        /// Reason codes: 
        /// INVALID_SECTOR: 0,
        /// INVALID_ALLIANCE: 1,
        /// SCRAMBLE_DEPLOY_MERCENARY: 2,
        /// SKIRMISH_DEPLOY_MERCENARY: 3
        /// </summary>
        public void OnInvalidCivilWarTarget(BattleResultToast dialog, string civilWarId, int reason) {
            // Only INVALID_ALLIANCE gets its own text. INVALID_SECTOR and every other reason code
            // fall to the sector message.
            switch (reason) {
                case (int)CivilWarHelper.InvalidTargetReason.INVALID_ALLIANCE:
                    dialog.AddTextReward("[/s.civil_war_invalid_alliance]", string.Empty, "/instances.base." + civilWarId);
                    break;
                case (int)CivilWarHelper.InvalidTargetReason.INVALID_SECTOR:
                    dialog.AddTextReward("[/s.civil_war_invalid_sector]", string.Empty, "/instances.base." + civilWarId);
                    break;
                default:
                    dialog.AddTextReward("[/s.civil_war_invalid_sector]", string.Empty, "/instances.base." + civilWarId);
                    break;
            }
        }

        /// <summary>
        /// A civil war counts as active only when its event has started and its shop is not closed.
        /// </summary>
        public List<CivilWarController> GetListOfActiveCivilWars() {
            List<CivilWarController> activeCivilWarList = new List<CivilWarController>();

            // This is the BaseControl lookup, not this class's own FindAllObjectsOf, which walks
            // several controllers.
            List<CivilWarController> civilWarList = BaseControl.FindAllObjectsOf<CivilWarController>();
            foreach (CivilWarController currentCivilWar in civilWarList) {
                if (currentCivilWar.EventStarted && !currentCivilWar.ShopClosed) {
                    activeCivilWarList.Add(currentCivilWar);
                }
            }

            return activeCivilWarList;
        }

        public CivilWarController GetCivilWarById(string id) {
            return BaseControl.FindObj<CivilWarController>(id);
        }

        /// <summary>
        /// This records the latest loot for later use. mLastBpInstanceId changes only when the
        /// instance's type tag is exactly "Blueprint"; otherwise it keeps its earlier value.
        /// </summary>
        private void SetLoot(string lastBattleId, string item, int blueprintNumber, string instanceId) {
            mLastBattleId = lastBattleId;
            mBlueprintItem = item;
            mBlueprintNumber = blueprintNumber;
            string instanceTags = Context.Root.GetValueOrElse("/instances.base." + instanceId + ".type.tag", string.Empty);
            if (instanceTags == "Blueprint") {
                mLastBpInstanceId = instanceId;
            }
        }

        private void ClearLoot() {
            mLastBattleId = string.Empty;
            mBlueprintItem = string.Empty;
            // -1 marks "no blueprint count", while the string fields go back to empty.
            mBlueprintNumber = -1;
            mLastBpInstanceId = string.Empty;
        }

        /// <summary>
        /// The loot is recorded first. The battle toast is then found from the current toast by its
        /// "BattleToast" tag and type, rather than through CurrentBattleToast.
        /// </summary>
        private void ResponseOnBattleLootGained(string battleId, string item, int number, string instanceId) {
            SetLoot(battleId, item, number, instanceId);
            ToastDialog toastDialog = UIManager.Inst.CurrentToast;
            BattleResultToast battleResultToast = null;

            if (toastDialog != null && toastDialog.DialogTag == "BattleToast" && toastDialog is BattleResultToast)
                battleResultToast = toastDialog as BattleResultToast;

            // The controller is resolved now, so any queued AddLoot call carries this controller
            // instead of looking it up again later.
            BlueprintController controller = BaseControl.FindObj<BlueprintController>(instanceId);

            // Play toast sound if not in combat view.
            if(battleResultToast == null && CurrentViewType != ViewType.Combat) {
                // The loot sound plays only when no battle toast is showing and the view is not
                // combat.
                AudioEngine.Inst.Play(AudioEngine.Inst.GetSoundFromBankName("uinotifyloot"));
            }          

            // Notification Dispatch
            Context context = Context.Root.Get("/objects." + item);
            // The item's tag decides the notification. MysteryBox and Consumable each get one, and
            // any other tag gets no notification, though the reward is still routed to the toast.
            string tag = context.GetValueOrElse("tag", string.Empty);

            if (tag == "MysteryBox") {
                MysteryBoxController mbController = BaseControl.FindObj<MysteryBoxController>(instanceId);
                // Clicking this notification calls OnOpenLootStrongbox with the bound instanceId.
                // The notification is also handed to the box controller when that controller is
                // found.
                HUDNotificationItem notificaton = NotificationManager.AddNotification("Loot", "loot", Context.Root.Process("[/s.loot_box_acquired]"), context.Process("[name]"),
                    true, false, true, false, Time.time, "Base,Planet,Sector", 20, Call.Make(this.OnOpenLootStrongbox, instanceId),
                    "GameAssets/UI/Prefabs/Shared/Notifications/LootItemNotification.prefab", "/objects." + item, string.Empty, true);

                if(mbController != null)
                    mbController.SetNotification(notificaton);
            } else if (tag == "Consumable") {
                CraftingDialog.OPEN_TO_TAB tab = CraftingDialog.OPEN_TO_TAB.INVENTORY;
                ConsumableController consumableController = BaseControl.FindObj<ConsumableController>(instanceId);
                // Materials open the crafting dialog on the materials tab; every other consumable
                // opens the inventory tab.
                if (consumableController != null && consumableController.IsMaterial) {
                    tab = CraftingDialog.OPEN_TO_TAB.MATERIALS;
                }
                NotificationManager.AddNotification("Loot", "loot", Context.Root.Process("[/s.loot_acquired]"), context.Process("[name]"),true, true, true, false,
                    Time.time, "Base,Planet,Sector", 20, Call.Make(GameEventManager.Inst.SpawnCraftingDialog, tab, string.Empty),
                    "GameAssets/UI/Prefabs/Shared/Notifications/LootItemNotification.prefab", "/objects." + item, string.Empty, true);
            }
            // The reward goes onto the toast now if it matches this battle, and is queued as
            // AddLoot otherwise.
            if ( battleResultToast != null && battleResultToast.BattleId == battleId ) {
                battleResultToast.AddBlueprintReward(item, number, controller);
            } else {
                if (!mPendingBattleResultCalls.ContainsKey(battleId)) {
                    mPendingBattleResultCalls[battleId] = new List<Call<BattleResultToast>>();
                }
                mPendingBattleResultCalls[battleId].Add(Call<BattleResultToast>.Make(AddLoot, item, number, controller));
            }
        }

        /// <summary>
        /// The box is looked up again at click time. If it no longer exists, the click does
        /// nothing.
        /// </summary>
        private void OnOpenLootStrongbox(string instanceId) {
            MysteryBoxController controller = BaseControl.FindObj<MysteryBoxController>(instanceId);
            if (controller != null) {
                GameEventManager.Inst.SpawnMysteryUnboxingPopup(controller, "notification");
            }
        }

        private void AddLoot(BattleResultToast battleResultToast, string item, int number, BlueprintController controller) {
            battleResultToast.AddBlueprintReward(item, number, controller);
        }

        // MISSION ITEMS...

        private void ResponseOnMissionLootGained(string battleId, string item, int number) {
            // Mission loot follows the same routing as battle loot, but plays no sound and raises
            // no notification.
            ToastDialog toastDialog = UIManager.Inst.CurrentToast;
            BattleResultToast battleResultToast = null;

            if(toastDialog != null && toastDialog.DialogTag == "BattleToast" && toastDialog is BattleResultToast)
                battleResultToast = toastDialog as BattleResultToast;

            if (battleResultToast != null && battleResultToast.BattleId == battleId) {
                AddMissionLoot(battleResultToast, item, number);
            } else {
                if (!mPendingBattleResultCalls.ContainsKey(battleId)) {
                    mPendingBattleResultCalls[battleId] = new List<Call<BattleResultToast>>();
                }
                mPendingBattleResultCalls[battleId].Add(Call<BattleResultToast>.Make(AddMissionLoot, item, number));
            }
        }

        private void AddMissionLoot(BattleResultToast battleResultToast, string item, int number) {
            // The reward appears only when missionItems.<item> exists and has both a non-empty
            // icon and a non-empty name. An item with an icon but an empty name adds nothing, and
            // no error is logged.
            string contextPath = "missionItems." + item;
            Context context = Context.Root.Exists(contextPath) as Context;
            string icon;
            string name;

            if (context != null && context.TryGetValue("icon", out icon) && !string.IsNullOrEmpty(icon) 
                && context.TryGetValue("name", out name) && !string.IsNullOrEmpty(name))
                battleResultToast.AddGenericReward("+", number, name, icon, string.Empty, string.Empty);
        }

        #endregion

        /// <summary>
        /// Only the calls queued for this toast's battle are replayed.
        /// </summary>
        public void ProcessPendingBattleResultCalls(BattleResultToast battleResultToast) { 
            if (mPendingBattleResultCalls.ContainsKey(battleResultToast.BattleId)) {
                List<Call<BattleResultToast>> calls = mPendingBattleResultCalls[battleResultToast.BattleId];
                // The dictionary is replaced before replaying. Queued calls for every other battle
                // id are dropped, and anything queued during replay lands in the new dictionary.
                mPendingBattleResultCalls = new Dictionary<string, List<Call<BattleResultToast>>>();

                // The calls run in reverse order. Queued A, B, C are processed as C, B, A.
                for (int i = calls.Count - 1; i >= 0; i--) {
                    Call<BattleResultToast> call = calls[i];
                    call.Process(battleResultToast);
                }
            } else {
                // Even with nothing queued for this battle, the queue for all other battles is
                // cleared.
                mPendingBattleResultCalls = new Dictionary<string, List<Call<BattleResultToast>>>();
            }
        }

        private void OnTooltipLoaded(GameObject obj)
        {
            // The tooltip controller is cached from the loaded prefab for later use.
            mTooltip = obj.GetComponent<TooltipUIController>();
        }

        private void OnChatDialogLoaded(GameObject obj) {
            // The chat UI is initialised with the base comms before any buffered commands are
            // dispatched to it.
            mChatUI = obj.GetComponent<ChatUIController>();
            mChatUI.Init(mBaseComms);

            if (mPendingChatCommands != null) {
                // The buffer is detached and the field nulled before dispatching. The count is
                // read once, so the loop walks only the commands that were buffered at that
                // moment.
                List<string> pendCmds = mPendingChatCommands;
                mPendingChatCommands = null;
                int count = pendCmds.Count;
                for (int ii = 0; ii < count; ++ii)
                    mChatUI.DispatchChat(pendCmds[ii]);
            }
        }

        /// <summary>
        /// When no tag is given, the module's ActivityType chooses the cancel path.
        /// </summary>
        public void OnCancelProcess(ModuleController moduleController, string tag = null) {
            if (string.IsNullOrEmpty(tag)) {
                tag = moduleController.ActivityType;
            }
            switch (tag) {
                case InventoryUtility.PROCESS_RESEARCH: {
                    string type;
                    // Research asks for confirmation only when "researching.type" is present.
                    // Without it, this case does nothing.
                    if (moduleController.CurrentContext.TryGetValue("researching.type", out type)) {
                        GameEventManager.Inst.AddProcessCancelDialog(GlobalConsts.DIALOG_RESEARCH_CANCEL, Call<GameObject>.Make(this.OnCancelConfirmation, moduleController), moduleController, "objects." + type);
                    }
                }
                break;
                case InventoryUtility.PROCESS_BUILD: {
                   GameEventManager.Inst.AddProcessCancelDialog(GlobalConsts.DIALOG_PROCESSMODULE_CANCEL, Call<GameObject>.Make(this.OnCancelConfirmation, moduleController), moduleController, moduleController.FullContextStr);
                }
                break;
                case InventoryUtility.PROCESS_CONSHIP: {
                    // Conship and concomp cancel straight away through BaseComms, with no
                    // confirmation dialog.
                    BaseComms.CancelRequest(moduleController.Id);
                }
                break;
                case InventoryUtility.PROCESS_UPGRADE: {
                    GameEventManager.Inst.AddProcessCancelDialog(GlobalConsts.DIALOG_PROCESSMODULE_CANCEL, Call<GameObject>.Make(this.OnCancelConfirmation, moduleController), moduleController, moduleController.FullContextStr);
                }
                break;
                case InventoryUtility.PROCESS_CONCOMP: {
                    BaseComms.CancelRequest(moduleController.Id);
                }
                break;
                case InventoryUtility.PROCESS_REPAIR_FLEET: {
                    // Fleet repair is cancelled directly as a process, also without confirmation.
                    BaseComms.CancelProcess(moduleController.Id ,InventoryUtility.PROCESS_REPAIR_FLEET);
                }
                break;
                case InventoryUtility.PROCESS_CRAFT: {
                    GameEventManager.Inst.AddProcessCancelDialog(GlobalConsts.DIALOG_PROCESSMODULE_CANCEL, Call<GameObject>.Make(this.OnCancelConfirmation, moduleController), moduleController, moduleController.FullContextStr);
                }
                break;
                default: {
                    // The log shows ActivityType, which can differ from the tag actually switched
                    // on when a tag was passed in.
                    log.Error("Error: BaseView.OnCancel - " + moduleController.ActivityType + " is not handled");
                }
                break;
            }
        }

        private void OnEventShopClosed(TimedEncounter controller, bool playSound) {
        }

        /// <summary>
        /// Only DestroyCargoEventController events are handled. The sound plays when playSound is
        /// set and the tutorial is inactive, using the context's eventStartSound or "uieventstart"
        /// if absent.
        /// </summary>
        private void OnEventStarted(TimedEncounter controller, bool playSound) {
            if (controller is DestroyCargoEventController) {
                if (playSound && mTutorialState == RootView.TutorialStateType.Inactive) {
                    string soundEvent = controller.CurrentContext.GetValueOrElse("soundThemeData.eventStartSound", "uieventstart");
                    AudioEngine.Inst.Play(AudioEngine.Inst.GetSoundFromBankName(soundEvent));
                }

                var baseController = controller as DestroyCargoEventController;
                // GameEventManager is told about the start even when the sound is skipped.
                GameEventManager.Inst.OnGameEventStarted(baseController);
            }
        }

        private void OnEventCompleted(TimedEncounter controller, bool playSound) {
            if (controller is DestroyCargoEventController) {
                if (playSound && mTutorialState == RootView.TutorialStateType.Inactive) {
                    // The end sound follows the same rule as the start sound, with "uieventend" as
                    // the default. No manager call is made on completion.
                    string soundEvent = controller.CurrentContext.GetValueOrElse("soundThemeData.eventEndSound", "uieventend");
                    AudioEngine.Inst.Play(AudioEngine.Inst.GetSoundFromBankName(soundEvent));
                }
            }
        }

        private void OnClaim(TimedEncounter controller) {
            if (controller is DestroyCargoEventController) {
                // Claiming plays the reward sound whenever the controller is a
                // DestroyCargoEventController, regardless of tutorial state.
                AudioEngine.Inst.Play(AudioEngine.Inst.GetSoundFromBankName("uieventclaimreward"));
            }
        }

        // Direct call from sector or base comms to have the What's New queued up
        public void LoadNUXLandingDialog() {
            // The landing dialog is queued on the primary dialog layer with an empty load
            // callback.
            UIManager.Inst.QueueDialog("NUXLanding", "UIAssets/Prefabs/NUX/SupportDialogs/LandingPage.prefab",
                                                        Call<GameObject>.Make((GameObject go) => {
                                                        }), LAYER_PRIMARY_DIALOGS, 2);
        }

        public float TimeFleetDepleted {
            get {
                return mTimeFleetDepleted;
            }
            set {
                mTimeFleetDepleted = value;
            }
        }

        /// <summary>
        /// The objects of type T held by every live controller: the base, the alliance, the
        /// friends list, the battle, the current view's controller and each open map.
        /// </summary>
        public IEnumerable<T> FindAllObjectsOf<T>() where T : class {
            // Candidates are the fixed controllers plus the controller of every meta connection.
            // The method is a lazy iterator, so this list is built only when enumeration starts.
            List<GameController> controllers = new List<GameController> {
                mBaseController, mAllianceController, mSocialFriends, mPrivateMessaging, mCombatController, CurrentController
            };
            foreach (MetaConnectionInfo info in mMetaConnections.Values) {
                controllers.Add(info.Controller);
            }
            HashSet<GameController> visited = new HashSet<GameController>();
            foreach (GameController controller in controllers) {
                // Null and disposed controllers are skipped. The visited set stops a controller
                // listed twice, such as CurrentController matching another entry, from yielding
                // its objects twice.
                if (controller == null || controller.IsDisposed || !visited.Add(controller)) {
                    continue;
                }
                foreach (T obj in controller.FindAllObjectsOf<T>()) {
                    yield return obj;
                }
            }
        }

        /// <summary>
        /// Enumerates the stats with the given name on every object in the entire context tree.
        /// Useful in debugging to see what sources are contributing to the stat in question.
        /// </summary>
        public IEnumerable<string> GetStats(string statName) {
            // The seven controller types are scanned in a fixed order. Each match yields the
            // object's context path plus the stat name; for a stat "x" on an object at path P, the
            // result is "P.x".
            foreach (var obj in this.FindAllObjectsOf<StationController>()) {
                if (obj.CurrentContext.ContainsKey(statName))
                    yield return obj.FullContextStr + '.' + statName;
            }
            foreach (var obj in this.FindAllObjectsOf<ModuleController>()) {
                if (obj.CurrentContext.ContainsKey(statName))
                    yield return obj.FullContextStr + '.' + statName;
            }
            foreach (var obj in this.FindAllObjectsOf<BlueprintController>()) {
                if (obj.CurrentContext.ContainsKey(statName))
                    yield return obj.FullContextStr + '.' + statName;
            }
            foreach (var obj in this.FindAllObjectsOf<ConsumableController>()) {
                if (obj.CurrentContext.ContainsKey(statName))
                    yield return obj.FullContextStr + '.' + statName;
            }
            foreach (var obj in this.FindAllObjectsOf<TimedEncounter>()) {
                if (obj.CurrentContext.ContainsKey(statName))
                    yield return obj.FullContextStr + '.' + statName;
            }
            foreach (var obj in this.FindAllObjectsOf<MysteryBoxController>()) {
                if (obj.CurrentContext.ContainsKey(statName))
                    yield return obj.FullContextStr + '.' + statName;
            }
            foreach (var obj in this.FindAllObjectsOf<AttackController>()) {
                if (obj.CurrentContext.ContainsKey(statName))
                    yield return obj.FullContextStr + '.' + statName;
            }
        }

        /// <summary>
        /// Determines if the given feature is enabled in this game session.
        /// </summary>
        /// <param name="featureName">Name under which the feature is registered.</param>
        /// <returns>True if the feature is enabled.</returns>
        public bool IsFeatureEnabled(string featureName) {
            // Without a feature set, every feature reads as disabled.
            var features = GameFeatures;
            if (features == null)
                return false;
            return features.IsEnabled(featureName);
        }

        /// <summary>
        /// Determines the version of the given feature, regardless of whether or not
        /// it is enabled in the current game session.
        /// </summary>
        /// <param name="featureName">Name under which the feature is registered.</param>
        /// <returns>The feature version, or 0.</returns>
        public int GetFeatureVersion(string featureName) {
            // Without a feature set, every version reads as 0.
            var features = GameFeatures;
            if (features == null)
                return 0;
            return features.GetVersion(featureName);
        }

        /// <summary>
        /// Locate an instanced fleet that was generated from the Peak activity
        /// </summary>
        public void LocatePeakFleet(string peakLookupStr) {
            // The lookup string resolves to a fleet template id, which is then looked up under
            // "objects".
            string fleetObjId = PeakPlayController.PeakPlayActivityController.GetFleetTemplateFromTargetLookup(peakLookupStr);

            Context objectsContext = Context.Root.Get("objects");
            Context fleetContext = objectsContext.Exists(fleetObjId) as Context;

            int rank;
            // Both bookmarking and locating happen only when the fleet context exists and has a
            // rank. Otherwise the call does nothing.
            if(fleetContext != null && fleetContext.TryGetValue("rank", out rank)) {
                BookmarkTagController.SetAsTarget(fleetObjId, global::Game.Utils.GameContextUtils.IsSectorFleet(fleetObjId, rank));
                LocateMissionFleet(rank, fleetObjId, peakLookupStr);
            }
        }
    }
}
