/*
 * Keeps the client-side view of one combat ship in step with state messages. ProcessState takes
 * each state: spawn flags, movement and rotation targets, warp starts and component creation are
 * applied at once. The same state is also queued, and Update applies its health, shield, hit and
 * buff fields once its end time passes. Update then runs the spawn sequence, the warp countdown,
 * interpolation and buff timers. Health, shield, spawn, warp, buff and attachment changes are
 * reported through events and view messages. Weapon and squadron ranges are recalculated lazily
 * from the components whenever a component is added or changes range.
 */
using System;
using System.Collections.Generic;

using UnityEngine;

using game.combat.comms;

using Lib.Core.Logging;
using Lib.Core.Math;
using Lib.Core.Utils;

using Lib.Engine;
using Lib.Engine.Audio;
using Lib.Engine.GameData;

using Game.Controllers.Interfaces;
using Game.Entity;

namespace Game.Controllers.Combat
{
	public class CombatShipController : CombatWorldPositionable, ITutorialTag
	{
		private static Logger log = Log.GetLoggerForClass(typeof(CombatShipController));

		public const string HEALTH_CONTEXT = "health";

		public const string SHIELD_HEALTH_CONTEXT = "shieldHealth";

		private ShipState.MovementStatus mMovementStatus;

		private CombatEntityState.HitState mHitStatus;

		private bool mIsDead;

		private bool mHasEscaped;

		private float mMaxHealth;

		protected bool mShieldsOverloaded;

		private bool mShipSpawned;

		private bool mShipIsSpawning;

		private bool mShipSpawningComplete;

		private float mShipIdleTime;

		private int mShipIdentifier;

		private string mTutorialTag;

		private string mOnShieldDeathWeapon;

		private string mOnHealthWeapon;

		private uint mShipWeaponWarmupTime;

		public List<List<Vector2>> mDebugBounds;

		public List<Vector2> mDebugCollisionPolygon;

		private bool mIsPlayerOwnShip;

		public float DebugHealth;

		public float DebugShieldHealth;

		public float DebugDPS;

		private float warpCountDown;

		protected bool mIsWarping;

		protected bool mHasWarped;

		private SoundInitParams mSoundWarp;

		private bool mSoundWarpTriggered;

		private bool mCustomWarpPos;

		private SoundObject mWarpingSound;

		/// <summary>
		/// States wait here until their EndStateTime. Update stops at the first head that is not
		/// yet due, so later entries wait behind it in arrival order.
		/// </summary>
		private Queue<CombatShipController.QueuedShipState> mQueuedShipStates = new Queue<CombatShipController.QueuedShipState>();

		/// <summary>
		/// Starts at -1 so the first assignment through the Health setter always counts as a
		/// change, which writes the context and raises events.
		/// </summary>
		private float mHealth = -1f;

		private float mShieldHealth = -1f;

		private int mGroupIndex = -1;

		public Vector2 mVelocity = Vector2.zero;

		/// <summary>
		/// Set when components are added or change range, so the next read of MinMaxWeaponRange
		/// recalculates.
		/// </summary>
		private bool mMinMaxRangeDirty = true;

		private CombatShipController.WeaponRangeMinMax mWeaponRange = new CombatShipController.WeaponRangeMinMax(0f, 0f);

		private CombatShipController.WeaponRangeMinMax mSquadronRange = new CombatShipController.WeaponRangeMinMax(0f, 0f);

		private Vector2 mFireArcOffset = Vector2.zero;

		/// <summary>
		/// Stays -1 until a state supplies fireArcBaseRadius.
		/// </summary>
		private float mFireArcBaseRadius = -1f;

		private string mShipSpawnEffect = string.Empty;

		private List<CombatShipComponentController> mComponents = new List<CombatShipComponentController>();

		private List<CombatBeamWeaponController> mBeamWeapons = new List<CombatBeamWeaponController>();

		private List<CombatController.StatusModifier> mShipStatusModifiers = new List<CombatController.StatusModifier>();

		private List<CombatStrickerController> mStrikers = new List<CombatStrickerController>();

		/// <summary>
		/// Holds a real-time deadline once spawning starts; MaxValue means no deadline is set yet.
		/// </summary>
		private float mTimeUntilSpawnEffectEnd = float.MaxValue;

		private int mParticipantIndex = -1;

