/*
 * Sets up the game's dialog queues at startup, routes server event tokens to handlers by the short
 * code in tokens[2], and runs the coin store dialog from open to close. Opening the store is a
 * round trip. OpenBuyCoinsDialog stores the caller's options in the pending fields and calls
 * BaseComms.CoinStore(). When an open-store event later arrives, ResponseOnCoinTransactionEvent
 * passes it to LoadBuyCoinsDialog, which reads and clears those options and queues the dialog.
 * OnCoinStoreDialogLoaded then binds the controller to mCoinStoreUI, and CloseCoinStoreUI releases
 * it. Most private properties read RootView.Inst on every access, so RootView must exist whenever
 * they are used.
 */
#pragma warning disable 108
using System;
using System.Collections.Generic;
using System.Text;
using com.belvora.net.proto;
using Game.Comms.Base;
using Game.Comms.Framework;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Audio;
using Lib.Engine.Comms;
using Lib.Engine.Event;
using Lib.Engine.UIManagement;
using Lib.Engine.UIManagement.Registration;
using Lib.Core.Logging;
using Lib.Engine.GameData;
using Lib.Engine.Graphics;
using UnityEngine;
using Game.UIControllers.AccountLinking;
using Hashtable = System.Collections.Hashtable;
using Game.Controllers;
using Game.Entity;
using Game.Comms;
using Game.Accounts;
using Game.UIControllers.PlayerFeed;
using Game.UIControllers.Relocation;
using Lib.Core.Logging;
using Game.UIRegistration;
 
namespace Game.UIControllers {
 
public partial class GameEventManager : Singleton<GameEventManager>
{
	/// <summary>
	/// One logger shared by every instance and by both event dispatch methods.
	/// </summary>
	static Lib.Core.Logging.Logger log = Log.GetLoggerForClass(typeof(GameEventManager));

	/// <summary>
	/// The switches in HandleServerEvent and ResponseOnCoinTransactionEvent compare these short
	/// codes against tokens[2]. Two case labels in the same switch cannot hold the same string, so
	/// a duplicate value among constants used by one switch would not compile.
	/// </summary>
	public const string EVENT_LEVELUP = "lu";
	public const string EVENT_LEVELUP_REWARDS = "lur";
	public const string EVENT_PURCHASED_COINS = "pc";
	public const string EVENT_UPGRADECOMPLETE = "uc";
	public const string EVENT_RESEARCHCOMPLETE = "rc";
	public const string EVENT_BLUEPRINTPIECE = "bpp";
	public const string EVENT_BLUEPRINTCOMPLETE = "bpc";
	public const string EVENT_MODULECOMPLETE = "mc";
	public const string EVENT_CONSTRUCTIONCOMPLETE = "cc";
	public const string EVENT_PURCHASED_TIMED_SALE = "tspc";
	public const string EVENT_OFFER_HULL_RECEIVED = "nhz";
	public const string EVENT_OFFER_TOKEN_RECIEVED = "ntz";
	public const string EVENT_MISSION_COMPLETE = "mis";
	public const string EVENT_HIDE_MISSION = "hmis";
	public const string EVENT_NEW_TIMED_MISSION = "tmis";
	public const string EVENT_FWR_PRIZE_COLLECTED = "zcn";
	public const string EVENT_MISSION_PRIZE_SHIP_AWARDED = "psr";
	public const string EVENT_FEEDBATTLEREPORT = "bxr";
	public const string EVENT_MODULEEDITCOMPLETE = "ec";
	public const string EVENT_FLEETRETURN = "fr";
	public const string EVENT_DISCOVER_RECIPE = "dc";
	public const string EVENT_DISCOVER_MULTI_RECIPE = "dmc";
	public const string EVENT_RELOCATE_NOTIFICATION = "rln";
	private const string RELOCATE_FAIL_FLEETOUT = "fleetout";
	private const string RELOCATE_FAIL_INPROGRESS = "inprogress";
	private const string RELOCATE_FAIL_DISABLED = "disabled";
	private const string RELOCATE_FAIL_EVENT = "event";
	public const string EVENT_ALLIANCE_CREATED = "cr";
	public const string EVENT_ALLIANCE_JOINED = "j";
	public const string EVENT_ALLIANCE_LEFT = "lf";
	public const string EVENT_ALLIANCE_KICKED = "ki";
	public const string EVENT_ALLIANCE_HELP_RECEIVED = "ah";
	public const string EVENT_ALLIANCE_HELP_FULL = "ahf";
	public const string EVENT_ALLIANCE_STANCE = "as";
	public const string EVENT_RELOCATE_SHOW = "sr";
	public const string EVENT_RELOCATE_COMPLETE = "rlc";
	public const string EVENT_RELOCATE_CONFIRM = "rlm";
	public const string EVENT_RECEIVED_FILTERED_PLANET_LIST_FOR_RELOCATION = "fpl";
	public const string EVENT_RELOCATE_FORCED = "rlf";
	public const string EVENT_LANGUAGE_CHANGED = "lang";
	public const string EVENT_CHAT_LANGUAGE_CHANGED = "chatlang";
	public const string EVENT_RECONNECT_WITH_NEW_NODE_ID = "recnt";
	public const string EVENT_OPENCOINSSTORE = "bc";
	public const string EVENT_CLOSECOINSSTORE = "bcc";
	public const string EVENT_COINTRANSACTIONCOMPLETE = "ctc";
	public const string EVENT_CANCELCOINTRANSACTION = "cct";
	public const string EVENT_BULK_PURCHASE_RESOURCES = "bps";

