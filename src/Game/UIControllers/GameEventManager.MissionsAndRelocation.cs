/*
 * Part of GameEventManager that handles account-linking and Google-link dialogs,
 * mission-completion events and the base-relocation flow. Server events arrive as string token
 * arrays; the Handle methods read fixed token positions and open or close dialogs through the
 * UIManager queue. Relocation runs in stages: QueryRelocate clears the /dialog.relocate context
 * and shows a RelocationBlocker before any request goes out. The Handle methods then open the main
 * relocation dialog, a failure popup or a confirmation popup, and a confirmed move sends the
 * relocate request and starts a timeout timer. Friend and alliance choices are written into the
 * /dialog.relocate context under friendsList.<id> keys, and the planets gathered along the way are
 * sent to BaseComms to be filtered. mMissionItems, mLastCompletedMission, mPlayerReloc,
 * mFriendsListBuilder and mFriendsPlanetList carry state between these calls.
 */
using Game.Comms.Base;
using Game.Comms.Framework;
using Game.Controllers;
using Game.Controllers.Base;
using Game.Entity;
using Game.UIControllers.AccountLinking;
using Game.UIControllers.PlayerFeed;
using Game.UIControllers.Relocation;
using Game.UIControllers.SpendConfirmation.InitData;
using Game.Utils;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Audio;
using Lib.Engine.Comms;
using Lib.Engine.GameData;
using Lib.Engine.UIManagement;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;

namespace Game.UIControllers
{
    public partial class GameEventManager : Singleton<GameEventManager>
    {
        /// <summary>
        /// Button handler for the account-link prompt; the pressed button is identified by its
        /// GameObject name.
        /// </summary>
        public void OnPromptAccountLinkButtonPressed(UnityEngine.GameObject go)
        {
            log.Info("OnPromptAccountLinkButtonPressed: ", go.name);
            // Only "ok" opens the linking dialog, and it passes false so the dialog opens in
            // LINK_ACCOUNT mode; any other button does nothing here.
            if (go.name == "ok")
            {
                SpawnAccountLinkingDialog(false);
            }
        }

        /// <summary>
        /// Hides the loading screen and queues the account-linking prefab at priority 4; newGame is
        /// bound into the load callback so it reaches OnAccountLinkingDialogLoaded unchanged.
        /// </summary>
        public void SpawnAccountLinkingDialog(bool newGame = false)
        {
            log.Info("SpawnAccountLinkingDialog. New Game: ", newGame);
            Singleton<RootView>.Inst.LoadingScreen.Disable();
            Singleton<UIManager>.Inst.QueueDialog("Account Linking", "GameAssets/UI/Prefabs/Desktop/AccountLinking/AccountLinkingDialog.prefab", Lib.Core.Process.Call<GameObject>.Make<bool>(OnAccountLinkingDialogLoaded, newGame), RootView.LAYER_PRIMARY_DIALOGS, 4);
        }
        /// <summary>
        /// Load callback for the account-linking prefab; it picks the dialog mode from the newGame
        /// flag bound when the dialog was queued.
        /// </summary>
        public void OnAccountLinkingDialogLoaded(UnityEngine.GameObject go, bool newGame)
        {
            log.Info("OnAccountLinkingDialogLoaded. New Game: ", newGame);
            AccountLinkingDialogController controller = go.GetComponent<AccountLinkingDialogController>();
            if (controller)
            {
                // true selects CREATE_ACCOUNT and false selects LINK_ACCOUNT, so a call from
                // OnPromptAccountLinkButtonPressed always ends in LINK_ACCOUNT.
                AccountLinkType type = newGame ? AccountLinkType.CREATE_ACCOUNT : AccountLinkType.LINK_ACCOUNT;
                controller.Init(type);
            }
            else
            {
                log.Error("OnAccountLinkingDialogLoaded. Cannot get DialogController");
            }
        }

        /// <summary>
        /// Queues the Google-only login prefab at priority 0 and binds the caller's action, so it
        /// reaches the login controller once the prefab has loaded.
        /// </summary>
        public void ShowLinkToGoogleDialog(Action callbackAfterGoogleIsPrimaryAccount)
        {
            string dialogId = "LINK_TO_GOOGLE";
            string prefabName = "UIAssets/Prefabs/Android-LoginWindowGPLonly.prefab";
            Call<UnityEngine.GameObject> d = Call<GameObject>.Make<Action>(OnShowLinkToGoogleDialogLoaded, callbackAfterGoogleIsPrimaryAccount);
            Singleton<UIManager>.Inst.QueueDialog(dialogId, prefabName, d, RootView.LAYER_PRIMARY_DIALOGS, 0);
        }

        /// <summary>
        /// Load callback for the Google login prefab; it hands the bound action to the
        /// LoginControllerGoogleOnly component.
        /// </summary>
        private void OnShowLinkToGoogleDialogLoaded(UnityEngine.GameObject dialog, Action callbackAfterGoogleIsPrimaryAccount)
        {
            LoginControllerGoogleOnly loginController = dialog.GetComponent<LoginControllerGoogleOnly>();
            if (loginController == null)
            {
                log.Error("Prefab not setup correctly");
                return;
            }
            // With a null callback the controller is left without Init, so nothing is forwarded to
            // it.
            if (callbackAfterGoogleIsPrimaryAccount != null)
            {
                loginController.Init(callbackAfterGoogleIsPrimaryAccount);
            }
        }

