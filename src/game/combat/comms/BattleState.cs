/*
 * Declares the protobuf-net contracts for one battle snapshot and everything nested in it. A
 * BattleState holds PlayerStates and SpectatorStates. Each PlayerState holds a FleetState of
 * ShipStates, a BaseState of ModuleStates, and lists of projectiles, strikers, beams, modifiers
 * and stars. Ships and modules share their common combat data through a CombatEntityState, which
 * in turn carries ComponentStates and BuffSwitches. Most scalar members keep a private nullable
 * backing field behind a public property, paired with a ...Specified property that protobuf-net
 * consults when writing. The ProtoMember numbers, not the member names, are each field's identity
 * on the wire, so they must stay unique and unchanged within a class.
 */
using System.Collections.Generic;
using ProtoBuf;

// Battle server messages. BattleSocketConnection reads them length-delimited from its TCP socket
// (one bare BattleState per UDP datagram) and BattleReplayStream from replay files, both through
// VCProto. An optional field reads as its default and its ...Specified as false until it is sent.
namespace game.combat.comms
{
	/// <summary>
	/// The top-level message of the battle stream. A snapshot may carry only a few members, such as
	/// pingResponse or udp, and still decode. Every member it leaves out reads as its default, an
	/// empty list or null, so readers check the ...Specified flags or null before acting on a
	/// value.
	/// </summary>
	[ProtoContract]
	public class BattleState
	{
		/// <summary>
		/// time has a nullable backing field but no timeSpecified companion, so a reader cannot
		/// tell a time sent as 0 from one never sent; both read as 0.
		/// </summary>
		uint? mTime;
		[ProtoMember(1)] public uint time { get { return mTime ?? 0; } set { mTime = value; } }
		uint? mServerTime;
		[ProtoMember(2)] public uint serverTime { get { return mServerTime ?? 0; } set { mServerTime = value; } }
		/// <summary>
		/// This pattern repeats throughout the file. The setter stores into the nullable field, so
		/// assigning any value, even 0, turns serverTimeSpecified true. The setter takes a plain
		/// uint, so there is no way to set it back to unspecified short of building a new object.
		/// </summary>
		public bool serverTimeSpecified { get { return mServerTime != null; } }
		int? mFrameNum;
		[ProtoMember(3)] public int frameNum { get { return mFrameNum ?? 0; } set { mFrameNum = value; } }
		public bool frameNumSpecified { get { return mFrameNum != null; } }
		uint? mVersion;
		[ProtoMember(4)] public uint version { get { return mVersion ?? 0; } set { mVersion = value; } }
		public bool versionSpecified { get { return mVersion != null; } }
		bool? mIsfullstate;
		[ProtoMember(5)] public bool isfullstate { get { return mIsfullstate ?? false; } set { mIsfullstate = value; } }
		public bool isfullstateSpecified { get { return mIsfullstate != null; } }
		/// <summary>
		/// Repeated members start as empty lists, so a snapshot that lists no players or spectators
		/// yields empty lists rather than null.
		/// </summary>
		[ProtoMember(6)] public List<PlayerState> playerstates = new List<PlayerState>();
		[ProtoMember(7)] public List<SpectatorState> spectatorstates = new List<SpectatorState>();
		/// <summary>
		/// pingResponse, battleConnection and udp are message references with no Specified flag.
		/// Each stays null unless the snapshot carried it, so every use needs a null check first.
		/// </summary>
		[ProtoMember(8)] public PingPong pingResponse;
		[ProtoMember(9)] public BattleConnection battleConnection;
		[ProtoMember(10)] public UDPhandshake udp;
		int? mMapId;
		[ProtoMember(11)] public int mapId { get { return mMapId ?? 0; } set { mMapId = value; } }
		public bool mapIdSpecified { get { return mMapId != null; } }
		[ProtoMember(12)] public string battleLog;
		/// <summary>
		/// For string members the Specified flag is only a null test, so an empty string that was
		/// set or received counts as specified.
		/// </summary>
		public bool battleLogSpecified { get { return battleLog != null; } }
		bool? mBattleLeave;
		[ProtoMember(13)] public bool battleLeave { get { return mBattleLeave ?? false; } set { mBattleLeave = value; } }
		public bool battleLeaveSpecified { get { return mBattleLeave != null; } }
		bool? mBattleEnd;
		[ProtoMember(14)] public bool battleEnd { get { return mBattleEnd ?? false; } set { mBattleEnd = value; } }
		public bool battleEndSpecified { get { return mBattleEnd != null; } }
		uint? mCountdownTime;
		[ProtoMember(15)] public uint countdownTime { get { return mCountdownTime ?? 0; } set { mCountdownTime = value; } }
		public bool countdownTimeSpecified { get { return mCountdownTime != null; } }
		uint? mBattleDuration;
		[ProtoMember(16)] public uint battleDuration { get { return mBattleDuration ?? 0; } set { mBattleDuration = value; } }
		public bool battleDurationSpecified { get { return mBattleDuration != null; } }
		uint? mBattleTime;
		[ProtoMember(17)] public uint battleTime { get { return mBattleTime ?? 0; } set { mBattleTime = value; } }
		public bool battleTimeSpecified { get { return mBattleTime != null; } }
		float? mShipsWeightedAverageX;
		[ProtoMember(18)] public float shipsWeightedAverageX { get { return mShipsWeightedAverageX ?? 0f; } set { mShipsWeightedAverageX = value; } }
		public bool shipsWeightedAverageXSpecified { get { return mShipsWeightedAverageX != null; } }
		float? mShipsWeightedAverageY;
		[ProtoMember(19)] public float shipsWeightedAverageY { get { return mShipsWeightedAverageY ?? 0f; } set { mShipsWeightedAverageY = value; } }
		public bool shipsWeightedAverageYSpecified { get { return mShipsWeightedAverageY != null; } }
		float? mBattleRadius;
		[ProtoMember(20)] public float battleRadius { get { return mBattleRadius ?? 0f; } set { mBattleRadius = value; } }
		public bool battleRadiusSpecified { get { return mBattleRadius != null; } }
		float? mEscapeRadius;
		[ProtoMember(21)] public float escapeRadius { get { return mEscapeRadius ?? 0f; } set { mEscapeRadius = value; } }
		public bool escapeRadiusSpecified { get { return mEscapeRadius != null; } }
		/// <summary>
		/// isFvB, isFvF and isBaseEncounter are plain fields. Each reads false whether it was sent
		/// as false or not sent at all.
		/// </summary>
		[ProtoMember(22)] public bool isFvB;
		[ProtoMember(23)] public bool isFvF;
		[ProtoMember(24)] public bool isBaseEncounter;
		bool? mCanEscape;
		[ProtoMember(25)] public bool canEscape { get { return mCanEscape ?? false; } set { mCanEscape = value; } }
		public bool canEscapeSpecified { get { return mCanEscape != null; } }
	}

