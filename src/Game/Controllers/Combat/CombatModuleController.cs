/*
 * Tracks one combat module's health, shield, power, status modifiers, turret charging state and
 * equipped components, and copies them into context keys. Server snapshots arrive through
 * ProcessState. It applies health and shield first, then passes each component state to the
 * equipped component that matches by server index, then applies mine state. EquipComponent adds or
 * replaces the component for a slot. It moves the view-message and turret fire-status
 * subscriptions to the new component and writes the slot link into the "slots" context. Update
 * counts down the timed status modifiers that ProcessState creates or removes from the snapshot's
 * buff flags.
 */
using Game.Controllers.Interfaces;
using System;
using System.Collections.Generic;
using game.combat.comms;
using Lib.Core.Logging;
using Lib.Engine.GameData;

namespace Game.Controllers.Combat
{
    /// <summary>
    /// Common Interface class for Module Controllers
    /// </summary>
    /// <example>
    /// Equipment that is mounted onto ships and platforms.
    /// </example>
    /// <seealso cref="CombatPlacementSlotController"/>
    public class CombatModuleController : CombatGridPositionalController, IComponentController, IGridPositionableController, IModuleController, IObjectController, ITutorialTag
    {
        /// <summary>
        /// Charge cycle of the mounted turret, driven by UpdateChargingState. NoWeapon means no
        /// turret is equipped, and the integer value is mirrored into the "charging" context key.
        /// </summary>
        public enum ChargingState
        {
            NoWeapon    = -1,
            Normal      = 0,
            FirstChargeUp   = 2,
            Ready           = 3,
            ReadyChargeUp   = 4,
            Charged         = 5,
        }

        /// <summary>
        /// Raised with a modifier type and its remaining fraction of total time while it counts
        /// down, and with 0 when the modifier is removed.
        /// </summary>
        public event Action<string, float> OnStatusModifiersUpdate;
        public event Action<EquipedComponent> OnEquip;
        /// <summary>
        /// Raised with the old and new entries when a slot that already holds a component is
        /// equipped again, before the old component is unsubscribed.
        /// </summary>
        public event Action<EquipedComponent, EquipedComponent> OnEquipmentChange;
        public event Action<CombatBeamWeaponController> OnBeamWeaponAttach;
        public event Action<CombatStrickerController> OnStrikerAttach;

        /// <summary>
        /// Equiped component information.
        /// </summary>
        private List<EquipedComponent> mEquipedComponents = new List<EquipedComponent>();
        public List<EquipedComponent> EquipedComponents { get { return mEquipedComponents; } }

        /// <summary>
        /// Whether module is powered.
        /// </summary>
        private bool mIsPowered = true;
        public bool IsPowered { get { return mIsPowered; } }

        /// <summary>
        /// Firing state of module components
        /// </summary>
        private ChargingState mCurrentChargingState = ChargingState.NoWeapon;
        /// <summary>
        /// The setter returns early on an equal value, so the context is written only on a real
        /// change.
        /// </summary>
        public ChargingState CurrentChargingState
        {
            get { return mCurrentChargingState; }
            protected set
            {
                if (mCurrentChargingState == value) return;
                mCurrentChargingState = value;
                
                CurrentContext["charging"] = (int)mCurrentChargingState;
            }
        }
        /// <summary>
        /// Set once in Init from the "type.category" context value, like the other category flags
        /// below.
        /// </summary>
        private bool mIsMineFieldNode;
        public bool IsMineFieldNode { get { return mIsMineFieldNode; } }

        private bool mShieldsOverloaded;
        public bool ShieldsOverloaded { get { return mShieldsOverloaded; } }

        /// <summary>
        /// True for the "outpost" and "utility" categories; IsBridge is true only for "outpost".
        /// </summary>
        private bool mIsPipWorthy;
        public bool IsPipWorthy
        {
            get { return mIsPipWorthy; }
        }

        private bool mIsBridge;
        public bool IsBridge
        {
            get { return mIsBridge; }
        }

        /// <summary>
        /// Set when an equipped turret has no delayBeforeFire but does have delayAfterFire. While
        /// it is set, Normal advances only on a ChargingUp fire status.
        /// </summary>
        private bool mPreFireDelay;

        public bool IsShield
        {
            get { return false; }
        }

        public bool IsHangar
        {
            get { return false; }
        }