        /// <summary>
        /// Removes every mission notification this manager added to the HUD, then empties the list
        /// so no closed items stay referenced.
        /// </summary>
        public void RemoveMissionsFromNotifications()
        {
            for (int i = mMissionItems.Count - 1; i >= 0; i--)
            {
               HUDNotificationManager.ForceCloseItem(mMissionItems[i]);
            }
            mMissionItems.Clear();
        }

        /// <summary>
        /// Handles a mission-complete event whose tokens from index 3 onward are mission ids. On
        /// desktop each mission gets a HUD notification; on other platforms only the mission state
        /// is checked. Sound plays at most once per event, after the loop.
        /// </summary>
        public void HandleMissionComplete(string[] tokens)
        {
            // Without both the HUD notification manager and the feed manager the whole event is
            // dropped, including its sound.
            if (HUDNotificationManager != null && FeedManager != null)
            {
                bool playMissionAudio = false;
                if (Disposable.IsNullOrDisposed(Singleton<RootView>.Inst.BaseControl) == false)
                {
                    // Indices 0 to 2 are skipped; for example tokens {a, b, c, M1, M2} handle M1
                    // and then M2.
                    for (int index = 3; index < tokens.Length; index++)
                    {
                        StringBuilder eb = StringUtil.EmptyStringBuilder;
                        eb.Length = 0;

                        string missionId = tokens[index];
                        // The mission context comes from the base controller; missions that do not
                        // resolve to a context are skipped by the checks below.
                        Context missionContext = MissionsController.GetMissionContext(BaseController, missionId);

                        MissionsController owner = Singleton<RootView>.Inst.BaseControl.FindFirstObj<MissionsController>();

                        if (owner != null && missionContext != null)
                        {
                            string ownerId = owner.Id;
                            // Marks the mission as seen on the server before any UI is built for
                            // it.
                            Singleton<RootView>.Inst.BaseComms.SeeCompletedMission(ownerId, missionId);

                            if (IsDesktop == true)
                            {
                                // The notification's unique key is "Mission" followed by the id,
                                // so mission "M7" is keyed "Mission7"-style as "MissionM7".
                                string uniqueData = StringUtil.EmptyStringBuilder.Append("Mission").Append(missionId).ToString();

                                Call eventCB = null;
                                bool added = false;
                                bool instantSleep = true;
                                // Script missions shown while a tutorial is active get no click
                                // callback, are not flagged as added and go to sleep at once.
                                // Every other mission gets a click handler that runs
                                // OnMissionCompleteClick with its id.
                                if (missionId.StartsWith("SCRIPT_") == false || TutorialState == RootView.TutorialStateType.Inactive)
                                {
                                    eventCB = Call.Make<string>(OnMissionCompleteClick, missionId);
                                    added = true;
                                    instantSleep = false;
                                }

                                string missionStringKey = MissionsController.GetMissionStringKey(missionContext, missionId);

                                // Builds the localisation key "[/s.missions_<key>_name]" from the
                                // mission's string key and resolves it through the root context.
                                string nameKey = StringUtil.EmptyStringBuilder.Append("[/s.missions_").Append(missionStringKey).Append("_name]").ToString();
                                string missionName = Context.Root.Process(nameKey);

                                HUDNotificationItem notificationItem = HUDNotificationManager.AddNotification(
                                    uniqueData,
                                    "mission." + missionId,
                                    Context.Root.Process("[/s.notification_MissionComplete_upper]"),
                                    missionName,
                                    true,
                                    added,
                                    true,
                                    instantSleep,
                                    Time.time,
                                    "Base",
                                    20,
                                    eventCB,
                                    "GameAssets/UI/Prefabs/Shared/Notifications/NotificationItem.prefab",
                                    string.Empty,
                                    string.Empty,
                                    false);

                                // AddNotification can return null; only real items are kept, so
                                // RemoveMissionsFromNotifications never sees a null entry.
                                if (notificationItem != null)
                                {
                                    mMissionItems.Add(notificationItem);
                                }

                                // Sound is requested only when this mission differs from the last
                                // completed one, so two events in a row for the same id play it
                                // just once.
                                if (string.IsNullOrEmpty(mLastCompletedMission) || mLastCompletedMission != missionId)
                                {
                                    mLastCompletedMission = missionId;
                                    playMissionAudio = true;
                                }
                            }
                            else
                            {
                                // On non-desktop platforms the mission's "state" value in the
                                // owner's context decides things: a state of "claim" or "hide", or
                                // no state at all, plays no sound.
                                Context newState = owner.CurrentContext.Get(missionId);
                                string missionState = string.Empty;
                                if (newState.TryGetValue("state", out missionState) && missionState != "claim" && missionState != "hide")
                                {
                                    if (string.IsNullOrEmpty(mLastCompletedMission) || mLastCompletedMission != missionId)
                                    {
                                        mLastCompletedMission = missionId;
                                        playMissionAudio = missionState != "claim" && missionState != "hide";
                                    }
                                }
                            }
                        }
                        else if (missionContext != null)
                        {
                            if (missionId.StartsWith("SCRIPT_"))
                            {
                                if (string.IsNullOrEmpty(mLastCompletedMission) || mLastCompletedMission != missionId)
                                {
                                    mLastCompletedMission = missionId;
                                    playMissionAudio = true;
                                }
                            }
                        }
                    }
                }

                // No sound until the initial persistent events have arrived, so missions replayed
                // at startup stay silent.
                if (mInitialPersistentEventsReceived && playMissionAudio == true)
                {
                    // The sound parameters are fetched on first use and cached; the 3000 delay is
                    // set only when they are valid.
                    if(mSoundInitParams_MissionComplete == null)
                    {
                        mSoundInitParams_MissionComplete = AudioEngine.Inst.GetSoundFromBankName("uimissioncomplete", null);
                        if(mSoundInitParams_MissionComplete.IsValid == true)
                        {
                            // set delay
                            mSoundInitParams_MissionComplete.DelayIncrease = 3000;
                        }
                        else
                        {
                                log.Remote("Audio.Data.Invalid Missing Audio: uimissioncomplete", "AudioEngine.Inst.GetSoundFromBankName( uimissioncomplete, null) failed to generate SIP");
                        }
                    }
                    // Cached parameters are kept even when invalid, so each later completion skips
                    // the lookup and logs the remote error again.
                    if(mSoundInitParams_MissionComplete.IsValid == true)
                    {
                       AudioEngine.Inst.Play(mSoundInitParams_MissionComplete);
                    }
                    else
                    {
                        log.Remote("Audio.Data.Invalid Missing Audio: uimissioncomplete", "AudioEngine.Inst.GetSoundFromBankName( uimissioncomplete, null) failed to generate SIP. Inside mInitialPersistentEventsReceived && playMissionAudio block");
                    }
                }
            }
        }