	/// <summary>
	/// The reply to a ping. id is a plain field, so an id of 0 looks the same whether it was sent
	/// or omitted.
	/// </summary>
	[ProtoContract]
	public class PingPong
	{
		[ProtoMember(1)] public uint id;
	}

	/// <summary>
	/// connectionState travels as a raw number. Nothing in this type names its values, and it reads
	/// 0 unless connectionStateSpecified is true.
	/// </summary>
	[ProtoContract]
	public class BattleConnection
	{
		uint? mConnectionState;
		[ProtoMember(1)] public uint connectionState { get { return mConnectionState ?? 0; } set { mConnectionState = value; } }
		public bool connectionStateSpecified { get { return mConnectionState != null; } }
	}

	/// <summary>
	/// Either the UDP port to open (with the ping interval in ms) or a test packet to echo back.
	/// </summary>
	[ProtoContract]
	public class UDPhandshake
	{
		/// <summary>
		/// An absent port or pingInterval reads as 0. The ...Specified flags, not the values, tell
		/// which of the two forms arrived; for example, testpacketsizeSpecified true with
		/// portSpecified false marks a test packet.
		/// </summary>
		uint? mPort;
		[ProtoMember(1)] public uint port { get { return mPort ?? 0; } set { mPort = value; } }
		public bool portSpecified { get { return mPort != null; } }
		uint? mPingInterval;
		[ProtoMember(2)] public uint pingInterval { get { return mPingInterval ?? 0; } set { mPingInterval = value; } }
		public bool pingIntervalSpecified { get { return mPingInterval != null; } }
		uint? mTestpacketsize;
		[ProtoMember(3)] public uint testpacketsize { get { return mTestpacketsize ?? 0; } set { mTestpacketsize = value; } }
		public bool testpacketsizeSpecified { get { return mTestpacketsize != null; } }
	}