        private float mShieldHealth;
        public float ShieldHealth
        {
            get { return mShieldHealth; }
            protected set
            {
                // Any nonzero value marks the module as having a shield, and this setter never
                // clears that flag, so HasShield stays true after the shield later drops to 0.
                if (mShieldHealth == value) return;

                if (value != 0f) mHasShield = true;

                mShieldHealth = value;
                CurrentContext[SHIELD_HEALTH_CONTEXT] = mShieldHealth;
            }
        }

        private bool mHasShield;
        public bool HasShield { get { return mHasShield; } }

        
        private float mHealth = 1f;
        /// <summary>
        /// Normalised health of the module, 0 is destroyed, 1 is full
        /// </summary>
        public float Health
        {
            get { return mHealth; }
            // Writes the value to the context and then, only while the module is not already dead,
            // raises death at 0 or below, or the damaged message the first time it falls to 0.5 or
            // below. For example, 1 to 0.4 raises OnDamaged, a later 0.3 raises nothing more, and
            // 0 raises death.
            protected set
            {
                if (mHealth == value) return;
                mHealth = value;
                CurrentContext[HEALTH_CONTEXT] = mHealth;

                if (!mIsDead)
                {
                    if (mHealth <= 0f)
                    {
                        IsDead = true;
                    }
                    else
                    {
                        // Check for damaged event
                        if (mHealth <= 0.5f && !IsDamaged)
                        {
                            IsDamaged = true;
                        }
                    }
                }
            }
        }

        private float mMaxHealth;
        /// <summary>
        /// Scales the normalised health back up; for example, health 0.25 with a max of 400 gives
        /// 100.
        /// </summary>
        public float NonNormalisedHealth { get { return mHealth * mMaxHealth; } }
        public float MaxHealth { get { return mMaxHealth; } }
        
        private bool mIsDead;
        /// <summary>
        /// Is the module destroyed
        /// </summary>
        public bool IsDead
        {
            get { return mIsDead; }
            // Each assignment of true fires OnDeath, notifies the combat controller and sends the
            // death view message, even if the module is already dead. Assigning false only clears
            // the flag.
            set
            {
                mIsDead = value;
                if (value)
                {
                    var deathAction = OnDeath;
                    if (deathAction != null)
                        deathAction();
                    if (Controller != null)
                        Controller.TriggerOnModuleDestrotedEvent();
                    OnMessageForViewRecieved(MessageForView.OnDeath, this);
                }
            }
        }

        private string mTutorialTag;
        public string TutorialTag
        {
            // Falls back to Id until a snapshot has supplied a tag.
            get { return (!string.IsNullOrEmpty(mTutorialTag)) ? mTutorialTag : Id; }
        }

        public event Action OnDeath;

        private bool mIsDamaged;
        /// <summary>
        /// Is the module damaged (less than 50%)
        /// </summary>
        public bool IsDamaged
        {
            get { return mIsDamaged; }
            // Sends the damaged view message on every assignment of true; the Health setter guards
            // it so that happens only once.
            set
            {
                mIsDamaged = value;
                if (value)
                {
                    OnMessageForViewRecieved(MessageForView.OnDamaged, this);
                }
            }
        }

        private string mCategory;

        public bool DoIdleAnimation { get { return false; } }
        public bool IsPlacement { get { return false; } }

        private List<CombatBeamWeaponController> mBeamWeapons = new List<CombatBeamWeaponController>();
        public List<CombatBeamWeaponController> BeamWeapons { get { return mBeamWeapons; } }

        private List<CombatStrickerController> mStrikers = new List<CombatStrickerController>();
        public List<CombatStrickerController> Strikers { get { return mStrikers; } }

        private bool mInitProcessState;

        private List<CombatController.StatusModifier> mModuleStatusModifiers = new List<CombatController.StatusModifier>();

        /// <summary>
        /// Filled from the snapshot's debug fields whenever they are specified.
        /// </summary>
        public float DebugHealth, DebugShieldHealth, DebugDPS;

        public const string HEALTH_CONTEXT        = "health";
        public const string SHIELD_HEALTH_CONTEXT = "shieldHealth";
        private static Logger         log         = Log.GetLoggerForClass(typeof(CombatModuleController));
        /// <summary>
        /// The "slots" context node, taken in Init. EquipComponent writes each slot's link into it,
        /// so Init must run before any equip.
        /// </summary>
        private Context               mSlotContext;

