using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

using Facebook.Unity;

using Ionic.Zlib;

using Lib.Core;
using Lib.Core.Data;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Core.Profile;
using Lib.Core.Utils;
using Lib.Core.Worker;
using Lib.Engine.Event;
using Lib.Engine.GameData;
using Lib.Engine.Graphics;
using Lib.Engine.UIManagement;


using UnityEngine;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using Game.Comms;
using Game.Comms.Base;
using Game.Comms.Combat;
using Game.Comms.Framework;
using Game.Comms.Hydra;
using Game.Comms.Platform;
using Game.Comms.Sector;
using Game.Controllers;
using Game.Controllers.Base;
using Game.Controllers.Managers;
using Game.Descriptor;
using Game.Descriptor.Framework;
using Game.UIControllers;
using Game.UIControllers.AccountLinking;
using Game.UIControllers.ContextMenu;
using Game.UIControllers.Crafting;
using Game.UIControllers.FleetTabs;
using Game.UIControllers.PersistentBaseHUD;
using Game.UIControllers.PlayerFeed;
using Game.UIControllers.RateGame;
using Game.UIControllers.Toasts;
using Game.UIControllers.Toasts.BattleResultToast;
using Game.UIControllers.Tooltip;
using Game.Utils;
using Game.Visual;

namespace Game.Entity
{
	/// <summary>
	/// Main game view. The Main Entry Point.
	/// </summary>
	public partial class RootView: Singleton <RootView>
	{
		#region Constants
		
		/// <summary>
		/// Name of the UI event posted when the battle is ready to start.
		/// </summary>
		public const string EVENT_BATTLESTARTED = "c";
		
		/// <summary>
		/// Event fired when battle logs are received.
		/// </summary>
		public const string EVENT_BATTLELOGLIST = "d";
		
		public const string EVENT_BATTLELOG = "blu";
		
		/// <summary>
		/// Name of the UI event posted when the store data is ready to be displayed.
		/// </summary>
		public const string EVENT_STORELOADED = "s";
		
		/// <summary>
		/// Event fired when the name is validated.
		/// </summary>
		public const string EVENT_VALIDATE_NAME = "qn";
		
		/// <summary>
		/// Name of the UI event posted when the store was closed, in either defeat or victory.
		/// </summary>
		public const string EVENT_STORECLOSED = "sc";
		
		/// <summary>
		/// Name of the event fired when the combat ends.
		/// </summary>
		public const string EVENT_BATTLEENDED = "ce";
		
		/// <summary>
		/// Generic message to request a base view
		/// </summary>
		public const string EVENT_VIEWBASE = "v";
		
		/// <summary>
		/// Event fired when we want to reload the base view.
		/// </summary>
		public const string EVENT_RELOADBASE = "rv";
		
		/// <summary>
		/// Event fired when the name is changed.
		/// </summary>
		public const string EVENT_NAME_CHANGED = "nc";
		
		/// <summary>
		/// Request a combat
		/// </summary>
		public const string EVENT_LAUNCHFLEET = "l";
		
		/// <summary>
		/// Perform repair all on store.
		/// </summary>
		public const string EVENT_REPAIRALLSTORE = "ra";
		
		/// <summary>
		/// Cancels a previously started repair all on store.
		/// </summary>
		public const string EVENT_REPAIRALLSTORECANCEL = "cra";
		
		/// <summary>
		/// A repair all on store was purchased.
		/// </summary>
		public const string EVENT_REPAIRALLSTOREPURCHASED = "pra";
		
		public const string EVENT_SHOW_CANCEL_SHIP_DIALOG = "scd";
		
		public const string EVENT_SHOW_CANCEL_MODULE_COMPONENT_DIALOG = "mcd";
		
		public const string EVENT_MODULE_RECYCLE_DATA = "mrd";
		
		public const string EVENT_SHIP_RECYCLE_DATA = "srd";
		
		/// <summary>
		/// Ship Upgrade message
		/// </summary>
		public const string EVENT_SHIP_UPGRADE = "u";
		
		/// <summary>
		/// Black market data refreshed
		/// </summary>
		public const string EVENT_BLACK_MARKET_ITEM_UPGRADE = "pss";
		
		/// <summary>
		/// Mystery box data refreshed
		/// </summary>
		public const string EVENT_MYSTERY_BOX_OPENED = "mo";
		