        /// <summary>
        /// Returns the controller that mission missionId points at for display, or null when the
        /// base has no live MissionsController.
        /// </summary>
        public BaseGridPositionableController GetCurrentMissionTarget(string missionId)
        {
            MissionsController ownedControl = BaseController.FindFirstObj<MissionsController>();

            if (Disposable.IsAlive(ownedControl))
            {
                return ownedControl.FindShowModuleTargetController(missionId);
            }

            return null;
        }

        /// <summary>
        /// A mission counts as active when its id exists in the MissionsController's current
        /// context; with no controller the result is false.
        /// </summary>
        public bool IsMissionActive(string missionId)
        {
            MissionsController ownedControl = BaseController.FindFirstObj<MissionsController>();
            if (ownedControl == null)
            {
                return false;
            }

            return ownedControl.CurrentContext.Exists(missionId) != null;
        }

        /// <summary>
        /// Reads the server's relocation-availability tokens: [8] stuck in progress, [5] event
        /// running, [6] fleets home, [3] and [4] the instant and free timers. The checks run in
        /// that order, so for example [8]="0", [5]="0", [6]="0" gives the fleet-out failure even
        /// when timers are present.
        /// </summary>
        private void HandleShowBaseRelocate(string[] tokens) {
            if (tokens[8] == "1") // relocation stuck in progress
            {
                SpawnRelocationFailedDialog("inprogress");
            }
            else if (tokens [5] == "1") // event is running
            {
                // While an event is running, any active timed encounter with lockRelocate set to 1
                // turns the failure reason into "event"; otherwise it is "disabled".
                bool eventLock = false;
                foreach (TimedEncounter timedEncounter in Lib.Core.Utils.Singleton<RootView>.Inst.BaseControl.ForEachActiveTimedEncounter<TimedEncounter>())
                {
                    if( timedEncounter.CurrentContext.GetValueOrElse("lockRelocate", 0) == 1)
                    {
                          eventLock = true;
                          break;
                    }
                }

                if (eventLock)
                    SpawnRelocationFailedDialog("event");
                else
                    SpawnRelocationFailedDialog("disabled");
            }
            else if (tokens [6] == "0") // has fleets out, can't relocate
            {
                SpawnRelocationFailedDialog("fleetout");
            }
            else // perform base relocate
            {
                // All checks passed, so the main relocation dialog opens with token 3 as the
                // instant timer and token 4 as the free timer.
                SpawnBaseRelocationDialog(tokens [3], tokens [4]);
            }
        }

        /// <summary>
        /// Handles the server's relocation result; token 3 is "1" on success.
        /// </summary>
        public void HandleRelocateComplete(string[] tokens) {
            if (tokens[3] == "1") {

                // receive optional gateway node id to re-connect to
                if(tokens.Length >= 5)
                {
                     string gatewayNode = tokens[4];

                     log.Info("HandleRelocateComplete GatewayNode specified: ", gatewayNode);

                    if(string.IsNullOrEmpty(gatewayNode) == false)
                    {
                           GatewayConnection.SetGatewayNodeId(gatewayNode);
                           Game.Inst.ReloadGame("HandleRelocateComplete. Server Reload with NodeID:" + gatewayNode);
                           return;
                    }
                }

                // Without a gateway node the relocation plays locally through PerformRelocate.
                PerformRelocate ();
            }
            else {
                // On failure the blocker is closed, and a non-empty token 4 is passed on to the
                // action-denied handler.
                Lib.Core.Utils.Singleton<Lib.Engine.UIManagement.UIManager>.Inst.CloseDialogWithTag ("RelocationBlocker");

                if(tokens [4] != string.Empty) {
                    Lib.Core.Utils.Singleton<RootView>.Inst.HandleActionDeniedEvent(tokens [4], "-1", "-1");
                }
            }
        }

