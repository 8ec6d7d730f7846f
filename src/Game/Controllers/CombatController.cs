/*
 * Drives the client side of a server-run battle: Update takes queued battle states from the state
 * listener, each state moves a server clock forward, and ProcessState turns its player, spectator
 * and end data into participant records, context values and per-object controllers. The client
 * clock trails the server clock by a fixed lag. CalcTimeModifier stretches or shrinks it each
 * frame so that motion neither stalls nor overtakes, and ships, strikers and modules are then
 * ticked with that clock. Objects are created lazily by CreateCombatEntity the first time a state
 * names an id that FindObj cannot resolve. Init must run before states arrive, because
 * participant, countdown and spectator data are written into the instance and setup contexts,
 * which Dispose later clears.
 */
namespace Game.Controllers {
  using Combat;

  using Comms.Combat;

  using System;
  using System.Collections.Generic;
  using System.Text;

  using game.combat.comms;

  using global::Game.Controllers.Interfaces;

  using Lib.Core.Logging;
  using Lib.Core.Utils;
  using Lib.Engine.Entity;
  using Lib.Engine.GameData;
  using Lib.Engine.Graphics;
  using Lib.Engine.Graphics.Fx;

  using UnityEngine;

  /// <summary>
  /// This class servers as a combat controller.
  /// This class is its own controller, as it has greater lifetime than objects such as ships, and relies
  /// on different data.
  /// However, controllers can be registered as child controllers to it
  /// </summary>
  public class CombatController : GameController {

    /// <summary>
    /// Values are numbered from zero in declaration order: stasis 0, weapons off 1, shields off 2.
    /// </summary>
    public enum STATUS_MODIFIERS {
      DEBUFF_STASIS = 0,
      DEBUFF_WEAPONS_OFF,
      DEBUFF_SHIELDS_OFF
    }

    public static float STATUS_MODIFIER_NO_TIME = -1.0f;
    /// <summary>
    /// Pairs a status type name with its total and remaining time; the constructor copies its three
    /// arguments into the fields in that order.
    /// </summary>
    public struct StatusModifier {
      public string type;
      public float totalTime;
      public float remainingTime;

      public StatusModifier( string t, float total, float remain ) {
        this.type = t;
        this.totalTime = total;
        this.remainingTime = remain;
      }
    }

    /// <summary>
    /// Raised through TriggerNewObjectCallback once per created ship, module, component, striker or
    /// beam controller, after its first state has been applied wherever the creating method applies
    /// one.
    /// </summary>
    public event Action<CombatObjectController> OnNewObject;

    private static Lib.Core.Logging.Logger log = Log.GetLoggerForClass( typeof( CombatController ) );
    /// <summary>
    /// Any non-zero value turns on per-frame and per-state timing logs in CalcTimeModifier, Update
    /// and ProcessBattleState.
    /// </summary>
    private static int DEBUG = 0;
    public const string BATTLE_INSTANCE_CONTEXT_STR = "instances.combat";
    /// <summary>
    /// Participant infos are stored under this path followed by their slot index, e.g.
    /// instances.combat.participants.2 for the third slot.
    /// </summary>
    public const string BATTLE_PARTICIPANT_CONTEXT_STR = BATTLE_INSTANCE_CONTEXT_STR + ".participants";
    public const string BATTLE_SETUP_DATA_CONTEXT_STR = "instances.combat.setup";
    /// <summary>
    /// Resolves to instances.combat.mods; Init fetches or creates a ContextList here, and
    /// AlienTargetSetup adds a jam entry to it.
    /// </summary>
    public const string BATTLE_MODIFIERS_DATA_CONTEXT_STR = BATTLE_INSTANCE_CONTEXT_STR + ".mods";

    /// <summary>
    /// Kind names registered in RegisterTypes and passed as kindOverride, so CreateCombatEntity
    /// picks these controllers whatever tag the type context holds.
    /// </summary>
    protected const string KIND_COMBAT_SHIP = "CombatShip";
    protected const string KIND_SHIP_COMPONENT = "CombatShipComponent";
    protected const string KIND_BEAM_WEAPON_COMPONENT = "CombatBeamWeapon";
    protected const string KIND_STRIKERS_WEAPON_COMPONENT = "CombatStrikersWeapon";

    /// <summary>
    /// The server sends 5 updates per sec. Between every update, client interpolates motion of objects
    /// determined by the update. The client stays this far behind the server time.
    /// </summary>
    protected readonly uint sClientLagDT = 200; // milliseconds

    /// This is the maximum amount of time the client will let things become queued without
    /// catching it up.
    protected const uint MAX_QUEUED_TIME = 1000; // milliseconds

    /// <summary>
    /// If a single frame advances further than this, projectiles that would land within the
    /// skipped time are not spawned.
    /// </summary>
    protected const uint FILTER_PROJECTILES_TIME = 3000; // milliseconds

    /// <summary>
    /// Time without new battle data after which a connection issue is reported.
    /// </summary>
    protected const long BATTLE_NETWORK_WARNING = 2100;        // milliseconds

    /// <summary>
    /// Voice slot given to the player's own alliance flagship; it lies outside the 1 to 6 range
    /// that ordinary own ships cycle through.
    /// </summary>
    private const int FLAGSHIP_VOICE_ACTOR_INDEX = 14;
    /// <summary>
    /// Sizes the join countdown arrays and bounds the countdown loop in Update; AddAllyParticipant
    /// is only called for slot indices above this limit minus 2, which is slot 2.
    /// </summary>
    private const int COMBAT_PARTICIPANT_LIMIT = 3;

    /// <summary>
    /// Gets the total battle duration time
    /// </summary>
    /// <value>The total duration of the battle, time in milliseconds</value>
    public float BattleDuration { get { return mBattleDuration; } }

    public string BattleLog { get { return mBattleLog; } }

    /// <summary>
    /// Filled in ProcessFleetStates from the player state of each newly created ship, own side at
    /// index 0 and other side at index 1; null until a ship of that side has been created.
    /// </summary>
    public List<CombatModifier> OwnModifiersStates { get { return mModifiersArray[ 0 ]; } }

    public List<CombatModifier> EnemyModifiersStates { get { return mModifiersArray[ 1 ]; } }

    /// <summary>
    /// When true, Update skips the queue jump and projectile filtering and always scales time
    /// through GetDeltaTime, the bad-connection check reports nothing, and battle duration from
    /// full states is ignored.
    /// </summary>
    public virtual bool IsReplay { get { return false; } }

    #region Protected Member Variables

    /// <summary>
    /// mRemFrameTime is reset to this value whenever ProcessNextBattleState consumes server time;
    /// GetDeltaTime then counts it down by each frame's milliseconds.
    /// </summary>
    protected int mServerFrameDT = 200; //1000/5server frames rate. 
    /// <summary>
    /// Scale applied to real frame time by GetDeltaTime; CalcTimeModifier sets it each frame to a
    /// value between 0 and 10.
    /// </summary>
    protected float mTimeModifier = 1f;
    protected Context mBattleInstancesContext;

    /// <summary>
    /// Battle setup data context
    /// </summary>
    protected Context mBattleSetupContext;
    protected ContextList mBattleModContext;
    /// <summary>
    /// Ships' weighted average position from the full state, set only when both coordinates are
    /// given.
    /// </summary>
    protected Vector2 mServerWeightedAverage = Vector2.zero;

    /// <summary>
    /// Countdown before the battle, in milliseconds: -1 until a full state supplies one, then
    /// decremented by real frame time in Update and clamped at 0.
    /// </summary>
    protected float mBattleStartCountdownTimer = -1.0f;
    /// <summary>
    /// Remaining battle time, copied from each state that carries battleTime; while both this and
    /// the countdown are below 0, a regular state moves CurrentState to Begun.
    /// </summary>
    protected float mBattleRemainingTimer = -1.0f;
    /// <summary>
    /// Cleared when the full state gives neither a battle radius nor an escape radius.
    /// </summary>
    protected bool mShowBattleRadius = true;
    protected float mBattleDuration = -1.0f;
    /// <summary>
    /// Both counts stay -1 until the first full state, which resets them to 0 and adds the ship and
    /// module counts of every player state; ships of later joiners are added in ProcessState.
    /// </summary>
    protected int mTotalShipsToLoad = -1;
    protected int mTotalModulesToLoad = -1;

    /// <summary>
    /// Combat controller interfacing with Battle Socket Connection
    /// </summary>
    protected IBattleComms mBattleComms;

    /// <summary>
    /// Battle state callback interface
    /// </summary>
    protected IBattleStateListener mBattleStateListener;

    /// <summary>
    /// Incremented once per Update call; mNumBattleStatesReceived counts every processed state
    /// except ping responses.
    /// </summary>
    protected uint mFrameNum = 0;
    protected uint mNumBattleStatesReceived = 0;

    // Server time in milliseconds of next update to be processed
    protected uint mServerTime = 0;
    /// <summary>
    /// Client time in milliseconds of when it is.
    /// </summary>
    protected uint mClientTime = 0;

    /// <summary>
    /// mCombatRealTime accumulates real milliseconds only once server time is non-zero, while
    /// mTimeFromStart accumulates from the first Update; ships of joining participants are ticked
    /// with the latter.
    /// </summary>
    protected uint mCombatRealTime = 0;
    protected uint mTimeFromStart = 0;
    /// <summary>
    /// Milliseconds of the latest server frame not yet played out; it goes negative when no server
    /// time is consumed for longer than its budget, which CalcTimeModifier treats as falling
    /// behind.
    /// </summary>
    protected int mRemFrameTime = 0;

    // External Frame Delta Times for filtering
    protected uint mSkipProjectilesTime = 0;
    /// <summary>
    /// Per-frame counters, reset in Update and incremented by ProcessProjectileStates.
    /// </summary>
    protected uint mSkippedProjectiles = 0;
    protected uint mProcessedProjectiles = 0;