		/// <summary>
		/// Mystery box refund
		/// </summary>
		public const string EVENT_MYSTERY_BOX_REFUND = "myf";
		
		/// <summary>
		/// Mystery box claim
		/// </summary>
		public const string EVENT_MYSTERY_BOX_CLAIMED = "myc";
		
		/// <summary>
		/// Mystery box ready for claim
		/// </summary>
		public const string EVENT_MYSTERY_BOX_READY_FOR_CLAIM = "mbrc";
		
		/// <summary>
		/// Display a generic splash
		/// </summary>
		public const string EVENT_DISPLAY_GENERIC_SPLASH = "dgs";
		
		/// <summary>
		/// The crafting queue has changed its status.
		/// </summary>
		public const string EVENT_CRAFT_ITEM = "crf";
		
		/// <summary>
		/// Display an action denied message.
		/// </summary>
		public const string EVENT_ACTION_DENIED = "ad";
		
		/// <summary>
		/// Mission storage is full
		/// </summary>
		public const string EVENT_MISSION_STORAGE_FULL = "ms";
		
		public const string EVENT_SOCIAL_FRIENDS_CHANGED = "frd";
		
		public const string ID_INSTANT = "instant";
		
		public const string ID_CONTINUE = "continue";
		
		public const string ID_START = "start";
		
		/// <summary>
		/// Base queue unavaliable
		/// </summary>
		public const string EVENT_BLDQUEUEUNVAULABLE = "qu";
		
		/// <summary>
		/// Player has been invited to an alliance.
		/// </summary>
		public const string EVENT_ALLIANCE_INVITE = "iv";
		
		/// <summary>
		/// Failed to create alliance.
		/// </summary>
		public const string EVENT_ALLIANCE_CREATE_FAILED = "crf";
		
		/// <summary>
		/// Failed to join alliance.
		/// </summary>
		public const string EVENT_ALLIANCE_JOIN_FAILED = "jf";
		
		/// <summary>
		/// Player has requested to join an alliance.
		/// </summary>
		public const string EVENT_ALLIANCE_INVITE_REQUESTED = "jr";
		
		/// <summary>
		/// Player wants to change alliance name.
		/// </summary>
		public const string EVENT_ALLIANCE_NAME_CHANGE_RESULT = "an";
		
		/// <summary>
		/// Another player has requested to join an alliance.
		/// </summary>
		public const string EVENT_ALLIANCE_INVITE_REQUEST = "ivr";
		
		/// <summary>
		/// Player has been promoted.
		/// </summary>
		public const string EVENT_ALLIANCE_PROMOTED = "pro";
		
		/// <summary>
		/// Player has been demoted.
		/// </summary>
		public const string EVENT_ALLIANCE_DEMOTED = "dmo";
		
		/// <summary>
		/// Alliance: other player has joined alliance.
		/// </summary>
		public const string EVENT_ALLIANCE_OTHER_JOINED = "aj";
		
		/// <summary>
		/// Alliance: player has been kicked from alliance.
		/// </summary>
		public const string EVENT_ALLIANCE_OTHER_KICKED = "aki";
		
		/// <summary>
		/// Alliance: other player has left alliance.
		/// </summary>
		public const string EVENT_ALLIANCE_OTHER_LEFT = "alf";
		
		/// <summary>
		/// Alliance: a new alliance has been created.
		/// </summary>
		public const string EVENT_ALLIANCE_CREATED_FEED = "acr";
		
		/// <summary>
		/// Alliance: rank changed.
		/// </summary>
		public const string EVENT_ALLIANCE_RANK_CHANGED = "ar";
		
		/// <summary>
		/// Alliance: captain changed.
		/// </summary>
		public const string EVENT_ALLIANCE_CAPTAINCY_CHANGED = "acp";
		
		/// <summary>
		/// Alliance: name tag changed.
		/// </summary>
		public const string EVENT_ALLIANCE_NAME_TAG_CHANGED = "ant";
		
		/// <summary>
		/// Alliance: privacy changed.
		/// </summary>
		public const string EVENT_ALLIANCE_PRIVACY_CHANGED = "ap";
		
		/// <summary>
		/// Alliance: failed to edit note.
		/// </summary>
		public const string EVENT_ALLIANCE_NOTICE_EDIT_FAILED = "not";
		