        /// <summary>
        /// Token 3 equal to "1" opens the confirmation popup; any other value closes the blocker
        /// and ends the flow.
        /// </summary>
        public void HandleRelocationConfirmation(string[] tokens) {
            if (tokens [3] == "1") {
                SpawnRelocateConfirmationDialog ();
            }
            else {
                Lib.Core.Utils.Singleton<Lib.Engine.UIManagement.UIManager>.Inst.CloseDialogWithTag ("RelocationBlocker");
            }
        }


        /// <summary>
        /// Tokens from index 2 onward are the filtered planets. Each one is appended followed by a
        /// comma, and the joined string goes to GenerateFriendsList; with fewer than three tokens
        /// nothing happens.
        /// </summary>
        public void HandleReceivedFilteredPlanetListForRelocation(string[] tokens) {
            StringBuilder eb = new StringBuilder ();
            if (tokens.Length >= 3) {
                for (int i = 2; i < tokens.Length; i ++) {
                    eb.Append(tokens [i]);
                    if (i <= tokens.Length - 1) {
                        eb.Append(",");
                    }
                }
                GenerateFriendsList (eb.ToString());
            }
        }

        /// <summary>
        /// Seeds the relocation context with a single target player, stores that player as
        /// mPlayerReloc for the main dialog, and asks the server to filter that player's location.
        /// </summary>
        public void QueryRelocate(string id, string name, string location, string level) {
            mPlayerReloc = new PlayerRelocateQuieryInstace (id, name, location, level);

            Context relocationContext = Context.Root.Get ("/dialog.relocate");

            // Starts a new friend-id builder; OnDataReturned later appends to this same builder,
            // so it must be created here first.
            mFriendsListBuilder = new StringBuilder ();

            string displayName = name;
            string friendId = id;
            string friendLocation = location;
            string friendLevel = level;

            mFriendsListBuilder.Append(friendId);
            // Underscores in the name are shown as spaces; location "0" is never added to the
            // planet list, and duplicate locations are added only once.
            relocationContext ["friendsList." + friendId + ".name"] = displayName.Replace ("_", " ");
            relocationContext ["friendsList." + friendId + ".location"] = friendLocation;
            relocationContext ["friendsList." + friendId + ".level"] = friendLevel;
            if (friendLocation != "0" && !mFriendsPlanetList.Contains(friendLocation)) {
                mFriendsPlanetList.Add (friendLocation);
            }

            relocationContext ["friendIds"] = mFriendsListBuilder.ToString();

            BaseComms.FilterFriendsPlanetsListForRelocation (mPlayerReloc.location);
        }

        /// <summary>
        /// Entry point for relocation from the UI. Outside the base view it either warns that the
        /// base is under attack or asks to return to base, re-running this method afterwards.
        /// Inside the base view it starts the server query.
        /// </summary>
        public void QueryRelocate() {
            if (Lib.Core.Utils.Singleton<RootView>.Inst.CurrentViewType != RootView.ViewType.Base) {
                if (BaseInCombat) {
                    AddPopupDialog ("buap", "/dialog.messagebox.buap", null, string.Empty, string.Empty, "UIAssets/Prefabs/UI/Popups/GenericPopupDialog.prefab", RootView.LAYER_WARNING_DIALOGS, 0);
                }
                else {
                    SpawnConfirmBaseReturnDialog(Call.Make(QueryRelocate));
                }
            }
            else {

                string rootpath = "/dialog.relocate";
                // Clears all earlier relocation data so stale friend entries or targets do not
                // carry into this attempt.
                Context.Root.ClearData (rootpath);
                // The server query runs only once the blocker prefab has loaded and been set to
                // "stage1", so the blocker is in place before any response arrives.
                Lib.Core.Utils.Singleton<Lib.Engine.UIManagement.UIManager>.Inst.QueueDialog ("RelocationBlocker", "UIAssets/Prefabs/Relocation/RelocationBlocker.prefab", Call<GameObject>.Make<Call, string>(this.OnRelocationBlockerLoaded, Call.Make (BaseComms.QueryRelocate), "stage1"),
                    RootView.LAYER_PRIMARY_DIALOGS, 6);
            }
        }

        /// <summary>
        /// Shared load callback for every RelocationBlocker; it sets the blocker to the given stage
        /// first and then runs the bound server call.
        /// </summary>
        public void OnRelocationBlockerLoaded(GameObject go, Call callback, string stage) {
            CanRelocateBlockController controller = go.GetComponent<CanRelocateBlockController>();
            Lib.Core.Utils.DebugUtils.Assert (controller != null, "OnRelocationBlockerLoaded: controller is null");
            controller.Init (stage);
            callback.Process ();
        }

