/*
 * Handles RootView's replies from the server and the callbacks from base controllers. It tracks
 * tutorial state, reacts to base-combat and other base events keyed by tokens[2], and routes
 * meta-map messages keyed by tokens[0]. Meta messages the class does not consume go on to the
 * map's connection controller and then to the current view. Warp-gate discovery depends on call
 * order: "g" messages on the home sector fill mAllowedWarpLocations, the home sector's "eof" opens
 * one fleet connection per gate, and each connection's "pli" reply closes its handle and adds
 * planet ids. Initial base loading sets up the HUD once, and OnViewLoaded finishes each view
 * switch.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using Lib.Core;
using Lib.Core.Utils;
using Lib.Core.Process;
using Lib.Core.Data;
using Lib.Engine;
using Lib.Engine.Audio;
using Lib.Engine.GameData;
using Lib.Engine.UIManagement;
using Lib.Engine.Comms;
using Lib.Engine.ClientSettings;
using Game;
using Game.Comms;
using Game.Comms.Framework;
using Game.Controllers;
using Game.Controllers.Base;
using Game.Controllers.Managers;
using Game.UIControllers;
using Game.UIControllers.PersistentBaseHUD;
using Game.Leaderboard;
using Game.Params.UI;
using Game.Workers.ViewSwitch;
using Game.Workers.ViewSwitch.Meta;

namespace Game.Entity {
    public partial class RootView : Singleton<RootView> {
        /// <summary>
        /// Expects tokens[1] to be "1" or not; tokens[2] is optional, and without it the checkpoint
        /// flag copies the tutorial flag. For example, ["x","1"] gives true/true, while
        /// ["x","1","0"] gives true/false.
        /// </summary>
        private void ResponseOnIsTutorial(string[] tokens) {
            bool isTutorial = tokens[1] == "1";
            bool isAtInitialCheckpoint = tokens.Length >= 3 ? tokens[2] == "1" : isTutorial;

            log.Info("ResponseOnIsTutorial. isTutorial: ", isTutorial, ", isAtInitialCheckpoint: ", isAtInitialCheckpoint);

            if (isTutorial) {
                // This flag is only ever set here, never cleared, so it stays true for the rest of
                // the session once any tutorial response arrives.
                mWasTutorialSession = true;
            }

            // Both branches compare against the previous state, because mTutorialState is only
            // reassigned below. The first branch covers Active to not-tutorial. The second covers
            // the first response of the session, whichever value it carries. Inactive to Inactive
            // and Active to Active fall through both.
            if (!isTutorial && mTutorialState == TutorialStateType.Active) {
                // Just ended the tutorial
                AvatarLoader.Inst.ForceUploadUserAvatar();
            }
            else if (mTutorialState == TutorialStateType.Undefined) {
                log.Info("Check for tutorial. state: ", isTutorial);
                Game.Inst.GetBaseOnGameReady();
            }

            // Assigned after the transition checks on purpose; moving it above them would make the
            // ended-tutorial and first-response branches unreachable.
            mTutorialState = isTutorial? TutorialStateType.Active : TutorialStateType.Inactive;

            // Stored as the enum name, e.g. "Active" or "Inactive", for UI text lookups through
            // the root context.
            Context.Root[CONTEXT_TUTORIAL_STATE] = mTutorialState.ToString();

            // The maintenance announcement is only pushed outside the tutorial and only while the
            // announcer object is still alive.
            if (!isTutorial && Disposable.IsAlive(BaseControl.MaintenanceAnnouncer)) {
                Singleton<GameEventManager>.Inst.OnMaintenanceAnnoucementChanged(BaseControl.MaintenanceAnnouncer);
            }
        }

        /// <summary>
        /// Nothing happens without a current view. The map id must be at least LAYER_HUD and pass
        /// IsValidMetaMapId; otherwise the player gets a single-button failure popup and no
        /// navigation takes place.
        /// </summary>
        public void ResponseOnBaseLocationRequested(int mapId, float x, float y) {
            if(CurrentView == null) return;

            if(mapId < LAYER_HUD || !IsValidMetaMapId(mapId)) {
                GenericPopupDialogController.ButtonSetup[] buttons = new GenericPopupDialogController.ButtonSetup[] {
                    new GenericPopupDialogController.ButtonSetup() { buttonType = GenericPopupDialogController.ButtonType.GenBlue, id = "ok", label = "[/s.ok:U]" }
                };
                Singleton<GameEventManager>.Inst.AddPopupDialog("LOCATE_FAILED", "[/s.relocation_fail_title]", "[/s.relocation_cant_reach_location]", buttons, Call<GameObject>.Make(OnCloseLocateFailed), true, false, "UIAssets/Prefabs/UI/Popups/GenericPopupDialog.prefab", LAYER_WARNING_DIALOGS);
                return;
            }

            // The settings dialog is closed before navigating, and the coordinates are passed as
            // map coordinates (posInUserCoords false).
            Singleton<UIManager>.Inst.CloseDialogWithTag("PlayerSettings");
            NavigateToMetaViewCoords(mapId, new Vector2(x, y), false);
        }

        /// <summary>
        /// If the same meta map is already shown, the camera is lerped there with 0.25f and no view
        /// request is made. Otherwise a new meta view is requested, and a FindTargetPositionWorker
        /// carries the position and conversion flag so it can apply them after load. User-to-map
        /// conversion happens here only on the same-map path.
        /// </summary>
        public void NavigateToMetaViewCoords(int mapId, Vector2 pos, bool posInUserCoords) {
            if(mCurrentView is MetaView) {
                MetaView metaView = (MetaView) mCurrentView;
                if(metaView.MapId == mapId) {
                    if(posInUserCoords) {
                        pos = metaView.FromUserCoords(pos);
                    }
                    metaView.ScrollCamera.LerpTo(pos, 0.25f);
                } else {
                    RequestMetaView(mapId, new FindTargetPositionWorker(pos, posInUserCoords));
                }
            } else {
                RequestMetaView(mapId, new FindTargetPositionWorker(pos, posInUserCoords));
            }
        }

        /// <summary>
        /// Close callback for the locate-failed popup; the popup is purely informational, so there
        /// is nothing to do.
        /// </summary>
        private void OnCloseLocateFailed(GameObject obj) {
        }

        /// <summary>
        /// Shown when the player is looking at their own base while it is attacked. The only button
        /// is also the back-button default, so dismissing with back still joins. battleId travels
        /// to OnBaseUnderAttackConfirm through the callback.
        /// </summary>
        private void LoadBaseUnderAttackForcedDialog(string battleId = null) {

            GenericPopupDialogController.ButtonSetup[] buttons = new[] {
                new GenericPopupDialogController.ButtonSetup { buttonType = GenericPopupDialogController.ButtonType.GenBlue, id = "ok", label = "[/s.dialog_fleetbattle_join]", isBackButtonDefault = true }
            };

            // Any open BASE_DAMAGED popup is closed first so the two base-state popups do not
            // stack.
            UIManager.Inst.CloseDialogWithTag(GameEventManager.Inst.GetGenericPopupTag("BASE_DAMAGED"));

            log.Info("BASECOMBAT: Adding Popup");
            GameEventManager.Inst.AddPopupDialog("BASE_ATTACK", "[/s.dialog_atkv_title]", "[/s.base_under_attack]", buttons, Call<GameObject>.Make(OnBaseUnderAttackConfirm, battleId), true, false, "UIAssets/Prefabs/UI/Popups/GenericPopupDialog.prefab", LAYER_WARNING_DIALOGS);
            log.Info("BASECOMBAT: Playing Sound");
            AudioEngine.Inst.Play(AudioEngine.Inst.GetSoundFromBankName("uibattlewarning", null));
        }

        /// <summary>
        /// tokens[2] carries the event code, and tokens[1], tokens[3] and later carry its payload.
        /// "s", battle-ended and both recycle cases yield false. The default case returns whatever
        /// the coin-transaction handler returns, and every other case returns true.
        /// </summary>
        public bool ResponseOnEvent(string[] tokens) {
            switch(tokens[2]) {
                case "s":
                {
                    if(OnStoreReady != null) {
                        OnStoreReady();
                    }
                    return false;
                }

                case "c":
                {
                    log.Info("BASECOMBAT: Battle Started");

                    // Set before raising OnCommenceBaseCombat so subscribers, and a HUD loaded
                    // later, see the base as in combat.
                    BaseInCombat = true;
                    if(OnCommenceBaseCombat != null) {
                        OnCommenceBaseCombat();
                    }

                    log.Info("BASECOMBAT: mRequestedViewType:", mRequestedViewType);

                        // if player is currently viewing this particular base or is in the process of loading it, transition to 'combat' mode
                    if (mRequestedViewType == ViewType.Base || mRequestedViewType == ViewType.BaseCombat) {
                        log.Info("BASECOMBAT: mBaseController == null:", mBaseController == null);

                        // The view is locked while the combat view loads; OnViewLoaded unlocks it.
                        Singleton<UIManager>.Inst.LockView();

                        // tokens[3] is the battle id, and the combat view is opened at the
                        // player's home coordinates.
                        RequestCombatView(tokens[3], HomeClientCoords, false, true, true, true);

                    }

                    else if (mRequestedViewType == ViewType.Undefined) {
                        // No view request is pending, so the reaction depends on what is on
                        // screen. The base view and the combat tutorial view get the forced
                        // dialog; every other view gets a notification.
                        log.Info("BASECOMBAT: mCurrentViewType:", mCurrentViewType);
                        if(mCurrentViewType == ViewType.Base || mCurrentView is CombatTutorialView) { // if currently viewing this player's base, transition to 'combat' interrupt dialog
                            LoadBaseUnderAttackForcedDialog(tokens[3]);
                        } else {
                            // notification of attack on player
                            GameEventManager.Inst.CreateBaseBattleNotification(Call.Make(OnBaseCombatAlertClick, tokens[3]));
                            // Planet and sector views also get a two-button join/dismiss popup on
                            // top of the notification; other views only get the notification.
                            if (mCurrentViewType == ViewType.Planet || mCurrentViewType == ViewType.Sector) {
                                GenericPopupDialogController.ButtonSetup[] buttons = new[] {
                                    new GenericPopupDialogController.ButtonSetup { buttonType = GenericPopupDialogController.ButtonType.GenBlue, id = "ok", label = "[/s.dialog_fleetbattle_join]" },
                                    new GenericPopupDialogController.ButtonSetup { buttonType = GenericPopupDialogController.ButtonType.GenBlue, id = "cancel", label = "[/s.dismiss]" }
                                };

                                UIManager.Inst.CloseDialogWithTag(GameEventManager.Inst.GetGenericPopupTag("BASE_DAMAGED"));

                                log.Info("BASECOMBAT: Adding Popup");
                                GameEventManager.Inst.AddPopupDialog("BASE_ATTACK", "[/s.dialog_atkv_title]", "[/s.base_under_attack]", buttons, Call<GameObject>.Make(OnBaseUnderAttackConfirm, tokens[3]), true, false, "UIAssets/Prefabs/UI/Popups/GenericPopupDialog.prefab", LAYER_WARNING_DIALOGS);
                                log.Info("BASECOMBAT: Playing Sound");
                                AudioEngine.Inst.Play(AudioEngine.Inst.GetSoundFromBankName("uibattlewarning", null));
                            }
                        }

                        // Peace audio is switched off only in this no-pending-request branch, not
                        // when a combat view is being requested.
                        AudioStateMixer.Inst.OnPeaceStateChanged(false);
                    }

                    log.Info("BASECOMBAT: Event Processed");
                    return true;
                }

                case EVENT_BATTLEENDED:
                {
                    // Undoes the "c" case: the flag is cleared, listeners are told, the
                    // notification and BASE_ATTACK popup are closed, recent attackers are
                    // refetched, and peace audio is restored.
                    BaseInCombat = false;
                    if(OnEndBaseCombat != null) {
                        OnEndBaseCombat();
                    }
                                       
                    GameEventManager.Inst.CloseBaseBattleNotification();

                    BaseComms.RequestRecentAttackers();

                    //Close the fleet battle under attack dialog
                    UIManager.Inst.CloseDialogWithTag(GameEventManager.Inst.GetGenericPopupTag("BASE_ATTACK"));
                    AudioStateMixer.Inst.OnPeaceStateChanged(true);

                    return false;
                }

                case "v":
                {
                    // The base view is applied only if one of these views was requested, using the
                    // init params and workers stored when the request was made.
                    if(mRequestedViewType == ViewType.Base || mRequestedViewType == ViewType.BaseCombat || mRequestedViewType == ViewType.CombatReplay) {
                        log.Info("Response from server. Switching to Base View");
                        SetCurrentView(ViewType.Base, mPendingBaseInitParams, mPendingBaseViewWorkers);
                    }
                    return true;
                }

                case EVENT_RELOADBASE: {
                    // The event code itself is passed as the reload reason.
                    Game.Inst.ReloadGame(EVENT_RELOADBASE);
                    return true;
                }

                case "l":
                {
                    // tokens[1] is read as the map id of the planet to show; int.Parse throws if
                    // it is not numeric.
                    if(mCurrentViewType == ViewType.Base) {
                        // determine which planet the player bombed and then direct them to its planet view
                        RequestMetaView(int.Parse(tokens[1]));
                    }
                    return true;
                }

                // Both codes share the same handler and spawn the repair dialog for tokens[1].
                case EVENT_REPAIRALLSTORECANCEL:
                case EVENT_REPAIRALLSTORE: {
                    SpawnBaseRepairDialog(tokens[1]);

                    return true;
                }

                case EVENT_REPAIRALLSTOREPURCHASED:
                {
                    OnRepairBaseStarted();

                    return true;
                }

                case EVENT_SHOW_CANCEL_SHIP_DIALOG:
                {
                    // The ship-cancel dialog always targets the main ShipFactory, while the module
                    // case below looks the object up by tokens[1]. In both cases `as` yields null
                    // for anything that is not a ModuleController.
                    ModuleController mod = BaseControl.GetMainBaseObject("ShipFactory") as ModuleController;
                    Singleton<GameEventManager>.Inst.AddProcessCancelDialog("/dialog.messagebox.sship", Call<GameObject>.Make(OnCancelConfirmation, mod), mod, "/instances.base." + tokens[1]);
                    return true;
                }

                case EVENT_SHOW_CANCEL_MODULE_COMPONENT_DIALOG:
                {
                    ModuleController mod = BaseControl.FindObj(tokens[1]) as ModuleController;
                    Singleton<GameEventManager>.Inst.AddProcessCancelDialog("/dialog.messagebox.smod", Call<GameObject>.Make(OnCancelConfirmation, mod), mod, "/instances.base." + tokens[1]);
                    return true;
                }

                case EVENT_BATTLELOG:
                {
                    // This local `log` hides the logger field inside this block. Every token from
                    // index 5 on is re-joined with commas, so a 9-token message rebuilds
                    // tokens[5..8] into one string. tokens[3] must parse as an int.
                    string log = string.Join(",", tokens, 5, tokens.Length-5);

                    LoadBattleLog(log, string.Empty, int.Parse(tokens[3]));
                    return true;
                }

                case EVENT_MODULE_RECYCLE_DATA:
                {
                    // Uses break rather than return, so execution reaches the final return false.
                    if(CurrentView is BaseView) {
                        (CurrentView as BaseView).SpawnModuleRecycleDialog(tokens[1]);
                    }
                    break;
                }

                case EVENT_SHIP_RECYCLE_DATA:
                {
                    // Scrap costs and the confirmation are only shown from base or meta views;
                    // other views drop the event.
                    if(CurrentView is BaseView || CurrentView is MetaView) {
                        BaseControl.TriggerScrapCostsEvent(tokens[1]);
                        Singleton<GameEventManager>.Inst.SpawnScrapShipConfirmation(tokens[1]);
                    }
                    break;
                }

                case EVENT_ACTION_DENIED:
                {
                    // The design id is optional and stays empty when the message has four or fewer
                    // tokens.
                    string prodDesignId = string.Empty;
                    if(tokens.Length > 4) {
                        prodDesignId = tokens[4];
                    }

                    // "nes" denials are silently consumed when the client setting is off; the
                    // setting defaults to enabled.
                    if (tokens[3] == "nes") {
                        bool enable = true;
                        enable = Singleton<ClientSettingsManager>.Inst.GetSettingOrElse(CLIENT_BANK_ALL_CAP_WARNING_ENABLE, enable);
                        if (enable == false) {
                            return true;
                        }
                    }

                    // Any code containing "stk" counts as a stacking denial. The raw tokens are
                    // first dispatched to object tokens[1], then the stacking handler runs.
                    if(tokens[3].Contains("stk")) {
                        BaseControl.FindObj(tokens[1]).Dispatch(tokens);
                        HandleStackingDeniedEvent(tokens[3], tokens[1], prodDesignId);
                    } else if (tokens[3] == "rshipb") {
                        ModuleController mod = BaseControl.GetMainBaseObject("ShipFactory") as ModuleController;
                        if (mod != null) {
                            BaseComms.AccelProcess(mod.Id, "conship");
                        } else {
                            HandleActionDeniedEvent(tokens[3], tokens[1], prodDesignId);
                        }
                    } else {
                        HandleActionDeniedEvent(tokens[3], tokens[1], prodDesignId);
                    }
                    return true;
                }

                case EVENT_MISSION_STORAGE_FULL:
                {
                    Singleton<GameEventManager>.Inst.SpawnMissionsResourceFullConfirmationDialog(tokens[3]);
                    return true;
                }

                case EVENT_DISPLAY_GENERIC_SPLASH:
                {
                    // tokens[3] is an instance key resolved under "objects.", and tokens[4] is an
                    // int passed through to the splash. The splash is skipped when no context
                    // exists at that path.
                    string instKeyInBase = tokens[3];
                    int intData = int.Parse(tokens[4]);
                    string path = "objects." + instKeyInBase;
                    Context itemContext = Context.Root.Exists(path) as Context;
                    if(itemContext != null) {
                        Singleton<GameEventManager>.Inst.DisplayGenericItemSplash(itemContext, path, intData);
                    }

                    return true;
                }

                case EVENT_VALIDATE_NAME: {
                    // tokens[3] is the name and tokens[4] == "1" marks it valid; nothing is raised
                    // if no listener is attached.
                    if (OnNameValidate != null) { OnNameValidate(tokens[3], tokens[4] == "1"); }
                    return true;
                }

                default:
                    // Any code not listed above is offered to the coin-transaction handler, and
                    // its result is returned.
                    return Singleton<GameEventManager>.Inst.ResponseOnCoinTransactionEvent(tokens);
            }

            return false;
        }

        /// <summary>
        /// Nothing is shown unless the invite context carries a source name. The notification is
        /// limited to "Base,Planet,Sector" views, and clicking it opens the alliance invites page.
        /// </summary>
        private void OnNewAllianceInvite(BaseAllianceInviteController invite) {
            string sourceName;
            if(invite.CurrentContext.TryGetValue(BaseAllianceInviteController.CONTEXT_SOURCE_NAME, out sourceName)) {
                mHUDNotificationManager.AddNotification(BaseAllianceInviteController.POPUP_ID, BaseAllianceInviteController.POPUP_ALIAS, invite.CurrentContext.Process("[/s.notification_alliance_AllianceInvite_upper]"), StringUtil.FormatPlayerName(sourceName, string.Empty), true, false, true, true, Time.time, string.Join(",", new[] {ViewType.Base.ToString(), ViewType.Planet.ToString(), ViewType.Sector.ToString()}), 3, Call.Make<string>(Singleton<GameEventManager>.Inst.OnAllianceNotificationClick, GameEventManager.ALLIANCE_NOTIFICATION_PAGE_INVITES));
            }
        }

        /// <summary>
        /// Codes handled here still fall through to the connection controller and current view,
        /// except "lbrd", which returns straight after the leaderboard manager.
        /// </summary>
        public void DispatchMeta(string[] tokens, int mapId) {
            switch(tokens[0]) {
                case "pli": {
                    ResponseOnPlanetInfo(tokens, mapId);
                } break;

                case "g": {
                    ResponseOnWarpGate(tokens[4], mapId);
                } break;

                case "eof": {
                    ResponseOnMetaEOF(mapId);
                } break;

                case "ea":
                case "ee": {
                    ResponseOnMetaEscort(tokens);
                } break;

                case "dc": {
                    ResponseOnForcedDisconnect(mapId);
                } break;

                case "lbrd": {
                    LeaderboardRequestManager.Inst.ResponseOnLeaderboardData(tokens, mapId);
                    return;
                }

                case "ftf": {
                    FocusOnFoundFleet(tokens);
                } break;
            }

            // A true result from the map's connection controller stops the message; otherwise the
            // current view also gets it.
            if(mMetaConnections.ContainsKey(mapId)) {
                if(mMetaConnections[mapId].Controller.DispatchMeta(tokens, mapId)) {
                    return;
                }
            }

            if(mCurrentView != null) {
                mCurrentView.DispatchMeta(tokens, mapId);
            }
        }

        public void ResponseOnSetLanguage(string setting) {
            Game.Inst.ResponseOnSetLanguage(setting);
        }

        /// <summary>
        /// Planet info is accepted from the home sector, or from a map that has a pending handle
        /// opened by ResponseOnMetaEOF; replies from any other map are ignored.
        /// </summary>
        private void ResponseOnPlanetInfo(string[] tokens, int mapId) {
            bool requestedInfo = false;
            if(mapId == HomeSector) {
                requestedInfo = true;
            } else if(mWaitingForPlanetRequests != null) {
                for(int i = 0; i < mWaitingForPlanetRequests.Count; ++i) {
                    MetaConnectionHandle handle = mWaitingForPlanetRequests[i];

                    // RemoveAt followed by --i keeps the index on the element that shifted into
                    // slot i, so no handle is skipped.
                    if(handle.IsDisposed) {
                        mWaitingForPlanetRequests.RemoveAt(i);
                        --i;
                        continue;
                    }

                    // A matching handle is removed and disposed, so a second "pli" from the same
                    // map is ignored unless it is the home sector.
                    if(handle.Controller.MapId == mapId) {
                        requestedInfo = true;
                        mWaitingForPlanetRequests.Remove(handle);
                        handle.Dispose();
                        // The list is set to null when emptied; ResponseOnMetaEOF and this method
                        // both treat null as no pending requests.
                        if(mWaitingForPlanetRequests.Count == 0) {
                            mWaitingForPlanetRequests = null;
                        }
                        break;
                    }
                }
            }

            if(!requestedInfo) {
                return;
            }

            // Starts at 1 because tokens[0] is the "pli" code. Ids that fail to parse are logged,
            // and duplicates are skipped.
            for(int i = 1, size = tokens.Length; i < size; ++i) {
                int planetId = 0;
                if(int.TryParse(tokens[i], out planetId)) {
                    if(!mValidPlanets.Contains(planetId)) {
                        mValidPlanets.Add(planetId);
                    }
                } else {
                    log.Error("Failed to parse planet id: ", tokens[i]);
                }
            }
        }

        /// <summary>
        /// The caller passes tokens[4] as the gate id. Only home-sector gates are kept, without
        /// duplicates, and -1 is never stored.
        /// </summary>
        private void ResponseOnWarpGate(string gateIdStr, int mapId) {
            int gateId = -1;
            if(!int.TryParse(gateIdStr, out gateId)) {
                log.Error("Failed to parse warp gate id: ", gateIdStr);
                return;
            }

            if(mapId == HomeSector && gateId != -1 && !mAllowedWarpLocations.Contains(gateId)) {
                mAllowedWarpLocations.Add(gateId);
            }
        }

        private void ResponseOnMetaEOF(int mapId) {
            // Runs only once per allowed-warp request, because the handle is nulled here and later
            // EOFs fail the null check. Any older planet requests are disposed and replaced with
            // one fleet connection per known gate. With no gates, the list is left empty rather
            // than null.
            if(HomeSector == mapId && mAllowedWarpLocationRequestHandle != null) {
                mAllowedWarpLocationRequestHandle.Dispose();
                mAllowedWarpLocationRequestHandle = null;

                if(mWaitingForPlanetRequests != null) {
                    for(int i = mWaitingForPlanetRequests.Count, j = 0; j < i; ++j) {
                        mWaitingForPlanetRequests[j].Dispose();
                    }
                    mWaitingForPlanetRequests = null;
                }

                mWaitingForPlanetRequests = new List<MetaConnectionHandle>();
                for(int i = mAllowedWarpLocations.Count, j = 0; j < i; ++j) {
                    mWaitingForPlanetRequests.Add(ConnectMeta(mAllowedWarpLocations[j], MetaConnectionType.Fleet));
                }
            }
        }

        private void ResponseOnMetaEscort(string[] tokens) {
            FleetManager.Inst.ResponseOnMetaEscort(tokens);
        }

        /// <summary>
        /// Only forced disconnects from alien sectors trigger a return to the home planet; other
        /// maps are ignored.
        /// </summary>
        private void ResponseOnForcedDisconnect(int mapId) {
            if(IsAlienSector(mapId)) {
                LocateHomePlanet();
            }
        }

        /// <summary>
        /// Can run more than once. The dynamic-offer and UI setup steps are guarded by flags, and a
        /// platform failure is logged remotely but still marks offers as initialised, so they are
        /// not retried. The later steps repeat on every call.
        /// </summary>
        private void OnInitialBaseDataLoaded(bool isFullData) {
            if(!mInitialisedDynamicOffers) {
                try {
                    PlatformComms.DynamicOffers(1);
                } catch(Exception e) {
                    log.Remote("CRITICAL.RootView.OnInitialBaseDataLoaded", "Exception thrown when enabling dynamic offers on platform comms: ", e);
                }
                mInitialisedDynamicOffers = true;
            }

            if(!mUIManagerIsReady) {
                UIManager uiManager = Singleton<UIManager>.Inst;
                uiManager.OnGameReady();

                // Queues the four HUD dialogs; the MainHUD callback wires up mPersistentBaseHUD
                // once the prefab is loaded.
                uiManager.QueueDialog("ChatHUD", "GameAssets/UI/Prefabs/Desktop/Chat/Chat.prefab", Call<GameObject>.Make(OnChatDialogLoaded), LAYER_HUD_CHAT, 0);
                uiManager.QueueDialog("FleetTabs", "GameAssets/UI/Prefabs/Desktop/FleetTabs/FleetTabGroup.prefab", Call<GameObject>.Make(OnFleetTabsLoaded), LAYER_HUD_FLEET_TABS, 6);
                uiManager.QueueDialog("MainHUD", "GameAssets/UI/Prefabs/Shared/HUD/PersistentBaseHUD.prefab", Call<GameObject>.Make(OnPersistentBaseHudLoaded), LAYER_HUD, 5);
                uiManager.QueueDialog("NotificationHUD", "GameAssets/UI/Prefabs/Desktop/Notifications/NotificationPanel.prefab", Call<GameObject>.Make(OnNotificationPanelLoaded), LAYER_HUD, 0);

                // The context menu is built synchronously from its parameters and only when none
                // exists yet; a missing file only logs an error.
                if(mContextMenu == null) {
                    log.Info("Loading Context Menu");

                    string contextMenuPath = "UIAssets/ContextMenu/ContextMenuData";
                    RealtimeParameters<MobileContextMenuParams> contextMenuParms = new RealtimeParameters<MobileContextMenuParams>(contextMenuPath);
                    if(contextMenuParms != null && contextMenuParms.Data != null) {
                        OnContextMenuDescrLoaded(contextMenuParms.Data);
                    } else {
                        log.Error("Failed to load ", contextMenuPath);
                    }
                }

                mUIManagerIsReady = true;
            }

            if(isFullData) {
                OnInitialBaseLoadedWithFullData();
            }

            // This method is supposed to be called from OnGameReady(),
            // but it has been reported that some players experience a base-related soft-lock when
            // doing so. To avoid delaying the reveal of the platform welcome popup, we will try
            // to process whats-new popups once we have the base data.
            InitialiseCraftingReminder();

            // Cached framework calls are released only once full base data has arrived.
            if(isFullData) {
                CachedFrameworkCallManager.Inst.OnGameReady(mFrameworkComms);
            }

            // Asks for the newest entry (index "0", direction 0) as a non-solicited request.
            RequestWhatsNew("0", 0);
        }

        private void OnInitialBaseLoadedWithFullData() {
            // Feed events are requested only if the persistent events have not already been
            // received.
            if(!GameEventManager.Inst.InitialPersistentEventsReceived) {
                BaseComms.RequestFeedEvents();
            }

            // Set before raising OnFullBaseDataLoaded so handlers see the base as fully loaded.
            mFullBaseHasBeenLoaded = true;
            if(OnFullBaseDataLoaded != null) {
                OnFullBaseDataLoaded();
            }
        }

        /// <summary>
        /// Needs a WhatsNewManagerController in the base. RequestLatestWhatsNew() is called even
        /// when isPlayerSolicit is true, because it is the left operand. Nothing is sent unless the
        /// tutorial state is Inactive, so Undefined blocks the request as well as Active.
        /// </summary>
        public void RequestWhatsNew(string index, int dir, bool isPlayerSolicit = false) {
            WhatsNewManagerController controller = BaseControl.FindFirstObj<WhatsNewManagerController>();
            if(controller != null) {
                if(controller.RequestLatestWhatsNew() || isPlayerSolicit) {
                    if(mTutorialState == TutorialStateType.Inactive) {
                        controller.IsPlayerSolicit = isPlayerSolicit;
                        BaseComms.RequestWhatsNew(controller.Id, index, dir);
                    }
                }
            }
        }

        /// <summary>
        /// Each queued call runs in order, then the list is dropped; null means nothing is pending.
        /// </summary>
        public void ProcessPendingFeedCalls() {
            if(mPendingFeedCalls == null) {
                return;
            }

            for(int i = 0; i < mPendingFeedCalls.Count; ++i) {
                mPendingFeedCalls[i].Process();
            }

            mPendingFeedCalls.Clear();
            mPendingFeedCalls = null;
        }

        /// <summary>
        /// Finishes every view switch and releases the lock taken before loading.
        /// </summary>
        private void OnViewLoaded() {
            if(mGatewayComms != null) {
                mGatewayComms.SendPing();
            }

            Singleton<UIManager>.Inst.UnlockView();
            Singleton<UIManager>.Inst.SetHUDVisible();

            // The base-damaged call runs and is cleared only when the loaded view is a base view,
            // so it waits through other view loads.
            if(mCurrentView is BaseView) {
                if(mCallIfBaseDamaged != null) {
                    mCallIfBaseDamaged.Process();
                }
                mCallIfBaseDamaged = null;
            }

            BaseComms.RequestRecentAttackers();

            log.Info("Game Load Finished. Reload Callback - ", Game.Inst.GameReloadCallback);
            // The reload callback is one-shot and cleared after it runs.
            if (Game.Inst.GameReloadCallback != null) {
                Game.Inst.GameReloadCallback();
                Game.Inst.GameReloadCallback = null;
            }

            // process any mystery box popup
            DisplayMysteryBoxPopups();

            Game.Inst.ProcessLaunchParams(true);

            // Cleared last, after launch params are processed.
            mChangeViewPending = false;
        }

        /// <summary>
        /// Skipped in combat views, and only ready, undisplayed boxes count. With crafting enabled
        /// and a Workshop present, only unopened boxes reach OnNewMysteryBox, which applies its own
        /// Workshop check.
        /// </summary>
        private void DisplayMysteryBoxPopups() {
            if(mCurrentView is CombatView) {
                return;
            }

            foreach(MysteryBoxController box in BaseControl.FindAllObjectsOf<MysteryBoxController>()) {
                if(box.IsMysteryBoxReady && !box.Displayed) {
                    // don't display the popup if we have a crafting module
                    if(IsFeatureEnabled("crafting") && Singleton<RootView>.Inst.BaseControl.GetMainBaseObject("Workshop") != null) {
                        // we only prevent for the opened but unboxed cases
                        if(!box.HasBeenOpened) {
                            OnNewMysteryBox(box);
                        }
                        continue;
                    }
                    OnNewMysteryBox(box);
                }
            }
        }

        /// <summary>
        /// Also refuses while initial base data has not loaded. The unboxing popup opens with
        /// "market" only when the base has no Workshop.
        /// </summary>
        public void OnNewMysteryBox(MysteryBoxController box) {
            if(mCurrentView is CombatView || !BaseControl.InitialDataLoaded) {
                // don't display over a combat replay; a fairly narrow case however... do it.
                return;
            }

            // if we have a workshop module, don't immediately reveal, and let the script handler respond to the mystery box instead
            if(Singleton<RootView>.Inst.BaseControl.GetMainBaseObject("Workshop") == null) {
                Singleton<GameEventManager>.Inst.SpawnMysteryUnboxingPopup(box, "market");
            }
        }

        /// <summary>
        /// The FWR handlers forward just the controller; time and forceCollect are not passed on.
        /// </summary>
        private void OnFWROpen(FWRController controller, float time, bool forceCollect) {
            Singleton<GameEventManager>.Inst.OnFWROpen(controller);
        }

        private void OnFWRTimerUpdated(FWRController controller) {
            Singleton<GameEventManager>.Inst.OnFWRTimerUpdated(controller);
        }

        private void OnFWRTimerCompleted(FWRController controller) {
            Singleton<GameEventManager>.Inst.OnFWRTimerCompleted(controller);
        }

        /// <summary>
        /// Like the other handlers down to the market ones, this only forwards its arguments to
        /// GameEventManager.
        /// </summary>
        private void OnOfferNotifChanged(PurchaseManagerController controller) {
            Singleton<GameEventManager>.Inst.OnPurchaseManagerOfferNotifTypeChanged(controller);
        }

        private void OnMaintenanceAnnoucementChanged(MaintenanceAnnouncerController controller) {
            Singleton<GameEventManager>.Inst.OnMaintenanceAnnoucementChanged(controller);
        }

        private void OnMarketOfferDataLoaded(string id, string contextPath, Context context) {
            Singleton<GameEventManager>.Inst.CreateOrUpdateNotificationForItemMarketOffer(id, contextPath, context);
        }

        private void OnMarketDirectPurchaseFail(string id, string category, string reason, ItemMarketController controller) {
            Singleton<GameEventManager>.Inst.ItemMarketDirectPurchaseFailed(id, category, reason, controller);
        }

        private void OnMarketOfferDataDeleted(string id) {
            Singleton<GameEventManager>.Inst.DeleteNotificationForItemMarketOffer(id);
        }

        /// <summary>
        /// A notification delay of zero or less shows the warning now, e.g. timeUntilNotif 0 spawns
        /// it immediately; a positive delay schedules a timer instead.
        /// </summary>
        private void OnAntiAddictionKickScheduled(long timeUntilKick, long timeUntilNotif, long timeRepeatNotif, long maxPlayTime) {
            log.Trace("ANTI-ADDICTION: On kick scheduled: ", timeUntilKick, " with notif in ", timeUntilNotif);
            if(timeUntilNotif <= 0) {
                Singleton<GameEventManager>.Inst.SpawnAntiAddictionNotification(timeUntilKick, timeRepeatNotif, maxPlayTime);
            } else {
                Singleton<GameEventManager>.Inst.CreateTimerForAntiAddictionNotification(timeUntilKick, timeUntilNotif, timeRepeatNotif, maxPlayTime);
            }
        }

        /// <summary>
        /// The concluded call is one-shot and cleared even when null. The maintenance announcement
        /// is tried only after the script trigger has ended.
        /// </summary>
        public void OnScriptTriggerCompleted() {
            if (mCallOnScriptTriggerConcluded != null) {
                mCallOnScriptTriggerConcluded.Process();
            }

            mCallOnScriptTriggerConcluded = null;

            Singleton<GameEventManager>.Inst.TryLaunchMaintenanceAnnnouncement();
        }

        /// <summary>
        /// Any previous HUD is disposed before the new one is taken from the MainHUD package. It
        /// starts in base-view mode, and the combat state is reapplied if a "c" event arrived
        /// before the HUD loaded.
        /// </summary>
        private void OnPersistentBaseHudLoaded(object obj) {
            DebugUtils.Assert(obj != null, "OnPersistentBaseHudLoaded: obj is null");
            Disposable.SafeDisposeGameObject(ref mPersistentBaseHUD);
            DialogPackage persistentHUD = UIManager.Inst.GetDialogPackageWithTag("MainHUD");
            mPersistentBaseHUD = persistentHUD.Dialog as BaseHudController;
            mPersistentBaseHUD.Init();
            mPersistentBaseHUD.OnViewSwitch(ViewType.Base);
            if(BaseInCombat) {
                mPersistentBaseHUD.OnBaseCombat(BaseInCombat);
            }
        }

        /// <summary>
        /// The old state is checked before resetting, so the attack report is only requested when
        /// leaving a non-normal state.
        /// </summary>
        private void OnRepairBaseStarted() {
            if (BaseControl.CurrentBaseState != BaseController.BaseState.Normal) {
                BaseComms.RequestAttackReport();
            }
            BaseControl.CurrentBaseState = BaseController.BaseState.Normal;
        }

        /// <summary>
        /// A button named ID_INSTANT buys the store item with "-1", and OnRepairBaseStarted is left
        /// to the EVENT_REPAIRALLSTOREPURCHASED case. Any other button repairs directly and resets
        /// the state at once.
        /// </summary>
        private void OnRepairBaseButtonPress(GameObject button, string storeId) {
            if (button.name == ID_INSTANT) {
                BaseComms.PurchaseFromStore(storeId, "-1");
            }
            else {
                BaseComms.RepairAllBase();
                OnRepairBaseStarted();
            }
        }

    }
}