		/// <summary>
		/// Alliance: vote started.
		/// </summary>
		public const string EVENT_ALLIANCE_VOTE_STARTED = "avs";
		
		/// <summary>
		/// Alliance: received help from an alliance member.
		/// </summary>
		public const string EVENT_ALLIANCE_HELP_RECEIVED = "ah";
		
		/// <summary>
		/// Alliance: player has used all their alliance help requests.
		/// </summary>
		public const string EVENT_ALLIANCE_HELP_FULL = "ahf";
		
		/// <summary>
		/// Alliance: failed to create alliance while alliance locked.
		/// </summary>
		public const string EVENT_ALLIANCE_LOCKED_FAILED_CREATE = "fca";
		
		/// <summary>
		/// Alliance: failed to join alliance while alliance locked.
		/// </summary>
		public const string EVENT_ALLIANCE_LOCKED_FAILED_JOIN = "fja";
		
		/// <summary>
		/// Alliance: failed to leave alliance while alliance locked.
		/// </summary>
		public const string EVENT_ALLIANCE_LOCKED_FAILED_LEAVE = "fla";
		
		/// <summary>
		/// Alliance: failed to kick player from alliance while alliance locked.
		/// </summary>
		public const string EVENT_ALLIANCE_LOCKED_FAILED_KICK = "fka";
		
		/// <summary>
		/// Alliance: failed to purchase name change
		/// </summary>
		public const string EVENT_ALLIANCE_NAME_PURCHASE_FAILED = "anpf";
		
		public const string NOTIF_TYPE_PVE = "pveBattleReport";
		
		public const string UNOBTAINIUM = "Unobtainium";
		
		private const string CLIENT_BANK_ALL_CAP_WARNING_ENABLE = "base.enablebankallwarning";
		
		public const string CONTEXT_TUTORIAL_STATE = "dialog.tutorialState";
		
		public const string CLIENT_SETTINGS_KEY_POWER_SAVING_KICKIN_VALUE = "interface.powersavingkickinvalue";
		
		public const int LAYER_DEBUG_TOOLS = 0;
		
		public const int LAYER_UNCLOSABLE_SYSTEM_DIALOG = 1;
		
		public const int LAYER_SYSTEM_DIALOGS = 2;
		
		public const int LAYER_PRIORITY_WARNING_SUB_DIALOGS = 30;
		
		public const int LAYER_PRIORITY_WARNING_DIALOGS = 35;
		
		public const int LAYER_WARNING_DIALOGS = 40;
		
		public const int LAYER_UNBOX_DIALOGS = 41;
		
		public const int LAYER_PRIMARY_SUB_DIALOGS = 45;
		
		public const int LAYER_PRIMARY_DIALOGS = 50;
		
		public const int LAYER_CONTEXT_MENUS = 110;
		
		public const int LAYER_HUD_FLEET_TABS = 105;
		
		public const int LAYER_HUD = 100;
		
		public const int LAYER_EVENT_HUD = 90;
		
		public const int LAYER_HUD_CHAT = 80;
		
		public const int LAYER_TOOLTIPS = 130;
		
		public const int LAYER_SCENE_HIDEABLE = 159;
		
		public const int LAYER_SCENE = 160;
		
		public const int LAYER_TUTORIAL_SKIP = 200;
		
		public const int LAYER_TUTORIAL = 201;

		#endregion

		#region Private & Protected Fields

		/// <summary>
		/// Shared by all instances; tagged with this class for log filtering.
		/// </summary>
		private static Lib.Core.Logging.Logger log = Log.GetLoggerForClass(typeof(RootView));
		
		public static bool DrawDebugInfo = true;
		
		public string VEGA_NAME = "vega";
		