        /// <summary>
        /// Parses both timers and stores them before queuing the main relocation dialog.
        /// int.TryParse writes 0 on unparsable text, so the -1 starting values do not survive a
        /// failed parse.
        /// </summary>
        public void SpawnBaseRelocationDialog(string instTimeRemaining, string freeTimeRemaining) {
            int freeTimer = -1;
            int.TryParse (freeTimeRemaining, out freeTimer);

            int instTimer = -1;
            int.TryParse (instTimeRemaining, out instTimer);

            SetRelocateFreeTimer (freeTimer);
            SetRelocateInstTimer (instTimer);

            Lib.Core.Utils.Singleton<Lib.Engine.UIManagement.UIManager>.Inst.QueueDialog ("Relocation", "UIAssets/Prefabs/Relocation/Reloc_Main.prefab", Call<GameObject>.Make(OnRelocationDialogOpen), RootView.LAYER_PRIMARY_DIALOGS, 6);
        }

        /// <summary>
        /// If QueryRelocate(id, ...) picked a target player, the dialog opens on that player in
        /// "friends" mode; otherwise it opens with defaults.
        /// </summary>
        private void OnRelocationDialogOpen(GameObject go) {
            Relocation.RelocationController controller = go.GetComponent<Relocation.RelocationController> ();
            Lib.Core.Utils.DebugUtils.Assert (controller != null, "Unable to find RelocationController");
            if (mPlayerReloc != null) {
                controller.Init (mPlayerReloc, "friends");
            }
            else {
                controller.Init ();
            }
            // The picked target is used only once, and the blocker is closed now that the main
            // dialog is showing.
            mPlayerReloc = null;
            Lib.Core.Utils.Singleton<Lib.Engine.UIManagement.UIManager>.Inst.CloseDialogWithTag ("RelocationBlocker");
        }

        /// <summary>
        /// Guests are asked to upgrade their account instead of loading friends, because the friend
        /// list is requested from the framework.
        /// </summary>
        public void SpawnRelocFriendSelector() {
            if (IsGuest()) {
                Singleton<GameEventManager>.Inst.PromptUserToUpgradeFromGuest(RootView.LAYER_TUTORIAL_SKIP);
            }
            else {
                RequestFriendsData ();
            }
        }

        /// <summary>
        /// Builds the alliance-member target list straight from local alliance data, with no
        /// framework request.
        /// </summary>
        public void SpawnRelocAllianceMemberSelector() {
            CreateAllianceMemberList ();

        }

        /// <summary>
        /// Queues the friend-selection prefab at priority 5 once friend data is ready.
        /// </summary>
        private void OnFriendDataReady() {
            Singleton<UIManager>.Inst.QueueDialog ("RelocationFriends", "UIAssets/Prefabs/Relocation/Reloc_FriendSelect.prefab", Call<GameObject>.Make(OnRelocationFriendsDialogOpen), RootView.LAYER_PRIMARY_DIALOGS, 5);
        }

        private void OnRelocationFriendsDialogOpen(GameObject go) {
            Relocation.FriendSelectionController controller = go.GetComponent<Relocation.FriendSelectionController> ();
            Lib.Core.Utils.DebugUtils.Assert (controller != null, "Unable to find FriendSelectionController");
            controller.Init ();
        }


        /// <summary>
        /// Closes the blocker and shows a priority error popup with one red "ok" button whose load
        /// callback does nothing.
        /// </summary>
        private void SpawnRelocationFailedDialog(string reason) {
            Lib.Core.Utils.Singleton<Lib.Engine.UIManagement.UIManager>.Inst.CloseDialogWithTag ("RelocationBlocker");

            GenericPopupDialogController.ButtonSetup[] buttons = new GenericPopupDialogController.ButtonSetup[1];
            buttons[0] = new GenericPopupDialogController.ButtonSetup();
            buttons[0].buttonType = GenericPopupDialogController.ButtonType.Red;
            buttons[0].label = "[/s.ok:U]";
            buttons[0].id = "ok";
            buttons[0].contextpath = string.Empty;

            // The reason is matched against the RELOCATE_FAIL_ constants; a reason that matches
            // none of them keeps the generic unavailable text.
            string errorMsg = "[/s.relocation_fail_unavailable]";
            switch (reason) {
            case RELOCATE_FAIL_INPROGRESS:
                errorMsg = "[/s.relocation_fail_inProgress]";
                break;
            case RELOCATE_FAIL_EVENT:
                errorMsg = "[/s.relocation_fail_event]";
                break;
            case RELOCATE_FAIL_FLEETOUT:
                errorMsg = "[/s.relocation_fail_fleet]";
                break;
            }

            AddPriorityErrorPopupDialog("relocateinitfail",
                                                       "[/s.relocation_fail_title]",
                                                        errorMsg,
                                                       buttons,
                                                       Lib.Core.Process.Call<UnityEngine.GameObject>.Make(delegate(UnityEngine.GameObject go)
                {
            }),
                                                        true,
                                                        false);
        }

        /// <summary>
        /// Shows the blocker in "stage2" and sends the purchase request once it has loaded.
        /// </summary>
        public void PurchaseRelocate() {
            Lib.Core.Utils.Singleton<Lib.Engine.UIManagement.UIManager>.Inst.QueueDialog ("RelocationBlocker", "UIAssets/Prefabs/Relocation/RelocationBlocker.prefab", Call<GameObject>.Make<Call, string>(this.OnRelocationBlockerLoaded, Call.Make (RelocateBase), "stage2"),
                RootView.LAYER_PRIMARY_DIALOGS, 6);
       }