	/// <summary>
	/// A spectator entry. Its userid is an optional unsigned value, unlike PlayerState.userid,
	/// which is a plain signed int. playername is null when not sent.
	/// </summary>
	[ProtoContract]
	public class SpectatorState
	{
		uint? mUserid;
		[ProtoMember(1)] public uint userid { get { return mUserid ?? 0; } set { mUserid = value; } }
		public bool useridSpecified { get { return mUserid != null; } }
		bool? mConnected;
		[ProtoMember(2)] public bool connected { get { return mConnected ?? false; } set { mConnected = value; } }
		public bool connectedSpecified { get { return mConnected != null; } }
		[ProtoMember(3)] public string playername;
		public bool playernameSpecified { get { return playername != null; } }
	}

	/// <summary>
	/// One participant within a snapshot. fleetstate and basestate are plain message references
	/// that stay null unless sent, while every list member starts empty. The level, health,
	/// alliance and avatar members are optional and read 0, or null for strings, when absent.
	/// </summary>
	[ProtoContract]
	public class PlayerState
	{
		/// <summary>
		/// userid is a signed plain field with no Specified companion, so a missing userid reads as
		/// 0.
		/// </summary>
		[ProtoMember(1)] public int userid;
		uint? mSide;
		[ProtoMember(2)] public uint side { get { return mSide ?? 0; } set { mSide = value; } }
		public bool sideSpecified { get { return mSide != null; } }
		[ProtoMember(3)] public FleetState fleetstate;
		[ProtoMember(4)] public BaseState basestate;
		[ProtoMember(5)] public List<ProjectileState> projectilestates = new List<ProjectileState>();
		[ProtoMember(6)] public List<StrikersState> strikersstates = new List<StrikersState>();
		[ProtoMember(7)] public List<BeamState> beamstates = new List<BeamState>();
		[ProtoMember(8)] public List<CombatModifier> modifiers = new List<CombatModifier>();
		[ProtoMember(9)] public List<StarState> starstates = new List<StarState>();
		uint? mJoinCountdownTime;
		[ProtoMember(10)] public uint joinCountdownTime { get { return mJoinCountdownTime ?? 0; } set { mJoinCountdownTime = value; } }
		public bool joinCountdownTimeSpecified { get { return mJoinCountdownTime != null; } }
		uint? mBattleOutcome;
		[ProtoMember(11)] public uint battleOutcome { get { return mBattleOutcome ?? 0; } set { mBattleOutcome = value; } }
		public bool battleOutcomeSpecified { get { return mBattleOutcome != null; } }
		[ProtoMember(12)] public string playerName;
		public bool playerNameSpecified { get { return playerName != null; } }
		[ProtoMember(13)] public string vipRank;
		public bool vipRankSpecified { get { return vipRank != null; } }
		int? mBaseLevel;
		[ProtoMember(14)] public int baseLevel { get { return mBaseLevel ?? 0; } set { mBaseLevel = value; } }
		public bool baseLevelSpecified { get { return mBaseLevel != null; } }
		int? mFleetLevel;
		[ProtoMember(15)] public int fleetLevel { get { return mFleetLevel ?? 0; } set { mFleetLevel = value; } }
		public bool fleetLevelSpecified { get { return mFleetLevel != null; } }
		float? mMaxHealth;
		[ProtoMember(16)] public float maxHealth { get { return mMaxHealth ?? 0f; } set { mMaxHealth = value; } }
		public bool maxHealthSpecified { get { return mMaxHealth != null; } }
		[ProtoMember(17)] public string allianceId;
		public bool allianceIdSpecified { get { return allianceId != null; } }
		[ProtoMember(18)] public string allianceTag;
		public bool allianceTagSpecified { get { return allianceTag != null; } }
		uint? mAvatarId;
		[ProtoMember(19)] public uint avatarId { get { return mAvatarId ?? 0; } set { mAvatarId = value; } }
		public bool avatarIdSpecified { get { return mAvatarId != null; } }
	}

	/// <summary>
	/// Holds only a list of ships. An empty fleet and a missing one differ: the first is an empty
	/// shipstates list, the second a null fleetstate on the owning PlayerState.
	/// </summary>
	[ProtoContract]
	public class FleetState
	{
		[ProtoMember(1)] public List<ShipState> shipstates = new List<ShipState>();
	}

	/// <summary>
	/// Holds only a list of modules. As with FleetState, a null basestate on the PlayerState means
	/// no base was sent, whereas an empty modulestates list means a base with no modules.
	/// </summary>
	[ProtoContract]
	public class BaseState
	{
		[ProtoMember(1)] public List<ModuleState> modulestates = new List<ModuleState>();
	}