		/// <summary>
		/// Map of UI layer names to the actual layer number integer.
		/// </summary>
		private readonly Dictionary<string, int> mUILayerNameToLayer = new Dictionary<string, int>
		{
			{ "DebugTools", LAYER_DEBUG_TOOLS}, 
			{ "UnclosableSystemDialogs", LAYER_UNCLOSABLE_SYSTEM_DIALOG}, 
			{ "SystemDialogs", LAYER_SYSTEM_DIALOGS}, 
			{ "PriorityWarningSubDialogs", LAYER_PRIORITY_WARNING_SUB_DIALOGS}, 
			{ "PriorityWarningDialogs", LAYER_PRIORITY_WARNING_DIALOGS}, 
			{ "WarningDialogs", LAYER_WARNING_DIALOGS}, 
			{ "UnboxDialogs", LAYER_UNBOX_DIALOGS}, 
			{ "PrimaryDialogs", LAYER_PRIMARY_DIALOGS}, 
			{ "ContextMenus", LAYER_CONTEXT_MENUS}, 
			{ "HUD", LAYER_HUD}, 
			{ "EventHUD", LAYER_EVENT_HUD}, 
			{ "ChatHUD", LAYER_HUD_CHAT}, 
			{ "Tooltips", LAYER_TOOLTIPS}, 
			{ "Scene", LAYER_SCENE}, 
			{ "SceneHide", LAYER_SCENE_HIDEABLE}, 
			{ "TutorialSkip", LAYER_TUTORIAL_SKIP}, 
			{ "Tutorial", LAYER_TUTORIAL}
		};
		
		/// <summary>
		/// Static, so the count survives the instance and is shared across it.
		/// </summary>
		private static int mMetaResetCount;
		
		private bool mShowGameObjects;
		
		private TutorialStateType mTutorialState;
		
		private bool mWasTutorialSession;

		private GameState mGameState;

		/// <summary>
		/// The currently loaded game view.
		/// </summary>
		private CommonView mCurrentView;
		
		/// <summary>
		/// The init params to use when we eventually load a base view.  Keep track of these params only
		/// to let a callee to know whether or not a callee's value is the same one that the callee set.
		/// </summary>
		private object mPendingBaseInitParams;
		private IWorker mPendingBaseViewWorkers;

		private BaseController mBaseController;

		private AllianceController mAllianceController;

		private PrivateMessagingController mPrivateMessaging;

		private SocialFriendsController mSocialFriends;

#pragma warning disable 0414
		private CombatController mCombatController;

		private GameServiceProvider mGatewayComms;

		private HydraGatewayConnection mHydraComms;
		private FrameworkGatewayConnection mFrameworkComms;
		private IPlatformComms mPlatformComms;
		private BaseGatewayConnection mBaseComms;
		private SectorGatewayConnection mSectorComms;

		private BattleSocketConnection mBattleComms;
		
		private BattleReplayStream mBattleReplayStream;
#pragma warning restore 0414

		/// <summary>
		/// Keyed by an int identifier; ActiveMetaMapControllers reads the values of this map.
		/// </summary>
		private Dictionary<int, MetaConnectionInfo> mMetaConnections = new Dictionary<int, MetaConnectionInfo>();

		/// <summary>
		/// Notification Panel on which we hook various notifications we want to display
		/// to the user.
		/// </summary>
		private GameObject mNotificationPanel;
		private LoadingScreen mLoadingScreen;

		private BaseHudController mPersistentBaseHUD;

		private NotificationDisplayController mNotificationController;
		
		private ChatUIController mChatUI;

		private ContextMenuController mContextMenu;

		private BaseQueueAgent mBaseQueueAgent;

		private PlayerInfoQueryManager mPlayerInfoQueryManager = new PlayerInfoQueryManager();

		/// <summary>
		/// Also used as the lock object for timeout-lock access.
		/// </summary>
		private List<GameTimeoutLockHandle> mTimeoutLocks = new List<GameTimeoutLockHandle>();
		private bool mLastFullscreenState;
		private bool mBaseInCombat;
		private bool mContextMenuDisabled;

