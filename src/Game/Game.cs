using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using Facebook.Unity;
using Game.Accounts;
using Game.Comms;
using Game.Comms.Base;
using Game.Comms.Framework;
using Game.Comms.Hydra;
using Game.Comms.Platform;
using Game.Comms.Platform.Implementation;
using Game.Comms.Sector;
using Game.Controllers.Managers;
using Game.Entity;
using Game.Leaderboard;
using Game.Maintenance;
using Game.Params;
using Game.Platform;
using Game.Platform.Android;
using Game.Script;
using Game.Startup;
using Game.UIControllers;
using Game.UIControllers.AllianceDialog.Components.Join;
using Game.UIControllers.GenericPopup;
using Game.UIControllers.QuitGamePopup;
using Game.Utils;
using Ionic.Zlib;
using Lib.Core.Data;
using Lib.Core.Logging;
using Lib.Core.Logging.Targets;
using Lib.Core.Process;
using Lib.Core.Profile;
using Lib.Core.Serialization;
using Lib.Core.Utils;
using static Lib.Core.WebService;
using Lib.Engine.Analytics;
using Lib.Engine.Audio;
using Lib.Engine.ClientSettings;
using Lib.Engine.Comms;
using Lib.Engine.Entity;
using Lib.Engine.Event;
using Lib.Engine.GameData;
using Lib.Engine.Graphics;
using Lib.Engine.Script;
using Lib.Engine.UIManagement;
using MiniJSON;
using UnityEngine;
using com.belvora.net.proto;
using StringUtil = Lib.Core.Utils.StringUtil;
using Delegate = Lib.Core.Process.Delegate;
using ScriptManager = Lib.Engine.Script.ScriptManager;
using Object=UnityEngine.Object;