        private void RelocateBase() {
            BaseComms.PurchaseRelocate ();
        }

        /// <summary>
        /// Chooses between a paid confirmation and a plain ok/cancel popup, using the timers stored
        /// in /dialog.relocate.
        /// </summary>
        private void SpawnRelocateConfirmationDialog() {
            string targetType = string.Empty;
            Context relocContext = Context.Root.Get("/dialog.relocate");

            relocContext.TryGetValue("target.type", out targetType);

            float instTimeRemaining = relocContext.GetValueOrElse("instTimeRemaining.rem", 0f);
            float relocTimeRemaining = relocContext.GetValueOrElse("freeTimeRemaining.rem", 0f);
            // The cost falls back to 1001 when the player info has no relocateCost.
            int relocCost = Context.Root.GetValueOrElse("instances.base.PlayerInfo.relocateCost", 1001);
            // Paid path: an instant timer at or below zero with a free timer still running, for
            // example instant 0 and free 3600, goes to the spend confirmation. Friend and alliance
            // targets get the "friend_coins" text.
            if (instTimeRemaining <= 0f && relocTimeRemaining > 0f)
            {
                OnRelocateWithCost(relocCost, (targetType == "friends" || targetType == "alliance") ? "[/s.relocation_are_you_sure_friend_coins]" : "[/s.relocation_are_you_sure_random_coins]");
                return;
            }

            string errorMessage = "[/s.relocation_are_you_sure_random]";

            if (targetType == "friends" || targetType == "alliance")
            {
                errorMessage = "[/s.relocation_are_you_sure_friend]";

                // Only the friend text is processed against the relocation context, so its
                // placeholders resolve from that context; the random text is passed as a key.
                errorMessage = relocContext.Process(errorMessage);
            }

            GenericPopupDialogController.ButtonSetup[] buttons = new GenericPopupDialogController.ButtonSetup[2];
            buttons[0] = new GenericPopupDialogController.ButtonSetup();
            buttons[0].buttonType = GenericPopupDialogController.ButtonType.GenBlue;
            buttons[0].label = "[/s.ok:U]";
            buttons[0].id = "ok";


            buttons[1] = new GenericPopupDialogController.ButtonSetup();
            buttons[1].buttonType = GenericPopupDialogController.ButtonType.GenBlue;
            buttons[1].label = "[/s.contextbutton_cancel:U]";
            buttons[1].id = "cancel";
            // Cancel is the back-button default, so backing out closes the blocker through
            // OnRelocateConfirmLoaded.
            buttons[1].isBackButtonDefault = true;

            AddPopupDialog("relocateconfirm",
                                                       "[/s.relocation_confirm_title]",
                                                        errorMessage,
                                                       buttons,
                                                        Call<GameObject>.Make(OnRelocateConfirmLoaded),
                                                        true,
                                                        false,
                                                        "UIAssets/Prefabs/UI/Popups/GenericPopupDialog.prefab",
                                                        RootView.LAYER_WARNING_DIALOGS,
                                                        0,
                                                        string.Empty);
        }

        /// <summary>
        /// Queues a spend confirmation tied to the open "Relocation" dialog. If that dialog is not
        /// open, nothing is queued.
        /// </summary>
        private void OnRelocateWithCost(int cost, string relocType)
        {
            Lib.Engine.UIManagement.DialogPackage package = Singleton<UIManager>.Inst.GetDialogPackageWithTag("Relocation");

            GameObject relocationDialog = null;
            if(package != null)
            {
                relocationDialog = package.DialogObj;

                Singleton <UIManager>.Inst.QueueDialog(new SpendConfirmInitData(cost,
                                                          Call.Make(OnConfirmRelocationWithCost),
                                                          relocationDialog,
                                                          "relocate")
                                        {
                                            TitleTextOverride = "[/s.relocation_confirm_title]",
                                              BodyTextOverride = relocType,
                                              HideDisableCheckbox = true,
                                              OnCancel = Call.Make(OnCancelRelocation),
                                              AlwaysShow = true
                                            }
                                        );
            }
        }

        /// <summary>
        /// Confirmed paid relocation: it moves the blocker to "stage3" or closes it, sends the
        /// request and starts the timeout. The steps match the "ok" branch of
        /// OnRelocateConfirmLoaded.
        /// </summary>
        private void OnConfirmRelocationWithCost()
        {
            Lib.Engine.UIManagement.DialogPackage package = Singleton<UIManager>.Inst.GetDialogPackageWithTag("RelocationBlocker");

            // Only a blocker that is still a CanRelocateBlockController is moved on to "stage3";
            // otherwise the tag is closed.
            if (package != null && package.Dialog is CanRelocateBlockController)
                (package.Dialog as CanRelocateBlockController).Init("stage3");
            else
                Singleton<UIManager>.Inst.CloseDialogWithTag("RelocationBlocker");

            string friendId = string.Empty;
            string friendLocation = string.Empty;
            Context relocationContext = Context.Root.Get("/dialog.relocate");
            string relocationType = "random";

            relocationContext.TryGetValue("target.type", out relocationType);
            relocationContext.TryGetValue("target.id", out friendId);
            relocationContext.TryGetValue("target.location", out friendLocation);

            // A "random" target relocates randomly; any other target type sends the stored target
            // id and location.
            if (relocationType == "random")
            {
                BaseComms.RelocateRandom();
            }
            else
            {
                DebugUtils.Assert(friendId != "-1", "Friend ID is invalid");
                BaseComms.Relocate(friendId, friendLocation);
            }

            // The timeout starts after the request is sent, so a missing server reply does not
            // leave the blocker waiting forever.
            SetRelocateTimeoutTimer(RELOCATE_TIMEOUT_DELAY);
        }

