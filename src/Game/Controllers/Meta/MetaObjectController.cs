/*
 * Base controller for objects on the meta map. It turns server messages into state such as
 * position, owner, alliance stance, battle membership, score and a countdown timer, mirrors that
 * state into the object's context and raises events for listeners. Init must run first: it stores
 * the owning MetaController, builds the context from the supplied string and subscribes to
 * alliance and friendship changes. Dispose stops the timer, leaves the scheduler and removes those
 * subscriptions. Dispatch reads the message type from tokens[0] and routes it to virtual Response
 * handlers that subclasses override, returning false for unknown types.
 */
using System;
using System.Linq;
using UnityEngine;

using Lib.Core.Utils;
using Lib.Core.Process;
using Lib.Core.Logging;
using Lib.Engine.GameData;

using Game.Entity;
using Game.Comms;
using Game.Comms.Sector;
using Game.Utils;
using Game.Controllers.Managers;
using Game.Controllers.Alliance;
using Game.Controllers.Social;
using Lib.Engine.Event;
using Game.UIControllers;
using Game.Controllers.Fleet;
using Lib.Engine.ClientSettings;

namespace Game.Controllers.Meta {
	public class MetaObjectController : ObjectController, ISchedule {
		// broad constants  -----------------------------------------------------
		public const int OWNER_NONE = 1;
		/// <summary>
		/// String form of OWNER_NONE, compared against PlayerId so that unowned objects never count
		/// as enemy-owned.
		/// </summary>
		public const string OWNER_NONE_STR = "1";
		
		// type constants  ------------------------------------------------------
		// activity constants  --------------------------------------------------
		public const string ACTIVITY_IDLE = "idle";
		public const string ACTIVITY_MOVE = "move";
		public const string ACTIVITY_WARP = "warp";
		public const string ACTIVITY_BATTLE = "battle";
		public const string ACTIVITY_REMOVING = "removing";
		/// <summary>
		/// A context key rather than an activity value; the BATTLE_* strings below are the values
		/// written under it.
		/// </summary>
		public const string ACTIVITY_BATTLE_STATE = "battle.state";
		public const string BATTLE_NONE = "none";
		public const string BATTLE_PENDING = "pending";
		public const string BATTLE_STARTING = "starting";
		public const string BATTLE_STARTED = "started";
		// direction constants  -------------------------------------------------
		// direction offsets  ---------------------------------------------------
		// context label constants  ---------------------------------------------
		public const string CONTEXT_LEADERBOARD_SCORE = "playerScore";
		public const string CONTEXT_LEADERBOARD_POTENTIAL_GAIN = "potentialScoreGain";

		// events  --------------------------------------------------------------
		public event Action<MetaObjectController> OnConstVarsLoaded;
		public event Action<Vector2> OnPosChanged;
		public event Action<string> OnRemove;
		public event Action<string, string> OnActivityStateChanged;
		public event Action<float> OnHealthChanged;
		public event Action<int> OnScoreChanged;
		public event Action<string> OnBattleStateChange;
		public event Action OnUpdateRelation;
		
		// member variables  ----------------------------------------------------
		private bool mConstVarsLoaded = false;
		private bool mRegisteredForUpdate = false;

		private string mAllianceId = "0";
		private string mAllianceTag = "0";
		private string mPlayerId;
		private MetaController mController;
		private Vector2 mPos = Vector2.zero;
		private float mDisplayRotation = 0;
		private float mHealth = 1;
		private Call mOnCompleteTimerCall;
		private int mScore;
		/// <summary>
		/// Null whenever no timer is running; it is cleared when the timer completes or is stopped
		/// with a non-positive time.
		/// </summary>
		protected Lib.Engine.Event.Process mTimerProcess;
		protected string mBattleId = null;
		protected string mBattleServerId = null;
		protected int mIsBaseBattle = 0;
		protected int mIsLeader = 0;
		private int mLevel;
		private bool mIsOwnedByLocalPlayer;