	public const string EVENT_EVENT_PRIZE_WON = "ep";
	public const string EVENT_EVENT_PRIZE_WON_SIMPLE = "eps";
	public const string EVENT_CLAIMED_LICENSED_CONTENT = "plc";

	public const string EVENT_ACCEPTED_ENGAGEMENT_CONTENT = "aec";
	public const string SOCIAL_INVTE_PRIZE_AWARDED_SIMPLE = "sipa";

	public const string EVENT_MARKET_ITEM_PURCHASED = "mp";
	public const string EVENT_MARKET_PACK_PURCHASED = "pp";

	/// <summary>
	/// These are mutable statics, not constants, so any code can change them at runtime.
	/// </summary>
	public static int FLEETMANAGER_VERSION = 1;
	public static int LEADERBOARD_VERSION = 0;

	private const string DIALOG_CONTEXT_STRING = "dialog.alliancehelp";
	private const string FALLBACK_HULL_CORVETTE = "HUL_REB_LBR_MET_02";

	private const string BUTTON_ID_UPDATE = "update";

	private const int RELOCATE_TIMEOUT_DELAY = 305;		// seconds

	private const string TIMED_SALE_AVAILABLE_NOTIFICATION_PREFAB_PATH = "GameAssets/UI/Prefabs/Shared/Notifications/NotificationItemShipPack.prefab";
	private const string TIMED_SALE_PURCHASED_NOTIFICATION_PREFAB_PATH = "GameAssets/UI/Prefabs/Shared/Notifications/NotificationItemShipPurchased.prefab";

	/// <summary>
	/// Kept as fields so Dispose can pass each one by ref to Scheduler.SafeUnregisterAndDispose.
	/// </summary>
	private Process mRelocateFreeProcess = null;
	private Process mRelocateInstProcess = null;
	private Process mRelocateTimeOutProcess = null;

	PlayerRelocateQuieryInstace mPlayerReloc = null;

	/// <summary>
	/// None of these forwarding properties caches anything. Each access returns RootView's current
	/// object, so the result follows RootView as its state changes.
	/// </summary>
	private HUDNotificationManager HUDNotificationManager
	{
		get { return RootView.Inst.NotificationManager; }
	}

	private FeedManager FeedManager
	{
		get { return RootView.Inst.FeedManager; }
	}

	private BaseController BaseController
	{
		get { return RootView.Inst.BaseControl; }
	}

	private CommonView CurrentView
	{
		get { return RootView.Inst.CurrentView; }
	}

	private RootView.ViewType CurrentViewType
	{
		get { return RootView.Inst.CurrentViewType; }
	}

	private RootView.TutorialStateType TutorialState
	{
		get { return RootView.Inst.TutorialState; }
	}

	private bool BaseInCombat
	{
		get { return RootView.Inst.BaseInCombat; }
	}

	private BaseGatewayConnection BaseComms
	{
		get { return RootView.Inst.BaseComms; }
	}

	private AllianceController AllianceController
	{
		get { return RootView.Inst.AllianceControl; }
	}

	private int PlayerLevel
	{
		get { return RootView.Inst.PlayerLevel; }
	}

