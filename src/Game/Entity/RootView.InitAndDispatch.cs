/*
 * Sets up the root game view's framework objects, routes incoming text commands to the controllers
 * that handle them, and releases everything on disposal. Init stores the comms connections and
 * game state, then builds the base, alliance, messaging and friends controllers. OnDataReady
 * finishes setting them up, so it needs Init to have run first. Static and controller events are
 * subscribed with a remove-then-add pattern so that repeated calls never attach a handler twice,
 * and Dispose removes them again. DispatchBase handles some message keys itself, then offers the
 * rest first to the base controller and then to the current view.
 */
using System;
using UnityEngine;
using Lib.Core;
using Lib.Core.Data;
using Lib.Core.Data;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Analytics;
using Lib.Engine.ClientSettings;
using Lib.Engine.GameData;
using Lib.Engine.Graphics;
using Lib.Engine.Script;
using Lib.Engine.UIManagement;
using Game.Controllers;
using Game.Comms.Hydra;
using Game.Comms.Platform;
using Game.Comms;
using Game.Comms.Base;
using Game.Comms.Framework;
using Game.Comms.Sector;
using Game.Comms.Combat;
using Game.Controllers.Base;
using Game.Controllers.Managers;
using Game.UIControllers;
using Game.UIControllers.PlayerFeed;
using Game.UIControllers.AccountLinking;
using Game.UIControllers.Crafting.Web;
using Game.Utils;
using Game.Visual;
using Game.Leaderboard;
using Lib.Engine.Event;
using Game.UIControllers.RateGame;
using AudioEngine = Lib.Engine.Audio.AudioEngine;
using Guid = System.Guid;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;

namespace Game.Entity {
	public partial class RootView : Singleton<RootView> {
		/// <summary>
		/// Initializes the framework objects required to run the game.
		/// </summary>
		/// <param name="gameState">Preloaded state to initialize the game with</param>
		public void Init(IPlatformComms platformComms, GameServiceProvider gatewayComms, FrameworkGatewayConnection frameworkComms, HydraGatewayConnection hydraComms, BaseGatewayConnection baseComms, SectorGatewayConnection sectorComms, GameState gameState, LoadingScreen loadingScreen) {
			mShowGameObjects = true;
			string globalParamsGameAssetPath = "GameAssets/Settings/GlobalParamsPrefab";
			// Global parameters are loaded from a fixed game asset path, and the assertion reports
			// that path when the asset data could not be loaded.
			mGlobalParams = new RealtimeParameters<GlobalParams>(globalParamsGameAssetPath);
			DebugUtils.Assert(mGlobalParams.Data != null, "Failed to load ", globalParamsGameAssetPath);
			ShortcutKeysEnabled = true;
			mPlatformComms = platformComms;
			mGatewayComms = gatewayComms;
			mHydraComms = hydraComms;
			mFrameworkComms = frameworkComms;
			mBaseComms = baseComms;
			mSectorComms = sectorComms;
			mGameState = gameState;
			mLoadingScreen = loadingScreen;

			// Records the fullscreen flag as it stands at startup as the baseline kept in
			// mLastFullscreenState.
			mLastFullscreenState = Screen.fullScreen;

			// The base controller must exist before RegisterToBaseController runs, because that
			// method returns without subscribing when mBaseController is null.
			mBaseController = new BaseController(mBaseComms);
			mBaseController.Init();
			FleetManager.Inst.Init(mBaseController);

			RegisterToBaseController();

			// These three controllers are only constructed here; their Init calls happen later in
			// OnDataReady.
			mAllianceController = new AllianceController();
			mPrivateMessaging = new PrivateMessagingController();
			mSocialFriends = new SocialFriendsController();

            // Removing before adding keeps one subscription even if Init runs again, since
            // removing a delegate that was never added does nothing in C#.
            BaseAllianceInviteController.OnNewAllianceInvite -= OnNewAllianceInvite;
            BaseAllianceInviteController.OnNewAllianceInvite += OnNewAllianceInvite;

			ScriptManager.Inst.OnActiveScriptsChanged -= OnActiveScriptsChanged;
			ScriptManager.Inst.OnActiveScriptsChanged += OnActiveScriptsChanged;

			// Falls back to 0.1 when the power-saving setting is absent.
			BatterySavingModeLimit = ClientSettingsManager.Inst.GetSettingOrElse(CLIENT_SETTINGS_KEY_POWER_SAVING_KICKIN_VALUE, 0.1f);

			ClientSettingsManager.Inst.OnValueChanged -= OnClientSettingsValueChanged;
			ClientSettingsManager.Inst.OnValueChanged += OnClientSettingsValueChanged;

			// If settings have already loaded, the loaded callback will not fire again, so the
			// handler is invoked directly; otherwise it is subscribed and runs once loading
			// completes.
			if (!ClientSettingsManager.Inst.HasDataLoaded) {
				ClientSettingsManager.Inst.OnClientSettingsLoadedCallback -= OnClientSettingsLoaded;
				ClientSettingsManager.Inst.OnClientSettingsLoadedCallback += OnClientSettingsLoaded;
			} else { OnClientSettingsLoaded(); };

			InitHUDNotificationManager();
			InitFeedManager();

			// The tooltip prefab is queued only on desktop platforms, and OnTooltipLoaded receives
			// the loaded GameObject on the tooltip layer.
			if (Gfx.Inst.QualitySettings.IsAnyDesktopPlatform()) {
				UIManager.Inst.QueueDialog("Tooltip", "UIAssets/Prefabs/UI/Tooltip/Tooltip.prefab",
					Call<GameObject>.Make(OnTooltipLoaded), LAYER_TOOLTIPS);
			}
		}

