/*
 * Turret weapon component that keeps a min/max firing range and a fire status. Init seeds both
 * ranges from the context keys type.rangeMin and type.rangeMax, falling back to 0. ProcessState
 * then applies any server overrides that are flagged as specified before handing the rest to the
 * base class. FireStatus raises OnFireStatusChanged only when the value actually changes. SlotName
 * reports the context's fullSlotId.
 */
using game.combat.comms;
using Game.Controllers;
using Game.Controllers.Interfaces;

namespace Game.Controllers.Combat
{
    public class CombatTurretComponentController : CombatComponentController, IWeaponComponentController
    {
        private float mRangeMin;
        private float mRangeMax;
        private ComponentState.FireStatus mFireStatus;
        public int WarmupSoundDelay;
        public event System.Action<ComponentState.FireStatus> OnFireStatusChanged; 
        
        public float RangeMin
        {
            get { return mRangeMin; }
            set { mRangeMin = value; }
        }

        public float RangeMax
        {
            get { return mRangeMax; }
            set { mRangeMax = value; }
        }

        public ComponentState.FireStatus FireStatus
        {
            get { return mFireStatus; }
            protected set
            {
                // If the same status is set again, the event is not raised, so listeners only see
                // real transitions.
                if (mFireStatus == value)
                {
                    return;
                }
                mFireStatus = value;
                if (OnFireStatusChanged != null)
                {
                    OnFireStatusChanged(mFireStatus);
                }
            }
        }

        public override void ProcessState(ComponentState componentState)
        {
            if (componentState.fireSpecified)
            {
                // Going through the property rather than the field is what raises
                // OnFireStatusChanged.
                FireStatus = componentState.fire;
            }

            if (componentState.modmaxrangeSpecified)
            {
                RangeMax = componentState.modmaxrange;
            }

            if (componentState.modminrangeSpecified)
            {
                RangeMin = componentState.modminrange;
            }

            base.ProcessState(componentState);  
        }

        /// <summary>
        /// The base Init must run first, because the range lookups below read CurrentContext.
        /// </summary>
        public override void Init(CombatController controller, string context)
        {
            base.Init(controller, context);

            // A missing key leaves the range at 0 rather than at whatever TryGetValue wrote.
            if (!CurrentContext.TryGetValue("type.rangeMin", out mRangeMin))
            {
                mRangeMin = 0.0f;
            }

            if (!CurrentContext.TryGetValue("type.rangeMax", out mRangeMax))
            {
                mRangeMax = 0.0f;
            }
        }

        /// <summary>
        /// No booster handling for turrets; the method is empty.
        /// </summary>
        public void UpdateWeaponBoosters(IModuleController moduleController)
        {

        }

        /// <summary>
        /// Returns the context's fullSlotId, which CombatStrickerController stores as its slot
        /// name.
        /// </summary>
        public string SlotName()
        {
            string fullSlotId;
            CurrentContext.TryGetValue("fullSlotId", out fullSlotId);
            return fullSlotId;
        }
    } // end of class CombatTurretComponentController
}