	private FrameworkGatewayConnection FrameworkComms
	{
		get { return RootView.Inst.FrameworkComms; }
	}

	/// <summary>
	/// Only stored here; other code sets and reads it through the public property.
	/// </summary>
	private bool mInitialPersistentEventsReceived;
	public bool InitialPersistentEventsReceived
	{
		get { return mInitialPersistentEventsReceived; }
		set { mInitialPersistentEventsReceived = value; }
	}

	/// <summary>
	/// Has no setter in this file, so VSecActive stays false unless other members of this partial
	/// class assign the field.
	/// </summary>
	private bool mVSecEventActive;
	public bool VSecActive
	{
		get { return mVSecEventActive; }
	}

	private HUDNotificationItem mNUSNotificationItem;
	private HUDNotificationItem mBaseBattleHudNotification;
	private HUDNotificationItem mGoldMineHudNotification;
	private HUDNotificationItem mTimedSaleNotification;
	private HUDNotificationItem mFWRTimerNotification;
    private HUDNotificationItem mMaintenanceNotification;
	private HUDNotificationItem mDailyMissionNotification;
	private List<HUDNotificationItem> mMissionItems = new List<HUDNotificationItem>();
	private Dictionary<string, HUDNotificationItem> mBattleItems = new Dictionary<string, HUDNotificationItem>();
	private Dictionary<string, HUDNotificationItem> mSectorActivityItems = new Dictionary<string, HUDNotificationItem>();
	private Dictionary<string, HUDNotificationItem> mEngagementNotifs = new Dictionary<string, HUDNotificationItem>();

	private Dictionary<string, HUDNotificationItem> mItemMarketOfferNotifications = new Dictionary<string, HUDNotificationItem>();

	/// <summary>
	/// Pending coin store options. OpenBuyCoinsDialog sets them just before the server request, and
	/// LoadBuyCoinsDialog reads them once and resets them to their defaults.
	/// </summary>
	private string mDirectPurchaseKey = string.Empty;

	private int mPreviousLevel = -1;
	private int PreviousLevel { get { return mPreviousLevel; } set { mPreviousLevel = value; }}

	private bool mScrollStoreToAds = false;
	private bool mSpawnedByVIPBenefitsDialog = false;

	private bool mShareCodeNotifShown = false;

	private GuestUpgradeSpawnerProcess mGuestUpgradeSpawnerProcess = null;

	int[] mGuestUpgradePromptLevels = new int[] { 5, 10, 20 };

	private SoundInitParams mSoundInitParams_MissionComplete = null;

	string mLastCompletedMission = null;

	private float mBlueprintAcquiredTime;

	/// <summary>
	/// Non-null while a coin store dialog is bound. OpenBuyCoinsDialog checks it so a second store
	/// is not requested, and the close paths set it back to null.
	/// </summary>
	CoinStore.CoinStoreDialogController mCoinStoreUI = null;

	private ProgressProcess mVSecTimer;
	private ProgressProcess mAntiAddiction;
	private Process mAntiAddictionNotif;
	private StringBuilder mFriendsListBuilder;
	private AllianceDialog.AllianceDialogController mAllianceUI;
	private List<string> mFriendsPlanetList = new List<string>();

	/// <summary>
	/// True only when the primary login platform is GUEST. Other linked platforms do not count.
	/// </summary>
	public bool IsGuest()
	{
	   return GameLoginController.Inst.PrimaryLoginType == AuthPlatform.GUEST;
	}

	/// <summary>
	/// Runs the base disposal first, then unregisters and disposes the three relocation processes.
	/// </summary>
	public override void Dispose()
	{
		base.Dispose();

		Scheduler.Inst.SafeUnregisterAndDispose(ref mRelocateFreeProcess);
		Scheduler.Inst.SafeUnregisterAndDispose(ref mRelocateInstProcess);
		Scheduler.Inst.SafeUnregisterAndDispose(ref mRelocateTimeOutProcess);
	}

	#region UI MANAGER
	public bool IsDesktop
	{
		get
		{
			return Gfx.Inst.QualitySettings.IsAnyDesktopPlatform();
		}
	}