		/// <summary>
		/// Unregisters first so that each handler is attached exactly once per controller. Every
		/// handler added here needs a matching removal in UnregisterFromBaseController.
		/// </summary>
		private void RegisterToBaseController() {
			if (mBaseController == null) {
				return;
			}
			UnregisterFromBaseController();

			mBaseController.OnNewBaseObject += OnNewBaseObject;
			mBaseController.OnInitialDataLoaded += OnInitialBaseDataLoaded;
            mBaseController.OnGoldMineReadyForUpgrade += OnGoldMineReadyForUpgrade;
			mBaseController.OnMysteryBoxReady += OnNewMysteryBox;
			mBaseController.OnOfferNotifChanged += OnOfferNotifChanged;
			mBaseController.OnNewEngagement += OnNewActiveEngagement;
			mBaseController.OnMaintenanceAnnoucementChanged += OnMaintenanceAnnoucementChanged;
			mBaseController.OnFWROpen += OnFWROpen;
			mBaseController.OnFWRTimerUpdated += OnFWRTimerUpdated;
			mBaseController.OnFWRTimerCompleted += OnFWRTimerCompleted;
			mBaseController.OnEventStarted += OnEventStarted;
			mBaseController.OnEventCompleted += OnEventCompleted;
			mBaseController.OnShopClosed += OnEventShopClosed;
			mBaseController.OnEventPrizeClaim += OnClaim;

			mBaseController.OnMarketOfferDataLoaded += OnMarketOfferDataLoaded;
			mBaseController.OnMarketDirectPurchaseFail += OnMarketDirectPurchaseFail;
			mBaseController.OnMarketOfferDataDeleted += OnMarketOfferDataDeleted;

			mBaseController.OnAntiAddictionKickScheduled += OnAntiAddictionKickScheduled;
		}

