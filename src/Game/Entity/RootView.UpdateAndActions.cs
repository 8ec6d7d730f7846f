/*
 * Runs the root view's per-frame work and routes player actions to the current view, the base and
 * fleet controllers, server comms and the dialog system. Each frame, Update refreshes realtime
 * parameters, reports fullscreen changes, steps any pending view switch, and then ticks whichever
 * base, battle, replay and combat subsystems exist, plus the current view and the fleet manager's
 * meta connections. SetHomePlanet parses the home planet from strings, recomputes the home sector
 * and resets the warp-location caches and requests tied to the previous home. Framework player
 * settings are loaded and saved asynchronously, and a failed save triggers a reload. The remaining
 * methods build confirmation, quit, repair and battle dialogs or toasts, and forward bookmark,
 * chat and scroll actions to the active view.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

using UnityEngine;
using Lib.Core.Process;
using Lib.Core.Data;
using Lib.Engine.Comms;
using Lib.Core.Utils;
using Lib.Engine.UIManagement;
using Lib.Engine.Audio;
using Lib.Engine.Workers;
using Lib.Engine.GameData;
using Lib.Core.Worker;
using Lib.Core.Components;
using Game.Descriptor;
using Game.Workers.ViewSwitch.Default;
using Game.Controllers.Fleet;
using Game.Workers;
using Lib.Engine.Params;
using Game.Utils;
using Game.Controllers.Managers;
using Game.Controllers.Meta;
using Game.Data;
using Game.UIControllers;
using Game.Accounts;
using Meta = Game.Entity.Meta;

using Game.UIControllers.Login;


namespace Game.Entity
{
    public partial class RootView : Singleton<RootView>
    {
        /// <summary>
        /// Per-frame tick that runs in a fixed order. It returns at once after disposal, refreshes
        /// realtime parameters first, steps a pending view switch before the controllers and view
        /// update, and updates the fleet manager's meta connections last.
        /// </summary>
        public void Update(float dt)
        {
            if (IsDisposed) return;

            RealtimeParameters<ParamsBase>.Update();

            // Fullscreen is polled rather than pushed. The cached flag is updated before the event
            // fires, so handlers that read it see the new state, and the event fires only on a
            // change: going from windowed to fullscreen raises it once with true.
            if (mLastFullscreenState != Screen.fullScreen)
            {
                mLastFullscreenState = Screen.fullScreen;
                if (OnFullscreenStateChanged != null)
                    OnFullscreenStateChanged(mLastFullscreenState);
            }

            DebugBatterySettings();

            // A pending view switch exists only while mSetCurrentViewinfo is set, and it is
            // advanced one step per frame with the same dt.
            if (mSetCurrentViewinfo != null)
            {
                UpdateSetCurrentView(dt);
            }

            // Every subsystem is optional. Null ones are skipped, so this works whatever mix of
            // base, battle, replay and combat objects currently exists.
            if (mBaseController != null) mBaseController.Update(dt);
            if (mBattleComms != null) mBattleComms.Update(dt);
            if (mBattleReplayStream != null) mBattleReplayStream.Update(dt);
            if (mCombatController != null) mCombatController.Update(dt);
            if (mCurrentView != null) mCurrentView.OnUpdate(dt);

            Singleton<FleetManager>.Inst.UpdateMetaConnections();
        }

        public void OnPingSamplerTriggered()
        {
            // A sample ping goes out only when battle comms exist and are connected. Otherwise the
            // trigger is dropped, not queued.
            if (mBattleComms != null && mBattleComms.IsConnected) mBattleComms.PingServer(GameConnection.PingType.SAMPLE);
        }

        /// <summary>
        /// Takes every value as a string. int.Parse throws FormatException on a non-numeric id,
        /// width or height, and x and y are parsed with the invariant culture so "1.5" reads the
        /// same on any locale.
        /// </summary>
        void SetHomePlanet(string homePlanetStr, string x, string y, string homePlanetWidth, string homePlanetHeight, string homePlanetInfo)
        {
            int newHomePlanet = int.Parse(homePlanetStr);

            // A stored id of -1 means no home planet has been set yet. Only a move between two
            // real, different planets calls OnHomePlanetChanged: -1 to 42 does not, but 42 to 57
            // does.
            bool isPlayersFirstHomePlanet = mHomePlanet == -1;
            bool hasChangedHome = newHomePlanet != mHomePlanet;
            if (!isPlayersFirstHomePlanet && hasChangedHome)
            {
                // This compares against mHomeSector before it is recomputed below, so the check
                // must stay ahead of the reassignments that follow.
                bool hasChangedSector = MetaUtils.GetSectorMap(newHomePlanet) != mHomeSector;
                OnHomePlanetChanged(hasChangedSector);
            }

            mHomePlanet = newHomePlanet;

            // Only the part of homePlanetInfo before the first ';' is used, as a key under
            // "objects.". For example, "abc;rest" looks up "objects.abc". With no ';' the previous
            // type context is kept, and a null string would throw here.
            int typeInit = homePlanetInfo.IndexOf(';');

            if (typeInit != -1)
            {
                mHomePlanetTypeContext = Context.Root.Get("objects." + homePlanetInfo.Substring(0, typeInit));
            }

            mPlanetViewBaseCoordinates = new Vector2(float.Parse(x, System.Globalization.CultureInfo.InvariantCulture), float.Parse(y, System.Globalization.CultureInfo.InvariantCulture));

            int planetWidth = int.Parse(homePlanetWidth);
            int planetHeight = int.Parse(homePlanetHeight);
            // A width or height of zero leaves the previously stored dimension unchanged.
            if (planetWidth != 0) mHomePlanetWidth = planetWidth;
            if (planetHeight != 0) mHomePlanetHeight = planetHeight;

            // Only positive ids map to a sector. Zero or negative ids set the sector to -1, which
            // also blocks the fleet connection at the end of this method.
            if (mHomePlanet > 0)
            {
                mHomeSector = MetaUtils.GetSectorMap(mHomePlanet);
            }
            else
            {
                mHomeSector = -1;
                //Just so we can log that we had an invalid planet ID, you're home update didn't work, so checkout the outpost file
                log.Info("Error: Home planet is set to '", mHomePlanet, "', check outpost meta id");
            }

            // Clears both cached planet lists and disposes the old warp-location request and every
            // waiting planet request, so no request tied to the previous home stays alive.
            mValidPlanets.Clear();
            mAllowedWarpLocations.Clear();

            Disposable.SafeDispose(ref mAllowedWarpLocationRequestHandle);

            // A null list means no requests are waiting. After disposal the list is set to null
            // rather than cleared.
            if (mWaitingForPlanetRequests != null)
            {
                int count = mWaitingForPlanetRequests.Count;
                for (int i = 0; i < count; ++i)
                    mWaitingForPlanetRequests[i].Dispose();
                mWaitingForPlanetRequests = null;
            }

            // The new fleet connection handle is stored so the next SetHomePlanet call can dispose
            // it through SafeDispose.
            if (mHomeSector != -1)
                mAllowedWarpLocationRequestHandle = ConnectMeta(mHomeSector, global::Game.Controllers.MetaConnectionType.Fleet);
        }

        /// <summary>
        /// Drops every meta map connection. SetHomePlanet then opens a fresh fleet connection to
        /// the new home sector after this returns.
        /// </summary>
        void OnHomePlanetChanged(bool newSector = false)
        {
            DisconnectAllMetaMaps();
        }

        /// <summary>
        /// helper method for hardened code to calculate the correct current speedup cost
        /// </summary>
        public int CalculateInstantCost(float time, float discount)
        {
            return mGameState.CalculateInstantCost(time, discount);
        }

        /// <summary>
        /// This accessor and the ones that follow forward straight to the matching mGameState
        /// member, with no caching, filtering or null handling of their own.
        /// </summary>
        public int GetFreeTime()
        {
            return mGameState.FreeTimeSeconds;
        }

        public string[] ShipEquipmentTypeList()
        {
            return mGameState.ShipEquipmentList;
        }

        public string[] ResearchItemTypesList()
        {
            return mGameState.ResearchList;
        }

        public string[] NALResearchItems()
        {
            return mGameState.ResearchListNAL;
        }

        public string[] WELResearchItems()
        {
            return mGameState.ResearchListWEL;
        }

        public string[] TALResearchItems()
        {
            return mGameState.ResearchListTAL;
        }

        public string[] BlueprintsList()
        {
            return mGameState.BlueprintsList;
        }

        public string[] EventBlueprints()
        {
            return mGameState.EventBlueprintsList;
        }

        public string[] BlueprintLootTables()
        {
            return mGameState.BlueprintLootTables;
        }

        public string[] FleetFormationList()
        {
            return mGameState.FormationList;
        }

        public string[] HullList()
        {
            return mGameState.HullList;
        }

        public string[] ModuleComponentTypeList()
        {
            return mGameState.ModuleComponentList;
        }

        public string[] ModuleList()
        {
            return mGameState.ModuleList;
        }

        //for sending to server when checking if we can attack them
        public List<FleetLevelRange> AttackableFleetLevels()
        {
            return mGameState.AttackableFleetLevels;
        }

        public string[] RecipeList()
        {
            return mGameState.RecipeList;
        }

        public string[] TurretList()
        {
            return mGameState.TurretList;
        }

        public Dictionary<string, List<string>> CoreLookupDictionary()
        {
            return mGameState.CoreLookupDictionary;
        }

        public Dictionary<string, List<string>> HullMarkLookupDictionary()
        {
            return mGameState.HullMarkLookupDictionary;
        }

        /// <summary>
        /// assets get a transform from a bound center.  center of a bounding box is not always center of it's rendered texture
        /// </summary>
        public float CenterOffset()
        {
            return 0;
        }

        /// <summary>
        /// Dragging a bookmark is allowed only when the recorded view type and the actual view
        /// instance agree on sector or planet. It returns false in base, combat and any other view.
        /// </summary>
        public bool BeginBookmarkDrag()
        {
            return (mCurrentViewType == ViewType.Sector && mCurrentView is SectorView) ||
                (mCurrentViewType == ViewType.Planet && mCurrentView is PlanetView);
        }

        /// <summary>
        /// Uses the same type-and-instance check as BeginBookmarkDrag and hands the hit test to the
        /// view. Any other view reports nothing bookmarkable.
        /// </summary>
        public bool IsObjectAtLocationBookmarkContextual(Vector2 targetPos)
        {
            if (mCurrentViewType == ViewType.Sector && mCurrentView is SectorView)
            {
                return (mCurrentView as SectorView).IsBookmarkableAt(targetPos);
            }

            if (mCurrentViewType == ViewType.Planet && mCurrentView is PlanetView)
            {
                return (mCurrentView as PlanetView).IsBookmarkableAt(targetPos);
            }

            return false;
        }

        /// <summary>
        /// Acts only in the base view. It finds the controller by id, maps it to its entity through
        /// the current view, and scrolls only when an entity comes back. Otherwise the call does
        /// nothing.
        /// </summary>
        public void ScrollToBaseObjectByID(string id, float time)
        {
            if (mCurrentViewType == ViewType.Base && mCurrentView is BaseView)
            {
                global::Game.Controllers.Base.BaseObjectController controller = mBaseController.FindObj<global::Game.Controllers.Base.BaseObjectController>(id);
                var entity = (global::Game.Entity.Base.BaseObject)mCurrentView.GetEntityFromController(controller);


                if (entity != null)
                {
                    (mCurrentView as BaseView).ScrollToBaseObject(entity, time);
                }
            }
        }

        /// <summary>
        /// Forwards to whichever view is current, and does nothing when no view exists.
        /// </summary>
        public void BookmarkObjectAtLocation(Vector2 targetPos)
        {
            if (mCurrentView != null)
            {
                mCurrentView.BookmarkObjectAt(targetPos);
            }
        }

        /// <summary>
        /// Like BookmarkObjectAtLocation, the current view decides what lies at targetPos, and the
        /// call is a no-op without a view.
        /// </summary>
        public void ChatObjectAtLocation(Vector2 targetPos)
        {
            if (mCurrentView != null)
            {
                mCurrentView.ChatObjectAt(targetPos);
            }
        }

        /// <summary>
        /// The message is appended to the chat input box for the player to send, not sent directly.
        /// Without a chat UI it is dropped.
        /// </summary>
        public void SendToChat(string message)
        {
            if (mChatUI != null)
            {
                mChatUI.AppendToInputBox(message);
            }
        }

        /// <summary>
        /// Button callback for the cancel-process confirmation. Only the object named "yes" cancels
        /// on the server. Afterwards, any open research or hull dialogs matching the module's
        /// current state tag are refreshed whatever the answer was.
        /// </summary>
        void OnCancelConfirmation(GameObject obj, global::Game.Controllers.Base.ModuleController moduleController)
        {
            bool cancelProcess = false;
            if (obj.name == "yes")
            {
                BaseComms.CancelProcess(moduleController.Id, moduleController.GetCurrentStateTag());
                cancelProcess = true;
            }

            DialogPackage dp = Singleton<UIManager>.Inst.GetDialogPackageWithTag("ResearchPopup");
            // For a "research" module, the popup is told whether the process still runs: "yes"
            // passes false, and any other button passes true.
            if (dp != null && dp.IsOpen && moduleController.GetCurrentStateTag() == "research")
            {
                global::Game.UIControllers.Common.ResearchPopupDialog.Handheld.HandheldStatsPopupDialog popupDialog = dp.Dialog as global::Game.UIControllers.Common.ResearchPopupDialog.Handheld.HandheldStatsPopupDialog;
                if (popupDialog != null)
                    popupDialog.SetResearchItemProcess(!cancelProcess);
            }

            // Two hull dialogs with different tags can exist, and each is updated independently
            // when the module is in the "conship" state.
            DialogPackage hullpopupDialog = Singleton<UIManager>.Inst.GetDialogPackageWithTag("Hull Selector");
            if (hullpopupDialog != null && hullpopupDialog.IsOpen && moduleController.GetCurrentStateTag() == "conship")
            {
                global::Game.UIControllers.HullSelector.HullSelectorController controller = hullpopupDialog.Dialog as global::Game.UIControllers.HullSelector.HullSelectorController;
                if (controller != null)
                    controller.CancelShipRefit(cancelProcess);
            }

            DialogPackage hullSelectorDialog = Singleton<UIManager>.Inst.GetDialogPackageWithTag("HullSelectorPopup");
            if (hullSelectorDialog != null && hullSelectorDialog.IsOpen && moduleController.GetCurrentStateTag() == "conship")
            {
                // Cancel shipbulider - handheld
                var hullSelector = hullSelectorDialog.Dialog as global::Game.UIControllers.Common.HullSelectorPopupDialog.Handheld.HandheldHullSelectorPopupDialog;
                if (hullSelector != null)
                    hullSelector.UpdatePanel();
            }

        }

        #region Player Settings
        /// <summary>
        /// The request is fire-and-forget, and OnFrameworkPlayerSettings receives the reply later.
        /// </summary>
        void SendFrameworkPlayerSettingsRequest()
        {
            log.Info("Requesting framework player settings");
            mFrameworkComms.GetSettings(Call<Comms.Framework.FrameworkResponse>.Make(OnFrameworkPlayerSettings));
        }

        void OnFrameworkPlayerSettings(Comms.Framework.FrameworkResponse resp)
        {
            log.Info("Received player settings response. Success: ", resp.Successful, ", Data: ", resp.Data);

            // Settings are kept only when the call succeeded and returned data. Any other reply
            // clears them to null, which turns SaveFrameworkPlayerSettings into a no-op until a
            // later request succeeds.
            if (resp.Successful && !string.IsNullOrEmpty(resp.Data))
            {
                mFrameworkPlayerSettings = Descriptor.Framework.FrameworkPlayerSettingsDescr.CreateFromJSON(resp.Data);
            }
            else
            {
                mFrameworkPlayerSettings = null;
                log.Remote("ERROR.OnFrameworkPlayerSettings", "Failed receiving player settings.  Success: ", resp.Successful, "  Data: ", resp.Data);
            }
        }

        /// <summary>
        /// Saving needs both loaded settings and a comms object, and it silently skips otherwise.
        /// The whole current settings object is serialized on each call.
        /// </summary>
        public void SaveFrameworkPlayerSettings()
        {
            if (mFrameworkPlayerSettings == null || FrameworkComms == null)
                return;

            string jsonData = mFrameworkPlayerSettings.ToJSONString();
            log.Info("Saving framework player settings: ", jsonData);
            FrameworkComms.SetSettings(jsonData, Call<Comms.Framework.FrameworkResponse>.Make(OnFrameworkPlayerSettingsSaved));
        }

        void OnFrameworkPlayerSettingsSaved(Comms.Framework.FrameworkResponse resp)
        {
            log.Info("Player setting save response. Success: ", resp.Successful, ", Data: ", resp.Data);

            // After a failed save the settings are fetched again, and the reply replaces
            // mFrameworkPlayerSettings. Local changes that were not saved are then lost, or the
            // settings become null if that fetch fails too.
            if (!resp.Successful)
            {
                //client or server settings probably odd, refresh it
                SendFrameworkPlayerSettingsRequest();
                log.Remote("WARN.RootView.OnFrameworkPlayerSettingsSaved", "Failed to save player settings. Error: ", resp.Data);
            }
        }
        #endregion

        /// <summary>
        /// Only player-info and rate-game controllers are registered here. Player info is tested
        /// first, and every other base object type is ignored.
        /// </summary>
        void OnNewBaseObject(global::Game.Controllers.Base.BaseObjectController controller)
        {
            if (controller is global::Game.Controllers.Base.BasePlayerInfoController)
            {
                RegisterToPlayerInfoController(controller as global::Game.Controllers.Base.BasePlayerInfoController);
            }
            else if (controller is global::Game.Controllers.Base.RateGameController)
            {
                RegisterToRateGameController(controller as global::Game.Controllers.Base.RateGameController);
            }
        }

        #region Game Quit Popup
        /// <summary>
        /// With the forced-login config flag set, the account manager's quit dialog is tried first.
        /// If it reports true, no game popup is built. Otherwise, an existing popup with the
        /// "quitgame" tag prevents a duplicate.
        /// </summary>
        public void SpawnQuitGamePopup(int layer = LAYER_WARNING_DIALOGS, int subPriority = 0)
        {
            if (Singleton<Config>.Inst.FORCE_TORVARIO_LOGIN && Singleton<UserAccountManager>.Inst.TorvaRioGameQuitDialog())
            {
                log.Info("SpawnQuitGamePopup using platform sdk quit dialog");
                return;
            }

            bool isPopupOpen = Singleton<UIManager>.Inst.DialogPackageWithTagExists(Singleton<GameEventManager>.Inst.GetGenericPopupTag("quitgame"));
            log.Info("SpawnQuitGamePopup already open: ", isPopupOpen);
            if (isPopupOpen)
                return;

            // Two buttons, with ids "cancel" and "yes". OnQuitGameConfirmAction reacts only to an
            // object named "yes".
            var confirmButtons = new GenericPopupDialogController.ButtonSetup[2];
            confirmButtons[0] = new GenericPopupDialogController.ButtonSetup { buttonType = GenericPopupDialogController.ButtonType.GenBlue, label = "[/s.contextbutton_cancel:U]", id = "cancel", contextpath = string.Empty };
            confirmButtons[1] = new GenericPopupDialogController.ButtonSetup { buttonType = GenericPopupDialogController.ButtonType.GenBlue, label = "[/s.yes:U]", id = "yes", contextpath = string.Empty };

            Singleton<GameEventManager>.Inst.AddPopupDialog("quitgame", "[/s.quit_game:U]",
                                                                    "[/s.quit_game_question]",
                                                                    confirmButtons,
                                                                    Call.Make<GameObject>(OnQuitGameConfirmAction),
                                                                    true, true,
                                                                    "UIAssets/Prefabs/UI/Popups/GenericPopupDialog.prefab", layer, subPriority);
        }

        public void CloseQuitGamePopup()
        {
            // Uses the same generic-popup tag lookup as SpawnQuitGamePopup, so both address the
            // same popup.
            Singleton<UIManager>.Inst.CloseDialogWithTag(Singleton<GameEventManager>.Inst.GetGenericPopupTag("quitgame"));
        }

        void OnQuitGameConfirmAction(GameObject obj)
        {
            var objName = obj.name;
            if (objName == "yes")
            {
                // Quit the game.
                Game.Inst.DelayedGameQuit();
            }
        }

        public bool IsQuitGameVisible()
        {
            // Stricter than the existence check in SpawnQuitGamePopup, because the popup must also
            // be visible.
            return Singleton<UIManager>.Inst.DialogPackageWithTagExistsAndVisible(Singleton<GameEventManager>.Inst.GetGenericPopupTag("quitgame"));
        }
        #endregion

        /// <summary>
        /// Handles the reply to the dialog shown when a base is being pulled onto a battlefield
        /// </summary>
        void OnBaseUnderAttackConfirm(GameObject obj, string battleID)
        {
            string objName = obj.name;
            // Only "ok" acts, and the HUD is shown before any view request. An empty battle id
            // falls back to the base view instead of combat.
            if (objName == "ok")
            {
                // Show the HUD
                Singleton<UIManager>.Inst.SetHUDVisible();

                if (string.IsNullOrEmpty(battleID))
                {
                    RequestBaseView(null, null, null);/* If a base attacker has left, the battle id will be invalid */
                }
                else
                {
                    // Uses the same arguments as OnBaseCombatAlertClick, so both routes enter the
                    // base battle identically.
                    RequestCombatView(battleID, HomeClientCoords, false, true, true, true, false, null, 0);
                }
            }
        }

        /// <summary>
        /// jumps to combat arena
        /// </summary>
        void OnBaseCombatAlertClick(string battleID)
        {
            RequestCombatView(battleID, HomeClientCoords, false, true, true, true, false, null, 0);
        }

        /// <summary>
        /// will use MetaFleetController to request combat view to combat arena or join battle
        /// </summary>
        public void OnCombatAlertClick(string fleetId)
        {
            // The fleet is looked up before the view check, because JoinCombat receives it on
            // every path that gets that far.
            var fleet = Singleton<FleetManager>.Inst.GetFleetFromBaseId(fleetId);

            //fly to combat arena
            if (mCurrentViewType == ViewType.Combat && mCurrentView is CombatView)
            {
                //check all the valid states
                if (fleet == null)
                {
                    log.Warn("OnCombatAlertClick called for fleet id ", fleetId, " but Proxy Fleet (pFleet) is null");

                    return;
                }
                else if (fleet.MetaFleet == null)
                {
                    log.Warn("OnCombatAlertClick called for fleet id ", fleetId, " and Proxy Fleet is found, but pFleet.MetaFleet is null");

                    return;
                }
                else if (fleet.MetaFleet.BattleServerID == null)
                {
                    log.Warn("OnCombatAlertClick called for fleet id ", fleetId, " and Proxy Fleet is found, but pFleet.MetaFleet.BattleServerID is null");

                    return;
                }
                else
                {
                    // A null CurrBattleID is only logged, and the join still proceeds below.
                    if (CurrBattleID == null)
                    {
                        log.Warn("CurrBattleID is null");
                    }
                    else if (fleet.MetaFleet.BattleServerID == CurrBattleID)
                    {
                        return;
                    }
                }
            }

            Singleton<FleetManager>.Inst.JoinCombat(fleet);
        }

        /// <summary>
        /// Only "ok" acts. It closes every dialog on the warning layer, not just this confirmation,
        /// and then joins with the fleet looked up again by id.
        /// </summary>
        public void OnFleetCombatJoinConfirm(GameObject obj, string fleetId)
        {
            if (obj.name == "ok")
            {
                //close confirmation dialog and then jump to combat
                Singleton<UIManager>.Inst.CloseAllDialogsOnLayer(LAYER_WARNING_DIALOGS);
                var fleet = Singleton<FleetManager>.Inst.GetFleetFromBaseId(fleetId);
                Singleton<FleetManager>.Inst.JoinCombat(fleet);
            }
        }

        public void FleetUnderAttack(MetaFleetController fleet)
        {
            // The voice line is played through the fleet's own voice actor, with the fleet passed
            // as its source.
            Singleton<VoiceActor>.Inst.Play(fleet.VoiceActorInt, "voshipunderattack", fleet);
        }


        public bool IsAttackingAliens()
        {
            // True only when the fleet manager's current combat target matches "AlienFleet".
            return Singleton<FleetManager>.Inst.IsCurrentCombatTarget("AlienFleet");
        }

        #region Generic Spawn Dialogs
        /// <summary>
        /// Shows a single red OK error popup with no callback. The header and body strings are run
        /// through the context at the given path only when that path exists, and they are shown
        /// unprocessed otherwise.
        /// </summary>
        public void SpawnModuleUnpoweredDialog(string context, bool refit = false)
        {
            var buttons = new GenericPopupDialogController.ButtonSetup[1];
            buttons[0] = new GenericPopupDialogController.ButtonSetup { buttonType = GenericPopupDialogController.ButtonType.Red, label = "[/s.ok:U]", id = "ok", contextpath = string.Empty };
            string contentHeader = "[/s.dialog_mr_title_uppercase]";
            string content = "[/s.dialog_unpowered_message]";
            if (Context.Root.Exists(context) != null)
            {
                Context localContext = Context.Root.Get(context);
                contentHeader = localContext.Process(contentHeader);
                content = localContext.Process(content);
            }
            Singleton<GameEventManager>.Inst.AddErrorPopupDialog("UNPOWERED", contentHeader, content, buttons, null, true, false);
        }
        #endregion

        #region Base Repair Functions
        private void SpawnBaseRepairDialog(string storeId)
        {
            // Outside the base view, or before the full base has loaded, the request is stored as
            // a deferred call and nothing is shown. A later call replaces any earlier deferred
            // one, since only one is kept.
            if (mCurrentViewType != ViewType.Base || !mFullBaseHasBeenLoaded)
            {
                mCallIfBaseDamaged = Call.Make<string>(SpawnBaseRepairDialog, storeId);
                return;
            }

            // When true  -> the function repairAllBase is seen as "repair with accelerator". Total cost is stored in the base store with id "repairAll".
            // When false -> the function repairAllBase is seen as "repair instantly".         Total cost is stored in the base store with id "repairAll".
            // We first follow the "repair with accelerator" route, which is the free route. If the accelerator is free, this function will ask for confirmation, if not, free repairsoption will not show. Confirmation is required because finishing the repair instantly isnt free.
            bool isNormalState = BaseControl.CurrentBaseState == global::Game.Controllers.BaseController.BaseState.Normal;

            // Builds the store path "/instances.base." plus the store id, so "s1" becomes
            // "/instances.base.s1". A missing "repairAll" value reads as 0 and is treated as free.
            string repairAllId = StringUtil.EmptyStringBuilder.Append("/instances.base.").Append(storeId).ToString();
            int cost = Context.Root.Get(repairAllId).GetValueOrElse("repairAll", 0);
            bool repairAllIsFree = cost <= 0;

            // There are three branches. A free repair asks for confirmation tagged by base state.
            // A paid repair in the normal state offers acceleration. A paid repair in any other
            // state offers instant completion, with the buttons relabelled as accept-repair for
            // cancel and instant repair for confirm.
            if (repairAllIsFree)
            {
                var dialogInitData = new global::Game.UIControllers.SpendConfirmation.InitData.SpendConfirmInitData(
                                             cost,
                                             Call.Make<string>(OnConfirmInstantRepair, storeId),
                                             null,
                        isNormalState ? "repairallbase_accelerate" : "repairallbase_instant"
                                        )
                {
                    // In every branch, cancel runs OnDeclineInstantRepair and confirm runs
                    // OnConfirmInstantRepair with the same store id. Dismissing the dialog
                    // therefore still starts the regular repair.
                    AlwaysShow = true,
                    BodyTextOverride = "[/s.commence_free_base_repair_confirmation_text]",
                    TitleTextOverride = "[/s.as_base_basedamaged_title]",
                    OnCancel = Call.Make(OnDeclineInstantRepair),
                    HideDisableCheckbox = true,
                    ShowZeroAsFree = true
                };

                Singleton<UIManager>.Inst.QueueDialog(dialogInitData);
            }
            else if (isNormalState) /* if this is called during repair - all the buildings are already under repair. Do not repair all. */
            {
                var dialogInitData = new global::Game.UIControllers.SpendConfirmation.InitData.SpendConfirmInitData(
                                             cost,
                                             Call.Make<string>(OnConfirmInstantRepair, storeId),
                                             null,
                                             "repairallbase_accelerate"
                    )
                {
                    AlwaysShow = true,
                    BodyTextOverride = "[/s.commence_base_repair_confirmation_repairing_text]",
                    TitleTextOverride = "[/s.as_base_basedamaged_title]",
                    OnCancel = Call.Make(OnDeclineInstantRepair),
                    HideDisableCheckbox = true,
                    ShowZeroAsFree = true
                };
                Singleton<UIManager>.Inst.QueueDialog(dialogInitData);
            }
            else
            {
                var dialogInitData = new global::Game.UIControllers.SpendConfirmation.InitData.SpendConfirmInitData(
                                             cost,
                                             Call.Make<string>(OnConfirmInstantRepair, storeId),
                                             null,
                                             "repairallbase_instant"
                    )
                {
                    AlwaysShow = true,
                    BodyTextOverride = "[/s.commence_base_repair_confirmation_text]",
                    TitleTextOverride = "[/s.as_base_basedamaged_title]",
                    CancelTextOverride = "[/s.common_dialog_acceptOrGetResourcesButtonRepair_accept_value:U]",
                    ConfirmTextOverride = "[/s.dialog_baserepair_visual_instantrepair_value]",
                    OnCancel = Call.Make(OnDeclineInstantRepair),
                    HideDisableCheckbox = true,
                    ShowZeroAsFree = true
                };
                Singleton<UIManager>.Inst.QueueDialog(dialogInitData);
            }
        }

        /// <summary>
        /// Confirming buys the store item identified by storeId through base comms.
        /// </summary>
        private void OnConfirmInstantRepair(string storeId)
        {
            BaseComms.PurchaseFromStore(storeId, "-1");
        }

        /// <summary>
        /// Declining starts the regular repair of the whole base and then raises the repair-started
        /// handling in this order.
        /// </summary>
        private void OnDeclineInstantRepair()
        {
            BaseComms.RepairAllBase();
            this.OnRepairBaseStarted();
        }
        #endregion

        #region Constructing New Modules
        /// <summary>
        /// In the base view the module is built at once. Elsewhere, unless the base is in combat,
        /// the view switches to base and a sequential worker runs the default base switch before
        /// ConstructModule. While the base is in combat, nothing happens.
        /// </summary>
        public void ConstructModuleOnBaseLoad(string moduleType, bool buyResources, bool instant)
        {
            if (mCurrentViewType == ViewType.Base)
            {
                ConstructModule(moduleType, buyResources, instant);
            }
            else if (!BaseInCombat)
            {
                RequestBaseView(null, null, new SequentialWorker(
                    new DefaultBaseViewSwitchWorker(), /* requires base view */
                    new RunCallWorker(Call.Make<string, bool, bool>(ConstructModule, moduleType, buyResources, instant))));
            }
        }

        private void ConstructModule(string moduleType, bool buyResources, bool instant)
        {
            // When resources are bought, the instant flag is not used. Only the plain build path
            // passes it on.
            if (buyResources)
            {
                BaseComms.PurchaseResourcesForNewModule(moduleType);
            }
            else
            {
                Singleton<RootView>.Inst.BaseComms.Build(moduleType, instant);
            }
        }
        #endregion

        /// <summary>
        /// Spawns a repair yard directly overtop the branch view 
        /// </summary>        
        public void SpawnRepairYardAtFleetRoot(string fleetId)
        {
            // In the base, planet or sector views, the player settings dialog is closed and the
            // repair yard spawns directly. From other views it switches to the base first, unless
            // the base or the current view is in base combat, in which case the call does nothing.
            if (mCurrentViewType == ViewType.Base || mCurrentViewType == ViewType.Planet || mCurrentViewType == ViewType.Sector)
            {
                Singleton<UIManager>.Inst.CloseDialogWithTag("PlayerSettings");

                Singleton<GameEventManager>.Inst.SpawnRepairYardAtFleet(fleetId);
            }
            else if (!BaseInCombat && mCurrentViewType != ViewType.BaseCombat)
            {
                SetCurrentView(ViewType.Base, null, new SequentialWorker(new DefaultBaseViewSwitchWorker(), new RunCallWorker(Call.Make<string, DialogController>(Singleton<GameEventManager>.Inst.SpawnRepairYardAtFleet, fleetId, null))), 0.0333f);
            }
        }

        public void CloseBookmarksPanel()
        {
            // Closes the bookmarks dialog only when its package currently exists.
            var dp = BookmarksPackage;
            if (dp != null)
            {
                dp.Dialog.Close();
            }
        }
        public DialogPackage BookmarksPackage
        {
            // Looked up by tag on every access, with no caching. It is null whenever no dialog
            // with the "Bookmarks" tag is registered.
            get
            {
                return Singleton<UIManager>.Inst.GetDialogPackageWithTag("Bookmarks");
            }
        }
        public void DeleteBookmark(BaseBookmarkController bookmark)
        {
            // The server recycle is requested before the local controller is disposed, so the id
            // is read while the controller is still live.
            mBaseComms.Recycle(bookmark.Id);
            bookmark.Dispose();
        }

        public void OpenBookmarkInPanel(string id)
        {
            var dp = BookmarksPackage;
            // Only a BookmarkDialogController can open a bookmark by id. Any other dialog under
            // the tag is ignored.
            if (dp != null && dp.Dialog is global::Game.UIControllers.Bookmarks.BookmarkDialogController)
            {
                (dp.Dialog as global::Game.UIControllers.Bookmarks.BookmarkDialogController).OpenBookmarkWithId(id);
            }
        }

        public void LoadBattleToast(Descriptor.BattleResultDescr battleDescriptor, string battleId)
        {
            //base index used for on clicking battle report and server will refetch using base index as a way to find specified battle report (its necessary because client only knows the base id)
            int baseIndex = -1;

            // The boss splash is queued only for an AI battle that was won, whose AI template is
            // non-empty and whose "objects." context holds a non-empty victoryMessage. The message
            // text itself is not shown here.
            if (battleDescriptor.HasAI)
            {
                if (battleDescriptor.GetBattleResultOutcomeDisplay().Outcome == Descriptor.BattleResultOutcome.Win)
                {
                    //this is just boss victory splash at the moment,
                    string playerFleetTemplate = battleDescriptor.GetAITemplate;
                    if (!string.IsNullOrEmpty(playerFleetTemplate))
                    {
                        Context localContext = Context.Root.Exists("objects." + playerFleetTemplate) as Context;
                        string victoryMessage;
                        if (localContext != null && localContext.TryGetValue("victoryMessage", out victoryMessage) && !string.IsNullOrEmpty(victoryMessage))
                        {
                            Singleton<UIManager>.Inst.QueueSimpleToast("BossSplash", "UIAssets/Prefabs/Toasts/ToastAnimations/BossVictoryToast01", 5f);
                        }
                    }
                }
            }

            // The battle toast is queued in every case, with baseIndex still at -1.
            // OnCombatToastLoaded receives the loaded object and the descriptor once the toast
            // exists.
            Singleton<UIManager>.Inst.QueueToast("BattleToast", "UIAssets/Prefabs/Toasts/CombatToast/CombatToast.prefab", 10f, Call.Make<GameObject, int, Descriptor.BattleResultDescr>(OnCombatToastLoaded, baseIndex, battleDescriptor), 0.1f);
        }

        void OnCombatToastLoaded(GameObject obj, int baseIndex, Descriptor.BattleResultDescr descr)
        {
            // The toast is initialised with the descriptor before pending battle-result calls are
            // processed, so those calls see a filled toast.
            var toastBattleResult = obj.GetComponent<global::Game.UIControllers.Toasts.BattleResultToast.BattleResultToast>();
            toastBattleResult.Init(descr);
            ProcessPendingBattleResultCalls(toastBattleResult);
        }

        public void LoadBattleLog(string json, string battleId)
        {
            // Overload chain: the JSON string becomes a descriptor, and the descriptor opens the
            // report. A base index of -1 means no stored battle-result controller is attached.
            LoadBattleLog(json, battleId, -1);
        }

        public void LoadBattleLog(string json, string battleId, int baseIndex)
        {
            LoadBattleLog(Descriptor.BattleResultDescr.LoadFromJSON(json, battleId), baseIndex);
        }

        public void LoadBattleLog(Descriptor.BattleResultDescr descr, int baseIndex)
        {
            // A stored result controller is looked up only for a positive index while a base
            // controller exists. For example, 7 searches for "7", while -1 or 0 give null.
            global::Game.Controllers.Base.BattleResultController battleResult = (baseIndex > 0 && mBaseController != null) ? mBaseController.FindObj<global::Game.Controllers.Base.BattleResultController>(baseIndex.ToString()) : null;

            Singleton<UIManager>.Inst.QueueDialog(new global::Game.UIControllers.BattleReportDialog.InitData.BattleReportInitData(descr) { BattleResultController = battleResult });

            // Unlock the "bookmark" button.
            LockAllRecentAttackers(false);
            int numOfPlayers = descr.players.Length;
            int playerOutcome = 0;
            // Finds the local player by comparing each entry with USER_ID parsed as an int, which
            // throws if USER_ID is not numeric. If the local player is not in the list, no sound
            // plays.
            for (int i = 0; i < numOfPlayers; i++)
            {
                if (descr.players[i].id == int.Parse(Singleton<Config>.Inst.USER_ID))
                {
                    playerOutcome = descr.players[i].outcome;
                    playAudioForBattleOutcome(playerOutcome);
                }
            }
        }

        public void PerformBattleLogLootCheck(BattleReportDialogController controller)
        {
            // Loot is added only when a blueprint instance id was recorded, the module still
            // exists and the dialog shows the same battle as the recorded one. The stored loot is
            // cleared afterwards whether or not it was added.
            if (mLastBpInstanceId != string.Empty)
            {
                var currentModule = BaseControl.FindObj<global::Game.Controllers.Base.BlueprintController>(mLastBpInstanceId);
                if (currentModule != null && controller != null && controller.BattleId == mLastBattleId)
                {
                    controller.AddLoot(mBlueprintItem, mBlueprintNumber, currentModule);
                }
                ClearLoot();
            }
        }

        void playAudioForBattleOutcome(int outcome)
        {
            // Outcome codes: 0 plays the defeat sound and 1 the victory sound. Any other value,
            // such as 2 or -1, plays the draw sound.
            if (outcome == 0) //Defeat
            {
                Singleton<AudioEngine>.Inst.Play(Singleton<AudioEngine>.Inst.GetSoundFromBankName("uibattleslapdefeat"));
            }
            else if (outcome == 1) //Victory
            {
                Singleton<AudioEngine>.Inst.Play(Singleton<AudioEngine>.Inst.GetSoundFromBankName("uibattleslapvictory"));
            }
            else
            {
                Singleton<AudioEngine>.Inst.Play(Singleton<AudioEngine>.Inst.GetSoundFromBankName("uibattleslapdraw"));
            }
        }

        /// <summary>
        /// Locks or unlocks the bookmark functions for recent attackers in the bookmarks panel.
        /// </summary>
        public void LockAllRecentAttackers(bool locked)
        {
            // Does nothing unless the bookmarks dialog exists and is a BookmarkDialogController,
            // so the lock state is not remembered for a dialog opened later.
            var dp = BookmarksPackage;
            if (dp != null && dp.Dialog is global::Game.UIControllers.Bookmarks.BookmarkDialogController)
            {
                (dp.Dialog as global::Game.UIControllers.Bookmarks.BookmarkDialogController).SetRecentAttackersFunctionsLocked(locked);
            }
        }
    }
}