		/// <summary>
		/// VoiceActorInt parses this string on each read, so the default gives 1.
		/// </summary>
		private string mVoiceActor = "1";

		/// <summary>
		/// A range of (0, 0) means that no fire-at-will component contributed to it.
		/// </summary>
		public struct WeaponRangeMinMax
		{
			public float Min;
			public float Max;

			public WeaponRangeMinMax(float min, float max)
			{
				Min = min;
				Max = max;
			}
		}

		/// <summary>
		/// Pairs a received state with the time at which Update should apply it.
		/// </summary>
		private struct QueuedShipState
		{
			internal ShipState State;
			internal uint EndStateTime;
		}

		public event Action<string, float> OnStatusModifiersUpdate;

		public event Action OnShipDeath;

		public event Action<float> OnHealthUpdated;

		public event Action<float> OnShieldHealthUpdated;

		public event Action<CombatBeamWeaponController> OnBeamWeaponAttach;

		public event Action<CombatStrickerController> OnStrikerAttach;

		public event Action<CombatShipComponentController> OnEquip;

		public event Action OnShipWarpEnd;

		public event Action OnShipWarpStart;

		public event Action<string> OnShipSpawned;

		public event Action OnShipSpawnComplete;

		public event Action<float> OnParentShipAnimation;

		public event Action<string, float> OnParentShipPlaySpawnEffect;

		public ShipState.MovementStatus MovementStatus
		{
			get
			{
				return this.mMovementStatus;
			}
		}

		public Vector2 Velocity
		{
			get
			{
				return this.mVelocity;
			}
		}

		public string OnShieldDeathWeapon
		{
			get
			{
				return this.mOnShieldDeathWeapon;
			}
		}

		public string OnHealthWeapon
		{
			get
			{
				return this.mOnHealthWeapon;
			}
		}

		public uint GetShipWeaponWarmupTime
		{
			get
			{
				return this.mShipWeaponWarmupTime;
			}
		}

		public string TutorialTag
		{
			get
			{
				// Falls back to the entity Id when no tag has arrived in a state.
				return (!string.IsNullOrEmpty(this.mTutorialTag)) ? this.mTutorialTag : base.Id;
			}
		}

		public List<CombatShipComponentController> Components
		{
			get
			{
				return this.mComponents;
			}
		}

		public List<CombatBeamWeaponController> BeamWeapons
		{
			get
			{
				return this.mBeamWeapons;
			}
		}

		public List<CombatStrickerController> Strikers
		{
			get
			{
				return this.mStrikers;
			}
		}

		public bool ShieldsOverloaded
		{
			get
			{
				return this.mShieldsOverloaded;
			}
		}

		public bool IsPlayerOwnShip
		{
			get
			{
				return this.mIsPlayerOwnShip;
			}
			set
			{
				this.mIsPlayerOwnShip = value;
			}
		}

		public int ParticipantIndex
		{
			get
			{
				return this.mParticipantIndex;
			}
			set
			{
				this.mParticipantIndex = value;
			}
		}

		public bool IsDead
		{
			get
			{
				return this.mIsDead;
			}
		}

		public bool HasEscaped
		{
			get
			{
				return this.mHasEscaped;
			}
		}

		public CombatEntityState.HitState HitStatus
		{
			get
			{
				return this.mHitStatus;
			}
		}

		public float Health
		{
			get
			{
				return this.mHealth;
			}
			private set
			{
				// Only a real change writes the context and raises events. Death is latched once,
				// the first time health drops to 0 or below, and nothing here clears mIsDead
				// again.
				if (this.mHealth != value)
				{
					this.mHealth = value;
					base.CurrentContext[CombatShipController.HEALTH_CONTEXT] = this.mHealth;
					if (this.OnHealthUpdated != null)
					{
						this.OnHealthUpdated(this.mHealth);
					}
					if (this.mHealth <= 0f && !this.mIsDead)
					{
						this.mIsDead = true;
						if (this.OnShipDeath != null)
						{
							this.OnShipDeath();
						}
					}
				}
			}
		}

		/// <summary>
		/// Health is stored as a fraction of mMaxHealth, so for example 0.5 with a max of 2000
		/// gives 1000.
		/// </summary>
		public float NonNormalisedHealth
		{
			get
			{
				return this.mHealth * this.mMaxHealth;
			}
		}

		public float MaxHealth
		{
			get
			{
				return this.mMaxHealth;
			}
		}

