/*
 * Keeps the client-side model of the player's home base. It turns tokenized server messages into
 * object controllers, stores each under the instances.base context tree and raises events that
 * other game code subscribes to. DispatchBase is the entry point for messages. Creation tokens go
 * through ResponseOnInstanceCreated, which builds a controller from the tag-to-type map filled by
 * RegisterTypes in Init, initialises it, and then indexes it through TryCreateStaticLink into
 * context links, main-object slots, the blueprint map and the ship list. Update runs every frame;
 * it counts down server-requested refreshes and recomputes HUD counts that other methods only mark
 * as stale. Most public Trigger methods forward calls from child controllers to subscribers.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Game.Comms.Base;
using Game.Controllers.Base;
using Game.Controllers.Base.Utils;
using Game.Entity;
using Game.Utils;
using Lib.Engine.GameData;
using Lib.Core.Logging;
using Lib.Core.Utils;
using Lib.Core.Process;
using UnityEngine;


namespace Game.Controllers
{
	/// <summary>
	/// Create, FindObj, FindAllObjectsOf, AllObjects, Register and Bounds are called here but not
	/// defined in this class, so they come from the GameController base chain.
	/// </summary>
	public sealed class BaseController : GameController
	{
		/// <summary>
		/// Read and written through CurrentBaseState. Within this class only the EVENT_NEEDREPAIR
		/// sub-event writes it, and it sets Damaged.
		/// </summary>
		public enum BaseState
		{
			Normal,
			Repairing,
			Damaged,
			Under_attack
		}

		/// <summary>
		/// Signature of OnMarketOfferDataLoaded, raised by TriggerOnItemMarketOfferDataLoaded with
		/// the offer id, its context path and the context itself.
		/// </summary>
		public delegate void ItemMarketOfferDataLoadedDelegate(string id, string contextPath, Context context);
		/// <summary>
		/// Signature of OnMarketDirectPurchaseFail. The controller argument is whatever
		/// ItemMarketController was passed to TriggerItemMarketDirectPurchaseFail.
		/// </summary>
		public delegate void ItemMarketDirectPurchaseFail(string id, string category, string reason, ItemMarketController controller);
		
		
		/// <summary>
		/// Root of every instance context. ResponseOnInstanceCreated places each object at this
		/// path plus '.' plus its instance id, so id 42 lives at instances.base.42.
		/// </summary>
		public const string INSTANCE_CONTEXT_PATH = "instances.base";
		/// <summary>
		/// DispatchEvent compares the short EVENT_ codes with tokens[2], and only when a "v"
		/// message names no object and its tokens[1] is "-1".
		/// </summary>
		public const string EVENT_NEEDREPAIR = "r";
		public const string EVENT_SHOW_POST_BATTLE_SPLASH = "sba";
		public const string EVENT_MYSTERY_BOX_DATA = "my";
		public const string EVENT_LOOT_TABLE_OVERRIDE_DATA = "lto";
		public const string EVENT_LOOT_TABLE_OVERRIDE_COMPLETE = "ltoc";
		public const string EVENT_RECEIVED_TUTORIAL_VERSION = "gettut";
		public const string EVENT_RECEIVED_SKIP_BUTTON_STATE = "getskip";
		public const string EVENT_CONTEXT_NAME = "Event";
		/// <summary>
		/// Spelled out as INSTANCE_CONTEXT_PATH plus "." plus EVENT_CONTEXT_NAME, so it has to be
		/// edited along with either of those.
		/// </summary>
		public const string EVENT_CONTEXT_PATH = "instances.base.Event";
		/// <summary>
		/// RefreshInstancesContext resets this path to 0 every time it refetches the instances
		/// context, which includes construction.
		/// </summary>
		public const string EDIT_HULL_REQUEST_CONTEXT = "instances.base.edithullinstance";
		public const string EVENT_ANTI_ADDICTION_KICK_SCHEDULED = "aadcs";
		public const string EVENT_ANTI_ADDICTION_KICK = "aadc";
		public const string CONTEXT_PATH_ANTI_ADDICTION = "dialog.antiaddiction";
		/// <summary>
		/// Tags name object kinds. They key the Register calls in RegisterTypes and the lookup
		/// arrays below. A tag must match the "tag" value in the objects.&lt;type&gt; context,
		/// which ResponseOnInstanceCreated reads as the kind.
		/// </summary>
		public const string TAG_MODULE = "Module";
		public const string TAG_PLAYER_INFO = "PlayerInfo";
		public const string TAG_OUTPOST = "Outpost";
		public const string TAG_PRODUCTION = "Production";
		public const string TAG_GOLDMINE = "GoldMine";
		public const string TAG_WORKSHOP = "Workshop";
		public const string TAG_SHIPFACTORY = "ShipFactory";
		public const string TAG_REPAIRYARD = "RepairYard";
		public const string TAG_RESEARCH = "Research";
		public const string TAG_MINEFEILD = "Minefield";
		public const string TAG_EMPTYHULL = "EmptyHull";
		public const string TAG_STORE = "Store";
		public const string TAG_BUY_COINS = "BuyCoins";
		public const string TAG_ALLIANCE = "BaseAlliance";
		public const string TAG_GAME_FEATURES = "GameFeatures";
		/// <summary>
		/// Registered to BaseFeedController. TryCreateStaticLink keeps the most recent such object
		/// in mBaseFeed for LastFeedReadTime.
		/// </summary>
		public const string TAG_BASE_FEED = "PersistingEventMessageManager";
		public const string TAG_SCRIPT_TRIGGER_SYS = "ScriptTriggerSystem";
		public const string TAG_ACHIEVEMENTS = "Achievements";
		public const string TAG_RATE_GAME = "RateGameTracker";
		public const string TAG_TIMED_SALE = "TimedSale";
		public const string TAG_CONSUMABLE = "Consumable";
		public const string TAG_MYSTERY_BOX = "MysteryBox";
		public const string TAG_RESOURCE = "Resource";
		public const string TAG_PURCHASE_MANAGER = "PurchaseManager";
		public const string TAG_PEAK_PLAY = "PeakPlay";
		public const string TAG_ITEM_MARKET = "ItemMarket";
		public const string TAG_SOCIAL_INVITE = "SocialInviteSystem";
		public const string TAG_FIRST_WEEK_RETENTION = "FirstWeekRetention";
		public const string TAG_MAINTENANCE_ANNOUNCER = "MaintenanceAnnouncer";
		public const string TAG_NEW_INCENTIVE = "NewPlayerIncentive";
		public const string TAG_VIP_INCENTIVES = "VIP";
		/// <summary>
		/// RESOURCE_TYPES_MAIN holds the first four of these seven names, and RESOURCE_TYPES_ALL
		/// holds all seven.
		/// </summary>
		public const string RESOURCE_ORE = "Ore";
		public const string RESOURCE_RADS = "Rads";
		public const string RESOURCE_ZYN = "Zyn";
		public const string RESOURCE_VOID = "Void";
		public const string RESOURCE_AMBER = "Amber";
		public const string RESOURCE_COINS = "Coins";
		public const string RESORUCE_TIME = "Time";
		/// <summary>
		/// Queue contexts live at buildqueues.&lt;queue&gt;. CreateDefaultQueueContext and
		/// OnStartConstruction write them, and GetShortestQueue reads build.rem from them.
		/// </summary>
		public const string BUILD_QUEUE = "buildqueues";
		public const string BUILD_QUEUE_BUILD = "build";
		public const string BUILD_QUEUE_REPAIR = "repair";
		public const string BUILD_QUEUE_EDIT = "edit";
		/// <summary>
		/// The three research_ variants are keys of mCurrentBuildingModules and this plain value is
		/// not, so OnDataReady creates no default context for it.
		/// </summary>
		public const string BUILD_QUEUE_RESEARCH = "research";
		public const string BUILD_QUEUE_RESEARCH_TAL = "research_TAL";
		public const string BUILD_QUEUE_RESEARCH_NAL = "research_NAL";
		public const string BUILD_QUEUE_RESEARCH_WEL = "research_WEL";
		public const string BUILD_QUEUE_SHIP_CONSTRUCTION = "shipconstruction";
		public const string BUILD_QUEUE_CRAFTING = "craft";
		public const string ACCELERATABLE_QUEUE_CONTEXT = "hud.accelQueue";

		private static Lib.Core.Logging.Logger log = Log.GetLoggerForClass(typeof(BaseController));

		/// <summary>
		/// Both names also appear as Register tags in RegisterTypes, for
		/// DestroyCargoEventController and NPCAttackPlayerBaseEventController.
		/// </summary>
		public readonly string[] TAG_EVENTS = new string[] { "DestroyCargoEvent", "NPCAttackPlayerBaseEvent" };

		/// <summary>
		/// Passed to RegisterMultiple in RegisterTypes. IsModuleTag checks the wider
		/// MODULE_TAGS_ALL instead.
		/// </summary>
		public static readonly string[] MODULE_TAGS_FOR_MODULE_TYPE = new string[] { TAG_MODULE, TAG_REPAIRYARD, TAG_RESEARCH };

		/// <summary>
		/// Only membership is tested, by IsModuleTag, so the order here carries no meaning.
		/// </summary>
		public static readonly string[] MODULE_TAGS_ALL = new string[]
		{
			TAG_MODULE, TAG_OUTPOST, TAG_SHIPFACTORY, TAG_REPAIRYARD, TAG_RESEARCH,
			TAG_MINEFEILD, TAG_PRODUCTION, TAG_GOLDMINE, TAG_WORKSHOP
		};

		/// <summary>
		/// Only the four main resources. RESOURCE_TYPES_ALL adds Amber, Coins and Time.
		/// </summary>
		public static readonly string[] RESOURCE_TYPES_MAIN = new string[] { RESOURCE_ORE, RESOURCE_RADS, RESOURCE_ZYN, RESOURCE_VOID };

		public static readonly string[] RESOURCE_TYPES_ALL = new string[]
		{
			RESOURCE_ORE, RESOURCE_RADS, RESOURCE_ZYN, RESOURCE_VOID, RESOURCE_AMBER, RESOURCE_COINS, RESORUCE_TIME
		};

		/// <summary>
		/// A tag's index in this array is its slot in mMainBaseObjects. TryCreateStaticLink fills
		/// that slot and GetMainBaseObject reads it, and both look up the index with Array.IndexOf
		/// on this same array. The constructor sizes the slot array from this array's length, so
		/// the two always stay the same length.
		/// </summary>
		private static readonly string[] MAIN_BASE_OBJECTS = new string[]
		{
			TAG_PLAYER_INFO, TAG_OUTPOST, TAG_SHIPFACTORY, TAG_REPAIRYARD, TAG_EMPTYHULL,
			TAG_SCRIPT_TRIGGER_SYS, TAG_WORKSHOP, TAG_PURCHASE_MANAGER, TAG_PEAK_PLAY, TAG_ITEM_MARKET,
			TAG_SOCIAL_INVITE, TAG_MAINTENANCE_ANNOUNCER, TAG_NEW_INCENTIVE, TAG_VIP_INCENTIVES
		};

		/// <summary>
		/// Kinds whose instance is linked at instances.base.&lt;type&gt;, that is, keyed by type
		/// name rather than kind. This list is checked before STATIC_CONTEXT_LINK_BY_KIND, so VIP,
		/// which appears in both, gets the type-based path.
		/// </summary>
		private static readonly string[] STATIC_CONTEXT_LINK_BY_TYPE = new string[]
		{
			TAG_RESOURCE, RESOURCE_COINS, TAG_PLAYER_INFO, TAG_VIP_INCENTIVES,
			TAG_SCRIPT_TRIGGER_SYS, TAG_ACHIEVEMENTS, TAG_SOCIAL_INVITE
		};

		/// <summary>
		/// Kinds linked at instances.base.&lt;kind&gt;, so other code can reach an object by its
		/// kind whatever its instance id. CalculateUnbuiltModuleCount reads the outpost through
		/// instances.base.Outpost this way.
		/// </summary>
		private static readonly string[] STATIC_CONTEXT_LINK_BY_KIND = new string[]
		{
			TAG_OUTPOST, TAG_REPAIRYARD, TAG_SHIPFACTORY, TAG_STORE, TAG_FIRST_WEEK_RETENTION,
			TAG_BUY_COINS, TAG_ALLIANCE, TAG_GAME_FEATURES, TAG_WORKSHOP, TAG_PEAK_PLAY,
			TAG_ITEM_MARKET, TAG_MAINTENANCE_ANNOUNCER, TAG_PURCHASE_MANAGER, TAG_NEW_INCENTIVE, TAG_VIP_INCENTIVES
		};

		/// <summary>
		/// Maps a tokens[0] message code to the index of the token that holds the target instance
		/// id. Only DispatchBase's default branch uses it, and every entry here points at
		/// tokens[1].
		/// </summary>
		private static readonly Dictionary<string, int> EVENT_TO_INSTANCE_ID = new Dictionary<string, int>
		{
			{ "a", 1 },
			{ "ac", 1 },
			{ "aa", 1 },
			{ "rf", 1 },
			{ "p", 1 },
			{ "e", 1 },
			{ "h", 1 },
			{ "gma", 1 },
		};

		/// <summary>
		/// Cached context at INSTANCE_CONTEXT_PATH. It is set by RefreshInstancesContext, returned
		/// as CurrentContext and nulled in Dispose.
		/// </summary>
		private Context mInstancesContext;
		private BaseGatewayConnection mBaseComms;
		/// <summary>
		/// Holds 2 until a "d" message sets it through PowerDistance.
		/// </summary>
		private int mPowerDistance = 2;
		private bool mInitialDataLoaded;
		/// <summary>
		/// Dirty flags, set by OnBasePropertySet, RequestModuleCount and RequestShipCount. Update
		/// clears them and recomputes, so many requests in one frame cost a single recount.
		/// </summary>
		private bool mRefreshModuleCount;
		private bool mRefreshShipCount;
		/// <summary>
		/// Seconds left before a server-requested refresh. A "q" message sets it and Update counts
		/// it down.
		/// </summary>
		private float mTimeToRequestedRefresh;
		/// <summary>
		/// Starting value of the current countdown. Update zeroes it once it has sent the early
		/// refresh, so that send happens at most once per request.
		/// </summary>
		private float mLastTimeToRequestedRefresh;
		/// <summary>
		/// Slots parallel to MAIN_BASE_OBJECTS. A slot is null until an object with that tag or
		/// type is created, and null again once that object disposes.
		/// </summary>
		private BaseObjectController[] mMainBaseObjects;
		/// <summary>
		/// Blueprint controllers keyed by type name, at most one per type. A newly created
		/// blueprint of the same type replaces the older one.
		/// </summary>
		private Dictionary<string, BlueprintController> mBlueprintControllers;
		/// <summary>
		/// Ships move from this list to mHulls through OnShipSetAsHull. Dispose nulls both lists,
		/// which is why every use checks them for null.
		/// </summary>
		private List<BaseShipController> mShips = new List<BaseShipController>();
		private List<BaseShipController> mHulls = new List<BaseShipController>();
		private BaseState mBaseState;
		private GameFeatureController mGameFeatures;
		private BaseFeedController mBaseFeed;
		private MysteryBoxContentsLinker mBoxContentsLinker;
		/// <summary>
		/// One entry per tracked queue, holding the module currently building in it or null while
		/// the queue is idle. OnDataReady seeds a default context for each key, and
		/// GetCurrentBuildingModule returns null for names not listed.
		/// </summary>
		private Dictionary<string, ModuleController> mCurrentBuildingModules = new Dictionary<string, ModuleController>
		{
			{ BUILD_QUEUE_BUILD, null },
			{ BUILD_QUEUE_EDIT, null },
			{ BUILD_QUEUE_RESEARCH_TAL, null },
			{ BUILD_QUEUE_RESEARCH_NAL, null },
			{ BUILD_QUEUE_RESEARCH_WEL, null },
			{ BUILD_QUEUE_SHIP_CONSTRUCTION, null },
			{ BUILD_QUEUE_REPAIR, null },
			{ BUILD_QUEUE_CRAFTING, null },
		};

		/// <summary>
		/// Raised with true after an "hs" message and with false after an "mtc" sub-event.
		/// </summary>
		public event Action<bool> OnInitialDataLoaded;
		public event Action<BaseObjectController> OnNewBaseObject;
		public event Action<int> OnPowerDistanceChanged;
		public event Action<BookmarkController> OnNewBookmark;
		public event Action HandleOnConstructionStateChange;
		public event Action<bool, string, string> OnShipScrapped;
		public event Action<string> OnNewEditHull;
		public event Action<EditModuleController> OnNewEditModule;
		public event Action<GoldMineController,bool> OnGoldMineReadyForUpgrade;
		public event Action<BaseShipController,string> OnShipUpgraded;
		public event Action<MysteryBoxController> OnMysteryBoxReady;
		public event Action OnMysteryBoxReceived;
		public event Action<FWRController, float, bool> OnFWROpen;
		public event Action<FWRController> OnFWRTimerUpdated;
		public event Action<FWRController> OnFWRTimerCompleted;
		public event Action OnReadyForBattleComplete;
		public event Action<PurchaseManagerController> OnOfferNotifChanged;
		public event Action<MysteryBoxData> OnMysteryBoxInfo;
		public event Action<int, int, string> OnAllMysteryBoxesOpened;
		public event Action<BaseShipController> OnNewShipController;
		public event Action OnIngredientQuantityChanged;
		public event Action<PurchaseManagerController.ActiveEngagement> OnNewEngagement;
		public event Action<string> OnShipScrapCosts;
		public event Action<bool> OnBulkPurchaseAccept;
		public event Action<MaintenanceAnnouncerController> OnMaintenanceAnnoucementChanged;

		public event Action<BlueprintController, string> OnBlueprintComplete;
		public event Action<string> OnLootTableOverrideComplete;
		public event Action<int> OnTutorialVersionRecieved;
		public event Action<int> OnSkipButtonStateReceived;
		public event Action<long, long, long, long> OnAntiAddictionKickScheduled;
		
		public event Action<TimedEncounter, bool> OnShopClosed;
		public event Action<TimedEncounter, bool> OnEventCompleted;
		public event Action<TimedEncounter, bool> OnEventStarted;
		public event Action<TimedEncounter> OnEventPrizeClaim;
		public event Action OnWarpGateClosed;
		public event ItemMarketOfferDataLoadedDelegate OnMarketOfferDataLoaded;
		public event ItemMarketDirectPurchaseFail OnMarketDirectPurchaseFail;
		public event Action<string> OnMarketOfferDataDeleted;
		public event Action<string> OnNewBlueprint;
		public event Action<int> OnShipHealthChanged;

		public override string ControllerTypeName { get { return "BaseController"; } }

		public override Context CurrentContext { get { return mInstancesContext; } }

		public BaseState CurrentBaseState { set { mBaseState = value; } get { return mBaseState; } }

		public override int MapId { get { return Singleton<RootView>.Inst.HomePlanet; } }

		public BaseGatewayConnection BaseComms { get { return mBaseComms; } set { mBaseComms = value; } }

		/// <summary>
		/// The setter is private and reached only from the "d" message. It raises
		/// OnPowerDistanceChanged only on an actual change, so a first message carrying 2 raises
		/// nothing because the field already starts at 2.
		/// </summary>
		public int PowerDistance
		{
			private set
			{
				if (mPowerDistance != value)
				{
					mPowerDistance = value;
					if (OnPowerDistanceChanged != null)
					{
						OnPowerDistanceChanged(mPowerDistance);
					}
				}
			}

			get { return mPowerDistance; }
		}

		public bool InitialDataLoaded { get { return mInitialDataLoaded; } }

		/// <summary>
		/// ReloadBase sets this to true; nothing else in this class reads or clears it.
		/// </summary>
		public bool DataRequested { get; set; }

		/// <summary>
		/// In seconds, as converted by ResponseOnRefreshRequested, and 0 once the countdown has
		/// finished.
		/// </summary>
		public float QueryTimeRemaining { get { return mTimeToRequestedRefresh; } }

		public GameFeatureController GameFeatures { get { return mGameFeatures; } }

        /// <summary>
        /// Returns 0 when no BaseFeedController has been created or the last one has disposed.
        /// </summary>
        public long LastFeedReadTime { get { return mBaseFeed != null ? mBaseFeed.LastReadTime : 0; } }

        /// <summary>
        /// This accessor and the ones below go through GetMainBaseObject with an as-cast. Each
        /// returns null when the slot is empty or holds a controller of another class.
        /// </summary>
        public ScriptTriggerController ScriptTriggerSystem
        {
            get
            {
				return GetMainBaseObject(TAG_SCRIPT_TRIGGER_SYS) as ScriptTriggerController;
            }
        }

		public BasePlayerInfoController PlayerInfo
		{
			get
			{
				return GetMainBaseObject(TAG_PLAYER_INFO) as BasePlayerInfoController;
			}
		}
		
		public PurchaseManagerController PurchaseManager
		{
			get
			{
				return GetMainBaseObject(TAG_PURCHASE_MANAGER) as PurchaseManagerController;
			}
		}
		
		public WorkshopController Workshop
		{
			get
			{
				return GetMainBaseObject(TAG_WORKSHOP) as WorkshopController;
			}
		}
		
		public PeakPlayController PeakPlay
		{
			get
			{
				return GetMainBaseObject(TAG_PEAK_PLAY) as PeakPlayController;
			}
		}
		
		public ItemMarketController ItemMarket
		{
			get
			{
				return GetMainBaseObject(TAG_ITEM_MARKET) as ItemMarketController;
			}
		}
		
		public SocialInviteSystemController SocialInvite
		{
			get 
			{
				return GetMainBaseObject(TAG_SOCIAL_INVITE) as SocialInviteSystemController;
			}
		}

		public MaintenanceAnnouncerController MaintenanceAnnouncer
		{
			get 
			{
				return GetMainBaseObject(TAG_MAINTENANCE_ANNOUNCER) as MaintenanceAnnouncerController;
			}
		}

		public ShipFactoryController ShipFactory
		{
			get
			{
				return GetMainBaseObject(TAG_SHIPFACTORY) as ShipFactoryController;
			}
		}

		public NewPlayerIncentiveController NewPlayerIncentive
		{
			get
			{
				return GetMainBaseObject(TAG_NEW_INCENTIVE) as NewPlayerIncentiveController;
			}
		}
		public VIPIncentivesController VIPIncentives
		{
			get
			{
				return GetMainBaseObject(TAG_VIP_INCENTIVES) as VIPIncentivesController;
			}
		}

		public IEnumerable<BaseShipController> Ships { get { return mShips; } }

		public IEnumerable<BaseShipController> Hulls { get { return mHulls; } }

		/// <summary>
		/// Lazily yields every ship and then every hull. It walks the live lists, so adding or
		/// removing ships during enumeration makes the List enumerator throw. After Dispose both
		/// lists are null and it yields nothing.
		/// </summary>
		public IEnumerable<BaseShipController> AllHullsAndShips
		{
			get 
			{
				if (mShips != null) 
				{
					foreach (BaseShipController ship in mShips)
					{
						yield return ship;
					}
				}
				if (mHulls != null) 
				{
					foreach (BaseShipController hull in mHulls)
					{
						yield return hull;
					}
				}
			}
		}
		
		/// <summary>
		/// Only the change from false to true raises OnReadyForBattleComplete. Setting true twice
		/// raises it once, and the flag must be set back to false before it can fire again.
		/// </summary>
		private bool mReadyForBattleCompleteSplash = false;
		public bool ReadyForBattleCompleteSplash
		{
			get
			{
				return mReadyForBattleCompleteSplash;
			}
			set
			{
				if (mReadyForBattleCompleteSplash != value)
				{
					mReadyForBattleCompleteSplash = value;
					
					if (mReadyForBattleCompleteSplash && OnReadyForBattleComplete != null)
					{
						OnReadyForBattleComplete();
					}
				}
			}
		}

		/// <summary>
		/// True when there is no live base controller.
		/// </summary>
		public static bool operator !(BaseController controller)
		{
			return controller == null || controller.IsDisposed;
		}

		/// <summary>
		/// The context is fetched here so CurrentContext works before Init. The slot array takes
		/// its length from MAIN_BASE_OBJECTS so that indices line up.
		/// </summary>
		public BaseController(BaseGatewayConnection baseComms = null)
		{
			mBaseComms = baseComms;
			RefreshInstancesContext();
			mMainBaseObjects = new BaseObjectController[MAIN_BASE_OBJECTS.Length];
			mBlueprintControllers = new Dictionary<string, BlueprintController>();
		}

		/// <summary>
		/// Nulling the lists and the slot array first means any disposal callbacks that fire
		/// afterwards, such as the OnDisposed handlers and OnMainBaseObjectDisposing, find null and
		/// skip their bookkeeping.
		/// </summary>
		public override void Dispose()
		{
			Disposable.SafeDispose(ref mBoxContentsLinker);
			mShips = null;
			mHulls = null;
			OnInitialDataLoaded = null;
			OnNewBaseObject = null;
			OnPowerDistanceChanged = null;
			OnNewBookmark = null;
			mInstancesContext = null;
			mBaseComms = null;
			mMainBaseObjects = null;
			base.Dispose();
		}

		/// <summary>
		/// Types are registered before base.Init runs. The linker is created only while the field
		/// is null, so a second Init keeps the existing MysteryBoxContentsLinker.
		/// </summary>
		public override void Init()
		{
			RegisterTypes();
			if (mBoxContentsLinker == null)
			{
				mBoxContentsLinker = new MysteryBoxContentsLinker();
				mBoxContentsLinker.Init(this);
			}
			
			base.Init();
		}
		
		/// <summary>
		/// Allowed only after the initial load has finished. It clears all objects and drops
		/// mInitialDataLoaded, which also pauses the refresh countdown in Update, then asks comms
		/// to view the base again. The flag comes back only when the next "hs" message is
		/// dispatched.
		/// </summary>
		public void ReloadBase()
		{
			if (mInitialDataLoaded)
			{
				Clear();
				mInitialDataLoaded = false;
				DataRequested = true;
				BaseComms.ViewBase(true);
			}
			else
			{
				log.Error("Cannot reload base while the base is loading");
			}
		}

		/// <summary>
		/// Rebinds CurrentContext to whatever context the root now holds at INSTANCE_CONTEXT_PATH,
		/// and resets the edit-hull request value to 0.
		/// </summary>
		public void RefreshInstancesContext()
		{
			mInstancesContext = Context.Root.Get(INSTANCE_CONTEXT_PATH);
			Context.Root[EDIT_HULL_REQUEST_CONTEXT] = 0;
		}

		/// <summary>
		/// Seeds context values before any objects arrive: a default context for each tracked build
		/// queue, alliance id "0", busy 0 and a helper count of 0.
		/// </summary>
		public void OnDataReady()
		{
			foreach (KeyValuePair<string, ModuleController> queues in mCurrentBuildingModules)
			{
				CreateDefaultQueueContext(queues.Key);
			}
			// Get is called only for its effect of making sure the BaseAlliance.current context
			// exists; its result is discarded.
			Context.Root.Get(INSTANCE_CONTEXT_PATH + ".BaseAlliance.current");
			Context.Root[INSTANCE_CONTEXT_PATH + ".BaseAlliance.allianceId"] = 0.ToString();
			Context.Root[INSTANCE_CONTEXT_PATH + ".BaseAlliance.busy"] = 0;
			Context.Root["hud.processesToHelp"] = 0;

			// The ">/" and ">!/" prefixes are the same form TryCreateStaticLink and
			// ResponseOnInstanceCreated write as link values, here pointing these entries at
			// static encounter data.
			Context.Root["/" + INSTANCE_CONTEXT_PATH + ".CurrentWar"] = ">/static.civilWarEncounter";
			Context.Root[INSTANCE_CONTEXT_PATH + ".BaseEncounterEvent"] = ">!/static.baseEncounterEvent";
		}

		/// <summary>
		/// Maps tags to controller classes for Create. BaseObjectController is passed to
		/// SetDefaultType and is also the class ResponseOnInstanceCreated casts every created
		/// object to.
		/// </summary>
		private void RegisterTypes()
		{
			SetDefaultType<BaseObjectController>();

			Register<BaseResourceController>(TAG_RESOURCE);
			Register<ComponentController>("Component");
			Register<PersistentComponentController>("PersistentComponent");
			Register<PersistentWeaponController>("PersistentWeapon");
			Register<WeaponComponentController>("Weapon");

			RegisterMultiple<ModuleController>(MODULE_TAGS_FOR_MODULE_TYPE);
			Register<OutpostController>(TAG_OUTPOST);
			Register<WorkshopController>(TAG_WORKSHOP);
			Register<ShipFactoryController>(TAG_SHIPFACTORY);
			Register<ResearchModuleController>(TAG_RESEARCH);
			Register<ProductionModuleController>(TAG_PRODUCTION);
			Register<GoldMineController>(TAG_GOLDMINE);

			Register<BaseFleetController>("Fleet");
			Register<BaseShipController>("Hull");
			// EditHullEquipment and RefitHullEquipment both create an EditHullController, with the
			// extra true flag that EditModuleEquipment also passes.
			Register<EditHullController>("EditHullEquipment", true);
			Register<EditHullController>("RefitHullEquipment", true);
			Register<EditModuleController>("EditModuleEquipment", true);

			Register<BonusNodeController>("BonusNode");
			Register<BookmarkController>("Bookmark");
			Register<BookmarkTagController>("BookmarkTag");

			Register<BasePlayerInfoController>(TAG_PLAYER_INFO);
			Register<MissionsController>("Missions");
			Register<FWRController>(TAG_FIRST_WEEK_RETENTION);
			Register<BuyCoinsController>(TAG_BUY_COINS);
			Register<StoreController>(TAG_STORE);
			Register<BuyBulkResourcesController>("BuyBulkResources");

			Register<BattleResultController>("BattleResult");
			Register<BlueprintController>("Blueprint");

			Register<BaseMetaEscalationController>("MetaMapEscalation");
			Register<BaseEncounterEventController>("BaseEncounterEvent");
			Register<DestroyCargoEventController>("DestroyCargoEvent");
			Register<CivilWarController>("CivilWarEvent");
			Register<NPCAttackPlayerBaseEventController>("NPCAttackPlayerBaseEvent");
			
			Register<BaseAllianceController>(TAG_ALLIANCE);
			Register<BaseAllianceInviteController>("BaseAllianceIncomingInvite");
			Register<GameFeatureController>(TAG_GAME_FEATURES);

			Register<BaseFeedController>(TAG_BASE_FEED);
			Register<ScriptTriggerController>(TAG_SCRIPT_TRIGGER_SYS);
			Register<AchievementController>(TAG_ACHIEVEMENTS);
			Register<RateGameController>(TAG_RATE_GAME);

			Register<TimedMissionController>("TimedMission");
			Register<MinefieldController>(TAG_MINEFEILD);
			Register<TimedSaleController>(TAG_TIMED_SALE);

			Register<ConsumableController>(TAG_CONSUMABLE);
			Register<MysteryBoxController>(TAG_MYSTERY_BOX);
			Register<PurchaseManagerController>(TAG_PURCHASE_MANAGER);
			Register<PeakPlayController>(TAG_PEAK_PLAY);
			Register<ItemMarketController>(TAG_ITEM_MARKET);
			Register<PrivateConversationManagerController>("PrivateConversation");
            Register<SocialInviteSystemController>(TAG_SOCIAL_INVITE);
            Register<FriendsController>("Friends");
            Register<MaintenanceAnnouncerController>(TAG_MAINTENANCE_ANNOUNCER);
            Register<WhatsNewManagerController>("WhatsNewManager");
			Register<NewPlayerIncentiveController>(TAG_NEW_INCENTIVE);
			Register<VIPIncentivesController>(TAG_VIP_INCENTIVES);
		}

		/// <summary>
		/// Instance properties go to the object with that id and are dropped when no such object
		/// exists. Among non-instance properties only "cur" matters: it marks both counts stale,
		/// since CalculateUnbuiltModuleCount reads "cur" and the ship count is refreshed along with
		/// it.
		/// </summary>
		public void OnBasePropertySet(string id, string name, object value, bool isInstanceProperty)
		{
			if (isInstanceProperty)
			{
				var controller = FindObj<BaseObjectController>(id);
				if (controller != null)
				{
					controller.OnBasePropertySet(name, value);
				}
			}
			else
			{
				if (name == "cur")
				{
					mRefreshModuleCount = true;
					mRefreshShipCount = true;
				}
			}

		}

		/// <summary>
		/// tokens[1] is the instance id, tokens[2] the type name, and the optional tokens[3] a grid
		/// rotation. With placement false, an existing placement controller of the same kind is
		/// completed in place. Otherwise a new controller is created, linked to its type context,
		/// initialised, sized on the grid, indexed and announced.
		/// </summary>
		private void ResponseOnInstanceCreated(
			string[] tokens, bool placement, string kindOverride = null)
        {
			// The builder is shared, so its Length is reset to 0 before each path is built. With
			// id 17 and type Hull this gives instances.base.17 and objects.Hull.
			StringBuilder builder = StringUtil.EmptyStringBuilder;
            string instanceId = tokens[1];
			string type = tokens[2];
			builder.Length = 0;
			var instanceContextPath = builder.Append(INSTANCE_CONTEXT_PATH).Append('.').Append(instanceId).ToString();
			builder.Length = 0;
			var typeContextPath = builder.Append("objects.").Append(type).ToString();
            var context = Context.Root.Get(typeContextPath);
			DebugUtils.Assert(context != null,
                "Unable to find type context: ", typeContextPath);
            
			// An explicit kindOverride wins over the type's "tag" value. Neither call in
			// DispatchBase passes one.
			string kind = kindOverride != null ? kindOverride : (context["tag"] as string);
            if (kind == null)
            {
                // No kind specified for some types e.g. fleets, ships
                kind = type;
            }

            var controller = (BaseObjectController)null;
			// For a non-placement message whose id already has a placement controller of the same
			// kind, the rotation token is applied when it parses, OnPlacementComplete runs and no
			// second object is made. Any other existing controller falls through to Create.
			if (!placement)
			{
				controller = FindObj<BaseObjectController>(instanceId);
				if (controller != null
                    && controller.IsPlacement
                    && kind == controller.Kind)
				{
					int rot = 0;
					if (controller is BaseGridPositionableController 
					    && 
					    tokens.Length > 3
					    &&
					    int.TryParse(tokens[3], out rot))
					{
						var con = (BaseGridPositionableController) controller;
						con.GridRot = rot;
					}
					controller.OnPlacementComplete();
					return;
				}
			}

			var createdObject = Create(instanceId, kind);
			var newController = createdObject as BaseObjectController;

			DebugUtils.Assert(newController != null,
				"Failed creating instance ",
				instanceId,
				", of kind \"", kind,
				"\". Type created: ",
				createdObject == null ? "null" : createdObject.GetType().Name);

            // Written before Init runs. It gives the instance a "type" entry linking to
            // objects.<type>, the path that later reads such as "type.gridSize" are made under.
            Context.Root.Get(instanceContextPath)["type"] = 
				builder.Empty().Append(">!/").Append(typeContextPath).ToString();
			newController.Init(this, instanceContextPath, placement);

			// Bonus nodes always get a 1x1 grid, whatever the type data says. This branch is
			// tested first, so a bonus node never reaches the gridSize parsing below.
			if (newController is BonusNodeController)
			{
				var bonusNode = ((BonusNodeController) newController);
				bonusNode.GridSize = Vector2.one;
			}
			else if (newController is BaseGridPositionableController)
			{
				var gridController = (BaseGridPositionableController)newController;
				// rot is also the index into the comma-separated size list. With gridSize
				// "2x3,3x2" and rotation 1 the code picks "3x2", giving GridSize (3, 2). A missing
				// or unparsable rotation leaves rot at 0, so "2x3" is used.
				int rot = 0;
				if (tokens.Length > 3 && int.TryParse(tokens[3], out rot))
				{
					gridController.GridRot = rot;
				}
				var sizeString = gridController.CurrentContext["type.gridSize"] as string;
				if (!string.IsNullOrEmpty(sizeString))
				{
					var splitSizes = sizeString.Split(',');
					DebugUtils.Assert(splitSizes.Length > rot,
					                  "Grid size invalid for instance ",
					                  instanceId,
					                  ", of kind \"", kind,
					                  "\". Grid size string: ", sizeString);
					var gridSizeStr = splitSizes[rot];
					var splitRot = gridSizeStr.Split('x');
					DebugUtils.Assert(splitRot.Length == 2,
					                  "Rotation string invalid for instance ",
					                  instanceId,
					                  ", of kind \"", kind,
					                  "\". Rotation string: ", gridSizeStr);
					// Parsed with the invariant culture so that a decimal size such as "1.5" reads
					// the same under any device locale.
					gridController.GridSize = new Vector2(float.Parse(splitRot[0], System.Globalization.CultureInfo.InvariantCulture),
					                                  float.Parse(splitRot[1], System.Globalization.CultureInfo.InvariantCulture));
				}
			}

			// A newly created alliance controller is handed to the global alliance control,
			// replacing whatever it held.
			var alliance = newController as BaseAllianceController;
			if (alliance != null)
			{
				Singleton<RootView>.Inst.AllianceControl.BaseAlliance = alliance;
			}

			// The object is linked and indexed before subscribers hear of it, so an
			// OnNewBaseObject handler can already find it through GetMainBaseObject, GetBlueprint
			// or Ships.
			TryCreateStaticLink(instanceId, type, kind, newController);
			TriggerNewObjectCallback(newController);
		}

		protected override void OnObjectDisposing(ObjectController controller)
		{ 
			base.OnObjectDisposing(controller);
		}

		private void TriggerNewObjectCallback(BaseObjectController obj)
		{
			if (OnNewBaseObject != null)
			{
				OnNewBaseObject(obj);
			}
		}

		/// <summary>
		/// Clears only the slot that still holds this exact object, so a replacement already stored
		/// in that slot is kept.
		/// </summary>
		private void OnMainBaseObjectDisposing (ObjectController obj)
		{
			var baseControl = obj as BaseObjectController;
			if (mMainBaseObjects != null && baseControl != null)
			{
				int mainBaseIndex = Array.IndexOf (mMainBaseObjects, obj);
				if (mainBaseIndex >= 0)
				{
					 mMainBaseObjects[mainBaseIndex] = null;
				}
			}
		}

		/// <summary>
		/// Besides writing a context link, indexes the new object into the main-object slots, the
		/// blueprint map, the ship list and the game-feature and feed references. Each of those
		/// steps registers a disposal handler that undoes it.
		/// </summary>
		private void TryCreateStaticLink(string id, string type, string kind, BaseObjectController obj)
		{
			string linkContext = null;
			string linkTarget = null;

			// With kind Coins, type T and id 5, this writes instances.base.T =
			// ">/instances.base.5". The by-kind branch would instead write instances.base.<kind>.
			if (Array.IndexOf(STATIC_CONTEXT_LINK_BY_TYPE, kind) >= 0)
			{
				StringBuilder builder = StringUtil.EmptyStringBuilder;
				linkContext = builder.Append(INSTANCE_CONTEXT_PATH).Append('.')
					.Append(type).ToString();
				builder.Length = 0;
				linkTarget = builder.Append(">/").Append(INSTANCE_CONTEXT_PATH).Append('.')
					.Append(id).ToString();
			}
			else if (Array.IndexOf(STATIC_CONTEXT_LINK_BY_KIND, kind) >= 0)
			{
				StringBuilder builder = StringUtil.EmptyStringBuilder;
				linkContext = builder.Append(INSTANCE_CONTEXT_PATH).Append('.')
					.Append(kind).ToString();
				builder.Length = 0;
				linkTarget = builder.Append(">/").Append(INSTANCE_CONTEXT_PATH).Append('.')
					.Append(id).ToString();
			}

			if (linkTarget != null && linkContext != null)
			{
				Context.Root[linkContext] = linkTarget;
			}

			if (mMainBaseObjects != null)
			{
	            // The type name is tried first and the kind second, so an object whose type itself
	            // equals a main tag takes that slot even if its kind differs.
	            int mainBaseIndex = Array.IndexOf(MAIN_BASE_OBJECTS, type);
	            if (mainBaseIndex < 0)
	            {
	                mainBaseIndex = Array.IndexOf(MAIN_BASE_OBJECTS, kind);
	            }

	            if (mainBaseIndex >= 0)
	            {
					// The previous holder is unsubscribed so that its later disposal cannot clear
					// a slot now owned by obj.
					if (mMainBaseObjects[mainBaseIndex] != null)
					{
						mMainBaseObjects[mainBaseIndex].OnDisposing -= OnMainBaseObjectDisposing;
					}
	                mMainBaseObjects[mainBaseIndex] = obj;
					obj.OnDisposing += OnMainBaseObjectDisposing;
	            }
			}

			if (mBlueprintControllers != null && obj is BlueprintController)
			{
				// Remove followed by Add replaces an older blueprint of the same type instead of
				// throwing on a duplicate key.
				mBlueprintControllers.Remove(type);
				mBlueprintControllers.Add(type, (BlueprintController) obj);

				// Clean out the ref when it gets disposed
				obj.OnDisposed += () =>
				{
					BlueprintController control;
					// The identity check stops an older blueprint that disposes late from removing
					// a newer one of the same type.
					if (mBlueprintControllers != null &&
						mBlueprintControllers.TryGetValue(type, out control)
						&& control == obj)
						mBlueprintControllers.Remove(type);
				};
			}

			// Every BaseShipController starts in mShips, even one that will later become a hull.
			// The Contains check stops a repeated link from adding it twice or attaching a second
			// disposal handler.
			if (obj is BaseShipController && mShips != null)
			{
				BaseShipController shipControl = (BaseShipController)obj;
				if (!mShips.Contains(shipControl))
				{
					mShips.Add(shipControl);
					if (OnNewShipController != null)
					{
						OnNewShipController(shipControl);
					}
					// Removes from both lists, because OnShipSetAsHull may have moved the
					// controller to mHulls by the time it disposes.
					obj.OnDisposed += () =>
					{
						if (mShips != null)
						{
							mShips.Remove(shipControl);
						}
						if (mHulls != null)
						{
							mHulls.Remove(shipControl);
						}
					};

					// Only flags the count; Update recomputes hud.numShips on the next frame.
					RequestShipCount();
				}
			}

			// The handler clears the field only if it still points at the disposing object, so a
			// newer GameFeatureController survives the old one's disposal. The mBaseFeed block
			// below works the same way.
			if (obj is GameFeatureController && (mGameFeatures != obj as GameFeatureController))
			{
				mGameFeatures = (GameFeatureController) obj;
				obj.OnDisposing += disposingObj =>
				{
					if (mGameFeatures == disposingObj)
					{
						mGameFeatures = null;
					}
				};
			}

			if (obj is BaseFeedController && (mBaseFeed != obj as BaseFeedController))
			{
				mBaseFeed = (BaseFeedController) obj;
				obj.OnDisposing += disposingObj =>
				{
					if (mBaseFeed == disposingObj)
					{
						mBaseFeed = null;
					}
				};
			}
        }

		/// <summary>
		/// Returns true when the message was handled here or by its target object, and false when
		/// nothing took it. tokens[0] picks the handler, and codes not listed fall through to
		/// EVENT_TO_INSTANCE_ID or are rejected.
		/// </summary>
		public bool DispatchBase(string[] tokens)
		{
			switch (tokens[0])
			{
				case "hs":
					ResponseOnHaveDataSent();
					return true;
				
				case "t":
                    ResponseOnInstanceCreated(tokens, false);
                    return true;
				case "n":
					ResponseOnInstanceCreated(tokens, true);
					return true;
				case "d":
					// int.Parse throws on non-numeric text instead of returning false, for both
					// this case and "q".
					ResponseOnPowerDistance(int.Parse(tokens[1]));
					return true;
				case "q":
					ResponseOnRefreshRequested(int.Parse(tokens[1]));
					return true;
				case "cab":
					ResponseOnAllMysteryBoxesOpened(tokens[1], tokens[2], tokens[3]);
					return true;
				case "v":
					return DispatchEvent(tokens);
				default:
					int objectTokenIndex;
					if (EVENT_TO_INSTANCE_ID.TryGetValue(tokens[0], out objectTokenIndex))
					{
						// Every current table entry sends the message to the object whose id is in
						// tokens[1].
						return DispatchToObject(tokens[objectTokenIndex], tokens);
					}
					return false;
			}
		}

		/// <summary>
		/// A "v" message goes first to the object whose id is tokens[1]. Only when no such object
		/// exists and the id is "-1" is tokens[2] read as a base-wide sub-event code. An unknown
		/// code, or an unknown id other than "-1", returns false.
		/// </summary>
		private bool DispatchEvent(string[] tokens)
		{
			BaseObjectController obj = FindObj<BaseObjectController>(tokens[1]);
			if (obj != null)
			{
				return obj.DispatchEvent(tokens);
			}

			if (tokens[1] == "-1")
			{
				switch (tokens[2])
				{
					case "mtc":
						ResponseOnMetaDataComplete();
						return true;
					case "ce":
						ResponseOnCombatCompleted(tokens[3]);
						return true;
					case "c":
						ResponseOnCombatStarted(tokens[3]);
						return true;
					// These codes go to the first MissionsController found. They report not
					// handled when none exists yet.
					case "mis":
					case "ms":
					case "am":
					case "mcn":
					case "mds":
					{
						MissionsController missions = FindFirstObj<MissionsController>();
						if (missions != null)
						{
							return missions.DispatchEvent(tokens);
						}
						return false;
					}	
					// Marks the base Damaged and immediately asks comms to run RepairAllStore.
					case EVENT_NEEDREPAIR:
						mBaseState = BaseState.Damaged;
						BaseComms.RepairAllStore();
						return true;
					case EVENT_SHOW_POST_BATTLE_SPLASH:
						ReadyForBattleCompleteSplash = true;
						return true;
					case EVENT_MYSTERY_BOX_DATA:
						ResponseOnMysteryBoxData(tokens);
						return true;
					case EVENT_LOOT_TABLE_OVERRIDE_DATA:
						ResponseOnLootTableOverrideData(tokens);
						return true;
					case EVENT_LOOT_TABLE_OVERRIDE_COMPLETE:
						ResponseOnLootTableOverrideComplete(tokens);
						return true;	
					case EVENT_RECEIVED_TUTORIAL_VERSION:
						ResponseOnTutorialVersionReceived(tokens);
						return true;
					case EVENT_RECEIVED_SKIP_BUTTON_STATE:
						ResponseOnSkipButtonStateReceived(tokens);
						return true;
					case EVENT_ANTI_ADDICTION_KICK_SCHEDULED:
						ResponseOnAntiAddictionScheduled(tokens);
						return true;
					case EVENT_ANTI_ADDICTION_KICK:
						// Handled by disconnecting through Game.Inst with these reason strings; no
						// event is raised.
						Game.Inst.OnCommsDisconnection("aadc message received", "ste");
						return true;
				}
			}
			return false;
		}

		public void NewEditHull(string id)
		{
			if (OnNewEditHull != null)
			{
				OnNewEditHull(id);
			}
		}

		private void ResponseOnMetaDataComplete()
		{
			if (OnInitialDataLoaded != null)
			{
				OnInitialDataLoaded(false);
			}
		}

		/// <summary>
		/// The flag is set before handlers run, so they see InitialDataLoaded as true. Every
		/// existing base object then gets OnInitialBaseDataLoaded. The count is read once, so
		/// objects added during the loop are not visited.
		/// </summary>
		private void ResponseOnHaveDataSent()
		{
			mInitialDataLoaded = true;
			if (OnInitialDataLoaded != null)
			{
				OnInitialDataLoaded(true);
			}

			var objects = AllObjects;
			for (int i = 0, iMax = objects.Count; i < iMax; ++i)
			{
				var obj = objects[i];
				var baseObj = obj as BaseObjectController;
				if (baseObj != null)
				{
					baseObj.OnInitialBaseDataLoaded();
				}
			}
		}

		private void ResponseOnPowerDistance(int distance)
		{
			PowerDistance = distance;
		}

		/// <summary>
		/// Converts milliseconds to seconds. A value of 45000 gives 45 s; Update sends one early
		/// refresh when the countdown falls below 30 s and another when it reaches 0.
		/// </summary>
		private void ResponseOnRefreshRequested(int ms)
		{
			mTimeToRequestedRefresh =  ms / 1000f;
			mLastTimeToRequestedRefresh = mTimeToRequestedRefresh;
		}

		private void ResponseOnCombatStarted(string battleId)
		{
			log.Info("Combat started: ", battleId);
		}

		private void ResponseOnCombatCompleted(string battleId)
		{
			log.Info("Combat completed: ", battleId);
		}

        /// <summary>
        /// The countdown runs only after the initial load. Below 10 s it ticks at 98% of frame
        /// time, so the last 10 s take about 10.2 s. Once it reaches 0 it is clamped, refreshed and
        /// stops, because the guard needs a positive value.
        /// </summary>
        public void Update(float dt)
        {
			if(mTimeToRequestedRefresh > 0 && mInitialDataLoaded)
            {
				if (mTimeToRequestedRefresh < 10.0f)
				{
					mTimeToRequestedRefresh -= dt * 0.98f;
				}
				else
				{
					mTimeToRequestedRefresh -= dt;
				}
				// Fires only when the request started above 30 s, and zeroing the start value
				// makes it fire once. A 20 s request never qualifies.
				if(mLastTimeToRequestedRefresh > 30 && mTimeToRequestedRefresh < 30)
				{
					// Send refresh
					mLastTimeToRequestedRefresh = 0;
					mBaseComms.Refresh();
				}
				if(mTimeToRequestedRefresh <= 0)
				{
					mTimeToRequestedRefresh = 0;
					mBaseComms.Refresh();
				}
            } 
			// Recounts happen here rather than where they are requested, so all requests raised
			// during a frame share one pass.
			if (mRefreshModuleCount)
			{
				mRefreshModuleCount = false;
				CalculateUnbuiltModuleCount();
			}
			if (mRefreshShipCount)
			{
				mRefreshShipCount = false;
				CalculateShipCount();
			}
			if (Singleton<RootView>.Inst.QueueAgent != null)
			{
				Singleton<RootView>.Inst.QueueAgent.Update();
			}
        }

		public void RequestModuleCount()
		{
			mRefreshModuleCount = true;
		}

		/// <summary>
		/// Reads the outpost level through the instances.base.Outpost link and writes nothing if
		/// that link or its level is missing. For each module type it adds max&lt;level&gt; minus
		/// cur, floored at 0, when the type is level 1, its race is not "federation" and its
		/// requiresGameFlag is empty or enabled. With level 3, max3 of 4 and cur of 1 it adds 3;
		/// with cur 5 it adds 0.
		/// </summary>
		public void CalculateUnbuiltModuleCount()
		{
			var baseCtx = Context.Root.Exists(INSTANCE_CONTEXT_PATH + ".Outpost") as Context;
			int outpostLevel;
			if (baseCtx != null && baseCtx.TryGetValue("type.level", out outpostLevel))
			{
				int modulesAvailableToBuild = 0;

				var moduleList = Singleton<RootView>.Inst.ModuleList();
				for (var i = 0; i < moduleList.Length; i++)
				{
					var componentType = Context.Root.Get(StringUtil.EmptyStringBuilder.Append("objects.").Append(moduleList[i]).ToString());

					int max, count, level;
					var race = componentType.GetValueOrElse("race", string.Empty);
					if (componentType.TryGetValue("cur", out count)
					    && componentType.TryGetValue("max" + outpostLevel, out max)
					    && componentType.TryGetValue("level", out level)
					    && level == 1
					    && race != "federation")
					{
						string requiredFlag = componentType.GetValueOrElse("requiresGameFlag", string.Empty);
						if (string.IsNullOrEmpty(requiredFlag) || Singleton<RootView>.Inst.IsFeatureEnabled(requiredFlag))
						{
							modulesAvailableToBuild += Math.Max(max - count, 0);
						}
					}
				}
				Context.Root["hud.availabletobuild"] = modulesAvailableToBuild;
				
			}
		}
		

		public void RequestShipCount()
		{
			mRefreshShipCount = true;
		}

		/// <summary>
		/// Counts ships that are available or still constructing. Controllers moved to mHulls are
		/// not counted.
		/// </summary>
		public void CalculateShipCount()
		{
			int numShips = 0;
			foreach (var ship in mShips)
			{
				if (ship.IsAvailableShip || ship.IsConstructing)
				{
					numShips++;
				}
			}
			Context.Root["hud.numShips"] = numShips;
		}

		/// <summary>
		/// Lazy: IsActive is checked as the caller enumerates, not when the method is called.
		/// </summary>
		public IEnumerable<T> ForEachActiveTimedEncounter<T>() where T : TimedEncounter
		{
			var encounters = FindAllObjectsOf<T>();
			foreach (var encounter in encounters)
			{
				if (encounter.IsActive)
				{
					yield return encounter;
				}
			}
		}
		
		/// <summary>
		/// Returns the first active encounter in FindAllObjectsOf order, or null when none is
		/// active.
		/// </summary>
		public T FindActiveTimedEncounter<T>() where T : TimedEncounter
		{
			var encounters = FindAllObjectsOf<T>();
			foreach (var encounter in encounters)
			{
				if (encounter.IsActive)
				{
					return encounter;
				}
			}
			return null;
		}

        /// <summary>
        /// Without includingEditHull, the first hull of that type wins. With it, an
        /// EditHullController of that type is returned at once; otherwise the last plain match is
        /// returned. For hulls A, B(edit), C of the type the result is B; for A and C alone it is
        /// C.
        /// </summary>
        public BaseShipController FindHullType(string hullType, bool includingEditHull)
        {
			BaseShipController possibleResult = null;
            foreach (var hullController in mHulls)
            {
                if (hullController.ShipType == hullType)
                {
                    if (includingEditHull)
                    {
						if (hullController is EditHullController)
                        {
                            return hullController;
                        }
                        possibleResult = hullController;
                    }
                    else
                    {
                        return hullController;
                    }
                }
            }
            return possibleResult;
        }

        /// <summary>
        /// Hulls are not counted in hud.numShips, so moving the ship to the hull list also flags a
        /// recount.
        /// </summary>
        public void OnShipSetAsHull(BaseShipController controller)
        {
            if (mShips != null)
            {
                mShips.Remove(controller);
            }
            if (mHulls != null)
            {
                mHulls.Add(controller);
            }
            RequestShipCount();
        }

        public void SetBounds(Rect bounds)
        {
            Bounds = bounds;
        }

        /// <summary>
        /// This and the other Trigger methods forward a call from a child controller to the
        /// matching event, and do nothing when no one has subscribed.
        /// </summary>
        public void TriggerNewBookmarkEvent(BookmarkController bookmark)
        {
            if (OnNewBookmark != null)
            {
                OnNewBookmark(bookmark);
            }
        }

        public void TriggerNewEngagement(PurchaseManagerController.ActiveEngagement eng)
        {
            if (OnNewEngagement != null)
            {
                OnNewEngagement(eng);
            }
        }

        public void TriggerGoldMineReadyForUpgrade(GoldMineController controller, bool isReady)
        {
            if (OnGoldMineReadyForUpgrade != null)
            {
                OnGoldMineReadyForUpgrade(controller, isReady);
            }
        }

        public void TriggerShipUpgrade(BaseShipController controller, string upgradedFromId)
        {
            if (OnShipUpgraded != null)
            {
                OnShipUpgraded(controller, upgradedFromId);
            }
        }

        public void TriggerEditModuleReady(EditModuleController controller)
        {
            if (OnNewEditModule != null)
            {
                OnNewEditModule(controller);
            }
        }

        public void TriggerOnBlueprintComplete(BlueprintController controller, string typeName)
        {
            if (OnBlueprintComplete != null)
            {
                OnBlueprintComplete(controller, typeName);
            }
        }

        public void TriggerOnNewBlueprintEvent(string typeName)
        {
            if (OnNewBlueprint != null)
            {
                OnNewBlueprint(typeName);
            }
        }

        public void TriggerOnShipHealthChanged(int fleetId)
        {
            if (OnShipHealthChanged != null)
            {
                OnShipHealthChanged(fleetId);
            }
        }


        /// <summary>
        /// Disposing fires the OnDisposed handler added in TryCreateStaticLink, which takes the
        /// controller out of mShips and mHulls.
        /// </summary>
        public void DisposeHull(string id)
        {
			BaseShipController hullObj = FindObj<BaseShipController>(id);
			if (hullObj != null)
            {
				hullObj.Dispose();
            }
        }

		// Returns null if no obj found
		public BaseObjectController GetMainBaseObject(string tag)
		{
			// A tag not in MAIN_BASE_OBJECTS is reported remotely as an error and returns null.
			// After Dispose the slot array is null and the call returns null without logging.
			int mainIndex = Array.IndexOf(MAIN_BASE_OBJECTS, tag);
			if (mainIndex >= 0 && mMainBaseObjects != null)
			{
				return mMainBaseObjects[mainIndex];
			}
			else if (mMainBaseObjects != null)
			{
				log.Remote("ERROR.BaseController.GetMainBaseObject", tag, " is not a main base object");
			}
			return null;
		}

		/// <summary>
		/// Returns null when no blueprint of that type is registered or the last one has disposed.
		/// </summary>
		public BlueprintController GetBlueprint(string type)
		{
			BlueprintController blueprintController;
			if (mBlueprintControllers != null && mBlueprintControllers.TryGetValue(type, out blueprintController))
				return blueprintController;
			return null;
		}
        
        public static bool IsModuleTag(string tag)
        {
            string[] mods = MODULE_TAGS_ALL;
            for (int i = 0, iMax = mods.Length; i < iMax; i++)
            {
                if (mods[i] == tag)
                {
                    return true;
                }
            }
            return false;
        }
        
        /// <summary>
        /// Resets buildqueues.&lt;queue&gt; to its idle values. The "build" key is emptied; while a
        /// build runs, OnStartConstruction stores a link to the process there.
        /// </summary>
        public void CreateDefaultQueueContext(string queue)
        {
            Context defaultData = Context.Root.Get(StringUtil.EmptyStringBuilder.Append(BUILD_QUEUE).Append(".").Append(queue).ToString());
            defaultData["type"] = "none";
            defaultData["contype"] = string.Empty;
            defaultData["buildingId"] = string.Empty;
            defaultData["building"] = string.Empty;
            defaultData[BUILD_QUEUE_BUILD] = string.Empty;
            defaultData["helpable"] = 1;
		}
		
		/// <summary>
		/// The queue context is filled only when the module's type.name and type.type both exist.
		/// As long as the module has a context, it is recorded for the queue and the change event
		/// fires either way. A "repairfleet" state is marked not helpable. An unlisted queue name
		/// is added as a new key by the indexer.
		/// </summary>
		public void OnStartConstruction(ModuleController module, Base.ModuleStates.ProgressState state, string queue)
		{
			log.Info("OnStartConstruction for module ", module.Id, ". State:", state.Tag, ". Queue:", queue);
			
 			Context mContext = module.CurrentContext;
			if (mContext != null)
			{
                var stateTag = state.Tag;
				
				string moduleName;
				string moduleType;
				if (mContext.TryGetValue("type.name", out moduleName)
					&& mContext.TryGetValue("type.type", out moduleType))
				{
                    Context defaultData = Context.Root.Get(StringUtil.EmptyStringBuilder.Append(BUILD_QUEUE).Append(".").Append(queue).ToString());
                    defaultData["type"] = moduleType;
                    if (state.Tag == "repairfleet")
                    {
                        defaultData["helpable"] = 0;
                    }
                    else
                    {
                        defaultData["helpable"] = 1;
                    }
 					defaultData["building"] = StringUtil.EmptyStringBuilder
                        .Append(">/")
                        .Append(module.FullContextStr)
                        .ToString();
					defaultData[BUILD_QUEUE_BUILD] = StringUtil.EmptyStringBuilder
						.Append(">/")
						.Append(state.ProcessFullContextString)
						.ToString();
					defaultData["contype"] = stateTag;
                    defaultData["buildingId"] = module.Id;
				}

                mCurrentBuildingModules[queue] = module;
				
				if (HandleOnConstructionStateChange != null)
                {
                    HandleOnConstructionStateChange();
                }
			}
		}

		/// <summary>
		/// The queue is reset only if this module is the one recorded for it, so a late stop from
		/// an older module cannot wipe a newer build. The change event fires in every case.
		/// </summary>
		public void OnStopConstruction(ModuleController module, string queue)
		{
			log.Info("OnStopConstruction for module ", module.Id, ". Queue:", queue);

            if (mCurrentBuildingModules.ContainsKey(queue) && mCurrentBuildingModules[queue] == module)
            {
                mCurrentBuildingModules[queue] = null;
                CreateDefaultQueueContext(queue);
            }

            if (HandleOnConstructionStateChange != null)
            {
                HandleOnConstructionStateChange();
            }
		}

		public ModuleController GetCurrentBuildingModule(string queue)
		{
			if (mCurrentBuildingModules.ContainsKey (queue))
			{
				return mCurrentBuildingModules[queue];
			}
			return null;
		}

        /// <summary>
        /// Returns one entry per tracked queue, including null for each idle queue, so callers have
        /// to skip nulls.
        /// </summary>
        public List<ModuleController> GetAllActiveQueues()
        {
			List<ModuleController> mods = new List<ModuleController>();
            foreach (KeyValuePair<string, ModuleController> bqMod in mCurrentBuildingModules)
            {
                mods.Add(bqMod.Value);
            }
			return mods;
		}

        /// <summary>
        /// Among queues with a module, picks the one with the smallest build.rem, skipping contexts
        /// that lack it. It returns an empty string when none qualifies. With build.rem 30 in build
        /// and 12 in craft, the result is /buildqueues.craft.build.
        /// </summary>
        public string GetShortestQueue()
        {
			string shortestQueue =  string.Empty;
			float shortestTime = float.PositiveInfinity;

            foreach (KeyValuePair<string, ModuleController> bqMod in mCurrentBuildingModules)
            {
                if (!string.IsNullOrEmpty(bqMod.Key) && bqMod.Value != null)
                {
                    float buildRem;
                    Context defaultData = Context.Root.Get(StringUtil.EmptyStringBuilder.Append(BUILD_QUEUE).Append(".").Append(bqMod.Key).ToString());
                    if (defaultData.TryGetValue("build.rem", out buildRem) && buildRem < shortestTime)
                    {
                        shortestTime = buildRem;
                        shortestQueue = bqMod.Key;
                    }
                }
            }
			if (string.IsNullOrEmpty(shortestQueue))
				return shortestQueue;
			return StringUtil.EmptyStringBuilder.Append("/")
                .Append(BUILD_QUEUE)
                .Append(".")
                .Append(shortestQueue)
                .Append(".build")
                .ToString();
		}
                    
        public void TriggerScrapShipEvent(bool confirmed, string hullId, string category)
        {
            if (OnShipScrapped != null)
            {
                OnShipScrapped(confirmed, hullId, category);
            }
        }
        
        public void TriggerScrapCostsEvent(string shipID)
        {
            if (OnShipScrapCosts != null)
            {
                OnShipScrapCosts(shipID);
            }
        }

		public void TriggerBulkPurchaseAcceptEvent(bool isAccepted)
		{
            if (OnBulkPurchaseAccept != null)
            {
                OnBulkPurchaseAccept(isAccepted);
            }
		}

		/// <summary>
		/// The linker is created in Init, so this call needs Init to have run first.
		/// </summary>
		public void RequestMysteryBoxStaticContentUpdate(string boxId, Call<string> callback)
		{
			mBoxContentsLinker.RequestUpdateBoxContents(boxId, callback);
		}

		/// <summary>
		/// The box-specific event is raised first, then the argument-less one.
		/// </summary>
		public void MysteryBoxReady(MysteryBoxController box)
		{
			if (OnMysteryBoxReady != null)
			{
				OnMysteryBoxReady(box);
			}
			if (OnMysteryBoxReceived != null)
			{
				OnMysteryBoxReceived();
			}
		}

		/// <summary>
		/// Asks comms for data only when objects.&lt;type&gt; exists locally; otherwise the error
		/// is logged both locally and remotely.
		/// </summary>
		public void RequestMysteryBoxInfo(string mysteryBoxType)
		{
			var boxPath = StringUtil.EmptyStringBuilder.Append("objects.").Append(mysteryBoxType).ToString();
			var mysteryBox = Context.Root.Exists(boxPath) as Context;
			if (mysteryBox != null)
			{
				BaseComms.GetMysteryBoxData(mysteryBoxType);
			}
			else
			{
				log.Error("Invalid mystery box type: ", mysteryBoxType);
				log.Remote("ERROR.BaseController.RequestMysteryBoxInfo",
				           "Invalid mystery box type");
			}
		}

		/// <summary>
		/// Tokens are parsed only when someone is listening. Invalid data is logged remotely and
		/// not raised.
		/// </summary>
		private void ResponseOnMysteryBoxData(string[] tokens)
		{
			if (OnMysteryBoxInfo != null)
			{
				MysteryBoxData receivedData = tokens.ToMysteryBoxData();
				if (receivedData.IsValid)
				{
					OnMysteryBoxInfo(receivedData);
				}
				else
				{
					log.Remote("ERROR.BaseController.ResponseOnMysteryBoxData",
					           "Failed to load data for mystery box: ",
					           receivedData.Name);
				}
			}
			else
			{
				log.Info("Ignoring mystery box info as there are no subscribers");
			}
		}

		/// <summary>
		/// Each id in the ';'-separated list is disposed if such a box exists. The counts treat an
		/// empty string as zero ids, because Split on "" yields one empty element: "4;7" with ""
		/// gives 2 successes and 0 failures.
		/// </summary>
		private void ResponseOnAllMysteryBoxesOpened(string openedString, string failedString, string obtainedItems)
		{
			var successfulIDs = openedString.Split(';');

			// Remove boxes from base
			for (int i = 0; i < successfulIDs.Length; ++i)
			{
				MysteryBoxController obj = FindObj<MysteryBoxController>(successfulIDs[i]);
				if (obj != null)
				{
					obj.Dispose();
				}
			}

			if (OnAllMysteryBoxesOpened != null)
			{
				var failedIDs = failedString.Split(';');
				int successCount = successfulIDs.Length;
				if (successfulIDs.Length == 1 && successfulIDs[0] == string.Empty)
				{
					successCount = 0;
				}
				int failCount = failedIDs.Length;
				if (failedIDs.Length == 1 && failedIDs[0] == string.Empty)
				{
					failCount = 0;
				}
				OnAllMysteryBoxesOpened(successCount, failCount, obtainedItems);
			}
		}

		public void RequestLootTableOverrideInfo(string tableName)
		{
			var tablePath = StringUtil.EmptyStringBuilder.Append("lootTables.").Append(tableName).ToString();
			var lootTable = Context.Root.Exists(tablePath) as Context;
			if (lootTable != null)
			{
				BaseComms.GetLootTableOverrideData(tableName);
			}
			else
			{
				log.Error("Invalid loot table name: ", tableName);
				log.Remote("ERROR.BaseController.RequestLootTableOverrideInfo",
				           "Invalid loot table name");
			}
		}

		/// <summary>
		/// The override is written into lootTables.&lt;name&gt; only when that table exists and the
		/// override is valid. Nothing is raised here; completion comes separately as the "ltoc"
		/// sub-event.
		/// </summary>
		private void ResponseOnLootTableOverrideData(string[] tokens)
		{
			var receivedOverride = LootHelper.CreateNewLootTableOverride(tokens);
			var tableContext = Context.Root.Exists("lootTables." + receivedOverride.mName) as Context;
			if (tableContext != null && receivedOverride.IsValid)
			{
				receivedOverride.WriteValuesToContext(tableContext);
			}
		}

		/// <summary>
		/// The payload is tokens[3]; shorter messages are ignored. The tutorial-version and
		/// skip-button handlers below follow the same rule and also drop non-integer values.
		/// </summary>
		private void ResponseOnLootTableOverrideComplete(string[] tokens)
		{
			if (tokens.Length >= 4)
			{
				if (OnLootTableOverrideComplete != null)
				{
					OnLootTableOverrideComplete (tokens [3]);
				}
			}
		}

		private void ResponseOnTutorialVersionReceived(string[] tokens)
		{
			int version;
			if (tokens.Length >= 4 && int.TryParse(tokens[3], out version))
			{
				if (OnTutorialVersionRecieved != null)
				{
					OnTutorialVersionRecieved(version);
				}
			}
		}

		private void ResponseOnSkipButtonStateReceived(string[] tokens)
		{
			int state;
			if (tokens.Length >= 4 && int.TryParse(tokens[3], out state))
			{
				if (OnSkipButtonStateReceived != null)
				{
					OnSkipButtonStateReceived(state);
				}
			}
		}

		/// <summary>
		/// Fields are read from tokens[3] to tokens[6]: seconds until the kick, kick-off hour,
		/// today's hours and previous hours. They are raised in that order. long.Parse throws on
		/// non-numeric text, and fewer than seven tokens raise nothing.
		/// </summary>
		private void ResponseOnAntiAddictionScheduled(string[] tokens)
		{
			if (tokens.Length >= 7)
			{
				long previousLoginDurationHours = long.Parse(tokens[6]);
				long todayLoginDurationHours = long.Parse(tokens[5]);
				long kickOffHour = long.Parse(tokens[4]);
				long secondsTillKick = long.Parse(tokens[3]);

				if (OnAntiAddictionKickScheduled != null)
				{
					OnAntiAddictionKickScheduled(secondsTillKick, kickOffHour, todayLoginDurationHours, previousLoginDurationHours);
				}
			}
		}

		public void TriggerOnFWROpen(FWRController controller, float time, bool forceCollect)
		{
			if (OnFWROpen != null)
			{
				OnFWROpen(controller, time, forceCollect);
			}
		}

		public void TriggerOnFWRTimer(FWRController controller)
		{
			if (OnFWRTimerUpdated != null)
			{
				OnFWRTimerUpdated(controller);
			}
		}

		public void TriggerOnFWRTimerCompleted(FWRController controller)
		{
			if (OnFWRTimerCompleted != null)
			{
				OnFWRTimerCompleted(controller);
			}
		}

		public void TriggerOfferNotifTypeChanged (PurchaseManagerController controller)
		{
			if (OnOfferNotifChanged != null)
			{
				OnOfferNotifChanged (controller);
			}
		}
		public void TriggerOnItemMarketOfferDataLoaded(string id, string contextPath, Context context)
		{
			if (OnMarketOfferDataLoaded != null)
			{
				OnMarketOfferDataLoaded(id, contextPath, context);
			}
		}
		public void TriggerItemMarketDirectPurchaseFail(string id, string category, string reason, ItemMarketController controller)
		{
			if (OnMarketDirectPurchaseFail != null)
			{
				OnMarketDirectPurchaseFail(id, category, reason, controller);
			}
		}

		public void TriggerOnItemMarketOfferDeleted(string id)
		{
			if (OnMarketOfferDataDeleted != null)
			{
				OnMarketOfferDataDeleted(id);
			}
		}
		
		/// <summary>
		/// Hands the redirect to the first other live upgrade consumable with the same product path
		/// and stops there. If there is none, nothing changes.
		/// </summary>
		public void RecalculateUpgradeConsumableRedirect(string oldConsumable, string productTypePath)
		{
			var aliveConsumables = FindAllObjectsOf<ConsumableController>();
			foreach (var consume in aliveConsumables)
			{
				if (consume.ConsumableObjectType == ConsumableController.ConsumableType.Upgrade
				    && consume.Id != oldConsumable
				    && consume.ProductTypePath == productTypePath)
				{
					// Another consumable of the same type is active.  Let that one 
					// take over as the redirect
					consume.RefreshRedirect();
					return;
				}
			}
		}

		/// <summary>
		/// The controller argument is not passed on; subscribers receive no arguments.
		/// </summary>
		public void TriggerIngredientQuantityChanged(ConsumableController controller)
		{
			if (OnIngredientQuantityChanged != null)
			{
				OnIngredientQuantityChanged();
			}
		}

		public void TriggerMaintenanceAnnoucementChanged(MaintenanceAnnouncerController controller)
		{
			if (OnMaintenanceAnnoucementChanged != null)
			{
				OnMaintenanceAnnoucementChanged(controller);
			}
		}
		
		public void TriggerEventStarted(TimedEncounter controller, bool playSound)
		{
			if (OnEventStarted != null)
			{
				OnEventStarted(controller, playSound);
			}
		}

		public void TriggerEventCompleted(TimedEncounter controller, bool playSound)
		{
			if (OnEventCompleted != null)
			{
				OnEventCompleted(controller, playSound);
			}
		}

		public void TriggerEventShopClosed(TimedEncounter controller, bool playSound)
		{
			if (OnShopClosed != null)
			{
				OnShopClosed(controller, playSound);
			}
		}

		public void TriggerEventPrizeClaim(TimedEncounter controller)
		{
			if (OnEventPrizeClaim != null)
			{
				OnEventPrizeClaim(controller);
			}
		}
		
		public void TriggerWarpGateClosed()
        {
            if (OnWarpGateClosed != null)
            {
                OnWarpGateClosed();
            }
        }
	}
}