	/// <summary>
	/// Holds only an id. idSpecified is what separates a star whose id is 0 from an entry whose id
	/// was left out.
	/// </summary>
	[ProtoContract]
	public class StarState
	{
		uint? mId;
		[ProtoMember(1)] public uint id { get { return mId ?? 0; } set { mId = value; } }
		public bool idSpecified { get { return mId != null; } }
	}

	/// <summary>
	/// type is a free string. Both fields are plain, so an entry without a time reads 0.
	/// </summary>
	[ProtoContract]
	public class CombatModifier
	{
		[ProtoMember(1)] public string type;
		/// <summary>Remaining time in ms.</summary>
		[ProtoMember(2)] public uint time;
	}

	/// <summary>
	/// An icon switched on or off. on is a plain bool, so an entry without it reads as off.
	/// </summary>
	[ProtoContract]
	public class BuffSwitch
	{
		[ProtoMember(1)] public string iconId;
		[ProtoMember(2)] public bool on;
	}

	/// <summary>
	/// The part that ships and modules share.
	/// </summary>
	[ProtoContract]
	public class CombatEntityState
	{
		/// <summary>
		/// Enum values follow declaration order, with NONE as 0 and HIT as 1. protobuf-net writes
		/// the number, so reordering these members would change what received values mean.
		/// </summary>
		public enum HitState { NONE, HIT }

		/// <summary>
		/// serverInd and typeId are plain fields that every ship and module carries. serverInd
		/// reads 0 when absent, and typeId reads null.
		/// </summary>
		[ProtoMember(1)] public uint serverInd;
		[ProtoMember(2)] public string typeId;
		float? mHealth;
		[ProtoMember(3)] public float health { get { return mHealth ?? 0f; } set { mHealth = value; } }
		public bool healthSpecified { get { return mHealth != null; } }
		float? mShieldHealth;
		[ProtoMember(4)] public float shieldHealth { get { return mShieldHealth ?? 0f; } set { mShieldHealth = value; } }
		public bool shieldHealthSpecified { get { return mShieldHealth != null; } }
		float? mMaxHealth;
		[ProtoMember(5)] public float maxHealth { get { return mMaxHealth ?? 0f; } set { mMaxHealth = value; } }
		public bool maxHealthSpecified { get { return mMaxHealth != null; } }
		/// <summary>
		/// hit falls back to NONE when unsent. A NONE from the getter may therefore mean either
		/// case, and only hitSpecified tells them apart.
		/// </summary>
		HitState? mHit;
		[ProtoMember(6)] public HitState hit { get { return mHit ?? HitState.NONE; } set { mHit = value; } }
		public bool hitSpecified { get { return mHit != null; } }
		bool? mHasEscaped;
		[ProtoMember(7)] public bool hasEscaped { get { return mHasEscaped ?? false; } set { mHasEscaped = value; } }
		public bool hasEscapedSpecified { get { return mHasEscaped != null; } }
		float? mFireArcX;
		[ProtoMember(8)] public float fireArcX { get { return mFireArcX ?? 0f; } set { mFireArcX = value; } }
		public bool fireArcXSpecified { get { return mFireArcX != null; } }
		/// <summary>
		/// fireArcY is plain while fireArcX is optional, so only the X half of the arc can be
		/// checked for presence; fireArcY reads 0 either way.
		/// </summary>
		[ProtoMember(9)] public float fireArcY;
		float? mFireArcBaseRadius;
		[ProtoMember(10)] public float fireArcBaseRadius { get { return mFireArcBaseRadius ?? 0f; } set { mFireArcBaseRadius = value; } }
		public bool fireArcBaseRadiusSpecified { get { return mFireArcBaseRadius != null; } }
		/// <summary>
		/// buffs and components start empty and are filled from the message. Each ComponentState
		/// identifies itself through its own index rather than its position in this list.
		/// </summary>
		[ProtoMember(11)] public List<BuffSwitch> buffs = new List<BuffSwitch>();
		[ProtoMember(12)] public List<ComponentState> components = new List<ComponentState>();
		float? mSpawnWarmTime;
		[ProtoMember(13)] public float spawnWarmTime { get { return mSpawnWarmTime ?? 0f; } set { mSpawnWarmTime = value; } }
		public bool spawnWarmTimeSpecified { get { return mSpawnWarmTime != null; } }
		[ProtoMember(14)] public string spawnEffect;
		public bool spawnEffectSpecified { get { return spawnEffect != null; } }
		float? mSpawnIdle;
		[ProtoMember(15)] public float spawnIdle { get { return mSpawnIdle ?? 0f; } set { mSpawnIdle = value; } }
		public bool spawnIdleSpecified { get { return mSpawnIdle != null; } }
		uint? mGroupIndex;
		[ProtoMember(16)] public uint groupIndex { get { return mGroupIndex ?? 0; } set { mGroupIndex = value; } }
		public bool groupIndexSpecified { get { return mGroupIndex != null; } }
		[ProtoMember(17)] public string onShieldDeathWeapon;
		public bool onShieldDeathWeaponSpecified { get { return onShieldDeathWeapon != null; } }
		[ProtoMember(18)] public string onHealthWeapon;
		public bool onHealthWeaponSpecified { get { return onHealthWeapon != null; } }
		uint? mShieldDeathWeaponWarmupTime;
		[ProtoMember(19)] public uint shieldDeathWeaponWarmupTime { get { return mShieldDeathWeaponWarmupTime ?? 0; } set { mShieldDeathWeaponWarmupTime = value; } }
		public bool shieldDeathWeaponWarmupTimeSpecified { get { return mShieldDeathWeaponWarmupTime != null; } }
		uint? mHealthWeaponWarmupTime;
		[ProtoMember(20)] public uint healthWeaponWarmupTime { get { return mHealthWeaponWarmupTime ?? 0; } set { mHealthWeaponWarmupTime = value; } }
		public bool healthWeaponWarmupTimeSpecified { get { return mHealthWeaponWarmupTime != null; } }
		bool? mShieldOverloaded;
		[ProtoMember(21)] public bool shieldOverloaded { get { return mShieldOverloaded ?? false; } set { mShieldOverloaded = value; } }
		public bool shieldOverloadedSpecified { get { return mShieldOverloaded != null; } }
		float? mDbgHealth;
		[ProtoMember(22)] public float dbgHealth { get { return mDbgHealth ?? 0f; } set { mDbgHealth = value; } }
		public bool dbgHealthSpecified { get { return mDbgHealth != null; } }
		float? mDbgShieldHealth;
		[ProtoMember(23)] public float dbgShieldHealth { get { return mDbgShieldHealth ?? 0f; } set { mDbgShieldHealth = value; } }
		public bool dbgShieldHealthSpecified { get { return mDbgShieldHealth != null; } }
		float? mDbgDPS;
		[ProtoMember(24)] public float dbgDPS { get { return mDbgDPS ?? 0f; } set { mDbgDPS = value; } }
		public bool dbgDPSSpecified { get { return mDbgDPS != null; } }
	}