		/// <summary>
		/// Mirrors the registration list one for one; a handler left out here would keep the base
		/// controller referencing this view after Dispose.
		/// </summary>
		private void UnregisterFromBaseController() {
			if (mBaseController == null) {
				return;
			}

			mBaseController.OnNewBaseObject -= OnNewBaseObject;
			mBaseController.OnInitialDataLoaded -= OnInitialBaseDataLoaded;
			mBaseController.OnGoldMineReadyForUpgrade -= OnGoldMineReadyForUpgrade;
			mBaseController.OnMysteryBoxReady -= OnNewMysteryBox;
			mBaseController.OnOfferNotifChanged -= OnOfferNotifChanged;
			mBaseController.OnNewEngagement -= OnNewActiveEngagement;
			mBaseController.OnMaintenanceAnnoucementChanged -= OnMaintenanceAnnoucementChanged;
			mBaseController.OnFWROpen -= OnFWROpen;
			mBaseController.OnFWRTimerUpdated -= OnFWRTimerUpdated;
			mBaseController.OnFWRTimerCompleted -= OnFWRTimerCompleted;
			mBaseController.OnEventStarted -= OnEventStarted;
			mBaseController.OnEventCompleted -= OnEventCompleted;
			mBaseController.OnShopClosed -= OnEventShopClosed;
			mBaseController.OnEventPrizeClaim -= OnClaim;

			mBaseController.OnMarketOfferDataLoaded -= OnMarketOfferDataLoaded;
			mBaseController.OnMarketDirectPurchaseFail -= OnMarketDirectPurchaseFail;
			mBaseController.OnMarketOfferDataDeleted -= OnMarketOfferDataDeleted;

			mBaseController.OnAntiAddictionKickScheduled -= OnAntiAddictionKickScheduled;
		}

		/// <summary>
		/// All three static UI click events from triggers, buttons and inputs feed the same logging
		/// method, and the old handlers are removed first to avoid double logging.
		/// </summary>
		private void RegisterToGlobalAnalyticsEvents() {
			UnregisterFromGlobalAnalyticsEvents();

			UIEventTrigger.OnAnyTriggerClick += LogUIElementClickAnalyticsEvent;
			UIButton.OnAnyButtonClick += LogUIElementClickAnalyticsEvent;
			UIInput.OnAnyInputClick += LogUIElementClickAnalyticsEvent;
		}

		private void UnregisterFromGlobalAnalyticsEvents() {
			UIEventTrigger.OnAnyTriggerClick -= LogUIElementClickAnalyticsEvent;
			UIButton.OnAnyButtonClick -= LogUIElementClickAnalyticsEvent;
			UIInput.OnAnyInputClick -= LogUIElementClickAnalyticsEvent;
		}

		/// <summary>
		/// Called when we successfully reauthenticate with our service providers
		/// </summary>
		public void OnGatewayAuthenticated() { }

		/// <summary>
		/// Called when the game state has been fully loaded
		/// </summary>
		public void OnGameStateReady() {
			// Localised time values are processed before the Vega name is resolved through the
			// root context's string lookup.
			StringUtil.ProcessLocalisedTimeValues();

			VEGA_NAME = Context.Root.Process("[/s.vega]");
		}

		/// <summary>
		/// Called when base DataManagers have finished loading their data files
		/// Call this binding to this event after the DataManager constructors have run
		/// </summary>
		
		public void OnDataReady() {
			// Order matters: device strings come first, then base controller data, then the player
			// settings request, then the three controllers created in Init. Calling this before
			// Init leaves those fields null.
			DataManager.Inst.InitDeviceSpecificStrings();
			mBaseController.OnDataReady();
            SendFrameworkPlayerSettingsRequest();
			mPrivateMessaging.Init();
			mAllianceController.Init();
			mSocialFriends.Init();
		}

		/// <summary>
		/// Only writes the clicked object's '/' separated hierarchy path to the log; no analytics
		/// service event is sent.
		/// </summary>
		public void LogUIElementClickAnalyticsEvent(GameObject obj) {
			DebugUtils.Assert(obj != null, "Unable to trigger click analytics as game object is null");
			log.Info("[UIClick] ", StringUtil.EmptyStringBuilder.AppendHierarchy(obj, '/').ToString());
		}

		public void LogUIElementClickAnalyticsEventWithData(GameObject obj, string desc) {
			DebugUtils.Assert(obj != null, "Unable to trigger click analytics as game object is null");
			string hierarchy = StringUtil.EmptyStringBuilder.AppendHierarchy(obj, '/').ToString();
			log.Info("[UIClick] ", hierarchy);
			// The event type is "tap" on tablet platforms and "click" everywhere else. The
			// hierarchy path and the caller's description are sent as separate fields.
			string eventType = Gfx.Inst.QualitySettings.IsAnyTabletPlatform() ? "tap" : "click";
			AnalyticsService.Inst.LogEvent("ui_input",
				new AnalyticEventData("event", eventType),
				new AnalyticEventData("element", hierarchy),
				new AnalyticEventData("desc", desc));
		}