		protected string mActivityState = string.Empty;
		private AllianceRelationsController.Stances mRelation;
		// static variables  ----------------------------------------------------

		// log  -----------------------------------------------------------------
		private static Logger log = Log.GetLoggerForClass(typeof(MetaObjectController));

		// properties  ----------------------------------------------------------
		public Lib.Engine.Event.Process Timer { get { return mTimerProcess; } }
		public virtual float RemainingTime {
			// Returns -1 when there is no timer, so callers can tell "no timer" apart from a timer
			// that has reached zero.
			get { return null == mTimerProcess ? -1f : mTimerProcess.Remaining; }
		}
		public AllianceRelationsController.Stances Relation { get { return mRelation; } }
		/// <summary>
		/// A one-way latch: it may only go from false to true. Repeated sets return early, so
		/// OnConstVarsLoaded fires once even if several "ac" or "bm" messages arrive.
		/// </summary>
		public bool ConstVarsLoaded {
			get { return mConstVarsLoaded; }
			protected set {
				DebugUtils.Assert(value == true, "ConstVarsLoaded should only ever be set to true");

				// Check if the const vars are already loaded
				if(mConstVarsLoaded) return;

				// Set the flag
				mConstVarsLoaded = value;

				// fire off the event
				if(OnConstVarsLoaded != null)
					OnConstVarsLoaded(this);
			}
		}
		public virtual int MapId { get { return Controller.MapId; } }
		public int IsBaseBattle { get { return mIsBaseBattle; }	}
		public int IsLeader { get { return mIsLeader; }	}

		public bool IsInBattle {
            get { return !string.IsNullOrEmpty(mBattleId); }
		}

		public bool IsInCoopBattle {
			get { return !string.IsNullOrEmpty(mBattleId) && Controller.IsCoopBattle(mBattleId); }
		}

		public string BattleId { get { return mBattleId; } }

		public string BattleServerID { get { return mBattleServerId;} }

		/// <summary>
		/// Has no equality check, so setting the same value still rewrites the context and fires
		/// both events. Any activity other than battle also resets the battle state in context to
		/// "none".
		/// </summary>
		public string ActivityState {
			get { return mActivityState; }
			protected set {
                if (Game.Inst.EnableMetaLogging) {
                }
				string oldValue = mActivityState;
				mActivityState = value;

				// Update the activity context
				var ctxt = CurrentContext;
				if (ctxt != null) {
					ctxt["activity.type"] = mActivityState;
					if (mActivityState != ACTIVITY_BATTLE)
						ctxt[ACTIVITY_BATTLE_STATE] = BATTLE_NONE;
					// The battle-state event is always fired with "none" here. Callers that enter
					// a battle write and fire their own state afterwards, so that later value is
					// the one that remains.
					FireBattleStateChangeEvent(BATTLE_NONE);
				}

				// Fire off the event
				if(OnActivityStateChanged != null)
					OnActivityStateChanged(oldValue, mActivityState);
			}
		}
		/// <summary>
		/// Besides storing the id, the setter publishes it to context, refreshes the integer copy
		/// and decides local ownership by comparing with the configured user id.
		/// </summary>
		public string PlayerId {
			get { return mPlayerId; }
			protected set { 
				mPlayerId = value;
				Context ctxt = CurrentContext;
				if (ctxt != null) ctxt["playerId"] = mPlayerId;
				// TryParse writes 0 on failure, so PlayerIdInt is -1 only until this setter first
				// runs.
				Int32.TryParse(mPlayerId, out mPlayerIdInt);
				mIsOwnedByLocalPlayer = mPlayerId == Singleton<Config>.Inst.USER_ID;
			}
		}

		public bool IsAIFleet {
			// Any id of three characters or fewer counts, including the unowned id "1".
			get { return mPlayerId.Length <= 3; }
		}


		private int mPlayerIdInt = -1;
		public int PlayerIdInt { 
			get { return mPlayerIdInt; }
		}

