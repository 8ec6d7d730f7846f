/*
 * Part of the game-wide event manager that joins server responses to dialogs and HUD
 * notifications. A relocate-to-friend flow parses the friend list into the "/dialog.relocate"
 * context and collects friend planets. It then hands off to a social check or a server-side planet
 * filter, whose result reaches GenerateFriendsList to decide between relocating and a warning.
 * Three relocation countdowns run as scheduled ProgressProcess instances held in fields. Battle
 * alerts are tracked per fleet id in mBattleItems, the alliance dialog is kept in mAllianceUI
 * while open, and most popups go through the AddPopupDialog family, which wraps
 * UIManager.QueueDialog.
 */
using Lib.Core.Process;
using Lib.Engine.UIManagement;
using Lib.Engine.Event;
using Lib.Engine.GameData;
using MiniJSON;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Lib.Core.Utils;
using Game.Entity;
using Game.UIControllers.PlayerFeed;
using Game.Controllers;
using Game.Comms;
using Game.Comms.Base;
using Game.UIControllers.WhatsNew;
using Game.Controllers.Base;
using Lib.Core.Logging;
using Game.Comms.Framework;
using Game.UIControllers.GenericPopup;
using Game.Controllers.Alliance;
using Game.UIControllers.AllianceDialog;
using Game.UIControllers.AllianceInfoDialog;
using UnityEngine;
using Game.UIControllers.Relocation;
using Game.UIControllers.CancelProcessConfirmationDialog;

// Handles events that require both server comms and UI popups/notifications. Leans heavily towards event passing, so engine code may also handle this.
// Given the number of needed game events, this class should not create events that can be generic. GameEvents should be a location for event hooks specific to this game.

namespace Game.UIControllers
{
	public partial class GameEventManager : Singleton<GameEventManager> 
	{
		/// <summary>
		/// Spawns the no allies warning dialog.
		/// </summary>
		private void SpawnNoAlliesWarningDialog() {
			// Positional (callback, true, false) selects the first AddPopupDialog overload, so
			// this popup is dismissable and the empty callback does nothing when it loads.
			AddPopupDialog("noalliesavail", "[/s.no_allies_added]", "[/s.no_allies_added_details]", new GenericPopupDialogController.ButtonSetup[] { new GenericPopupDialogController.ButtonSetup() { buttonType = GenericPopupDialogController.ButtonType.GenBlue, label = "[/s.ok:U]", id = "ok" } }, Call<GameObject>.Make((GameObject go) => { /* do nothing */ }), true, false);
		}

		/// <summary>
		/// Parses the server friend list, records each friend under "friendsList.&lt;userid&gt;" in
		/// the relocate dialog context, and chooses the next relocation step.
		/// </summary>
		private void OnFriendListRequestComplete(FrameworkResponse friendData)
        {
            // A new builder is made for each response, so "friendIds" only ever holds ids from the
            // latest list.
            mFriendsListBuilder = new StringBuilder();

			Context context = Context.Root.Get("/dialog.relocate");
			// The planet list is shared state and is emptied first so planets from an earlier
			// response never reach the filter.
			mFriendsPlanetList.Clear();

			if(friendData.Successful && !string.IsNullOrEmpty(friendData.Data)) {

				log.Info ("Friends List Request Complete: ", friendData.Data);

				Dictionary<string, System.Object> dictionary = Json.Deserialize(friendData.Data) as Dictionary<string, System.Object>;
				// Assumes the payload deserialized to a JSON object; a "friends" key that is
				// missing or not an array leaves friendIds unset but still runs the branch below.
				if(dictionary.ContainsKey("friends")) {

					System.Object friends = dictionary["friends"];
					if(friends is List<object>) {

						List<System.Object> friendsList = friends as List<System.Object>;
						string nickname = string.Empty;
						string userid = string.Empty;
						string loc = string.Empty;
						string lvl = string.Empty;

						// Example: [{userid "7", location "12"}, {userid "9", location "0"}] gives
						// friendIds "7,9" and a planet list of just "12".
						for (int i = 0; i < friendsList.Count; i++) {

							System.Object friend = friendsList[i];
							if(friend is Dictionary<string, System.Object>) {

								Dictionary<string, System.Object> currentFriend = friend as Dictionary<string, System.Object>;
								// Each friend entry must carry all four keys; indexing a missing
								// key throws instead of skipping the friend.
								nickname = currentFriend["nickname"].ToString();
								userid = currentFriend["userid"].ToString();
								loc = currentFriend["location"].ToString();
								lvl = currentFriend["level"].ToString();

								mFriendsListBuilder.Append(userid.ToString());

								// The comma goes in only before entries that are not last, so a
								// well-formed list gets no trailing separator.
								if(i < friendsList.Count-1) {
									mFriendsListBuilder.Append(",");
								}

								// Underscores in nicknames are shown as spaces, while the raw user
								// id stays the key segment.
								context["friendsList."+userid.ToString()+".name"] = nickname.Replace ("_", " ");
								context["friendsList." + userid.ToString()+".location"] = loc;
								context["friendsList." + userid.ToString()+".level"] = lvl;

								// Location "0" is never sent to the planet filter, and each planet
								// is listed once however many friends live on it.
								if (loc != "0" && !mFriendsPlanetList.Contains (loc)){
									mFriendsPlanetList.Add (loc);
								}
							}
						}

						// GenerateFriendsList later reads this value back and overwrites it with
						// the filtered ids.
						context["friendIds"] = mFriendsListBuilder.ToString();
					}
				}

				// If we have friends, use the social friends controller to verify they are from the correct 
				// platform (i.e. Facebook), otherwise we can simply run the reloc.
				if (RootView.Inst.SocialFriendsController.Friendships.Count > 0) {
					// Known social friendships take precedence; otherwise the collected planets go
					// to the server filter, and with neither the flow ends with an empty list.
					RequestSocialFriendsData ();
				} else if (mFriendsPlanetList.Count > 0) {
					// Planets are sent as one comma-joined string, for example "12,30".
					BaseComms.FilterFriendsPlanetsListForRelocation (string.Join (",", mFriendsPlanetList.ToArray ()));
				} else {
					// An empty string is the sentinel GenerateFriendsList treats as "no eligible
					// friend".
					GenerateFriendsList (string.Empty);
				}
				
			} else if(!friendData.Successful) {
				// On failure nothing is written beyond the cleared planet list, and no dialog is
				// shown.
				log.Warn("Friend relocate data load failed.");
			} else{
				log.Warn ("Friend relocate data marked as successful, but data was empty or null");
			}
		}