        #region Init
        /// <summary>
        /// Runs base Init first so CurrentContext exists. It then classifies the module from
        /// type.category and seeds the context with its starting values: no weapon, full health, no
        /// shield, idle, powered. Max health is read from type.health and defaults to 0 when
        /// absent.
        /// </summary>
        public override void Init(CombatController controller, string context)
        {
            base.Init(controller, context);
            mIsMineFieldNode = (string)CurrentContext["type.category"] == "minefield";
            mIsPipWorthy = (string)CurrentContext["type.category"] == "outpost" || (string)CurrentContext["type.category"] == "utility";
            mIsBridge = (string)CurrentContext["type.category"] == "outpost";
            mSlotContext = CurrentContext.Get("slots");
            CurrentContext["charging"] = -1;
            CurrentContext[HEALTH_CONTEXT] = 1f;
            CurrentContext[SHIELD_HEALTH_CONTEXT] = 0f;
			CurrentContext["visstate"] = "idle";
			CurrentContext["powered"] = 1;
            CurrentContext["hasBonusNode"] = 1;
			CurrentContext["minestate"] = 0;

            if (!CurrentContext.TryGetValue("type.health", out mMaxHealth))
            {
                mMaxHealth = 0;
            }
        }

        /// <summary>
        /// Drops the weapon lists and unsubscribes from each equipped component's view messages
        /// before releasing the list, so those components stop forwarding messages to this module.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();
            mBeamWeapons = null;
            mStrikers = null;
            
            // Need to remove attachers
            for (var i = 0; i < mEquipedComponents.Count; i++)
            {
                var turret = mEquipedComponents[i].Component as CombatComponentController;
                if (turret != null)
                {
                    turret.OnMessageForView -= OnMessageForViewRecieved;
                }
            }
            mEquipedComponents = null;
        }
        #endregion


        #region Components
        /// <summary>
        /// Only turret components change module state. The module subscribes to their fire status,
        /// moves from NoWeapon to Normal, and derives frame speed and warmup sound delay from the
        /// turret's delay.
        /// </summary>
        protected void OnComponentEquipped(IComponentController component)
        {
            if (component is CombatTurretComponentController)
            {
                var turretController = (component as CombatTurretComponentController);

                turretController.OnFireStatusChanged += UpdateChargingState;
                CurrentChargingState = ChargingState.Normal;

                // Get delays
                float delay;
                // delayBeforeFire is preferred. delayAfterFire is the fallback and also sets the
                // pre-fire flag. The NaN check below skips the context and sound updates when
                // delay holds NaN.
                if (!component.CurrentContext.TryGetValue("type.delayBeforeFire", out delay))
                {
                    if (component.CurrentContext.TryGetValue("type.delayAfterFire", out delay))
                    {
                        mPreFireDelay = true;
                    }
                }

                if (!float.IsNaN(delay))
                {
                    // Frame speed is the delay divided by 90, and the warmup delay is in
                    // milliseconds. For example, a delay of 1.5 gives framespeed of about 0.0167
                    // and WarmupSoundDelay 1500.
                    CurrentContext["framespeed"] = delay / 90f;
                    turretController.WarmupSoundDelay = (int)(delay * 1000);
                }
            }
        }

        /// <summary>
        /// Reverses the turret wiring from OnComponentEquipped and returns the charging state to
        /// NoWeapon.
        /// </summary>
        protected void OnComponentUnEquipped(IComponentController component)
        {
            if (component is CombatTurretComponentController)
            {
                var turretController = (component as CombatTurretComponentController);

                turretController.OnFireStatusChanged -= UpdateChargingState;
                CurrentChargingState = ChargingState.NoWeapon;
            }
        }