    protected CombatState mCurrentState;
    protected CombatType mCombatType;
    protected bool mCanEscape;
    public CombatState CurrentState {
      get { return mCurrentState; }
      // Setting the same value does nothing, so OnChangeState fires only on a real change, after
      // the new value is stored.
      private set {
        if( mCurrentState == value )
          return;

        log.Info( "Entered Combat State: ", System.Enum.GetName( typeof( CombatState ), value ) );
        mCurrentState = value;

        if( OnChangeState != null ) {
          OnChangeState( mCurrentState );
        }
      }
    }

    /// <summary>
    /// The participants.
    /// </summary>
    protected CombatBattleParticipantInfo[] mParticipants = new CombatBattleParticipantInfo[3];
    public event Action<CombatState> OnChangeState;

    /// <summary>
    /// Filled by CreateCombatEntity for ships, modules and beams, and by ProcessStrikerStates for
    /// strikers; Clear swaps in new lists, so lists already handed out through Ships or Modules
    /// keep their old entries.
    /// </summary>
    protected List<CombatShipController> mShips = new List<CombatShipController>();
    protected List<CombatModuleController> mModules = new List<CombatModuleController>();
    protected List<CombatBeamWeaponController> mBeamWeapons = new List<CombatBeamWeaponController>();
    protected List<CombatStrickerController> mStrikers = new List<CombatStrickerController>();

    /// <summary>
    /// UTC time in milliseconds of the last processed battle state.
    /// </summary>
    protected long mLastBattleTimestamp = OSTime.GetUTCTimeMilli();

    /// <summary>
    /// Battle booleans. Determines Values from the Battle State.
    /// </summary>
    protected bool mHasReceivedBattleEnd;
    protected bool mHasReceivedFullState;

    protected float mBattleRadius;
    protected int mModuleUserId;		//The user who owns the combat modules
    /// <summary>
    /// Set once the player's own state carries a battle outcome; while set, IsBadInernetConnection
    /// reports no issue.
    /// </summary>
    protected bool mBattleOutcomeRecieved;
    protected int mBattleOutcome;

    private string mBattleLog;
    /// <summary>
    /// UTC milliseconds of the last connection warning; together with mBadInternetShown it limits
    /// the warning log to one per stretch of bad connection, at least BATTLE_NETWORK_WARNING apart.
    /// </summary>
    protected long mLastBattleTimeWarning = 0;
    private bool mBadInternetShown = false;
    /// <summary>
    /// Side of the local player, taken from its own player state when not spectating; it stays 0
    /// for spectators, and IsFriendlySide treats 0 as having no side.
    /// </summary>
    private uint mSide;
    /// <summary>
    /// Starts true and is replaced in Init by the view's combat parameters; it decides slot
    /// placement in AddPlayerIdToCombat.
    /// </summary>
    private bool mIsSpectator = true;

    /// <summary>
    /// Next voice slot for ordinary own ships, cycling 1, 2, ..., 6, 1.
    /// </summary>
    protected int mVoiceActorCounter = 1;
    /// <summary>
    /// Join countdown per participant slot, in milliseconds; a value above 0 means that slot's
    /// ships are still joining and run on real time in Update.
    /// </summary>
    private float[] mParticipantsJoinTime = new float[COMBAT_PARTICIPANT_LIMIT];
    /// <summary>
    /// Used to block multiple setting of participant join time.
    /// </summary>
    private bool[] mParticipantsJoinTimeSet = new bool[COMBAT_PARTICIPANT_LIMIT];

    public bool BattleOutcomeRecieved { get { return mBattleOutcomeRecieved; } set { mBattleOutcomeRecieved = value; } }

    #endregion

    #region Initialization and Disposal

    public CombatController( IBattleComms battleComms, IBattleStateListener stateListener ) {
      mBattleComms = battleComms;
      mBattleStateListener = stateListener;
      // Runs here so that kinds are mapped before any state can create controllers.
      RegisterTypes();
    }

    public override void Init() {
      base.Init();
      mBattleInstancesContext = Context.Root.Get( BATTLE_INSTANCE_CONTEXT_STR );

      mBattleSetupContext = Context.Root.Get( BATTLE_SETUP_DATA_CONTEXT_STR );
      // Setup flags start as a fleet-versus-fleet battle with no base defence; the first full
      // state lowers isFvF for fleet-versus-base and raises isBaseDef when the player defends a
      // base.
      mBattleSetupContext[ "isReplay" ] = IsReplay ? 1 : 0;
      mBattleSetupContext[ "isPlaying" ] = 1;
      mBattleSetupContext[ "isComplete" ] = 0;
      mBattleSetupContext[ "isFvF" ] = 1;
      mBattleSetupContext[ "isBaseDef" ] = 0;
      mBattleSetupContext[ "isSpectator" ] = Singleton<global::Game.Entity.RootView>.Inst.CombatParams.IsSpectator ? 1 : 0;
      mBattleOutcomeRecieved = false;
      // The factory creates an empty ContextList only when nothing exists at the mods path yet.
      mBattleModContext = Context.Root.Get( BATTLE_MODIFIERS_DATA_CONTEXT_STR, () => { return new ContextList(); } );

      InternetStatusComponent.CombatIssue = false;
      mBattleInstancesContext[ "weapChargeRem" ] = 0;
      mBattleInstancesContext[ "spectatorCount" ] = 0;
      // Read here rather than in the constructor, so spectator placement in AddPlayerIdToCombat
      // relies on Init running before the first state.
      mIsSpectator = Singleton<global::Game.Entity.RootView>.Inst.CombatParams.IsSpectator;
      Context.Root[ CombatStarsGroup.NumStarsContextString ] = 0;
    }

    public override void Dispose() {
      base.Dispose();
      InternetStatusComponent.CombatIssue = false;

      //Cleanup the participant context if we were playing out a battle.
      Context.Root.ClearData( BATTLE_PARTICIPANT_CONTEXT_STR );

      //Cleanup the instance context since we no-longer have a controller handling it.
      Context.Root.ClearData( BATTLE_INSTANCE_CONTEXT_STR );

      // After this, calls that write join times or spectator counts have no instance context, so
      // they need Init to have run and Dispose not yet.
      mBattleInstancesContext = null;
      mBattleSetupContext = null;
    }

    public void DisposeDebug() { }

    /// <summary>
    /// Clear this instance.
    /// </summary>
    protected override void Clear() {
      base.Clear();
      // Participant slots are nulled, but join times, side and timers are left as they are.
      for( int c = 0; c < mParticipants.Length; ++c ) {
        mParticipants[ c ] = null;
      }
      mShips = new List<CombatShipController>();
      mModules = new List<CombatModuleController>();
      mBeamWeapons = new List<CombatBeamWeaponController>();
      mStrikers = new List<CombatStrickerController>();

      // Lets the next full state run the one-time setup in ProcessState again.
      mHasReceivedFullState = false;
    }

    /// <summary>
    /// Registers the types of ObjectControllers we create.
    /// </summary>
    private void RegisterTypes() {
      // Register types
      SetDefaultType<CombatObjectController>();
      // Every module tag maps to the module controller; the kinds below then map outpost, bonus
      // node, component and weapon tags to their controllers.
      RegisterMultiple<CombatModuleController>( BaseController.MODULE_TAGS_ALL );

      Register<CombatOutpostModuleController>( "Outpost", false );
      Register<CombatBonusNodeController>( "BonusNode", false );

      // Both component kinds share one controller, as do both weapon kinds.
      Register<CombatComponentController>( "Component", false );
      Register<CombatComponentController>( "PersistentComponent", false );

      Register<CombatTurretComponentController>( "PersistentWeapon", false );
      Register<CombatTurretComponentController>( "Weapon", false );

      Register<CombatShipController>( KIND_COMBAT_SHIP, false );
      Register<CombatShipComponentController>( KIND_SHIP_COMPONENT, false );
      Register<CombatBeamWeaponController>( KIND_BEAM_WEAPON_COMPONENT, false );
      Register<CombatStrickerController>( KIND_STRIKERS_WEAPON_COMPONENT, false );
    }

    /// <summary>
    /// Calculates the time modifier used to scale the client's progress so it
    /// keeps up with the server time without overtaking it.
    /// </summary>
    private void CalcTimeModifier( float currModifier, int dtMilliSeconds ) {
      // framedRemTime is what is left of the latest server frame; clientRemTime is how far client
      // time trails server time.
      int framedRemTime = mRemFrameTime;
      int clientRemTime = (int)( mServerTime - mClientTime );

      if( DEBUG != 0 ) {
        log.Info( Time.time + " dt " + dtMilliSeconds + " " + currModifier +
         " remT " + mRemFrameTime + " clientRemT " + clientRemTime );
      }

      // if the client gets too far ahead of the server, do not progress it.
      const float SLOW_LIMIT = 0.5f;
      const float FAST_LIMIT = 10.0f;
      // With the 200 ms lag: clientRemTime 100 gives 0.5, 50 gives 0.25, which is raised to 0.5,
      // and 0 or less freezes the world at 0.
      if( clientRemTime <= 0 ) {
        //we have no remaining server time to catch up to, dont tick our world.
        mTimeModifier = 0.0f;
      } else if( clientRemTime < sClientLagDT ) {
        //catch up to server
        mTimeModifier = clientRemTime / (float)sClientLagDT;
        if( mTimeModifier < SLOW_LIMIT ) {
          mTimeModifier = SLOW_LIMIT;
        }
      } else if( framedRemTime + sClientLagDT <= 1 || clientRemTime / ( (float)framedRemTime + sClientLagDT ) > FAST_LIMIT ) {
        // Reached when the frame budget plus lag is at most 1 ms, e.g. framedRemTime -250, or when
        // the ratio exceeds 10, e.g. clientRemTime 2500 with framedRemTime 0 gives 12.5.
        mTimeModifier = FAST_LIMIT; // Speed up like crazy
      } else if( framedRemTime < 0 && clientRemTime < 2 * sClientLagDT ) {
        // For clientRemTime 350 and framedRemTime -50 the ratio is 350/150, about 2.3, which is
        // below the fast limit, so this branch keeps normal speed.
        mTimeModifier = 1.0f;
      } else {
        // Otherwise the client plays its backlog over the frame budget plus lag: clientRemTime 300
        // with framedRemTime 100 gives 300/300 = 1.0.
        mTimeModifier = (float)clientRemTime / ( (float)framedRemTime + sClientLagDT );
      }
    }