		public float ShieldHealth
		{
			get
			{
				return this.mShieldHealth;
			}
			private set
			{
				// Both view messages fire on transitions only, before the stored value changes:
				// above 0 to exactly 0 is a destroyed shield, and below 1 to exactly 1 is a
				// recharge. Neither fires while health is 0.
				if (this.mHealth != 0f && value == 0f && this.mShieldHealth > 0f)
				{
					base.OnMessageForViewRecieved(ObjectController.MessageForView.ShieldDestroyed, this);
				}
				if (this.mHealth != 0f && value == 1f && this.mShieldHealth < 1f)
				{
					base.OnMessageForViewRecieved(ObjectController.MessageForView.ShieldRecharged, this);
				}
				if (this.mShieldHealth != value)
				{
					this.mShieldHealth = value;
					base.CurrentContext[CombatShipController.SHIELD_HEALTH_CONTEXT] = this.mShieldHealth;
					if (this.OnShieldHealthUpdated != null)
					{
						this.OnShieldHealthUpdated(this.mShieldHealth);
					}
				}
			}
		}

		public bool IsPlayerShip()
		{
			return this.IsPlayerOwnShip;
		}

		public int GroupIndex
		{
			get
			{
				return this.mGroupIndex;
			}
			set
			{
				this.mGroupIndex = value;
			}
		}

		public WeaponRangeMinMax[] MinMaxWeaponRange
		{
			get
			{
				// The recalculation runs only when the cached ranges are stale. Each read returns
				// a new array with the weapon range first and the squadron range second.
				if (this.mMinMaxRangeDirty)
				{
					this.mMinMaxRangeDirty = false;
					this.CalculateMinMaxWeaponRanges();
				}
				return new WeaponRangeMinMax[]
				{
					this.mWeaponRange,
					this.mSquadronRange
				};
			}
		}

		public Vector2 FireArcOffset
		{
			get
			{
				return this.mFireArcOffset;
			}
		}

		public float FireArcBaseRadius
		{
			get
			{
				return this.mFireArcBaseRadius;
			}
		}

		public bool IsWarping
		{
			get
			{
				return this.mIsWarping;
			}
		}

		public bool HasWarped
		{
			get
			{
				return this.mHasWarped;
			}
		}

		public bool ShipWasSpawned
		{
			get
			{
				return this.mShipSpawned;
			}
		}

		public bool ShipSpawningComplete
		{
			get
			{
				return this.mShipSpawningComplete;
			}
		}

		public string ShipSpawnEffect
		{
			get
			{
				return this.mShipSpawnEffect;
			}
		}

		public override void InitWorldPositionable(float xPos, float yPos, float rotation, float height = 0f, float health = 1f, float shieldHealth = 1f)
		{
			base.InitWorldPositionable(xPos, yPos, rotation, height, health, shieldHealth);
			// These go through the setters, so the context values and listeners see the initial
			// health and shield.
			this.Health = health;
			this.ShieldHealth = shieldHealth;
			// The maximum health comes from the type context and falls back to 0 when the key is
			// missing.
			if (!base.CurrentContext.TryGetValue("type.health", out this.mMaxHealth))
			{
				this.mMaxHealth = 0f;
			}
		}

		public override void Dispose()
		{
			base.Dispose();
			this.mQueuedShipStates = null;
			for (int i = 0; i < this.mComponents.Count; i++)
			{
				// Handlers are removed before the list is dropped, so the components keep no
				// reference back to this ship.
				this.mComponents[i].OnMessageForView -= new Action<ObjectController.MessageForView, ObjectController>(this.OnMessageForViewRecieved);
			}
			this.mComponents = null;
			this.mBeamWeapons = null;
			this.mStrikers = null;
			this.mWarpingSound = null;
		}