		/// <summary>
		/// The Conditional attribute removes every call to this method unless UNITY_EDITOR is
		/// defined.
		/// </summary>
		[System.Diagnostics.Conditional("UNITY_EDITOR")]
		private void DEBUGLoadDummyFriendData() {
		}

		/// <summary>
		/// Keeps only the friends whose stored location appears in the comma-separated planet list,
		/// then either runs the relocation or warns.
		/// </summary>
		private void GenerateFriendsList(string planetIdList)
        {
			// An empty list means no friend is on an eligible planet; only the generic warning is
			// shown and any pending relocation is abandoned.
			if (planetIdList == string.Empty) {
				// Clearing the pending relocation here means a later filter result cannot start
				// it.
				mPlayerReloc = null;
				SpawnNoFriendsWarningDialog("[/s.no_friends_added]", "[/s.no_friends_added_details]");
				return;
			}

			string[] planetArray = planetIdList.Split(',');

			Context context = Context.Root.Get("/dialog.relocate");

			string userIds = string.Empty;
			// Reads back the ids written by OnFriendListRequestComplete; the two methods share
			// data only through this context.
			context.TryGetValue ("friendIds", out userIds);

			string[] userIdArray = userIds.Split (',');
			List<string> userScrubbedList = new List<string>();

			// Example: planets "12,30" with friends 7 at "12" and 9 at "0" leaves "7". A friend is
			// added once for each matching entry, so a planet repeated in the list adds that
			// friend twice.
			for (int i = 0; i < userIdArray.Length; i++) {
				
				string ofPlanetId = string.Empty;
				string currentUser = userIdArray[i];
				context.TryGetValue ("friendsList."+currentUser+".location", out ofPlanetId);

				for (int j = 0; j < planetArray.Length; j++) {
				
					// if user currently located on planet that is in "friend check" list
					if(ofPlanetId == planetArray[j]) {
				
						// add user to userScrubbedList
						userScrubbedList.Add(currentUser);
					}
				}
			}

			// final builder
			string final = string.Join(",", userScrubbedList.ToArray());
			// The relocate dialog sees only the filtered ids from here on.
			context ["friendIds"] = final;

			// With no pending relocation, the result only feeds the friend picker or shows the
			// default warning.
			if (mPlayerReloc == null) {

				if (userScrubbedList.Count > 0) {
					
					OnFriendDataReady ();

				} else {
					SpawnNoFriendsWarningDialog();
				}
				
			} else {
				// With a pending relocation, matching friends start it now; otherwise it is
				// dropped and the relocation-specific warning is shown.
				if (userScrubbedList.Count > 0) {

					// If we have the reloc instance, kick it off now.
					QueryRelocate ();

				} else {
					mPlayerReloc = null;
					SpawnNoFriendsWarningDialog ("[/s.relocation_friend_title]", "[/s.dialog_rlff_message]");
				}
			}
		}