	[ProtoContract]
	public class ShipState
	{
		/// <summary>
		/// Values follow declaration order: STOPPED 0, THRUSTING 1, WARPING_TO 2, Disabled 3.
		/// STOPPED is also the getter's fallback, so an unsent movement reads as STOPPED.
		/// </summary>
		public enum MovementStatus { STOPPED, THRUSTING, WARPING_TO, Disabled }

		/// <summary>
		/// The ship's shared combat data. It stays null if the message left it out, and a ship then
		/// has a position but no health or components.
		/// </summary>
		[ProtoMember(1)] public CombatEntityState entity;
		float? mX;
		[ProtoMember(2)] public float x { get { return mX ?? 0f; } set { mX = value; } }
		public bool xSpecified { get { return mX != null; } }
		float? mY;
		[ProtoMember(3)] public float y { get { return mY ?? 0f; } set { mY = value; } }
		public bool ySpecified { get { return mY != null; } }
		/// <summary>
		/// z is plain, unlike the optional x and y, so it reads 0 when not sent and has no presence
		/// flag.
		/// </summary>
		[ProtoMember(4)] public float z;
		float? mRotation;
		[ProtoMember(5)] public float rotation { get { return mRotation ?? 0f; } set { mRotation = value; } }
		public bool rotationSpecified { get { return mRotation != null; } }
		MovementStatus? mMovement;
		[ProtoMember(6)] public MovementStatus movement { get { return mMovement ?? MovementStatus.STOPPED; } set { mMovement = value; } }
		public bool movementSpecified { get { return mMovement != null; } }
		uint? mWarpTime;
		[ProtoMember(7)] public uint warpTime { get { return mWarpTime ?? 0; } set { mWarpTime = value; } }
		public bool warpTimeSpecified { get { return mWarpTime != null; } }
		float? mSpawnIdle;
		[ProtoMember(8)] public float spawnIdle { get { return mSpawnIdle ?? 0f; } set { mSpawnIdle = value; } }
		public bool spawnIdleSpecified { get { return mSpawnIdle != null; } }
		bool? mShipWasSpawned;
		[ProtoMember(9)] public bool shipWasSpawned { get { return mShipWasSpawned ?? false; } set { mShipWasSpawned = value; } }
		public bool shipWasSpawnedSpecified { get { return mShipWasSpawned != null; } }
		[ProtoMember(10)] public string spawnEffect;
		public bool spawnEffectSpecified { get { return spawnEffect != null; } }
		[ProtoMember(11)] public string tag;
		public bool tagSpecified { get { return tag != null; } }
	}