		private BasePlayerInfoController mPlayerInfo;
		private GuestUpgradeSpawnerProcess mGuestUpgradeSpawnerProcess;
		private bool mFullBaseHasBeenLoaded;
		private bool mFirstCommonViewLoaded;
		private FleetTabGroupController mFleetTabs;
		private RateGameController mRateGameController;
		private RateGameFlowController mRateGameFlowController;
		private bool mHasTriggeredRateGame;
		private List<int> mAllowedWarpLocations = new List<int>();
		private List<int> mValidPlanets = new List<int>();
		private List<string> mPendingChatCommands = new List<string>();
		private Dictionary<string, List<Call<BattleResultToast>>> mPendingBattleResultCalls = new Dictionary<string, List<Call<BattleResultToast>>>();
		private MetaConnectionHandle mAllowedWarpLocationRequestHandle;
		private List<MetaConnectionHandle> mWaitingForPlanetRequests;
		private ViewType mRequestedViewType;
		private ViewType mCurrentViewType;
		private uint mExpectedViewIndex;
		private Context mHomePlanetTypeContext;
		/// <summary>
		/// -1 means the home planet or sector is not yet known; HomeClientCoords depends on this
		/// sentinel.
		/// </summary>
		private int mHomePlanet = -1;
		private int mHomeSector = -1;
		private Vector2 mPlanetViewBaseCoordinates = Vector2.zero;
		private int mHomePlanetWidth;
		private int mHomePlanetHeight;
		private bool mWaitingForCombatResetCommand_HACK;
		private Call mCallIfBaseDamaged;
		private Call mCallOnScriptTriggerConcluded;
		private bool mUIManagerIsReady;
		private bool mInitialisedDynamicOffers;
		private string mLastBattleId = string.Empty;
		private string mBlueprintItem = string.Empty;
		private int mBlueprintNumber = -1;
		private string mLastBpInstanceId = string.Empty;
		private ScheduledCall mWaitForMetaFindFleetResponse;
		private bool mCanRequestFindFleet = true;
		private bool mCustomerSupportRequestsEnabled;
		private List<Call> mPendingFeedCalls = new List<Call>();
		/// <summary>
		/// Starts true because no view has been set yet.
		/// </summary>
		private bool mChangeViewPending = true;
		private float mTimeFleetDepleted;
		private RealtimeParameters<GlobalParams> mGlobalParams;

		public bool DebugBatteryLevel;
		public float ForceBatteryLevel = -1f;
		/// <summary>
		/// Stored as a fraction, so 0.05 is five percent.
		/// </summary>
		public float BatterySavingModeLimit = 0.05f;
		public SimpleCameraKeyframes CameraKeyframes;

		private CombatInitParams mCombatInitParams;
		private MetaInitParams mMetaInitParams;
		private string mCurrBattleId = string.Empty;
		private HUDNotificationManager mHUDNotificationManager;
		private FeedManager mFeedManager;
		private TooltipUIController mTooltip;
		private FrameworkPlayerSettingsDescr mFrameworkPlayerSettings;
		private MetaConnectionHandleDisposedDelegate mOnMetaHandleClosed;

		public int DebugTextResourceInfo;
		public int DebugTextCPUTimingDisplayLevel;
		public int DebugTextNGUIInfo;

		private SetCurrentViewInfo mSetCurrentViewinfo;
		#endregion

		#region Public Properties, Delegates, Events

		public OverrideGridPlacementDelegate OverrideGridPlacementFunction { get; set; }

		public event Action OnHudReady;

		public event Action OnStoreReady;
		
		public event Action OnCommenceBaseCombat;
				
		public event Action OnEndBaseCombat;
		
		public event Action<bool> OnFullscreenStateChanged;
		public event Action<bool> OnBaseCombatStateChanged;

		public event Action<string, bool> OnNameValidate;

		public BaseHudController HudController
		{
			get
			{
				return mPersistentBaseHUD;
			}
		}
		
		public BaseQueueAgent QueueAgent { get { return mBaseQueueAgent; } }
		public ContextMenuController ContextMenu { get { return mContextMenu; } }
		public PlayerInfoQueryManager PlayerInfoManager { get { return mPlayerInfoQueryManager; } }
		/// <summary>
		/// Locks the same list that timeout-lock handles are added to and removed from, so the
		/// count is read consistently across threads. Any single held lock makes this true.
		/// </summary>
		public bool IsTimeoutLocked { get { lock (mTimeoutLocks) return (mTimeoutLocks.Count > 0); } }

		public IEnumerable<MetaController> ActiveMetaMapControllers
		{
			get
			{
				// Lazily yields only controllers that are still alive; disposed ones stay in the
				// dictionary but are skipped. Changing mMetaConnections while a caller is
				// enumerating throws.
				foreach (var info in mMetaConnections.Values)
				{
					if (Disposable.IsAlive(info.Controller)) yield return info.Controller;
				}
			}
		}