        /// <summary>
        /// Spawns the no friends warning dialog. If utilized in the light coding style with the "title" and "message" parameters, they should contain the appropriate "[/s.xxx]" syntax for lookup in the text windows.
        /// </summary>
		private void SpawnNoFriendsWarningDialog(string title = "[/s.no_friends_added]", string message = "[/s.no_friends_added_details]") 
		{
			// Positional (callback, true, false) selects the first overload, so the popup is
			// dismissable.
			AddPopupDialog("nofriendsavail", title, message,
                new GenericPopupDialogController.ButtonSetup[]
                { new GenericPopupDialogController.ButtonSetup() { buttonType = GenericPopupDialogController.ButtonType.GenBlue, label = "[/s.ok:U]", id = "ok" } },
                Call<GameObject>.Make((GameObject go) => { /* do nothing */ }), true, false);
		}


		/// <summary>
		/// Sets the free relocate timer, and kicks of the 'tick tock'.
		/// </summary>
		/// <param name="duration">Duration.</param>
        private void SetRelocateFreeTimer(int duration) 
		{
			// The old process is disposed and cleared before the recursive call, which then takes
			// the else branch, so only one free timer is ever held.
			if (mRelocateFreeProcess != null)
			{
				mRelocateFreeProcess.Dispose();
				mRelocateFreeProcess = null;
				SetRelocateFreeTimer (duration);
			}
			else
			{
				// Set up the free time callback process
				Context ctx = Context.Root.Get ("/dialog.relocate.freeTimeRemaining");

				// When the absolute path lookup fails, the child is looked up from the relocate
				// dialog context.
				if (ctx == null) {
					Context workaround = Context.Root.Get ("/dialog.relocate");
					ctx = workaround.Get ("freeTimeRemaining");
				} 
					

				ProgressProcess process = new ProgressProcess();
				// The completion callback and the context node go to the process, which is then
				// registered with the scheduler to advance.
				process.Init(Call.Make(OnRelocateFreeTimerComplete), duration, 0, ctx);
				mRelocateFreeProcess = process;
				Scheduler.Inst.Register(mRelocateFreeProcess);
			}
		}

		/// <summary>
		/// Tick tock complete. If the single reloc screen is open, we need to update the context to reflect button changes.
		/// </summary>
		private void OnRelocateFreeTimerComplete()
		{			
			// The relocation screen is refreshed only if it is open and its dialog is a
			// RelocationController, so button states match the expired timer.
			DialogPackage pack = UIManager.Inst.GetDialogPackageWithTag("Relocation");
			if (pack != null && pack.Dialog != null && pack.Dialog is RelocationController) {
				(pack.Dialog as RelocationController).UpdateContext ();
			}

			// Clearing the field lets the next SetRelocateFreeTimer call build a fresh process
			// instead of replacing this one.
			if (mRelocateFreeProcess != null)
			{
				mRelocateFreeProcess.Dispose();
				mRelocateFreeProcess = null;
			}
		}


		/// <summary>
		/// Sets the inst relocate timer.
		/// </summary>
		/// <param name="duration">Duration.</param>
		private void SetRelocateInstTimer(int duration) 
		{
			// If the single reloc screen is open, we need to update the context to reflect button changes.
			DialogPackage pack = UIManager.Inst.GetDialogPackageWithTag("Relocation");
			// Unlike the free timer, this refreshes the open relocation screen when the timer
			// starts as well as when it ends.
			if (pack != null && pack.Dialog is RelocationController) {
				(pack.Dialog as RelocationController).UpdateContext ();
			}
				
			// Same replace-by-recursion pattern as the free timer: dispose, null, then rebuild
			// through the else branch.
			if (mRelocateInstProcess != null)
			{
				mRelocateInstProcess.Dispose();
				mRelocateInstProcess = null;
				SetRelocateInstTimer (duration);
			}
			else
			{
				// Set up the inst time callback process
				Context ctx = Context.Root.Get ("/dialog.relocate.instTimeRemaining");

				// Same fallback as the other timers: resolve "instTimeRemaining" as a child of the
				// relocate dialog context.
				if (ctx == null) {
					Context workaround = Context.Root.Get ("/dialog.relocate");
					ctx = workaround.Get ("instTimeRemaining");
				} 

				ProgressProcess process = new ProgressProcess();
				// Completion runs OnRelocateInstTimerComplete, which refreshes the screen and
				// releases this process.
				process.Init(Call.Make(OnRelocateInstTimerComplete), duration, 0, ctx);
				mRelocateInstProcess = process;
				Scheduler.Inst.Register(mRelocateInstProcess);

			}
		}

		/// <summary>
		/// Tick tock complete. If the single reloc screen is open, we need to update the context to reflect button changes.
		/// </summary>
		private void OnRelocateInstTimerComplete()
		{			
			DialogPackage pack = UIManager.Inst.GetDialogPackageWithTag("Relocation");
			// The refresh is skipped when no relocation dialog is open; the process is released
			// either way.
			if (pack != null && pack.Dialog != null && pack.Dialog is RelocationController) {
				(pack.Dialog as RelocationController).UpdateContext ();
			}

			// Nulling the field lets the next SetRelocateInstTimer call build a fresh process.
			if (mRelocateInstProcess != null)
			{
				mRelocateInstProcess.Dispose();
				mRelocateInstProcess = null;
			}
		}