	[ProtoContract]
	public class ModuleState
	{
		[ProtoMember(1)] public CombatEntityState entity;
		int? mGridX;
		[ProtoMember(2)] public int gridX { get { return mGridX ?? 0; } set { mGridX = value; } }
		public bool gridXSpecified { get { return mGridX != null; } }
		int? mGridY;
		[ProtoMember(3)] public int gridY { get { return mGridY ?? 0; } set { mGridY = value; } }
		public bool gridYSpecified { get { return mGridY != null; } }
		/// <summary>
		/// Unlike ShipState.rotation, which is a float, a module's rotation is a bool that reads
		/// false when unsent.
		/// </summary>
		bool? mRotation;
		[ProtoMember(4)] public bool rotation { get { return mRotation ?? false; } set { mRotation = value; } }
		public bool rotationSpecified { get { return mRotation != null; } }
		uint? mMinefieldStatus;
		[ProtoMember(5)] public uint minefieldStatus { get { return mMinefieldStatus ?? 0; } set { mMinefieldStatus = value; } }
		public bool minefieldStatusSpecified { get { return mMinefieldStatus != null; } }
		[ProtoMember(6)] public bool noPower;
		[ProtoMember(7)] public string tag;
		public bool tagSpecified { get { return tag != null; } }
	}

	[ProtoContract]
	public class ComponentState
	{
		/// <summary>
		/// Numbered 0 to 15 in declaration order. A received 3 reads as ChargingUp and 8 as
		/// COOLING, and Disabled (5) and DISABLE (10) are separate values. ComponentState and
		/// StrikersState both use this enum, so inserting a member anywhere but the end renumbers
		/// the rest for both.
		/// </summary>
		public enum FireStatus
		{
			NONE, OFF, Attack, ChargingUp, ChargingReady, Disabled, CHARGING, DISCHARGING, COOLING,
			CHARGE, DISABLE, MOVING_TO_TARGET, FIRE_ANIMATION, RETURN_FIRE_ANIMATION, LANDING, EVADING
		}

		/// <summary>
		/// index is plain and reads 0 when absent, so a component at index 0 and one sent without
		/// an index look the same.
		/// </summary>
		[ProtoMember(1)] public uint index;
		[ProtoMember(2)] public string componentid;
		public bool componentidSpecified { get { return componentid != null; } }
		[ProtoMember(3)] public string slotid;
		public bool slotidSpecified { get { return slotid != null; } }
		float? mDirection;
		[ProtoMember(4)] public float direction { get { return mDirection ?? 0f; } set { mDirection = value; } }
		public bool directionSpecified { get { return mDirection != null; } }
		FireStatus? mFire;
		[ProtoMember(5)] public FireStatus fire { get { return mFire ?? FireStatus.NONE; } set { mFire = value; } }
		public bool fireSpecified { get { return mFire != null; } }
		float? mModmaxrange;
		[ProtoMember(6)] public float modmaxrange { get { return mModmaxrange ?? 0f; } set { mModmaxrange = value; } }
		public bool modmaxrangeSpecified { get { return mModmaxrange != null; } }
		float? mModminrange;
		[ProtoMember(7)] public float modminrange { get { return mModminrange ?? 0f; } set { mModminrange = value; } }
		public bool modminrangeSpecified { get { return mModminrange != null; } }
	}