		/// <summary>
		/// Shuts down whichever view is active and resets the view type to None.
		/// </summary>
		public void DisposeView() {
			ShutDownCurrentView(mCurrentViewType);
			mCurrentViewType = ViewType.None;
		}
		
		/// <summary>
		/// Event handlers are removed from the controllers before those controllers are disposed.
		/// The comms connections are released after the controllers and battle comms that use them,
		/// and the view references and readiness flags are reset at the end.
		/// </summary>
		public override void Dispose() {
			base.Dispose();

			if (mBaseQueueAgent != null) {
				mBaseQueueAgent.Dispose();
			}

			DisconnectAllMetaMaps();

			UnregisterFromGlobalAnalyticsEvents();

			UnRegisterFromPlayerInfoController();
			UnRegisterFromRateGameController();
			UnregisterFromBaseController();

			// SafeDispose takes each field by reference, so each release goes through the same
			// helper.
			Disposable.SafeDispose(ref mRateGameFlowController);

			Disposable.SafeDispose(ref mBaseController);
			Disposable.SafeDispose(ref mCombatController);

			DisposeBattleComms(true);

			Disposable.SafeDispose(ref mPlatformComms);
			Disposable.SafeDispose(ref mGatewayComms);
			Disposable.SafeDispose(ref mHydraComms);
			Disposable.SafeDispose(ref mFrameworkComms);
			Disposable.SafeDispose(ref mBaseComms);
			Disposable.SafeDispose(ref mSectorComms);
			Disposable.SafeDispose(ref mBattleReplayStream);
			Disposable.SafeDispose(ref mHUDNotificationManager);
			Disposable.SafeDispose(ref mAllianceController);
			Disposable.SafeDispose(ref mPrivateMessaging);
			Disposable.SafeDispose(ref mSocialFriends);
            Disposable.SafeDispose(ref mGlobalParams);

			Disposable.SafeDispose(ref CameraKeyframes);
			Disposable.SafeDispose(ref mWaitForMetaFindFleetResponse);

			// The scheduler both unregisters and disposes the guest upgrade spawner process
			// through its reference.
			Singleton<Lib.Engine.Event.Scheduler>.Inst.SafeUnregisterAndDispose(ref mGuestUpgradeSpawnerProcess);

			mCurrentView = null;
			mContextMenu = null;
			mPersistentBaseHUD = null;
			mPendingChatCommands = null;
			mChatUI = null;
			mPendingBattleResultCalls = null;
			mUIManagerIsReady = false;

			mFullBaseHasBeenLoaded = false;

			mFirstCommonViewLoaded = false;

			// The context-menu click handler is removed here even though Init does not add it.
			UIEventController.onContextMenuClick -= OnContextMenuClick;

            BaseAllianceInviteController.OnNewAllianceInvite -= OnNewAllianceInvite;

			ClientSettingsManager.Inst.OnClientSettingsLoadedCallback -= OnClientSettingsLoaded;
			ClientSettingsManager.Inst.OnValueChanged -= OnClientSettingsValueChanged;
			
			ScriptManager.Inst.OnActiveScriptsChanged -= OnActiveScriptsChanged;
		}

		/// <summary>
		/// Only creates the handle; nothing is tracked until RegisterTimeoutLock is called with it.
		/// </summary>
		public GameTimeoutLockHandle CreateTimeoutLock() {
			return new GameTimeoutLockHandle();
		}

		/// <summary>
		/// The list is guarded by a lock, and a handle that is already present is not added again.
		/// The game timeout is reset directly on the calling thread.
		/// </summary>
		internal void RegisterTimeoutLock(GameTimeoutLockHandle lockHandle) {
			lock (mTimeoutLocks) {
				if (!mTimeoutLocks.Contains(lockHandle)) {
					mTimeoutLocks.Add(lockHandle);
                }
            }

			Game.Inst.ResetGameTimeout();
		}

		/// <summary>
		/// Removal is locked like registration, but the timeout reset is posted to the main thread,
		/// so this method can be called from other threads.
		/// </summary>
		internal void UnregisterTimeoutLock(GameTimeoutLockHandle lockHandle) {

			lock (mTimeoutLocks) {
				mTimeoutLocks.Remove(lockHandle);
			}

			ThreadManager.Inst.RunInMainThread(
				() => {
					Game.Inst.ResetGameTimeout();
				}
			);
        }