		public String AllianceId {
			get { return mAllianceId; }
			protected set { mAllianceId = value; }
		}
		public String AllianceTag {
			get { return mAllianceTag; }
			protected set { mAllianceTag = value; }
		}
		public int Level {
			get { return mLevel; }
			protected set { 
				// Skips unchanged values, so the context write only happens on a real change.
				if (mLevel == value) return;
				mLevel = value;
				CurrentContext["level"] = mLevel;
			}
		}
		public virtual int PlayerLevel {
			get { return Level; }
		}
		public virtual string PlayerName {
			get { return String.Empty; }
		}
		public virtual bool IsOwnedByLocalPlayer {
			get { return mIsOwnedByLocalPlayer; }
		}
		public bool IsOwnedByEnemyPlayer {
			// Excludes both the local player's objects and unowned ones.
			get { return !mIsOwnedByLocalPlayer && PlayerId != OWNER_NONE_STR; }
		}
		public bool IsAlliedWithLocalPlayer {
			get {
				AllianceController ctrl = Singleton<RootView>.Inst.AllianceControl;
				// Requires the local player to be in an alliance, so two objects with no alliance
				// are not treated as allied.
				return ctrl.IsInAlliance && AllianceId == ctrl.AllianceId;
			}
		}
		public Vector2 Pos { 
			get { return mPos; }
			protected set { 
				// Unlike Health and Score, position fires its event on every set, even when the
				// value is unchanged.
				mPos = value; 
				if (OnPosChanged != null) OnPosChanged(mPos);
			}
		}
		public float DisplayRotation { 
			get { return mDisplayRotation; }
			protected set { mDisplayRotation = value; }
		}
		public MetaController Controller {
			get { return mController; }
		}
		public SectorGatewayConnection Comms {
			get { return mController.SectorComms; }
		}
		public float Health {
			get { return mHealth; }
			protected set { 
				// Fires OnHealthChanged only when the value actually changes; Score below follows
				// the same rule.
				if (mHealth == value) return;
				mHealth = value;
				if (OnHealthChanged != null) OnHealthChanged(mHealth);
			}
		}
		public int Score {
			get { return mScore; }
			protected set {
				if (mScore == value) return;
				mScore = value;
				if (OnScoreChanged != null) OnScoreChanged(mScore);
			}
		}
		protected Call OnCompleteTimerCallback {
			get {
				// Created once and reused, so every timer this object starts completes through the
				// same Call instance.
				if (mOnCompleteTimerCall == null) mOnCompleteTimerCall = Call.Make(OnCompleteTimerInternal);
				return mOnCompleteTimerCall;
			}
		}
		public string ChatCoordinateString {
			get {
				// Produces "mapId,x,y" with user coordinates truncated to integers, converted
				// using the controller's bounds. For example, map 7 at user coordinates (12.8,
				// 3.2) gives "7,12,3". Planet maps and sector maps use different conversions.
				Rect rr = Controller.Bounds;
				if (Controller is PlanetController) {
					Vector2 v = MetaUtils.PlanetToUserCoord(Pos, rr.width, rr.height);
					return StringUtil.EmptyStringBuilder.Append(MapId).Append(',').Append((int)v.x).Append(',').Append((int)v.y).ToString();
				}
				DebugUtils.Assert(Controller is SectorController, "Controller is not a sector controller: ", Controller == null ? "null" : Controller.GetType().FullName);
				Vector2 v2 = MetaUtils.SectorToUserCoord(Pos, rr.width, rr.height);
				return StringUtil.EmptyStringBuilder.Append(MapId).Append(',').Append((int)v2.x).Append(',').Append((int)v2.y).ToString();
			}
		}
		