		public override void Update(uint currTime, uint dt)
		{
			// A dead ship skips everything below, including queued states, spawn, warp and buff
			// timers.
			if (this.IsDead)
			{
				return;
			}
			while (this.mQueuedShipStates.Count > 0)
			{
				if (this.mQueuedShipStates.Peek().EndStateTime > currTime)
				{
					break;
				}
				this.ExecuteState(this.mQueuedShipStates.Dequeue().State);
			}
			// Spawning runs over two updates. The first sets a deadline of now plus the idle time
			// and raises OnShipSpawned; a later update past that deadline raises
			// OnShipSpawnComplete once.
			if (this.mShipSpawned && !this.mShipSpawningComplete)
			{
				if (!this.mShipIsSpawning)
				{
					this.mTimeUntilSpawnEffectEnd = TimeManager.GetRealTimeSinceStartup() + this.mShipIdleTime;
					this.mShipIsSpawning = true;
					if (this.OnShipSpawned != null)
					{
						this.OnShipSpawned(this.mShipSpawnEffect);
					}
				}
				else if (TimeManager.GetRealTimeSinceStartup() > this.mTimeUntilSpawnEffectEnd)
				{
					this.mShipIsSpawning = false;
					this.mShipSpawningComplete = true;
					if (this.OnShipSpawnComplete != null)
					{
						this.OnShipSpawnComplete();
					}
				}
			}
			if (this.IsWarping)
			{
				// The countdown holds the warp back. Only after it reaches zero does the sound
				// start and the ship move.
				if (this.warpCountDown <= 0f)
				{
					if (!this.mSoundWarpTriggered)
					{
						this.mSoundWarpTriggered = true;
						if (this.mSoundWarp == null)
						{
							this.mSoundWarp = Singleton<AudioEngine>.Inst.GetSoundFromBankName("warpbattlein", this);
							this.mSoundWarp.OnPlay.Add(new SoundInitParams.SoundObjectCallback(this.OnWarpingSoundPlayed));
						}
						this.mSoundWarp.SetPos(this.Position);
						Singleton<AudioEngine>.Inst.Play(this.mSoundWarp);
					}
					else
					{
						this.OnWarpingSoundPosChanged();
					}
					// A default warp stores a relative 1000 as its target time; adding currTime
					// once makes it absolute. With currTime 50000, for example, the warp ends at
					// 51000.
					if (!this.mCustomWarpPos && this.mTargetPosTime == 1000f)
					{
						this.mTargetPosTime += currTime;
					}
					this.Interpolate(currTime, dt);
					if (this.mTargetPosTime <= currTime)
					{
						this.EndWorldWarp();
					}
				}
				else
				{
					// Counts down in the same units as dt, toward the random delay set by
					// InitWorldWarp.
					this.warpCountDown -= dt;
				}
			}
			else
			{
				this.Interpolate(currTime, dt);
			}
			this.UpdateStatusModifiers(dt);
			base.Update(currTime, dt);
		}

		public virtual void InitWorldWarp(bool customTargetPos = false, float targetPosX = 0f, float targetPosY = 0f, float rotation = 0f, float warpTime = 1000f)
		{
			// A ship spawned in battle never starts a warp here.
			if (this.mShipSpawned)
			{
				return;
			}
			// A custom warp starts on the next update, because the countdown is zero. Its warpTime
			// is used directly as the target time, and ProcessState passes it already made
			// absolute.
			if (customTargetPos)
			{
				this.mTargetPos = new Vector2(targetPosX, targetPosY);
				this.mTargetPosTime = warpTime;
				this.warpCountDown = 0f;
				this.mCustomWarpPos = customTargetPos;
				this.Rotation = MathUtils.Vec2FromAngle(rotation);
				if (this.OnShipWarpStart != null)
				{
					this.OnShipWarpStart();
				}
			}
			else
			{
				// A default warp places the ship 5000 units behind its initial position, against
				// the target rotation, so it flies in toward that position.
				this.Position = new Vector2(this.mInitPos.x - 5000f * this.mTargetRotVec.x, this.mInitPos.y - 5000f * this.mTargetRotVec.y);
				this.mTargetPosTime = 1000f;
				// UnityEngine.Random.Range with ints excludes the maximum, so the delay is 200 to
				// 1199.
				this.warpCountDown = UnityEngine.Random.Range(200, 1200);
			}
			this.mIsWarping = true;
		}

		private void OnWarpingSoundPlayed(SoundObject so = null)
		{
			// Only one warping sound is kept; a previous one is stopped before the new one is
			// stored.
			if (this.mWarpingSound != null)
			{
				this.mWarpingSound.Stop();
			}
			this.mWarpingSound = so;
		}

		private void OnWarpingSoundPosChanged()
		{
			if (this.mWarpingSound != null)
			{
				this.mWarpingSound.OnPosChanged(new Vector2(this.Position.x, this.Position.y));
			}
		}