        #region RATE GAME
		/// <summary>
		/// Any previous controller is unhooked first. Passing null leaves no controller subscribed.
		/// </summary>
		private void RegisterToRateGameController(RateGameController controller) {
			UnRegisterFromRateGameController();

			mRateGameController = controller;
			if (mRateGameController != null) {
				mRateGameController.OnTriggerRateGame += OnRateGameController_TriggerRateGame;
				mRateGameController.OnDisposing += OnRateGameController_Disposing;
			}
		}
		/// <summary>
		/// Removes the handlers but keeps the field; OnRateGameController_Disposing clears it when
		/// the controller being disposed is the current one.
		/// </summary>
		private void UnRegisterFromRateGameController() {
			if (mRateGameController != null) {
				mRateGameController.OnTriggerRateGame -= OnRateGameController_TriggerRateGame;
				mRateGameController.OnDisposing -= OnRateGameController_Disposing;
			}
		}

		/// <summary>
		/// Clearing the flag lets the guard below pass, so a new flow starts with response code
		/// "DEBUG" and replaces any flow that is running.
		/// </summary>
		public void ForceTriggerRateGameDialog() {
			mHasTriggeredRateGame = false;
			OnRateGameController_TriggerRateGame("DEBUG");
		}

		private void OnRateGameController_Disposing(ObjectController obj) {
			if (obj == mRateGameController) {
				UnRegisterFromRateGameController();
				mRateGameController = null;
			}
		}

		/// <summary>
		/// Returns only while a flow triggered earlier is still running. Once
		/// OnRateGameFlowCompleted clears the field, the flag is true but the controller is null,
		/// so a later trigger starts a new flow.
		/// </summary>
		private void OnRateGameController_TriggerRateGame(string responseCode) {
			if (mHasTriggeredRateGame && mRateGameFlowController != null) {
				return;
			}

			mHasTriggeredRateGame = true;

			mRateGameFlowController = new RateGameFlowController();
			mRateGameFlowController.Init(Call<RateGameFlowController>.Make(OnRateGameFlowCompleted), responseCode);
		}

		/// <summary>
		/// Clears the field only for the matching instance, so a late completion from a replaced
		/// flow cannot clear a newer one.
		/// </summary>
		private void OnRateGameFlowCompleted(RateGameFlowController flowController) {
			if (mRateGameFlowController == flowController) {
				mRateGameFlowController = null;
			}
		}
		#endregion

		#region Player Info Controller
		/// <summary>
		/// Only stores the controller; no events are subscribed.
		/// </summary>
		private void RegisterToPlayerInfoController(BasePlayerInfoController controller) {
			UnRegisterFromPlayerInfoController();
			mPlayerInfo = controller;
		}
		private void UnRegisterFromPlayerInfoController() {
			mPlayerInfo = null;
		}
		#endregion

		#region GAME FLAG NOTIFICATIONS
		/// <summary>
		/// The crafting reminder is added only when base data is loaded, a notification manager
		/// exists, crafting is enabled and there is no Workshop main base object. Tapping it opens
		/// the crafting dialog on its crafting tab.
		/// </summary>
		private void InitialiseCraftingReminder()
		{
			if (mBaseController != null)
			{
				if (mBaseController.InitialDataLoaded && NotificationManager != null
				    && IsFeatureEnabled("crafting")
				    && RootView.Inst.BaseControl.GetMainBaseObject("Workshop") == null)
				{
					NotificationManager.AddNotification(
						"Loot",
						"loot",
						Context.Root.Process("[/s.crafting_alert_title]"),
						Context.Root.Process("[/s.crafting_alert_contents]"),
						endOnTap : true,
						doFlipInX : false,
						removeAfterSeen : true,
						persistent : false,
						showAtTime : Time.time,
						types : "Base",
						priority : 20,
						call : Call.Make(Singleton<GameEventManager>.Inst.SpawnCraftingDialog,
						                 CraftingDialog.OPEN_TO_TAB.CRAFTING, string.Empty));
				}
			}
		}
		