		/// <summary>
		/// Sets the relocate timeout timer.
		/// </summary>
		/// <param name="duration">Duration.</param>
		private void SetRelocateTimeoutTimer(int duration) 
		{
			// A running timeout is restarted with the new duration on the same process rather than
			// replaced.
			if (mRelocateTimeOutProcess != null)
			{
				mRelocateTimeOutProcess.Reset(duration);
			}
			else
			{
				// Set up the timeout callback process
				Context ctx = Context.Root.Get ("/dialog.relocate.timeoutTimeRemaining");

				// Resolves "timeoutTimeRemaining" from the parent relocate context when the full
				// path is not found.
				if (ctx == null) {
					Context workaround = Context.Root.Get ("/dialog.relocate");
					ctx = workaround.Get ("timeoutTimeRemaining");
				} 

				ProgressProcess process = new ProgressProcess();
				// The timeout's completion closes the relocation blocker dialog.
				process.Init(Call.Make(OnRelocateTimeOutTimerComplete), duration, 0, ctx);
				mRelocateTimeOutProcess = process;
				Scheduler.Inst.Register(mRelocateTimeOutProcess);
			}
		}

		/// <summary>
		/// Tick tock complete.
		/// </summary>
		private void OnRelocateTimeOutTimerComplete()
		{			
			// Close any existing relocation blocker dialog.
			UIManager.Inst.CloseDialogWithTag ("RelocationBlocker");

			// This handler also unregisters the process from the scheduler before disposing it,
			// which the free and inst handlers do not do.
			if (mRelocateTimeOutProcess != null)
			{
				Scheduler.Inst.Unregister(mRelocateTimeOutProcess);
				mRelocateTimeOutProcess.Dispose();
				mRelocateTimeOutProcess = null;
			}
		}

		/// <summary>
		/// Shows the forced-relocation popup with the clicked id inserted into the message text.
		/// </summary>
		private void OnForcedRelocateNoteClick(string id)
        {
            // The id is stored as "name" in the feed builder context so the message template below
            // can substitute it.
            Context context = Context.Root.Get("dialog.notificationController.feedBuilder");
            context["name"] = id;

            GenericPopupDialogController.ButtonSetup[] buttonList = new GenericPopupDialogController.ButtonSetup[] {
				new GenericPopupDialogController.ButtonSetup
				{
					buttonType = GenericPopupDialogController.ButtonType.GenBlue,
                    label = "[/s.ok:U]",
					id = "ok",
                    contextpath = string.Empty
				} };

            // Six arguments select the first overload, with no callback and dismissable set to
            // false.
            AddPopupDialog("ForcedRelocate",
                "[/s.notification_forcedrelocate_upper:U]",
                context.Process("[/s.forcedrelocationpopup]"),
                buttonList,
                null,
                false
                );
        }

		/// <summary>
		/// Queues the What's New dialog unless one is already open or queued under its tag, so
		/// repeated calls are ignored.
		/// </summary>
		public void SpawnWhatsNewDialog(string id, bool isPlayerSolicit)
		{
			// A player-requested opening uses layer 50 with sub-priority 0; any other opening uses
			// layer 1 with sub-priority 5.
			int layer = isPlayerSolicit ? 50 : 1;
			int subPri = isPlayerSolicit ? 0 : 5;

			DialogPackage dialogPackage = Lib.Engine.UIManagement.UIManager.Inst.GetDialogPackageWithTag("WhatsNew");
			if(dialogPackage == null)
			{
				// The id is bound into the load callback so the dialog can be set up once its
				// prefab exists.
				UIManager.Inst.QueueDialog("WhatsNew", "UIAssets/Prefabs/WhatsNew/WhatsNewDlg_FullScr.prefab", Call<GameObject>.Make<string>(OnWhatsNewDialogLoad, id), layer, subPri);
			}
		}

		public void OnWhatsNewDialogLoad(GameObject obj, string id)
		{
			// If the loaded object has no WhatsNewController, the dialog opens without being set
			// up.
			WhatsNewController whatsNewController = obj.GetComponent<WhatsNewController>();
			if(whatsNewController != null)
			{
				whatsNewController.Init(id);
			}
		}