    /// <summary>
    /// Modifies the delta-time by the time-modifier.
    /// </summary>
    protected virtual uint GetDeltaTime( float dt ) {
      int dtMilliSeconds = ( (int)( dt * 1000 ) );

      // Until the first state sets server time, the real frame time is returned unscaled.
      if( mServerTime == 0 ) {
        return (uint)dtMilliSeconds;
      }

      // The modifier is computed from the budget before this frame is subtracted. Example: dt
      // 0.016 s is 16 ms; with a modifier of 0.5 the result is 8 ms.
      CalcTimeModifier( 1.0f, dtMilliSeconds );
      mRemFrameTime -= dtMilliSeconds;
      return (uint)( dt * mTimeModifier * 1000 );
    }

    #endregion

    #region Public Member Variables

    /// <summary>
    /// Gets the current context.
    /// </summary>
    public override Context CurrentContext {
      get {
        return mBattleInstancesContext;
      }
    }

    public override string ControllerTypeName {
      get {
        return "CombatController";
      }
    }

    public int TotalShipsToLoad { get { return this.mTotalShipsToLoad; } }

    public bool EnemyIsAlien { get { return mEnemyIsAlien; } }
    public bool EnemyIsAlienBase { get { return mEnemyIsAlienBase; } }
    public bool SectorIsAlien { get { return mSectorIsAlien; } }

    /// <summary>
    /// The combat networking comms proxy.
    /// </summary>
    public IBattleComms Comms {
      get { return mBattleComms; }
    }

    public IBattleStateListener BattleStateListener {
      get { return mBattleStateListener; }
    }

    public CombatType BattleType {
      get { return mCombatType; }
    }

    public bool CanEscape {
      get {
        return mCanEscape;
      }
    }

    public bool HasReceivedFullState {
      get {
        return mHasReceivedFullState;
      }
    }

    public float BattleStartCountdownTimer {
      get {
        return mBattleStartCountdownTimer;
      }
    }

    public float BattleRemainingTimer {
      get {
        return mBattleRemainingTimer;
      }
    }

    public bool ShowBattleRadius {
      get { return mShowBattleRadius; }
    }

    public float BattleRadius {
      get {
        return mBattleRadius;
      }
    }

    public int BaseOwner {
      get {
        return mModuleUserId;
      }
    }

    public int BattleOutcome {
      get {
        return mBattleOutcome;
      }
    }

    public List<CombatShipController> Ships {
      get {
        return mShips;
      }
    }

    public List<CombatModuleController> Modules {
      get {
        return mModules;
      }
    }

    #endregion

    #region Main Update

    public Vector2 ServerWeightedAverage {
      get {
        return mServerWeightedAverage;
      }
    }

    public bool IsVsPlayer {
      get {
        // Returns true when no slot holds an id below 1000, including when every slot is still
        // empty.
        foreach( CombatBattleParticipantInfo particip in mParticipants ) {
          // user ids below 1000 belong to bots
          if( particip != null && particip.UserId < 1000 )
            return false;
        }

        return true;
      }
    }

    /// <summary>
    /// Processes queued battle states until the given amount of server time has been consumed.
    /// </summary>
    protected virtual void ProcessNextBattleState( float dt, uint dtMilliSeconds ) {
      // Refreshing mLastBattleTimestamp whenever states are waiting keeps the elapsed time in the
      // warning log measured from the last batch.
      if( mBattleStateListener != null && mBattleStateListener.NumQueuedStates > 0 ) {
        mLastBattleTimestamp = OSTime.GetUTCTimeMilli();
        int processedTime = 0;
        // Each iteration consumes one state and adds the server time it advanced; pings add 0. The
        // loop stops at the end state or once dtMilliSeconds is reached, which the last state may
        // overshoot.
        while( mBattleStateListener.NumQueuedStates > 0 && CurrentState != CombatState.End && processedTime < dtMilliSeconds ) {
          game.combat.comms.BattleState state = mBattleStateListener.NextBattleState;
          processedTime += ProcessBattleState( state );
        }

        if( processedTime > 0 ) {
          // A new frame budget starts only when some server time was consumed; GetDeltaTime reads
          // it if it runs later in the same Update.
          mRemFrameTime = mServerFrameDT;
        }
      }
    }

    protected virtual bool IsBadInernetConnection( long currentUTCTimeMillis ) {
      // Reports trouble only during live, non-replay play after the countdown, with nothing queued
      // or buffered and no socket data for more than BATTLE_NETWORK_WARNING. Example: last message
      // at 10000 ms and now 12200 ms gives 12200 > 12100, so the result is true.
      return !mBattleOutcomeRecieved && !IsReplay && mBattleStartCountdownTimer <= 0.0f
        && CurrentState != CombatState.End && !mHasReceivedBattleEnd
        && mBattleStateListener != null && mBattleStateListener.NumQueuedStates <= 0
        && mBattleStateListener.NumStatesInSocketBuffer <= 0
        && currentUTCTimeMillis > mBattleStateListener.LastMessageTimestamp + BATTLE_NETWORK_WARNING;
    }

    public virtual void Update( float deltaTime ) {
      ++mFrameNum;
      float dt = deltaTime;
      // A negative frame time is logged and treated as 0, so the unsigned millisecond values below
      // stay meaningful.
      if( dt < 0.0f ) {
        log.Error( "Combat controller: negative dt ", dt );
        dt = 0.0f;
      }

      uint realDtMilliSeconds = (uint)( dt * 1000 );
      uint clientDtMilliSeconds = realDtMilliSeconds;

      long now = OSTime.GetUTCTimeMilli();
      if( IsBadInernetConnection( now ) ) {
        InternetStatusComponent.CombatIssue = true;
        // The warning is logged once per bad stretch, because mBadInternetShown is cleared only
        // when the connection check passes again.
        if( !mBadInternetShown && now > mLastBattleTimeWarning + BATTLE_NETWORK_WARNING ) {
          mLastBattleTimeWarning = now;
          mBadInternetShown = true;
          log.Warn( "Haven't recieved a new battle state for ", now - mLastBattleTimestamp,
            "ms.\nCurrent UTC Millis: ", now,
            "\nUTC millis of last data to socket: ", mBattleStateListener.LastMessageTimestamp,
            "\nTime of last processed battle time: ", mLastBattleTimestamp,
            "\nNumber of Queue Battle States: ", mBattleStateListener.NumQueuedStates );
        }
      } else {
        InternetStatusComponent.CombatIssue = false;
        mBadInternetShown = false;
      }

      bool isReplay = IsReplay;
      // With more than two queued states, if they span over MAX_QUEUED_TIME plus this frame, the
      // frame is stretched. Example: 1500 ms queued with a 16 ms frame exceeds 1016, so
      // realDtMilliSeconds becomes 500 and the queue shrinks to about 1000 ms.
      if( !IsReplay && mBattleStateListener != null && mBattleStateListener.NumQueuedStates > 2 ) {
        // Too much queued, jump ahead so that at most MAX_QUEUED_TIME remains queued
        uint queuedTime = mBattleStateListener.CalculateQueuedTime( mServerTime );
        if( queuedTime > MAX_QUEUED_TIME + realDtMilliSeconds ) {
          realDtMilliSeconds = queuedTime - MAX_QUEUED_TIME;
          clientDtMilliSeconds = realDtMilliSeconds;
        }
      }

      // Only a frame longer than FILTER_PROJECTILES_TIME sets a threshold, equal to server time
      // plus the frame; otherwise it is 0. Example: server time 10000 and a 3500 ms jump give
      // 13500.
      mSkipProjectilesTime = !isReplay && realDtMilliSeconds > FILTER_PROJECTILES_TIME ? mServerTime + realDtMilliSeconds : 0;
      mSkippedProjectiles = 0;
      mProcessedProjectiles = 0;

      ProcessNextBattleState( dt, realDtMilliSeconds );

      // After a frame of 1000 ms or more, the client advances by the same real amount instead of
      // the scaled time, and the frame budget is not counted down.
      if( isReplay || realDtMilliSeconds < MAX_QUEUED_TIME ) {
        clientDtMilliSeconds = GetDeltaTime( dt );
      }

      // Once the end state is reached, no objects are ticked, but the connection check above has
      // still run.
      if( CurrentState == CombatState.End ) {
        return;
      }

      if( mServerTime > 0 ) {
        mClientTime += clientDtMilliSeconds;
        // Client time may not run more than the lag past server time; if it does, it snaps back to
        // server time itself, not to server time plus lag.
        if( mClientTime > mServerTime + sClientLagDT ) {
          mClientTime = mServerTime;
        }
        mCombatRealTime += realDtMilliSeconds;
      }
      mTimeFromStart += realDtMilliSeconds;

      if( DEBUG != 0 ) {
        log.Info( "Update dt ", dt, ". Time client ", mClientTime, ", real ", mCombatRealTime, ", server ", mServerTime );
      }

      if( mShips != null ) {
        int shipCount = mShips.Count;
        for( int ii = 0; ii < shipCount; ++ii ) {
          if( mShips[ ii ] != null ) {
            // Ships of participants still joining run on real time
            if( mShips[ ii ].ParticipantIndex >= 0 && mParticipantsJoinTime[ mShips[ ii ].ParticipantIndex ] > 0.0f ) {
              mShips[ ii ].Update( mTimeFromStart, realDtMilliSeconds );
            } else {
              mShips[ ii ].Update( mClientTime, clientDtMilliSeconds );
            }
          }
        }
      }

      // Strikers and modules always run on client time.
      foreach( CombatStrickerController striker in mStrikers ) {
        striker.Update( mClientTime, clientDtMilliSeconds );
      }

      if( mModules != null ) {
        for( int ii = 0; ii < mModules.Count; ++ii ) {
          if( mModules[ ii ] != null ) {
            mModules[ ii ].Update( mClientTime, clientDtMilliSeconds );
          }
        }
      }

      if( mParticipants != null ) {
        int participantCount = mParticipants.Length;
        for( int ii = 0; ii < participantCount; ++ii ) {
          if( mParticipants[ ii ] != null ) {
            mParticipants[ ii ].UpdateHealth();
          }
        }
      }

      // The countdown ticks in real milliseconds; refreshing mLastBattleTimestamp keeps the
      // countdown out of the elapsed time shown in the warning log.
      if( mBattleStartCountdownTimer > 0.0f ) {
        mLastBattleTimestamp = OSTime.GetUTCTimeMilli();
        mBattleStartCountdownTimer -= realDtMilliSeconds;
        if( mBattleStartCountdownTimer < 0.0f ) {
          mBattleStartCountdownTimer = 0.0f;
        }
      }

      CombatView combatView = Singleton<global::Game.Entity.RootView>.Inst.CurrentView as CombatView;
      for( int ii = 0; ii < COMBAT_PARTICIPANT_LIMIT; ++ii ) {
        // Join countdowns tick down in real milliseconds and publish the remaining seconds. When
        // one reaches 0 it is pinned at 0, the local player is told its countdown ended and the
        // slot's highlight is removed. This reads mParticipants[ii].UserId, so a slot with a
        // running countdown must be filled.
        if( mParticipantsJoinTime[ ii ] > 0.0f ) {
          SetParticipantJoinTime( ii, mParticipantsJoinTime[ ii ] - realDtMilliSeconds );
          if( mParticipantsJoinTime[ ii ] <= 0.0f ) {
            SetParticipantJoinTime( ii, 0.0f );
            if( mParticipants[ ii ].UserId == Singleton<Config>.Inst.USER_ID_INT && OnPlayerInCountdownChanged != null ) {
              OnPlayerInCountdownChanged( false );
            }

            if( combatView != null ) {
              combatView.SetParticipantShipsHighlightState( ii, false );
            }
          }
        } else if( combatView != null && combatView.IsJoiningFleetHighlighted( ii ) ) {
          combatView.SetParticipantShipsHighlightState( ii, false );
        }
      }
    }