		// public static methods  -----------------------------------------------
		// constructor  ---------------------------------------------------------
		// member methods  ------------------------------------------------------
		public virtual void Init(MetaController controller, string contextStr) {
			// The controller is stored before anything else because MapId, Comms and battle
			// registration go through it. The context must exist before the key writes below and
			// before the ActivityState setter, which also writes to it.
			mController = controller;
			SetContext(contextStr);
            CurrentContext["allianceStance"] = -1;
            CurrentContext["hasfocus"] = 0;
			CurrentContext["activity.type"] = ACTIVITY_IDLE;
			ActivityState = ACTIVITY_IDLE;
            RootView root = Singleton<RootView>.Inst;
            // These subscriptions are the ones Dispose removes; each Init adds one more handler
            // per event.
            root.AllianceControl.OnRelationUpdate += OnAllianceRelationsUpdated;
            root.AllianceControl.OnRelationRemoved += OnAllianceRelationsRemoved;
            root.SocialFriendsController.OnFriendshipAdded += onFriendshipChanged;
            root.SocialFriendsController.OnFriendshipChanged += onFriendshipChanged;
		}
		
		// ObjectController overrides  ------------------------------------------
		public override void Dispose() {
			// Stops the timer and scheduler updates first, then unsubscribes only from controllers
			// that still exist, and finally hands over to the base class.
			this.SafeUnRegisterProcess(ref mTimerProcess);
			UnRegisterForUpdate();
            RootView root = Singleton<RootView>.Inst;
            if (root.AllianceControl != null) {
				root.AllianceControl.OnRelationUpdate -= OnAllianceRelationsUpdated;
                root.AllianceControl.OnRelationRemoved -= OnAllianceRelationsRemoved;
            }
            if (root.SocialFriendsController != null) {
                root.SocialFriendsController.OnFriendshipAdded -= onFriendshipChanged;
                root.SocialFriendsController.OnFriendshipChanged -= onFriendshipChanged;
            }
			base.Dispose();
		}

        public void onFriendshipChanged(SocialFriendship frnd) {
            // Only friendships whose player id matches this object's owner trigger a relation
            // refresh.
            if (frnd.PlayerId == PlayerId && OnUpdateRelation != null)
                OnUpdateRelation();
        }

		public void UpdateLeaderBoardScoreContext() {
			// Skipped for the local player's own objects, and when there is no context to write
			// to.
			if (IsOwnedByLocalPlayer||CurrentContext==null) return;
			Context lbrt = Context.Root.Get("/instances.base.PlayerInfo");
			Context vals = Context.Root.Get("/global.vars");
			if (vals == null||lbrt==null) {
				log.Error("Unable to find ", vals==null?"global data":"player info" ," when updating leader board score");
				return;
			}
			int lbdisable;
			// If the lbDisabled key exists at all, the potential gain is forced to 0 regardless of
			// its value.
			if (lbrt.TryGetValue("lbDisabled",out lbdisable)) {
				CurrentContext[CONTEXT_LEADERBOARD_POTENTIAL_GAIN]=0;
				return;
			}
			
			// 1/(exponent^((score-lbScore)/A)+1), scaled by K
			float x;
			lbrt.TryGetValue("lbScore",out x);
			float y;
			vals.TryGetValue("leaderBoardA", out y);
			float k;
			vals.TryGetValue("leaderBoardK",out k);
			float exp;
			vals.TryGetValue("leaderBoardExponent",out exp);
			float diff=Score-x;
            // Logistic curve: with exponent 10, A 200, K 50, score 1200 and lbScore 1000, the
            // power is 10^1 = 10, p = 1/11 ≈ 0.091, and the gain is (int)(50 × 0.909) = 45. Equal
            // scores give p = 0.5, so half of K.
            float p = 1f / (Mathf.Pow(exp, diff / y) + 1f);
			int a=(int)(k*(1d-p));
			CurrentContext[CONTEXT_LEADERBOARD_POTENTIAL_GAIN]=a;
		}