        /// <summary>
        /// Creates an HUD notificaiton that informs the player that their base is under attack. The notif is sticky
        /// and will not be dismissed by player
        /// </summary>
        public void CreateBaseBattleNotification(Call onNotifClick)
        {
            // The close handler is removed from the previous notification so closing an old item
            // does not run the dismiss logic for the new one.
            if (mBaseBattleHudNotification != null)
            {
                mBaseBattleHudNotification.OnClose -= OnBattleNotificationDismiss;
            }

            // The new item replaces the field even if it is null, in which case no handler is
            // attached.
            mBaseBattleHudNotification = HUDNotificationManager.AddNotification("Battle", "baseUnderAttack",
                Context.Root.Process("[/s.notification_BaseUnderAttack_upper]"), string.Empty, false, false, false, true,
                Time.time, "Planet,Combat,Sector,CombatReplay", 10, onNotifClick,
                "GameAssets/UI/Prefabs/Shared/Notifications/NotificationItemBCombat.prefab");

            if (mBaseBattleHudNotification != null)
            {
                mBaseBattleHudNotification.OnClose += OnBattleNotificationDismiss;
            }
        }

        /// <summary>
        /// Force-closes the current base-battle item but leaves the field set; a later
        /// CreateBaseBattleNotification detaches from it.
        /// </summary>
        public void CloseBaseBattleNotification()
        {
            if (mBaseBattleHudNotification != null)
            {
                HUDNotificationManager.ForceCloseItem(mBaseBattleHudNotification);
            }
        }

		/// <summary>
		/// Creates one HUD battle alert per fleet id and, when a full-screen dialog hides the map
		/// views, also offers a popup to join the fight.
		/// </summary>
		public void BattleInitiated(string fleetName, string fleetId)
		{
			// A repeat call for a fleet that already has an alert does nothing, including no
			// popup.
			if(mBattleItems.ContainsKey (fleetId))
				return;

            HUDNotificationItem notificationItem = HUDNotificationManager.AddNotification("Battle", fleetName,
                Context.Root.Process("[/s.notification_FleetInCombat_upper]"), fleetName, true, false, true, true, Time.time,
                "Base,Sector,Planet,BaseCombat,Combat,CombatReplay", 11,
                Call.Make<string>(RootView.Inst.OnCombatAlertClick, fleetId),
                "GameAssets/UI/Prefabs/Shared/Notifications/NotificationItemFCombat.prefab");

            // A null item is not stored, so a later call for the same fleet tries again.
            if (notificationItem != null)
				mBattleItems.Add (fleetId, notificationItem);

			if (UIManager.Inst.IsFullScreenDialogOpen())
			{
				// The popup is offered only while the current view is Base, Planet or Sector.
				if (CurrentViewType == RootView.ViewType.Base || CurrentViewType == RootView.ViewType.Planet || CurrentViewType == RootView.ViewType.Sector)
				{
					GenericPopupDialogController.ButtonSetup[] buttonList = new GenericPopupDialogController.ButtonSetup[] {
                        new GenericPopupDialogController.ButtonSetup { buttonType = GenericPopupDialogController.ButtonType.GenBlue, id = "ok", label = "[/s.dialog_fleetbattle_join]" },
                        new GenericPopupDialogController.ButtonSetup { buttonType = GenericPopupDialogController.ButtonType.GenBlue, label = "[/s.dialog_fleetbattle_ignore]", id = "cancel" }
                    };

                    // Title and message are resolved against this fleet's instance context; the
                    // confirm callback receives the fleet id.
                    Context cbContext = Context.Root.Get("instances.base." + fleetId);
                    AddPriorityErrorPopupDialog("FleetInCombat" + fleetId, cbContext.Process("[/s.dialog_fleetbattle_title]"), cbContext.Process("[/s.dialog_fleetbattle_message]"),
                        buttonList, Call<GameObject>.Make<string>(RootView.Inst.OnFleetCombatJoinConfirm, fleetId), true, false);
				}
			}
		}

		/// <summary>
		/// Closes the fleet's HUD alert and its join popup and forgets the fleet, so a new battle
		/// can alert again.
		/// </summary>
		public void BattleEnd(string fleetId)
		{
			if(mBattleItems.ContainsKey(fleetId))
			{
				HUDNotificationItem notif = null;
				mBattleItems.TryGetValue (fleetId, out notif);

				if (notif != null)
					HUDNotificationManager.ForceCloseItem(notif);
				mBattleItems.Remove(fleetId);
			}
			// Runs even for fleets with no tracked alert. It closes the dialog whose tag is the
			// error-popup form of "FleetInCombat" plus the fleet id, the tag given to the join
			// popup.
			UIManager.Inst.CloseDialogWithTag(GetErrorPopupTag("FleetInCombat" + fleetId));
		}

		/// <summary>
		/// Closes every tracked battle alert and empties the map. Any join popups still queued stay
		/// open.
		/// </summary>
		public void ClearAllBattleNotifications()
		{
			foreach (HUDNotificationItem item in mBattleItems.Values) {
                if (item != null)
                {
                    HUDNotificationManager.ForceCloseItem(item);
                }
			}
			mBattleItems.Clear();
		}

		/// <summary>
		/// Non-null only between the alliance dialog loading and its close event.
		/// </summary>
		public AllianceDialogController AllianceUI
		{ get { return mAllianceUI; }}