    #endregion

    #region State processing

    private void ProcessPingResponse() {
    }

    /// <summary>
    /// Processes a single battle state and returns the amount of server time it advanced, in milliseconds.
    /// </summary>
    protected int ProcessBattleState( game.combat.comms.BattleState state ) {
      // Ping responses are handled before counting, so they neither advance time nor count as
      // received states.
      if( state.pingResponse != null ) {
        ProcessPingResponse();
        return 0;
      }

      ++mNumBattleStatesReceived;
      uint stateDt = 0;

      // Before the battle has begun, a state with a frame number resets both clocks to the start
      // of that state's interval. Example: serverTime 5000 and time 200 give 4800; the branch
      // below then raises it to 5000 and reports 200 ms.
      if( state.frameNumSpecified && state.frameNum >= 0 && CurrentState != CombatState.Begun && CurrentState != CombatState.End ) {
        mServerTime = state.serverTime >= state.time ? state.serverTime - state.time : 0;
        mClientTime = mServerTime;
      }

      if( state.serverTimeSpecified ) {
        // Server time only moves forward: an older or equal serverTime leaves it unchanged and
        // reports 0 ms.
        if( state.serverTime > mServerTime ) {
          stateDt = state.serverTime - mServerTime;
          mServerTime = state.serverTime;
        }
      } else {
        // Without serverTime, the state's own time length is added.
        stateDt = state.time;
        mServerTime += stateDt;
      }

      // Only when the lag is 0 is server time pinned to client time plus this state's length.
      if( sClientLagDT == 0 ) {
        mServerTime = mClientTime + stateDt;
      }

      if( DEBUG != 0 ) {
        log.Info( "Process state. Time ", mServerTime );
      }

      // Objects receive the state's end time shifted by the client lag, the same amount the client
      // clock trails by.
      ProcessState( state, mServerTime + sClientLagDT );
      return (int)stateDt;
    }

    private void DoBattleEnd( game.combat.comms.BattleState finalState ) {
      log.Info( "DoBattleEnd received" );
      mBattleLog = null;
      // Spectators never receive the battle log; OnBattleEnded is still raised, with a null log.
      if( finalState.battleLogSpecified && !IsPlayerSpectator() ) {
        mBattleLog = finalState.battleLog;
        log.Info( "Battle Log: ", mBattleLog );
      }

      if( OnBattleEnded != null ) {
        OnBattleEnded( mBattleLog, Singleton<global::Game.Entity.RootView>.Inst.CurrBattleIDShort );
      }
    }

    #endregion

    #region Creating combat object entities

    /// <summary>
    /// You should call TriggerNewObjectCallback(controller) if you create an object with this method.
    /// </summary>
    /// <typeparam name="T">The type of the main object to spawn</typeparam>
    /// <param name="idStr">Instance ID for the object to spawn</param>
    /// <param name="typeId">Type ID for the object to spawn</param>
    /// <param name="rotation">Override for the rotation of the grid entity positions. Can be null.</param>
    /// <param name="kindOverride">"An optional override for a sub-controller of type T if it has sub-types</param>
    /// <returns>The created controller.</returns>
    private T CreateCombatEntity<T>(
      string idStr,
      string typeId,
      string rotation = null,
      string kindOverride = null
    ) where T : CombatObjectController {
      // Length is reset before each use, so earlier text in the builder does not end up in the
      // paths. For idStr 12 and typeId X the paths are instances.combat.12 and objects.X.
      StringBuilder sb = StringUtil.EmptyStringBuilder;

      sb.Length = 0;
      string contextStr = sb.Append( BATTLE_INSTANCE_CONTEXT_STR ).Append( '.' ).Append( idStr ).ToString();

      sb.Length = 0;
      string typeContextStr = sb.Append( "objects." ).Append( typeId ).ToString();
      Context context = Context.Root.Get( typeContextStr );

      DebugUtils.Assert( context != null, "Unable to find type context: ", typeContextStr );

      // Resolve the kind
      string kind = kindOverride != null ? kindOverride : ( context[ "tag" ] as string );
      if( kind == null ) {
        kind = typeId;
      }

      // Create the controller
      ObjectController objectController = Create( idStr, kind );
      DebugUtils.Assert( objectController != null, "Create '", typeId, "' returned a null object" );
      DebugUtils.Assert( objectController is T, "Create '", typeId, "', returned unexpected type: ", objectController.GetType().Name );

      // The type link is written into the instance context before Init, so the controller's
      // context already points at the type data when it initialises; gridSize is read through it
      // below.
      Context.Root.Get( contextStr )[ "type" ] = ">!/" + typeContextStr;
      ( objectController as T ).Init( this, contextStr );

      if( objectController is IGridPositionableController ) {
        IGridPositionableController gridPositionable = (IGridPositionableController)objectController;

        // setup the grid rot
        int gridRot = 0;
        // A missing or non-numeric rotation leaves gridRot at 0 and GridRot untouched.
        if( !string.IsNullOrEmpty( rotation ) && int.TryParse( rotation, out gridRot ) ) {
          gridPositionable.GridRot = gridRot;
        }

        // gridSize lists one RowsxCols entry per rotation, separated by commas; e.g. 1x2,2x1 with
        // rotation 1 gives 2x1, so GridSize becomes (2, 1).
        string gridSize = gridPositionable.CurrentContext[ "type.gridSize" ] as string;
        if( !string.IsNullOrEmpty( gridSize ) ) {
          string[] sizesPerRot = gridSize.Split( ',' );
          DebugUtils.Assert(
            sizesPerRot.Length > gridRot,
            "Invalid grid size str, gridSizes.Length(", sizesPerRot.Length, ") is less than or equal to rot(", gridRot, "). FullString: ", gridSize
          );
          string[] rowCol = sizesPerRot[ gridRot ].Split( 'x' );
          DebugUtils.Assert(
            rowCol.Length == 2,
            "Grid size of current rot(", gridRot, ")_is invalid. gridSizes[rot]: ", sizesPerRot[ gridRot ],
            ", FullString: ", gridSize
          );
          // float.Parse throws on a part that is not numeric.
          gridPositionable.GridSize = new Vector2( float.Parse( rowCol[ 0 ], System.Globalization.CultureInfo.InvariantCulture ), float.Parse( rowCol[ 1 ], System.Globalization.CultureInfo.InvariantCulture ) );
        }
      }

      // Store references
      if( objectController is CombatShipController ) {
        // Strikers are added to mStrikers by ProcessStrikerStates; components are not kept in any
        // list here.
        mShips.Add( objectController as CombatShipController );
      } else if( objectController is CombatModuleController ) {
        mModules.Add( objectController as CombatModuleController );
      } else if( objectController is CombatBeamWeaponController ) {
        mBeamWeapons.Add( objectController as CombatBeamWeaponController );
      }

      return objectController as T;
    }

    public CombatShipComponentController CreateShipComponent( uint shipIndex, uint compIndex, string typeId ) {
      // Example: ship 3, component 7 gives instance id 30007, while ServerIndex keeps the raw
      // component index.
      var controller = CreateCombatEntity<CombatShipComponentController>(
        GetComponentShipInstanceId( shipIndex, compIndex ).ToString(),
        typeId,
        kindOverride: KIND_SHIP_COMPONENT
      );
      controller.ServerIndex = compIndex;

      // trigger callback to the view pane to register it's existence
      TriggerNewObjectCallback( controller );
      return controller;
    }

    private void TriggerNewObjectCallback( CombatObjectController controller ) {
      if( OnNewObject != null ) {
        OnNewObject( controller );
      }
    }

    public void TriggerOnModuleDestrotedEvent() {
      if( OnModuleDestroyed != null ) {
        OnModuleDestroyed();
      }
    }