		public virtual void EndWorldWarp()
		{
			this.mIsWarping = false;
			this.mHasWarped = true;
			this.mSoundWarpTriggered = false;
			if (this.mWarpingSound != null)
			{
				this.mWarpingSound.Stop();
			}
			if (this.OnShipWarpEnd != null)
			{
				this.OnShipWarpEnd();
			}
		}

		private void ExecuteState(ShipState state)
		{
			if (state.entity.hitSpecified)
			{
				this.mHitStatus = state.entity.hit;
			}
			if (state.entity.healthSpecified)
			{
				this.Health = state.entity.health;
			}
			if (state.entity.shieldHealthSpecified)
			{
				this.ShieldHealth = state.entity.shieldHealth;
			}
			if (state.entity.hasEscapedSpecified)
			{
				this.mHasEscaped = state.entity.hasEscaped;
			}
			if (state.entity.fireArcXSpecified)
			{
				this.mFireArcOffset = new Vector2(state.entity.fireArcX, state.entity.fireArcY);
			}
			if (state.entity.fireArcBaseRadiusSpecified)
			{
				this.mFireArcBaseRadius = state.entity.fireArcBaseRadius;
			}
			// Health is applied above first, so a state that kills the ship does not apply its
			// buffs.
			if (this.IsDead)
			{
				return;
			}
			foreach (BuffSwitch buff in state.entity.buffs)
			{
				if (buff.on)
				{
					// A buff that is switched on has no time limit, and it stays until a matching
					// off switch arrives.
					this.SetStatusModifiers(buff.iconId, CombatController.STATUS_MODIFIER_NO_TIME);
				}
				else
				{
					// -2 marks a switch-off; SetStatusModifiers removes an untimed modifier only
					// on this value.
					this.SetStatusModifiers(buff.iconId, -2f);
				}
			}
		}

		private void SetStatusModifiers(string status, float time)
		{
			int modifierIndex = this.GetStatusModifierByKey(status);
			// A new modifier starts with equal total and remaining time. The stasis message is
			// sent only when the modifier is first added, not on repeats.
			if (modifierIndex == -1)
			{
				this.mShipStatusModifiers.Add(new CombatController.StatusModifier(status, time, time));
				if (status == "DEBUFF_STASIS")
				{
					base.OnMessageForViewRecieved(ObjectController.MessageForView.StasisDebuff, this);
				}
			}
			else
			{
				CombatController.StatusModifier modifier = this.mShipStatusModifiers[modifierIndex];
				if (modifier.totalTime == CombatController.STATUS_MODIFIER_NO_TIME)
				{
					if (time == -2f)
					{
						this.RemoveStatusModifier(status);
					}
				}
				else
				{
					if (time == 0f)
					{
						this.RemoveStatusModifier(status);
					}
					modifier.type = status;
					modifier.totalTime = time;
					modifier.remainingTime = time;
				}
			}
		}

		private void UpdateStatusModifiers(uint dt)
		{
			// dt is in milliseconds, so 33 becomes 0.033 seconds.
			float seconds = dt / 1000f;
			for (int i = 0; i < this.mShipStatusModifiers.Count; i++)
			{
				CombatController.StatusModifier modifier = this.mShipStatusModifiers[i];
				// Untimed modifiers always report a full fraction of 1.
				if (modifier.totalTime == CombatController.STATUS_MODIFIER_NO_TIME)
				{
					if (this.OnStatusModifiersUpdate != null)
					{
						this.OnStatusModifiersUpdate(modifier.type, 1f);
					}
				}
				else
				{
					modifier.remainingTime -= seconds;
					if (modifier.remainingTime < 0f)
					{
						this.RemoveStatusModifier(modifier.type);
					}
					else
					{
						if (this.OnStatusModifiersUpdate != null)
						{
							// Reports the fraction left, for example 3 of 10 seconds gives 0.3.
							this.OnStatusModifiersUpdate(modifier.type, modifier.remainingTime / modifier.totalTime);
						}
						// The updated local is stored back in the list so the reduced remaining
						// time persists.
						this.mShipStatusModifiers[i] = modifier;
					}
				}
			}
		}

		private int GetStatusModifierByKey(string status)
		{
			for (int i = 0; i < this.mShipStatusModifiers.Count; i++)
			{
				if (this.mShipStatusModifiers[i].type == status)
				{
					return i;
				}
			}
			return -1;
		}