	/// <summary>
	/// Returns the first registered layer whose name matches and whose panel exists. If nothing
	/// matches, it falls back to Game.Inst.UIRoot, so a misspelled name puts the queue at the root
	/// without any error.
	/// </summary>
	public GameObject GetUILayer(string name)
	{
		foreach (var p in Game.Inst.UILayers)
		{
			if (p != null && p.Panel != null && p.Name == name) return p.Panel.gameObject;
		}

		return Game.Inst.UIRoot;
	}

	/// <summary>
	/// Each queue is built from a RootView layer id, a parent object found by name in
	/// Game.Inst.UILayers, and a set of behaviour flags. All queues, the toast root and the dialog
	/// registrations must be in place before mgr.Init and OnGameReady run.
	/// </summary>
	public void InitUIManager(GameObject uiRoot)
	{
		var mgr = UIManager.Inst;

		mgr.AddQueue(new DialogQueue(RootView.LAYER_DEBUG_TOOLS, 		GetUILayer("DebugTools"), 						DialogQueue.Settings.IsDebugLayer | DialogQueue.Settings.CanBeDisabled));

		// This is the only queue marked ImmuneToViewSwitchClosure, and it is also left without
		// CanBeDisabled.
		mgr.AddQueue(new DialogQueue(RootView.LAYER_UNCLOSABLE_SYSTEM_DIALOG, 		GetUILayer("UnclosableSystemDialogs"), 			DialogQueue.Settings.IsFullscreen | DialogQueue.Settings.DialogsHideLowerPriorityDialogs | DialogQueue.Settings.ImmuneToViewSwitchClosure));
		mgr.AddQueue(new DialogQueue(RootView.LAYER_SYSTEM_DIALOGS, 		GetUILayer("SystemDialogs"), 					DialogQueue.Settings.IsFullscreen | DialogQueue.Settings.DialogsHideLowerPriorityDialogs | DialogQueue.Settings.CanBeDisabled));

		mgr.AddQueue(new DialogQueue(RootView.LAYER_PRIORITY_WARNING_SUB_DIALOGS,		GetUILayer("PriorityWarningSubDialogs"), 	 	DialogQueue.Settings.UserSpawnedDialogLayer | DialogQueue.Settings.IsFullscreen | DialogQueue.Settings.DialogsHideLowerPriorityDialogs | DialogQueue.Settings.CanBeDisabled));
		mgr.AddQueue(new DialogQueue(RootView.LAYER_PRIORITY_WARNING_DIALOGS,		GetUILayer("PriorityWarningDialogs"), 	 		DialogQueue.Settings.UserSpawnedDialogLayer | DialogQueue.Settings.IsFullscreen | DialogQueue.Settings.DialogsHideLowerPriorityDialogs | DialogQueue.Settings.CanBeDisabled));
		mgr.AddQueue(new DialogQueue(RootView.LAYER_WARNING_DIALOGS,		GetUILayer("WarningDialogs"), 					DialogQueue.Settings.UserSpawnedDialogLayer | DialogQueue.Settings.IsFullscreen | DialogQueue.Settings.CanBeDisabled));
		mgr.AddQueue(new DialogQueue(RootView.LAYER_UNBOX_DIALOGS,		GetUILayer("UnboxDialogs"), 					DialogQueue.Settings.UserSpawnedDialogLayer | DialogQueue.Settings.IsFullscreen | DialogQueue.Settings.DialogsHideLowerPriorityDialogs | DialogQueue.Settings.CanBeDisabled));

		mgr.AddQueue(new DialogQueue(RootView.LAYER_PRIMARY_SUB_DIALOGS, 		GetUILayer("PrimarySubDialogs"), 				DialogQueue.Settings.UserSpawnedDialogLayer | DialogQueue.Settings.IsFullscreen | DialogQueue.Settings.CanBeDisabled));
		mgr.AddQueue(new DialogQueue(RootView.LAYER_PRIMARY_DIALOGS, 		GetUILayer("PrimaryDialogs"), 					DialogQueue.Settings.UserSpawnedDialogLayer | DialogQueue.Settings.IsFullscreen | DialogQueue.Settings.DialogsHideLowerPriorityDialogs | DialogQueue.Settings.CanBeDisabled));

		// SceneHide and HUD are the two queues flagged IsHideableHUDLayer. Scene uses the same
		// flags except that one.
		mgr.AddQueue(new DialogQueue(RootView.LAYER_SCENE_HIDEABLE, 		GetUILayer("SceneHide"), 						DialogQueue.Settings.HUDLayer | DialogQueue.Settings.IgnoreSubPriorities | DialogQueue.Settings.CanBeDisabled | DialogQueue.Settings.IsHideableHUDLayer));
		mgr.AddQueue(new DialogQueue(RootView.LAYER_SCENE,		GetUILayer("Scene"), 							DialogQueue.Settings.HUDLayer | DialogQueue.Settings.IgnoreSubPriorities | DialogQueue.Settings.CanBeDisabled));
		mgr.AddQueue(new DialogQueue(RootView.LAYER_CONTEXT_MENUS,		GetUILayer("ContextMenus"), 					DialogQueue.Settings.HUDLayer | DialogQueue.Settings.CanBeDisabled));
		// Tooltips is the only HUD queue without CanBeDisabled.
		mgr.AddQueue(new DialogQueue(RootView.LAYER_TOOLTIPS,		GetUILayer("Tooltips"), 						DialogQueue.Settings.HUDLayer));
		mgr.AddQueue(new DialogQueue(RootView.LAYER_HUD_FLEET_TABS, 		GetUILayer("HUDFleetTabs"), 					DialogQueue.Settings.HUDLayer | DialogQueue.Settings.CanBeDisabled));
		mgr.AddQueue(new DialogQueue(RootView.LAYER_HUD_CHAT,		GetUILayer("HUDChat"), 							DialogQueue.Settings.HUDLayer | DialogQueue.Settings.CanBeDisabled));
		mgr.AddQueue(new DialogQueue(RootView.LAYER_EVENT_HUD,		GetUILayer("EventHUD"), 						DialogQueue.Settings.HUDLayer | DialogQueue.Settings.CanBeDisabled | DialogQueue.Settings.HideLowerPriorityOnlyWithinSameQueue));
		mgr.AddQueue(new DialogQueue(RootView.LAYER_HUD, 		GetUILayer("HUD"),								DialogQueue.Settings.HUDLayer | DialogQueue.Settings.CanBeDisabled | DialogQueue.Settings.IsHideableHUDLayer));
		//tutorial queues have the highest layer prio so they get rendered and raycasted above all else
		mgr.AddQueue(new DialogQueue(RootView.LAYER_TUTORIAL_SKIP, 		GetUILayer("TutorialSkip"), 					DialogQueue.Settings.HUDLayer | DialogQueue.Settings.IgnoreSubPriorities | DialogQueue.Settings.IsModalDialogTutorialLayer));
		mgr.AddQueue(new DialogQueue(RootView.LAYER_TUTORIAL, 		GetUILayer("Tutorial"), 						DialogQueue.Settings.HUDLayer | DialogQueue.Settings.IsModalDialogTutorialLayer));

		// Toasts get a parent object of their own rather than a dialog queue.
		mgr.ToastRoot = GetUILayer("Toasts");

		//register prefabs
		var dialogRegistration = new DialogRegistration();
		// Fills the registration with the dialog prefabs before it is given to mgr.Init with the
		// root object.
		RegisterDialogs.Register(dialogRegistration);

		mgr.Init(uiRoot, dialogRegistration);
		mgr.OnGameReady();
	}
	
