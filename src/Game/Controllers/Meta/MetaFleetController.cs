/*
 * Keeps the client-side state of one fleet on the meta map, turning server token messages into
 * fields, GameData context values and C# events that other code subscribes to. Dispatch routes
 * each message by its first token to a Response handler. The handlers write the fleet's context
 * (labels, cargo, escort, black market, flagship, cooldowns) and start or reset ProgressProcess
 * timers registered with the Scheduler. Movement is a lerp between a start and end point driven by
 * the move process's progress, which OnUpdate reads each frame to set Pos and turn DisplayRotation
 * toward the heading. The fleet becomes ready only after both the "end" message and the fleet
 * template load; whichever comes last runs OnAllDataRecieved. Init must run first because it seeds
 * the context keys that the handlers and bindings later read.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Event;
using Lib.Engine.GameData;
using Game.Controllers.Fleet;
using Game.Controllers.Managers;
using Game.Entity;
using Game.Controllers.Alliance;
using Game.Controllers;
using Game.Controllers.Meta.Planet;
using Game.Utils;
using Game.Controllers.Base;
using System.Reflection;
using System.Text;
using GameData = Lib.Engine.GameData;

namespace Game.Controllers.Meta
{
    /// <summary>
    /// Extends the base message, attribute and battle handlers by calling the base version first
    /// and then adding fleet-specific context writes, so base state is already updated when the
    /// fleet logic reads it.
    /// </summary>
    public class MetaFleetController : MetaObjectController
    {
        #region FleetDescriptorTypes
        /// <summary>
        /// ResponseOnNameAttr picks a VEGA_ member by prefixing "VEGA_" to the fleet name and
        /// testing Enum.IsDefined, so these member names must match those names exactly. For
        /// example, a fleet name "Ore" selects VEGA_Ore, and a name with no matching member leaves
        /// the descriptor unchanged.
        /// </summary>
        public enum FleetDescriptorTypes
        {
            Default = 0,
            Enemy,
            VEGA_Ore,
            VEGA_Rads,
            VEGA_Void
        }
        #endregion

        #region CONST

        #region Fleet String Constants
        /// <summary>
        /// These strings are what CalculateContextFleetType returns. They are stored in mFleetType
        /// and in the "fleetType" context key, and they are compared in ResponseOnNameAttr and
        /// GetCurrentContextMenuState, so changing one changes what those comparisons match.
        /// </summary>
        public const string CONTEXT_PLANET_VEGA = "PlanetVega";
        public const string CONTEXT_SECTOR_VEGA = "SectorVega";
        public const string CONTEXT_PROSPECTOR_VEGA = "VegaProspector";
        public const string CONTEXT_ELITE_VEGA = "VegaElite";
        public const string CONTEXT_ELITE_PROSPECTOR_VEGA = "VegaProspectorElite";
        public const string CONTEXT_PLAYER_FLEET = "PlayerFleet";
        public const string CONTEXT_ENEMY_FLEET = "EnemyFleet";
        public const string CONTEXT_VSEC_FLEET = "VSECFleet";
        public const string CONTEXT_CRAFT_FLEET = "CraftFleet";
        public const string CONTEXT_FLEET_ALIEN = "AlienFleet";
        public const string CONTEXT_COOP_FLEET = "CoopFleet";
        public const string CONTEXT_VEGA = "Vega";
        /// <summary>
        /// Context keys for the black market dock state. Init and ResponseOnBlackMarketDock write
        /// them, and GetAttachedBlackedMarket reads CONTEXT_KEY_BLACK_MARKET_ID back to look up the
        /// market object.
        /// </summary>
        public const string CONTEXT_KEY_BLACK_MARKET_DOCK = "blackMarketDock";
        public const string CONTEXT_KEY_BLACK_MARKET_ID = "blackMarketId";
        public const string CONTEXT_KEY_MARKET_TYPE = "blackMarketType";

        /// <summary>
        /// Redirect value stored in "battle.battleInstance" whenever the fleet has no battle. It
        /// uses the same leading '&gt;' form as the other redirect values written in Init.
        /// </summary>
        public const string EMPTY_BATTLE_INSTANCE_REDIRECT = ">/static.emptyCombatInstance";
        #endregion

        #region Float Constants
        /// <summary>
        /// Turn rate in degrees per second used by UpdateRotation. For example, a 90 degree turn
        /// takes 90 / 240 = 0.375 s.
        /// </summary>
        public const float ROTATE_SPEED = 240.0f;
        /// <summary>
        /// Slow continuous spin applied by UpdateRotation instead of turning toward a heading, used
        /// when PlayerId is "1" and Health is exactly 0.
        /// </summary>
        public const float DRIFT_ROTATE_SPEED = 5.0f;
        /// <summary>
        /// Seconds subtracted from the warp duration in ResponseOnInstanceWarpOut to get the length
        /// of the pre-warp process.
        /// </summary>
        public const float WARP_FADE_TIME = 0.5f;
        #endregion

        #region ints
        /// <summary>
        /// Named values for the aggression state carried by "vsec" messages. ResponseOnVSECStatus
        /// stores whatever state arrives without comparing it to these.
        /// </summary>
        public const int VSEC_STATE_PASSIVE = 0;
        public const int VSEC_STATE_PATROL = 1;
        public const int VSEC_STATE_AGGRESSIVE = 2;
        public const int VSEC_STATE_ATTACK = 3;
        #endregion

        #region Lib.Core.Record.Voice
        /// <summary>
        /// ResponseOnNameAttr assigns this value, as a string, to mVoiceActor for VSEC, craft and
        /// several Vega fleet types.
        /// </summary>
        public const int VSEC_VOICE_ACTOR = 13;
        public const int FLAGSHIP_VOICE_ACTOR = 14;
        #endregion
        #endregion

        #region Constants
        private static Lib.Core.Logging.Logger log = Lib.Core.Logging.Log.GetLoggerForClass(typeof(MetaFleetController));

        /// <summary>
        /// Maps each descriptor type to a file suffix ending in ".prefab". The fleet's
        /// mFleetDescriptorType is the key that selects its entry.
        /// </summary>
        public static readonly Dictionary<FleetDescriptorTypes, string> FleetDescriptorURLs = new Dictionary<FleetDescriptorTypes, string>() {
            {FleetDescriptorTypes.Default, ".prefab"},
            {FleetDescriptorTypes.Enemy, "_enemy.prefab"},
            {FleetDescriptorTypes.VEGA_Ore, "_vega_ore.prefab"},
            {FleetDescriptorTypes.VEGA_Rads, "_vega_rads.prefab"},
            {FleetDescriptorTypes.VEGA_Void, "_vega_void.prefab"}
        };
        #endregion

        #region Events
        /// <summary>
        /// The handlers raise these after the related fields are set, and they null-check each one,
        /// so having no subscriber is fine.
        /// </summary>
        public event Action<int, int> OnCargoCapacityChanged;
        public event Action<float, float, bool> OnWarpOut;
        public event Action OnIdle;
        public event Action<Vector2, Vector2> OnMove;
        public event Action OnTarget;
        public event Action<bool> OnSelect;
        public event Action OnFleetStatusUpdate;
        public event Action<string> OnGuardBase;
        /// <summary>
        /// Receives the raw escort state integer parsed from an "ea" message.
        /// </summary>
        public event Action<int> OnEscortStateChange;

        /// <summary>
        /// The values of EscortState(); Escortable is a fleet in a formed escort group, which
        /// more escorts may join.
        /// </summary>
        public enum EscortStates
        {
            /// <summary>
            /// Each value is cast from FleetEscortManager.FleetEscortState, so the two enums stay
            /// numerically equal and an int from either can be compared with the other.
            /// </summary>
            None = (int)FleetEscortManager.FleetEscortState.None,
            PendingRequest = (int)FleetEscortManager.FleetEscortState.PendingRequest,
            PendingAccept = (int)FleetEscortManager.FleetEscortState.PendingAccept,
            Escortable = (int)FleetEscortManager.FleetEscortState.Target,
        }
        public event Action OnPlayFleetSelect;
        public event Action OnPlayFleetDefeated;
        public event Action OnPlayShareCargo;
        /// <summary>
        /// Arguments are the previous state, the new state and the aggression target. On the first
        /// "vsec" message the previous state is -1.
        /// </summary>
        public event Action<int, int, string> OnAggressionStateChange;
        public event Action OnNameAttrSet;
        public event Action<bool> OnDockedToBlackMarket;
        public event Action<bool> OnThiefStateChange;
        public event Action OnPlayFlagshipEscortFull;
        public event Action<bool> OnFlagshipFleetForceRecall;
        public event Action<bool> OnEscortTargetStateChange;
        public event Action OnControllerReady;
        /// <summary>
        /// Raised only through SetPeaceState with the new peace state and a delay. Callers pass 0
        /// for an immediate change and 2.0 for a deferred one.
        /// </summary>
        public event Action<global::Game.Controllers.Fleet.ProxyFleet.PeaceState, float> OnPeaceStateChange;
        public event Action<int> OnFreeBattleSlotsChanged;
        public event Action<string> OnModifiersRecieved;
        #endregion

        #region Fleet variables

        #region Private Vars
        private int mFleetId;
        /// <summary>
        /// Starts as "1" and is replaced by SetTarget. The mTarget object is looked up separately
        /// and can be null even when this id is set.
        /// </summary>
        private string mTargetId = "1";
        private int mCapacity;
        private int mCargo;
        private int mPlayerLevel = 1;
        private string mPlayerName = string.Empty;
        private string mPlayerVIPRank = string.Empty;
        /// <summary>
        /// -1 together with the "unset" target below marks that no "vsec" status has arrived yet.
        /// Init copies both values into the context.
        /// </summary>
        private int mAggressionState = -1;
        private string mAggressionTarget = "unset";
        private MetaObjectController mTarget;
        private string mFleetType;
        private string mContextMenuType;
        private string mDestroyerPlayerId = string.Empty;
        private string mDestroyerAllianceId = string.Empty;
        private string mDestroyerAllianceTag = string.Empty;
        /// <summary>
        /// First taken from the constant attributes, then replaced by the activity template when
        /// one is present, and finally set again by OnFleetTemplateLoaded.
        /// </summary>
        private string mFleetTemplate;
        /// <summary>
        /// Lazy cache for FleetMissionType. It is empty until that property is first read.
        /// </summary>
        private string mSavedMissionType = string.Empty;
        /// <summary>
        /// Set only when the constant attributes carry an "activity/template" pair. A non-empty
        /// mActivityTemplate is what makes IsPeakFleet true.
        /// </summary>
        private string mActivityName;
        private string mActivityTemplate;
        /// <summary>
        /// Set once in OnAllDataRecieved. It also guards that method so its registration steps run
        /// a single time.
        /// </summary>
        private bool mFleetControllerReady = false;
        private FleetDescriptorTypes mFleetDescriptorType;
        /// <summary>
        /// -1 until ResponseOnConstAttr parses a numeric home planet into its sector map id.
        /// </summary>
        private int mHomeSector = -1;
        /// <summary>
        /// Set by ResponseOnNameAttr for local fleets and cleared at the end of ResponseOnVarAttr.
        /// It stops the cargo view messages from firing for the attribute update that follows a
        /// name update.
        /// </summary>
        private bool mRespNameAttr = false;

        #region Moving and displaying
        /// <summary>
        /// The displayed position is Vector2.Lerp(mStartPos, mEndPos, mProgress), with mProgress
        /// running from 0 to 1 along the current move.
        /// </summary>
        protected Vector2 mStartPos, mEndPos;
        protected float mProgress;
        /// <summary>
        /// Degrees. mRotation may sit outside 0 to 360 so that turns can take the short way round;
        /// DisplayRotation gets the value mod 360.
        /// </summary>
        protected float mTargetRotation;
        protected float mRotation;
        #endregion

        #region Flags and states
        protected bool mIsSelected = false;
        protected string mDockedMarketType = string.Empty;
        protected bool mIsDockedToBlackMarket = false;
        protected bool mIsThief = false;
        #endregion

        #region Processes
        /// <summary>
        /// Each field is null when its timer is not running. Completion callbacks set it back to
        /// null, reset handlers reuse a live process rather than register a second one, and Dispose
        /// unregisters all five.
        /// </summary>
        Process mMoveProcess = null;
        Process mBattleProcess = null;
        Process mWarpCooldownProcess = null;
        Process mJumpCooldownProcess = null;
        Process mWarpProcess = null;
        #endregion

        #region Cooperative/Peak Fleet
        /// <summary>
        /// Set only in ResponseOnFleetDestroyed, for fleets with PlayerId "1" when the cargo_thief
        /// feature is on.
        /// </summary>
        private bool mIsSharedCargo;
        /// <summary>
        /// This flag and mFleetTemplateLoaded below must both be true before OnAllDataRecieved
        /// marks the controller ready, whichever of the two arrives last.
        /// </summary>
        private bool mEndRecieved;
        private bool mFleetTemplateLoaded;
        #endregion

        #region Escort
        /// <summary>
        /// IsEscortable tests this for non-zero and SupportsMultipleEscorts for greater than 1.
        /// ResponseOnConstAttr resets it to 1 for local fleets, and a jumpBoost flagship can raise
        /// it through ProcessJumpBoostBonuses.
        /// </summary>
        private int mMaxEscorts = 1;
        private bool mForcedRecall = false;
        /// <summary>
        /// Lazily built by EscortIdentifier and then kept, so later changes to PlayerId or FleetId
        /// do not alter it.
        /// </summary>
        private string mEscortIdentifier;

        private bool mHasAllianceFlagship = false;
        private bool mHasJumpAbility = false;
        private int mMinEscortLevel = 0;
        #endregion

        // Audio stuff
        private string mFlagshipType = string.Empty;
        /// <summary>
        /// Last modifier string from a "bfs" message. An empty value sets "modifiersEnabled" to 0.
        /// </summary>
        private string mModifierCache = string.Empty;
        /// <summary>
        /// Kept as a string so it can be compared directly in HasAudioProperty. VoiceActorInt
        /// parses it on each read.
        /// </summary>
        private string mVoiceActor = "1";
        #endregion
        #endregion

        #region Fleet getters/setters
        public string FleetType
        {
            get { return mFleetType; }
        }
        /// <summary>
        /// Returns the id of the current map the fleet is in
        /// </summary>
        public override int MapId
        {
            // Always read from the owning controller rather than stored, so it follows the map the
            // controller represents.
            get { return Controller.MapId; }
        }

        /// <summary>
        /// The id of the fleet as registered in the FleetManager
        /// </summary>
        public int FleetId
        {
            get { return mFleetId; }
        }
        /// <summary>
        /// The total cargo capacity of this fleet
        /// </summary>
        public int Capacity
        {
            get { return mCapacity; }
        }
        /// <summary>
        /// The current amount of cargo on board
        /// </summary>
        public int Cargo
        {
            get { return mCargo; }
        }
        /// <summary>
        /// Id of the target object
        /// </summary>
        public string TargetId
        {
            get { return mTargetId; }
        }
        /// <summary>
        /// Target object controller
        /// </summary>
        public MetaObjectController Target
        {
            get { return mTarget; }
        }
        /// <summary>
        /// End point 
        /// </summary>
        public Vector2 EndPos
        {
            get { return mEndPos; }
        }
        /// <summary>
        /// Current VSEC aggression state
        /// </summary>
        public int AggressionState
        {
            get { return mAggressionState; }
        }
        /// <summary>
        /// Target for the VSEC to aggress against
        /// </summary>
        public string AggressionTarget
        {
            get { return mAggressionTarget; }
        }
        /// <summary>
        /// whether or not the fleet is currently moving
        /// </summary>
        public bool IsMoving
        {
            // True from SetMove until OnCompleteMove or a warp-out clears the move process.
            get { return (mMoveProcess != null); }
        }
        /// <summary>
        /// Sharing its cargo
        /// </summary>
        public bool IsShared
        {
            get { return (mIsSharedCargo); }
        }
        /// <summary>
        /// Player Id of the fleet that destroyed this one
        /// </summary>
        public string DestroyerPlayerId
        {
            get { return mDestroyerPlayerId; }
        }
        /// <summary>
        /// Alliance Id of the fleet that destroyed this one
        /// </summary>
        public string DestroyerAllianceId
        {
            get { return mDestroyerAllianceId; }
        }
        /// <summary>
        /// is this fleet a peak fleet
        /// </summary>
        public bool IsPeakFleet
        {
            // True only when ResponseOnConstAttr found a valid "activity/template" pair.
            get { return string.IsNullOrEmpty(mActivityTemplate) == false; }
        }
        /// <summary>
        /// can this fleet jump; server to client communication on this fleet's flagship type
        /// </summary>
        public bool HasJumpAbility
        {
            get
            {
                return mHasJumpAbility;
            }
        }
        /// <summary>
        /// tells whether this fleets flagship has been recalled by the alliance it is in
        /// </summary>
        public bool ForcedRecall
        {
            get { return mForcedRecall; }
        }
        /// <summary>
        /// Whether or not the fleet is selected
        /// </summary>
        public bool IsSelected
        {
            get { return mIsSelected; }
            // Raises OnSelect on every assignment, even when the value does not change.
            set
            {
                mIsSelected = value;
                if (OnSelect != null)
                {
                    OnSelect(mIsSelected);
                }
            }
        }
        /// <summary>
        /// whether this fleet has a valid loot target
        /// </summary>
        public bool IsThief
        {
            get { return mIsThief; }
        }
        /// <summary>
        /// whether this fleet is docked to a black market
        /// </summary>
        public bool IsDockedToBlackMarket
        {
            get { return mIsDockedToBlackMarket; }
        }
        /// <summary>
        /// what the type of the black market this fleet is docked to is
        /// </summary>
        public string DockedMarketType
        {
            get { return mDockedMarketType;}
        }
        /// <summary>
        /// returns player level of the fleets owner
        /// </summary>
        public override int PlayerLevel
        {
            get { return mPlayerLevel; }
        }
        /// <summary>
        /// returns the name of the player who owns this fleet
        /// </summary>
        public override string PlayerName
        {
            get { return mPlayerName; }
        }
        /// <summary>
        /// returns the VIP Level of this fleet
        /// </summary>
        public int PlayerVIPRank
        {
            // Converts the stored rank string through the base's VIP incentives lookup on each
            // read rather than caching the result.
            get { return RootView.Inst.BaseControl.VIPIncentives.GetVIPLevelRank(mPlayerVIPRank); }
        }
        public string PlayerVIPRankString
        {
            get { return mPlayerVIPRank; }
        }
        //// returns whether or not the fleetcontroller is ready
        public bool FleetControllerReady
        {
            get { return mFleetControllerReady; }
        }

        /// <summary>
        /// gets the type of descriptor this fleet has
        /// </summary>
        public FleetDescriptorTypes FleetDescriptorType
        {
            get { return mFleetDescriptorType; }
        }
        /// <summary>
        /// returns the fleet's mission type, if it exists
        /// </summary>
        public string FleetMissionType
        {
            get
            {
                // The context lookup falls back to "_", which is non-empty and therefore cached.
                // Once cached, it is kept even if "fleetTemplate.missionKey" appears later, while
                // an empty result is looked up again on the next read.
                if (string.IsNullOrEmpty(mSavedMissionType))
                {
                    mSavedMissionType = CurrentContext.GetValueOrElse("fleetTemplate.missionKey", "_");
                }
                return mSavedMissionType;
            }
        }

        /// <summary>
        /// gets the name of the template this fleet uses
        /// </summary>
        public string FleetTemplate { get { return mFleetTemplate; } }

        /// <summary>
        /// returns the homeSector of the fleet
        /// </summary>
        public int HomeSector
        {
            get { return mHomeSector; }
        }

        /// <summary>
        /// An escort identifier string generated from playerId, id, and fleetId
        /// </summary>
        public string EscortIdentifier
        {
            get
            {
                // Builds "PlayerId:FleetId" on first read, for example player "5023" with fleet 2
                // gives "5023:2". SetTarget compares this value against the escort manager's
                // target for the local fleet.
                return mEscortIdentifier ?? (mEscortIdentifier = StringUtil.EmptyStringBuilder.Append(PlayerId).Append(':').Append(FleetId).ToString());
            }
        }
        /// <summary>
        /// determines whether the fleet allows multiple escort ships
        /// </summary>
        public bool SupportsMultipleEscorts
        {
            get { return mMaxEscorts > 1; }
        }
        /// <summary>
        /// if the fleet is one of the player's fleets, it can be escorted
        /// </summary>
        public bool IsEscortable
        {
            get { return mMaxEscorts != 0; }
        }
        /// <summary>
        /// gets whether or not this player's flagship is a alliance flagship
        /// </summary>
        public bool HasAllianceFlagship
        {
            get { return mHasAllianceFlagship; }
        }
        /// <summary>
        /// checks if this fleet is a co-op fleet
        /// </summary>
        public bool IsCoopFleet
        {
            // Reads through the "fleetTemplate" redirect, so the answer depends on which template
            // OnFleetTemplateLoaded has pointed it at.
            get { return CurrentContext.GetValueOrElse("fleetTemplate.maxAssistingPlayers", 0) > 0; }
        }


        /// <summary>
        /// the number of free battle slots
        /// </summary>
        public int FreeBattleSlots { get { return CountFreeBattleSlots(CurrentContext.Get("battle.battleInstance")); } }
        /// <summary>
        /// gets this fleet's min level requirement to be an escort
        /// </summary>
        public int MinEscortLevel { get { return mMinEscortLevel; } }
        #endregion

        #region Parent functions
        /// <summary>
        /// base.Init runs first, then the defaults are written into CurrentContext. This gives
        /// bindings and GetValueOrElse reads a value for each key before any server message
        /// arrives.
        /// </summary>
        public override void Init(MetaController controller, string contextStr)
        {
            base.Init(controller, contextStr);
            GameData.Context ctx = CurrentContext;

            ctx["playerbattle"] = 0;
            ctx["playerId"] = "1";
            ctx["isLocalPlayer"] = 0;
            ctx["level"] = 0;
            ctx["typeName"] = string.Empty;
            ctx["player"] = string.Empty;
            ctx["playerLevel"] = 1;
            ctx["guardBase"] = "0";
            ctx["homePlanet"] = string.Empty;
            ctx["homeSector"] = -1;
            ctx["isInHomeSector"] = 0;
            ctx["allianceId"] = "0";
            ctx["allianceTag"] = "0";
            ctx["fleetType"] = string.Empty;

            // The battle state key starts as BATTLE_NONE, and OnCompleteJoin later moves it to
            // BATTLE_STARTED.
            ctx[ACTIVITY_BATTLE_STATE] = BATTLE_NONE;

            // Points at the empty combat instance until ResponseOnBattleCreated sets a real
            // instance path.
            ctx["battle.battleInstance"] = EMPTY_BATTLE_INSTANCE_REDIRECT;

            // The same "activity" sub-context is later handed to the move and pre-warp
            // ProgressProcess instances.
            GameData.Context ectx = ctx.Get("activity");
            ectx["rem"] = 0.0f;
            ectx["cur"] = 0.0f;
            ectx["show"] = 0.0f;

            // -1 is the initial value here, before SetAggregateTime creates a timer process that
            // uses the "timer" sub-context.
            ctx["timer.rem"] = -1.0f;
            ctx["name"] = string.Empty;

            ectx = ctx.Get("health");
            ectx["cur"] = 1.0f;
            ectx["max"] = 1.0f;

            // elapsed equals duration and rem is 0, so each cooldown context starts out at its end
            // state until a "wc" or "jc" message starts a process.
            ectx = ctx.Get("warpcooldown");
            ectx["rem"] = 0.0f;
            ectx["elapsed"] = 1.0f;
            ectx["duration"] = 1.0f;

            ectx = ctx.Get("jumpcooldown");
            ectx["rem"] = 0.0f;
            ectx["elapsed"] = 1.0f;
            ectx["duration"] = 1.0f;

            ectx = ctx.Get("cargo");
            ectx["cur"] = 0;
            ectx["max"] = 0;
            ectx["percent"] = 0;

            ectx = ctx.Get("map");
            ectx["visible"] = 0;
            ectx["isPlanet"] = 0;
            ectx["id"] = 0;

            // Escort keys start with the manager's empty escort context and zero counts.
            // ResponseOnEscort and ResponseOnEscortInformation replace them.
            CurrentContext["escort"] = FleetEscortManager.EMPTY_ESCORT_CONTEXT;
            CurrentContext["escortRemaining"] = 0;
            CurrentContext["escortPinned"] = 0;
            CurrentContext["aggressionState"] = mAggressionState;
            CurrentContext["aggressionTarget"] = mAggressionTarget;

            CurrentContext["thief"] = 0;

            CurrentContext[CONTEXT_KEY_BLACK_MARKET_DOCK] = 0;
            CurrentContext[CONTEXT_KEY_BLACK_MARKET_ID] = string.Empty;
            CurrentContext[CONTEXT_KEY_MARKET_TYPE] = string.Empty;

            // Default redirects for having no flagship or ability component. ResponseOnFlagship
            // writes these same values back when it receives empty types.
            CurrentContext["flagshipType"] = string.Empty;
            CurrentContext["flagshipTypeRedirect"] = ">/objects.EmptyHull";
            CurrentContext["abilityCompType"] = string.Empty;
            CurrentContext["abilityCompRedirect"] = ">/static.fleetAbilityComp";

            // Uses the ">!" redirect form. OnFleetTemplateLoaded replaces it with the fleet's own
            // template object.
            CurrentContext["fleetTemplate"] = ">!/static.fleetTemplate";

            CurrentContext["modifiersEnabled"] = 0;
        }

        /// <summary>
        /// The market is detached before base.Dispose, while Controller and CurrentContext are
        /// still in their pre-dispose state, because GetAttachedBlackedMarket reads both to find
        /// the market.
        /// </summary>
        public override void Dispose()
        {
            DetatchFromBlackMarketController();
            base.Dispose();
            this.SafeUnRegisterProcess<Process>(ref mMoveProcess);
            this.SafeUnRegisterProcess<Process>(ref mBattleProcess);
            this.SafeUnRegisterProcess<Process>(ref mWarpCooldownProcess);
            this.SafeUnRegisterProcess<Process>(ref mJumpCooldownProcess);
            this.SafeUnRegisterProcess<Process>(ref mWarpProcess);
        }
        #endregion

        #region Overloaded response functions
        /// <summary>
        /// tokens[0] is the message code and most arguments start at tokens[2]. Floats are parsed
        /// with the invariant culture so a '.' decimal point works on any device locale. A short or
        /// non-numeric message throws from the indexing or Parse calls, and unknown codes fall
        /// through to base.Dispatch.
        /// </summary>
        public override bool Dispatch(string[] tokens)
        {
            switch (tokens[0])
            {
                case "i":
                    // "i" carries x, y and rotation; "p" below uses the same layout.
                    ResponseOnFleetIdle(int.Parse(tokens[2]), int.Parse(tokens[3]), float.Parse(tokens[4], System.Globalization.CultureInfo.InvariantCulture));
                    return true;
                case "p":
                    ResponseOnFleetMoved(int.Parse(tokens[2]), int.Parse(tokens[3]), float.Parse(tokens[4], System.Globalization.CultureInfo.InvariantCulture));
                    return true;
                case "m":
                    // "m" carries start x/y, end x/y, progress, total time in milliseconds and
                    // aggregate time.
                    ResponseOnInstanceMove(int.Parse(tokens[2]), int.Parse(tokens[3]), int.Parse(tokens[4]), int.Parse(tokens[5]), float.Parse(tokens[6], System.Globalization.CultureInfo.InvariantCulture), float.Parse(tokens[7], System.Globalization.CultureInfo.InvariantCulture), float.Parse(tokens[8], System.Globalization.CultureInfo.InvariantCulture));
                    return true;
                case "mi":
                    // "mi" is the same as "m" with the target id and a validity flag placed in
                    // front of the coordinates.
                    ResponseOnInstanceIntercept(tokens[2], int.Parse(tokens[3]), int.Parse(tokens[4]), int.Parse(tokens[5]), int.Parse(tokens[6]), int.Parse(tokens[7]), float.Parse(tokens[8], System.Globalization.CultureInfo.InvariantCulture), float.Parse(tokens[9], System.Globalization.CultureInfo.InvariantCulture), float.Parse(tokens[10], System.Globalization.CultureInfo.InvariantCulture));
                    return true;
                case "wo":
                    // The last token is a flag where any non-zero value marks the warp as
                    // uninterruptable.
                    ResponseOnInstanceWarpOut(int.Parse(tokens[2]), float.Parse(tokens[3], System.Globalization.CultureInfo.InvariantCulture), float.Parse(tokens[4], System.Globalization.CultureInfo.InvariantCulture), float.Parse(tokens[5], System.Globalization.CultureInfo.InvariantCulture), tokens[6], int.Parse(tokens[7]), int.Parse(tokens[8]) != 0);
                    return true;
                case "ww":
                    // Only tokens[4] is read from a "ww" message, as the aggregate time.
                    ResponseOnInstanceWarpWait(float.Parse(tokens[4], System.Globalization.CultureInfo.InvariantCulture));
                    return true;
                case "wc":
                    ResponseOnInstanceWarpCooldown(float.Parse(tokens[2], System.Globalization.CultureInfo.InvariantCulture), float.Parse(tokens[3], System.Globalization.CultureInfo.InvariantCulture));
                    return true;
                case "jc":
                    ResponseOnInstanceJumpCooldown(float.Parse(tokens[2], System.Globalization.CultureInfo.InvariantCulture), float.Parse(tokens[3], System.Globalization.CultureInfo.InvariantCulture));
                    return true;
                case "an":
                    // tokens[6] holds "allianceId:allianceTag". Without a ':' the second index
                    // throws.
                    string[] targetAllianceArr = tokens[6].Split(':');
                    ResponseOnNameAttr(tokens[2], int.Parse(tokens[3]), tokens[4], int.Parse(tokens[5]), targetAllianceArr[0], targetAllianceArr[1], tokens[7], tokens[8]);
                    return true;
                case "gb":
                    ResponseOnInstanceGuardBase(tokens[2]);
                    return true;
                case "vsec":
                    ResponseOnVSECStatus(int.Parse(tokens[2]), tokens[3]);
                    return true;
                case "bm":
                    ResponseOnBlackMarketDock(int.Parse(tokens[2]), tokens[3]);
                    return true;
                case "k":
                    ResponseOnFleetDestroyed(tokens[2], tokens[3], int.Parse(tokens[4]));
                    return true;
                case "th":
                    ResponseOnThiefStateChanged(tokens[2], tokens[3]);
                    return true;
                case "end":
                    ResponseOnInitialPropertiesCompleted();
                    return true;
                case "flg":
                    ResponseOnFlagship(tokens[2], tokens[3]);
                    return true;
                case "bfs":
                    // "bfs" passes tokens[1] to the handler, unlike the other codes, which start
                    // at tokens[2].
                    ResponseOnModifiers(tokens[1], tokens[2]);
                    return true;
                case "ee":
                    // Both escort handlers receive the whole token array because they read
                    // optional or extra positions themselves.
                    ResponseOnEscortInformation(tokens);
                    return true;
                case "ea":
                    ResponseOnEscort(tokens);
                    return true;

            }
            return base.Dispatch(tokens);
        }

        public string ModifierCache { get { return mModifierCache; } }
        /// <summary>
        /// Caches the string and notifies subscribers before updating the context flag, so a
        /// subscriber reading "modifiersEnabled" during the event still sees the previous value.
        /// </summary>
        private void ResponseOnModifiers(string playerId, string modifierInfo)
        {
            mModifierCache = modifierInfo;

            if (OnModifiersRecieved != null)
            {
                OnModifiersRecieved.Invoke(mModifierCache);
            }

            CurrentContext["modifiersEnabled"] = (modifierInfo == string.Empty) ? 0 : 1;
        }

        private void ResponseOnThiefStateChanged(string lootPlayerId, string lootAllianceInfo)
        {
            
            //this functionality only matters if you're the local player; enemies don't need to change state
            if (PlayerId == "1") { return; }
            // The thief state is also skipped entirely unless the "cargo_thief" feature is
            // enabled.
            if (!RootView.Inst.IsFeatureEnabled("cargo_thief")) {
                return;
            }

            // An empty loot player id clears the thief state, and any non-empty id sets it. The id
            // itself is stored in "stoleFromPlayerId" either way.
            int isThief = string.IsNullOrEmpty(lootPlayerId) ? 0 : 1;
            CurrentContext["thief"] = isThief;
            CurrentContext["stoleFromPlayerId"] = lootPlayerId;

            mIsThief = (isThief == 1);
            if(OnThiefStateChange != null) {
                OnThiefStateChange(mIsThief);
            }
        }

        /// <summary>
        /// destroyerAllianceInfo must have three ':' parts (id, tag, name) because indexes 1 and 2
        /// are read below. For example, "77:ABC:Alpha" gives id "77", tag "ABC", name "Alpha".
        /// </summary>
        private void ResponseOnFleetDestroyed(string destroyerId, string destroyerAllianceInfo, int shared)
        {
            string[] destroyerAllianceArr = destroyerAllianceInfo.Split(':');

            mDestroyerPlayerId = destroyerId;
            mDestroyerAllianceId = destroyerAllianceArr[0];
            mDestroyerAllianceTag = destroyerAllianceArr[1];

            if (PlayerId == "1" && RootView.Inst.IsFeatureEnabled("cargo_thief")) //if you're destroying this fleet and the cargo_thief feature is enabled, let the UI display in response
            {
                // Only a value of exactly 1 counts as shared. The share-cargo sound plays only in
                // that case.
                mIsSharedCargo = shared == 1;
                if (mIsSharedCargo) {
                    PlayShareCargoSound();
                }
                CurrentContext["shared"] = (shared);
                // Rewrites the "player" label to add or remove the destroyer's alliance tag,
                // depending on the shared flag just set.
                SetFleetCargoInfo(mDestroyerAllianceTag);
            }

            //Set only the context that will be displayed to player
            GameData.Context destroyerContext = CurrentContext.Get("fleetDestroyer");
            // isLocalPlayer in the destroyer sub-context is 1 only when the destroyer id equals
            // the configured USER_ID.
            destroyerContext["isLocalPlayer"] = (destroyerId == Singleton<Config>.Inst.USER_ID) ? 1 : 0;
            destroyerContext["playerId"] = destroyerId;
            destroyerContext["allianceId"] = destroyerAllianceArr[0];
            destroyerContext["allianceTag"] = destroyerAllianceArr[1];
            destroyerContext["allianceName"] = destroyerAllianceArr[2];
            // A tag of "0" is treated as no alliance, matching the "0" default Init writes for
            // allianceTag, and selects the other-player text.
            if (mDestroyerAllianceTag != "0") {
                destroyerContext["displayInfo"] = "[/s.thief_alliance]";
            } else {
                destroyerContext["displayInfo"] = "[/s.thief_another_player]";
            }

            // When the local player's own fleet is destroyed it raises the defeat event and
            // returns to peace with no delay.
            if (IsOwnedByLocalPlayer)
            {
                if (OnPlayFleetDefeated != null)
                {
                    OnPlayFleetDefeated();
                }
                SetPeaceState(global::Game.Controllers.Fleet.ProxyFleet.PeaceState.Peace, 0.0f);
            }
        }

        /// <summary>
        /// The tag is wrapped in "&amp;#91;" and "&amp;#93;" (HTML entities for square brackets)
        /// plus a trailing space. For example, label "Raider (12)" with tag "ABC", not shared,
        /// becomes "&amp;#91;ABC&amp;#93; Raider (12)"; when shared, that exact prefix is removed
        /// again.
        /// </summary>
        private void SetFleetCargoInfo(string destroyerAllianceTag)
        {
            //Set the text that's displayed in the alliance info label
            if (destroyerAllianceTag != "0") {
                string labelText = string.Empty;
                if (mIsSharedCargo) {
                    //Remove the destroyerAllianceTag from the label text to show there is no pillage
                    labelText = CurrentContext["player"].ToString().Replace((StringUtil.EmptyStringBuilder.Append("&#91;").Append(destroyerAllianceTag).Append("&#93; ").ToString()), string.Empty);
                    CurrentContext["player"] = labelText;
                } else {
                    //Add the destroyer's alliance tag to the label text to show who is getting pillaged
                    labelText = StringUtil.EmptyStringBuilder.Append("&#91;").Append(destroyerAllianceTag).Append("&#93; ").Append(CurrentContext["player"]).ToString();
                    CurrentContext["player"] = labelText;
                }

            }
        }

        /// <summary>
        /// Does nothing when no market id is stored or the market object cannot be found.
        /// </summary>
        private void DetatchFromBlackMarketController()
        {
            MetaMarketController marketController = GetAttachedBlackedMarket();
            if (marketController != null)
            {
                marketController.DetachPlayerFleet(this);
            }

        }

        /// <summary>
        /// Always detaches from the previously stored market first, so re-docking or undocking does
        /// not leave the fleet attached to an old market. An id of 0 means undocked.
        /// </summary>
        private void ResponseOnBlackMarketDock(int id, string type)
        {
            DetatchFromBlackMarketController();

            mIsDockedToBlackMarket = id != 0;
            
            CurrentContext[CONTEXT_KEY_BLACK_MARKET_DOCK] = id;

            // The market type is written to the context only when non-empty. mDockedMarketType is
            // cleared when the type is empty.
            if (!string.IsNullOrEmpty(type))
            {
                CurrentContext[CONTEXT_KEY_MARKET_TYPE] = type;
                mDockedMarketType = type;
            }
            else
            {
                mDockedMarketType = string.Empty;
            }

            if (mIsDockedToBlackMarket)
            {
                // The market id is "MapId:id", for example map 12 and dock 3 give "12:3". It must
                // be written before the lookup below because GetAttachedBlackedMarket reads it.
                CurrentContext[CONTEXT_KEY_BLACK_MARKET_ID] = StringUtil.EmptyStringBuilder.Append(MapId).Append(':').Append(id).ToString();
                //only attach if it's you
                if (IsOwnedByLocalPlayer)
                {
                    MetaMarketController marketController = GetAttachedBlackedMarket();
                    if (marketController != null)
                    {
                        marketController.AttachPlayerFleet(this);
                    }
                }
            }
            else
            {
                CurrentContext[CONTEXT_KEY_BLACK_MARKET_ID] = string.Empty;
                CurrentContext[CONTEXT_KEY_MARKET_TYPE] = string.Empty;
            }

            if (OnDockedToBlackMarket != null)
            {
                OnDockedToBlackMarket(mIsDockedToBlackMarket);
            }

        }

        private void ResponseOnVSECStatus(int state, string target)
        {
            // The old state is captured before the overwrite so subscribers get both the previous
            // and the new value.
            int oldState = mAggressionState;
            mAggressionState = state;
            mAggressionTarget = target;
            CurrentContext["aggressionState"] = state;
            CurrentContext["aggressionTarget"] = target;

            if (OnAggressionStateChange != null)
            {
                OnAggressionStateChange(oldState, mAggressionState, target);
            }
        }

        /// <summary>
        /// After the base idle handling, a local fleet whose target is gone returns to peace at
        /// once. A local fleet whose target is anything other than its own player's fleet or base
        /// returns to peace with a 2.0 delay. A local fleet aimed at its own player's fleet or base
        /// keeps its current peace state.
        /// </summary>
        protected override void ResponseOnInstanceIdle(int x, int y)
        {
            base.ResponseOnInstanceIdle(x, y);

            if (IsOwnedByLocalPlayer && Lib.Core.Process.Disposable.IsNullOrDisposed(Target))
            {
                SetPeaceState(global::Game.Controllers.Fleet.ProxyFleet.PeaceState.Peace, 0.0f);
            }
            else if (IsOwnedByLocalPlayer)
            {
                if (!(Target is MetaFleetController) || Target.PlayerId != PlayerId)
                {
                    if (!(Target is PlanetBaseController) || Target.PlayerId != PlayerId)
                    {
                        SetPeaceState(global::Game.Controllers.Fleet.ProxyFleet.PeaceState.Peace, 2.0f);
                    }
                }
            }

            // ResetState clears the target and the battle timer. UpdateMove(0) then snaps Pos to
            // the lerped position without any turning, because the rotation step is zero.
            ResetState();
            UpdateMove(0.0f);
        }

        /// <summary>
        /// Stores level, names, VIP rank and alliance, then builds the "player" label in one of
        /// three ways: the local owner, PlayerId "1", or any other player. It finishes by
        /// recomputing the fleet type, menu tag and voice actor.
        /// </summary>
        private void ResponseOnNameAttr(string fleetName, int fleetLevel, string playerName, int playerLevel, string allianceId, string allianceTag, string captaincy, string playerVIPRank)
        {
            Level = fleetLevel;
            mPlayerLevel = playerLevel;
            mPlayerName = playerName;
            mPlayerVIPRank = playerVIPRank;
            AllianceId = allianceId;
            AllianceTag = allianceTag;

            // For an alliance flagship, a captaincy value of "0" sets forced recall, and any other
            // value clears it.
            if (HasAllianceFlagship)
            {
                //captaincy "0" != isCaptain != "0"
                ResponseOnFleetForceRecall(captaincy == "0");
            }

            if (IsOwnedByLocalPlayer)
            {
                mRespNameAttr = true;
            }

            GameData.Context ctx = CurrentContext;
            // Only the local player's fleet names are passed through
            // FleetManager.ProcessFleetName, and only when the configured language is not "en_US".
            if (IsOwnedByLocalPlayer && Singleton<Config>.Inst.DEFAULT_LANGUAGE != "en_US")
            {
                fleetName = Singleton<FleetManager>.Inst.ProcessFleetName(fleetName);
            }

            ctx["name"] = fleetName;
            ctx["playerLevel"] = mPlayerLevel;
            ctx["isLocalPlayer"] = IsOwnedByLocalPlayer ? 1 : 0;
            ctx["allianceId"] = allianceId;
            ctx["allianceTag"] = allianceTag;
            ctx["vipRank"] = VIPIncentivesController.GetVIPLevelPath(playerVIPRank, true);

            if (IsOwnedByLocalPlayer)
            {
                StringBuilder full = StringUtil.EmptyStringBuilder;
                // The local label is "name (level)", for example "Scout (7)".
                ctx["player"] = full.Append(fleetName).Append(" (").Append(Level).Append(")").ToString();
            }
            else if (PlayerId == "1")
            {
                // When fleetName differs from BATTLE_NONE, it is used as an object key under
                // "objects." to find a display name and a VEGA_ descriptor.
                if (fleetName != BATTLE_NONE)
                {
                    GameData.Context instance = GameData.Context.Root.Exists("objects." + fleetName) as GameData.Context;
                    string fleetDisplayName = String.Empty;
                    if (instance != null)
                    {
                        instance.TryGetValue("name", out fleetDisplayName);
                        ctx["typeName"] = fleetDisplayName;

                        string enumName = "VEGA_" + fleetName;
                        if (Enum.IsDefined(typeof(FleetDescriptorTypes), enumName))
                        {
                            mFleetDescriptorType = (FleetDescriptorTypes)Enum.Parse(typeof(FleetDescriptorTypes), enumName);
                        }
                    }
                    // Scratch slot i0 carries the level into the label template, which
                    // Scratch.Process expands into the final label text.
                    GameData.Context.Scratch["i0"] = Level;
                    ctx["player"] = GameData.Context.Scratch.Process("[/s.cargo_fleet_label]");
                }
                else
                {
                    // Vega has a command line flavored identity, where it still uses a generic vega label but 
                    // adjusts the level based on context. For right now we'll keep this here until the entire 
                    // architecture of the meta task controller looks to see how to rework the way vega fleets spawn 
                    if (playerName == "VEGA")
                    {
                        // The literal player name "VEGA" is replaced by the name configured on
                        // RootView before it is used as the type name and the label input.
                        playerName = RootView.Inst.VEGA_NAME;
                    }

                    ctx["typeName"] = playerName;
                    GameData.Context.Scratch["s0"] = playerName;
                    GameData.Context.Scratch["i0"] = Level;
                    ctx["player"] = GameData.Context.Scratch.Process("[/s.meta_fleet_label]");
                }

                // For peak fleets the type name comes from the template's nameContext when it
                // exists, and otherwise keeps the value set above.
                if (IsPeakFleet)
                {
                    string currentTypeName = ctx.GetValueOrElse("typeName", string.Empty);
                    ctx["typeName"] = ctx.GetValueOrElse("fleetTemplate.nameContext", currentTypeName);
                }
            }
            else
            {
                StringBuilder full = StringUtil.EmptyStringBuilder;
                // Tags that are empty or "0" are left off. For example, tag "ABC", name "Nova",
                // level 20 gives "&#91;ABC&#93; Nova (20)".
                if (allianceTag.Length > 0 && allianceTag != "0")
                {
                    full.Append("&#91;").Append(allianceTag).Append("&#93; ");
                }
                ctx["player"] = full.Append(PlayerName).Append(" (").Append(Level).Append(")").ToString();

                // The relation is updated only when the alliance controller has a relation entry
                // for this alliance id.
                AllianceRelationsController controller = RootView.Inst.AllianceControl.FindAllianceRelation(allianceId);
                if (controller != null)
                {
                    SetRelation(controller.Stance);
                }

                string enumName = "Enemy";
                if (Enum.IsDefined(typeof(FleetDescriptorTypes), enumName))
                {
                    mFleetDescriptorType = (FleetDescriptorTypes)Enum.Parse(typeof(FleetDescriptorTypes), enumName);
                }
            }
            // The fleet type is computed after Level and the context type are in place because
            // CalculateContextFleetType reads both. The generic-Vega variant is kept separately as
            // the context menu tag.
            mFleetType = CalculateContextFleetType(false);
            ctx["fleetType"] = mFleetType;
            mContextMenuType = CalculateContextFleetType(true);

            // These checks only ever set the VSEC voice actor. Other fleet types keep whatever
            // mVoiceActor already held.
            if (mFleetType == CONTEXT_VSEC_FLEET)
            {
                mVoiceActor = VSEC_VOICE_ACTOR.ToString();
            }

            if (mFleetType == CONTEXT_CRAFT_FLEET)
            {
                mVoiceActor = VSEC_VOICE_ACTOR.ToString();
            }

            if (mFleetType == CONTEXT_ELITE_PROSPECTOR_VEGA || mFleetType == CONTEXT_ELITE_VEGA || mFleetType == CONTEXT_PROSPECTOR_VEGA || mFleetType == CONTEXT_SECTOR_VEGA)
            {
                mVoiceActor = VSEC_VOICE_ACTOR.ToString();
            }

            // Raised last, so subscribers see the finished label, fleet type and voice actor.
            if (OnNameAttrSet != null)
            {
                OnNameAttrSet();
            }
        }

        /// <summary>
        /// The constant attributes are read by position: tokens[2] player id, [3] fleet id, [5]
        /// home planet, [6] template, and an optional [7] "activity/template" pair.
        /// </summary>
        protected override void ResponseOnConstAttr(string[] tokens)
        {
            base.ResponseOnConstAttr(tokens);

            PlayerId = tokens[2];
            mFleetId = int.Parse(tokens[3]);
            mFleetTemplate = tokens[6];

            // split activity into activity state name and fleet template name
            if (tokens.Length > 7)
            {
                // For example, "Raid/raidFleetA" gives activity "Raid" and template "raidFleetA".
                // Anything other than exactly two non-empty parts is ignored, and the template
                // from tokens[6] stays.
                string[] activityStates = tokens[7].Split('/');
                if (activityStates.Length == 2 && !string.IsNullOrEmpty(activityStates[0]) && !string.IsNullOrEmpty(activityStates[1]))
                {
                    mActivityName = activityStates[0];
                    mActivityTemplate = activityStates[1];
                    mFleetTemplate = mActivityTemplate; //isPeakFleet requires mActivityTemplate to be set
                }
            }


            // A template that needs a request loads through a callback later. Otherwise
            // OnFleetTemplateLoaded runs right here, before the map context below is filled.
            if (Singleton<FleetManager>.Inst.TemplateManager.RequiresRequest(mFleetTemplate))
            {
                Singleton<FleetManager>.Inst.TemplateManager.RequestFleetTemplate(mFleetTemplate, Call<string>.Make(OnFleetTemplateLoaded));
            }
            else
            {
                OnFleetTemplateLoaded(mFleetTemplate);
            }

            GameData.Context ctx = CurrentContext;
            GameData.Context mapCtx = ctx.Get("map");
            mapCtx["visible"] = 1;
            mapCtx["isPlanet"] = Controller.IsSectorMap ? 0 : 1;
            mapCtx["id"] = Controller.MapId;

            //Must do this for VEGA fleets because they have admin level alliance ids
            int homeSector = -1;
            // On a non-numeric home planet, TryParse sets homeSector to 0. The context then
            // receives 0 while mHomeSector stays -1. A numeric value is converted to its sector
            // map id before both are stored.
            if (int.TryParse(tokens[5], out homeSector))
            {
                mHomeSector = homeSector = MetaUtils.GetSectorMap(homeSector);
            }

            ctx["homePlanet"] = tokens[5];
            ctx["homeSector"] = homeSector;
            // The fleet counts as in its home sector when the sector of its current map equals the
            // parsed home sector.
            ctx["isInHomeSector"] = (MetaUtils.GetSectorMap(Controller.MapId) == homeSector) ? 1 : 0;

            if (IsOwnedByLocalPlayer)
            {
                // Any earlier escort limit is reset to 1 here. ProcessJumpBoostBonuses can raise
                // it again when a flagship message is handled.
                mMaxEscorts = 1;
            }
        }

        /// <summary>
        /// The variable attributes are read by position: tokens[2] health, [3] cargo, [4] capacity,
        /// [5] score, [6] alliance flagship health. The cargo event fires before the context is
        /// updated below.
        /// </summary>
        protected override void ResponseOnVarAttr(string[] tokens)
        {
            base.ResponseOnVarAttr(tokens);
            Health = float.Parse(tokens[2], System.Globalization.CultureInfo.InvariantCulture);
            Score = int.Parse(tokens[5]);
            mCargo = int.Parse(tokens[3]);
            mCapacity = int.Parse(tokens[4]);
            float allianceFlagshipHealth = float.Parse(tokens[6], System.Globalization.CultureInfo.InvariantCulture);

            if (OnCargoCapacityChanged != null)
            {
                OnCargoCapacityChanged(mCargo, mCapacity);
            }

            GameData.Context ctx = CurrentContext;
            ctx[CONTEXT_LEADERBOARD_SCORE] = Score;
            GameData.Context healthCtx = ctx.Get("health");
            healthCtx["cur"] = Health;
            healthCtx["max"] = 1.0f; //use generic value since right now this is a percentage-based health bar; this proto remains flexible to allow for a fleet health that isn't percentage-based

            GameData.Context cargoCtx = ctx.Get("cargo");
            // Requiring a positive capacity keeps the percentage division below from dividing by
            // zero. A zero capacity writes zeros to the cargo context instead.
            if (mCapacity > 0.0f)
            {
                cargoCtx["cur"] = mCargo;
                cargoCtx["max"] = mCapacity;

                // 100L makes the product a long so a large cargo cannot overflow before the
                // division. Integer division truncates, so 37 of 120 gives 30.
                int cargoPercent = (int)(100L * mCargo / mCapacity);
                cargoCtx["percent"] = cargoPercent;

                // The cargo view messages are sent only for local fleets, and only when this
                // update does not directly follow a name update.
                if (IsOwnedByLocalPlayer && mRespNameAttr == false)
                {
                    OnMessageForViewRecieved(MessageForView.CollectCargo, this);
                    // Only these exact percentages raise CargoFull. For example, 119 of 120 gives
                    // 99 and raises nothing.
                    if (cargoPercent == 100 || cargoPercent == 500)
                    {
                        OnMessageForViewRecieved(MessageForView.CargoFull, this);
                    }
                }
            }
            else
            {
                cargoCtx["cur"] = 0;
                cargoCtx["max"] = 0;
                cargoCtx["percent"] = 0;
            }

            // An alliance flagship fleet whose flagship health reads exactly 0 is force-recalled
            // with the default true flag.
            if (HasAllianceFlagship && allianceFlagshipHealth == 0.0f)
            {
                ResponseOnFleetForceRecall();
            }

            if (IsOwnedByLocalPlayer)
            {
                mRespNameAttr = false;
            }
        }

        protected override void ResponseOnBattle(string battleId, bool joinable)
        {
            // Besides the base handling, SetAggregateTime(0) stops and unregisters the local
            // fleet's timer process. It has no effect for other fleets.
            base.ResponseOnBattle(battleId, joinable);

            //hack to fix remote Battle contexts showing time remaining incorrectly after a player leaves a battle
            SetAggregateTime(0.0f);
        }

        /// <summary>
        /// Only the local fleet gets a countdown. An existing battle process is reset rather than
        /// duplicated, and a rem of 0 or less starts no timer, so OnCompleteJoin is not scheduled.
        /// The instance redirect becomes "&gt;/instances.meta.&lt;MapId&gt;.&lt;battleId&gt;", for
        /// example "&gt;/instances.meta.12.b7".
        /// </summary>
        protected override void ResponseOnBattleCreated(string battleId, string battleServerId, float rem, int isBasebattle, int isLeader)
        {
            base.ResponseOnBattleCreated(battleId, battleServerId, rem, isBasebattle, isLeader);
            GameData.Context activity = CurrentContext.Get(ACTIVITY_BATTLE);
            if (IsOwnedByLocalPlayer)
            {
                activity["rem"] = rem;
                if (rem > 0.0f)
                {
                    if (mBattleProcess != null)
                    {
                        mBattleProcess.Reset(rem, 0.0f, true);
                    }
                    else
                    {
                        ProgressProcess timer = new ProgressProcess();
                        timer.Init(Call.Make(OnCompleteJoin), rem, 0.0f, activity);
                        mBattleProcess = timer;
                        Singleton<Scheduler>.Inst.Register(mBattleProcess);
                    }
                }
            }
            activity["battleInstance"] = StringUtil.EmptyStringBuilder.Append(">/instances.meta.").Append(MapId).Append(".").Append(battleId).ToString();
        }

        /// <summary>
        /// Both cancel and resolve point the battle instance back at the empty redirect, so slot
        /// counts read from it fall back to that instance.
        /// </summary>
        protected override void ResponseOnBattleCancelled(string battleId)
        {
            base.ResponseOnBattleCancelled(battleId);
            GameData.Context ctx = CurrentContext.Get(ACTIVITY_BATTLE);
            ctx["battleInstance"] = EMPTY_BATTLE_INSTANCE_REDIRECT;

        }

        protected override void ResponseOnBattleResolved(string battleId, string result)
        {
            base.ResponseOnBattleResolved(battleId, result);
            GameData.Context ctx = CurrentContext.Get(ACTIVITY_BATTLE);
            ctx["battleInstance"] = EMPTY_BATTLE_INSTANCE_REDIRECT;

        }

        /// <summary>
        /// The disposed check keeps a late Scheduler callback from touching a torn-down fleet. The
        /// state moves to BATTLE_STARTED only if the fleet is still in battle when the join timer
        /// ends.
        /// </summary>
        private void OnCompleteJoin()
        {
            if (IsDisposed)
            {
                return;
            }
            mBattleProcess = null;
            if (ActivityState == ACTIVITY_BATTLE)
            {
                CurrentContext[ACTIVITY_BATTLE_STATE] = BATTLE_STARTED;
                FireBattleStateChangeEvent(BATTLE_STARTED);
            }
        }

        /// <summary>
        /// totalTime arrives in milliseconds and is scaled by 0.001 to seconds. SetTarget must
        /// follow SetMove because SetMove's ResetState clears mTarget, and SetTarget may then
        /// override the peace state with combat.
        /// </summary>
        private void ResponseOnInstanceIntercept(string targetId, int valid, int startX, int startY, int endX, int endY, float progress, float totalTime, float aggregateTime)
        {
            SetMove(new Vector2(startX, startY), new Vector2(endX, endY), progress, totalTime * 0.001f);
            SetTarget(targetId, valid);
            SetAggregateTime(aggregateTime);
        }

        private void ResponseOnInstanceMove(int startX, int startY, int endX, int endY, float progress, float totalTime, float aggregateTime)
        {
            // A plain move sets no target, so the target cleared by ResetState stays null.
            SetMove(new Vector2(startX, startY), new Vector2(endX, endY), progress, totalTime * 0.001f);
            SetAggregateTime(aggregateTime);
        }

        private void ResponseOnFleetMoved(int x, int y, float rot)
        {
            // Start and end are set to the same point, so the lerp yields that point at any
            // progress.
            mEndPos.x = mStartPos.x = x;
            mEndPos.y = mStartPos.y = y;
            SetRotation(rot);
            ResponseOnInstanceMoved(x, y);
        }

        /// <summary>
        /// Snaps to the point and runs idle handling, then clears the aggregate timer. It also sets
        /// mProgress to 1 so the position reads as arrived.
        /// </summary>
        private void ResponseOnFleetIdle(int x, int y, float rot)
        {
            ResponseOnFleetMoved(x, y, rot);
            ResponseOnInstanceIdle(x, y);
            SetAggregateTime(0.0f);
            mProgress = 1.0f;

            if (OnIdle != null)
            {
                OnIdle();
            }
        }

        private void ResponseOnInstanceWarpOut(int mapId, float progress, float duration, float aggregateTime, string senderInfo, int metaWarpType, bool warpUninterruptable)
        {
            // Entering warp stops the move process first. OnUpdate then neither moves nor rotates
            // the fleet, because its activity is no longer move or idle.
            ActivityState = ACTIVITY_WARP;
            if (mMoveProcess != null)
            {
                this.SafeUnRegisterProcess<Process>(ref mMoveProcess);
                mMoveProcess = null;
            }
            // duration is in milliseconds. For example, 3000 gives 3.0 - 0.5 = 2.5 s of pre-warp
            // time.
            float preWarpDuration = duration / 1000.0f - WARP_FADE_TIME;
            GameData.Context ctx = CurrentContext.Get("activity");
            if (mWarpProcess != null)
            {
                mWarpProcess.Reset(preWarpDuration, 0.0f, true);
            }
            else
            {
                ProgressProcess prog = new ProgressProcess();
                prog.Init(Call.Make(OnPreWarpComplete), preWarpDuration, 0.0f, ctx);
                mWarpProcess = prog;
                Singleton<Scheduler>.Inst.Register(mWarpProcess);
            }
            SetAggregateTime(aggregateTime);


            //Check if fleet is coming from a local player escort group
            if (CurrentContext.GetValueOrElse("escort.state", 0) == 0 || CurrentContext.GetValueOrElse("escort.isTarget", 0) == 1)
            {
                MetaView metaView = RootView.Inst.CurrentView as MetaView;
                // The leave-planet voice plays only for the local fleet leaving a planet map for a
                // sector map while a MetaView is showing.
                if (metaView != null && IsOwnedByLocalPlayer && !Controller.IsSectorMap && MetaUtils.IsSectorMap(mapId))
                {
                    metaView.PlayLeavePlanetVoice(this);
                }
                if (OnWarpOut != null)
                {
                    OnWarpOut(progress, duration, warpUninterruptable);
                }

                Controller.OnFleetWarpOut(this, progress, duration, metaWarpType, warpUninterruptable);
            }
        }

        /// <summary>
        /// The disposed check keeps a late Scheduler callback from touching a torn-down fleet.
        /// Clearing the field lets the next warp-out create a new process.
        /// </summary>
        private void OnPreWarpComplete()
        {
            if (IsDisposed)
            {
                return;
            }
            mWarpProcess = null;
        }

        private void ResponseOnInstanceWarpWait(float aggregateTime)
        {
            // Unlike warp-out, warp-wait only sets the warp activity and the aggregate timer. It
            // does not touch the move or warp processes.
            ActivityState = ACTIVITY_WARP;
            SetAggregateTime(aggregateTime);
        }


        private void ResponseOnInstanceJumpCooldown(float progress, float duration)
        {
            ResponseOnCooldown(progress, duration, ref mJumpCooldownProcess, "jumpcooldown", Call.Make(OnCompleteJumpCooldown));
        }

        private void ResponseOnInstanceWarpCooldown(float progress, float duration)
        {
            ResponseOnCooldown(progress, duration, ref mWarpCooldownProcess, "warpcooldown", Call.Make(OnCompleteWarpCooldown));
        }

        /// <summary>
        /// duration arrives in milliseconds. The process starts at 1 - progress. For example,
        /// progress 0.25 with 10000 ms gives a 10 s process starting at 0.75. A running process is
        /// reset in place, and otherwise a new one is bound to the named sub-context and stored
        /// through the ref.
        /// </summary>
        private void ResponseOnCooldown(float progress, float duration, ref Process process, string contextName, Call OnComplete)
        {
            duration /= 1000.0f;
            if (process != null)
            {
                process.Reset(duration, 1.0f - progress, true);
            }
            else
            {
                GameData.Context ctx = CurrentContext.Get(contextName);
                ProgressProcess prog = new ProgressProcess();
                prog.Init(OnComplete, duration, 1.0f - progress, ctx);
                process = prog;
                Singleton<Scheduler>.Inst.Register(process);
            }
        }

        /// <summary>
        /// Forces "rem" to 0 so the context shows a finished cooldown, then notifies status
        /// subscribers. The jump version below does the same for its own process and context.
        /// </summary>
        private void OnCompleteWarpCooldown()
        {
            if (IsDisposed)
            {
                return;
            }
            mWarpCooldownProcess = null;
            CurrentContext["warpcooldown.rem"] = (0.0f);
            if (OnFleetStatusUpdate != null)
            {
                OnFleetStatusUpdate();
            }
        }

        private void OnCompleteJumpCooldown()
        {
            if (IsDisposed)
            {
                return;
            }
            mJumpCooldownProcess = null;
            CurrentContext["jumpcooldown.rem"] = (0.0f);
            if (OnFleetStatusUpdate != null)
            {
                OnFleetStatusUpdate();
            }
        }



        /// <summary>
        /// Stores the guarded object id, notifies subscribers, then refreshes the context menu
        /// state, which reads "guardBase" for Vega fleets.
        /// </summary>
        private void ResponseOnInstanceGuardBase(string targetId)
        {
            CurrentContext["guardBase"] = targetId;

            if (OnGuardBase != null)
            {
                OnGuardBase(targetId);
            }

            TriggerContextMenuStateChange();
        }

        /// <summary>
        /// Empty types restore the default redirects. mHasAllianceFlagship is read through the new
        /// flagship redirect, so it is only updated when a type is given. ProcessJumpBoostBonuses
        /// runs last because it reads the ability redirect set just above.
        /// </summary>
        public void ResponseOnFlagship(string flagshipType, string abilityCompType)
        {
            mFlagshipType = flagshipType;
            CurrentContext["flagshipType"] = flagshipType;
            CurrentContext["abilityCompType"] = abilityCompType;

            if (string.IsNullOrEmpty(flagshipType))
            {
                CurrentContext["flagshipTypeRedirect"] = ">/objects.EmptyHull";
            }
            else
            {
                CurrentContext["flagshipTypeRedirect"] = ">/objects." + flagshipType;
                mHasAllianceFlagship = CurrentContext.GetValueOrElse("flagshipTypeRedirect.isAllianceFlagship", 0) == 1;
            }

            if (string.IsNullOrEmpty(abilityCompType))
            {
                CurrentContext["abilityCompRedirect"] = ">/static.fleetAbilityComp";
            }
            else
            {
                CurrentContext["abilityCompRedirect"] = ">/objects." + abilityCompType;
            }

            ProcessJumpBoostBonuses();
        }

        private void ResponseOnEscort(string[] tokens)
        {
            // tokens[3] is the escort state and tokens[2] identifies the other fleet in the
            // relationship.
            int state = int.Parse(tokens[3]);

            // States 1 and 2 are pending states, shown with the pending escort context and an
            // empty escort group context.
            if (state == 1 || state == 2)
            {
                CurrentContext["escortGroup"] = FleetEscortManager.EMPTY_ESCORT_GROUP_CONTEXT;
                CurrentContext["escort"] = FleetEscortManager.PENDING_ESCORT_CONTEXT;
            }
            // Bind fleets to each other
            if (state == (int)FleetEscortManager.FleetEscortState.Target)
            {
                // Only the Target state binds the two fleets. Every other state removes any
                // existing relationship between them.
                Controller.AddEscortRelationship(FleetEscortManager.GetTargetFromTokens(tokens[2]), this);
            }
            else
            {
                Controller.RemoveEscortRelationship(FleetEscortManager.GetTargetFromTokens(tokens[2]), this);
            }

            // A fleet that is neither local nor an escort target shows the enemy escort context
            // while in the Target state, and the empty one otherwise.
            if (!IsOwnedByLocalPlayer && CurrentContext.GetValueOrElse("escort.isTarget", 0) != 1)
            {
                CurrentContext["escort"] = (state == (int)FleetEscortManager.FleetEscortState.Target) ? FleetEscortManager.ENEMY_ESCORT_CONTEXT : FleetEscortManager.EMPTY_ESCORT_CONTEXT;
            }

            if (OnEscortStateChange != null)
            {
                OnEscortStateChange(state);
            }
        }

        private void ResponseOnEscortInformation(string[] tokens)
        {
            // Missing tokens become -1, and each block below skips its value when it is -1.
            int remaining = (tokens.Length > 2) ? int.Parse(tokens[2]) : -1;
            int pinned = (tokens.Length > 3) ? int.Parse(tokens[3]) : -1;

            if (remaining != -1)
            {
                CurrentContext["escortRemaining"] = remaining;

                // The escort-full event fires only for the local fleet with jump ability once no
                // escort places remain.
                if (IsOwnedByLocalPlayer && mHasJumpAbility)
                {
                    //Full
                    if (remaining == 0 && OnPlayFlagshipEscortFull != null)
                    {
                        OnPlayFlagshipEscortFull();
                    }
                }

                if (!IsOwnedByLocalPlayer && !IsAlliedWithLocalPlayer)
                {
                    // mMaxEscorts - remaining is the number of escorts in the group. For example,
                    // 3 max with 1 remaining gives 2, which selects the target escort context.
                    if (mMaxEscorts - remaining > 0) // Has at least 1 escort ship
                    {
                        CurrentContext["escort"] = FleetEscortManager.TARGET_ESCORT_CONTEXT;
                    }
                    else if (CurrentContext.GetValueOrElse("escort.state", 0) == 0 || CurrentContext.GetValueOrElse("escort.isTarget", 0) == 1)
                    {
                        CurrentContext["escort"] = FleetEscortManager.EMPTY_ESCORT_CONTEXT;
                    }
                }

                if(OnEscortTargetStateChange != null) {
                    OnEscortTargetStateChange((mMaxEscorts - remaining) > 0);
                }
            }

            if (pinned != -1)
            {
                // The token is parsed a second time here and gives the same value as pinned.
                CurrentContext["escortPinned"] = int.Parse(tokens[3]);
            }

            if (IsOwnedByLocalPlayer || IsAlliedWithLocalPlayer)
            {
                // Local and allied fleets pass the counts to the escort manager, including -1 for
                // any value that was missing.
                Singleton<FleetManager>.Inst.EscortManager.SetEscortInformation(Id, PlayerId, mFleetId.ToString(), remaining, mMaxEscorts, pinned);

                // remaining equal to the maximum means no escorts are left, so the target fleet
                // drops back to the empty escort context.
                if (remaining == mMaxEscorts && CurrentContext.GetValueOrElse("escort.isTarget", 0) == 1)
                {
                    // Remove the last escort ship
                    CurrentContext["escort"] = FleetEscortManager.EMPTY_ESCORT_CONTEXT;
                }
            }
        }

        private void ResponseOnInitialPropertiesCompleted()
        {
            mEndRecieved = true;
            // This is one of the two readiness signals. OnAllDataRecieved proceeds only if the
            // template has also loaded.
            OnAllDataRecieved();
        }

        private void ResponseOnFleetForceRecall(bool forcedRecall = true) //a flagship alliance fleet that is done in X hours is forcibly recalled by the alliance
        {
            // The parameter defaults to true. ResponseOnNameAttr passes false to clear a recall
            // when the captaincy value is not "0".
            mForcedRecall = forcedRecall;

            if (OnFlagshipFleetForceRecall != null)
            {
                OnFlagshipFleetForceRecall(forcedRecall);
            }

            TriggerContextMenuStateChange();
        }

        /// <summary>
        /// Points the context at the template's icon type and template object. It then refreshes
        /// the battle participant count and gives the second readiness signal.
        /// </summary>
        private void OnFleetTemplateLoaded(string fleetTemplate)
        {
            mFleetTemplate = fleetTemplate;
            GameData.Context template = GameData.Context.Root.Get("objects." + fleetTemplate);

            // The template "p" skips the icon lookup entirely.
            if (fleetTemplate != "p")
            {
                // A missing iconType gives the bare path "/objects.". When a path does not
                // resolve, the icon is left unchanged and a remote error is logged.
                string iconType = "/objects." + template.GetValueOrElse("iconType", string.Empty);
                if (GameData.Context.Root.Exists(iconType) != null)
                {
                    CurrentContext["type"] = ">!" + iconType;
                }
                else
                {
                    log.Remote("ERROR.MetaFleetController.ResponseOnConstAttr", "PP Fleet attempting to load icon that doesn't exist : ", iconType);
                }
            }

            if (!string.IsNullOrEmpty(mFleetTemplate))
            {
                CurrentContext["fleetTemplate"] = StringUtil.EmptyStringBuilder.Append(">!/objects.").Append(mFleetTemplate).ToString();
            }

            // This recounts participants when the fleet is already in a battle that has at least
            // one participant, since the template has just changed.
            if (IsInBattle && CurrentContext.GetValueOrElse("battle.battleInstance.numParticipants", 0) > 0)
            {
                Controller.UpdateBattleParticipantCount(CurrentContext.Get("battle.battleInstance"), this);
            }

            mFleetTemplateLoaded = true;
            OnAllDataRecieved();
        }

        private void OnAllDataRecieved()
        {
            // The FleetControllerReady check makes this body run once even if either signal
            // arrives again.
            if (mEndRecieved && mFleetTemplateLoaded && !FleetControllerReady)
            {
                mFleetControllerReady = true;

                if (PlayerId == "1")
                {
                    string fleetTheme;
                    // For fleets with PlayerId "1", the template theme name replaces the "player"
                    // label when the theme exists.
                    if (!string.IsNullOrEmpty(mFleetTemplate) && GameData.Context.Root.TryGetValue("objects." + mFleetTemplate + ".theme.name", out fleetTheme))
                    {
                        CurrentContext["player"] = fleetTheme;
                    }

                    // The destroyer's alliance tag is reapplied because the theme name above just
                    // replaced a label that ResponseOnFleetDestroyed may already have tagged.
                    if (!string.IsNullOrEmpty(mDestroyerPlayerId) && !string.IsNullOrEmpty(mDestroyerAllianceTag))
                    {
                        SetFleetCargoInfo(mDestroyerAllianceTag);
                    }
                }

                CurrentContext["chatName"] = CurrentContext.Process("[fleetTemplate.theme.nameContext]");

                // The local player's fleets register with FleetManager, and player ids below 1000
                // are added to the controller's Vega list. Other fleets get neither.
                if (PlayerId == Singleton<Config>.Inst.USER_ID)
                {
                    Singleton<FleetManager>.Inst.OnMetaFleetCreated(this, mFleetId);
                }
                else if (PlayerIdInt < 1000)
                {
                    Controller.AddVegaFleet(this);

                    if (IsCoopFleet)
                    {
                        // Coop fleets bind to the battle instance's participant count so
                        // OnFreeBattleSlotsChanged fires when it changes.
                        RegisterContextBind("battle.battleInstance", "[numParticipants]", Call<GameData.Context>.Make(OnBattleParticipantChange));
                    }
                }

                // The controller is told before the OnControllerReady event fires.
                Controller.TriggerFleetControllerReady(this);

                if (OnControllerReady != null)
                {
                    OnControllerReady();
                }
            }
        }

        /// <summary>
        /// Invoke this step manually
        /// </summary>
        /// <param name="targetId"></param>
        /// <param name="valid"></param>
        /// <param name="startX"></param>
        /// <param name="startY"></param>
        /// <param name="endX"></param>
        /// <param name="endY"></param>
        /// <param name="progress"></param>
        /// <param name="totalTime"></param>
        /// <param name="aggregateTime"></param>
        public void TutorialResponseOnInstanceIntercept(string targetId, int valid, int startX, int startY, int endX, int endY, float progress, float totalTime, float aggregateTime)
        {
            // Lets a scripted sequence drive an intercept without a server message. totalTime is
            // in milliseconds, as in an "mi" message.
            ResponseOnInstanceIntercept(targetId, valid, startX, startY, endX, endY, progress, totalTime, aggregateTime);
        }

        /// <summary>
        /// Invoke this step manually
        /// </summary>
        /// <param name="startX"></param>
        /// <param name="startY"></param>
        /// <param name="endX"></param>
        /// <param name="endY"></param>
        /// <param name="progress"></param>
        /// <param name="totalTime"></param>
        /// <param name="aggregateTime"></param>
        public void TutorialResponseOnInstanceMove(int startX, int startY, int endX, int endY, float progress, float totalTime, float aggregateTime)
        {
            // Same as the "m" message path, with totalTime in milliseconds.
            ResponseOnInstanceMove(startX, startY, endX, endY, progress, totalTime, aggregateTime);
        }

        /// <summary>
        /// Invoke this step manually
        /// </summary>
        /// <param name="reason"></param>
        public void TutorialResponseOnRemove(string reason)
        {
            ResponseOnRemove(reason);
        }
        /// <summary>
        /// Invoke this step manually
        /// </summary>
        /// <param name="battleId"></param>
        /// <param name="rem"></param>
        /// <param name="isBaseBattle"></param>
        public void TutorialResponseOnBattleCreated(string battleId, float rem, bool isBaseBattle)
        {
            // The battle id doubles as the battle server id, and the fleet is always passed as
            // leader.
            ResponseOnBattleCreated(battleId, battleId, rem, isBaseBattle ? 1 : 0, 1);
        }
        /// <summary>
        /// Invoke this step manually
        /// </summary>
        /// <param name="battleId"></param>
        /// <param name="result"></param>
        public void TutorialResponseOnBattleResolved(string battleId, string result)
        {
            ResponseOnBattleResolved(battleId, result);
        }


        /// <summary>
        /// Resets fleet to idle state
        /// </summary>
        public void TutorialResetFleetIdle()
        {
            // Runs idle handling at the current position, truncated to integers.
            ResponseOnInstanceIdle((int)Pos.x, (int)Pos.y);
        }
        #endregion

        #region Helper functions
        public Vector2 GetCurrentPos()
        {
            // Vector2.Lerp clamps progress to 0 to 1. For example, start (0,0), end (100,50) and
            // progress 0.4 give (40,20).
            return Vector2.Lerp(mStartPos, mEndPos, mProgress);
        }

        /// <summary>
        /// Both angles are shifted by 360, and whichever one is ahead by more than 180 is brought
        /// back so the turn takes the short way. For example, from 350 to a heading of 10: target
        /// 370 and current 710 give a gap of -340, so current becomes 350 and the fleet turns +20
        /// to 370, displayed as 10.
        /// </summary>
        private void SetTargetRotation(float rot)
        {
            mTargetRotation = rot + 360.0f;
            mRotation = DisplayRotation + 360.0f;
            float angleDist = mTargetRotation - mRotation;
            if (angleDist > 180.0f)
            {
                mTargetRotation -= 360.0f;
            }
            else if (angleDist < -180.0f)
            {
                mRotation -= 360.0f;
            }
        }

        /// <summary>
        /// Target and current end up equal, so UpdateRotation makes no further turn after this
        /// snap.
        /// </summary>
        private void SetRotation(float rot)
        {
            mRotation = rot;
            DisplayRotation = mRotation % 360.0f;
            SetTargetRotation(mRotation);

        }

        private void SetTarget(string targetId, int valid)
        {
            mTargetId = targetId;
            // FindObj may return null for an unknown id. The checks below then see no fleet or
            // base, and the peace state is left unchanged.
            mTarget = Controller.FindObj<MetaObjectController>(targetId);


            if (IsOwnedByLocalPlayer)
            {
                // The local fleet switches to combat at once when targeting another player's fleet
                // or base.
                if ((mTarget is MetaFleetController && mTarget.PlayerId != PlayerId) || (mTarget is PlanetBaseController && mTarget.PlayerId != PlayerId))
                {
                    // Targeting the fleet that this fleet escorts, matched by the escort manager's
                    // id against the target's EscortIdentifier, returns early. That skips both the
                    // combat state and OnTarget.
                    if ((mTarget is MetaFleetController) && Singleton<global::Game.Controllers.Managers.FleetManager>.Inst.EscortManager.GetPlayerEscortTarget(FleetId.ToString()) == ((MetaFleetController)mTarget).EscortIdentifier)
                    {
                        return;
                    }
                    SetPeaceState(global::Game.Controllers.Fleet.ProxyFleet.PeaceState.Combat, 0.0f);
                }
            }


            if (OnTarget != null)
            {
                OnTarget();
            }
        }

        private void SetMove(Vector2 startPos, Vector2 endPos, float completed, float duration)
        {
            // The peace check reads the target from before the move, because ResetState below
            // clears it.
            if (IsOwnedByLocalPlayer)
            {
                if (!(Target is MetaFleetController) || Target.PlayerId != PlayerId)
                {
                    if (!(Target is PlanetBaseController) || Target.PlayerId != PlayerId)
                    {
                        SetPeaceState(global::Game.Controllers.Fleet.ProxyFleet.PeaceState.Peace, 0.0f);
                    }
                }
            }

            ResetState();

            ActivityState = ACTIVITY_MOVE;
            mStartPos = startPos;
            mEndPos = endPos;
            mProgress = completed;
            Pos = GetCurrentPos();
            // 57.29578 converts radians to degrees. For example, moving from (0,0) to (0,10) gives
            // atan2(10, 0) = pi/2, which is a heading of 90.
            SetTargetRotation(Mathf.Atan2(endPos.y - startPos.y, endPos.x - startPos.x) * 57.29578f);


            if (OnMove != null)
            {
                OnMove(startPos, endPos);
            }

            GameData.Context ctx = CurrentContext.Get("activity");
            // A running move process is reset in place so there is only ever one.
            // RegisterForUpdate makes sure OnUpdate runs to advance it.
            if (mMoveProcess != null)
            {
                mMoveProcess.Reset(duration, completed, true);
            }
            else
            {
                ProgressProcess move = new ProgressProcess();
                move.Init(Call.Make(OnCompleteMove), duration, completed, ctx);
                mMoveProcess = move;
                Singleton<Scheduler>.Inst.Register(mMoveProcess);
            }
            RegisterForUpdate();
        }

        private void OnCompleteMove()
        {
            // Clearing the process makes IsMoving false and makes OnUpdate treat progress as 1.
            mMoveProcess = null;
        }

        private void SetAggregateTime(float time)
        {
            // Only the local player's fleets run the aggregate timer. A time of 0 or less pushes
            // the timer to its end and unregisters it, and a positive time resets or creates a
            // process on the "timer" sub-context.
            if (IsOwnedByLocalPlayer)
            {
                if (time <= 0.0f)
                {
                    if (mTimerProcess != null)
                    {
                        mTimerProcess.Reset(0.0f, 1.0f, false);
                        this.SafeUnRegisterProcess<Process>(ref mTimerProcess);
                    }
                }
                else if (mTimerProcess != null)
                {
                    mTimerProcess.Reset(time, 0.0f, true);
                }
                else
                {
                    GameData.Context ctx = CurrentContext.Get("timer");
                    ProgressProcess aggregate = new ProgressProcess();
                    aggregate.Init(OnCompleteTimerCallback, time, 0.0f, ctx);
                    mTimerProcess = aggregate;
                    Singleton<Scheduler>.Inst.Register(mTimerProcess);
                }
            }
        }

        private void ResetState()
        {
            // Returns the fleet to idle, drops the target, and stops any pending battle join
            // timer.
            ActivityState = ACTIVITY_IDLE;
            mTarget = null;
            this.SafeUnRegisterProcess<Process>(ref mBattleProcess);

        }
        /// <summary>
        /// if the fleet has an alive status and is not in combat
        /// </summary>
        /// <returns></returns>
        public bool IsAvailableForInteraction()
        {
            // A fleet with no health, or one in battle or warp, is not available. Moving and idle
            // fleets are.
            if (Health <= 0.0f)
            {
                return false;
            }

            if (ActivityState == ACTIVITY_BATTLE || ActivityState == ACTIVITY_WARP)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Unlike IsAvailableForInteraction, warping does not block this, while a pinned escort
        /// target or a forced recall does.
        /// </summary>
        public bool IsActiveForJump()
        {
            if (Health <= 0.0f)
            {
                return false;
            }

            if (ActivityState == ACTIVITY_BATTLE)
            {
                return false;
            }

            if (IsEscortPinned())
            {
                return false;
            }

            if (mForcedRecall == true)
            {
                return false;
            }

            return true;
        }

        private int CountFreeBattleSlots(GameData.Context battleInstanceContext)
        {
            int numParticipants = battleInstanceContext.GetValueOrElse("numParticipants", 0);
            int totalSlots = battleInstanceContext.GetValueOrElse("totalSlotsAvailable", 0);
            // The result can be negative if participants exceed slots. With neither key present it
            // is 0.
            return totalSlots - numParticipants;
        }
        
        private void OnBattleParticipantChange(GameData.Context battleInstanceContext)
        {
            // Called through the context binding from OnAllDataRecieved, and raises the event only
            // when it has subscribers.
            if(OnFreeBattleSlotsChanged != null)
            {
                OnFreeBattleSlotsChanged(CountFreeBattleSlots(battleInstanceContext));
            }
        }
        #endregion

        #region Context Menu functions

        /// <summary>
        /// The checks run in order: the local owner, then player ids of 1000 or more, then the type
        /// table. Because of that order, requestGenericVega only affects the remaining fleets, and
        /// Convert.ToInt32 throws on a non-numeric PlayerId.
        /// </summary>
        public string CalculateContextFleetType(bool requestGenericVega)
        {
            if (IsOwnedByLocalPlayer)
            {
                return CONTEXT_PLAYER_FLEET;
            }

            if (Convert.ToInt32(PlayerId) >= 1000)
            {
                return CONTEXT_ENEMY_FLEET;
            }

            string type;
            if (CurrentContext.TryGetValue("type.type", out type))
            {
                // The last two characters of "type.type" are dropped before comparing, so a value
                // shorter than two characters throws. Without a type the name defaults to "Fleet".
                type = type.Substring(0, type.Length - 2);
            }
            else
            {
                type = "Fleet";
            }

            if (requestGenericVega)
            {
                return CONTEXT_VEGA;
            }

            if (type == "FleetVSEC")
            {
                return CONTEXT_VSEC_FLEET;
            }

            if (type == "FleetCraft")
            {
                return CONTEXT_CRAFT_FLEET;
            }

            if (type.Contains("FleetAlien"))
            {
                return CONTEXT_FLEET_ALIEN;
            }

            // The level bands are below 30, 30 to 45, and above 45. For example, level 45 gives
            // SectorVega and level 46 gives VegaElite, and "FleetEvent" types take the prospector
            // name for the band.
            if (Level < 30)
            {
                if(type == "FleetEvent") 
                {
                    return CONTEXT_PROSPECTOR_VEGA;
                }
                return CONTEXT_PLANET_VEGA;
            }
            else if (Level > 45)
            {
                if (type == "FleetEvent")
                {
                    return CONTEXT_ELITE_PROSPECTOR_VEGA;
                }
                return CONTEXT_ELITE_VEGA;
            }
            else 
            {
                if (type == "FleetEvent")
                {
                    return CONTEXT_PROSPECTOR_VEGA;
                }
                return CONTEXT_SECTOR_VEGA;
            }
        }

        public override string GetContextMenuTag()
        {
            // Computed in ResponseOnNameAttr with the generic-Vega option, so it is null until a
            // name update arrives.
            return mContextMenuType;
        }

        /// <summary>
        /// Returns the name of the context menu that split into the bookmarks which is shown currently. 
        /// </summary>
        /// <returns></returns>
        public override string GetCurrentContextMenuState()
        {

            // The checks run in priority order: battle, destroyed, forced recall, local fleet on a
            // sector map, thief, guarding, and finally "normal".
            if (ActivityState == ACTIVITY_BATTLE)
            {
                if (!string.IsNullOrEmpty(BattleId) && Controller.IsCoopBattle(BattleId))
                {
                    return "coopbattle";
                }
                else
                {
                    return ACTIVITY_BATTLE;
                }
            }
            else if (Health <= 0.0f)
            {
                // Destroyed fleets with PlayerId "1" and unshared cargo are split by who destroyed
                // them, checking the local player first and then the local alliance. Every other
                // destroyed fleet gets "destroyed".
                if(PlayerId == "1" && RootView.Inst.IsFeatureEnabled("cargo_thief"))
                {   
                    if(!mIsSharedCargo)
                    {
                        if(mDestroyerPlayerId == Singleton<Config>.Inst.USER_ID)
                        {
                            return "destroyedByPlayer";
                        }
                        else if (mDestroyerAllianceId != "0" && RootView.Inst.AllianceControl.AllianceId != "0" && mDestroyerAllianceId == RootView.Inst.AllianceControl.AllianceId)
                        {
                            return "destroyedByOther";
                        }
                        else 
                        {
                            return "destroyed";
                        }
                    }
                   
                }
                return "destroyed";
            }
            else if (mForcedRecall == true)
            {
                return "forcedRecallFlag";
            }
            else if (IsOwnedByLocalPlayer)
            {
                int isPlanet;
                // A local fleet on a planet map, or with no map flag, falls through to "normal".
                if (CurrentContext.TryGetValue("map.isPlanet", out isPlanet) && isPlanet == 0)
                {
                    return "normal_sector";
                }
            }
            else
            {
                if (PlayerId != "1" && mIsThief)
                {
                    return "thief";
                }

                string guardBase;
                // Only planet Vega fleets report guarding, and only for a guard id other than "0"
                // and "-1".
                if (CurrentContext.TryGetValue("guardBase", out guardBase) && guardBase != "0" && guardBase != "-1" && mFleetType == CONTEXT_PLANET_VEGA)
                {
                    return "guarding";
                }
            }

            return "normal";
        }

        #endregion

        #region Processors
		/// <summary>
		/// Destroyed fleets with PlayerId "1" spin slowly without limit. Other fleets step toward
		/// the target at ROTATE_SPEED and clamp on arrival so they do not overshoot. For example,
		/// dt 0.1 gives a 24 degree step.
		/// </summary>
		private void UpdateRotation(float dt)
        {
            if (PlayerId == "1" && Health == 0.0f)
            {
                mRotation += (DRIFT_ROTATE_SPEED * dt);
            }
            else
            {

                if (dt > 0.0f && mTargetRotation > mRotation)
                {
                    mRotation += (ROTATE_SPEED * dt);
                    if (mRotation > mTargetRotation)
                    {
                        mRotation = mTargetRotation;
                    }
                }
                else if (dt > 0.0f && mTargetRotation < mRotation)
                {
                    mRotation -= (ROTATE_SPEED * dt);
                    if (mRotation < mTargetRotation)
                    {
                        mRotation = mTargetRotation;
                    }
                }
            }
            DisplayRotation = mRotation % 360.0f;
        }

        private void UpdateMove(float dt)
        {
            // Position comes from the lerp before rotation, and the jump check uses the newly set
            // Pos.
            Pos = GetCurrentPos();
            UpdateRotation(dt);

            CalculateCanJump();
        }

        /// <summary>
        /// Runs only for the local, currently selected fleet with the jumpBoost ability while a
        /// SectorView shows a sector map. It writes a root-level flag that is 1 when the menu
        /// target point lies beyond the minimum jump range. For example, a distance of 80 against a
        /// minimum of 50 gives 1.
        /// </summary>
        private void CalculateCanJump()
        {
            if (IsOwnedByLocalPlayer)
            {
                global::Game.Controllers.Fleet.ProxyFleet selFleet = global::Game.Controllers.Managers.FleetManager.Inst.CurrentSelectedFleet;
                if (selFleet != null && selFleet.MetaFleet == this)
                {
                    if (CurrentContext.GetValueOrElse("abilityCompRedirect.abilities.jumpBoost.hasAbility", 0) == 1)
                    {
                        SectorView sv = RootView.Inst.CurrentView as SectorView;
                        if (sv != null)
                        {
                            if (Controller.IsSectorMap)
                            {
                                float distance = Vector2.Distance(RootView.Inst.ContextMenu.ContextMenuTargetPoint, Pos);
                                float minDist = CurrentContext.GetValueOrElse("abilityCompRedirect.jumpBoost_minJumpRange", 0.0f);

                                GameData.Context.Root["meta.contextMenu.canJump"] = (distance > minDist) ? 1 : 0;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns true once the fleet is disposed and false otherwise. Progress comes from the
        /// move process, or is 1 when there is none.
        /// </summary>
        public override bool OnUpdate(float dt)
        {
            if (IsDisposed)
            {
                return true;
            }
            if (mMoveProcess != null)
            {
                mProgress = mMoveProcess.Progress;
            }
            else
            {
                mProgress = 1.0f;
            }

            // Fleets in warp or battle are neither moved nor rotated here.
            if (ActivityState == ACTIVITY_MOVE)
            {
                UpdateMove(dt);
            }
            else if (ActivityState == ACTIVITY_IDLE)
            {
                UpdateRotation(dt);
            }
            return false;
        }
        #endregion

        #region Black Market controller functions

        /// <summary>
        /// Returns null when there is no controller or context, when no market id is stored, or
        /// when the lookup fails.
        /// </summary>
        public MetaMarketController GetAttachedBlackedMarket()
        {
            string blackMarketId;
            if (Controller != null && CurrentContext != null && CurrentContext.TryGetValue(CONTEXT_KEY_BLACK_MARKET_ID, out blackMarketId) && !string.IsNullOrEmpty(blackMarketId))
            {
                return Controller.FindObj<MetaMarketController>(blackMarketId);
            }

            return null;
        }
        #endregion

        #region Other functions
        /// <summary>
        /// Falls back to currentUrl when no flagship type is stored or when the type has no
        /// "sectorParams". For fleets that are neither local nor PlayerId "1", every "params" in
        /// the value becomes "params_enemy", for example "hull_params" becomes "hull_params_enemy".
        /// </summary>
        public string GetFlagshipOverrideURL(string currentUrl)
        {
            string flagshipType;
            if (CurrentContext.TryGetValue("flagshipType", out flagshipType))
            {
                string value = GameData.Context.Root.GetValueOrElse(StringUtil.EmptyStringBuilder.Append("objects.").Append(flagshipType).Append(".sectorParams").ToString(), currentUrl);

                if (IsOwnedByLocalPlayer)
                {
                    return value;
                }
                else
                {
                    if (PlayerId != "1")
                    {
                        return value.Replace("params", "params_enemy");
                    }
                    else
                    {
                        return value;
                    }
                }
            }

            return currentUrl;
        }

        public int VoiceActorInt
        {
            get
            {
                // Parses on each read, so a non-numeric string stored through VoiceActorString
                // makes this getter throw.
                return int.Parse(mVoiceActor);
            }
            set
            {
                mVoiceActor = value.ToString();
            }
        }
        public string VoiceActorString
        {
            get
            {
                return mVoiceActor;
            }
            set
            {
                mVoiceActor = value;
            }
        }

        /// <summary>
        /// Answers "voiceactor" and "sizeCategory" from this fleet's own values and leaves other
        /// keys to the base.
        /// </summary>
        public override bool HasAudioProperty(string key, string value)
        {
            switch (key)
            {
                case "voiceactor":
                    return value == VoiceActorString;
                case "sizeCategory":
                    return value == GetSizeCategory();
                default:
                    return base.HasAudioProperty(key, value);
            }
        }

        /// <summary>
        /// Any flagship type gives "flagship". Otherwise the level bands are below 15 small, below
        /// 25 medium, below 35 large, and huge above that, so level 30 gives "large". The context
        /// "level" is used when the context exists, and a context without that key gives "small".
        /// </summary>
        public string GetSizeCategory()
        {
            if (string.IsNullOrEmpty(mFlagshipType) == false)
            {
                return "flagship";
            }
            else if (CurrentContext != null)
            {
                int level;
                if (CurrentContext.TryGetValue("level", out level))
                {
                    if (level < 15)
                    {
                        return "small";
                    }
                    else if (level < 25)
                    {
                        return "medium";
                    }
                    else if (level < 35)
                    {
                        return "large";
                    }
                    return "huge";
                }
                return "small";
            }
            else
            {
                if (Level < 15)
                {
                    return "small";
                }
                else if (Level < 25)
                {
                    return "medium";
                }
                else if (Level < 35)
                {
                    return "large";
                }
                return "huge";
            }
        }

        /// <summary>
        /// returns the state of the fleet's escort status
        /// possible states:
        /// <list>
        /// <item>0 - no escort</item>
        /// <item>1 - being considered as an escort</item>
        /// <item>2 - is being considered as escorting the fleet</item>
        /// <item>3 - escorting another fleet</item>
        /// </list>
        /// </summary>
        /// <returns></returns>
        public int EscortState()
        {
            // Reads the escort state from the context, defaulting to 0 when the key is absent.
            return CurrentContext.GetValueOrElse("escort.state", 0);
        }

        /// <summary>
        /// is this fleet the target of its current escort events
        /// </summary>
        /// <returns></returns>
        public bool IsEscortTarget()
        {
            return CurrentContext.GetValueOrElse("escort.isTarget", 0) == 1;
        }

        /// <summary>
        /// returns whether the fleet currently supports escorting for at least one more ship, and whether there's
        /// any other fleets already escorting it
        /// </summary>
        /// <returns></returns>
        public bool IsEscortPinned()
        {
            // All three must hold: state 3, this fleet is the escort target, and the pinned flag
            // is 1. IsActiveForJump refuses pinned fleets.
            return CurrentContext.GetValueOrElse("escort.state", 0) == 3 && CurrentContext.GetValueOrElse("escort.isTarget", 0) == 1 && CurrentContext.GetValueOrElse("escortPinned", 0) == 1;
        }
        #endregion

        /// <summary>
        /// Returns the ability component context itself when the ability flag is 1, so callers can
        /// read its other values, and null otherwise. For example, "jumpBoost" checks
        /// "abilities.jumpBoost.hasAbility".
        /// </summary>
        public GameData.Context HasAbility(string abilityName)
        {
            GameData.Context context = CurrentContext.Get("abilityCompRedirect");
            string path = StringUtil.EmptyStringBuilder.Append("abilities.").Append(abilityName).Append(".hasAbility").ToString();
            if (context.GetValueOrElse(path, 0) == 1)
            {
                return context;
            }

            return null;
        }

        /// <summary>
        /// Without jumpBoost nothing is changed, so values set for an earlier flagship remain. With
        /// it, the escort limit defaults to 1 and the minimum level to 0 when the keys are missing.
        /// </summary>
        private void ProcessJumpBoostBonuses()
        {
            Lib.Engine.GameData.Context ctx = HasAbility("jumpBoost");
            if (ctx != null)
            {
                mMaxEscorts = ctx.GetValueOrElse("jumpBoost_escortLimit", 1);
                mHasJumpAbility = true;
                mMinEscortLevel = ctx.GetValueOrElse("jumpBoost_escortFlagshipMinLevel", 0);
            }
        }

        /// <summary>
        /// Only raises the event. Subscribers apply the state and the delay.
        /// </summary>
        private void SetPeaceState(global::Game.Controllers.Fleet.ProxyFleet.PeaceState newState, float delay)
        {
            if (OnPeaceStateChange != null)
            {
                OnPeaceStateChange(newState, delay);
            }
        }

        public void PlayFleetSelectSound()
        {
            if (OnPlayFleetSelect != null)
            {
                OnPlayFleetSelect();
            }
        }

        public void PlayShareCargoSound()
        {
            if(OnPlayShareCargo != null)
            {
                OnPlayShareCargo();
            }
        }

        public void RequestLeaveBlackMarket()
        {
            // Only sends the request. The docked flags in this class change only when
            // ResponseOnBlackMarketDock runs.
            Comms.LeaveBlackMarket(MapId, Id);
        }



        public void RequestShareCargo()
        {
            // Only sends the request. mIsSharedCargo changes only in ResponseOnFleetDestroyed.
            Comms.SetFleetSharedState(MapId, Id, true);
        }

        /// <summary>
        /// Appends the activity name or "Regular Fleet", the context dump, and, when a template
        /// exists, its dump followed by its loot and general loot tables or a line noting each one
        /// is missing.
        /// </summary>
        public override void GetInfo(StringBuilder stringBuilder)
        {
            base.GetInfo(stringBuilder);

            if (string.IsNullOrEmpty(mActivityName) == false)
            {
                stringBuilder.Append("Activity Fleet : ").Append(mActivityName).AppendLine();
            }
            else
            {
                stringBuilder.Append("Regular Fleet").AppendLine();
            }
            stringBuilder.AppendLine();

            stringBuilder.Append(" (Type: ").Append(CurrentContext.GetType().Name).Append(')').AppendLine();
            CurrentContext.GetDebugString(stringBuilder, "\t").Replace("\t", "   ");

            GameData.Context fleetTemplate = CurrentContext.Exists("fleetTemplate") as GameData.Context;
            if (fleetTemplate != null)
            {
                stringBuilder.Append("FLEET TEMPLATE : (Type: ").Append(fleetTemplate.GetType().Name).Append(')').AppendLine();
                fleetTemplate.GetDebugString(stringBuilder, "\t").Replace("\t", "   ");

                string fleetLootTable = fleetTemplate.GetValueOrElse("loot", string.Empty);
                if (string.IsNullOrEmpty(fleetLootTable) == false)
                {
                    GameData.Context fleetLoot = GameData.Context.Root.Get("lootTables." + fleetLootTable);

                    stringBuilder.Append("LOOT : (Type: ").Append(fleetLoot.GetType().Name).Append(')').AppendLine();
                    fleetLoot.GetDebugString(stringBuilder, "\t").Replace("\t", "   ");
                }
                else
                {
                    stringBuilder.Append("No loot table").AppendLine();
                }

                fleetLootTable = fleetTemplate.GetValueOrElse("generalLoot", string.Empty);
                if (string.IsNullOrEmpty(fleetLootTable) == false)
                {
                    GameData.Context fleetGeneralLoot = GameData.Context.Root.Get("lootTables." + fleetLootTable);
                    stringBuilder.Append("GENERAL LOOT : (Type: ").Append(fleetGeneralLoot.GetType().Name).Append(')').AppendLine();
                    fleetGeneralLoot.GetDebugString(stringBuilder, "\t").Replace("\t", "   ");
                }
                else
                {
                    stringBuilder.Append("No general loot").AppendLine();
                }
            }
        }
    }
}