		/// <summary>
		/// Forwards to the game event manager unchanged.
		/// </summary>
		void OnNewActiveEngagement(PurchaseManagerController.ActiveEngagement engagement) {
			GameEventManager.Inst.OnNewActiveEngagement(engagement);
		}

        void OnGoldMineReadyForUpgrade(GoldMineController controller, bool isReady) {
            GameEventManager.Inst.OnGoldMineReadyForUpgrade(controller, isReady);
        }
		#endregion

		#region PLAYER HUD QUEUEING

		/// <summary>
		/// Looks the layer name up in the name-to-layer map; an unknown name returns false with
		/// priority 0.
		/// </summary>
		public bool TryParseUILayer(string layerName, out int priority) {
			return mUILayerNameToLayer.TryGetValue(layerName, out priority);
		}
		#endregion

		#region Feed notification manager
		private void InitHUDNotificationManager() {
			mHUDNotificationManager = new HUDNotificationManager();

            mHUDNotificationManager.SetGameMode(ViewType.Base);
		}
		#endregion

        #region feed panels
		private void InitFeedManager() {
			mFeedManager = new FeedManager();
		}

		/// <summary>
		/// The feed entry is stamped with the current UTC time in milliseconds, and clicking it
		/// calls OnCommunityUpdatesClick.
		/// </summary>
		private void CreateWhatNewFeed() {
			long timeNow = OSTime.GetUTCTimeMilli();

			FeedManager.AddFeedData("WhatsNew",
							Context.Root.Process("[/s.feed_whats_new]"),
							timeNow,
							Call.Make(OnCommunityUpdatesClick),
							string.Empty);
		}

		public void OnCommunityUpdatesClick() {
			// Requests the What's New content with "0", 0 and true as its arguments.
			RequestWhatsNew("0", 0, true);
		}

		#endregion

        #region events
        /// <summary>
        /// Does nothing during a tutorial. The mini event is added only when none is already
        /// displayed, so repeated calls don't duplicate it, and only when gameflags.vsecEvent
        /// exists with an endTime above 0. The activation sound plays only if the event was not
        /// already active.
        /// </summary>
        public void CreateNotificationsFromGameFlags() {
            if (mTutorialState != TutorialStateType.Inactive) {
                return;
            }

            string gameFlagsNode = "gameflags";

            if (mHUDNotificationManager.FindItemWithIdInDisplayList("MiniEvent") == null) {
                string vsecKey = gameFlagsNode + ".vsecEvent";
                Context vsecMinievent = Context.Root.Exists(vsecKey) as Context;
                if (vsecMinievent != null && vsecMinievent.GetValueOrElse("endTime", 0) > 0) {
                    if (!Singleton<GameEventManager>.Inst.VSecActive) {
                        AudioEngine.Inst.Play(AudioEngine.Inst.GetSoundFromBankName("uivsecactive", null));
                    }
                    Singleton<GameEventManager>.Inst.SetVSecTimer();
                    mHUDNotificationManager.AddNotification("MiniEvent",
                                                            "minieventvsec",
                                                            string.Empty,
                                                            string.Empty,
                                                            true, false, true, true, 0, "Base,Planet,Sector", 1, null,
                                                            "UIAssets/Prefabs/UI/HUD/NotificationMiniEvent.prefab", vsecKey);
                }
            }
        }
        #endregion

		/// <summary>
		/// The home sector is accepted directly once it is set (not -1). Any other id, including -1
		/// when no home sector is set, is checked against the allowed warp set.
		/// </summary>
		public bool IsAllowedWarpLocation(int mapId) {
			if (mapId == HomeSector && HomeSector != -1) {
				return true;
			}

			return mAllowedWarpLocations.Contains(mapId);
		}

		public bool IsValidPlanet(int mapId) {
			if (mapId == HomePlanet && HomePlanet != -1) {
				return true;
			}

			return mValidPlanets.Contains(mapId);
		}

		/// <summary>
		/// Sector map ids are checked against warp locations; every other id is treated as a
		/// planet.
		/// </summary>
		public bool IsValidMetaMapId(int mapId) {
			if (MetaUtils.IsSectorMap(mapId)) {
				return IsAllowedWarpLocation(mapId);
			}

			return IsValidPlanet(mapId);
		}