		private void RemoveStatusModifier(string status)
		{
			int modifierIndex = this.GetStatusModifierByKey(status);
			if (modifierIndex == -1)
			{
				return;
			}
			this.mShipStatusModifiers.RemoveAt(modifierIndex);
			if (this.OnStatusModifiersUpdate != null)
			{
				this.OnStatusModifiersUpdate(status, 0f);
			}
		}

		private void CalculateMinMaxWeaponRanges()
		{
			// MaxValue and MinValue act as sentinels, so the first contributing component sets
			// both ends.
			Vector2 weaponRange = new Vector2(float.MaxValue, float.MinValue);
			Vector2 squadronRange = new Vector2(float.MaxValue, float.MinValue);
			int count = this.mComponents.Count;
			for (int i = 0; i < count; i++)
			{
				CombatShipComponentController combatShipComponentController = this.mComponents[i];
				Context context = combatShipComponentController.CurrentContext.Get("type");
				string weaponType = context.GetValueOrElse("weaponType", string.Empty);
				int fireAtWill;
				// Only components marked fireAtWill == 1 count. Strikers and drones go into the
				// squadron range and every other weapon type into the weapon range; ranges (100,
				// 500) and (200, 800), for example, give (100, 800).
				if (context.TryGetValue("fireAtWill", out fireAtWill) && fireAtWill == 1)
				{
					if (weaponType == "strikers" || weaponType == "drones")
					{
						if (combatShipComponentController.RangeMin < squadronRange.x)
						{
							squadronRange.x = combatShipComponentController.RangeMin;
						}
						if (combatShipComponentController.RangeMax > squadronRange.y)
						{
							squadronRange.y = combatShipComponentController.RangeMax;
						}
					}
					else
					{
						if (combatShipComponentController.RangeMin < weaponRange.x)
						{
							weaponRange.x = combatShipComponentController.RangeMin;
						}
						if (combatShipComponentController.RangeMax > weaponRange.y)
						{
							weaponRange.y = combatShipComponentController.RangeMax;
						}
					}
				}
			}
			// A sentinel left in place means no component contributed, so the range collapses to
			// (0, 0).
			if (Mathf.Approximately(weaponRange.x, float.MaxValue) || Mathf.Approximately(weaponRange.y, float.MinValue))
			{
				weaponRange.x = 0f;
				weaponRange.y = 0f;
			}
			if (Mathf.Approximately(squadronRange.x, float.MaxValue) || Mathf.Approximately(squadronRange.y, float.MinValue))
			{
				squadronRange.x = 0f;
				squadronRange.y = 0f;
			}
			this.mWeaponRange.Min = weaponRange.x;
			this.mWeaponRange.Max = weaponRange.y;
			this.mSquadronRange.Min = squadronRange.x;
			this.mSquadronRange.Max = squadronRange.y;
		}

		public float CalculateCarrierRange()
		{
			float range = 0f;
			string hiddenEquipment;
			// The hidden equipment's carrier boost is checked first. If it is missing or 0, the
			// first component with a non-zero boost is used, and the result is 0 when neither has
			// one.
			if (base.CurrentContext.TryGetValue("type.hiddenEquipment", out hiddenEquipment) && !string.IsNullOrEmpty(hiddenEquipment))
			{
				Context.Root.TryGetValue("objects." + hiddenEquipment + ".carrierBoost_rangeMax", out range);
			}
			if (range == 0f)
			{
				int count = this.mComponents.Count;
				for (int i = 0; i < count; i++)
				{
					CombatShipComponentController combatShipComponentController = this.mComponents[i];
					float componentRange;
					if (combatShipComponentController.CurrentContext.TryGetValue("type.carrierBoost_rangeMax", out componentRange) && componentRange != 0f)
					{
						range = componentRange;
						break;
					}
				}
			}
			return range;
		}

		public void AddBeamWeapon(CombatBeamWeaponController weapon)
		{
			this.mBeamWeapons.Add(weapon);
			if (this.OnBeamWeaponAttach != null)
			{
				this.OnBeamWeaponAttach(weapon);
			}
		}

		public void AddStricker(CombatStrickerController stricker)
		{
			this.mStrikers.Add(stricker);
			if (this.OnStrikerAttach != null)
			{
				this.OnStrikerAttach(stricker);
			}
		}