	[ProtoContract]
	public class ProjectileState
	{
		/// <summary>
		/// Values follow declaration order: NONE 0, Exploding 1, MISS 2, TIMEOUT 3, NOMOVE 4. NONE
		/// is the getter's fallback when state is unsent.
		/// </summary>
		public enum ExplosionState { NONE, Exploding, MISS, TIMEOUT, NOMOVE }

		uint? mId;
		[ProtoMember(1)] public uint id { get { return mId ?? 0; } set { mId = value; } }
		public bool idSpecified { get { return mId != null; } }
		[ProtoMember(2)] public string projectiletype;
		public bool projectiletypeSpecified { get { return projectiletype != null; } }
		uint? mParentProjectileId;
		[ProtoMember(3)] public uint parentProjectileId { get { return mParentProjectileId ?? 0; } set { mParentProjectileId = value; } }
		public bool parentProjectileIdSpecified { get { return mParentProjectileId != null; } }
		uint? mChain;
		[ProtoMember(4)] public uint chain { get { return mChain ?? 0; } set { mChain = value; } }
		public bool chainSpecified { get { return mChain != null; } }
		/// <summary>
		/// The start and target coordinates and progress are plain floats with no presence flag.
		/// Any of them left out of a message reads as 0.
		/// </summary>
		[ProtoMember(5)] public float startX;
		[ProtoMember(6)] public float startY;
		[ProtoMember(7)] public float startZ;
		[ProtoMember(8)] public float targetX;
		[ProtoMember(9)] public float targetY;
		[ProtoMember(10)] public float targetZ;
		[ProtoMember(11)] public float progress;
		float? mTimeToTarget;
		/// <summary>Seconds.</summary>
		[ProtoMember(12)] public float timeToTarget { get { return mTimeToTarget ?? 0f; } set { mTimeToTarget = value; } }
		public bool timeToTargetSpecified { get { return mTimeToTarget != null; } }
		ExplosionState? mState;
		[ProtoMember(13)] public ExplosionState state { get { return mState ?? ExplosionState.NONE; } set { mState = value; } }
		public bool stateSpecified { get { return mState != null; } }
		/// <summary>
		/// modaoesize is plain and reads 0 when unsent, whereas the aoeEffect flag below is
		/// optional.
		/// </summary>
		[ProtoMember(14)] public float modaoesize;
		uint? mHitId;
		[ProtoMember(15)] public uint hitId { get { return mHitId ?? 0; } set { mHitId = value; } }
		public bool hitIdSpecified { get { return mHitId != null; } }
		bool? mRicochet;
		[ProtoMember(16)] public bool ricochet { get { return mRicochet ?? false; } set { mRicochet = value; } }
		public bool ricochetSpecified { get { return mRicochet != null; } }
		bool? mNewDirection;
		[ProtoMember(17)] public bool newDirection { get { return mNewDirection ?? false; } set { mNewDirection = value; } }
		public bool newDirectionSpecified { get { return mNewDirection != null; } }
		bool? mShipVsShip;
		[ProtoMember(18)] public bool shipVsShip { get { return mShipVsShip ?? false; } set { mShipVsShip = value; } }
		public bool shipVsShipSpecified { get { return mShipVsShip != null; } }
		bool? mTargetIsShip;
		[ProtoMember(19)] public bool targetIsShip { get { return mTargetIsShip ?? false; } set { mTargetIsShip = value; } }
		public bool targetIsShipSpecified { get { return mTargetIsShip != null; } }
		bool? mTargetShielded;
		[ProtoMember(20)] public bool targetShielded { get { return mTargetShielded ?? false; } set { mTargetShielded = value; } }
		public bool targetShieldedSpecified { get { return mTargetShielded != null; } }
		bool? mAoeEffect;
		[ProtoMember(21)] public bool aoeEffect { get { return mAoeEffect ?? false; } set { mAoeEffect = value; } }
		public bool aoeEffectSpecified { get { return mAoeEffect != null; } }
	}