		/// <summary>
		/// Integer arithmetic, with defaults of 100 planets per sector, 10 sectors per cluster and
		/// 6 player sectors. For id 1789, 1789 / 100 = 17 and 17 % 10 = 7, which is above 6, so it
		/// is alien. For id 1234, 12 % 10 = 2, so it is not.
		/// </summary>
		public static bool IsAlienSector(int metaMapId) {
			Context globalVars = Context.Root.Get("global.vars");
			int playerSectorCount = globalVars.GetValueOrElse("playerSectorCount", 6);
			int planetsPerSector = globalVars.GetValueOrElse("planetsPerSector", 100);
			int sectorsPerCluster = globalVars.GetValueOrElse("sectorsPerCluster", 10);
			return (metaMapId / planetsPerSector % sectorsPerCluster > playerSectorCount);
		}

		public void OnBasePropertySet(string id, string name, object value, bool isInstanceProperty) {
            mBaseController.OnBasePropertySet(id, name, value, isInstanceProperty);
		}

		/// <summary>
		/// The split stops at four tokens, so the fourth holds the rest of the message. "id rsp
		/// player data" goes to the player info query manager with the id and data. Other messages
		/// reach only a MetaView and are dropped for any other view.
		/// </summary>
		public void DispatchBProxy(string msg) {
			string[] msgTokens = msg.Split(new char[] { ' ' }, 4);
			if (msgTokens.Length >= 4 && msgTokens[1] == "rsp" && msgTokens[2] == "player") {
				mPlayerInfoQueryManager.OnPlayerInfoResponse(msgTokens[0], string.Join(" ", msgTokens, 3, msgTokens.Length - 3));
			} else if (mCurrentView is MetaView) {
				(mCurrentView as MetaView).DispatchBProxy(msg);
			}
		}

		public void OnAlliancePropertySet(string id, string name, object value, bool isInstanceProperty) { }
		/// <summary>
		/// Commands go to the chat UI when it exists and are queued while only the pending list
		/// exists. With neither, they are logged as fatal and lost.
		/// </summary>
		public void DispatchChat(string command) {
			if (mChatUI != null) {
				mChatUI.DispatchChat(command);
			} else if (mPendingChatCommands != null) {
				mPendingChatCommands.Add(command);
			} else {
				log.Fatal("Recieved chat command but no pending array or UI: ", command);
			}

		}

		/// <summary>
		/// Forwards the raw command to the alliance controller created in Init.
		/// </summary>
		public void DispatchAlliance(string command) {
			mAllianceController.DispatchAlliance(command);
		}

		public void DispatchPrivateMessaging(string command) {
			PrivateMessaging.DispatchMessaging(command);
		}

		public void DispatchSocialFriends(string command) {
			SocialFriendsController.DispatchMessaging(command);
		}

		public void DispatchGameInfo(string command) {
			GameInfoRequestManager.Inst.DispatchGameInfo(command);
		}

		public void DispatchOnlineStatus(string command) {
			GameInfoRequestManager.Inst.DispatchOnlineStatus(command);
		}