	#endregion

	#region UI MANAGER

	/// <summary>
	/// tokens[2] selects the handler, and tokens[3] onward carry the payload. Codes that are not
	/// listed are ignored. Only the reconnect branch checks the array length, so other branches
	/// index payload slots directly. For example, with tokens[2] = "hmis" and tokens[3] = "m1",
	/// RemoveMissionNotification("m1") is called.
	/// </summary>
	public void HandleServerEvent(string[] tokens)
	{
		switch (tokens[2])
		{
			case GameEventManager.EVENT_MISSION_COMPLETE:
				HandleMissionComplete(tokens);
				break;
			case GameEventManager.EVENT_HIDE_MISSION:
				RemoveMissionNotification(tokens[3]);
				break;
			case GameEventManager.EVENT_RELOCATE_SHOW:
				HandleShowBaseRelocate(tokens);
				break;
			case GameEventManager.EVENT_RELOCATE_COMPLETE:
				HandleRelocateComplete(tokens);
				break;
			case GameEventManager.EVENT_RECONNECT_WITH_NEW_NODE_ID:
				// Needs at least four tokens and a non-empty node id. If either is missing, the
				// event is logged at most and nothing else happens.
				if (tokens.Length >= 4)
				{
					string gatewayNode = tokens[3];
					log.Info("EVENT_RECONNECT_WITH_NEW_NODE_ID GatewayNode specified: ", gatewayNode);

					if(!string.IsNullOrEmpty(gatewayNode))
					{
						// Stores the node id first, then reloads the whole game with a reason
						// string that names the node.
						GatewayConnection.SetGatewayNodeId(gatewayNode);
						
						//reload whole game.
						Game.Inst.ReloadGame("Server Reload with NodeID:" + gatewayNode);
					}
				}
				break;
			case GameEventManager.EVENT_RELOCATE_CONFIRM:
				HandleRelocationConfirmation(tokens);
				break;
			case GameEventManager.EVENT_RECEIVED_FILTERED_PLANET_LIST_FOR_RELOCATION:
				HandleReceivedFilteredPlanetListForRelocation(tokens);
				break;
			case GameEventManager.EVENT_LANGUAGE_CHANGED:
				Singleton<RootView>.Inst.ResponseOnSetLanguage(tokens[3]);
				break;
			case GameEventManager.EVENT_CHAT_LANGUAGE_CHANGED:
				Config.Inst.ChatLanguage = tokens[3];
				break;
			case GameEventManager.EVENT_ALLIANCE_HELP_RECEIVED:
				// Reads three payload slots, tokens[3] to tokens[5], so a shorter array throws.
				CreateAllianceHelperNotification(tokens[3], tokens[4], tokens[5]);
				break;
			case GameEventManager.EVENT_ALLIANCE_HELP_FULL:
				// "overview" on desktop devices and "help" on all others. Call.Make binds this
				// string to OnAllianceHelpNotificationClick, so it is passed in when the
				// notification is clicked.
				var community = Gfx.Inst.QualitySettings.CurrentDevice == DeviceTypes.DESKTOP ? "overview" : "help";
				Singleton<RootView>.Inst.NotificationManager.AddNotification("AllianceHelpComplete", "allihelp",
					Context.Root.Process("[/s.notification_alliance_FullHelp_upper]"),
					Context.Root.Process("[/s.notification_alliance_FullHelp_lower]"),
					true,
					true,
					true,
					false,
					Time.time,
					"Base,Planet,Sector",
					20,
					Call.Make<string>(OnAllianceHelpNotificationClick, community),
					"GameAssets/UI/Prefabs/Shared/Notifications/NotificationItem.prefab");
				break;
		}
	}