    /// <summary>
    /// Fills the own modifiers with random test modifiers.
    /// </summary>
    private void ProcesModifiersStates( game.combat.comms.PlayerState playerState, uint endStateTime ) {
      if( playerState.userid.ToString() == Singleton<Config>.Inst.USER_ID && mModifiersStates == null ) {
        this.mModifiersStates = new List<CombatModifier>();
        int modNum = UnityEngine.Random.Range( 1, 5 );
        for( int i = 0; i < modNum; i++ ) {
          var modifier = new CombatModifier();
          modifier.type = "MOD_JUMPDRIVE_0" + ( i + 1 );
          modifier.time = (uint)UnityEngine.Random.Range( 5, 30 );
          this.mModifiersStates.Add( modifier );
        }
      }
    }

    /// <summary>
    /// Process fleet update from the server.
    /// </summary>
    private void ProcessFleetStates( game.combat.comms.PlayerState playerState, uint endStateTime ) {
      // For each ship state, an unknown serverInd creates and initialises a controller; every
      // state, new or not, is then applied with ProcessState.
      var shipStates = playerState.fleetstate.shipstates;
      int total = shipStates.Count;
      for( int ii = 0; ii < total; ++ii ) {
        var state = shipStates[ ii ];
        uint serverInd = state.entity.serverInd;
        var id = serverInd.ToString();

        var shipController = FindObj<CombatShipController>( id );
        bool isNew = shipController == null;

        if( isNew ) {
          shipController = CreateCombatEntity<CombatShipController>(
            id,
            state.entity.typeId,
            kindOverride: KIND_COMBAT_SHIP
          );
          shipController.ServerIndex = serverInd;
          shipController.InitWorldPositionable( state.x, state.y, state.rotation, state.z, state.entity.health, state.entity.shieldHealth );

          log.Info( "Ship serverInd ", serverInd, " created, frame ", Singleton<Gfx>.Inst.FrameIndex, " server position ", state.x, " ", state.y );
          // Ownership, slot index and side are set only on creation; a ship whose owner has no
          // slot gets ParticipantIndex -1.
          shipController.IsPlayerOwnShip = playerState.userid.ToString() == Singleton<Config>.Inst.USER_ID;
          shipController.ParticipantIndex = GetParticipantIndex( playerState.userid );
          shipController.Side = ( playerState.side );

          if( shipController.IsPlayerOwnShip ) {
            //Alliance flagships always get their own voice actor
            if( shipController.CurrentContext.GetValueOrElse( "type.isAllianceFlagship", 0 ) == 1 ) {
              shipController.VoiceActorInt = FLAGSHIP_VOICE_ACTOR_INDEX;
            } else {
              shipController.VoiceActorInt = mVoiceActorCounter;
              // Cycle: 1 becomes 2, and so on until 6 becomes (6 % 6) + 1 = 1, so own ships reuse
              // slots 1 to 6 in creation order.
              mVoiceActorCounter = ( mVoiceActorCounter % 6 ) + 1;
            }
          }

          // Each new ship overwrites its side's entry, so the array holds the modifiers of the
          // player whose ship was created last on that side.
          if( shipController.IsPlayerOwnShip ) {
            mModifiersArray[ 0 ] = playerState.modifiers;
          } else {
            mModifiersArray[ 1 ] = playerState.modifiers;
          }
        }

        shipController.ProcessState( state, endStateTime );

        // The new-object callback fires after ProcessState, so listeners see the ship with its
        // first state applied.
        if( isNew ) {
          TriggerNewObjectCallback( shipController );
          var combatView = Singleton<global::Game.Entity.RootView>.Inst.CurrentView as CombatView;
          // New ships are warped in only when the view asks for it and the ship has not warped
          // yet.
          if( combatView != null && combatView.InitShipWarped && !shipController.HasWarped ) {
            shipController.InitWorldWarp( false, 0, 0, 0, 1000 );
          }
        }
      }
    }

    /// <summary>
    /// Process projectile updates from the server.
    /// </summary>
    private void ProcessProjectileStates( game.combat.comms.PlayerState playerState, uint endStateTime ) {
      FxManager fxManager = Singleton<Gfx>.Inst.FxManager;

      // Friendliness is decided once per player state, since every projectile in it comes from
      // that player's side.
      bool friendlySide = IsFriendlySide( playerState.side );

      List<ProjectileState> projectileStates = playerState.projectilestates;
      int size = playerState.projectilestates.Count;
      var combatView = Singleton<global::Game.Entity.RootView>.Inst.CurrentView as CombatView;
      for( int ii = 0; ii < size; ++ii ) {
        var state = projectileStates[ ii ];

        // skip spawning projectiles that would already have landed within skipped time
        bool toSkip = !state.projectiletypeSpecified || !state.timeToTargetSpecified
          || mServerTime + (int)( state.timeToTarget * 1000 ) > mSkipProjectilesTime;

        if( toSkip ) {
          if( state.projectiletypeSpecified ) {
            // this is for stats
            ++mProcessedProjectiles;
          }

          // Will either update or create the projectile FX object.
          fxManager.processProjectileState( state, playerState, endStateTime, friendlySide );

          if( combatView != null && projectileStates[ ii ].state == ProjectileState.ExplosionState.Exploding ) {
            combatView.AdjustBattleIntensity( 1 );
          }
        } else {
          ++mSkippedProjectiles;
        }
      }
    }

    /// <summary>
    /// Whether the given side is friendly to this player
    /// </summary>
    /// <param name="side"></param>
    /// <returns></returns>
    public bool IsFriendlySide( uint side ) {
      // Spectators, and players whose side is 0, treat slot 0's side as friendly, so slot 0 must
      // be filled in that case.
      bool friendlySide = ( ( side == GetPlayerSide() ) );
      if( IsPlayerSpectator() || GetPlayerSide() == 0 ) {
        friendlySide = ( ( side == mParticipants[ 0 ].Side ) );
      }

      return friendlySide;
    }

    private void ProcessStrikerStates( game.combat.comms.PlayerState playerState, uint endStateTime ) {
      var states = playerState.strikersstates;
      int total = states.Count;
      for( int ii = 0; ii < total; ++ii ) {
        var state = states[ ii ];
        uint serverInd = state.id;
        var id = serverInd.ToString();

        var strikersController = FindObj<CombatStrickerController>( id );
        bool isNew = strikersController == null;

        // A new striker without a type is not created, and its state is dropped until a later
        // state names the type.
        if( isNew && state.strikerstypeSpecified ) {
          strikersController = CreateCombatEntity<CombatStrickerController>(
            id,
            state.strikerstype,
            kindOverride: KIND_STRIKERS_WEAPON_COMPONENT
          );
          strikersController.ServerIndex = serverInd;
          mStrikers.Add( strikersController );

          var ownerId = state.ownerInd.ToString();
          CombatObjectController owner = FindObj<CombatObjectController>( ownerId );

          // Defaults when the type context lacks them: category Default and area size 50.
          Context strikerTypeMap = Context.Root.Get( "objects." + state.strikerstype );
          string strikersCategory = string.Empty;

          if( !strikerTypeMap.TryGetValue<string>( "category", out strikersCategory ) ) {
            strikersCategory = "Default";
          }

          float aoeSize;
          if( !strikerTypeMap.TryGetValue( "aoeSize", out aoeSize ) ) {
            aoeSize = 50.0f;
          }

          // Init runs before the first ProcessState; owner may be null when no object has the
          // owner index.
          strikersController.Init( state, aoeSize, playerState.side, owner, strikersCategory );
        }

        if( strikersController != null ) {
          strikersController.ProcessState( state, endStateTime );
          if( isNew ) {
            TriggerNewObjectCallback( strikersController );
          }
        }
      }
    }

    private void ProcessBeamStates( game.combat.comms.PlayerState playerState, uint endTime ) {
      var beamStates = playerState.beamstates;
      int total = beamStates.Count;
      for( int ii = 0; ii < total; ++ii ) {
        var state = beamStates[ ii ];
        // States without an id are ignored. Beams are found by their battle state id through a
        // scan of mBeamWeapons, while their instance id is 5000 plus that id.
        if( state.idSpecified ) {
          CombatBeamWeaponController controller = GetBeamWeaponFromBattleStateID( state.id );
          bool isNew = ( controller == null );

          if( isNew ) {
            controller = CreateCombatEntity<CombatBeamWeaponController>(
              GetBeamComponentModuleInstanceId( state.id ).ToString(),
              state.beamtype,
              kindOverride: KIND_BEAM_WEAPON_COMPONENT
            );

            CombatObjectController owner = FindObj<CombatObjectController>( state.ownerId.ToString() );

            controller.InitBattleState( state, state.id, owner ); //YES, it is a different ID from above.

            controller.ProcessState( state );
            TriggerNewObjectCallback( controller );
          } else {
            controller.ProcessState( state );
          }
        }
      }
    }

    private void ProcessBaseStates( game.combat.comms.PlayerState playerState, uint endTime ) {
      var states = playerState.basestate.modulestates;
      int total = states.Count;
      for( int ii = 0; ii < total; ++ii ) {
        var state = states[ ii ];
        uint serverInd = state.entity.serverInd;
        var id = serverInd.ToString();
        CombatObjectController moduleController = FindObj<CombatObjectController>( id );
        bool isNew = moduleController == null;

        if( isNew ) {
          // The base owner is taken from whichever player state creates a module, so with several
          // bases it ends as the last such player.
          mModuleUserId = playerState.userid;
          string rot = null;
          if( state.rotationSpecified ) {
            // The boolean rotation becomes 1 or 0, so CreateCombatEntity picks the matching
            // gridSize entry.
            rot = state.rotation ? "1" : "0";
          }

          moduleController = CreateCombatEntity<CombatObjectController>(
            id,
            state.entity.typeId,
            rotation: rot
          );

          // Components are created and equipped before the module's own first state is applied
          // below.
          if( moduleController is CombatModuleController ) {
            CreateAndEquipModuleComponentInstances( state, moduleController as CombatModuleController );
            ( moduleController as CombatModuleController ).Side = playerState.side;
          }

          if( moduleController is CombatBonusNodeController ) {
            // We need the state right away.
            ( (CombatBonusNodeController)moduleController ).ProcessState( state );
          }
        }

        // Every module state is applied on each pass; other grid-positioned objects take a grid
        // position only when both coordinates are given.
        if( moduleController is CombatModuleController ) {
          ( moduleController as CombatModuleController ).ProcessState( state );
        } else if( moduleController is CombatGridPositionalController ) {
          // special case for a CombatGridPositionable that isn't a module...
          if( state.gridXSpecified && state.gridYSpecified ) {
            ( (CombatGridPositionalController)moduleController ).GridPos = new Vector2( state.gridX, state.gridY );
          }
        }

        if( isNew ) {
          TriggerNewObjectCallback( moduleController );
        }
      }
    }