        /// <summary>
        /// Opens the alliance dialog on an optional tab when the "alliances" feature is on;
        /// otherwise shows a disabled notice.
        /// </summary>
        public void SpawnAllianceDialog(string tab = null)
        {
			// The background is released before either branch, so it happens even when only the
			// notice is shown.
			RootView.Inst.OnBackgroundRelease ();
			GameFeatureController flags = BaseController.GameFeatures;
			// A missing feature controller counts as disabled.
			if (flags != null && flags.IsEnabled ("alliances")) {

				UIManager.Inst.QueueDialog ("Alliance", "GameAssets/UI/Prefabs/Desktop/Alliance/Alliance.prefab", Call<GameObject>.Make<string> (OnAllianceDialogLoaded, tab), RootView.LAYER_PRIMARY_DIALOGS, DialogTags.ALLIANCE_SUBPRIORITY);

			} else {

				// Positional (null, true, false) selects the first overload, so the notice is
				// dismissable.
				AddPopupDialog ("alliancesdisabled", "[/s.dialog_mr_title]", "[/s.alliance_disabled_message]", GenericPopupDialogController.OkButtonSetup (GenericPopupDialogController.ButtonType.GenBlue), null, true, false);
			}
        }



        /// <summary>
        /// Wires the loaded alliance dialog to controller refresh events and removes that wiring
        /// when the dialog closes.
        /// </summary>
        private void OnAllianceDialogLoaded(GameObject dialog, string tab)
        {
            mAllianceUI = dialog.GetComponent<AllianceDialogController>();
            // The close handler detaches AllianceCreated from the refresh event and clears
            // mAllianceUI so no closed dialog stays subscribed.
            mAllianceUI.OnDialogClosed += () => 
			{
				if (mAllianceUI != null) {
					if (AllianceController != null) {
						AllianceController.OnAllianceUIRefresh -= mAllianceUI.AllianceCreated;
					}
					mAllianceUI = null;
				}
			};

            // Subscribing before Init means a refresh raised during setup already reaches the
            // dialog.
            AllianceController.OnAllianceUIRefresh += mAllianceUI.AllianceCreated;
            mAllianceUI.Init(tab, PlayerLevel);
            // The average-level context is updated after Init, once the dialog is set up.
            AllianceController.UpdateAverageLevelContext();
        }

		/// <summary>
		/// Posts a HUD notice that an ally helped, with detail text chosen by the activity code.
		/// </summary>
		private void CreateAllianceHelperNotification(string helper, string activity, string target)
		{
			// When the notification display is full the notice is dropped rather than queued.
			if(RootView.Inst.NotificationManager.IsCurrentDisplayFull())
				return;
			
			Context c = Context.Root.Get(DIALOG_CONTEXT_STRING);

			// The helper id must match a current alliance member; the name is read from that
			// member's context without a null check.
			AllianceMemberController member = AllianceController.FindMember (helper);
			
			c ["ally_name"] = StringUtil.FormatPlayerName(member.CurrentContext.GetValueOrElse ("name", string.Empty), string.Empty);
			string buildingName = string.Empty;
			Context buildingContext = null;

			// Every activity except "repairfleet" treats the target as an object id. For example,
			// "build" with target "b12" reads the name from "objects.b12".
			if(activity != "repairfleet") {
				buildingContext = Context.Root.Get(StringUtil.EmptyStringBuilder
					.Append("objects.")
					.Append(target)
					.ToString());
				
				buildingName = buildingContext.GetValueOrElse("name", string.Empty);
			}					

			string assistDetailString = string.Empty;
			switch (activity) 
			{
				case "upgrade":
					// Upgrade, build, concomp and conship all use the object's name, processed
					// against the dialog context in case it holds text tokens.
					assistDetailString = c.Process(buildingName);
					break;
				
				case "build":
					assistDetailString = c.Process(buildingName);
					break;

				case "concomp":
					assistDetailString = c.Process(buildingName);
					break;
				
				case "research":
					// Research resolves its text against the target's "researchItem" child context
					// instead of the object name.
					buildingContext = Context.Root.Get(StringUtil.EmptyStringBuilder.Append("objects.").Append(target).Append(".researchItem").ToString());
					assistDetailString = buildingContext.Process("[/s.notification_ResearchComplete_lower]");
					break;

				case "conship":
					assistDetailString = c.Process(buildingName);
					break;

				case "repairfleet":
					// For a fleet repair the target string itself is shown as the detail.
					assistDetailString = target;
					break;
				
				case "craft":
					assistDetailString =  Context.Root.Process("[/s.crafting_title]");
					break;

				// Unknown activities still post the notice, with an empty detail line.
				default:
					assistDetailString = string.Empty;
					break;
			}

			// No click callback is given, so clicking the notice runs no handler from this method.
			Singleton<RootView>.Inst.NotificationManager.AddNotification(
                "AllianceHelp", "allihelp", c.Process("[/s.notification_alliance_HelpRec_upper]"),
                assistDetailString, true, true, true, false, Time.time, "Base,Planet,Sector",
                20, null, "GameAssets/UI/Prefabs/Shared/Notifications/NotificationItem.prefab");
		}