		public bool BaseInCombat 
		{ 
			get
			{
				return mBaseInCombat;
			}
		
			// The setter always pushes the value to context, the context menu, fleet tabs, the HUD
			// and listeners, even when it is unchanged. Each part is skipped while its controller
			// is still null.
			private set 
			{
				mBaseInCombat = value;
				// Context stores the flag as 1 or 0 rather than a bool, for UI bindings that read
				// "dialog.baseInCombat".
				Context.Root["dialog.baseInCombat"] = (mBaseInCombat ? 1 : 0);
				log.Info("BASECOMBAT: mBaseInCombat:", mBaseInCombat);
				
				if (mContextMenu != null)
				{
					log.Info("BASECOMBAT: Hiding Context Menu");
					ContextMenu.Hide();
					// FleetManager hears about the combat state only inside this branch, so it is
					// told nothing while the context menu has not been created.
					Singleton<FleetManager>.Inst.BaseInCombat(value);
				}
				if (mFleetTabs != null)
				{
					log.Info("BASECOMBAT: Refreshing Fleet Tabs");
					mFleetTabs.Refresh();
				}
				if (mPersistentBaseHUD != null)
				{
					log.Info("BASECOMBAT: Informing HUD");
					mPersistentBaseHUD.OnBaseCombat(mBaseInCombat);
				}
				// Listeners are invoked last, after the menu, fleet tabs and HUD already reflect
				// the new state.
				if(OnBaseCombatStateChanged != null)
				{
					OnBaseCombatStateChanged(mBaseInCombat);
				}
			} 
		
		}

		public ViewType CurrentViewType { get { return mCurrentViewType; } }
		public ViewType RequestedViewType { get { return mRequestedViewType; } }

		public GlobalParams GlobalParams { get { return mGlobalParams.Data; } }
		
		public List<int> AllowedWarpLocations { get { return mAllowedWarpLocations; } }
		public List<int> ValidPlanets { get { return mValidPlanets; } }

		public TutorialStateType TutorialState { get { return mTutorialState; } }
		
		public ChatUIController ChatController { get { return mChatUI; } }

		public LoadingScreen LoadingScreen { get { return mLoadingScreen; } }
		public BaseController BaseControl { get { return mBaseController; } }

		public RateGameController RateGameControl { get { return mRateGameController; } }
		public AllianceController AllianceControl { get { return mAllianceController; } }
		public PrivateMessagingController PrivateMessaging { get { return mPrivateMessaging; } }
		public SocialFriendsController SocialFriendsController { get { return mSocialFriends; } }
		public CombatController CombatControl { get { return mCombatController; } }

		public HydraGatewayConnection HydraComms { get { return mHydraComms; } }
		public FrameworkGatewayConnection FrameworkComms { get { return mFrameworkComms; } }
		public IPlatformComms PlatformComms { get { return mPlatformComms; } }
		public BaseGatewayConnection BaseComms { get { return mBaseComms; } }
		public SectorGatewayConnection SectorComms { get { return mSectorComms; } }
		public IBattleComms BattleComms { get { return mBattleComms; } }
		public GameServiceProvider GatewayComms { get { return mGatewayComms; } }

		public BattleReplayStream BattleReplayStream {get {return mBattleReplayStream;}}
		
		public Context HomePlanetTypeContext { get { return mHomePlanetTypeContext; } }
		public int HomePlanet { get { return mHomePlanet; } }
		public int HomeSector { get { return mHomeSector; } }
		public Vector2 PlanetViewBaseCoordinates { get { return mPlanetViewBaseCoordinates; } }

		public int HomePlanetWidth { get { return mHomePlanetWidth; } }
		public int HomePlanetHeight { get { return mHomePlanetHeight; } }

		public TooltipUIController Tooltip { get { return mTooltip; } }

		public bool ShortcutKeysEnabled { get; set; }

		public FleetTabGroupController FleetTabs { get { return mFleetTabs; } }

		public int MetaResetCount { get { return mMetaResetCount; } }
		
		public bool ShowGameObjects
		{
			get { return mShowGameObjects; }
			set { mShowGameObjects = value; }
		}

		public bool FirstCommonViewLoaded
		{
			get { return mFirstCommonViewLoaded; }
		}

		public bool HasFullBaseDataLoaded
		{
			get { return mFullBaseHasBeenLoaded; }
		}