    /// <summary>
    /// A component is effectively a controller for a module of some number.
    /// So, a combination of the owner and its index
    /// </summary>
    public uint GetComponentModuleInstanceId( uint ownerId, uint componentIndex ) {
      // Example: owner 4, component 2 gives 40002. The uint multiplication wraps in the default
      // unchecked context once ownerId exceeds 429496.
      return ownerId * 10000 + componentIndex;
    }

    public uint GetBeamComponentModuleInstanceId( uint id ) {
      // Example: beam id 12 gives instance id 5012.
      return 5000 + id;
    }

    public uint GetComponentShipInstanceId( uint ownerId, uint componentIndex ) {
      // Ship components use the same numbering as module components.
      return GetComponentModuleInstanceId( ownerId, componentIndex );
    }

    private void CreateAndEquipModuleComponentInstances(
      ModuleState moduleState,
      CombatModuleController moduleController
    ) {
      // Each component gets an instance id from the module's serverInd and its index, is created
      // from its component id, equipped into its slot and announced through OnNewObject.
      var components = moduleState.entity.components;

      int total = components.Count;
      for( int ii = 0; ii < total; ++ii ) {
        var componentState = components[ ii ];

        string instanceStr = GetComponentModuleInstanceId(
          moduleState.entity.serverInd,
          componentState.index ).ToString();

        var componentController = CreateCombatEntity<CombatComponentController>(
          instanceStr,
          componentState.componentid
        );

        moduleController.EquipComponent(
          componentState.slotid,
          componentController
        );

        // trigger callback to the view pane to register it's existence
        TriggerNewObjectCallback( componentController );
      }
    }

    #endregion

    #region Participant joining info

    private void AddPlayerIdToCombat( int id, int avatarId, int side = 0 ) {
      // A user already in any slot is not added twice.
      for( int i = 0; i < mParticipants.Length; ++i ) {
        if( mParticipants[ i ] != null && mParticipants[ i ].UserId == id ) {
          log.Warn( "participant ", id, " already added to participant list" );
          return;
        }
      }

      if( mIsSpectator ) {
        // bots go to the enemy slot
        if( id < 1000 ) {
          // When spectating, bots take slot 1 directly; others take the first free slot, and
          // AddParticipantToIndex warns once for each occupied slot passed.
          AddParticipantToIndex( 1, id, avatarId );
          return;
        }

        for( int i = 0; i < mParticipants.Length; ++i ) {
          if( AddParticipantToIndex( i, id, avatarId ) ) {
            break;
          }
        }
      } else {
        //try to Add own player to player info vector.
        bool addedSelf = false;

        // The own player takes slot 0. Others start at slot 1, or at slot 2 when on the same side
        // as slot 0; this reads mParticipants[0], which is why ProcessState adds the own player
        // before anyone else. In this branch, a player who finds no free slot is not added and no
        // warning is logged.
        if( id == Singleton<Config>.Inst.USER_ID_INT ) {
          addedSelf = AddParticipantToIndex( 0, id, avatarId );
        }

        //if self wasn't added to mParticipants, add in other slot
        if( !addedSelf ) {
          int i = 1;

          // allies of the own player go after the enemy slot
          if( side == mParticipants[ 0 ].Side ) {
            i = 2;
          }

          for( ; i < mParticipants.Length; ++i ) {
            if( mParticipants[ i ] == null ) {
              AddParticipantToIndex( i, id, avatarId );
              break;
            }
          }
        }
      }
    }

    /// <summary>
    /// Sets a participant info in the specified index. The participant info is stored in the
    /// participants context under its index.
    /// </summary>
    /// <param name="index">Index.</param>
    /// <param name="id">User identifier.</param>
    /// <param name="avatarId">Avatar identifier.</param>
    public bool AddParticipantToIndex( int index, int id, int avatarId ) {
      if( mParticipants[ index ] != null ) {
        log.Warn( "Cannot add ", id, " to mParticipants at ", index, " as user ", mParticipants[ index ].UserId, " already occupies space" );
        return false;
      }

      // Example: index 2 binds the info to instances.combat.participants.2.
      mParticipants[ index ] = new CombatBattleParticipantInfo( this, BATTLE_PARTICIPANT_CONTEXT_STR + "." + index, id, index, avatarId );

      return true;
    }

    /// <summary>
    /// Gets the index of the participant with its userId. -1 if not present index used to get player info
    /// </summary>
    public int GetParticipantIndex( int id ) {
      for( int i = 0; i < mParticipants.Length; ++i ) {
        if( mParticipants[ i ] != null && mParticipants[ i ].UserId == id ) {
          return i;
        }
      }

      return -1;
    }

    #endregion

    #region Misc

    /// <summary>
    /// Whether the local player is only watching the battle.
    /// </summary>
    public bool IsPlayerSpectator() {
      return mIsSpectator;
    }

    public uint GetPlayerSide() {
      return mSide;
    }

    /// <summary>
    /// Gets the join time for the current participant at ParticipantIndex
    /// </summary>
    /// <returns>The participant join time.</returns>
    public float GetParticipantJoinTime( int participantIndex ) {
      // Value is in milliseconds; the index must be 0 to 2.
      return mParticipantsJoinTime[ participantIndex ];
    }

    /// <summary>
    /// Sets (or resets to 0) the participant join time.
    /// </summary>
    /// <param name="participantIndex">Participant index.</param>
    /// <param name="joinTime">Join time.</param>
    public void SetParticipantJoinTime( int participantIndex, float joinTime ) {
      mParticipantsJoinTime[ participantIndex ] = joinTime;
      // Stores milliseconds but publishes seconds under joiningPlayers.<index>.rem; e.g. 2500
      // becomes 2.5.
      string context = StringUtil.EmptyStringBuilder.Append( "joiningPlayers." ).Append( participantIndex.ToString() ).ToString();
      mBattleInstancesContext[ context + ".rem" ] = joinTime / 1000;
    }

    /// <summary>
    /// Sets the participant names for the tutorial.
    /// </summary>
    /// <param name="enemy">Enemy.</param>
    /// <param name="player">Player.</param>
    public void SetParticipantNamesForTutorial( string enemy, string player ) {
      foreach( CombatBattleParticipantInfo info in mParticipants ) {
        if( info == null ) {
          continue;
        }

        // Players are matched by comparing the user id as text with the configured id; every other
        // filled slot is treated as the enemy.
        if( info.UserId.ToString() == Singleton<Config>.Inst.USER_ID ) {
          info.Name = player;
        } else {
          info.Name = enemy;
        }
      }
    }

    public void SetParticipantLevelsForTutorial( int enemy, int player ) {
      foreach( CombatBattleParticipantInfo info in mParticipants ) {
        if( info == null ) {
          continue;
        }

        if( info.UserId.ToString() == Singleton<Config>.Inst.USER_ID ) {
          info.Level = player;
        } else {
          info.Level = enemy;
        }
      }
    }
    #endregion

    #region Object queries

    public CombatShipController GetShipFromBattleStateId( uint id ) {
      return FindObj<CombatShipController>( id.ToString() );
    }

    public CombatModuleController GetModuleFromBattleStateId( uint id ) {
      return FindObj<CombatModuleController>( id.ToString() );
    }

    public CombatBeamWeaponController GetBeamWeaponFromBattleStateID( uint id ) {
      int count = mBeamWeapons.Count;
      for( int ii = 0; ii < count; ++ii ) {
        // Linear scan; returns null when no beam has that battle state id.
        if( mBeamWeapons[ ii ].BattleStateID == id ) {
          return mBeamWeapons[ ii ];
        }
      }

      return null;
    }

    public CombatObjectController FindObjectByServerIndex( uint id ) {
      // Scans every object of the base controller and returns the first combat object with that
      // server index, or null.
      foreach( ObjectController obj in AllObjects ) {
        CombatObjectController combatController = obj as CombatObjectController;
        if( ( combatController != null ) && combatController.ServerIndex == id ) {
          return combatController;
        }
      }

      return null;
    }
    #endregion
    #region Debugging and UI reporting

    public void SetBounds( Rect bounds ) {
      Bounds = bounds;
    }

    public void IsAGroupCurrentlySelected( bool isGroup ) {
      // Only takes effect when the comms object is a BattleSocketConnection.
      var socket = mBattleComms as BattleSocketConnection;
      if( socket != null ) {
        socket.CurrentSelectionIsGroup = isGroup;
      }
    }

    #endregion

    private Vector2 mEllipseBoundsCenter;
    private float mEllipseBoundsRadiusX;
    private float mEllipseBoundsRatioYX;

    public List<List<Vector2>> mDebugClouds;
    public List<ObstacleData> mDebugObstacles;

    public void SetEllipseBounds( Vector2 pos, float radiusX, float radiusY ) {
      mEllipseBoundsCenter = pos;
      mEllipseBoundsRadiusX = radiusX;
      // Stores the Y radius as a ratio to X: radiusX 200 and radiusY 100 give 0.5. A zero radiusX
      // gives an infinite or NaN ratio, because float division does not throw.
      mEllipseBoundsRatioYX = radiusY / radiusX;
    }
    public Vector2 BoundsEllipseCenter { get { return mEllipseBoundsCenter; } }
    public float BoundsEllipseRadiusX { get { return mEllipseBoundsRadiusX; } }
    public float BoundsEllipseRatioYX { get { return mEllipseBoundsRatioYX; } }