        private void OnCancelRelocation()
        {
            Singleton<UIManager>.Inst.CloseDialogWithTag("RelocationBlocker");
        }

        /// <summary>
        /// Button callback for the plain confirmation popup, identified by GameObject name. "ok"
        /// sends the relocation; any other button closes the blocker.
        /// </summary>
        private void OnRelocateConfirmLoaded(UnityEngine.GameObject go)
        {
            if (go.name == "ok")
            {
                Lib.Engine.UIManagement.DialogPackage package = Singleton<UIManager>.Inst.GetDialogPackageWithTag("RelocationBlocker");

                if (package != null && package.Dialog is CanRelocateBlockController)
                    (package.Dialog as CanRelocateBlockController).Init("stage3");
                else
                    Singleton<UIManager>.Inst.CloseDialogWithTag("RelocationBlocker");

                string friendId = string.Empty;
                string friendLocation = string.Empty;
                Context relocationContext = Context.Root.Get("/dialog.relocate");
                string relocationType = "random";

                relocationContext.TryGetValue("target.type", out relocationType);
                relocationContext.TryGetValue("target.id", out friendId);
                relocationContext.TryGetValue("target.location", out friendLocation);

                if (relocationType == "random")
                {
                    BaseComms.RelocateRandom();
                }
                else
                {
                    DebugUtils.Assert(friendId != "-1", "Friend ID is invalid");
                    BaseComms.Relocate(friendId, friendLocation);
                }

                SetRelocateTimeoutTimer(RELOCATE_TIMEOUT_DELAY);
            }
            else
            {
                Singleton<UIManager>.Inst.CloseDialogWithTag("RelocationBlocker");
            }
        }

        /// <summary>
        /// Plays the local relocation: it updates chat for the home planet, switches to no view and
        /// then back to the base view, closes player settings and queues the relocation video.
        /// </summary>
        public void PerformRelocate() {
            Singleton<RootView>.Inst.ChatController.UpdateForRelocate(Singleton<RootView>.Inst.HomePlanet);
            // Requesting the None view before the base view forces the base view to load again.
            Singleton<RootView>.Inst.RequestView(RootView.ViewType.None, null, null);

            Singleton<RootView>.Inst.RequestBaseView(null, null, null);
            Singleton<UIManager>.Inst.CloseDialogWithTag("PlayerSettings");
            Lib.Core.Utils.Singleton<Lib.Engine.UIManagement.UIManager>.Inst.QueueDialog ("RelocationVid", "UIAssets/Prefabs/Relocation/RelocationVideo.prefab", Call<GameObject>.Make(OnRelocateAnimationLoad), RootView.LAYER_PRIMARY_DIALOGS, 1);
        }

        private void OnRelocateAnimationLoad(GameObject go) {
            RelocationVideo video = go.GetComponent<RelocationVideo> ();
            Lib.Core.Utils.DebugUtils.Assert (video != null, "Unable to find component: RelocationVideo");
            video.Init ();
        }

        /// <summary>
        /// Asks the framework for the friend list; the reply goes to OnFriendListRequestComplete.
        /// </summary>
        private void RequestFriendsData() {
            Lib.Core.Utils.DebugUtils.Assert (!(FrameworkComms == null), "Framework comms is null while requesting friends data");
            if (FrameworkComms != null) {
                FrameworkComms.GetFriendsData (Call<FrameworkResponse>.Make(OnFriendListRequestComplete));
            }
        }

        /// <summary>
        /// Collects the ids of accepted or requested social friends as a comma list and asks for
        /// each one's name, planet (metaId) and level.
        /// </summary>
        private void RequestSocialFriendsData()
        {
            List<Controllers.Social.SocialFriendship> friendships = Singleton<RootView>.Inst.SocialFriendsController.Friendships;

            string ids = string.Empty;

            foreach(Controllers.Social.SocialFriendship friend in friendships)
            {
                if (friend.IsAccepted || friend.IsRequested)
                {
                    // Each id is added after a comma, for example ",12,34", and the leading comma
                    // is trimmed before the request, giving "12,34".
                    ids = StringUtil.EmptyStringBuilder.Append(ids).Append(',').Append(friend.PlayerId).ToString();
                }
            }

            // With no such friends, no request is sent and OnDataReturned is never reached.
            if (ids != string.Empty)
            {
                string gameInfo =
                    StringUtil.EmptyStringBuilder
                    .Append("playerName").Append(',')
                    .Append("metaId").Append(',')
                    .Append("playerLevel").ToString();

                GameInfoRequestManager.Inst.RequestGameInfo(ids.TrimStart(','), gameInfo, GameInfoRequestManager.Inst.CreateResponseCallback(OnDataReturned), new GameInfoResponse<PlayerGameInfo>());
            }
        }