		public override bool Dispatch(string[] tokens) {
			// check for messages of type
			switch(tokens[0]) {
			case "p": // move message
				// Message fields start at tokens[2]; tokens[1] is not read by these handlers.
				ResponseOnInstanceMoved(Int32.Parse(tokens[2]), Int32.Parse(tokens[3]));
				return true;
			case "r": // remove message
				// A remove message without a reason field is reported with the reason "Unknown".
				ResponseOnRemove(tokens.Length > 2 ? tokens[2] : "Unknown");
				return true;
			case "i": // idle message
				ResponseOnInstanceIdle(Int32.Parse(tokens[2]), Int32.Parse(tokens[3]));
				return true;
			case "ac": // const attr message 
                ResponseOnConstAttr(tokens);
				// Set after the subclass has parsed the attributes, so OnConstVarsLoaded listeners
				// see the filled-in values.
				ConstVarsLoaded = true;
				return true;
			case "av": // var attr message
				ResponseOnVarAttr(tokens);
				return true;
			case "ba": // battle message
				ResponseOnBattle(tokens[2], false);
				return true;
			case "bj": // battle join message
				// Reads tokens 2 to 5 and token 8; tokens 6 and 7 are skipped.
				ResponseOnBattleCreated(tokens[2], tokens[3], float.Parse(tokens[4], System.Globalization.CultureInfo.InvariantCulture), int.Parse(tokens[5]), int.Parse(tokens[8]));
				return true;
			case "bc": // battle cancel message
				ResponseOnBattleCancelled(tokens[2]);
				return true;
			case "br": // battle result message
				ResponseOnBattleResolved(tokens[2], tokens[3]);
				return true;
			case "sc": // score message
				ResponseOnScoreChanged(tokens[2]);
				return true;		
			case "bar": // battle assistance result
				ResponseOnBattleAssistanceResult(tokens);
				return true;
			case "casr": // can assist result
				ResponseOnCanAssistResult(tokens);
				return true;
			}
			
			// Unknown types return false so the caller or a subclass can try another handler.
			return false;
		}
		
		protected virtual void ResponseOnRemove(string reason) {
			// Listeners are told about the removal before Dispose tears the object down.
			if (OnRemove != null) OnRemove(reason);
			Dispose();
		}

		///<summary>
		///Constant attributes are encoded on controller creation. Const variables do not need to change and do not have a full path.
		///See MetaController.CreateController.
		///</summary>
		protected virtual void ResponseOnConstAttr(String[] tokens) {
		}

		/// <summary>
		/// Class managed variables come as [key, value, key, value, ...].
		/// They usually examine fields and set appropriate values in the current context.
		/// </summary>
		protected virtual void ResponseOnVarAttr(String[] tokens) {
		}
		protected virtual void ResponseOnInstanceMoved(int x, int y) {
			Pos = new Vector2(x, y);
		}
		
		protected virtual void ResponseOnInstanceIdle(int x, int y) {
			Pos = new Vector2(x, y);
		}
		
		protected virtual void ResponseOnBattle(string battleId, bool joinable) {
			// Register ourselves with the controller
			Controller.RegisterBattle(battleId, this);

			mBattleId = battleId;
			// Setting the activity fires a "none" battle state first; "pending" is written and
			// fired afterwards, so it is the state that sticks.
			ActivityState = ACTIVITY_BATTLE;
			CurrentContext[ACTIVITY_BATTLE_STATE] = BATTLE_PENDING;
			FireBattleStateChangeEvent(BATTLE_PENDING);
		}