		public void ProcessState(ShipState state, uint endStateTime)
		{
			// Max health and the spawn flags are applied even for a dead or warping ship. A
			// spawnIdle value starts the timed spawn sequence in Update, while shipWasSpawned
			// marks spawning as already complete.
			if (state.entity.maxHealthSpecified)
			{
				this.mMaxHealth = state.entity.maxHealth;
			}
			if (state.spawnIdleSpecified)
			{
				this.mShipSpawned = true;
				this.mShipIdleTime = state.spawnIdle;
			}
			else if (state.shipWasSpawnedSpecified)
			{
				this.mShipSpawned = state.shipWasSpawned;
				this.mShipSpawningComplete = true;
			}
			// A dead or warping ship drops the rest of the state, and the state is not queued
			// either.
			if (this.IsDead || this.IsWarping)
			{
				return;
			}
			if (state.entity.spawnWarmTimeSpecified && this.OnParentShipAnimation != null)
			{
				this.OnParentShipAnimation(state.entity.spawnWarmTime);
			}
			if (state.entity.spawnEffectSpecified && state.entity.spawnIdleSpecified && this.OnParentShipPlaySpawnEffect != null)
			{
				this.OnParentShipPlaySpawnEffect(state.entity.spawnEffect, state.entity.spawnIdle);
			}
			// The queued copy is applied by ExecuteState once endStateTime passes. The movement
			// and rotation targets below take effect at once.
			this.mQueuedShipStates.Enqueue(new CombatShipController.QueuedShipState
			{
				State = state,
				EndStateTime = endStateTime
			});
			if (state.entity.groupIndexSpecified)
			{
				this.mGroupIndex = (int)state.entity.groupIndex;
			}
			if (state.spawnEffectSpecified)
			{
				this.mShipSpawnEffect = state.spawnEffect;
			}
			bool movementChanged = state.movementSpecified && this.mMovementStatus != state.movement;
			if (movementChanged)
			{
				this.mMovementStatus = state.movement;
			}
			// While warping in, the remaining fields are skipped. A warp starts only when x, y and
			// warpTime are all present, and its end time is made absolute by adding endStateTime.
			if (this.mMovementStatus == ShipState.MovementStatus.WARPING_TO)
			{
				if (state.xSpecified && state.ySpecified && state.warpTimeSpecified)
				{
					this.InitWorldWarp(true, state.x, state.y, state.rotation, state.warpTime + endStateTime);
				}
				return;
			}
			bool rotationChanged = false;
			if (state.rotationSpecified)
			{
				rotationChanged = (this.mTargetRot != state.rotation);
				this.mTargetRot = state.rotation;
				this.mTargetRotVec = MathUtils.Vec2FromAngle(state.rotation);
				this.mTargetRotTime = endStateTime;
			}
			if (state.tagSpecified)
			{
				this.mTutorialTag = state.tag;
			}
			this.ProcessComponentStates(state, endStateTime);
			if (state.entity.onShieldDeathWeaponSpecified)
			{
				this.mOnShieldDeathWeapon = state.entity.onShieldDeathWeapon;
			}
			if (state.entity.onHealthWeaponSpecified)
			{
				this.mOnHealthWeapon = state.entity.onHealthWeapon;
			}
			if (state.entity.shieldDeathWeaponWarmupTimeSpecified)
			{
				this.mShipWeaponWarmupTime = state.entity.shieldDeathWeaponWarmupTime;
				base.OnMessageForViewRecieved(ObjectController.MessageForView.OnShieldDeathWeaponWarmup, this);
			}
			// Both warmup fields write the same value, so when a state has both, the health
			// weapon's time is the one kept.
			if (state.entity.healthWeaponWarmupTimeSpecified)
			{
				this.mShipWeaponWarmupTime = state.entity.healthWeaponWarmupTime;
				base.OnMessageForViewRecieved(ObjectController.MessageForView.OnHealthWeaponWarmup, this);
			}
			this.mLastDirection = this.Direction;
			this.UpdateComponentPositionsForDirection();
			this.UpdateDamagePositionsForDirection();
			// The previous target becomes the interpolation start. Velocity assumes 0.2 between
			// states, so a move of (10, 0) gives (50, 0).
			this.mLastPosition = this.mTargetPos;
			if (state.xSpecified && state.ySpecified)
			{
				this.mTargetPos = new Vector2(state.x, state.y);
				this.mVelocity = (this.mTargetPos - this.mLastPosition) / 0.2f;
			}
			// The target time is updated even when the state carries no position.
			this.mTargetPosTime = endStateTime;
			if (state.entity.shieldOverloadedSpecified)
			{
				this.mShieldsOverloaded = state.entity.shieldOverloaded;
			}
			if (state.entity.dbgHealthSpecified)
			{
				this.DebugHealth = state.entity.dbgHealth;
			}
			if (state.entity.dbgShieldHealthSpecified)
			{
				this.DebugShieldHealth = state.entity.dbgShieldHealth;
			}
			if (state.entity.dbgDPSSpecified)
			{
				this.DebugDPS = state.entity.dbgDPS;
			}
			this.UpdateAudio(movementChanged, rotationChanged);
		}