    #region Combat Modifiers

    private List<CombatModifier> mModifiersStates;
    private List<CombatModifier>[] mModifiersArray = new List<CombatModifier>[2];
    #endregion

    #region Logging data

    //  A flag for whether or not to use the hardcoded alien faction for the ship sets
    //  and ship sounds
    private bool mEnemyIsAlien = false;
    private bool mEnemyIsAlienBase = false;
    private bool mSectorIsAlien = false;

    private void CheckForAIFaction() {
      //Loop over the faction overrides to find an alien faction using the enemy
      ContextMap factions = Context.Root.Get( "factions" ) as ContextMap;
      // For each faction, a participant on another side whose avatar id equals the faction's
      // overrideId marks the enemy as alien or alien base. Spectators keep side 0, so any
      // participant with a non-zero side counts as another side.
      foreach( string k in factions.Keys ) {
        int overrideId = factions.GetValueOrElse( k + ".overrideId", -1 );
        for( int i = 0; i < mParticipants.Length; i++ ) {
          if( mParticipants[ i ] != null
            && mParticipants[ i ].Side != mSide
            && mParticipants[ i ].AvatarID == overrideId ) {
            string factionType = factions.GetValueOrElse( k + ".factionType", string.Empty );
            if( factionType == "Alien" ) {
              mEnemyIsAlien = true;
              AlienTargetSetup();
            } else if( factionType == "AlienBase" ) {
              mEnemyIsAlienBase = true;
            }
          }
        }
      }

      // Example with the fallback values: map 1234 gives 1234 / 100 = 12, 12 % 10 = 2, and 2 > 6
      // is false, so the sector is not alien.
      int sectorsPerCluster = Context.Root.GetValueOrElse( "globals.playerSectorCount", 6 );
      int planetsPerSector = Context.Root.GetValueOrElse( "globals.planetsPerSector", 100 );
      int clustersPerGalaxy = Context.Root.GetValueOrElse( "globals.sectorsPerCluster", 10 );

      // Check if we are in an alien sector
      mSectorIsAlien = ( mMapId / planetsPerSector ) % clustersPerGalaxy > sectorsPerCluster;
    }

    private void AlienTargetSetup() {
      // Adds an active jam entry to the battle modifiers context.
      Context modContext = mBattleModContext.Get( "NEW" );
      modContext[ "tag" ] = "jam";
      modContext[ "active" ] = 1;
    }

    private void OnObstacleVisualLoaded( Visual vis, ObstacleData obstData ) {
      if( vis != null ) {
        GameView gameView = Singleton<global::Game.Entity.RootView>.Inst.CurrentView as GameView;
        if( gameView != null ) {
          // The visual is moved only when loading succeeded and the current view is a GameView,
          // converting the server position to isometric coordinates.
          Vector2 isoPos = gameView.Iso.serverToIsoCoords( obstData.mPosition );
          vis.Pos = isoPos;
        }
      }
    }
    #endregion

    private void ProcessPlayerStates( game.combat.comms.BattleState battleState, uint endStateTime ) {
      int stateCount = battleState.playerstates.Count;
      for( int stateIndex = 0; stateIndex < stateCount; ++stateIndex ) {
        var playerState = battleState.playerstates[ stateIndex ];
        int participantIndex = GetParticipantIndex( playerState.userid );
        CombatView combatView = Singleton<global::Game.Entity.RootView>.Inst.CurrentView as CombatView;

        // mSide is taken from the own player state each time one carries a side, before that
        // player's objects are processed.
        if( !mIsSpectator && playerState.sideSpecified ) {
          if( playerState.userid.ToString() == Singleton<Config>.Inst.USER_ID ) {
            mSide = playerState.side;
          }
        }

        if( playerState.fleetstate != null ) {
          ProcessFleetStates( playerState, endStateTime );
        }

        if( playerState.basestate != null ) {
          ProcessBaseStates( playerState, endStateTime );
        }

        if( playerState.projectilestates != null ) {
          ProcessProjectileStates( playerState, endStateTime );
        }

        if( playerState.strikersstates != null ) {
          ProcessStrikerStates( playerState, endStateTime );
        }

        // joinContext uses -1 for players without a slot, but it is only written when the index is
        // 0 or more.
        string joinContext = StringUtil.EmptyStringBuilder.Append( "joiningPlayers." ).Append( participantIndex.ToString() ).ToString();
        if( playerState.joinCountdownTimeSpecified ) {
          // Process participants joining countdown
          float joinCountdown = playerState.joinCountdownTime;
          // Only the first countdown per slot is applied; Clear does not reset
          // mParticipantsJoinTimeSet.
          if( participantIndex >= 0 && !mParticipantsJoinTimeSet[ participantIndex ] ) {
            if( combatView != null ) {
              combatView.SetParticipantShipsHighlightState( participantIndex, true );
            }

            mBattleInstancesContext[ joinContext + ".max" ] = (float)playerState.joinCountdownTime / 1000;
            SetParticipantJoinTime( participantIndex, joinCountdown );
            mParticipantsJoinTimeSet[ participantIndex ] = true;
            if( playerState.userid.ToString() == Singleton<Config>.Inst.USER_ID && OnPlayerInCountdownChanged != null ) {
              OnPlayerInCountdownChanged( joinCountdown > 0 );
            }
          }
        }

        // Process stars
        if( playerState.starstates != null && playerState.starstates.Count > 0 && combatView != null ) {
          for( int starIndex = 0; starIndex < playerState.starstates.Count; starIndex++ ) {
            if( playerState.starstates[ starIndex ].idSpecified ) {
              combatView.HandleStarState( playerState.starstates[ starIndex ].id, false );
            }
          }
        }

        // Check if outcome has been recieved
        if( !mBattleOutcomeRecieved && playerState.userid == Singleton<Config>.Inst.USER_ID_INT && playerState.battleOutcomeSpecified
          && Singleton<AudioStateMixer>.Inst != null ) {
          mBattleOutcomeRecieved = true;
        }
      }

      // Beams run in a second pass after every player's ships, modules and strikers exist, so
      // owner lookups by id can succeed for beams owned by any player.
      for( int stateIndex = 0; stateIndex < stateCount; ++stateIndex ) {
        var playerState = battleState.playerstates[ stateIndex ];
        ProcessBeamStates( playerState, endStateTime );
      }
    }