        /// <summary>
        /// Finds any existing entry for slotId and tells the component its slot before the list
        /// changes. On a re-equip it raises OnEquipmentChange, unequips the old component and moves
        /// the view-message subscription to the new entry at the same index; a new slot is
        /// appended. Components are cast to CombatComponentController and used directly, so any
        /// other implementation throws here. OnEquip fires last, after the slot context and turret
        /// wiring are in place.
        /// </summary>
        public void EquipComponent(string slotId, IComponentController component)
        {
            var equippedComponent = new EquipedComponent(slotId, component);
            var compCount = mEquipedComponents.Count;
            var index = -1;
            for (var i = 0; i < compCount; i++)
            {
                if (mEquipedComponents[i].SlotId == slotId)
                {
                    index = i;
                    break;
                }
            }

            equippedComponent.Component.OnEquippedTo(this, slotId);

            if (index != -1)
            {
                // Handle change instead
                var oldComponent = mEquipedComponents[index];
                if (OnEquipmentChange != null) OnEquipmentChange(oldComponent, equippedComponent);
                OnComponentUnEquipped(oldComponent.Component);
                (oldComponent.Component as CombatComponentController).OnMessageForView -= OnMessageForViewRecieved;
                mEquipedComponents[index] = equippedComponent;
                (equippedComponent.Component as CombatComponentController).OnMessageForView += OnMessageForViewRecieved;
            }
            else
            {
                // Add to list
                mEquipedComponents.Add(equippedComponent);
                (equippedComponent.Component as CombatComponentController).OnMessageForView += OnMessageForViewRecieved;
            }

            // Points the slot's context entry at the component's full context path, using the same
            // ">/" prefix as the module link in OnEquippedTo.
            mSlotContext[slotId] = ">/" + component.FullContextStr;

            OnComponentEquipped(equippedComponent.Component);

            if (OnEquip != null) OnEquip(equippedComponent);
        }

        /// <summary>
        /// Linear search by slot id that returns the first match, or null when the slot is empty.
        /// </summary>
        public IComponentController GetComponentInSlot(string slotId)
        {
            var count = mEquipedComponents.Count;
            for (var i = 0; i < count; i++)
            {
                if (mEquipedComponents[i].SlotId == slotId)
                {
                    return mEquipedComponents[i].Component;
                }
            }

            return null;
        }

        /// <summary>
        /// Handles this module being placed on another object. It stores the parent link and slot,
        /// with the first two characters of slotId as the short id (for example, "A1x" gives "A1").
        /// slotId must be at least two characters or Substring throws.
        /// </summary>
        public void OnEquippedTo(IComponentController obj, string slotId)
        {
            CurrentContext["module"] =  ">/" + obj.FullContextStr;
            var slot = slotId.Substring(0, 2);
            CurrentContext["slotId"] = slot;
            CurrentContext["fullSlotId"] = slotId;

            // slotType is written only when Exists reports null, so a value already in the context
            // is kept.
            if (CurrentContext.Exists("slotType") == null)
            {
                CurrentContext["slotType"] = ">!/" + ("objects." + slot);
            }
        }

        public void OnUnequippedFrom(IComponentController obj, string slotId)
        {
            
        }


        #endregion

        #region Update

        /// <summary>
        /// dt is in milliseconds and is used only to age the status modifiers.
        /// </summary>
        public void Update(uint currTime, uint dt)
        {
            UpdateStatusModifiers(dt);
        }
        #endregion

        #region On New Data

        /// <summary>
        /// Most fields are applied only when their Specified flag is set, so fields absent from a
        /// snapshot keep their previous values. Health is applied before buffs, so the dead check
        /// in UpdateModuleHealthState sees this snapshot's health.
        /// </summary>
        public void ProcessState(ModuleState state)
        {
            ServerIndex = state.entity.serverInd;
            if (state.gridXSpecified && state.gridYSpecified)
            {
                GridPos = new UnityEngine.Vector2(state.gridX, state.gridY);
            }

            if (state.tagSpecified)
            {
                mTutorialTag = state.tag;
            }

            UpdateModuleHealthState(state);
            UpdateModuleComponentStates(state);
            UpdateModuleMineState(state);

            if (state.entity.shieldOverloadedSpecified)
            {
                mShieldsOverloaded = state.entity.shieldOverloaded;
            }

            //this is awful, but just avoids a bunch of checks later 
            if (!mInitProcessState)
            {
                // Power is read only from the first snapshot, and later noPower values are
                // ignored. Init already set "powered" to 1, so the context changes only for an
                // unpowered module.
                mIsPowered = !state.noPower;
                if (!mIsPowered) CurrentContext["powered"] = 0;
                mInitProcessState = true;
            }

            if (state.entity.dbgHealthSpecified)
                DebugHealth = state.entity.dbgHealth;
            if (state.entity.dbgShieldHealthSpecified)
                DebugShieldHealth = state.entity.dbgShieldHealth;
            if (state.entity.dbgDPSSpecified)
                DebugDPS = state.entity.dbgDPS;
        }