	#endregion

	#region COIN STORE UI UPDATES AND RESPONSES

	/// <summary>
	/// Returns true when tokens[2] is one of the coin store codes, so the caller can tell whether
	/// the event was consumed. tokens[1] is passed on as the id for the open and bulk-purchase
	/// cases.
	/// </summary>
	public bool ResponseOnCoinTransactionEvent(string[] tokens)
	{
		switch (tokens[2])
		{
			case EVENT_OPENCOINSSTORE:
				GameEventManager.Inst.LoadBuyCoinsDialog(tokens[1]);
				return true;

			case EVENT_COINTRANSACTIONCOMPLETE:
				GameEventManager.Inst.CoinTransactionComplete();
				return true;

			case EVENT_CANCELCOINTRANSACTION:
			// Cancel and close share the completed path, so they also trigger OnCompleted and the
			// guest prompt, just as the transaction-complete event does.
			case EVENT_CLOSECOINSSTORE:
				GameEventManager.Inst.CloseCoinStoreUI(true);
				return true;

			case EVENT_BULK_PURCHASE_RESOURCES:
				GameEventManager.Inst.LoadBulkBuyResources(tokens[1]);
				return true;
		}

		return false;
	}
	
	/// <summary>
	/// The pending options are reset first, so they stay empty whenever no request is made. No
	/// request is made if a store is already bound, if BaseComms is null, or if the base is in
	/// combat. The combat case shows a warning popup instead.
	/// </summary>
	public void OpenBuyCoinsDialog(string directPurchase = "", bool scrollToAds = false, bool spawnedByVIPBenefits = false)
	{
		log.Trace("OpenBuyCoinsDialog directPurchase: ", directPurchase, "\n", Environment.StackTrace);
		mDirectPurchaseKey = string.Empty;
		mScrollStoreToAds = false;
		mSpawnedByVIPBenefitsDialog = false;

		if (mCoinStoreUI == null && BaseComms != null)
		{
			if (BaseInCombat)
			{
				AddPopupDialog("buac", "/dialog.messagebox.buac", null, string.Empty, string.Empty, "UIAssets/Prefabs/UI/Popups/GenericPopupDialog.prefab", RootView.LAYER_WARNING_DIALOGS, 0);
			}
			else
			{
				// Stored only when a request is actually sent, to be read later by
				// LoadBuyCoinsDialog.
				mDirectPurchaseKey = directPurchase;
				mScrollStoreToAds = scrollToAds;
				mSpawnedByVIPBenefitsDialog = spawnedByVIPBenefits;
				BaseComms.CoinStore();
			}
		}
	}