		/// <summary>
		/// Raised when send help notification is clicked.
		/// </summary>
		private void OnAllianceHelpNotificationClick(string tab)
        {
			SpawnAllianceDialog (tab);
		}

        /// <summary>
        /// Queues the cancel-confirmation popup and binds all four arguments into its load
        /// callback.
        /// </summary>
        public void AddProcessCancelDialog(string contextStr, Call<GameObject> callback, ModuleController controller, string contextBindString)
        {
                UIManager.Inst.QueueDialog(
                "ProcessCancelPopup",
                "UIAssets/Prefabs/UI/Popups/CancelProcessConfirmationDialog.prefab",
                Call<GameObject>.Make<string, Call<GameObject>, ModuleController, string>(OnContextCancelPopupLoaded, contextStr, callback, controller, contextBindString));
        }

        /// <summary>
        /// Queues the alliance info popup. The optional info and the diplomacy flag travel with the
        /// load callback.
        /// </summary>
        public void AddAllianceInfoPopup(string allianceId, Call<string> onInviteAccepted, AllianceInfoBasic info = null, bool hideDiplomacyButton = false)
        {
            UIManager.Inst.QueueDialog(
                "AllianceInfoPopup",
                "UIAssets/Prefabs/UI/Popups/AllianceInfoDialog.prefab",
                Call<GameObject>.Make(OnAllianceInfoPopupLoaded, allianceId, onInviteAccepted, info, hideDiplomacyButton));
        }

        /// <summary>
        /// InitProcessDialog is called before Init, so the module controller is in place when the
        /// context and callback are applied.
        /// </summary>
        private void OnContextCancelPopupLoaded(object obj, string context, Call<GameObject> callback, ModuleController controller, string contextBindString)
        {
            GameObject pop = obj as GameObject;
            CancelProcessConfirmationDialogController popup = pop.GetComponent<CancelProcessConfirmationDialogController>();
            popup.InitProcessDialog(controller);
            popup.Init(context, callback, contextBindString);
        }

        private void OnAllianceInfoPopupLoaded(object obj, string allianceId, Call<string> onInviteAccepted, AllianceInfoBasic info = null, bool hideDiplomacyButton = false)
        {
            GameObject pop = obj as GameObject;
            AllianceInfoDialogController popup = pop.GetComponent<AllianceInfoDialogController>();
            // Without pre-fetched info the overload that takes only the id is used.
            if (info != null)
            {
                popup.Init(allianceId, onInviteAccepted, info, hideDiplomacyButton);
            }
            else
            {
                popup.Init(allianceId, onInviteAccepted, hideDiplomacyButton);
            }
        }

        /// <summary>
        /// Example: "nofriendsavail" becomes "GenericPopup_nofriendsavail".
        /// </summary>
        public string GetGenericPopupTag(string tag)
        {
            return StringUtil.EmptyStringBuilder.Append("GenericPopup_").Append(tag).ToString();
        }

        /// <summary>
        /// Example: "FleetInCombat42" becomes "ErrorPopup_FleetInCombat42"; BattleEnd uses this to
        /// close the fleet's popup.
        /// </summary>
        public string GetErrorPopupTag(string tag)
        {
            return StringUtil.EmptyStringBuilder.Append("ErrorPopup_").Append(tag).ToString();
        }

        /// <summary>
        /// Main popup helper: wraps the arguments in GenericPopupInitData, with a prefab and layer
        /// override that default to the generic popup on the warning layer.
        /// </summary>
        public void AddPopupDialog(string tag, string title, string message, GenericPopupDialogController.ButtonSetup[] buttonList, Call<GameObject> callback = null,
			bool dismissable = false, bool forceInteractableInTutorial = false, string prefab = "UIAssets/Prefabs/UI/Popups/GenericPopupDialog.prefab", int layer = RootView.LAYER_WARNING_DIALOGS, int subPriority = 0, string contextPath = "")
		{
			UIManager.Inst.QueueDialog(new GenericPopupInitData(tag, title, message, buttonList, contextPath)
			{
				Callback = callback,
				Dismissable = dismissable,
				ForceInteractableInTutorial = forceInteractableInTutorial,
				DialogPrefabOverride = prefab,
				DialogLayerOverride = new DialogInitLayerOverride(layer, subPriority)
			});
		}

        /// <summary>
        /// A popup that blocks input cannot be dismissed by clicking beside it; the prefab is
        /// always loaded through the data manager. Named arguments reach it; positional
        /// (..., callback, true, false) calls keep the overload above, as loadFromResource is nullable.
        /// </summary>
        public void AddPopupDialog(string tag, string title, string message, GenericPopupDialogController.ButtonSetup[] buttonList, Call<GameObject> callback,
			bool blockInputOnPopup, bool? loadFromResource)
		{
			// Forwards with dismissable set to the inverse of blockInputOnPopup; loadFromResource
			// is not used.
			AddPopupDialog(tag, title, message, buttonList, callback, !blockInputOnPopup);
		}

