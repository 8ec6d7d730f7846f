/*
 * Tracks one striker that belongs to a ship or module, driven by server StrikersState messages.
 * Init binds the owner, registers this striker with it, and works out a slot name: it takes the
 * name from the state if there is one, otherwise it asks the owner's weapon component at the
 * server slot index. ProcessState then overwrites only the fields whose Specified flag is set, so
 * omitted fields keep their last values. When the state carries no status and Init took no slot
 * name from the state, the fire status comes from the bound component instead. Audio queries are
 * answered from the context's type.soundLookup value.
 */
using Game.Controllers;
using Game.Controllers.Interfaces;
using Lib.Core.Logging;
using Lib.Core.Math;
using Lib.Engine.Graphics.Fx;
using UnityEngine;
using game.combat.comms;

namespace Game.Controllers.Combat
{
    public class CombatStrickerController : CombatObjectController
    {
        private float mRadius;
        private float mHealth;
        private float mFuel;
        /// <summary>
        /// Only ever set to true, by ProcessState when a hit of PARENT_DEATH arrives; nothing here
        /// clears it.
        /// </summary>
        private bool mParentDeath;
        // ReSharper disable once InconsistentNaming
        private IWeaponComponentController mComponent;
        /// <summary>
        /// True only when Init got no slot name from the state; lets ProcessState fall back to the
        /// component's fire status.
        /// </summary>
        private bool mUseComponentStatus;
        private ComponentState.FireStatus mStatus;
        private CombatObjectController mOwner;
        private uint mAttackingId;
        private string mCategory = string.Empty;

        public string StrikerType;
        private string mSlotName;
        private Vector2 mPosition;
        /// <summary>
        /// Stamped only by a state that carries both x and y, so it moves together with Position.
        /// </summary>
        private uint mEndStateTime;

        private static Logger log = Log.GetLoggerForClass(typeof(CombatStrickerController));

        public float Radius
        {
            get
            {
                return mRadius;
            }
        }

        public float Health
        {
            get
            {
                return mHealth;
            }
        }

        public float Fuel
        {
            get
            {
                return mFuel;
            }
        }

        public bool ParentDeath
        {
            get
            {
                return mParentDeath;
            }
        }

        public ComponentState.FireStatus Status
        {
            get
            {
                return mStatus;
            }
        }

        public CombatObjectController Owner
        {
            get
            {
                return mOwner;
            }
        }

        public uint AttackingId
        {
            get
            {
                return mAttackingId;
            }
        }

        public string SlotName()
        {
            return mSlotName;
        }

        public string Category
        {
            get
            {
                return mCategory;
            }
        }

        /// <summary>
        /// Must run before ProcessState, because it sets the owner and component that ProcessState
        /// reads; cat defaults to an empty category.
        /// </summary>
        public void Init(StrikersState strikerState, float radius, uint side, CombatObjectController owner, string cat = "")
        {
            mOwner = owner;
            mCategory = cat;

            StrikerType = strikerState.strikerstype;
            Side = side;

            string slotName = null;
            if (strikerState.slotNameSpecified)
            {
                slotName = strikerState.slotName;
            }
            else
            {
                // If slotNameSpecified is set but the name is empty, this flag stays false, yet
                // the component lookup below still runs.
                mUseComponentStatus = true;
            }

            // Find component and get its slot name
            if (string.IsNullOrEmpty(slotName))
            {
                CombatComponentController component = null;
                // Only module and ship owners are searched; any other owner leaves component null,
                // so the slot name falls through to "unknown".
                if (owner is CombatModuleController)
                {
                    component = ((CombatModuleController)owner).GetComponentByServerIndex(strikerState.slotInd);
                }
                else if (owner is CombatShipController)
                {
                    component = ((CombatShipController)owner).GetShipComponentByServerIndex(strikerState.slotInd);
                }

                // A component that exists but is not a weapon gives no slot name and is not kept
                // in mComponent.
                if (component != null && component is IWeaponComponentController)
                {
                    mComponent = component as IWeaponComponentController;
                    slotName = mComponent.SlotName();
                }
            }

            if (string.IsNullOrEmpty(slotName))
            {
                log.Remote("Error. Cannot find slot name for striker",
                          " Striker ", strikerState.strikerstype,
                          " ownerId ", strikerState.ownerInd,
                          " slot ind ", strikerState.slotInd);
                // After this fallback mSlotName is never null or empty once Init finishes.
                slotName = "unknown";
            }

            mSlotName = slotName;

            // Add to owner
            if (owner is CombatShipController)
            {
                ((CombatShipController)owner).AddStricker(this);
            }
            else if (owner is CombatModuleController)
            {
                ((CombatModuleController)owner).AddStricker(this);
            }

            // Radius has a floor of 10, so 4 becomes 10 while 25 stays 25.
            mRadius = radius < 10.0f ? 10.0f : radius;
        }