		/// <summary>
		/// A plain public delegate rather than an event, so any caller may replace or invoke it.
		/// </summary>
		public Action OnFullBaseDataLoaded;

		public bool ChangeViewPending { get { return mChangeViewPending; } }

		public string HomeClientCoords
		{
			get
			{
				// Coordinates are built only once the home planet is known (not -1) and both
				// planet dimensions are positive; otherwise the result is an empty string. The
				// format is "planet,x,y", e.g. planet 3 with user coords (10, 20) gives "3,10,20".
				if ((mHomePlanet != -1) && (mHomePlanetWidth > 0) && (mHomePlanetHeight > 0))
				{
					Vector2 homeCoords = MetaUtils.PlanetToUserCoord(mPlanetViewBaseCoordinates, mHomePlanetWidth, mHomePlanetHeight);
					return StringUtil.EmptyStringBuilder.Append(mHomePlanet).Append(',').Append(homeCoords.x).Append(',').Append(homeCoords.y).ToString();
				}
				return string.Empty;
			}
		}

		public Call CallOnScriptTriggerConcluded
		{
			get { return mCallOnScriptTriggerConcluded; }
			set { mCallOnScriptTriggerConcluded = value; }
		}

		public MetaInitParams MetaInitParams
		{
			get { return mMetaInitParams; }
			set { mMetaInitParams = value; }
		}

		public string CurrBattleID { get { return mCurrBattleId; } }
		public string CurrBattleIDShort
		{
			get
			{
				// Keeps the part before the first '|'. "abc|2" gives "abc", an id with no '|'
				// comes back whole, and an empty id gives an empty string.
				return mCurrBattleId.Split('|')[0];
			}
		}

		/// <summary>
		/// Reports level 0 until player info exists, so callers never get a null reference here.
		/// </summary>
		public int PlayerLevel { get { return (mPlayerInfo == null) ? 0 : mPlayerInfo.PlayerLevel; } }

		public string ActiveScriptTrigger
		{
			get
			{
				// An empty string means no trigger is active, whether because the base controller
				// or the trigger system is missing. ScriptTriggerRunning treats null and empty the
				// same way.
				if (BaseControl == null) return string.Empty;

				var scriptTrigger = BaseControl.ScriptTriggerSystem;
				if (scriptTrigger == null) return string.Empty;

				return scriptTrigger.ActiveTrigger;
			}
		}
		/// <summary>
		/// True whenever the active trigger name is non-empty.
		/// </summary>
		public bool ScriptTriggerRunning { get { return !string.IsNullOrEmpty(ActiveScriptTrigger); } }

		/// <summary>
		/// Null until a base controller exists; callers must check for it.
		/// </summary>
		public GameFeatureController GameFeatures  { get { return BaseControl == null ? null : BaseControl.GameFeatures; } }

		public HUDNotificationManager NotificationManager { get { return mHUDNotificationManager; } }
		public FeedManager FeedManager { get { return mFeedManager; } }
		public FrameworkPlayerSettingsDescr FrameworkPlayerSettings { get { return mFrameworkPlayerSettings; } }


		/// <summary>
		/// Returns the current GameController.
		/// </summary>
		public GameController CurrentController
		{
			// Null when no view is loaded.
			get { return (mCurrentView != null) ? mCurrentView.Controller : null; }
		}

		/// <summary>
		/// Returns the current view itself.
		/// </summary>
		public CommonView CurrentView
		{
			get { return mCurrentView; }
		}

		/// <summary>
		/// Returns the Combat Params
		/// </summary>
		public CombatInitParams CombatParams
		{
			get { return mCombatInitParams; }
		}

		#endregion

		#region Setup

		/// Construct new instance
		public RootView()
		{
			// The disposal delegate is created once and kept, so the same instance can be both
			// attached to and detached from meta connection handles.
			mOnMetaHandleClosed = new MetaConnectionHandleDisposedDelegate(OnMetaConnectionHandleDisposed);
			// Analytics registration happens in the constructor, before any view or connection
			// exists.
			RegisterToGlobalAnalyticsEvents();
		}

		#endregion

		#region Loading Screen

		public void EnabledDownloadingScreen(bool enable)
		{
			// Does nothing while no loading screen is assigned.
			if (LoadingScreen != null) LoadingScreen.SetDownloading(enable);
		}