        /// <summary>
        /// Uses this module's own ServerIndex, so ProcessState must have set it first.
        /// </summary>
        public CombatComponentController GetComponentByServerIndex(uint componentIndex)
        {
            return GetComponentByServerIndex(ServerIndex, componentIndex);
        }

        /// <summary>
        /// Asks the combat controller for the instance id of the component index on the given
        /// module, then compares it with each equipped component's Id. Returns null when nothing
        /// matches or the match is not a CombatComponentController.
        /// </summary>
        private CombatComponentController GetComponentByServerIndex(uint moduleId, uint componentIndex)
        {
            var cid = Controller.GetComponentModuleInstanceId(moduleId, componentIndex).ToString();
            var count = mEquipedComponents.Count;
            for (var i = 0; i < count; i++)
            {
                if (mEquipedComponents[i].Component.Id == cid)
                {
                    return mEquipedComponents[i].Component as CombatComponentController;
                }
            }

            return null;
        }

        private void UpdateModuleHealthState(ModuleState state)
        {
            if (state.entity.shieldHealthSpecified)
            {
                ShieldHealth = state.entity.shieldHealth;
            }
            if (state.entity.healthSpecified)
            {
                Health = state.entity.health;
            }
            if (state.entity.maxHealthSpecified)
            {
                // Max health is applied after Health, so NonNormalisedHealth only reflects the new
                // maximum once both are set.
                mMaxHealth = state.entity.maxHealth;
            }

            // Buffs are ignored once the module is dead, so its modifiers stay as they were.
            if (IsDead) return;

            var buffsLength = state.entity.buffs.Count;
            for (var i = 0; i < buffsLength; i++)
            {
                var buff = state.entity.buffs[i];
                if (buff.on)
                {
                    SetStatusModifiers(buff.iconId, CombatController.STATUS_MODIFIER_NO_TIME);
                }
                else
                {
                    // An "on" buff is stored as a permanent no-time modifier. An "off" buff passes
                    // -2, the value SetStatusModifiers uses to drop a permanent modifier.
                    SetStatusModifiers(buff.iconId, -2f);
                }
            }
        }

        /// <summary>
        /// A new type is added with total and remaining both set to time. An existing permanent
        /// entry is removed only by -2, and any other time leaves it unchanged. A timed entry is
        /// removed by 0. For example, an "off" buff never seen before is added as a timed entry
        /// with -2 and then dropped on the next Update, because its remaining time is already below
        /// zero.
        /// </summary>
        private void SetStatusModifiers(string status, float time)
        {
            var index = GetStatusModifierByKey(status);
            if (index == -1)
            {
                mModuleStatusModifiers.Add(new CombatController.StatusModifier(status, time, time));
            }
            else
            {
                var sm = mModuleStatusModifiers[index];
                if (sm.totalTime == CombatController.STATUS_MODIFIER_NO_TIME)
                {
                    if (time == -2f) RemoveStatusModifier(status);
                    return;
                }

                if (time == 0f) RemoveStatusModifier(status);

                sm.type = status;
                sm.totalTime = time;
                sm.remainingTime = time;
            }
        }

        private void UpdateStatusModifiers(uint dt)
        {
            // Converts milliseconds to seconds; for example, 16 ms subtracts 0.016.
            var timeDelta = (float)dt / 1000f;

            for (var i = 0; i < mModuleStatusModifiers.Count; i++)
            {
                var sm = mModuleStatusModifiers[i];
                // Permanent modifiers never count down and are not reported here.
                if (sm.totalTime == CombatController.STATUS_MODIFIER_NO_TIME) continue;

                sm.remainingTime -= timeDelta;
                if (sm.remainingTime < 0)
                {
                    RemoveStatusModifier(sm.type);
                    continue;
                }
                
                var updateMod = OnStatusModifiersUpdate;
                if (updateMod != null)
                {
                    // Reports the remaining fraction; for example, 1 second left of 4 reports
                    // 0.25.
                    updateMod(sm.type, sm.remainingTime / sm.totalTime);
                }

                // Writes the decremented entry back into the list so the new remaining time
                // persists.
                mModuleStatusModifiers[i] = sm;
            }
        }