        /// <summary>
        /// Builds a popup from a single context string, optionally bound to a context path and a
        /// back-button callback.
        /// </summary>
        public void AddPopupDialog(string tag, string contextStr, Call<GameObject> callback = null, string contextPath = "", string backButtonCallback = "", string prefab = "UIAssets/Prefabs/UI/Popups/GenericPopupDialog.prefab", int layer = RootView.LAYER_WARNING_DIALOGS, int subPriority = 0)
        {
            UIManager.Inst.QueueDialog(new ContextPopupInitData(tag, contextStr)
            {
                Callback = callback,
                ContextPath = contextPath,
                BackButtonCallback = backButtonCallback,
                DialogPrefabOverride = prefab,
                DialogLayerOverride = new DialogInitLayerOverride(layer, subPriority)
            });
        }

        /// <summary>
        /// Error popups take no prefab or layer override, unlike the generic helper.
        /// </summary>
        public void AddErrorPopupDialog(string tag, string title, string message, GenericPopupDialogController.ButtonSetup[] buttonList, Call<GameObject> callback = null,
			bool dismissable = false, bool forceInteractableInTutorial = false)
		{
			UIManager.Inst.QueueDialog(new ErrorPopupInitData(tag, title, message, buttonList)
			{
				Callback = callback,
				Dismissable = dismissable,
				ForceInteractableInTutorial = forceInteractableInTutorial
			});
		}

		/// <summary>
		/// Same as AddErrorPopupDialog but with PriorityErrorPopupInitData; BattleInitiated uses it
		/// for the join offer.
		/// </summary>
		public void AddPriorityErrorPopupDialog(string tag, string title, string message, GenericPopupDialogController.ButtonSetup[] buttonList, Call<GameObject> callback = null,
			bool dismissable = false, bool forceInteractableInTutorial = false)
		{
			UIManager.Inst.QueueDialog(new PriorityErrorPopupInitData(tag, title, message, buttonList)
            {
				Callback = callback,
				Dismissable = dismissable,
				ForceInteractableInTutorial = forceInteractableInTutorial
			});
		}

        /// <summary>
        /// Collects the mission only when the clicked button object is named "yes" and a base
        /// controller and missions controller exist; any other answer does nothing.
        /// </summary>
        private void OnMissionResourcesFullConfirmation(GameObject g, string missionId)
        {
            if (g.name == "yes" && BaseController != null)
            {
                MissionsController missionControl = BaseController.FindFirstObj<MissionsController>();
                if (missionControl != null)
                {
                    missionControl.ForceCollectMission(missionId);
                }
            }
        }

		public void OpenCharacterBioPopup(string character)
		{
			// Uses the tag "Character Bio", which CloseCharacterBioPopup relies on to close it.
			UIManager.Inst.QueueDialog("Character Bio", "UIAssets/Prefabs/UI/Popups/CharacterBioPopupDialog.prefab", Call<GameObject>.Make(OnCharacterBioPopupLoaded, character), RootView.LAYER_WARNING_DIALOGS);
		}

		public void CloseCharacterBioPopup()
		{
			UIManager.Inst.CloseDialogWithTag("Character Bio");
		}

		private void OnCharacterBioPopupLoaded(GameObject dialog, string character)
		{
			// If the prefab lacks the bio component, the popup opens without being set up.
			global::Game.UIControllers.CharacterBioPopup.CharacterBioPopupDialog popup = dialog.GetComponent<global::Game.UIControllers.CharacterBioPopup.CharacterBioPopupDialog>();
			if(popup != null)
			{

				popup.Init(character);
			}
		}

        public void OpenCraftingInfoPopop()
        {
            // Uses an empty button array with a crafting prefab. Positional (null, true, false)
            // makes it dismissable.
            AddPopupDialog("crafting_info", "[/s.crafting_title:U]", "[/s.crafting_info_explanation]", new GenericPopupDialogController.ButtonSetup[0], null, true, false, "UIAssets/Prefabs/UI/Popups/CraftingInfoPopup.prefab");
        }

        public void SpawnScrapShipConfirmation(string shipID)
        {
            // The confirmation is queued only for a ship id the base controller can find, and the
            // id is bound into the load callback.
            BaseShipController ship = BaseController.FindObj<BaseShipController>(shipID);
            if (ship != null)
            {
                UIManager.Inst.QueueDialog(
                "Scrap Ship",
                "UIAssets/Prefabs/UI/Popups/ScrapShipConfirmationDialog.prefab",
                Call<GameObject>.Make<string>(OnScrapShipConfirmationDialogLoaded, shipID));
            }
        }
	}
}