		public void UpdateAudio(bool movementChanged, bool rotationChanged)
		{
			// A movement change takes priority over a turn. A change to a status other than
			// thrusting or stopped sends no message, and in that case the turn is not reported
			// either.
			if (movementChanged)
			{
				if (this.mMovementStatus == ShipState.MovementStatus.THRUSTING)
				{
					base.OnMessageForViewRecieved(ObjectController.MessageForView.MoveStart, this);
				}
				else if (this.mMovementStatus == ShipState.MovementStatus.STOPPED)
				{
					base.OnMessageForViewRecieved(ObjectController.MessageForView.MoveStop, this);
				}
			}
			else if (rotationChanged)
			{
				base.OnMessageForViewRecieved(ObjectController.MessageForView.MoveTurn, this);
			}
		}

		public CombatShipComponentController GetShipComponentByServerIndex(uint idx)
		{
			// Linear search that returns the first component with a matching server index, or
			// null.
			int count = this.mComponents.Count;
			for (int i = 0; i < count; i++)
			{
				if (this.mComponents[i].ServerIndex == idx)
				{
					return this.mComponents[i];
				}
			}
			return null;
		}

		private void ProcessComponentStates(ShipState shipState, uint endStateTime)
		{
			int count = shipState.entity.components.Count;
			for (int i = 0; i < count; i++)
			{
				ComponentState componentState = shipState.entity.components[i];
				CombatShipComponentController combatShipComponentController = this.GetShipComponentByServerIndex(componentState.index);
				// An unknown index is created only when the state carries a component id; without
				// one, the entry is skipped. A new component gets its message handler, any range
				// overrides and an OnEquip notice, and marks the cached ranges stale.
				if (combatShipComponentController == null && componentState.componentidSpecified && !string.IsNullOrEmpty(componentState.componentid))
				{
					combatShipComponentController = base.Controller.CreateShipComponent(base.ServerIndex, componentState.index, componentState.componentid);
					this.mComponents.Add(combatShipComponentController);
					combatShipComponentController.OnMessageForView += new Action<ObjectController.MessageForView, ObjectController>(this.OnMessageForViewRecieved);
					if (componentState.modmaxrangeSpecified)
					{
						combatShipComponentController.RangeMax = componentState.modmaxrange;
					}
					if (componentState.modminrangeSpecified)
					{
						combatShipComponentController.RangeMin = componentState.modminrange;
					}
					if (this.OnEquip != null)
					{
						this.OnEquip(combatShipComponentController);
					}
					this.mMinMaxRangeDirty = true;
				}
				else if (combatShipComponentController != null)
				{
					if (componentState.modmaxrangeSpecified)
					{
						combatShipComponentController.RangeMax = componentState.modmaxrange;
						this.mMinMaxRangeDirty = true;
					}
					if (componentState.modminrangeSpecified)
					{
						combatShipComponentController.RangeMin = componentState.modminrange;
						this.mMinMaxRangeDirty = true;
					}
				}
				// Each known or new component then processes its own state.
				if (combatShipComponentController != null)
				{
					combatShipComponentController.ProcessState(componentState, shipState);
				}
			}
		}

		private void UpdateComponentPositionsForDirection()
		{
		}

		private void UpdateDamagePositionsForDirection()
		{
		}

		public int VoiceActorInt
		{
			get
			{
				return int.Parse(this.mVoiceActor);
			}
			set
			{
				this.mVoiceActor = value.ToString();
			}
		}

		public string VoiceActorString
		{
			get
			{
				return this.mVoiceActor;
			}
			set
			{
				this.mVoiceActor = value;
			}
		}
	}
}