		/// <summary>
		/// Token 0 is the command key, and later tokens are indexed without a length check, so each
		/// key expects its full argument count. Cases that return are fully handled; cases that
		/// break fall through to the base controller and then to the current view.
		/// </summary>
		public void DispatchBase(string[] msgTokens) {
			switch (msgTokens[0]) {
			case "ista":
				ResponseOnIsTutorial(msgTokens);
				break;
			case "mid":
				SetHomePlanet(msgTokens[1], msgTokens[2], msgTokens[3], msgTokens[4], msgTokens[5], msgTokens[6]);
				break;
			case "lb":
				// Floats are parsed with the invariant culture so the decimal point is read the
				// same on every device locale; the integer is parsed with the current culture.
				ResponseOnBaseLocationRequested(int.Parse(msgTokens[1]), float.Parse(msgTokens[2], CultureInfo.InvariantCulture), float.Parse(msgTokens[3], CultureInfo.InvariantCulture));
				return;
			case "lg":
				ResponseOnBattleLootGained(msgTokens[1], msgTokens[2], int.Parse(msgTokens[3]), msgTokens[4]);
				return;
            case "mlg":
                ResponseOnMissionLootGained(msgTokens[1], msgTokens[2], int.Parse(msgTokens[3]));
                return;
            case "pg":
				ResponseOnBattleEventPointsGained(msgTokens[1], int.Parse(msgTokens[2]), msgTokens[3]);
				return;
			case "rnc":
				ResponseOnRequestNameChangeDialog();
				return;
			// The event manager always sees "v" messages. The message goes on to the base
			// controller only when ResponseOnEvent returns false.
			case "v":
				GameEventManager.Inst.HandleServerEvent(msgTokens);
				if (ResponseOnEvent(msgTokens)) {
					return;
				}
                break;
            // The tokens before the first "|" become the arguments, and the rest become a "v"
            // payload. For ["vp","a","|","x"], vIdx is 2, vArgs is ["vp","a"] and vPayload becomes
            // ["v","x"]. With no "|", IndexOf gives -1, which is clamped to 0, so vArgs is empty
            // and the whole message is the payload.
            case "vp":
                int vIdx = Math.Max(0, Array.IndexOf(msgTokens, "|"));
                string[] vArgs = new string[vIdx];
                Array.Copy(msgTokens, vArgs, vArgs.Length);
                string[] vPayload = new string[msgTokens.Length - vIdx];
                Array.Copy(msgTokens, vIdx, vPayload, 0, vPayload.Length);
                vPayload[0] = "v";
                msgTokens = vPayload;

                // Before the initial base data is loaded, the two notification calls are queued in
                // mPendingFeedCalls instead of running.
                if (BaseControl.InitialDataLoaded) {
                    GameEventManager.Inst.CreatePersistentNotification(vArgs, vPayload);
                    SocialFriendsController.CreatePersistentNotification(vArgs, vPayload);
                } else {
                    if (mPendingFeedCalls == null) {
                        mPendingFeedCalls = new List<Call>();
                    }
                    mPendingFeedCalls.Add(Call.Make(GameEventManager.Inst.CreatePersistentNotification, vArgs, vPayload));
                    mPendingFeedCalls.Add(Call.Make(SocialFriendsController.CreatePersistentNotification, vArgs, vPayload));
                }

                // Until a "vx" message sets the received flag, "vp" messages stop after creating
                // notifications, without confirming or passing on. After that, receipt is
                // confirmed and the payload is handled like a "v" event.
                if (GameEventManager.Inst.InitialPersistentEventsReceived) {
                    mBaseComms.ConfirmEventsReceived();

                    if (ResponseOnEvent(vPayload)) {
                        return;
                    }
                } else {
                    return;
                }
				break;
			// Marks the initial persistent events as received and confirms them to the base comms.
			case "vx":
                GameEventManager.Inst.InitialPersistentEventsReceived = true;
				mBaseComms.ConfirmEventsReceived();
				return;
            // While the leaderboard manager has a positive delay time, Hydra responses are held
            // back instead of being handled at once.
            case "lbrd":
                if (LeaderboardRequestManager.Inst.mDelayTime > 0) {
                    LeaderboardRequestManager.Inst.DelayHydraResponse(msgTokens);
                } else {
                    LeaderboardRequestManager.Inst.ResponseOnHydraLeaderboardData(msgTokens);
                }
                return;
            case "lbqi":
                LeaderboardRequestManager.Inst.ResponseOnInvalidLeaderboardQuery(msgTokens);
                return;
			}
			// The base controller gets first refusal, and the current view sees only what it
			// leaves unconsumed. For "vp" this is the rewritten "v" payload, not the original
			// message.
			if (mBaseController.DispatchBase(msgTokens)) {
				// Consumed
			} else if (mCurrentView != null) {
				mCurrentView.DispatchBase(msgTokens);
			}
		}

        /// <summary>
        /// Each change to the active scripts retries the maintenance announcement.
        /// </summary>
        private void OnActiveScriptsChanged() {
            GameEventManager.Inst.TryLaunchMaintenanceAnnnouncement();
        }
	}
}