	/// <summary>
	/// ownerId, slotId and maxRange are plain and read 0 when absent. firePosX is optional while
	/// firePosY is plain, so only the X coordinate can be checked for presence.
	/// </summary>
	[ProtoContract]
	public class BeamState
	{
		uint? mId;
		[ProtoMember(1)] public uint id { get { return mId ?? 0; } set { mId = value; } }
		public bool idSpecified { get { return mId != null; } }
		[ProtoMember(2)] public uint ownerId;
		[ProtoMember(3)] public string beamtype;
		public bool beamtypeSpecified { get { return beamtype != null; } }
		[ProtoMember(4)] public uint slotId;
		[ProtoMember(5)] public float maxRange;
		bool? mActive;
		[ProtoMember(6)] public bool active { get { return mActive ?? false; } set { mActive = value; } }
		public bool activeSpecified { get { return mActive != null; } }
		uint? mTargetId;
		[ProtoMember(7)] public uint targetId { get { return mTargetId ?? 0; } set { mTargetId = value; } }
		public bool targetIdSpecified { get { return mTargetId != null; } }
		float? mFirePosX;
		[ProtoMember(8)] public float firePosX { get { return mFirePosX ?? 0f; } set { mFirePosX = value; } }
		public bool firePosXSpecified { get { return mFirePosX != null; } }
		[ProtoMember(9)] public float firePosY;
		bool? mTargetIsShip;
		[ProtoMember(10)] public bool targetIsShip { get { return mTargetIsShip ?? false; } set { mTargetIsShip = value; } }
		public bool targetIsShipSpecified { get { return mTargetIsShip != null; } }
		bool? mTargetShielded;
		[ProtoMember(11)] public bool targetShielded { get { return mTargetShielded ?? false; } set { mTargetShielded = value; } }
		public bool targetShieldedSpecified { get { return mTargetShielded != null; } }
		bool? mMaxRangeTargetPos;
		[ProtoMember(12)] public bool maxRangeTargetPos { get { return mMaxRangeTargetPos ?? false; } set { mMaxRangeTargetPos = value; } }
		public bool maxRangeTargetPosSpecified { get { return mMaxRangeTargetPos != null; } }
	}

	[ProtoContract]
	public class StrikersState
	{
		/// <summary>
		/// NONE, valued 0, is the fallback of hit when it is unsent; PARENT_DEATH is 1.
		/// </summary>
		public enum StrikersHitState { NONE, PARENT_DEATH }

		[ProtoMember(1)] public uint id;
		[ProtoMember(2)] public string strikerstype;
		public bool strikerstypeSpecified { get { return strikerstype != null; } }
		[ProtoMember(3)] public uint ownerInd;
		[ProtoMember(4)] public uint slotInd;
		[ProtoMember(5)] public string slotName;
		public bool slotNameSpecified { get { return slotName != null; } }
		/// <summary>
		/// status reuses ComponentState.FireStatus, so its wire numbers follow that enum's order
		/// and fall back to NONE when the message leaves status out.
		/// </summary>
		ComponentState.FireStatus? mStatus;
		[ProtoMember(6)] public ComponentState.FireStatus status { get { return mStatus ?? ComponentState.FireStatus.NONE; } set { mStatus = value; } }
		public bool statusSpecified { get { return mStatus != null; } }
		uint? mTargetId;
		[ProtoMember(7)] public uint targetId { get { return mTargetId ?? 0; } set { mTargetId = value; } }
		public bool targetIdSpecified { get { return mTargetId != null; } }
		float? mX;
		[ProtoMember(8)] public float x { get { return mX ?? 0f; } set { mX = value; } }
		public bool xSpecified { get { return mX != null; } }
		float? mY;
		[ProtoMember(9)] public float y { get { return mY ?? 0f; } set { mY = value; } }
		public bool ySpecified { get { return mY != null; } }
		float? mHealth;
		[ProtoMember(10)] public float health { get { return mHealth ?? 0f; } set { mHealth = value; } }
		public bool healthSpecified { get { return mHealth != null; } }
		float? mFuel;
		[ProtoMember(11)] public float fuel { get { return mFuel ?? 0f; } set { mFuel = value; } }
		public bool fuelSpecified { get { return mFuel != null; } }
		StrikersHitState? mHit;
		[ProtoMember(12)] public StrikersHitState hit { get { return mHit ?? StrikersHitState.NONE; } set { mHit = value; } }
		public bool hitSpecified { get { return mHit != null; } }
	}

	/// <summary>
	/// A marker the player puts on the battle map: on a target or at a position.
	/// </summary>
	[ProtoContract]
	public class MapMarker
	{
		/// <summary>
		/// These members use nullable fields directly instead of the Specified pattern.
		/// protobuf-net leaves a null member out of the message and leaves it null when reading, so
		/// targetId.HasValue, or x.HasValue and y.HasValue, shows which form a marker takes.
		/// </summary>
		[ProtoMember(1)] public uint? targetId;
		[ProtoMember(2)] public float? x;
		[ProtoMember(3)] public float? y;
	}
}
