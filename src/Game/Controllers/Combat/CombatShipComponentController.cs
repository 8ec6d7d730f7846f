/*
 * Ship-mounted weapon component. It stores a firing range, exposes the current fire status, and on
 * each state update records slot ids from the snapshot's slot id.
 */
using Game.Controllers.Interfaces;

using game.combat.comms;
using Lib.Core.Logging;

namespace Game.Controllers.Combat
{
    public class CombatShipComponentController : CombatComponentController, IComponentController, IObjectController, IWeaponComponentController
    {
        private float mRangeMin;
        public float RangeMin { get { return mRangeMin; } set { mRangeMin = value; } }
        
        private float mRangeMax;
        public float RangeMax { get { return mRangeMax; } set { mRangeMax = value; } }

        public ComponentState.FireStatus FireStatus { get { return mCurrentState; } }

        private static Logger       log       = Log.GetLoggerForClass(typeof(CombatShipComponentController));

        public void UpdateWeaponBoosters(IModuleController moduleController)
        {

        }

        /// <summary>
        /// Runs the base state handling first. Then, when a slot id is present, it stores the first
        /// two characters as slotId and the whole id as fullSlotId, and sets slotType from the
        /// short id only when slotType is missing.
        /// </summary>
        public void ProcessState(ComponentState state, ShipState ownerShipState)
        {
            base.ProcessState(state);

            if (state.slotidSpecified)
            {
                var slot = state.slotid.Substring(0, 2);
                CurrentContext["slotId"] = slot;
                CurrentContext["fullSlotId"] = state.slotid;

                if (CurrentContext.Exists("slotType") == null)
                {
                    CurrentContext["slotType"] = ">!/" + ("objects." + slot);
                }
            }
            
        }

        /// <summary>
        /// Reads back the full slot id that ProcessState stored.
        /// </summary>
        public string SlotName()
        {
            string slotName;
            CurrentContext.TryGetValue("fullSlotId", out slotName);
            return slotName;
        }
    }
}