		protected virtual void ResponseOnBattleCreated(string battleId, string battleServerId, float rem, int isBasebattle, int isLeader) {
			// Register ourselves with the controller
			Controller.RegisterBattle(battleId, this);
			ResponseOnBattle(battleId, true);
			mBattleServerId = battleServerId;
			mIsBaseBattle = isBasebattle;
			mIsLeader = isLeader;
			// Looks up the battle's context by map and battle id; for example, map 3 and battle
			// "b9" give "instances.meta.3.b9".
			Context bctxt = Context.Root.Get("instances.meta." + MapId + "." + battleId);
			if (isLeader == 1) {
				if (IsOwnedByLocalPlayer || IsOwnedByEnemyPlayer) {
					// A player-owned leader stores a reference to its own context path in the
					// battle context, for example ">/instances.meta.3.42" for object 42.
					bctxt["coopLeader"] = ">/instances.meta." + MapId + "." + Id;
				}
			}
			// A positive remaining time means the battle has not begun yet; zero or less means it
			// is already running.
			string battleState = rem > 0 ? BATTLE_STARTING : BATTLE_STARTED;
			CurrentContext[ACTIVITY_BATTLE_STATE] = battleState;

            CombatController cc = RootView.Inst.CurrentController as CombatController;
            MetaFleetController mfc = this as MetaFleetController;

            if (cc != null && cc.IsPlayerSpectator() && mfc != null)
            {
                // A spectating player joins combat with this fleet when the current combat's
                // battle id contains this battle id.
                if (RootView.Inst.CombatParams.BattleId.Contains(battleId))
                {
                    FleetManager.Inst.JoinCombat(mfc);
                }
            }

			if (IsOwnedByLocalPlayer && IsInCoopBattle)
			{
				// Only a local player's co-op battle sets this session flag.
				ClientSettingsManager.Inst.SetSessionValue("atkc_popup", true);
			}
			FireBattleStateChangeEvent(battleState);
		}

		protected virtual void FireBattleStateChangeEvent(string battleState) {
			if (OnBattleStateChange != null) OnBattleStateChange(battleState);
			// Every battle-state change also refreshes the context menu state.
			TriggerContextMenuStateChange();
		}

		/// <summary>
		/// Unregisters using the stored battle id, not the id in the message. Afterwards,
		/// IsInBattle is false.
		/// </summary>
		protected virtual void ResponseOnBattleCancelled(string battleId) {
			// Unregister ourselves from the controller
			if (mBattleId != null)
				Controller.RegisterBattleRemoved(mBattleId, this);
			mBattleId = null;
			mBattleServerId = null;
			ActivityState = ACTIVITY_IDLE;
		}

		/// <summary>
		/// Clears battle data exactly as a cancellation does; the result string is not read here.
		/// </summary>
		protected virtual void ResponseOnBattleResolved(string battleId, string result) {
			// Unregister ourselves from the controller
			if (mBattleId != null)
				Controller.RegisterBattleRemoved(mBattleId, this);
			mBattleId = null;
			mBattleServerId = null;
			ActivityState = ACTIVITY_IDLE;
		}

		protected virtual void ResponseOnScoreChanged(string score) {
			int newScore;
			// Unparseable scores are ignored and the current score is kept.
			if (Int32.TryParse(score, out newScore)) Score = newScore;
		}

		protected virtual void ResponseOnBattleAssistanceResult(string[] tokens) {
			// Acts only when the message names the local user. Only code "-2" shows the "already
			// full" popup; any other code does nothing.
			if (tokens[4] == Singleton<Config>.Inst.USER_ID) {
				switch(tokens[3]) {
				case "-2":
					Singleton<GameEventManager>.Inst.AddPopupDialog("BATTLE_ASSIST_FAILED", "[/s.dialog_atkc_title]", "[/s.coopjoinfailed_alreadyfull]", GenericPopupDialogController.OkButtonSetup(GenericPopupDialogController.ButtonType.GenBlue),
					Call<GameObject>.Make((GameObject go) => { }),
					true, false,"UIAssets/Prefabs/UI/Popups/GenericPopupDialog.prefab");
					break;
				default:
					break;
				}
			}
		}