		public void EnableLoadingScreen(ViewType viewType)
		{
			// Loading-screen calls are marshalled to Unity's main thread because Unity objects may
			// only be touched there. The null check runs inside the delegate because the screen
			// may be gone by the time it executes.
			Singleton<ThreadManager>.Inst.RunInMainThread(delegate
			{
				if (LoadingScreen == null) return;
				LoadingScreen.Enable(viewType);
			});
		}

		public void DisableLoadingScreen()
		{
			// Performance buckets are reset on the calling thread straight away, before the screen
			// is actually hidden on the main thread.
			Singleton<PerformanceManager>.Inst.ResetBuckets();
			Singleton<ThreadManager>.Inst.RunInMainThread(delegate
			{
				if (LoadingScreen == null) return;
				LoadingScreen.Disable();

				// The next toast is played only after the loading screen is disabled, so it is not
				// shown underneath it.
				Singleton<UIManager>.Inst.PlayNextToast();
			});
		}

		#endregion

		#region Fullscreen

		/// <summary>
		/// Because of the Conditional attribute, calls to this method are dropped at compile time
		/// unless UNITY_WEBPLAYER is defined. The body is empty either way.
		/// </summary>
		[System.Diagnostics.Conditional("UNITY_WEBPLAYER")]
		public void DisableFullscreenWebplayerOnly() { }

		public void ToggleFullscreen() { SetFullscreenActive(!Screen.fullScreen); }

		public void SetFullscreenActive(bool enabled)
		{
			// Toggles only when the requested state differs from the current one, so calling it
			// repeatedly with the same value is harmless.
			if (Screen.fullScreen != enabled) GfxToggleFullScreen();
		}

		public void GfxToggleFullScreen()
		{
			// The current view finishes its render-target rendering before the screen mode
			// changes, since the switch can invalidate those targets.
			if (CurrentView != null) CurrentView.DoneRenderTargetRendering();
			Singleton<Gfx>.Inst.ToggleFullScreen();
		}

		#endregion

		#region Base View

		/// <summary>
		/// Event handler for when the common view has loaded all its data and is now ready for display.  This can be
		/// a base view, or a combat view, or a meta view, etc.
		/// </summary>
		public void OnCommonViewReady()
		{
			// Only a current Base view is handled here. For combat, meta or other view types it
			// returns without touching the first-load flag, so the one-time setup below waits for
			// the first base view.
			if (mCurrentViewType != ViewType.Base) return;

			// This block runs once per session, on the first base view. Timed sales are checked
			// only when the tutorial is inactive. Notifications and the what's-new feed are built
			// before the queue agent starts.
			if (!mFirstCommonViewLoaded)
			{
				if (mTutorialState.Equals(TutorialStateType.Inactive))
				{
					Singleton<GameEventManager>.Inst.CheckTimedSales();
				}
				
				CreateNotificationsFromGameFlags();
				CreateWhatNewFeed();
				// The queue agent is created lazily and reused if one already exists. Init runs on
				// the first base view only.
				if (mBaseQueueAgent == null) mBaseQueueAgent = new BaseQueueAgent();
				mBaseQueueAgent.Init();				
			}

			//Registers the view's initial queued items after the view has been loaded.
			if (mCurrentView is BaseView)
			{
				(mCurrentView as BaseView).RegisterToBaseQueueAgent();
			}
			
			// Set after the one-time block so it cannot run twice. It is only reached when the
			// current view is Base.
			mFirstCommonViewLoaded = true;
		}

		#endregion

		#region Append UI Layer

		/// <summary>
		/// Append a UI Layers by pairs of layer name and layer number.
		/// </summary>
		/// <param name="layerNamesToNumbers">Layer name to layer number map</param>
		public void AppendUILayers(IDictionary<string, int> layerNamesToNumbers)
		{
			// Existing names keep their numbers, so a duplicate name is silently ignored and
			// cannot override a built-in layer. A null dictionary throws when enumerated.
			foreach (var item in layerNamesToNumbers)
			{
				if (mUILayerNameToLayer.ContainsKey(item.Key) == false)
					mUILayerNameToLayer.Add(item.Key, item.Value);
			}
		}

		#endregion
	}
}