    protected void ProcessState( game.combat.comms.BattleState battleState, uint endStateTime ) {
      // There are three end variants: a leave flag, a state with both a map id and a battle log,
      // or a battle end flag. The first two end the battle at most once; a tutorial battle end
      // only disconnects and leaves CurrentState unchanged.
      if( battleState.battleLeaveSpecified && battleState.battleLeave ) {
        if( CurrentState != CombatState.End ) {
          DoBattleEnd( battleState );
          CurrentState = CombatState.End;
          mHasReceivedBattleEnd = true;
        }
        return;
      } else if( battleState.mapIdSpecified && battleState.battleLogSpecified ) {
        if( CurrentState != CombatState.End ) {
          DoBattleEnd( battleState );
          CurrentState = CombatState.End;
          mHasReceivedBattleEnd = true;
        }
        return;
      } else if( battleState.battleEndSpecified && battleState.battleEnd ) {
        log.Info( "battleState.battleEndSpecified && battleState.battleEnd" );
        mHasReceivedBattleEnd = true;
        if( mBattleComms.IsTutorial ) {
          mBattleComms.DisconnectExpected();
          mBattleComms.DisposeUDPConnection();
        } else if( CurrentState != CombatState.End ) {
          DoBattleEnd( battleState );
          CurrentState = CombatState.End;
        }
        return;
      } else {

        bool receivedFullState = false;
        bool hasFleetStates = false;
        int stateCount = battleState.playerstates.Count;

        // The one-time setup runs only if the first regular state processed is a full state, since
        // mHasReceivedFullState is set after every regular state below.
        if( !mHasReceivedFullState && battleState.isfullstate ) {
          if( mBattleComms != null ) {
            mBattleComms.ClearFrameCounter();
          }
          if( battleState.mapIdSpecified ) {
            this.mMapId = battleState.mapId;
          }
          if( battleState.countdownTimeSpecified ) {
            // countdownTime is in the same milliseconds that Update subtracts each frame.
            mBattleStartCountdownTimer = battleState.countdownTime;
            CurrentState = CombatState.CountDown;
          }
          if( !IsReplay && battleState.battleDurationSpecified ) {
            mBattleDuration = (float)battleState.battleDuration;
          }
          if( battleState.shipsWeightedAverageXSpecified && battleState.shipsWeightedAverageYSpecified ) {
            mServerWeightedAverage.x = battleState.shipsWeightedAverageX;
            mServerWeightedAverage.y = battleState.shipsWeightedAverageY;
          }
          if( battleState.battleRadiusSpecified || battleState.escapeRadiusSpecified ) {
            // The battle radius wins over the escape radius; with neither, the radius is hidden.
            mBattleRadius = battleState.battleRadiusSpecified ? battleState.battleRadius : battleState.escapeRadius;
          } else {
            mShowBattleRadius = false;
          }

          for( int stateIndex = 0; stateIndex < stateCount; ++stateIndex ) {
            var playerState = battleState.playerstates[ stateIndex ];
            // Only the own player is slotted here, in slot 0 when not spectating; other players
            // are slotted by the loop after this block.
            if( playerState.userid == Singleton<Config>.Inst.USER_ID_INT ) {
              AddPlayerIdToCombat( playerState.userid, (int)( playerState.avatarIdSpecified ? playerState.avatarId : 0 ), (int)( playerState.side ) );
            }
            int participantIndex = GetParticipantIndex( playerState.userid );
            // Only players already holding a slot reach this step.
            if( participantIndex >= 0 ) {
              // Valid full state has arrived, init the participant infos
              // with player based information like name and level.
              if( battleState.countdownTimeSpecified ) {
                SetParticipantJoinTime( participantIndex, battleState.countdownTime );
                string joinContext = StringUtil.EmptyStringBuilder.Append( "joiningPlayers." ).Append( participantIndex.ToString() ).ToString();
                mBattleInstancesContext[ joinContext + ".max" ] = (float)battleState.countdownTime / 1000;

                if( OnPlayerInCountdownChanged != null ) {
                  OnPlayerInCountdownChanged( battleState.countdownTime > 0 );
                }
              } else {
                SetParticipantJoinTime( participantIndex, 0 );
              }

              CombatBattleParticipantInfo info = mParticipants[ participantIndex ];
              if( playerState.playerNameSpecified ) {
                info.Name = playerState.playerName;
              }

              if( playerState.vipRankSpecified ) {
                info.VIPLevel = playerState.vipRank;
              }

              // Base level wins when the player has a base or no fleet level; otherwise the fleet
              // level is used.
              if( playerState.baseLevelSpecified && ( playerState.basestate != null || !playerState.fleetLevelSpecified ) ) {
                info.Level = playerState.baseLevel;
              } else if( playerState.fleetLevelSpecified ) {
                info.Level = playerState.fleetLevel;
              }

              if( playerState.maxHealthSpecified ) {
                info.MaxHealth = playerState.maxHealth;
              }

              if( playerState.allianceIdSpecified ) {
                info.AllianceId = playerState.allianceId;
              }

              if( playerState.allianceTagSpecified ) {
                info.AllianceTag = playerState.allianceTag;
              }

              if( playerState.basestate != null ) {
                info.IsBaseDef = 1;
              } else {
                info.IsBaseDef = 0;
              }

              if( playerState.sideSpecified ) {
                info.Side = playerState.side;
              }
            }
          }

          // Determine total number of ships and modules to load before starting the battle.
          if( mTotalShipsToLoad == -1 ) {
            mTotalShipsToLoad = 0;
          }
          if( mTotalModulesToLoad == -1 ) {
            mTotalModulesToLoad = 0;
          }
          for( int stateIndex = 0; stateIndex < stateCount; ++stateIndex ) {
            var state = battleState.playerstates[ stateIndex ];
            if( state.basestate != null ) {
              // isBaseDef is raised only when the own player's base is the first base counted.
              if( mTotalModulesToLoad == 0 && state.userid == Singleton<Config>.Inst.USER_ID_INT ) {
                Context.Root[ "instances.combat.setup.isBaseDef" ] = 1;
              }
              mTotalModulesToLoad += state.basestate.modulestates.Count;
            }
            if( state.fleetstate != null ) {
              mTotalShipsToLoad += state.fleetstate.shipstates.Count;
              hasFleetStates = true;
            }
          }

          // Later checks override earlier ones: base encounter beats fleet-versus-fleet, which
          // beats fleet-versus-base.
          if( battleState.isFvB ) {
            Context.Root[ "instances.combat.setup.isFvF" ] = 0;
            mCombatType = CombatType.Fleet2Base;
          }

          if( battleState.isFvF ) {
            mCombatType = CombatType.Fleet2Fleet;
          }

          if( battleState.isBaseEncounter ) {
            mCombatType = CombatType.BaseEncounter;
          }

          mCanEscape = battleState.canEscapeSpecified && battleState.canEscape;
          receivedFullState = true;
        }

        // Runs for every regular state: any player without a slot is added, its info is filled,
        // and its join countdown is set from the battle countdown or to 0.
        for( int stateIndex = 0; stateIndex < stateCount; ++stateIndex ) {
          var playerState = battleState.playerstates[ stateIndex ];
          if( GetParticipantIndex( playerState.userid ) == -1 ) {
            AddPlayerIdToCombat( playerState.userid, (int)( playerState.avatarIdSpecified ? playerState.avatarId : 0 ), (int)( playerState.side ) );

            int participantIndex = GetParticipantIndex( playerState.userid );
            if( participantIndex >= 0 ) {
              // Init the participant infos with player based information like name and level.
              if( battleState.countdownTimeSpecified ) {
                SetParticipantJoinTime( participantIndex, battleState.countdownTime );
                string joinContext = StringUtil.EmptyStringBuilder.Append( "joiningPlayers." ).Append( participantIndex.ToString() ).ToString();
                mBattleInstancesContext[ joinContext + ".max" ] = (float)battleState.countdownTime / 1000;
              } else {
                SetParticipantJoinTime( participantIndex, 0 );
              }

              CombatBattleParticipantInfo info = mParticipants[ participantIndex ];
              if( playerState.playerNameSpecified ) {
                info.Name = playerState.playerName;
              }

              if( playerState.vipRankSpecified ) {
                info.VIPLevel = playerState.vipRank;
              }

              if( playerState.baseLevelSpecified && ( playerState.basestate != null || !playerState.fleetLevelSpecified ) ) {
                info.Level = playerState.baseLevel;
              } else if( playerState.fleetLevelSpecified ) {
                info.Level = playerState.fleetLevel;
              }

              if( playerState.maxHealthSpecified ) {
                info.MaxHealth = playerState.maxHealth;
              }

              if( playerState.allianceIdSpecified ) {
                info.AllianceId = playerState.allianceId;
              }

              if( playerState.allianceTagSpecified ) {
                info.AllianceTag = playerState.allianceTag;
              }

              if( playerState.basestate != null ) {
                info.IsBaseDef = 1;
              } else {
                info.IsBaseDef = 0;
              }

              if( playerState.sideSpecified ) {
                info.Side = playerState.side;
              }

              // Ships of joiners are added to the load count only when this state had no fleet
              // states counted in the full setup.
              if( playerState.fleetstate != null && !hasFleetStates ) {
                mTotalShipsToLoad += playerState.fleetstate.shipstates.Count;
              }
            }

            // Show joining allies in the view
            CombatView view = Singleton<global::Game.Entity.RootView>.Inst.CurrentView as CombatView;
            // With three slots, only slot 2 is shown here; a player who found no slot is skipped,
            // since the index is -1.
            if( view != null && participantIndex > ( COMBAT_PARTICIPANT_LIMIT - 2 ) ) {
              view.AddAllyParticipant( participantIndex, mParticipants[ participantIndex ].Name, mHasReceivedFullState );
            }
          }
        }

        if( !mHasReceivedFullState ) {
          log.Info( "Initialising combat with ", mTotalShipsToLoad, " ships and ", mTotalModulesToLoad, " modules" );
        }

        if( mBattleSetupContext != null ) {
          // isInvolved is 1 only while the local player holds a slot.
          mBattleSetupContext[ "isInvolved" ] = GetParticipantIndex( Singleton<Config>.Inst.USER_ID_INT ) >= 0 ? 1 : 0;
        }

        // Spectators
        List<SpectatorState> specstates = battleState.spectatorstates;
        int specsize = specstates.Count;
        for( int stateIndex = 0; stateIndex < specsize; ++stateIndex ) {
          SpectatorState specstate = specstates[ stateIndex ];
          // Only states with both a user id and a connection flag count; the count goes up on join
          // and down on leave, and a missing name shows as question marks.
          if( specstate.useridSpecified && specstate.connectedSpecified ) {
            if( specstate.connected ) { //Spectator has joined
              log.Info( "Spectator " + specstate.userid + " has joined combat" );
              CombatView view = Singleton<global::Game.Entity.RootView>.Inst.CurrentView as CombatView;
              if( view != null ) {
                view.AddSpectator( (int)specstate.userid, specstate.playernameSpecified ? specstate.playername : "?????" );
              }
              mBattleInstancesContext[ "spectatorCount" ] = mBattleInstancesContext.GetValueOrElse<int>( "spectatorCount", 0 ) + 1;
            } else { //Spectator has left
              log.Info( "Spectator " + specstate.userid + " has left combat" );
              CombatView view = Singleton<global::Game.Entity.RootView>.Inst.CurrentView as CombatView;
              if( view != null ) {
                view.RemoveSpectator( (int)specstate.userid );
              }
              mBattleInstancesContext[ "spectatorCount" ] = mBattleInstancesContext.GetValueOrElse<int>( "spectatorCount", 0 ) - 1;
            }
          }
        }

        // A battle time moves the state to Begun; so does a regular state while neither a battle
        // time nor a countdown has been set.
        if( battleState.battleTimeSpecified && ( CurrentState != CombatState.Begun ) ) {
          CurrentState = CombatState.Begun;
        }

        if( mBattleRemainingTimer < 0.0f && mBattleStartCountdownTimer < 0.0f && ( CurrentState != CombatState.Begun ) ) {
          CurrentState = CombatState.Begun;
        }

        if( battleState.battleTimeSpecified ) {
          mBattleRemainingTimer = (float)battleState.battleTime;
        }

        // Objects are processed after participants and sides are set, so ship slot lookups and
        // side checks use this state's data.
        ProcessPlayerStates( battleState, endStateTime );

        mHasReceivedFullState = true;

        if( receivedFullState ) {
          // Check if we are playing against an alien faction
          CheckForAIFaction();
          // The faction check runs after the player states, so mSide and participant sides are
          // already set; its result picks the audio view.
          if( mEnemyIsAlien || mEnemyIsAlienBase ) {
            Singleton<AudioStateMixer>.Inst.CurrentView = "alienspace";
          } else {
            Singleton<AudioStateMixer>.Inst.CurrentView = "space";
          }

          if( OnReceivedFullState != null ) {
            OnReceivedFullState();
          }
        }
      }
    }

    /// <summary>
    /// Raised once the full state's setup and player states have been processed.
    /// </summary>
    public event Action OnReceivedFullState;
    /// <summary>
    /// The argument is true when a countdown above 0 is set, and false when it is set to 0 or the
    /// local player's join countdown runs out.
    /// </summary>
    public event Action<bool> OnPlayerInCountdownChanged;
    /// <summary>
    /// Arguments are the battle log, which is null when absent or when spectating, and the short
    /// battle id.
    /// </summary>
    public event Action<string, string> OnBattleEnded;
    /// <summary>
    /// Raised only through TriggerOnModuleDestrotedEvent.
    /// </summary>
    public event Action OnModuleDestroyed;
  }
}