        /// <summary>
        /// Returns the index of the first entry with this type, or -1.
        /// </summary>
        private int GetStatusModifierByKey(string status)
        {
            for (var i = 0; i < mModuleStatusModifiers.Count; i++)
            {
                if (mModuleStatusModifiers[i].type == status) return i;
            }
            return -1;
        }

        /// <summary>
        /// Does nothing for an unknown type. Otherwise it removes the entry and reports fraction 0
        /// to listeners.
        /// </summary>
        private void RemoveStatusModifier(string status)
        {
            var index = GetStatusModifierByKey(status);
            if (index == -1) return;

            mModuleStatusModifiers.RemoveAt(index);
            var updateMod = OnStatusModifiersUpdate;
            if (updateMod != null)
            {
                updateMod(status, 0f);
            }
        }

        private void UpdateModuleMineState(ModuleState moduleState)
        {
            if (moduleState.minefieldStatusSpecified)
            {
                // Stores the minefield status as an int, and only when the snapshot specifies it.
                CurrentContext["minestate"] = (int)moduleState.minefieldStatus;
            }
        }

        /// <summary>
        /// Sends each component state to the equipped component matched by the snapshot's server
        /// index and the component's index. Unmatched states are logged and skipped.
        /// </summary>
        private void UpdateModuleComponentStates(ModuleState moduleState)
        {
            var components = moduleState.entity.components;
            var compCount = components.Count;
            for (var i = 0; i < compCount; i++)
            {
                var component = components[i];
                var c = GetComponentByServerIndex(moduleState.entity.serverInd, component.index);
                if (c != null)
                {
                    c.ProcessState(component);
                } else
                {
                    log.Error("Unable to find component in slot index: ", new object[] { component.index });
                }
            }
        }

        /// <summary>
        /// Does nothing while no turret is equipped. A charge-up stage goes to Charged on Attack,
        /// or to Ready on ChargingReady. Ready goes to ReadyChargeUp on ChargingUp. Statuses not
        /// handled for the current stage leave it unchanged. For example, with no pre-fire flag,
        /// ChargingUp, Attack, ChargingReady moves Normal to FirstChargeUp, then Charged, then
        /// Ready.
        /// </summary>
        private void UpdateChargingState(ComponentState.FireStatus state)
        {
            if (mCurrentChargingState == ChargingState.NoWeapon) return;

            if (mCurrentChargingState == ChargingState.Normal)
            {
                // Without the pre-fire flag, any status starts the first charge-up. With the flag,
                // only ChargingUp does.
                if (!mPreFireDelay || state == ComponentState.FireStatus.ChargingUp)
                {
                    CurrentChargingState = ChargingState.FirstChargeUp;
                }

            }
            else if (mCurrentChargingState == ChargingState.FirstChargeUp || mCurrentChargingState == ChargingState.ReadyChargeUp)
            {
                if (state == ComponentState.FireStatus.Attack)
                {
                    CurrentChargingState = ChargingState.Charged;
                }
                else if (state == ComponentState.FireStatus.ChargingReady)
                {
                    CurrentChargingState = ChargingState.Ready;
                }
            }
            else if (mCurrentChargingState == ChargingState.Ready)
            {
                if (state == ComponentState.FireStatus.ChargingUp)
                {
                    CurrentChargingState = ChargingState.ReadyChargeUp;
                }
            }
            else if (mCurrentChargingState == ChargingState.Charged)
            {
                // From Charged, ChargingUp starts another charge-up, while ChargingReady or
                // Disabled returns to Ready.
                if (state == ComponentState.FireStatus.ChargingUp)
                {
                    CurrentChargingState = ChargingState.ReadyChargeUp;
                }
                else if (state == ComponentState.FireStatus.ChargingReady || state == ComponentState.FireStatus.Disabled)
                {
                    CurrentChargingState = ChargingState.Ready;
                }
            }
        }
        #endregion

        /// <summary>
        /// Dispose sets this list to null, so adding a weapon or striker after Dispose throws.
        /// </summary>
        public void AddBeamWeapon(CombatBeamWeaponController weapon)
        {
            mBeamWeapons.Add(weapon);

            if (OnBeamWeaponAttach != null) OnBeamWeaponAttach(weapon);
        }

        public void AddStricker(CombatStrickerController stricker)
        {
            mStrikers.Add(stricker);

            if (OnStrikerAttach != null) OnStrikerAttach(stricker);
        }
    }
}