		protected virtual void ResponseOnCanAssistResult(string[] tokens) {
			// tokens[1] is the fleet's meta id. The popup only appears if that fleet is known to
			// the fleet manager and the result is zero or negative.
			string uidStr = tokens[1];
            if (uidStr==null) {
                return;
            }
            ProxyFleet pf = Singleton<FleetManager>.Inst.GetFleetFromMetaId(uidStr);
            if (pf != null) {
                int res= Int32.Parse(tokens[3]);
                if (res <= 0) {
					Singleton<GameEventManager>.Inst.AddPopupDialog("BATTLE_ASSIST_FAILED", "[/s.dialog_atkc_title]", "[/s.coopjoinfailed_notwhitelisted]", GenericPopupDialogController.OkButtonSetup(GenericPopupDialogController.ButtonType.GenBlue),
						Call<GameObject>.Make((GameObject go) => { }),
						true, false,"UIAssets/Prefabs/UI/Popups/GenericPopupDialog.prefab");
				}
            }
		}

		public void SetTimer(float time, float completed = 0, string contextString = "timer", int steps = 0) {
			// A non-positive time stops an existing timer after resetting it to zero, or else just
			// writes default data to the timer context.
			if (time <= 0) {
				if (mTimerProcess != null) {
					mTimerProcess.Reset(0, completed, false);
					this.SafeUnRegisterProcess(ref mTimerProcess);
				} else {
					ProgressProcess.WriteDefaultData(CurrentContext.Get(contextString));
				}
			} else { 
				if (mTimerProcess != null) {
					// A running timer is reset in place rather than replaced, so its process type
					// and step count stay as first created.
					mTimerProcess.Reset(time, completed, true);
				} else {
					Context tContext = CurrentContext.Get(contextString);
					// steps > 0 selects a discrete process; otherwise a seconds process is used.
					// Either kind is registered with the scheduler once, when created.
					if (steps>0) {
						DiscreteProgressProcess discreteProcess=new DiscreteProgressProcess();
						discreteProcess.Init(OnCompleteTimerCallback, time, completed, tContext, steps);
						mTimerProcess=discreteProcess;
					} else {
						SecondsProgressProcess process=new SecondsProgressProcess();
						process.Init(OnCompleteTimerCallback, time, completed, tContext);
						mTimerProcess = process;
					}
					Singleton<Scheduler>.Inst.Register(mTimerProcess);
				}
			}
		}
				
		private void OnCompleteTimerInternal() {
			// Cleared before the hook runs, so an override of OnCompleteTimer can call SetTimer to
			// start a fresh timer.
			mTimerProcess = null;
			OnCompleteTimer();
		}
		protected virtual void OnCompleteTimer() {
		}

		protected void RegisterForUpdate() {
			// The flag keeps this object from being registered with the scheduler twice.
			if (!mRegisteredForUpdate) {
				mRegisteredForUpdate = true;
				Singleton<Scheduler>.Inst.Register(this);
			}
		}

		protected void UnRegisterForUpdate() {
			if (mRegisteredForUpdate) {
				mRegisteredForUpdate = false;
				Singleton<Scheduler>.Inst.Unregister(this);
			}
		}

		#region ISchedule implementation
		public virtual bool OnUpdate(float dt) {
			return true;
		}
		public void OnDone() {
			// Clears the flag when the scheduler is done with this object, so RegisterForUpdate
			// can register it again.
			mRegisteredForUpdate = false;
		}

		#endregion

		public void OnAllianceRelationsRemoved(string id) {
			// Removing relations with this object's alliance resets the stance to neutral.
			if (id == AllianceId)
			{
                SetRelation(AllianceRelationsController.Stances.NEUTRAL);
                if (OnUpdateRelation != null)
					OnUpdateRelation();

			}
		}

		public void OnAllianceRelationsUpdated(AllianceRelationsController rel) {
			// Only updates about this object's alliance change its stance.
			if (rel.Target == AllianceId)
			{
                SetRelation(rel.Stance);
                if (OnUpdateRelation != null)
                    OnUpdateRelation();
			}
		}

		protected void SetRelation(AllianceRelationsController.Stances rel) {
			mRelation = rel;
            // The stance is stored both in the field and in context under "allianceStance", which
            // Init initialises to -1.
            CurrentContext["allianceStance"] = rel;
		}
	}
}