namespace Game
{
	/// <summary>
	/// Implements the base, hydra and sector messenger interfaces and is passed as this into those
	/// gateway connections in InitComms, so their incoming traffic comes back into methods such as
	/// DispatchBase. Start stores the instance in mInst and other code reaches it through Inst.
	/// </summary>
	public class Game : Lib.Core.Components.TaldevexBehaviour, global::Game.Comms.Base.IBaseMessenger,
	                    global::Game.Comms.Hydra.IHydraMessenger,
	                    global::Game.Comms.Sector.ISectorMessenger
	{
		/// <summary>
		/// Parameterless callback run by CallbackDelay; UpdateLoadingText and the MSC timeout
		/// handlers are scheduled through it.
		/// </summary>
		public delegate void SimpleDelayedCallback();

		/// <summary>
		/// Root context path under which ResponseOnGameFlags stores the flags sent in a "cgf"
		/// message.
		/// </summary>
		public const string GAME_FLAG_CONTEXT = "gameflags";

		/// <summary>
		/// Short message-type codes passed as messType to OnCommsDisconnection or to dialogs;
		/// DisplayDisconnectionMessage turns a code into the context path
		/// "/dialog.messagebox.&lt;code&gt;", so a code only gets its own dialog if that context
		/// exists.
		/// </summary>
		public const string STANDARD_DISCONNECT_MESSAGE = "dc";
		public const string SESSION_TIME_EXCEEDED_MESSAGE = "ste";
		public const string COMBAT_DISCONNECT_GENERIC = "bdc";
		public const string COMBAT_DISCONNECT_NOT_FOUND = "bdcnotfound";
		public const string COMBAT_DISCONNECT_FULL = "bdcfull";
		public const string DISCONNECTED_FROM_COMBAT_MESSAGE = "bcl";
		public const string GAME_TIMEOUT_MESSAGE = "to";
		public const string NO_INTERNET_MESSAGE = "ni";
		public const string ACCOUNT_LINK_SUCCESSFUL_MESSAGE = "alinkc";

		/// <summary>
		/// Value written under PREFS_KEY_UNITY_VERSION_KEY by UnityVersionCleanup the first time
		/// that key is missing; it is the stored value, and the key is the constant below.
		/// </summary>
		public const string PREFS_KEY_UNITY_VERSION = "5.1.1";
		public const string PREFS_KEY_UNITY_VERSION_KEY = "UNITY_VERSION";

		/// <summary>
		/// Game flag key that ResponseOnGameFlags handles specially: its value is parsed as an
		/// integer end time and may trigger notification creation.
		/// </summary>
		public const string FLAG_VSEC_END_TIME = "vsec_end_time";

		/// <summary>
		/// Broadcast types understood by OnGatewayBroadcastMessage; a message of any other type is
		/// logged and otherwise ignored.
		/// </summary>
		private const int BROADCAST_TYPE_POPUP = 1;
		private const int BROADCAST_TYPE_MIN_VERSION_BUMP = 2;

		/// <summary>
		/// Inactivity timeout in seconds returned by GAME_TIMEOUT while the root view has its
		/// timeout locked, in place of sGameTimeoutNormal.
		/// </summary>
		private const int sGameTimeoutDuringPayment = 3600;

		private const int MAX_MAINTENANCE_STATUS_ATTEMPTS = 3;

		/// <summary>
		/// Seconds PostInit waits before OnElapsed_MultiStageCallbackTimerFor_MainGameInit checks
		/// whether MainGameInit has completed.
		/// </summary>
		private const float MSC_MainGameInit_Timeout = 120;
		private const float MSC_GameStateLoaded_Timeout = 120;

		/// <summary>
		/// Milliseconds Update waits for tracking IDs, measured with OSTime.GetUTCTimeMilli from
		/// mDeviceInformationStartTime, before it gives up and checks maintenance anyway.
		/// </summary>
		private const long DEVICE_INFORMATION_TIMEOUT = 5000;

		/// <summary>
		/// Seconds between loading-text changes while the first load is still running.
		/// </summary>
		private const float LOADING_TEXT_UPDATE_INTERVAL = 5.0f;

		/// <summary>
		/// Time allowed for the primary internet test, compared against OSTime.GetUTCTime
		/// differences; once the backup check has started, the limit is twice this, still counted
		/// from the original start time.
		/// </summary>
		private const float INTERNET_CHECK_TIMEOUT = 5.0f;

		/// <summary>
		/// Interval passed to SendPingRepeating for gateway pings once connected. The extra value
		/// below is also passed as an argument to every popup this class queues through
		/// AddPopupDialog.
		/// </summary>
		public const int PING_DURATION_GATEWAY = 25;
		public const int PING_GATEWAY_TIMEOUT_EXTRA = 40;
		/// <summary>
		/// Interval shared by the base ping, the framework keep-alive and the scheduled
		/// SendKeepAliveOtherServices process.
		/// </summary>
		private const int PING_DURATION_BASE = 300;

		/// <summary>
		/// Teardown stages that Update drives through DisposeCommsInternal, one stage per frame,
		/// from Stage1 to Stage4 and back to None; any value other than None means a disconnect is
		/// being processed, and Update skips its normal work.
		/// </summary>
		private enum GameDisposingState
		{
            None,
            // Disposing of all entities followed by the view to prevent message dispatch errors
			Stage1_DisposeEntities, 
            Stage2_DisposeView,

            Stage3_CleanupSingletons, 
            Stage4_FinalCleanup
		}

		private static Lib.Core.Logging.Logger log =
			Lib.Core.Logging.Log.GetLoggerForClass(typeof(Game));

		/// <summary>
		/// UTC time recorded in Start and set back to zero when the behaviour is destroyed.
		/// </summary>
		public static long GAME_START_TIMESTAMP = 0;

		/// <summary>
		/// Normal inactivity timeout in seconds; 600 gives GAME_TIMEOUT_MILLIS 600000, and
		/// UserInputGameTimeout reports it as 10 minutes.
		/// </summary>
		private static int sGameTimeoutNormal = 600;

		public static bool GameHasQuit = false;

		public static Game Inst
		{
			get { return mInst; }
		}

		/// <summary>
		/// Chosen on every read, so entering or leaving a timeout-locked root view changes the
		/// value used the next time the threaded timer is reset or the per-frame idle check runs.
		/// </summary>
		public static int GAME_TIMEOUT
		{
			get
			{
				RootView lRootView = RootView.Inst;
				if( lRootView != null && lRootView.IsTimeoutLocked )
				{
					return sGameTimeoutDuringPayment;
				}
				return sGameTimeoutNormal;
			}
			private set { sGameTimeoutNormal = value; }
		}

		/// <summary>
		/// Milliseconds for System.Threading.Timer; e.g. 600 s gives 600000, or 3600000 while the
		/// timeout is locked.
		/// </summary>
		public static long GAME_TIMEOUT_MILLIS
		{
			get { return GAME_TIMEOUT * 1000; }
		}

		private static Game mInst;

		/// <summary>
		/// Set to true in GetBaseOnGameReady and left true across reloads, so IsFirstLoad is false
		/// on every later load and the first-load-only steps in OnInternetVerified and PostInit are
		/// skipped.
		/// </summary>
		private bool mStartFinished;
		private bool mAppLaunchLogged;

		/// <summary>
		/// Game-time seconds recorded on each pause and each resume; WithinResumeTimeframe measures
		/// from it.
		/// </summary>
		private float mLastResumeTime;

		/// <summary>
		/// Pending launch parameters; ProcessLaunchParams creates one when none is held and drops
		/// it after handing its parameters to a LaunchParamHandler.
		/// </summary>
		private LaunchParams mLaunchParams;

		public bool connectedFromRedirectData;

		private int mMaintenanceStatusAttempts;
		private Call mMaintenanceCallback;

		/// <summary>
		/// Set after the first MSC timeout, so the first timeout reloads the game and a second one,
		/// of either kind, shows a fatal error with only an exit button.
		/// </summary>
		private bool mMSC_FailedOnce;

		/// <summary>
		/// Set when GameStateLoad and MainGameInit complete and cleared in Stage4 of teardown; each
		/// timeout handler returns early when its flag is set.
		/// </summary>
		private bool mMSCFinished_GameState = false;
		private bool mMSCFinished_MainGameInit = false;

		/// <summary>
		/// Set by teardown and by authentication failure, cleared in PostInit; while set, the MSC
		/// timeout handlers do nothing.
		/// </summary>
		private bool mMSC_Cancelled;

		/// <summary>
		/// True from the moment authentication is requested until a result or refresh token
		/// arrives; while true, the MainGameInit timeout handler does nothing.
		/// </summary>
		private bool mGatewayIsAuthenticating;

		private bool mIsRepeatReconnecting;

		/// <summary>
		/// While true, UpdateLoadingText keeps its schedule but does not change the text; PostInit
		/// clears it.
		/// </summary>
		private bool mPauseLoadingScreen = false;

		public bool IsFirstLoad
		{
			get { return !mStartFinished; }
		}

		public string SessionId { get; set; }

		public GameObject UIRoot;
		public UILayerPanelData[] UILayers;
		public GameObject EntityGameObjectRoot;
		public LoadingScreen LoadingScreen;
		[SerializeField] private Transform DisposeObjectPool;

		private bool mPreInitStarted = false;

		/// <summary>
		/// Set by TokenReconnectComms so a second INVALID_LOGIN does not start another token retry;
		/// cleared on successful authentication.
		/// </summary>
		private bool mIsTokenReconnect = false;

		public GameObject[] HideOnDebugConsole;

		public bool IsReviewVersion = false;

		/// <summary>
		/// Count of checkpoints recorded by GameCheckPoint in review builds, guarded by
		/// mQueueCheckPointLogLock and reset to zero by FlushQueuedCheckPointLogs.
		/// </summary>
		private int QueueCheckPointLogs = 0;
		private object mQueueCheckPointLogLock = new object();

		/// <summary>
		/// Current teardown stage; DisposeComms sets Stage1 and only DisposeCommsInternal moves it
		/// on.
		/// </summary>
		private GameDisposingState mDisposingState = GameDisposingState.None;
		/// <summary>
		/// Call run once when Stage4 finishes, stored by OnCommsDisconnectMainThread.
		/// </summary>
		private Call mCallOnDisposeComplete;

		private GameState mGameState;
		/// <summary>
		/// A/B split names mapped to values, filled by ResponseOnABConfig and set back to null in
		/// Stage4; it is null until the "abt" message arrives.
		/// </summary>
		private Dictionary<string, string> mABTestDataConfig;
		/// <summary>
		/// Child calls of the MainGameInit MultiStageCallback created in PostInit; disposing them
		/// in OnFxManagerLoaded and OnGameABDataLoaded marks those steps complete.
		/// </summary>
		private MultiStageCallback mOnFxManagerLoaded;
		private MultiStageCallback mOnABDataLoaded;

		private KochavaWrapper mKochava = new KochavaWrapper();
		public KochavaWrapper Kochava
		{
			get { return mKochava; }
		}
		/// <summary>
		/// Requires mGameState, which InitialiseGameCore creates.
		/// </summary>
		public void SetCostDiscountEnabled( bool enabled )
		{
			mGameState.SetCostDiscountEnabled( enabled );
		}

		public AppboyWrapper AppboyWrapper { get { return mAppboyWrapper; } }
		private AppboyWrapper mAppboyWrapper = new AppboyWrapper();
		public bool IsNewUser
		{
			get { return mIsNewUser; }
		}

		private QuitGameDialogController mQuitGameDialog;

		public bool IsDisconnecting
		{
			get { return mDisposingState != GameDisposingState.None; }
		}

		public bool ApplicationHasFocus
		{
			get { return mApplicationHasFocus; }
		}

		private System.Action mGameReloadCallback;

		public System.Action GameReloadCallback;

		public bool EnableMetaLogging { get; set; }

		public Dictionary<string, string> ABTestDataConfig
		{
			get { return mABTestDataConfig; }
		}

		/// <summary>
		/// Returns the split value for testName, or "default" when the split is absent. The lookup
		/// is on mABTestDataConfig, which is null before ResponseOnABConfig runs and after Stage4
		/// of teardown, so callers must wait for the A/B data.
		/// </summary>
		public string GetABTestConfig( string testName )
		{
			if( mABTestDataConfig.ContainsKey( testName ) )
			{
				return mABTestDataConfig[testName];
			}
			return "default";
		}

		/// <summary>
		/// One-shot thread-pool timer created after authentication with due time
		/// GAME_TIMEOUT_MILLIS and period -1, meaning no repeat. InternalUpdate pushes its due time
		/// back whenever input is seen, so it fires only after a full timeout without input, and
		/// its callback runs off the main thread.
		/// </summary>
		private Timer mGameTimeoutThreaded;
		/// <summary>
		/// Last input time already applied to the timer, so the timer is changed only when
		/// InputManager reports a new input time.
		/// </summary>
		private float mGameTimeoutLastInputTime;

		/// <summary>
		/// Checked by OnApplicationPause; while true, pause and resume handling after the first
		/// load is skipped.
		/// </summary>
		private bool mFacebookPendingLogin;
		private bool mDeviceSent;
		private bool mIsNewUser;

		/// <summary>
		/// Set in OnInternetVerified while waiting for tracking IDs; Update uses it with
		/// mDeviceInformationStartTime to force CheckMaintenancePage after
		/// DEVICE_INFORMATION_TIMEOUT.
		/// </summary>
		private bool mWaitingOnDeviceInformation = false;
		private long mDeviceInformationStartTime;

		/// <summary>
		/// Most recent disconnect reasons, capacity five, each stamped with local time by
		/// OnCommsDisconnection.
		/// </summary>
		private CircularBuffer<string> mPreviousDisconnectionReasons = new CircularBuffer<string>( 5 );

		public CircularBuffer<string> PreviousDisconnectionReasons
		{
			get { return mPreviousDisconnectionReasons; }
		}

		public bool IsTokenReconnect
		{
			get { return mIsTokenReconnect; }
		}

		private PerformanceSample mGameUpdatePerformanceSample;
		private PerformanceSample mSchedulerPerformanceSample;
		private PerformanceSample mGatewayCommsPerformanceSample;
		private PerformanceSample mRegistrationPerformanceSample;
		private PerformanceSample mInputPerformanceSample;
		private PerformanceSample mRootViewPerformanceSample;
		private PerformanceSample mScriptManagerPerformanceSample;
		private PerformanceSample mAudioEnginePerformanceSample;
		private PerformanceSample mAudioMixerPerformanceSample;
		private PerformanceSample mDelayedDisposePerformanceSample;

		private bool mApplicationHasFocus = true;

		public VCAndroidBridge AndroidBridge = new VCAndroidBridge();

		/// <summary>
		/// Initialises graphics only while Gfx reports it is not initialised; reloads reach
		/// PostInit again and skip Init.
		/// </summary>
		private void InitGfx()
		{
			log.Trace( "InitGfx Start" );
			{
				Gfx gfxInst = Gfx.Inst;
				log.Trace( "Gfx.Inst.IsInitialised: ", Gfx.Inst.IsInitialised );
				if( Gfx.Inst.IsInitialised == false )
				{
					log.Trace( "Gfx.Inst.Init" );
					Gfx.Inst.Init( mGameUpdatePerformanceSample );
				}
			}
			log.Trace( "InitGfx End" );
		}

		/// <summary>
		/// Completion of the FxManager load: disposing the child call marks that step of
		/// MainGameInit complete before loading progress is reported.
		/// </summary>
		private void OnFxManagerLoaded()
		{
			log.Trace( "OnFxManagerLoaded" );
			Disposable.SafeDispose(ref mOnFxManagerLoaded);
			LoadingScreen.ItemFinishedLoading( 0.5f );
		}

		/// <summary>
		/// Runs before Start. The object is kept across scene loads, the dispose pool is
		/// registered, and InitialiseLogger calls Config.Inst.Init, so configuration is ready
		/// before later steps read it.
		/// </summary>
		void Awake()
		{
			UnityEngine.Debug.Log("Game.Awake called");
			UnityEngine.Debug.Log("Current Fullscreen Status:" + Screen.fullScreen);
			DontDestroyOnLoad( gameObject );
			DisposeDelayedManager.Inst.SetDisposePoolObject(DisposeObjectPool);
			log.Info( "Game.cs - Awake Called" );
			InitialiseLogger();
			DiskFileLoader.SetupPaths();
		}
		
		/// <summary>
		/// Publishes the singleton and the start time. Update does nothing until StartPreInit sets
		/// mPreInitStarted, so the startup chain begins only when StartPreInit is called.
		/// </summary>
		void Start()
		{
			UnityEngine.Debug.Log("Game.Start called");
	
			EnableMetaLogging = false;
			log.Info( "Game.cs - Start Called" );
			mInst = this;
			GAME_START_TIMESTAMP = OSTime.GetUTCTime();

			ThreadManager.Inst.Init();
		}

		/// <summary>
		/// Entry point of the startup chain. It starts the self-rescheduling loading text, runs
		/// PreInit, handles launch parameters that are ready, and starts the internet test that
		/// Update then polls each frame.
		/// </summary>
		public void StartPreInit()
		{
			UpdateLoadingText();
			PreInit();
			ProcessLaunchParams( false );

			PerformInternetTest();
		}

		public void DEBUG_SetGameTimeout( int timeInSeconds )
		{ }

		/// <summary>
		/// Writes the stored version only when the key is absent; an existing value is left as it
		/// is.
		/// </summary>
		private void UnityVersionCleanup()
		{
			if( !PlayerPrefs.HasKey( PREFS_KEY_UNITY_VERSION_KEY ) )
			{
				PlayerPrefs.SetString( PREFS_KEY_UNITY_VERSION_KEY, PREFS_KEY_UNITY_VERSION );
				PlayerPrefs.Save();
			}
		}

		/// <summary>
		/// Reached after each successful internet test, reloads included. Only the first load
		/// starts tracking and builds the game core here, because later loads have already rebuilt
		/// the core in Stage4 of teardown. CheckMaintenancePage then runs when tracking IDs are
		/// ready, or from Update once DEVICE_INFORMATION_TIMEOUT has passed.
		/// </summary>
		public void OnInternetVerified()
		{
			if(IsFirstLoad)
			{
				mKochava.Init();
				
				InitialiseGameCore();
			}
			
			mWaitingOnDeviceInformation = true;
			mDeviceInformationStartTime = OSTime.GetUTCTimeMilli();
			DeviceInformation.Inst.ContinueOnTrackingIDsReady(Call.Make(new Delegate(CheckMaintenancePage)));
		}

		public bool InMaintenance()
		{
			return MaintenanceState.InMaintenanceMode;
		}

		/// <summary>
		/// Registered in PreInit for manifest download failures; shows a blocking error whose exit
		/// button is added only when ShowMessage returns true.
		/// </summary>
		private void OnFatalDownloadError(string url)
		{
			UnityEngine.Debug.Log("OnFatalDownloadError");
			LoadingScreen.Disable();
			if(UserFacingErrorMessage.Inst.ShowMessage("pre_error", false))
			{			
				UserFacingErrorMessage.Inst.ShowButton("pre_exit", new EventDelegate(GameQuit));
				UserFacingErrorMessage.Inst.AutoQuitOnBackButton = true;
			}
		}

		/// <summary>
		/// Clearing mWaitingOnDeviceInformation first stops Update's timeout path from calling this
		/// again once the tracking-ID callback has run.
		/// </summary>
		private void CheckMaintenancePage()
		{
			log.Trace( "CheckMaintenancePage" );
			mWaitingOnDeviceInformation = false;
			MaintenanceState.Check(Call.Make(new Delegate(InitUserAccount)));
		}

		/// <summary>
		/// While mIsDoingUserPluginLogin is set, InternalUpdate ticks UserAccountManager and
		/// FlushQueuedCheckPointLogs notifies it; OnUserLoggedIn clears the flag.
		/// </summary>
		private void InitUserAccount()
		{
			log.Info("InitUserAccount");
			mIsDoingUserPluginLogin = true;
			GameLoginController.Inst.InitAccountLogin(OnUserLoggedIn);
		}

		/// <summary>
		/// Continues to PostInit whatever the login result is; the result is only logged here.
		/// </summary>
		private void OnUserLoggedIn(UserAccountManager.LoginData data, UserAccountManager.LoginResult result)
		{
			log.Info("OnUserLoggedIn: ", data.socialNetwork, " result: ", result);

			mIsDoingUserPluginLogin = false;
			LoadingScreen.ItemFinishedLoading(1.0f);
			PostInit();
		}

		public void SaveLanguageToServer(string language)
		{
			log.Info("LOCALE : Sending ",language," to framework");
			// Builds the JSON body by concatenation, e.g. "fr_FR" becomes {"language":"fr_FR"}; no
			// reply handler is passed.
			RootView.Inst.FrameworkComms.SetLanguage(StringUtil.EmptyStringBuilder.Append("{\"language\":\"").Append(language).Append("\"}").ToString(), null);
		}

		/// <summary>
		/// Sends only when base comms exist and are connected; otherwise logs an error and does
		/// nothing.
		/// </summary>
		public void SendChatLanguageToBaseServer()
		{
			if (mBaseComms != null && mBaseComms.Connected)
			{
				log.Info("SendChatLanguageToBaseServer: ", Config.Inst.ChatLanguage);
				mBaseComms.SetChatLanguage(Config.Inst.ChatLanguage);
			}
			else
			{
				log.Error("SendChatLanguageToBaseServer failed");
			}
		}

		/// <summary>
		/// With single-language enforcement only FALLBACK_LANGUAGE passes; otherwise the code must
		/// exactly match an entry of Config.AllLanguageList.
		/// </summary>
		public bool IsLanguageValid(string language)
		{
			if (Config.Inst.ENFORCE_SINGLE_LANGUAGE)
			{
				return Config.Inst.FALLBACK_LANGUAGE == language;
			}

			for (int i = 0; i < Config.AllLanguageList.Length; i++)
			{
				if (Config.AllLanguageList[i] == language)
				{
					return true;
				}
			}
			return false;
		}
		
		/// <summary>
		/// Standard reload: clears any on-screen error and disconnects with ReconnectComms as the
		/// completion, so teardown runs through all four stages and startup then restarts from the
		/// internet test.
		/// </summary>
		public void ReloadGame( string reason )
		{
			UserFacingErrorMessage.Inst.RemoveMessage();
			OnCommsDisconnection(reason, Call.Make<GameObject>(new Delegate<GameObject>(ReconnectComms), null));
		}

		/// <summary>
		/// Runs callback once after time seconds, waited with WaitForSeconds in a coroutine on this
		/// behaviour.
		/// </summary>
		public void StartDelayedCallback(SimpleDelayedCallback callback, float time)
		{
			StartCoroutine(CallbackDelay(callback, time));
		}

		protected IEnumerator CallbackDelay(SimpleDelayedCallback callback, float time)
		{
			YieldInstruction timeDelay = new WaitForSeconds(time);
			yield return timeDelay;
			callback();
		}

		/// <summary>
		/// Scheduled once by PostInit on the first load. Returns if MainGameInit completed, loading
		/// was cancelled or authentication is still pending. On the first real timeout it logs
		/// pending requests and reloads; on a second it cancels, hides loading and shows a fatal
		/// error offering only exit.
		/// </summary>
		private void OnElapsed_MultiStageCallbackTimerFor_MainGameInit()
		{
			if (mMSCFinished_MainGameInit || mMSC_Cancelled || mGatewayIsAuthenticating)
			{
				return;
			}
			DataManager.Inst.LogPendingRequests();
			MultiStageCallback.LogDebugInfo();

			if (mMSC_FailedOnce == false)
			{
				// First time failing -> try to reload the game
				log.Remote("MultiStageCallback Timed out(FIRST TIME)", "MainGameInit has taken ", MSC_MainGameInit_Timeout, " seconds @",
					Time.time);
				ReloadGame("MainGameInit MSC Timed Out");
				mMSC_FailedOnce = true;
			}
			else
			{
				mMSC_Cancelled = true;
				LoadingScreen.Disable();
				if(UserFacingErrorMessage.Inst.ShowMessage("pre_error", false))
				{
					UserFacingErrorMessage.Inst.ShowButton("pre_exit", new EventDelegate(GameQuit));
					UserFacingErrorMessage.Inst.AutoQuitOnBackButton = true;
				}
				log.Remote("MultiStageCallback Timed out", "MainGameInit has taken ", MSC_MainGameInit_Timeout, " seconds @",
					Time.time);
			}
		}

		/// <summary>
		/// Same two-strike handling as the MainGameInit handler, keyed on GameStateLoad completion
		/// and sharing mMSC_FailedOnce, so an earlier failure of either kind makes this one fatal.
		/// </summary>
		private void OnElapsed_MultiStageCallbackTimerFor_GameStateLoaded()
		{
			if (mMSCFinished_GameState || mMSC_Cancelled)
			{
				return;
			}
			DataManager.Inst.LogPendingRequests();
			MultiStageCallback.LogDebugInfo();

			if (mMSC_FailedOnce == false)
			{
				// First time failing -> try to reload the game
				log.Remote("MultiStageCallback Timed out(FIRST TIME)", "GameStateLoaded has taken ", MSC_GameStateLoaded_Timeout," seconds @",
					Time.time);
				ReloadGame("GameStateLoaded MSC Timed Out");
				mMSC_FailedOnce = true;
			}
			else
			{ 
				mMSC_Cancelled = true;
				LoadingScreen.Disable();
				if(UserFacingErrorMessage.Inst.ShowMessage("pre_error", false))
				{
					UserFacingErrorMessage.Inst.ShowButton("pre_exit", new EventDelegate(GameQuit));
					UserFacingErrorMessage.Inst.AutoQuitOnBackButton = true;
				}
				log.Remote("MultiStageCallback Timed out", "GameStateLoaded has taken ", MSC_GameStateLoaded_Timeout," seconds @",
					Time.time);
			}
		}

		/// <summary>
		/// Reschedules itself every LOADING_TEXT_UPDATE_INTERVAL seconds until mStartFinished
		/// becomes true; after that the chain stops and is not restarted by reloads.
		/// </summary>
		private void UpdateLoadingText()
		{
			if( mStartFinished == false )
			{
				if( mPauseLoadingScreen == false )
				{
					LoadingScreen.NextLoadingText();
				}
				StartCoroutine( CallbackDelay( UpdateLoadingText, LOADING_TEXT_UPDATE_INTERVAL ) );
			}
		}

		protected override void OnTaldevexDestroy()
		{
			GAME_START_TIMESTAMP = 0;
			base.OnTaldevexDestroy();
		}

		/// <summary>
		/// Applies launch data given as a JSON dictionary: the auth platform and credential,
		/// environment, server hosts and ports, storage and maintenance URLs and the CDN, then
		/// initialises DataManager. Missing or null string keys read as empty through getString.
		/// </summary>
		public void SetPlayerInfo( Dictionary<string, object> jsonData )
		{
			log.Info( "SetPlayerInfo" );

			Func<string, string> getString = (key) =>
			{
				object value;
				if( jsonData.TryGetValue( key, out value ) && value != null )
				{
					return value.ToString();
				}
				return string.Empty;
			};

			// A missing, null or non-numeric socialNetwork returns before anything is changed;
			// e.g. the string "3" and the number 3 both pass, since the value is turned into text
			// before parsing.
			object lSocialNetworkObj;
			if( !jsonData.TryGetValue( "socialNetwork", out lSocialNetworkObj ) || lSocialNetworkObj == null )
			{
				log.Fatal( "Social network not found in json data" );
				return;
			}

			int lSocialNetworkInt;
			if( !int.TryParse( lSocialNetworkObj.ToString(), out lSocialNetworkInt ) )
			{
				log.Fatal( "Social network is not a number: ", lSocialNetworkObj );
				return;
			}
			// Plain numeric cast; a number with no named enum member is kept as it is.
			AuthPlatform lSocialNetwork = (AuthPlatform) lSocialNetworkInt;

			// The two web platforms override the reported device platform; any other platform
			// leaves it unchanged.
			if( lSocialNetwork == AuthPlatform.FB_MOBILE )
			{
				ClientProperties.Inst.WebDeviceOverride = DevicePlatform.FB_WEB_MOBILE;
			}
			else if( lSocialNetwork == AuthPlatform.FB_WEB )
			{
				ClientProperties.Inst.WebDeviceOverride = DevicePlatform.FB_WEB_DESKTOP;
			}

			string lSignedRequest = getString( "signed_request" );
			string lAccessToken = getString( "access_token" );
			string lTaldevexSignedRequest = getString( "kixigned_request" );

			string lAuthType = string.Empty;
			string lAuthData = string.Empty;
			string lTrackingIds = getString( "tracking_ids" );
			DeviceInformation.Inst.TRACKING_IDS = lTrackingIds;

			// The first non-empty credential wins, in this order: signed_request,
			// kixigned_request, access_token; if all are empty, type and data stay empty and only
			// an error is logged below.
			if( !string.IsNullOrEmpty( lSignedRequest ) )
			{
				lAuthType = "signed_request";
				lAuthData = lSignedRequest;
			}
			else if( !string.IsNullOrEmpty( lTaldevexSignedRequest ) )
			{
				lAuthType = "kixigned_request";
				lAuthData = lTaldevexSignedRequest;
			}
			else if( !string.IsNullOrEmpty( lAccessToken ) )
			{
				lAuthType = "access_token";
				lAuthData = lAccessToken;
			}

			log.Info( "SetPlayerInfo -> SetLoginData" );
			UserAccountManager.Inst.SetLoginData(
				lSocialNetwork,
				lAuthType,
				lAuthData );

			if( lSocialNetwork == AuthPlatform.FB_MOBILE )
			{
				GameLoginController.Inst.PrimaryLoginType = AuthPlatform.FB_MOBILE;
			}
			else if( lSocialNetwork == AuthPlatform.FB_WEB )
			{
				GameLoginController.Inst.PrimaryLoginType = AuthPlatform.FB_WEB;
			}

			// Identity is stored only when both type and data are non-empty, although SetLoginData
			// above runs either way.
			if( !string.IsNullOrEmpty( lAuthType ) && !string.IsNullOrEmpty( lAuthData ) )
			{
				if( mPlatformComms != null && mPlatformComms is WebPlatformComms )
				{
					((WebPlatformComms) mPlatformComms).SetPlatformType( lSocialNetwork ); //this is to ensure web applications create the correct auth types
				}
				Config.Inst.SetPlayerIdentity( lSocialNetwork, lAuthType, lAuthData );
			}
			else
			{
				log.Error( "AuthType or AuthData is not valid. Type: ", lAuthType, " | Data: ", lAuthData,
					" | trackingIds: ", lTrackingIds );
			}

			string lEnvironment = getString( "environment" );
			string lHockeyAppId = getString( "hockeyapp_id" );
			Config.Inst.SetEnvironment( lEnvironment, lHockeyAppId );

			// gameurl serves both as the CDN root passed to SetServerHosts and as the value passed
			// to SetCDN; the port lists are passed as raw strings.
			string lCdnPath = getString( "gameurl" );
			string lGatewayHostname = getString( "gatewayHost" );
			string lGatewayServerPorts = getString( "gatewaySocketPorts" );
			string lCombatHostname = getString( "combatHost" );
			string lCombatServerPorts = getString( "combatSocketPorts" );
			Config.Inst.SetServerHosts( lGatewayHostname, lCombatHostname, lCdnPath );
			Config.Inst.SetServerPorts( lGatewayServerPorts, lCombatServerPorts );

			Config.Inst.SetAWS( getString( "aws_root_url" ), getString( "aws_target_bucket" ) );
			Config.Inst.SetAvatarsBucket( getString( "avatars_bucket" ) );

			Config.Inst.SetMaintenanceURL( getString( "maintenanceURL" ) );

			Config.Inst.SetCDN( lCdnPath );
			// Must come last: DataManager is initialised with the CDN path configured just above.
			DataManager.Inst.Init( Config.Inst.GetCDNPath() );
		}

		/// <summary>
		/// Fatal path for the game-state pack: hides loading and shows an error whose only button
		/// quits.
		/// </summary>
		public void OnGameStateDataLoadFailed( object obj )
		{
			UnityEngine.Debug.Log("OnGameStateDataLoadFailed");
			LoadingScreen.Disable();
			if(UserFacingErrorMessage.Inst.ShowMessage("pre_error", false))
			{
				UserFacingErrorMessage.Inst.ShowButton("pre_exit", new EventDelegate(GameQuit));
				UserFacingErrorMessage.Inst.AutoQuitOnBackButton = true;
			}
		}

		/// <summary>
		/// Reads the pack bytes into mGameState with a Reader. The using block disposes callback,
		/// the GameStatePack child, even if deserialising throws; the descriptor pack is removed
		/// only when no exception escaped.
		/// </summary>
		public void OnGameStateDataLoaded( object obj, MultiStageCallback callback )
		{
			using (callback)
			{
				byte[] lBytes = (byte[]) obj;

				using (MemoryStream lMemStream = new MemoryStream( lBytes ))
				{
					using (Reader lReader = new Reader( lMemStream ))
					{
						mGameState.Serialize( lReader );
					}
				}
			}
			DataManager.Inst.RemoveDescriptorPack( "gamestate" );
		}

		/// <summary>
		/// Completion of GameStateLoad, which runs when its client-settings and game-state-pack
		/// children are done. The gateway connect starts inside the using, so the OnGameStateLoaded
		/// child of MainGameInit is disposed right after; then platform and version values are
		/// written into the root context.
		/// </summary>
		private void OnGameStateLoaded( MultiStageCallback onComplete )
		{
			mMSCFinished_GameState = true;
			log.Info( "OnGameStateLoaded" );
			using (onComplete)
			{
				ConnectGateway();
			}
			Context context = Context.Root;
			context[ "platformInfo.device" ] = "android";
			context[ "platformInfo.deviceType" ] = GfxQualitySettings.Inst.CurrentDevice.ToString();

			Context configContext = context.Get( "config" );
			// Display version is the hard version, a dot and the soft version; e.g. hard 12 and
			// soft 3 give "12.3".
			configContext[ "displayVersion" ] = StringUtil.EmptyStringBuilder.Append( Config.CLIENT_HARD_VERSION ).Append( '.' ).Append( Config.CLIENT_SOFT_VERSION ).ToString();
			configContext[ "enforceSingleLanguage" ] = Config.Inst.ENFORCE_SINGLE_LANGUAGE ? 1 : 0;

			RootView.Inst.OnGameStateReady();

			InputManager.Inst.WriteControlSchemeContext();
		}

		/// <summary>
		/// Completion of the ABConfigLoad callback from ResponseOnABConfig: drops the config pack,
		/// applies A/B overrides to static data, then completes the OnABDataLoaded step of
		/// MainGameInit.
		/// </summary>
		private void OnGameABDataLoaded()
		{
			DataManager.Inst.RemoveDescriptorPack( "config" );
			log.Info( "AB Test Data Loaded" );
			mGameState.SetupPostABStaticData();
			Disposable.SafeDispose(ref mOnABDataLoaded);
			LoadingScreen.ItemFinishedLoading( 1.0f );
		}

		/// <summary>
		/// Sends one analytics event describing the device, build and session; the date format puts
		/// {} where the zone label goes and replaces it with GMT afterwards.
		/// </summary>
		private void SendClientInfo()
		{
			// TimeSpan text such as "01:02:03.4560000"; the last five characters are cut off
			// below, leaving "01:02:03.45".
			var gameUptIme = System.TimeSpan.FromSeconds(TimeManager.GetTimeSeconds()).ToString() ;
			AnalyticsService.Inst.LogEvent( "client_info", new[]
			                                               {
				                                               new AnalyticEventData( "systemInfo", Services.Inst.DeviceInfoDictionary ),
				                                               new AnalyticEventData( "os", Services.Inst.OperatingSystem ),
				                                               new AnalyticEventData( "ip", Config.Inst.CLIENT_IP ),
				                                               new AnalyticEventData( "buildMark", Config.BUILD_MARK ),
				                                               new AnalyticEventData( "model", Services.Inst.DeviceModel ),
				                                               new AnalyticEventData( "buildId", Config.BUILD_MARK ),
				                                               new AnalyticEventData( "developmentBuild", Config.Inst.IS_DEVELOPMENT_BUILD.ToString() ),
				                                               new AnalyticEventData( "userId", Config.Inst.IsUserIdLastKnown() ? Config.Inst.USERID_OrLastKnown : Config.Inst.USER_ID ),
				                                               new AnalyticEventData( "sessionId", Config.Inst.SESSION_ID ),
				                                               new AnalyticEventData( "clientSessionGUID", Services.CLIENT_SESSION_GUID ),
				                                               new AnalyticEventData( "socialNet", Config.Inst.SOCIAL_NETWORK.ToString() ),
				                                               new AnalyticEventData( "environment", Config.Inst.BUILD_ENV ),
				                                               new AnalyticEventData( "date", DateTime.UtcNow.ToString( "ddd MMM dd HH:mm:ss {}zzzz yyyy" ).Replace("{}", "GMT") ),
                                                               new AnalyticEventData( "gameUpTime", gameUptIme.Substring(0, gameUptIme.Length - 5)),
				                                               new AnalyticEventData( "qualitySettings", GfxQualitySettings.Inst.QualitySettingsDictionary() ),
				                                               new AnalyticEventData( "bundleId", Config.Inst.HOCKEY_APP_BUNDLEID ),
				                                               new AnalyticEventData( "version", Config.Inst.HOCKEY_APP_APPVERSION )
			                                               });
		}

		/// <summary>
		/// Completion of MainGameInit. Starts audio, tells the root view data is ready, and
		/// requests the base view only if GetBaseOnGameReady has already run; otherwise that method
		/// makes the request later. On reloads mStartFinished stays true, so the request is made
		/// here.
		/// </summary>
		private void OnGameReady()
		{
			mMSCFinished_MainGameInit = true;
			log.Info( "GetBaseOnGameReady" );
			AudioEngine.Inst.Init();
			AudioStateMixer.Inst.Init();
			RootView.Inst.OnDataReady();
			RootView.Inst.BaseControl.RefreshInstancesContext();
			if( mStartFinished )
			{
				log.Info( "GetBaseOnGameReady\n" );
				RootView.Inst.RequestBaseView( null, null, null );
			}
		}

		/// <summary>
		/// Other half of the handshake with OnGameReady: whichever runs second requests the base
		/// view, so it is requested once in either order. Setting mStartFinished also ends the
		/// first load.
		/// </summary>
		public void GetBaseOnGameReady()
		{
			if( mMSCFinished_MainGameInit )
			{
				log.Info( "GetBaseOnGameReady\n" );
				RootView.Inst.RequestBaseView( null, null, null );
			}
			mStartFinished = true;
		}

		/// <summary>
		/// Runs on a thread-pool thread when the one-shot timer expires; the disconnect work is
		/// queued to the main thread by OnCommsDisconnection.
		/// </summary>
		private void OnGameTimeoutThreaded_Elapsed( object state )
		{
			log.Info( "Game timeout threaded timer has triggered" );
			if( mGameTimeoutThreaded == null )
			{
				log.Remote("ERROR.Game.OnGameTimeoutThreaded", "Recieved game timeout from a null object");
				return;
			}
			UserInputGameTimeout();
		}

		/// <summary>
		/// Shared by the threaded timer, the per-frame idle check and other callers. Marks the
		/// gateway disconnect as user-triggered before teardown; the message uses whole minutes,
		/// e.g. 600 / 60 gives 10.
		/// </summary>
		public void UserInputGameTimeout()
		{
			log.Trace( "UserInputGameTimeout GatewayComms: ", mGatewayComms );
			if( mGatewayComms != null )
			{
				mGatewayComms.UserTriggeredDisconnect = true;
			}
			OnCommsDisconnection("Game: User inactive for "+GAME_TIMEOUT/60+" minutes", GAME_TIMEOUT_MESSAGE);
		}

		private void OnBaseConnectionAuthenticated()
		{
			WritePlatformContext();
		}

		/// <summary>
		/// Requires mPlatformComms from InitialisePlatformComms; brag support is written as 1 or 0
		/// for context bindings.
		/// </summary>
		private void WritePlatformContext()
		{
			Context platformContext = Context.Root.Get( "platform" );
			platformContext[ "enableBrag" ] = mPlatformComms.CanBrag ? 1 : 0;
		}

		/// <summary>
		/// Order matters: the main-thread queue runs first so work queued from other threads, such
		/// as a disconnect, is seen this frame. While disposing, only the next teardown stage runs.
		/// Otherwise the internet check or the tracking-ID timeout is serviced, and InternalUpdate
		/// always follows.
		/// </summary>
		void Update()
		{
			if (!mPreInitStarted)
			{
				return;
			}

			ThreadManager.Inst.UpdateMainThread();

			MaintenanceState.Update();

			// If we are currently waiting for the dispose messages to happen
			if(mDisposingState != GameDisposingState.None)
			{
				DisposeCommsInternal();
				return;
			}

			// Internet check has failed and needs to be performed again
			if (!mInternetConnectionVerified && mPerformingInternetCheck)
			{
				UpdateInitialInternetCheck();
			} // Device Information is taking too long
			else if (mWaitingOnDeviceInformation &&
				OSTime.GetUTCTimeMilli() > mDeviceInformationStartTime + DEVICE_INFORMATION_TIMEOUT)
			{
				// DEVICE_INFORMATION_TIMEOUT has passed: the pending tracking-ID callback is
				// replaced with null and the maintenance check starts directly, so startup goes on
				// without the IDs.
				log.Info("Waiting on device information timed out");
				mWaitingOnDeviceInformation = false;
				DeviceInformation.Inst.ContinueOnTrackingIDsReady(null);

				CheckMaintenancePage();
			} // This is a normal update cycle

			InternalUpdate();
		}

		/// <summary>
		/// Shows the fatal error with an exit button; this path neither hides the loading screen
		/// nor sets back-button quit.
		/// </summary>
		public void OnGameQuitRequired( string reason )
		{
			log.Remote("Game::OnGameQuitRequired", reason);
			if(UserFacingErrorMessage.Inst.ShowMessage("pre_error", false))
			{
				UserFacingErrorMessage.Inst.ShowButton("pre_exit", new EventDelegate(GameQuit));
			}
		}

		/// <summary>
		/// Can be called off the main thread: the work is queued there, shows the loading screen
		/// and starts StartQuitGame by name, which quits after 0.5 s.
		/// </summary>
		public void DelayedGameQuit()
		{
			ThreadManager.Inst.RunInMainThread( ()=>
			{
				if( LoadingScreen != null )
				{
					LoadingScreen.Enable( RootView.ViewType.Base );
				}
				StartCoroutine( "StartQuitGame" );
			} );
		}
		
		private System.Collections.IEnumerator StartQuitGame()
		{
			yield return new WaitForSeconds( 0.5f );
			Application.Quit();
		}
		
		/// <summary>
		/// Quits immediately, logging the caller's stack trace.
		/// </summary>
		public void GameQuit()
		{
			log.Info( "GameQuit - calling Application.Quit\n", System.Environment.StackTrace );
			Application.Quit();
		}

		/// <summary>
		/// Called on both pause and resume. Resuming in maintenance always reloads. Otherwise,
		/// after the first load, input is cleared and unlocked; on resume the gateway is pinged
		/// when authenticated, or the game reloads, and launch parameters are processed, forced
		/// when no view change is pending. Recording mLastResumeTime first lets a disconnect soon
		/// after resume reload through WithinResumeTimeframe.
		/// </summary>
		private void OnApplicationPause( bool isPaused )
		{
			mLastResumeTime = TimeManager.GetTimeSeconds();
			if ( !isPaused && MaintenanceState.InMaintenanceMode )
			{
				ReloadGame("Resume while in Maintenance");
			}
			else if( !IsFirstLoad && (mFacebookPendingLogin == false) )
			{
				// NB - this doubled up when coming back from the FB auth dialog
				InputManager.Inst.ClearInputBuffer();
				InputManager.Inst.SetLocked(null);

				if( !isPaused )
				{
					log.Info("On Resume Start");
					// resume related information
					log.Info("Gateway Comms - ",mGatewayComms);
					log.Info("External Login Activity - ",UserAccountManager.Inst.LoginInProcess);

					// During an external login the gateway check is skipped, so returning from a
					// login screen does not reload the game.
					if( UserAccountManager.Inst.LoginInProcess == false )
					{
						// gateway
						if (mGatewayComms!=null && mGatewayComms.IsConnected && mGatewayComms.IsAuthenticated &&
						    mGatewayComms.SendPing())
						{
							log.Info("Ping sent to Gateway");
						}
						else
						{
							// We are not connected, we probably need to reconnect
							log.Info("Gateway Comms not open. Cannot send ping");
							ReloadGame("Comms not connected OnApplicationResume");
						}
					}

					// Resets the idle clock, so time spent suspended does not count as inactivity
					// on the next frame.
					InputManager.Inst.LastInputTime = TimeManager.GetRealTimeSinceStartup();
					ProcessLaunchParams( !RootView.Inst.ChangeViewPending );
					log.Info("On Resume Complete");
				}
				else
				{
					log.Info("On Application Suspend");
					GameCheckPoint("Game", "On Application Suspend");
				}
			}
		}

		/// <summary>
		/// Tells the gateway the user is leaving, then tears down. DisposeComms only sets Stage1
		/// and the staged work would need later Update calls, so the root view and the gateway are
		/// also disposed directly here.
		/// </summary>
		void OnApplicationQuit()
		{
			log.Info( "OnApplicationQuit" );
			GameHasQuit = true;
			DHUtils.SetGameUserInfo( "EXIT_GAME" );
			UnityEngine.Debug.Log("OnApplicationQuit");

			if( mGatewayComms != null )
			{
				mGatewayComms.UserTriggeredDisconnect = true;
				mGatewayComms.SendDisconnectToGateway();
			}

			DisposeComms();
			RootView.Inst.Dispose();
			DisposeGatewayComms( true );
		}

		private void OnGUI()
		{
			InputManager.Inst.OnGUI();
			RootView.Inst.OnGUI();
		}

		public void OnPress( bool isPressed )
		{
			InputManager.Inst.OnPress( isPressed );
		}

		/// <summary>
		/// Always logs locally; in review builds it also counts the checkpoint so
		/// FlushQueuedCheckPointLogs can report the count remotely.
		/// </summary>
		public void GameCheckPoint( string name, string message )
		{
			log.Info( "GameCheckPoint [", name, "] : ", message );
			if( IsReviewVersion )
			{
				// Reviewers are not allowed to access the console to diagnose issues
				// Stream the logs to the server so they can be viewed
				lock( mQueueCheckPointLogLock )
				{
					QueueCheckPointLogs++;
				}
			}
		}

		/// <summary>
		/// At most once per ten-second tick, reads and zeroes the counter under the lock and sends
		/// one remote log with the count; e.g. three checkpoints give "Additional 3 logs added".
		/// During plugin login the account manager is told first.
		/// </summary>
		private void FlushQueuedCheckPointLogs()
		{
			if( TimeManager.TimeTenSecondPassed )
			{
				int lCount = 0;
				lock( mQueueCheckPointLogLock )
				{
					lCount = QueueCheckPointLogs;
					QueueCheckPointLogs = 0;
				}

				if( lCount > 0 )
				{
					log.Info( "FlushQueuedCheckPointLogs. mIsDoingUserPluginLogin: ", mIsDoingUserPluginLogin );
					if( mIsDoingUserPluginLogin )
					{
						UserAccountManager.Inst.OnBeforeCheckpointLogged();
					}
					log.Remote( "GameCheckPoint Update", "Additional ", lCount, " logs added" );
				}
			}
		}

		private void UpdateUserAccountManager()
		{
			if( mIsDoingUserPluginLogin )
			{
				UserAccountManager.Inst.Update();
			}
		}

		/// <summary>
		/// Per-frame body, run from Update when not disposing. Each subsystem runs inside its own
		/// performance sample nested under Game.Update. Gateway comms update first, so messages
		/// received this frame are handled before the scheduler, input, view and scripts run.
		/// </summary>
		private void InternalUpdate()
		{
			mGameUpdatePerformanceSample.Start();

			TimeManager.Update();
			float lDt = TimeManager.GetDt();

			FlushQueuedCheckPointLogs();

			UpdateUserAccountManager();

			// Update the comnms, this will reconnect if the socket closed in the background
			if( mGatewayComms != null )
			{
				mGatewayCommsPerformanceSample.Start();
				mGatewayComms.Update();
				mGatewayCommsPerformanceSample.Stop();
			}

			// Registration is not updated on the root view's first loading frame.
			if( !RootView.Inst.IsFirstLoadingFrame )
			{
				mRegistrationPerformanceSample.Start();
				Registration.Update();
				mRegistrationPerformanceSample.Stop();
			}

			ThrottledDataLoader.Inst.Update();

			// Update the scheduler
			mSchedulerPerformanceSample.Start();
			Scheduler.Inst.Update();
			mSchedulerPerformanceSample.Stop();

			mInputPerformanceSample.Start();
			InputManager.Inst.Update();
			mInputPerformanceSample.Stop();

			// Update the view
			mRootViewPerformanceSample.Start();
			RootView.Inst.Update( lDt );
			mRootViewPerformanceSample.Stop();

			// Update script calls
			mScriptManagerPerformanceSample.Start();
			ScriptManager.Inst.Update( lDt );
			mScriptManagerPerformanceSample.Stop();

			mAudioEnginePerformanceSample.Start();
			AudioEngine.Inst.Update();
			mAudioEnginePerformanceSample.Stop();

			mAudioMixerPerformanceSample.Start();
			AudioStateMixer.Inst.Update( lDt );
			mAudioMixerPerformanceSample.Stop();

			mDelayedDisposePerformanceSample.Start();
			DisposeDelayedManager.Inst.Update(lDt);
			mDelayedDisposePerformanceSample.Stop();

			// Stability is written only while connected; after a disconnect the last value stays
			// until Stage3 resets InternetStatusComponent.
			if( mGatewayComms != null && mGatewayComms.IsConnected )
			{
				InternetStatusComponent.GatewayIssue = !mGatewayComms.GatewayConnectionStable;
			}

			PingSampler.Inst.Update();

			if( Gfx.Inst.IsInitialised )
			{
				Gfx.Inst.Render( lDt );
			}

			mGameUpdatePerformanceSample.Stop();

			// Inactivity handling runs only on an authenticated connection. The threaded timer is
			// pushed back whenever the input time changes, and a frame check fires when both time
			// since startup and idle time exceed GAME_TIMEOUT; e.g. at 600 s, 601 s idle after ten
			// minutes of runtime triggers it.
			if( mGatewayComms != null && mGatewayComms.IsConnected && mGatewayComms.IsAuthenticated )
			{
				if( mGameTimeoutThreaded != null && mGameTimeoutLastInputTime != InputManager.Inst.LastInputTime )
				{
					mGameTimeoutLastInputTime = InputManager.Inst.LastInputTime;
					// Period -1 keeps the timer one-shot; only its due time moves.
					mGameTimeoutThreaded.Change( GAME_TIMEOUT_MILLIS, -1 );
				}
				if( TimeManager.GetRealTimeSinceStartup() > GAME_TIMEOUT && InputManager.Inst.IdleTime > GAME_TIMEOUT )
				{
					UserInputGameTimeout();
				}
			}
			
			mKochava.UpdateKochavaLog(false);

			// Gives up the rest of this thread's time slice to other ready threads.
			Thread.Sleep( 0 );
		}

		/// <summary>
		/// Marks input as just received and moves the threaded timer's due time a full timeout
		/// ahead.
		/// </summary>
		public void ResetGameTimeout()
		{
			InputManager.Inst.LastInputTime = TimeManager.GetRealTimeSinceStartup();

			if( mGameTimeoutThreaded != null )
			{
				mGameTimeoutThreaded.Change( GAME_TIMEOUT_MILLIS, -1 );
			}
		}

		/// <summary>
		/// Same disconnect-and-reconnect as ReloadGame, but any on-screen error is left in place.
		/// </summary>
		private void ReloadToAccountSelectionDialog(string reason)
		{
			OnCommsDisconnection(reason, Call.Make<GameObject>(new Delegate<GameObject>(ReconnectComms), null));
		}

		/// <summary>
		/// Logs out of the account before the teardown, so the reconnect that follows starts a
		/// fresh login.
		/// </summary>
		public void Logout()
		{
			log.Info("Triggering logout");
			UserFacingErrorMessage.Inst.RemoveMessage();
			GameLoginController.Inst.LogoutFromAccount(true);
			ReloadToAccountSelectionDialog("Account Logout");
		}

		public bool WithinResumeTimeframe()
		{
			// True when the last pause or resume was under 6 s ago and happened more than 5000 s
			// into game time; e.g. resumed at 6000 s, now 6004 s gives true and now 6007 s gives
			// false.
			return TimeManager.GetTimeSeconds() - mLastResumeTime < 6f &&
			       mLastResumeTime > 5000f;
		}

		/// <summary>
		/// Cancels a pending maintenance check, disposes any running internet test, ends checking
		/// and hides the web view; every main-thread disconnect calls it first.
		/// </summary>
		public void CancelAnyInternetOrMaintenanceChecks()
		{
			MaintenanceState.Cancel();
			if (mInternetConnectionTest != null)
			{
				mInternetConnectionTest.Dispose();
				mInternetConnectionTest = null;
			}
			mPerformingInternetCheck = false;
			WebView.Inst.Disable();

		}

		public void OnPingSamplerTriggered()
		{
			RootView.Inst.OnPingSamplerTriggered();
		}

		/// <summary>
		/// Ignored while a disconnect or another combat error is in progress. Setting
		/// mDisconnectInProgress also makes DispatchBase drop base messages until the dialog
		/// closes.
		/// </summary>
		public void OnCombatServerFail(string message, string messType)
		{
			if (mDisconnectInProgress)
			{
				return;
			}
			log.Error( "Comms disconnect: ", message, "\n", Environment.StackTrace );
			mDisconnectInProgress = true;
			GameEventManager.Inst.AddPopupDialog(messType,
				"/dialog.messagebox." + messType,
				Call<GameObject>.Make(new Delegate<GameObject>(Inst.CloseCombatConnectionErrorDialog)),
				string.Empty,
				string.Empty,
				"UIAssets/Prefabs/UI/Popups/GenericPopupDialog.prefab",
				PING_GATEWAY_TIMEOUT_EXTRA, 0);
		}

		/// <summary>
		/// Clears the in-progress flag. In a combat view it returns to the previous view, passing
		/// the battle log and short battle id when the log is non-empty; elsewhere it only hides
		/// the loading screen.
		/// </summary>
		private void CloseCombatConnectionErrorDialog(GameObject obj)
		{
			mDisconnectInProgress = false;

			if( RootView.Inst.CurrentView is CombatView || RootView.Inst.CurrentView is CombatTutorialView )
			{
				if( RootView.Inst.CombatControl != null && !string.IsNullOrEmpty( RootView.Inst.CombatControl.BattleLog ) )
				{
					RootView.Inst.RequestPreviousView( RootView.Inst.CombatControl.BattleLog, RootView.Inst.CurrBattleIDShort, false );
				}
				else // It's not possible for us to acurrately see the combat log, just go to previous menu
				{
					RootView.Inst.RequestPreviousView( null, null, false );
				}
			}
			else
			{
				LoadingScreen.Disable();
			}
		}

		public void RecordDeviceToken()
		{
			// Sends the push token at most once while mDeviceSent is false; skipped for the
			// USER_ID compared here and when no token exists yet. Called when the base connection
			// is confirmed.
			if( mDeviceSent || Config.Inst.USER_ID == "1000" ) //failsafe for syncing push token while offline
			{
				return;
			}
			string lToken = Config.Inst.PUSH_TOKEN;

			if( !string.IsNullOrEmpty( lToken ) )
			{
				Dictionary<string, string> lData = new Dictionary<string, string>();
				lData.Add( "token", Config.Inst.PUSH_TOKEN );
				lData.Add( "platform", "android" );
				string json = Json.Serialize( lData );
				mFrameworkComms.SetPush( json );
				mDeviceSent = true;
			}
		}

		public void PauseLoadingScreen( bool pause )
		{
			mPauseLoadingScreen = pause;
		}

		public void OnQuitGameDialogClosed()
		{
			mQuitGameDialog = null;
		}

		/// <summary>
		/// Creates LaunchParams when none is held, then processes its parameters if they are marked
		/// TriggerNow or forceProcess is set, dropping the object afterwards so the next call
		/// starts from a new one.
		/// </summary>
		public void ProcessLaunchParams( bool forceProcess )
		{
			log.Trace( "ProcessLaunchParams lparams: ", mLaunchParams );
			if( mLaunchParams == null )
			{
				mLaunchParams = new LaunchParams();
			}
			if( mLaunchParams != null && mLaunchParams.Params != null )
			{
				if( mLaunchParams.TriggerNow || forceProcess )
				{
					LaunchParamHandler lLaunchParamHandler = new LaunchParamHandler();
					lLaunchParamHandler.Process( mLaunchParams.Params );
					mLaunchParams = null;
				}
			}
		}

		/// <summary>
		/// These dispatchers log the message and forward it unchanged to the root view, adding no
		/// checks of their own.
		/// </summary>
		public void DispatchBProxy( string msg )
		{
			log.Info("bispatchBProxy: [", msg, "]");
			RootView.Inst.DispatchBProxy( msg );
		}

		public void DispatchChat( string command )
		{
			log.Info("dispatchChat: [", command, "]");
			RootView.Inst.DispatchChat( command );
		}

		public void DispatchAlliance( string command )
		{
			log.Info("dispatchAlliance: [", command, "]");
			RootView.Inst.DispatchAlliance( command );
		}

		public void DispatchPrivateMessaging( string command )
		{
			log.Info("dispatchPrivateMessaging: [", command, "]");
			RootView.Inst.DispatchPrivateMessaging( command );
		}
		
		public void DispatchSocialFriends( string command )
		{
			log.Info("DispatchSocialFriends: [", command, "]");
			RootView.Inst.DispatchSocialFriends( command );
		}

		public void DispatchGameInfo( string command )
		{
			log.Info("dispatchGameInfo: [", command, "]");
			RootView.Inst.DispatchGameInfo( command );
		}

		public void DispatchOnlineStatus( string command )
		{
			log.Info("dispatchOnlineStatus: [", command, "]");
			RootView.Inst.DispatchOnlineStatus( command );
		}

		/// <summary>
		/// Exceptions from meta handling are caught and logged with the map id, so they do not
		/// reach the caller.
		/// </summary>
		public void DispatchMeta( string fullMsg, string[] tokens, int mapId)
		{
			try
			{
				RootView.Inst.DispatchMeta( tokens, mapId );
			}
			catch( Exception e )
			{
				log.Error( "Failed processing message [", mapId, "]: ", fullMsg );
				log.Remote( "CRITICAL.Game.DispatchMeta", "Failed processing meta message (see log for message info). Stack Top: ", e == null ? "null" : e.GetTopLineForLog(),  " Error: ", e );
			}
		}

		/// <summary>
		/// Entry point for base-server messages, split into tokens with the message id first. Every
		/// message is dropped while a disconnect is pending or in progress. Exceptions, such as
		/// int.Parse on a malformed value or a missing token index, are caught and logged, so the
		/// next message is still processed.
		/// </summary>
		public void DispatchBase( string[] tokens )
		{
			if(mDisconnectInProgress || mDisconnectPending){return;}
			try
			{
				if( tokens.Length > 0 )
				{
					// Messages are logged only once the base control reports its initial data
					// loaded.
					if( RootView.Inst.BaseControl != null && RootView.Inst.BaseControl.InitialDataLoaded )
					{
						log.Info( "dispatchBase: [", String.Join( ",", tokens ), "]" );
					}
					string lID = tokens[ 0 ];
					switch( lID )
					{
						case "*":
							OnBaseConnectionAuthenticated();
							break;

						case "#":
							// Debugging case, ignore it
							break;

						case "r":
							ResponseOnPlayerBaseConnected();
							break;

						case "abt":
							ResponseOnABConfig( tokens[ 1 ], tokens[ 2 ] );
							break;

						case "cgf":
						ResponseOnGameFlags( tokens );
						break;

						// Property setters all take id, name and value: "s" stores the text, "s64"
						// its Encode.UTF8 result, "i" an int, "f" a float parsed with invariant
						// culture so "1.5" reads the same in any locale, and "b" stores 1 unless
						// the value is "0".
						case "s":
							ResponseOnBaseSetInstanceProperty( tokens[ 1 ], tokens[ 2 ], tokens[ 3 ] );
							break;

						case "s64": // Base64
							ResponseOnBaseSetInstanceProperty( tokens[ 1 ], tokens[ 2 ], Lib.Engine.Utils.Encode.UTF8( tokens[ 3 ] ) );
							break;

						case "i":
							ResponseOnBaseSetInstanceProperty( tokens[ 1 ], tokens[ 2 ], int.Parse( tokens[ 3 ] ) );
							break;

						case "f":
							ResponseOnBaseSetInstanceProperty( tokens[ 1 ], tokens[ 2 ], float.Parse( tokens[ 3 ], System.Globalization.CultureInfo.InvariantCulture ) );
							break;

						case "b":
							ResponseOnBaseSetInstanceProperty( tokens[ 1 ], tokens[ 2 ], (tokens[ 3 ] != "0") ? 1 : 0 );
							break;

						case "sto":
							ResponseOnStringTableOverride( tokens[ 1 ], Lib.Engine.Utils.Encode.UTF8( tokens[ 2 ] ) );
							break;

						case "cls":
							ResponseOnClientSettingMessage( tokens );
							break;

						case "clsj":
							ResponseOnClientSettingMessageFull( tokens );
							break;

						case "ral":
							ResponseOnRecentAttackersListRequested( tokens );
							break;

						case "ft":
							// "ft" writes the free-time seconds straight into the game state.
							mGameState.FreeTimeSeconds = int.Parse( tokens[ 1 ] );
							break;

						case "dcc":
							ResponseOnDebugCoinCalculation( int.Parse(tokens[ 1 ]), int.Parse(tokens[ 2 ]) );
							break;

						default:
							// Unknown ids starting with a space are ignored; others go first to
							// the script manager and reach the root view only when no script
							// handled them.
							if( tokens[ 0 ][ 0 ] != ' ' )
							{
								if( ScriptManager.Inst.Dispatch( tokens ) == false )
								{
									RootView.Inst.DispatchBase( tokens );
								}
							}
							break;
					}

				}
			}
			catch( Exception e )
			{
				log.Error( "Failed processing message: ", String.Join( ",", tokens ) );
				log.Remote( "CRITICAL.Game.DispatchBase", "Failed processing base message (see log for info). Stack Top: ", e == null ? "null" : e.GetTopLineForLog(),  " Error: ", e );
			}
		}
		
		private void DisposeCommsInternalDisposeView()
		{
			RootView.Inst.DisposeView();
		}
		
		/// <summary>
		/// Stage3 of teardown clears caches and entities, disposes queued objects, then recreates
		/// each singleton. Input unregisters from the old ClientSettingsManager before it is
		/// recreated and registers with the new one after, AudioSettings is initialised after it,
		/// and EntityManager is told after the scheduler is recreated. A full garbage collection
		/// ends the stage.
		/// </summary>
		private void DisposeCommsInternalDisposeSingletons()
		{
			RealtimeParametersBase.ClearCache();

			EntityManager.Inst.CleanEntityRoot();
			if( GameClientManager.Inst != null )
			{
				GameClientManager.Inst.ClearCallbacks();
			}

            DisposeDelayedManager.Inst.DisposeAllNow();

			AudioSettings.Inst.DisconnectEvents();
			BattleResultManager.RecreateSingleton();
			FleetManager.RecreateSingleton();
			LeaderboardRequestManager.RecreateSingleton();
			GameInfoRequestManager.RecreateSingleton();
			AllianceSearchRequestManager.RecreateSingleton();
			InputManager.Inst.UnregisterFromClientSettingsManager();
			ClientSettingsManager.RecreateSingleton();
			AudioSettings.Inst.Init();
			InputManager.Inst.RegisterToClientSettingsManager();
			InputManager.Inst.LastInputTime = TimeManager.GetRealTimeSinceStartup();
			Scheduler.RecreateSingleton();
			EntityManager.Inst.OnSchedulerRecreated();
			ScriptIDRegistry.RecreateSingleton();
			ScriptManager.RecreateSingleton();
			GameEventManager.RecreateSingleton();
			RootView.RecreateSingleton();
			AudioStateMixer.RecreateSingleton();
			ThrottledDataLoader.RecreateSingleton();
			ResearchHelper.RecreateSingleton();
			AudioEngine.RecreateSingleton();
			AudioEngine.Inst.Init();
			CharacterVoiceManager.RecreateSingleton();
			CostModifier.RecreateSingleton();
			StoreFlowAnalyticsManager.RecreateSingleton();
			UICamera.ClearAllLockData();
			InternetStatusComponent.Reset();

			System.GC.Collect();
			System.GC.WaitForPendingFinalizers();
		}
		
		/// <summary>
		/// Advances one stage per call; Update calls it each frame while disposing. The order is
		/// entities, then the view (both stages notify the UI manager), then singletons, then
		/// caches and textures. Stage4 rebuilds the core with InitialiseGameCore, returns to None
		/// and runs the stored completion call.
		/// </summary>
		private void DisposeCommsInternal()
		{
			log.Info("Running dispose state: ", mDisposingState);
			switch (mDisposingState)
			{
				case GameDisposingState.Stage1_DisposeEntities:
					if (UIManager.Inst.IsInitialised)
					{
						UIManager.Inst.OnDisconnect();
					}
					DisposeCommsInternalDisposeEntities();
					mDisposingState = GameDisposingState.Stage2_DisposeView;
					break;

				case GameDisposingState.Stage2_DisposeView:
					if (UIManager.Inst.IsInitialised)
					{
						UIManager.Inst.OnDisconnect();
					}
					DisposeCommsInternalDisposeView();
					mDisposingState = GameDisposingState.Stage3_CleanupSingletons;
					break;

				case GameDisposingState.Stage3_CleanupSingletons:
					DisposeCommsInternalDisposeSingletons();
					mDisposingState = GameDisposingState.Stage4_FinalCleanup;
					break;

				case GameDisposingState.Stage4_FinalCleanup:
					mABTestDataConfig = null; //clear out the ab config after the base comms teardown to avoid init issues
					mMSCFinished_GameState = false;
					mMSCFinished_MainGameInit = false;
					Gfx.Inst.UnloadTextures();
					DataManager.Inst.ClearCache();
					GC.Collect();
					GC.WaitForPendingFinalizers();
					Resources.UnloadUnusedAssets();
					// Creates new comms, game state and root view wiring, so the completion call,
					// usually ReconnectComms, finds a gateway that has not connected yet.
					InitialiseGameCore();
					mDisposingState = GameDisposingState.None;
					if( mCallOnDisposeComplete != null )
					{
						// The field is cleared before Process, so a completion that starts another
						// disconnect can store its own call without it being wiped.
						Call lCallComplete = mCallOnDisposeComplete;
						mCallOnDisposeComplete = null;
						log.Info("Running call on dispose complete callback: ", lCallComplete);
						lCallComplete.Process();
					}
					log.Info("Disconnect Complete");
					// Cleared only after the completion call has run; until then DispatchBase and
					// combat errors keep being ignored.
					mDisconnectInProgress = false;
					break;
			}
		}

		/// <summary>
		/// Completion call used by the messType overload of OnCommsDisconnection. With an empty
		/// type only the loading screen is hidden. A type whose /dialog.messagebox context exists
		/// gets a popup whose button reloads; the session-time type gets a logout button; any other
		/// type gets a long error with no button.
		/// </summary>
		public void DisplayDisconnectionMessage(string disposeMessage, string disposeMessageType)
		{
			RootView.Inst.DisableLoadingScreen();

			log.Info("DisplayDisconnectionMessage: type - ", disposeMessageType, " | message - ", disposeMessage);
			if (!String.IsNullOrEmpty(disposeMessageType))
			{
				string dialogContext = StringUtil.EmptyStringBuilder.Append( "/dialog.messagebox." ).Append( disposeMessageType ).ToString();
				if (UIManager.Inst.IsInitialised && Context.Root.Exists(dialogContext) != null)
				{
					GameEventManager.Inst.AddPopupDialog(disposeMessageType,
						dialogContext,
					Call<GameObject>.Make(delegate (GameObject g) 
					{
						Game.Inst.ReloadGame("Reload from DisplayDisconnectionMessage");
					}), 
					string.Empty, 
					"ok",
					"UIAssets/Prefabs/UI/Popups/GenericPopupDialog.prefab",
					PING_GATEWAY_TIMEOUT_EXTRA, 0);
				}
				else if (disposeMessageType == Game.SESSION_TIME_EXCEEDED_MESSAGE)
				{
					// Shown here because all meta/base subsystems etc should be disconnected after fresh downtime.
					UserFacingErrorMessage.Inst.ShowMessage("dialog_ste_message", false);
					UserFacingErrorMessage.Inst.ShowButton("pre_accept", new EventDelegate(Game.Inst.Logout));
				}
				else
				{
					UserFacingErrorMessage.Inst.ShowMessage("pre_error_long", false);
				}
			}
		}

		/// <summary>
		/// Queues a popup with no buttons that cannot be closed by button input and quits the game
		/// when closed. A missing, null or non-integer timeleft counts as 0 and shows the
		/// permanent-ban string; otherwise StringUtil.FormatTime of the seconds goes into scratch
		/// slot s0 before the user_banned string is processed. A message entry, if present, is
		/// added after two newlines.
		/// </summary>
		public void ShowSuspendedAuthMessage(Dictionary<string, object> jsonData)
		{
			string lMessage;
			string lTimeLeftDisplay = string.Empty;
			object lDialogMessage = null;
			object lTimeLeft = null;
			int lSecondsLeft;
			if( jsonData == null || !jsonData.TryGetValue("timeleft", out lTimeLeft) || lTimeLeft == null || !int.TryParse(lTimeLeft.ToString(), out lSecondsLeft) )
			{
				lSecondsLeft = 0;
				log.Remote( "ERROR.Game.ShowSuspendedAuthMessage.Parse", "Failed to parse timeLeft parameter: ", lTimeLeft );
			}

			if (lSecondsLeft == 0)
			{
				lTimeLeftDisplay += "[/s.user_banned_perm]";
			}
			else
			{
				Context.Scratch["s0"] = StringUtil.FormatTime(lSecondsLeft);
				lTimeLeftDisplay += Context.Scratch.Process("[/s.user_banned]");
			}
			if (jsonData != null && jsonData.TryGetValue("message", out lDialogMessage))
			{
				lMessage = lDialogMessage.ToString();
				lTimeLeftDisplay += "\n\n" + lMessage;
			}
			else
			{
				log.Warn("No reason for Suspended account");
			}
			log.Info("User suspended: ", lTimeLeftDisplay);
			Inst.LoadingScreen.Disable();
			
			UIManager.Inst.QueueDialog( new GenericPopupInitData( "SUSPENDED_USER",
			                                                      "[/s.user_banned_title]",
			                                                      lTimeLeftDisplay,
			                                                      new GenericPopupDialogController.ButtonSetup[0],
			                                                      string.Empty )
			{
				CanCloseOnButtonInput = false,
				QuitGameOnClose = true
			} );
		}

		/// <summary>
		/// Shows a retry-only popup. Retry logs out without clearing preferences and restarts
		/// account login with ReauthenticateGateway as the completion, so the existing connection
		/// is authenticated again.
		/// </summary>
		public void ShowInstallFailedMessage()
		{
			RootView.Inst.DisableLoadingScreen();

			GenericPopupDialogController.ButtonSetup[] lButtonSetups = new GenericPopupDialogController.ButtonSetup[]
			{
				new GenericPopupDialogController.ButtonSetup()
				{
					buttonType = GenericPopupDialogController.ButtonType.GenBlue,
					id = "Retry",
					label = "[/s.retry]",
					isBackButtonDefault = true
				}                                          
			};

			GameEventManager.Inst.AddPopupDialog("InstallFailed", "[/s.retry:U]", "[/s.install_failed]", lButtonSetups,
				Call<GameObject>.Make(new Delegate<GameObject>(OnInstallFailedRetry)), true, false,
				"UIAssets/Prefabs/UI/Popups/GenericPopupDialog.prefab", PING_GATEWAY_TIMEOUT_EXTRA, 0, string.Empty);
		}

		private void OnInstallFailedRetry(GameObject obj)
		{
			log.Error("OnInstallFailedRetry: Install Failed");
			GameLoginController.Inst.LoginCancelled = false;
			GameLoginController.Inst.LogoutFromAccount(false);
			GameLoginController.Inst.InitAccountLogin(Game.Inst.ReauthenticateGateway);
		}
		
		/// <summary>
		/// Handles "cgf,key:value,...": each non-empty token after the id is split at ':' and
		/// written into the gameflags context; a trailing comma gives an empty token that is
		/// skipped. A token with no ':' has no value part, and reading it throws, which
		/// DispatchBase logs.
		/// </summary>
		private void ResponseOnGameFlags(string[] tokens)
		{
			Context flags = Context.Root.Get(GAME_FLAG_CONTEXT);
			for ( int i = 1; i < tokens.Length; ++i )
			{//tokens array created from a comma seperated list, make sure to ignore the ""
				if ( tokens[ i ].Length > 0 )
				{
					string[] keyvaluepair = tokens[ i ].Split( ':' );
					Lib.Core.Utils.DebugUtils.Assert( keyvaluepair.Length == 2, "Invalid game flag string: ", tokens[i] );
					switch( keyvaluepair[0] )
					{
						case FLAG_VSEC_END_TIME:
						{
							long lTimeNow = OSTime.GetUTCTime();
							int lTime = int.Parse( keyvaluepair[ 1 ] );
							// Seconds left is end time minus now, as int; e.g. end 1000 and now
							// 900 give 100, so notifications are created if the base is loaded.
							// The end time is stored either way.
							int lDiff = lTime - ( int ) lTimeNow;
							flags[ "vsecEvent.endTime" ] = lTime;
							// Only create a notification if the end time is in the future and the client has fully loaded the base
							if ( lDiff > 0 && RootView.Inst.BaseControl != null && RootView.Inst.FirstCommonViewLoaded )
							{
								RootView.Inst.CreateNotificationsFromGameFlags();
							}
						}
						break;
						//default is anything that registers on to the game flags context
						default:
							flags[ keyvaluepair[ 0 ] ] = keyvaluepair[ 1 ];
							break;
					}
				}
			}
		}

		/// <summary>
		/// Handles "abt,&lt;dataSplits&gt;,&lt;otherSplits&gt;", each a ';' list of name:value
		/// pairs. Only the first message per connection is used, because a non-null
		/// mABTestDataConfig returns early until Stage4 resets it. Both lists go into
		/// mABTestDataConfig and the config.ab context; only the data-affecting list goes to
		/// GameState.LoadABTestOverrides, whose completion runs OnGameABDataLoaded.
		/// </summary>
		private void ResponseOnABConfig(string dataAffectingSplits, string nonDataAffectingSplits)
		{
			log.Info( "ResponseOnABConfig" );
			if( mABTestDataConfig != null )
			{
				return;
			}

			// The action to parse the split info
			Action<Dictionary<string, string>, string[], Context, string> parseSplitOverrides = (dictionary, tokens, context, logPrefix) =>
			{
				foreach (string part in tokens)
				{
					if (!String.IsNullOrEmpty(part))
					{
						log.Info(logPrefix, "A/B Config: ", part);
						string[] splitData = part.Split(':');
						// Dictionary.Add throws on a repeated name, including a name present in
						// both lists, and a part without ':' throws at splitData[1]; either
						// exception reaches the catch in DispatchBase.
						dictionary.Add(splitData[0], splitData[1]);
						if (context != null)
						{
							context[splitData[0]] = splitData[1];
						}
					}
				}

			};

			// Yes, we are parsing this twice due to API reasons - maybe
			using( MultiStageCallback loadABOverrides = MultiStageCallback.Create( "ABConfigLoad", OnGameABDataLoaded ) )
			{
				Context abConfigContext = Context.Root.Get( "config.ab" );
				string[] dataAffectingSplitList = dataAffectingSplits.Split( ';' );
				string[] nonDataAffectingSplitList = nonDataAffectingSplits.Split( ';' );
				// Assigned before parsing, so even a partly parsed message makes later "abt"
				// messages return early.
				mABTestDataConfig = new Dictionary<string, string>();
			
				// Data Affecting
				parseSplitOverrides( mABTestDataConfig, dataAffectingSplitList, abConfigContext, string.Empty );
				// Non Data Affecting
				parseSplitOverrides( mABTestDataConfig, nonDataAffectingSplitList, abConfigContext, string.Empty );
				

				Dictionary<string, string> dataABTestOverrides = new Dictionary<string, string>();
				// Data Affecting
				parseSplitOverrides( dataABTestOverrides, dataAffectingSplitList, null, "[data] " );

				mGameState.LoadABTestOverrides( dataABTestOverrides, loadABOverrides.CreateChildCall( "LoadABOverrides" ) );
			}
		}

		/// <summary>
		/// Batch form joins ids with ';', e.g. "12;34;" sets the property on 12 and 34 and skips
		/// the empty last part; an id without ';' is used as it is.
		/// </summary>
		private void ResponseOnBaseSetInstanceProperty(string id, string name, object value)
		{
			if (id.Contains(";"))
			{
				string[] instanceIds = id.Split(';');
				for (int i = 0, iMax = instanceIds.Length; i < iMax; ++i)
				{
					string instanceId = instanceIds[i];
					if (instanceId.Length > 0)
					{
						ResponseOnBaseSetInstancePropertyNonBatched(instanceId, name, value);
					}
				}
			}
			else
			{
				ResponseOnBaseSetInstancePropertyNonBatched(id, name, value);
			}
		}

		private void ResponseOnBaseSetInstancePropertyNonBatched(string id, string name, object value)
		{
			StringBuilder builder = StringUtil.SharedStringBuilder;
			builder.Length = 0;

			// Ids starting with a digit are base instances: id 12 and name hp go to
			// instances.base.12.hp, while id abc goes to objects.abc.hp. The root view is told in
			// both cases, and an empty id throws at id[0].
			bool isInstanceBase = ( id [ 0 ] >= '0' && id[ 0 ] <= '9' );
			if ( isInstanceBase )
			{
				Context.Root [ builder.Append( "instances.base." ).Append( id ).Append( '.' ).Append( name ).ToString() ] = value;
			}
			else
			{
				Context.Root [ builder.Append( "objects." ).Append( id ).Append( '.' ).Append( name ).ToString() ] = value;
			}
			RootView.Inst.OnBasePropertySet(id, name, value, isInstanceBase);
		}

		/// <summary>
		/// Overrides the localised string with that id for the rest of the session, e.g. id title
		/// writes s.title.
		/// </summary>
		private void ResponseOnStringTableOverride(string id, string message)
		{
			Context.Root[ "s." + id ] = message;
		}

		private void ResponseOnClientSettingMessage(string[] tokens)
		{
			string name = tokens[ 1 ];
			// Values may contain commas that splitting into tokens separated, so tokens from index
			// 2 are joined back; e.g. "cls,volume,1,2" gives name volume and value "1,2".
			string value = string.Join( ",", tokens, 2, tokens.Length - 2 );
			ClientSettingsManager.Inst.LoadServerSetting( name, value );
		}

		private void ResponseOnClientSettingMessageFull(string[] tokens)
		{
			// Rejoins everything after the id, so JSON containing commas is whole again before it
			// is parsed.
			ClientSettingsManager.Inst.LoadServerSettingsFromJSON(string.Join(",", tokens, 1, tokens.Length - 1));
		}

		/// <summary>
		/// For each name:count token after the id, up to the first empty one, writes attackCount
		/// under instances.base.&lt;id&gt; and appends that path and a comma; e.g. "123:4","456:2"
		/// gives "instances.base.123,instances.base.456," in dialog.bookmarks.recentattackers.
		/// </summary>
		private void ResponseOnRecentAttackersListRequested(string[] tokens)
		{
			StringBuilder bookmarksList = new StringBuilder();

			for (int i = 1; i < tokens.Length; ++i)
			{
				if (tokens[i] == string.Empty)
				{
					break;
				}

				string token = tokens[i];
				string[] x = token.Split(':');

				string pathToSet = "instances.base." + x[0];
				string value = x[1];

				ContextNode lNode = Context.Root.Get("instances.base." + x[0]);
				lNode["attackCount"] = value;

				bookmarksList.Append(pathToSet).Append(",");
			}
			Context dialogContext = Context.Root.Get("dialog");
			dialogContext["bookmarks.recentattackers"] = bookmarksList.ToString();
		}


		private void ResponseOnConnectedBase()
		{
			// Called from OnGatewayAuthenticationComplete; the base server's "r" reply reaches
			// ResponseOnPlayerBaseConnected through DispatchBase.
			log.Info("Connecting player: " + Config.Inst.USER_ID);
			mBaseComms.ConnectToBase(Config.Inst.USER_ID);
		}

		// Wait for base to connect
		private void ResponseOnPlayerBaseConnected()
		{
			// Reports the device platform and quality-device type to the base server, then sends
			// the push token if it has not been sent.
			log.Info("Player connected to the base server");
			string devicePlatformUsed = ClientProperties.Inst.GetDevicePlatform().ToString();
			string deviceType = Gfx.Inst.QualitySettings.CurrentDevice.ToString();
			mBaseComms.SendDeviceType(devicePlatformUsed, deviceType);
			RecordDeviceToken();
		}

		/// <summary>
		/// Applies a language chosen on the server; the current default is ignored. A valid code is
		/// saved to prefs and set on localisation and culture (pt_BR becomes pt-BR), then the game
		/// reloads, fetching the game-state pack for that language. "unset" sends the local default
		/// to the server; other codes are ignored.
		/// </summary>
		public void ResponseOnSetLanguage(string language)
		{
			log.Info("LOCALE : ResponseOnSetLanguage: ", language);
			if (Config.Inst.DEFAULT_LANGUAGE == language)
			{
				return;
			}

			if (IsLanguageValid(language))
			{
				PlayerPrefs.SetString("game.locale", language);
				PlayerPrefs.Save();
				Localization.instance.currentLanguage = language;
				Config.Inst.DEFAULT_LANGUAGE = language;
				Config.Inst.CURRENT_CULTURE = new System.Globalization.CultureInfo(Config.Inst.DEFAULT_LANGUAGE.Replace('_', '-'));
				log.Info("LOCALE : Language changed.  Now set to ", language, ".");
				ReloadGame( "New Language" );
			}
			else if (language == "unset")
			{
				log.Info("LOCALE : Language unset, saving ", Config.Inst.DEFAULT_LANGUAGE, " to server.");
				SaveLanguageToServer(Config.Inst.DEFAULT_LANGUAGE);
			}
		}

		private void ResponseOnDebugCoinCalculation(int time, int serverCoins)
		{
		}

		/// <summary>
		/// One-time setup from StartPreInit. It enables Update, picks the Android bridge (the
		/// editor variant when BUILD_ENV is "sandbox"), sets tablet keyboard and sleep behaviour,
		/// and initialises input, registration and the UI root. It also creates the performance
		/// samples, all nested under Game.Update, which InternalUpdate needs.
		/// </summary>
		private void PreInit()
		{
			mPreInitStarted = true;
			if( Config.Inst.BUILD_ENV != "sandbox" )
			{
				AndroidBridge = new VCAndroidBridge();
			}
			else
			{
				AndroidBridge = new VCAndroidBridgeEditor();
			}

			ProfanityFilter.Inst.Init();

			if (Gfx.Inst.QualitySettings.IsAnyTabletPlatform())
            {
                TouchScreenKeyboard.hideInput = true;
				Screen.sleepTimeout = SleepTimeout.NeverSleep;
            }

			log.Info("VC client version: " + Config.BUILD_MARK + " [" + Config.GetBuildVariant() + "]");
			// Reading Inst makes DeviceInformation build its data now; the local is not used
			// again.
			DeviceInformation DeviceInformationInst = DeviceInformation.Inst; //generate DeviceInfo string and store it.
			UnityVersionCleanup();

			Registration.Init( Config.Inst.GetCDNPath() );
			ExpressionRegistration.RegisterExpressions();
			GameInputMap.Init();
			InputManager.Inst.Init();

			DataManager.Inst.OnManifestDownloadFailed += OnFatalDownloadError;

			GameEventManager.Inst.InitUIManager( UIRoot );

			mGameUpdatePerformanceSample = PerformanceManager.Inst.CreatePerformanceSample( "Game.Update" );
			mSchedulerPerformanceSample = PerformanceManager.Inst.CreatePerformanceSample( "Scheduler", mGameUpdatePerformanceSample );
			mGatewayCommsPerformanceSample = PerformanceManager.Inst.CreatePerformanceSample( "GatewayComms", mGameUpdatePerformanceSample );
			mRegistrationPerformanceSample = PerformanceManager.Inst.CreatePerformanceSample( "Registration", mGameUpdatePerformanceSample );
			mInputPerformanceSample = PerformanceManager.Inst.CreatePerformanceSample( "Input", mGameUpdatePerformanceSample );
			mRootViewPerformanceSample = PerformanceManager.Inst.CreatePerformanceSample( "RootView", mGameUpdatePerformanceSample );
			mScriptManagerPerformanceSample = PerformanceManager.Inst.CreatePerformanceSample( "Script", mGameUpdatePerformanceSample );
			mAudioEnginePerformanceSample = PerformanceManager.Inst.CreatePerformanceSample( "AudioEngine", mGameUpdatePerformanceSample );
			mAudioMixerPerformanceSample = PerformanceManager.Inst.CreatePerformanceSample( "AudioMixer", mGameUpdatePerformanceSample );
			mDelayedDisposePerformanceSample = PerformanceManager.Inst.CreatePerformanceSample( "DelayedDispose", mGameUpdatePerformanceSample );

			EntityManager.Inst.EntityGameObjectRoot = EntityGameObjectRoot;
			// Makes this object UICamera's generic event handler, which is how OnPress below
			// receives input.
			UICamera.genericEventHandler = gameObject;

			X509Loader.Load();
        }

		/// <summary>
		/// Applies any culture override mapped for the code, then builds a CultureInfo with '_'
		/// replaced by '-', e.g. en_US becomes en-US.
		/// </summary>
		private void SetCurrentCulture(string langCode)
		{
			langCode = Config.LanguageCultureOverride.GetValueOrElse( langCode, langCode );
			Config.Inst.CURRENT_CULTURE = new System.Globalization.CultureInfo( langCode.Replace( '_', '-' ) );
		}

		/// <summary>
		/// Builds the session core: chooses the language, creates platform and gateway comms and a
		/// new GameState, and wires them into the root view, script manager and leaderboards. Runs
		/// on the first successful internet check and at the end of each teardown. Language
		/// priority: the enforced fallback; else a saved valid locale; else the mapped system
		/// language, which is also saved; otherwise DEFAULT_LANGUAGE stays as it was.
		/// </summary>
		public void InitialiseGameCore()
		{
			DisposeDelayedManager.Inst.SetDisposePoolObject( DisposeObjectPool );

			if (Config.Inst.ENFORCE_SINGLE_LANGUAGE)
			{
				Config.Inst.DEFAULT_LANGUAGE = Config.Inst.FALLBACK_LANGUAGE;

				SetCurrentCulture(Config.Inst.DEFAULT_LANGUAGE);

				Localization.instance.currentLanguage = Config.Inst.DEFAULT_LANGUAGE;
			}
			else
			{
				SystemLanguage systemLanguage = Config.GetSystemLanguage();
				if (PlayerPrefs.HasKey("game.locale") && IsLanguageValid(PlayerPrefs.GetString("game.locale")))
				{//make sure the saved value is actually valid, this will help with AB tests
					Config.Inst.DEFAULT_LANGUAGE = PlayerPrefs.GetString("game.locale");
					SetCurrentCulture(Config.Inst.DEFAULT_LANGUAGE);
					Localization.instance.currentLanguage = Config.Inst.DEFAULT_LANGUAGE;
					log.Info("LOCALE : Loading PlayerPrefs Locale: ", Config.Inst.DEFAULT_LANGUAGE);
				}
				else if (Config.SystemLanguageMapping.ContainsKey(systemLanguage))
				{
					Config.Inst.DEFAULT_LANGUAGE = Config.SelectableLanguageList[Config.SystemLanguageMapping[systemLanguage]];
					SetCurrentCulture(Config.Inst.DEFAULT_LANGUAGE);
					PlayerPrefs.SetString("game.locale", Config.Inst.DEFAULT_LANGUAGE);
					PlayerPrefs.Save();
					Localization.instance.currentLanguage = Config.Inst.DEFAULT_LANGUAGE;
					log.Info("LOCALE : Loading System Locale: ", Config.Inst.DEFAULT_LANGUAGE);
				}
			}

			InitComms();
			mGameState = new GameState();
			RootView.Inst.Init( mPlatformComms, mGatewayComms, mFrameworkComms, mHydraComms, mBaseComms, mSectorComms, mGameState, LoadingScreen );

			ScriptManager lSM = ScriptManager.Inst;
			lSM.Init( mBaseComms );
			lSM.RegisterLibrary<ScriptFunctionCommonLibrary>( "common", true );
			lSM.RegisterLibrary<ScriptFunctionBaseLibrary>( "base", false );
			lSM.RegisterLibrary<ScriptFunctionCombatLibrary>( "combat", false );
			lSM.RegisterLibrary<ScriptFunctionMetaLibrary>( "meta", false );

			LeaderboardRequestManager.Inst.Init( mSectorComms );
		}

		private void PreloadTutorialAssets()
		{
			Action<string> preloader = ( url ) =>
			{
				DataManager.Inst.Load<string>( url, new Delegate<object, string>( LoadedPreloadedTutorialAsset ), url );
			};
			preloader( "GameAssets/UIComponents/characters/burr/character_01.mat" );
			preloader( "GameAssets/UIComponents/characters/vorzer/character_01.mat" );
		}

		private void LoadedPreloadedTutorialAsset( object obj, string url )
		{
		}

		/// <summary>
		/// Builds the MainGameInit callback tree: OnGameReady runs after the FxManager, A/B config
		/// and GameStateLoad children complete, and GameStateLoad waits on client settings and the
		/// language-specific game-state pack. First-load-only steps are the MainGameInit timeout,
		/// GameFactory init, the socket policy prefetch and the data-manager overrides.
		/// </summary>
		private void PostInit()
		{
			log.Info("OnPostInit");
			Context.Init();
			mMSC_Cancelled = false;
			mPauseLoadingScreen = false;

			using( MultiStageCallback onMainGameInit = MultiStageCallback.Create( "MainGameInit", OnGameReady ) )
			{
				// Disposes children left over from an earlier load before new ones are created.
				Disposable.SafeDispose(ref mOnFxManagerLoaded);
				Disposable.SafeDispose(ref mOnABDataLoaded);

				InitGfx();
				PreloadTutorialAssets();

				mOnFxManagerLoaded = onMainGameInit.CreateChildCall("OnFxManagerLoaded");
				Gfx.Inst.FxManager.OnLoaded(Call.Make(OnFxManagerLoaded));

				if( IsFirstLoad )
				{
					StartCoroutine( CallbackDelay( OnElapsed_MultiStageCallbackTimerFor_MainGameInit, MSC_MainGameInit_Timeout ) );

					GameFactory.Inst.Init();

					log.Info("AWS ROOT PREFETCH START: ", OSTime.GetUTCTimeMilli());
					// Prefetches the socket policy for the AWS root URL on port 443 with a 3000 ms
					// timeout; the result is only logged.
					bool prefetchResult = Security.PrefetchSocketPolicy(Config.Inst.AWS_ROOT_URL, 443, 3000);
					log.Info("AWS ROOT PREFETCH END  : ", OSTime.GetUTCTimeMilli(), " result: ", prefetchResult);
				}

				if( mOnABDataLoaded != null )
				{
					log.Warn( "OnABDataLoaded still exists, clearing old one without calling" );
					mOnABDataLoaded.DisposeWithoutCalling();
					mOnABDataLoaded = null;
				}
				mOnABDataLoaded = onMainGameInit.CreateChildCall( "OnABDataLoaded" );

				// downloading game state
				using( MultiStageCallback onGameStateLoaded
					= MultiStageCallback.Create<MultiStageCallback>( "GameStateLoad", OnGameStateLoaded, onMainGameInit.CreateChildCall( "OnGameStateLoaded" ) ) )
				{
					log.Info("Begin GameStateLoad MultiStageCallback");
					if( IsFirstLoad )
					{
						// Load the wanted manifest
						string lPath = "GameAssets/Settings/PlatformOverrides/DataManagerOverrides";
						RealtimeParameters<DataManagerOverridesParams> lParams = new RealtimeParameters<DataManagerOverridesParams>( lPath );
						if( lParams != null && lParams.Data != null )
						{
							DataManager.Inst.SetDataOverrides( lParams.Data.GetOverrides() );
						}
						else
						{
							log.Error( "Failed to load: ", lPath );
						}


					}

					ClientSettingsManager.Inst.Init( mBaseComms, "config/load/SavedSettingsCfg.txt", onGameStateLoaded.CreateChildCall( "ClientSettings" ) );
					// Pack name is GAME_STATE_PACK_FILENAME, '_' and the current language, so
					// another language's pack is only fetched after a reload.
					DataManager.Inst.Load( DataManager.Inst.GetDescriptorPackUrl( DataManager.GAME_STATE_PACK_FILENAME + "_" + Config.Inst.DEFAULT_LANGUAGE ),
										   Call<object>.Make<MultiStageCallback>( OnGameStateDataLoaded, onGameStateLoaded.CreateChildCall( "GameStatePack" ) ) );
				}
			}

			mKochava.UpdateKochavaLog(false);

		}

		/// <summary>
		/// Starts a fresh test unless one is running: records the start time and clears the
		/// verified and backup flags; Update then calls UpdateInitialInternetCheck each frame until
		/// success or final failure.
		/// </summary>
		private void PerformInternetTest()
		{
			if (mPerformingInternetCheck)
			{ // WB2-64 Prevent multiple calls to recreate this test
				log.Warn("Already checking internet");
				return;
			}
			mInternetTestStartTime = OSTime.GetUTCTime();
			mPerformingInternetCheck = true;
			mBackupInternetCheckPerformed = false;
			mInternetConnectionVerified = false;
			mInternetConnectionTest = new InternetConnectionTest();
			mInternetConnectionTest.Init(Config.Inst.INTERNET_CHECK_ADDRESS);
		}

		/// <summary>
		/// Polls the test. Before the backup starts, failure or passing INTERNET_CHECK_TIMEOUT
		/// since start goes to InternetConnectionTestFailed; after it, only twice that limit is
		/// checked here, since the backup reports through its own callbacks. E.g. start 100 and
		/// timeout 5: the primary times out after 105, the backup after 110.
		/// </summary>
		private void UpdateInitialInternetCheck()
		{
			if (mBackupInternetCheckPerformed)
			{ // Handle if our backup check also failed
				if (OSTime.GetUTCTime() - mInternetTestStartTime > INTERNET_CHECK_TIMEOUT * 2)
				{
					log.Info("Internet Backup Check Timedout in Update. TimeManager time: ", TimeManager.GetGameTimeSeconds(),
							 " Internet check started: ", mInternetTestStartTime);
					InternetConnectionTestFailed();
				}
				return;
			}

			if (OSTime.GetUTCTime() - mInternetTestStartTime > INTERNET_CHECK_TIMEOUT)
			{ // Only do a test if we haven't timed out
				log.Info("InternetCheck Timedout in Update. TimeManager time: ", TimeManager.GetGameTimeSeconds(),
				         " Internet check started: ", mInternetTestStartTime);
				InternetConnectionTestFailed();
			}
			else
			{
				InternetConnectionTest.TestState lState = mInternetConnectionTest.Update();
				if (lState == InternetConnectionTest.TestState.Successful)
				{
					InternetConnectionTestSuccess();
				}
				else if (lState == InternetConnectionTest.TestState.Failed)
				{
					InternetConnectionTestFailed();
				}
			}
		}

		/// <summary>
		/// Disposes the test, ends checking and continues startup through OnInternetVerified.
		/// </summary>
		private void InternetConnectionTestSuccess()
		{
			log.Info("InternetConnectionTestSuccess");
			mInternetConnectionVerified = true;
			if (mInternetConnectionTest != null)
			{
				mInternetConnectionTest.Dispose();
				mInternetConnectionTest = null;
			}
			mPerformingInternetCheck = false;
			OnInternetVerified();
		}

		/// <summary>
		/// The first failure starts the backup, an HTTP request to the framework host with the
		/// current time appended, or counts as success when no host is configured. A second failure
		/// ends checking and shows a no-internet error whose button reloads the game.
		/// </summary>
		private void InternetConnectionTestFailed()
		{
			log.Info("InternetConnectionTestFailed\n", Environment.StackTrace);
			if (mInternetConnectionTest != null)
			{
				mInternetConnectionTest.Dispose();
				mInternetConnectionTest = null;
			}
			
			if (!mBackupInternetCheckPerformed)
			{ // Try using the Service Endpoint
				log.Info("Try backup internet check: ", Config.Inst.FRAMEWORK_EXTERNAL_API_HOST_ROOT);
				mBackupInternetCheckPerformed = true;

				if (!String.IsNullOrEmpty(Config.Inst.FRAMEWORK_EXTERNAL_API_HOST_ROOT))
				{
					Services.Inst.WebService.Load(0, Config.Inst.FRAMEWORK_EXTERNAL_API_HOST_ROOT + "?timestamp=" + OSTime.GetUTCTime(),
							  new WWWRequestCallback(ServiceEndPointHTTPCheckSuccess),
							  new WWWRequestCallback(ServiceEndPointHTTPCheckFailed));
				}
				else
				{
					InternetConnectionTestSuccess();
				}
			}
			else
			{
				mPerformingInternetCheck = false;
				LoadingScreen.Disable();
                if(UserFacingErrorMessage.Inst.ShowMessage("pre_check_internet", false))
                {
					UserFacingErrorMessage.Inst.ShowButton("pre_accept", new EventDelegate(NoInternetDialogButtonPressed));
					UserFacingErrorMessage.Inst.AutoQuitOnBackButton = true;
				}
			}
		}

		private void ServiceEndPointHTTPCheckSuccess(Request req)
		{
			log.Info("ServiceEndPointHTTPCheckSuccess");
			InternetConnectionTestSuccess();
		}

		private void ServiceEndPointHTTPCheckFailed(Request req)
		{
			log.Info("ServiceEndPointHTTPCheckFailed");
			InternetConnectionTestFailed();
		}

		/// <summary>
		/// Reloading goes through teardown and ReconnectComms, which runs the internet test again.
		/// </summary>
		public void NoInternetDialogButtonPressed()
		{
			log.Info("NoInternetDialogButtonPressed - trying again");
			UserFacingErrorMessage.Inst.RemoveMessage();
			ReloadGame("Triggered from NoInternetDialog User input");
		}

		#region Comms

		/// <summary>
		/// Gateway provider and the connections layered on it; InitComms creates all of them
		/// together, and Stage1 of teardown disposes the provider and then the connections.
		/// </summary>
		private GameServiceProvider mGatewayComms;
		private FrameworkGatewayConnection mFrameworkComms;
		private BaseGatewayConnection mBaseComms;
		private SectorGatewayConnection mSectorComms;
		private HydraGatewayConnection mHydraComms;
		private IPlatformComms mPlatformComms;

		/// <summary>
		/// Repeating-send handles; Empty means none is registered. Each is cleared before being
		/// replaced, so reconnects and re-authentication do not stack duplicate pings.
		/// </summary>
		private RepeatingSendHandle mPingGatewaySendHandle = RepeatingSendHandle.Empty;
		private RepeatingSendHandle mPingBaseSendHandle = RepeatingSendHandle.Empty;
		private RepeatingSendHandle mPingFrameworkSendHandle = RepeatingSendHandle.Empty;
		/// <summary>
		/// Scheduler process sending meta keep-alives, created on first connection and disposed in
		/// Stage1.
		/// </summary>
		private RepeatingProcess mPingOtherServices;

		private bool mIsDoingUserPluginLogin = false;

		public IPlatformComms PlatformComms
		{
			get { return mPlatformComms; }
		}

		public bool IsDisposing
		{
			get { return mDisposingState != GameDisposingState.None; }
		}

		// Internet Connection verification
		private InternetConnectionTest mInternetConnectionTest;
		private bool mPerformingInternetCheck = false;
		private bool mInternetConnectionVerified = false;
		private long mInternetTestStartTime;
		private bool mBackupInternetCheckPerformed = false;
		/// <summary>
		/// Pending is set as soon as OnCommsDisconnection is called on any thread and cleared when
		/// the main thread takes the disconnect; InProgress then lasts until teardown ends.
		/// DispatchBase drops messages while either is set.
		/// </summary>
		private bool mDisconnectPending = false;
		private bool mDisconnectInProgress = false;

		/// <summary>
		/// Guards creation, message clearing and disposal of mGatewayComms, since
		/// OnCommsDisconnection can run on the timeout timer's thread.
		/// </summary>
		private object mSetGatewayCommsLock = new object();

		/// <summary>
		/// Chooses platform comms by the config login flag: the union variant, which may replace
		/// the distribution platform with a channel name, or the plain Android one. The app-launch
		/// event is logged once per process; carrier and wifi state are read outside sandbox.
		/// </summary>
		private void InitialisePlatformComms()
		{

			AndroidBridge.SetHttpsProtocolToTLSv1();

			Config.Inst.OverrideDefaultStoreUrl(AndroidBridge.GetManifestString("app_version_update_url"));

			if (Config.Inst.ALLOW_LOGIN_TORVARIO)
			{
				mPlatformComms = new DHUnionPlatformComms();
				
				string channelName = AndroidBridge.GetChineseChannelName();
				if (!string.IsNullOrEmpty(channelName))
				{
					ClientProperties.Inst.OverwriteDefaultDistributionPlatform(channelName);
				}
			}
			else
			{
				mPlatformComms = new AndroidPlatformComms(); 
			}


			if (mAppLaunchLogged == false)
			{
				mAppLaunchLogged = true;
				FBAppEvents.Init(Config.Inst.FB_APPID);
				FBAppEvents.LogAppLaunch();
			}

			if (Config.Inst.BUILD_ENV != "sandbox")
			{
				string lMobileCarrier = mPlatformComms.GetNetworkOperatorName();
				Services.Inst.MobileCarrier = lMobileCarrier;
				bool lWifiEnabled = mPlatformComms.IsWifiEnabled();
				Services.Inst.WifiEnabled = lWifiEnabled;
				log.Info("Info from platform. WifiEnabled: ", lWifiEnabled, ", MobileCarrier: ", lMobileCarrier);
				mPlatformComms.SetSenderId();
			}
		}

		/// <summary>
		/// Creates all comms anew and subscribes to authentication, connection and broadcast
		/// events, the same three that DisposeGatewayComms removes. The base, hydra and sector
		/// connections receive this object as their messenger.
		/// </summary>
		public void InitComms()
		{
			lock (mSetGatewayCommsLock)
			{
				log.Info("InitComms");
				InitialisePlatformComms();
				mGatewayComms = new GameServiceProvider();
				mGatewayComms.OnAuthenticated += OnGatewayAuthenticated;
				mGatewayComms.OnConnectionChanged += OnGatewayConnectionChanged;
				mGatewayComms.OnBroadcastMessage += OnGatewayBroadcastMessage;

				mHydraComms = new HydraGatewayConnection(mGatewayComms, this);
				mFrameworkComms = new FrameworkGatewayConnection(mGatewayComms);
				mBaseComms = new BaseGatewayConnection(mGatewayComms, this);
				mSectorComms = new SectorGatewayConnection(mGatewayComms, this);

				AnalyticsComms lAnalyticsComms = new AnalyticsComms();
				AnalyticsService.Inst.Init(mGatewayComms, lAnalyticsComms);
			}
		}

		private void ConnectGateway()
		{
			log.Info("Game State Loaded");
			log.Info("Gateway config  ", Config.Inst.GATEWAY_SERVER_HOSTNAME_SSL, " - ", Config.Inst.GATEWAY_SERVER_IP_SSL,
				":", Config.Inst.GATEWAY_SERVER_PORTS_SSL[0]);
			// Uses host, IP and port list from Config; the connection-changed event then drives
			// authentication.
			mGatewayComms.Connect(Config.Inst.GATEWAY_SERVER_HOSTNAME_SSL, Config.Inst.GATEWAY_SERVER_IP_SSL, Config.Inst.GATEWAY_SERVER_PORTS_SSL);
		}

		/// <summary>
		/// On connect: registers the keep-alive process once, replaces any old gateway ping with a
		/// new repeating one, marks authentication pending and sends credentials from Config. A
		/// false value is only logged.
		/// </summary>
		private void OnGatewayConnectionChanged(bool isConnected)
		{
			log.Info("OnGatewayConnectionChanged: isConnected = ", isConnected);

			if (isConnected)
			{

				if (mPingOtherServices == null)
				{
					mPingOtherServices = new RepeatingProcess(Call.Make(SendKeepAliveOtherServices), PING_DURATION_BASE);
					Scheduler.Inst.Register(mPingOtherServices);
				}

					if (mPingGatewaySendHandle.IsValid)
					{
						mGatewayComms.ClearRepeatingMessage(mPingGatewaySendHandle);
						mPingGatewaySendHandle = RepeatingSendHandle.Empty;
					}

					mPingGatewaySendHandle = mGatewayComms.SendPingRepeating( PING_DURATION_GATEWAY );

	
					log.Info("Connected to gateway, requesting authentication");
					mGatewayIsAuthenticating = true;
					mGatewayComms.Authenticate(ClientProperties.Inst.GetDevicePlatform(), Config.Inst.SOCIAL_NETWORK,
											   ClientProperties.Inst.GetDistributionPlatform(),
											   Config.Inst.AUTH_TYPE, Config.Inst.AUTH_DATA, Config.Inst.CLIENT_IP);
			}
		}

		/// <summary>
		/// Re-runs the connect handling on the existing connection after a new login, sending
		/// authentication again with the updated credentials.
		/// </summary>
		public void ReauthenticateGateway(UserAccountManager.LoginData data, UserAccountManager.LoginResult result)
		{
			GameLoginController.Inst.PrimaryLoginType = data.socialNetwork;
			OnGatewayConnectionChanged(true);
		}

		private void SendKeepAliveOtherServices()
		{
			RootView.Inst.SendMetaKeepAlive(Time.time.ToString());
		}

		/// <summary>
		/// Final login step. Connects the base, restarts the base and framework keep-alives in
		/// place of old handles, sends immediate pings and client info, and starts or resets the
		/// one-shot inactivity timer from the current input time. The player id goes to Config and
		/// platform comms, install pixels fire for new players, and the root view is told last.
		/// </summary>
		private void OnGatewayAuthenticationComplete(string playerId, bool isNew)
		{
			log.Info("Gateway authentication complete. PlayerId: ", playerId, ", IsNew: ", isNew);
			mGatewayIsAuthenticating = false;
			LoadingScreen.ItemFinishedLoading( 1 );
			InputManager.Inst.LastInputTime = TimeManager.GetRealTimeSinceStartup();
			ResponseOnConnectedBase();

			if (mPingBaseSendHandle.IsValid)
			{
				mBaseComms.ClearRepeatingMessage(mPingBaseSendHandle);
				mPingBaseSendHandle = RepeatingSendHandle.Empty;
			}
			mPingBaseSendHandle = mBaseComms.PingRepeating( PING_DURATION_BASE );

			if (mPingFrameworkSendHandle.IsValid)
			{
				mGatewayComms.ClearRepeatingMessage(mPingFrameworkSendHandle);
				mPingFrameworkSendHandle = RepeatingSendHandle.Empty;
			}
			mPingFrameworkSendHandle = mFrameworkComms.KeepAliveRepeating( PING_DURATION_BASE );

			mGatewayComms.SendPing();
			SendKeepAliveOtherServices();
			SendClientInfo();

			// Set the last known input time to trigger the timeout
			mGameTimeoutLastInputTime = InputManager.Inst.LastInputTime;

			// Use a thread to timeout the client
			if (mGameTimeoutThreaded != null)
			{
				mGameTimeoutThreaded.Change(GAME_TIMEOUT_MILLIS, -1);
			}
			else
			{
				mGameTimeoutThreaded = new Timer(OnGameTimeoutThreaded_Elapsed, null, GAME_TIMEOUT_MILLIS, -1);
			}
			Config.Inst.SetPlayerId(playerId);
			mPlatformComms.SetPlayerId(playerId);

			if (isNew)
			{
				mPlatformComms.CallInstallPixels(playerId);
				mIsNewUser = true;
			}

			// The handler removes itself after the first full base load, so each subscription runs
			// it once.
			if (Config.Inst.FORCE_TORVARIO_LOGIN)
			{
				RootView.Inst.OnFullBaseDataLoaded += CallDHSetGameUserInfoOnBaseFullyLoaded;
			}

			GameLoginController.Inst.SaveLoginPreference();
			GameLoginController.Inst.Clear();
			RootView.Inst.OnGatewayAuthenticated();
			GameCheckPoint("Game", "OnGatewayAuthenticationComplete end");
		}

		//these callbacks need to happen after the base is fully loaded
		private void CallDHSetGameUserInfoOnBaseFullyLoaded()
		{
			DHUtils.DHTrackLogin( Config.Inst.USER_ID, Inst.IsNewUser );
			DHUtils.SetGameUserInfo( "LOGIN_GAME" );
			if( Inst.IsNewUser )
			{
				DHUtils.SetGameUserInfo( "CREATE_ROLE" );
			}
			RootView.Inst.OnFullBaseDataLoaded -= CallDHSetGameUserInfoOnBaseFullyLoaded;
		}

		/// <summary>
		/// Result of sending the new refresh token: success completes authentication with the
		/// player id and new-player flag carried from the original response; failure disconnects
		/// with the standard message.
		/// </summary>
		private void OnRefreshTokenSentResponse(FrameworkResponse resp, string playerId, bool isNew)
		{
			log.Info("Refresh Token Sent. Success: ", resp.Successful, ", Data: ", resp.Data);

			if (resp.Successful)
			{
				OnGatewayAuthenticationComplete(playerId, isNew);
			}
			else
			{
				OnCommsDisconnection("Invalid refresh token", STANDARD_DISCONNECT_MESSAGE);
			}
		}

		/// <summary>
		/// Sends the new token to the framework as JSON with auth_code and auth_platform; nothing
		/// is sent once framework comms are gone.
		/// </summary>
		private void OnRefreshTokenReceived(string refreshToken, string playerId, bool isNew)
		{
			log.Info("Received refresh token");
			mGatewayIsAuthenticating = false;
			if (mFrameworkComms != null)
			{
				Dictionary<string, object> content = new Dictionary<string, object>();
				content.Add("auth_code", refreshToken);
				content.Add("auth_platform",Config.Inst.SOCIAL_NETWORK.ToString());
				mFrameworkComms.PutAuthorisationCode(Json.Serialize(content),
					Call<FrameworkResponse>.Make(OnRefreshTokenSentResponse, playerId, isNew));
			}
		}

		/// <summary>
		/// Handles the gateway's authentication reply. A redirect node id takes priority: it is
		/// stored, a guest token is saved on success, and the game reloads so the next connection
		/// uses that node. Otherwise the response code selects a path; several return early, and
		/// the rest reach the final success or failure handling.
		/// </summary>
		private void OnGatewayAuthenticated(com.belvora.net.proto.AuthenticationResponse response)
		{
			bool lSuccess = response.authenticated;
			string lPlayerId = response.playerid;
			bool lIsNew = response.isNew;
			String sessionId = response.sessionId;
			Inst.SessionId = response.sessionId;

			AuthPlatform lAuthPlatform = Config.Inst.SOCIAL_NETWORK;
			string lAuthPlatformStr = lAuthPlatform.ToString();

			Context.Root[ "platformInfo.authPlatform" ] = lAuthPlatformStr;
			Context.Root[ "platformInfo.authPlatformStr" ] = StringUtil.EmptyStringBuilder.Append( "[/s." ).Append( lAuthPlatformStr ).Append( ']' ).ToString();

			// A code may carry data after the first '|': "LOGIN_SUCCESS_GUEST|abc" gives code
			// LOGIN_SUCCESS_GUEST and data "abc"; without '|' the data is null, and with no code
			// both stay null.
			string lResponseCode = response.codeSpecified ? response.code : null;
			log.Info("ResponseCode: ", lResponseCode);
			string lResponseCode2 = null;
			string lResponseData = null;
			if (!string.IsNullOrEmpty(lResponseCode))
			{
				int lSplitIndex = lResponseCode.IndexOf('|');
				if (lSplitIndex >= 0)
				{
					lResponseCode2 = lResponseCode.Substring(0, lSplitIndex);
					if (lSplitIndex < lResponseCode.Length)
					{
						lResponseData = lResponseCode.Substring(lSplitIndex + 1);
					}
					else
					{
						lResponseData = null;
					}
				}
				else
				{
					lResponseCode2 = lResponseCode;
					lResponseData = null;
				}
			}
			log.Info( "Authentication Response. Success: ", lSuccess, ", PlayerId: ", lPlayerId, ", IsNew: ", lIsNew,
				", Code: ", lResponseCode2, ", Data: ", lResponseData, ", SessionID: ", sessionId );

			if (response.redirectNodeIdSpecified && !string.IsNullOrEmpty(response.redirectNodeId))
			{
				string lRedirectNodeId = response.redirectNodeId;

				GatewayConnection.SetGatewayNodeId(lRedirectNodeId);

				// In sandbox, the two characters ending one before the last character of the node
				// id are parsed as an offset; e.g. "node123" gives "12" and offset 12, and
				// non-numeric text leaves LocalMonolithId unchanged.
				if (Config.Inst.BUILD_ENV == "sandbox")
				{
					string monolithId = lRedirectNodeId.Substring(lRedirectNodeId.Length - 3, 2);
					int monolithOffset;

					if (Int32.TryParse(monolithId, out monolithOffset))
					{
						log.Info("Setting local monolith id to redirect using different ports. ", monolithId, " | ", monolithOffset);
						Config.Inst.LocalMonolithId = monolithOffset;
					}
				}
				
				if (lSuccess)
				{
					if (lResponseCode2 != null && lResponseCode2.ToUpper() == "LOGIN_SUCCESS_GUEST")
					{
						UserAccountManager.Inst.SaveGuestToken(lResponseData);
					}
				GameLoginController.Inst.SaveLoginPreference();
				}
				ReloadGame("Gateway redirecting to correct node...");
				return;
			}

			// A failed authentication clears any stored gateway node id.
			if (!lSuccess)
			{
				GatewayConnection.ClearGatewayNodeId();
			}

			Dictionary<string, object> jsonData = null;

			// Get JSON Data
			if (!string.IsNullOrEmpty(lResponseData))
			{
				// Data is parsed as JSON only when present; a result that is not an object leaves
				// jsonData null, which ShowSuspendedAuthMessage accepts.
				jsonData = Json.Deserialize(lResponseData) as Dictionary<string, object>;
			}


			// Response Code:
			if (!String.IsNullOrEmpty(lResponseCode2))
			{
				// Codes match case-insensitively through ToUpper; unknown codes are logged
				// remotely and fall through to the success or failure handling below.
				switch (lResponseCode2.ToUpper())
				{
					case "LOGIN_SUCCESS":
						log.Info("Received successfull login from framework");
						break;

					case "LOGIN_SUCCESS_GUEST":
						log.Info("Login Successful - Guest");
						UserAccountManager.Inst.SaveGuestToken(lResponseData);
						UserAccountManager.Inst.ForceFullLoginOnNextAttempt_GUEST();
						break;

					case "INVALID_LOGIN":
						log.Info("Framework returned invalid login");
						// On the one platform checked here, and only if this is not already a
						// token reconnect, tears down and reconnects through TokenReconnectComms;
						// the flag it sets makes a second INVALID_LOGIN fall through.
						if (lAuthPlatform == AuthPlatform.BELVORA && !mIsTokenReconnect)
						{
							log.Remote("WARN.Game.OnGatewayAuthenticated", "First token failed, retrying with new token");
							OnCommsDisconnection("Retrying with new token", Call.Make(TokenReconnectComms));
							return;
						}
						break;

					case "SUSPENDED":
						log.Info("User is currently suspended");
						GameLoginController.Inst.ClearLoginPreference();
						Inst.ShowSuspendedAuthMessage(jsonData);
						return;

					case "INSTALL_FAILURE":
						log.Remote("ERROR.Game.OnGatewayAuthenticated.InstallFailure", "Unable to install user to game");
						GameLoginController.Inst.ClearLoginPreference();
						OnCommsDisconnection("Failed gateway authentication", Call.Make(Inst.ShowInstallFailedMessage));
						return;

					case "CLOSED_BETA":
						GameLoginController.Inst.ClearLoginPreference();
						OnCommsDisconnection("Closed Beta. Account not included",Call.Make(() =>
						{
							LoadingScreen.Disable();
							GameEventManager.Inst.AddErrorPopupDialog("closedbeta_invalid_account",
							                                          "[/s.unity_generic_error:U]",
							                                          "[/s.login_fail_closed_beta]",
							                                          new[]
							                                          {
								                                          new GenericPopupDialogController.ButtonSetup
								                                          {
									                                          contextpath = string.Empty,
									                                          buttonType = GenericPopupDialogController.ButtonType.Red,
									                                          label = "[/s.ok]",
									                                          id = "ok",
									                                          isBackButtonDefault = true,
								                                          }
							                                          },
							                                          Call<GameObject>.Make((GameObject GameObject) =>
							                                          {
								                                          GameLoginController.Inst.LogoutFromAccount(false);
								                                          GameLoginController.Inst.LoginCancelled = false;
								                                          Inst.ReloadGame("Closed Beta. Account not included");
							                                          }), 
							                                          false, false );
						}));
						return;

					// Keeps authentication marked pending, so the MainGameInit timeout waits, and
					// requests a new token; the player id and new-player flag are captured for
					// when it arrives.
					case "REFRESH_TOKEN_EXPIRED":
						log.Info("Requesting refresh token");
						mGatewayIsAuthenticating = true;
						UserAccountManager.Inst.RequestRefreshToken(lAuthPlatform,
							(UserAccountManager.LoginData d, UserAccountManager.LoginResult r) =>
							{
								OnGoogleRefreshTokenReceived(d, r, lPlayerId, lIsNew);
							});
						return;

					default:
						log.Remote("ERROR.Game.OnGatewayAuthenticated.LoginCode", "Unknown login code: ", lResponseCode2);
						break;
				}
			}

			// Success clears the token-retry flag and logs a registration for a new player before
			// completing. Failure cancels MSC handling, clears and logs out the saved login, and
			// shows an error whose button or back key reloads the game.
			if (lSuccess)
			{
				mIsTokenReconnect = false;
				if (lIsNew)
				{
					FBAppEvents.LogRegistration(lPlayerId, lAuthPlatformStr);
				}
				OnGatewayAuthenticationComplete(lPlayerId, lIsNew);
			}
			// Authentication Failed
			else
			{
				log.Info("Gateway Authentication returned false. Login failed but no response code specified");
				log.Remote("Game.OnGatewayAuthenticated response.authenticated == false", lResponseCode2);
				mMSC_Cancelled = true;

				GameLoginController.Inst.ClearLoginPreference();
				GameLoginController.Inst.LogoutFromAccount( false );
				GameLoginController.Inst.LoginCancelled = false;

				Game.Inst.LoadingScreen.Disable();
				if (UserFacingErrorMessage.Inst.ShowMessage("accountlink_loginfail", false))
				{
					UserFacingErrorMessage.Inst.ShowButton("pre_accept", new EventDelegate(FrameworkAuthFailedDialogClosed));
					UserFacingErrorMessage.Inst.BackButtonToTriggerDialogButtonCallback = true;
				}
			}
		}


		private void FrameworkAuthFailedDialogClosed()
		{
			ReloadGame("FrameworkAuthFailedDialogClosed");
		}

		/// <summary>
		/// Success forwards the received auth data as the refresh token; any other result
		/// disconnects through ReloadToAccountSelectionDialog.
		/// </summary>
		private void OnGoogleRefreshTokenReceived(UserAccountManager.LoginData data, UserAccountManager.LoginResult result, string playerId, bool isNew)
		{
			if (result == UserAccountManager.LoginResult.Success)
			{
				OnRefreshTokenReceived(data.authData, playerId, isNew);
			}
			else
			{
				ReloadToAccountSelectionDialog("Failed request for refresh token");
			}
		}

		/// <summary>
		/// Type 1 shows the message in a popup under dialogs.svrbroadcast, with an id made distinct
		/// by appending Time.time. Type 2 carries a minimum version; if this client fails the check
		/// the game disconnects and then shows the min-version dialog.
		/// </summary>
		private void OnGatewayBroadcastMessage(int type, string msg)
		{
			log.Info("OnGatewayBroadcastMessage Type: ", type, ", Message: ", msg);
			switch (type)
			{
				case BROADCAST_TYPE_POPUP:
					string context = "dialogs.svrbroadcast";
					Context currentContext = Context.Root.Get(context);
					currentContext["msg"] = msg;
					var dialog = "UIAssets/Prefabs/UI/Popups/GenericPopupDialog.prefab";
					GameEventManager.Inst.AddPopupDialog("svrbroadcast" + Time.time, "/dialog.messagebox." + "svrbroadcast", null, context, string.Empty, dialog, PING_GATEWAY_TIMEOUT_EXTRA, 0);
					break;
				case BROADCAST_TYPE_MIN_VERSION_BUMP:
					if (!Config.IsClientVersionValid(msg))
					{
						OnCommsDisconnection("MinVersion bumped and need update", 
									Call.Make(() =>
						{
							GameEventManager.Inst.ShowMinVersionDialog(null);
						}));
					}
					break;
			}
		}

		/// <summary>
		/// Marks the reconnect as a token retry before the normal reconnect.
		/// </summary>
		private void TokenReconnectComms()
		{
			log.Info("Reconnecting with new token");
			mIsTokenReconnect = true;
			ReconnectComms(null);
		}

		/// <summary>
		/// Completion call after teardown; does nothing while disposal is still running. It clears
		/// mDisconnectInProgress, and when the gateway is absent or disconnected shows loading and
		/// restarts startup from the internet test; a gateway still connected is only logged.
		/// </summary>
		private void ReconnectComms(GameObject obj)
		{
			log.Info("ReconnectComms");

			Lib.Core.Utils.DebugUtils.Assert( mDisposingState == GameDisposingState.None, "Reconnect comms called before game has finished disposing. Current state: ", mDisposingState );
			if(mDisposingState != GameDisposingState.None)
			{
				log.Info("Current disposing state: ", mDisposingState);
				return;
			}

			mDisconnectInProgress = false;

			log.Info("still connected? "+ ((mGatewayComms!=null && mGatewayComms.IsConnected)?true:false) );
			if (mGatewayComms == null || !mGatewayComms.IsConnected)
			{
				LoadingScreen.Enable( RootView.ViewType.Base);
				PerformInternetTest();
				return;
			}
			else
			{
				log.Warn( "mGatewayComms is ", ((mGatewayComms == null) ? "null" : "still connected"), ". Make sure DisposeComms is  complete before calling reconnect");
			}
		}

		/// <summary>
		/// A disconnect within the resume window reloads without a message; otherwise teardown ends
		/// with DisplayDisconnectionMessage for messType, e.g. "to" after inactivity.
		/// </summary>
		public void OnCommsDisconnection(string message, string messType)
		{
			if (WithinResumeTimeframe())
			{
				log.Info("Disconnect occured within the Resume Server Timeout time frame. Setting Auto Reconnect to true");
				ReloadGame("Lost connection while game was paused");
			}
			else
			{
				log.Trace("outside of ResumeTimeFrame. Continuing normal Disconnect");
				OnCommsDisconnection(message, Call.Make<string,string>(Inst.DisplayDisconnectionMessage, message, messType));
			}
		}

		/// <summary>
		/// Callable from any thread. Marks the disconnect pending, bumps the MultiStageCallback
		/// reload count and stops repeating gateway sends under the lock, then queues the rest to
		/// the main thread, where the reason is added to the recent-reasons buffer with a local
		/// time stamp.
		/// </summary>
		public void OnCommsDisconnection( string reason, Call callOnCleanupComplete )
		{
			log.Info("OnCommsDisconnect: ", reason, "\n", Environment.StackTrace);
			mDisconnectPending = true;
			MultiStageCallback.IncrementReloadCount();

			lock(mSetGatewayCommsLock)
			{
				if( mGatewayComms != null )
				{
					mGatewayComms.ClearAllRepeatingMessages();
				}
			}

			ThreadManager.Inst.RunInMainThread( () =>
			{
				mPreviousDisconnectionReasons.Add( StringUtil.EmptyStringBuilder.Append( System.DateTime.Now.ToString("[HH:mm:ss.fff] ") ).Append(" Reason: ").Append( reason ).ToString() );
				OnCommsDisconnectMainThread( reason, callOnCleanupComplete );
			} );
		}
		
		/// <summary>
		/// Only the first disconnect goes on while one is in progress; later ones are dropped with
		/// their completion calls. Otherwise checks are cancelled, Stage1 is set and the completion
		/// stored for Stage4.
		/// </summary>
		private void OnCommsDisconnectMainThread( string reason, Call callOnCleanupComplete )
		{
			mDisconnectPending = false;
			if(mDisconnectInProgress){return;}
			mDisconnectInProgress = true;
			CancelAnyInternetOrMaintenanceChecks();
			DisposeComms();
			
			ScriptManager.Inst.OnGameDisconnect();
			
			LoadingScreen.ItemFinishedLoading( -2 );
			mCallOnDisposeComplete = callOnCleanupComplete;
		}

		/// <summary>
		/// Only marks teardown as started and cancels MSC handling; the work happens over the
		/// following frames in DisposeCommsInternal.
		/// </summary>
		public void DisposeComms()
		{
			log.Info("Starting DisposeComms");
			
			log.Info("Set disposing state");
			mDisposingState = GameDisposingState.Stage1_DisposeEntities;

			log.Info("Disposing State = ", mDisposingState);
			mMSC_Cancelled = true; //cancel any current server requests
		}

		/// <summary>
		/// Stage1 of teardown: stops the keep-alive process and the inactivity timer first, so
		/// neither fires into comms being disposed, tells dependent managers of the disconnect,
		/// disposes the gateway, then the connections built on it.
		/// </summary>
		private void DisposeCommsInternalDisposeEntities()
		{
			Disposable.SafeDispose(ref mPingOtherServices);

			// No more really running threads after this point
			if (mGameTimeoutThreaded != null)
			{
				mGameTimeoutThreaded.Dispose();
				mGameTimeoutThreaded = null;
			}

			ClientSettingsManager.Inst.OnGameDisconnected();
			ScriptManager.Inst.OnGameDisconnect();
			LeaderboardRequestManager.Inst.OnGameDisconnected();
			AnalyticsService.Inst.OnGameDisconnected();
			CachedFrameworkCallManager.Inst.OnGameDisconnected();

			DisposeGatewayComms(true);

			// Dispose base/hydra/sector/combat/das comms
			Disposable.SafeDispose( ref mHydraComms );
			Disposable.SafeDispose( ref mFrameworkComms );
			Disposable.SafeDispose( ref mBaseComms );
			Disposable.SafeDispose( ref mSectorComms );

			GC.Collect();
			GC.WaitForPendingFinalizers();
		}

		/// <summary>
		/// Under the lock, optionally marks the disconnect user-triggered, stops repeating sends,
		/// removes the three handlers added in InitComms and disposes the provider; once it is
		/// null, later calls do nothing.
		/// </summary>
		private void DisposeGatewayComms(bool userTriggered=false)
		{
			lock(mSetGatewayCommsLock)
			{
				if( mGatewayComms != null )
				{
					if (userTriggered)
					{
						mGatewayComms.UserTriggeredDisconnect = true;
					}
					// Clear any pending gateway messages
					mGatewayComms.ClearAllRepeatingMessages();

					// Dispose gateway comms
					mGatewayComms.OnAuthenticated -= OnGatewayAuthenticated;
					mGatewayComms.OnConnectionChanged -= OnGatewayConnectionChanged;
					mGatewayComms.OnBroadcastMessage -= OnGatewayBroadcastMessage;

					mGatewayComms.Dispose();
					mGatewayComms = null;
				}
			}
		}

		/// <summary>
		/// Forces a disconnect with the standard message, which ends in the disconnection dialog,
		/// or a silent reload within the resume window.
		/// </summary>
		public void ForceCommsReconnect()
		{
			OnCommsDisconnection("force reconnect", STANDARD_DISCONNECT_MESSAGE);
		}

		/// <summary>
		/// Toggles a loop that disconnects after a random 0.1 to 5 s, reconnects after another
		/// random delay, and repeats while the flag stays on. Turning it off stops a pending
		/// StartDisconnect, and a running StartReconnect checks the flag before looping.
		/// </summary>
		public void ForceCommsReconnectRepeatToggle()
		{
			mIsRepeatReconnecting = !mIsRepeatReconnecting;
			if( mIsRepeatReconnecting )
			{
				StartCoroutine( "StartDisconnect" );
			}
			else
			{
				StopCoroutine( "StartDisconnect" );
			}
		}

		private System.Collections.IEnumerator StartDisconnect()
		{
			yield return new WaitForSeconds( UnityEngine.Random.Range( 0.1f, 5.0f ) );
			UnityEngine.Debug.Log( "Disconnect Comms" );
			OnCommsDisconnection( "Repeating Disconnect", Call.Make(() =>
			{
				StartCoroutine("StartReconnect");
			}) );
		}

		private System.Collections.IEnumerator StartReconnect()
		{
			yield return new WaitForSeconds( UnityEngine.Random.Range( 0.1f, 5.0f ) );
			UnityEngine.Debug.Log( "Reconnect Comms" );
			ReconnectComms( null );

			if( mIsRepeatReconnecting )
			{
				StartCoroutine( "StartDisconnect" );
			}
		}
		#endregion

		/// <summary>
		/// Called from Awake. Config is initialised before the log target is added and the
		/// timestamp setting is read from it, and the device info dictionary is built here on the
		/// main thread.
		/// </summary>
		private void InitialiseLogger()
		{
			Config.Inst.Init();
			Lib.Core.Logging.Log.AddTarget( new HockeyAppLogTarget() );
			Lib.Core.Logging.Log.SetTimestampIncluded( Config.Inst.LOG_INCLUDE_TIMESTAMP );

			log.Info( "Generating DeviceInfo string from Main Thread" );
			log.Info( "System Info: ", Services.Inst.DeviceInfoDictionary.PrintAsString() );

			log.Info( "InitialiseLogger Complete" );
		}
	}
}