	/// <summary>
	/// Each pending value is copied and then reset. A later open-store event that arrives without a
	/// fresh OpenBuyCoinsDialog call therefore gets empty options, not stale ones.
	/// </summary>
	private void LoadBuyCoinsDialog(string id)
	{
		var directPurchase = mDirectPurchaseKey;
		mDirectPurchaseKey = string.Empty;

		var scrollToAds = mScrollStoreToAds;
		mScrollStoreToAds = false;

		var spawnedByVIPBenefitsDialog = mSpawnedByVIPBenefitsDialog;
		mSpawnedByVIPBenefitsDialog = false;

		// Call.Make binds the id and the three options to the load callback. The dialog is queued
		// on the priority warning layer with priority 10.
		UIManager.Inst.QueueDialog("Buy Coins", "GameAssets/UI/Prefabs/Desktop/DynamicOffers/DynamicOfferDialog.prefab", Call<GameObject>.Make<string, string, bool, bool>(OnCoinStoreDialogLoaded, id, directPurchase, scrollToAds, spawnedByVIPBenefitsDialog), RootView.LAYER_PRIORITY_WARNING_DIALOGS, 10);
	}
	
	/// <summary>
	/// Asserts that a BuyCoinsController exists and that no store is already bound, then binds the
	/// new dialog's controller.
	/// </summary>
	private void OnCoinStoreDialogLoaded(GameObject dialog, string id, string directPurchase, bool scrollToAds, bool spawnedByVIPBenefitsDialog)
	{
		var ctrl = BaseController.FindFirstObj<global::Game.Controllers.Base.BuyCoinsController>();
		DebugUtils.Assert(ctrl != null, "Buy coins controller is null");
		DebugUtils.Assert(mCoinStoreUI == null, "Coin store opened twice");
		
		mCoinStoreUI = dialog.GetComponent<CoinStore.CoinStoreDialogController>();
		// The close handler clears the field only if it still points at this dialog, so an older
		// dialog closing late cannot clear a newer store.
		mCoinStoreUI.OnDialogClosed += delegate()
		{
			if (mCoinStoreUI != null && mCoinStoreUI.gameObject == dialog)
				mCoinStoreUI = null;
		};
		// Init runs after the close handler is attached.
		mCoinStoreUI.Init(ctrl, directPurchase, scrollToAds, spawnedByVIPBenefitsDialog);
	}
	
	/// <summary>
	/// Behaves the same as a cancel or close event, because all of them call
	/// CloseCoinStoreUI(true).
	/// </summary>
	private void CoinTransactionComplete()
	{
		CloseCoinStoreUI(true);
	}
	
	/// <summary>
	/// Does nothing when no store is bound. When completed is true, it first notifies the dialog,
	/// and for guest accounts it prompts an upgrade on the TutorialSkip layer. In every case it
	/// then closes the dialog and clears the field.
	/// </summary>
	private void CloseCoinStoreUI(bool completed)
	{
		if (mCoinStoreUI != null)
		{
			if (completed)
			{
				if (mCoinStoreUI != null)
				{
					mCoinStoreUI.OnCompleted();
				}
				
				if (GameEventManager.Inst.IsGuest())
				{
					GameEventManager.Inst.PromptUserToUpgradeFromGuest(RootView.LAYER_TUTORIAL_SKIP);
				}
			}
			
			// Checked again before closing; the field is set to null right after Close so a new
			// store can be opened.
			if (mCoinStoreUI != null)
			{
				mCoinStoreUI.Close();
				mCoinStoreUI = null;
			}
		}
	}

	#endregion	
}

}