        /// <summary>
        /// Intentionally empty; all state changes arrive through ProcessState.
        /// </summary>
        public void Update(uint currTime, uint dt)
        {
            // Do nothing for now
        }

        public Vector2 Position
        {
            get
            {
                return mPosition;
            }
        }

        public uint EndStateTime
        {
            get
            {
                return mEndStateTime;
            }
        }

        public void ProcessState(StrikersState state, uint endStateTime)
        {
            // A status sent in the state always wins; the component value is used only when the
            // status is omitted.
            if (state.statusSpecified)
            {
                mStatus = state.status;
            }
            else
            {
                // If striker status is unspecified and component bound then use component values
                if (mUseComponentStatus && mComponent != null)
                {
                    mStatus = mComponent.FireStatus;
                }
            }

            if (state.targetIdSpecified)
            {
                mAttackingId = state.targetId;
            }

            // Update the position/time
            if (state.xSpecified && state.ySpecified)
            {
                // Server coordinates are converted into isometric view coordinates before being
                // stored.
                mPosition = FxManager.mIso.serverToIsoCoords(state.x, state.y);
                // While disabled or charging, the reported x/y is replaced by the owner's own
                // location: the ship's position, or the centre of the module's grid footprint.
                if (mStatus == ComponentState.FireStatus.DISABLE || mStatus == ComponentState.FireStatus.CHARGE)
                {
                    if (mOwner is CombatShipController)
                    {
                        mPosition = FxManager.mIso.serverToIsoCoords(((CombatShipController)mOwner).Position);
                    }
                    else if (mOwner is CombatModuleController)
                    {
                        CombatModuleController module = (CombatModuleController)mOwner;
                        // Module centre example with tile size 1: GridPos (2,3) and GridSize (4,2)
                        // give (2,3)+(2,1)=(4,4) when GridRot is 0; any other rotation swaps the
                        // size axes, giving (2,3)+(1,2)=(3,5).
                        Vector2 localPos = module.GridPos * FxManager.mIso.GlobalTileSize;
                        if (module.GridRot == 0)
                        {
                            localPos += new Vector2(module.GridSize.x, module.GridSize.y) * FxManager.mIso.GlobalTileSize * 0.5f;
                        }
                        else
                        {
                            localPos += new Vector2(module.GridSize.y, module.GridSize.x) * FxManager.mIso.GlobalTileSize * 0.5f;
                        }
                        mPosition = FxManager.mIso.serverToIsoCoords(localPos);
                    }
                }

                // The end time is recorded only when a position arrives.
                mEndStateTime = endStateTime;
            }

            if (state.healthSpecified)
            {
                mHealth = state.health;
            }

            if (state.fuelSpecified)
            {
                mFuel = state.fuel;
            }

            if (state.hitSpecified && state.hit == StrikersState.StrikersHitState.PARENT_DEATH)
            {
                mParentDeath = true;
            }
        }

        /// <summary>
        /// A value of "carrier" matches whatever the key is; "category" compares against the
        /// context's type.soundLookup, "default" always matches, and other keys go to the base
        /// class.
        /// </summary>
        public override bool HasAudioProperty(string key, string value)
        {
            if (value == "carrier")
            {
                return true;
            }

            switch (key)
            {
                case "category":
                    string typeValue;
                    return CurrentContext != null &&
                           CurrentContext.TryGetValue("type.soundLookup", out typeValue) &&
                           typeValue == value;
                case "default":
                    return true;
                default:
                    return base.HasAudioProperty(key, value);
            }
        }

        /// <summary>
        /// Returns whatever TryGetValue writes for type.soundLookup, without checking whether the
        /// lookup succeeded.
        /// </summary>
        public string SoundLookupCategory()
        {
            string rootDefinition;
            CurrentContext.TryGetValue("type.soundLookup", out rootDefinition);
            return rootDefinition;
        }
    } // end of class CombatStrickerController
}