        /// <summary>
        /// Adds each returned player to the shared friend list and context, then filters the
        /// planets gathered so far or warns that there are no allies.
        /// </summary>
        private void OnDataReturned(IGameInfoResponse responseData)
        {
            Context relocationContext = Context.Root.Get("/dialog.relocate");

            foreach (string id in responseData.PlayerIds)
            {
                Dictionary<string, object> data = responseData.GetPlayerData(id);

                string displayName = data["playerName"].ToString();
                string friendId = id;
                string friendLocation = data["metaId"].ToString();
                string friendLevel = data["playerLevel"].ToString();

                // Appends to mFriendsListBuilder, so that builder must already exist; a comma is
                // added only when it already holds an id.
                if (mFriendsListBuilder.Length > 0)
                {
                    mFriendsListBuilder.Append(",");
                }

                mFriendsListBuilder.Append(friendId);
                relocationContext["friendsList." + friendId + ".name"] = displayName.Replace("_", " ");
                relocationContext["friendsList." + friendId + ".location"] = friendLocation;
                relocationContext["friendsList." + friendId + ".level"] = friendLevel;
                if (friendLocation != "0" && !mFriendsPlanetList.Contains(friendLocation))
                {
                    mFriendsPlanetList.Add(friendLocation);
                }

                // friendIds is rewritten after every player, so it always holds the full list so
                // far.
                relocationContext["friendIds"] = mFriendsListBuilder.ToString();
            }

            // mFriendsPlanetList may also hold planets added earlier by QueryRelocate, so a
            // non-empty list can come from either source.
            if (mFriendsPlanetList.Count > 0)
            {
                BaseComms.FilterFriendsPlanetsListForRelocation(string.Join(",", mFriendsPlanetList.ToArray()));
            }
            else
            {
                SpawnNoAlliesWarningDialog();
            }
        }

        /// <summary>
        /// Forwards the friend ids received from Game Center to the framework, which replies
        /// through the same friend-list callback.
        /// </summary>
        private void OnGetGameCenterFriendIDs(string param) {
            log.Info("Received friends list from GameCenter. Forwarding to Framework: ", param);
            if (FrameworkComms != null) {
                FrameworkComms.PostFriendsData (param, Call<FrameworkResponse>.Make(OnFriendListRequestComplete));
            }
            else {
                log.Error("Framework not available to PostFriendsData");
            }
        }

        /// <summary>
        /// Builds the relocation target list from alliance members into a fresh builder and planet
        /// list, independent of the friend-list fields.
        /// </summary>
        private void CreateAllianceMemberList() {
            StringBuilder eb = new StringBuilder ();
            Context relocateContext = Context.Root.Get ("/dialog.relocate");
            List<string> planetList = new List<string> ();

            List<global::Game.Controllers.Alliance.AllianceMemberController> members = Enumerable.ToList<global::Game.Controllers.Alliance.AllianceMemberController> (this.AllianceController.FindAllObjectsOf<global::Game.Controllers.Alliance.AllianceMemberController> ());
            for(int i = 0; i < members.Count; i ++) {
                global::Game.Controllers.Alliance.AllianceMemberController memberController = members [i];
                string memberId = memberController.PlayerId;
                // The local player is left out, and only members with culled equal to 0 and both a
                // name and a location are listed.
                if (memberId != Config.Inst.USER_ID) {
                    Context memberContext = memberController.CurrentContext;

                    int culled = 1;
                    if (memberContext.TryGetValue ("culled", out culled) && culled == 0) {
                        string memberName = null;
                        if (memberContext.TryGetValue ("name", out memberName)) {
                            string memberLocation;
                            if (memberContext.TryGetValue ("location", out memberLocation)) {
                                string memberLevel = memberController.Level.ToString();

                                if (eb.Length > 0) {
                                    eb.Append(",");
                                }
                                eb.Append(memberId.ToString());
                                relocateContext["friendsList." + memberId.ToString() + ".name"] = memberName.Replace("_", " ");
                                relocateContext["friendsList." + memberId.ToString() + ".location"] = memberLocation;
                                relocateContext["friendsList." + memberId.ToString() + ".level"] = memberLevel;
                                // Location "0" is not sent for filtering, and shared locations are
                                // added once.
                                if (memberLocation != "0" && !planetList.Contains(memberLocation)) {
                                    planetList.Add(memberLocation);
                                }
                            }
                        }
                    }
                }
            }

            // friendIds is written even when empty, replacing any earlier friend list in the
            // context.
            relocateContext ["friendIds"] = eb.ToString();

            // At least one planet sends the filter request; otherwise the no-allies warning is
            // shown.
            if (planetList.Count > 0) {
                BaseComms.FilterFriendsPlanetsListForRelocation (string.Join(",", planetList.ToArray ()));
            }
            else {
                SpawnNoAlliesWarningDialog();
            }
        }
    }
}
