/*
 * Holds a weapon component's firing range, read from its type data, and recalculates it through
 * the owning module when the type has a boost category. Missing range limits default to 0 at Init.
 * FireStatus always reports OFF and ignores writes.
 */
using Lib.Core.Logging;
using Lib.Core.Utils;

using Lib.Engine;
using Lib.Engine.GameData;

using Game.Utils;

using Game.Controllers.Interfaces;

using game.combat.comms;

namespace Game.Controllers.Base {
    class WeaponComponentController : ComponentController, IWeaponComponentController {
        private static readonly Logger log = Log.GetLoggerForClass(typeof(WeaponComponentController));
        
        float mRangeMin;
        float mRangeMax;

        public float RangeMin {
            get { return mRangeMin; }
            set { mRangeMin = value; }
        }

        public float RangeMax {
            get { return mRangeMax; }
            set { mRangeMax = value; }
        }

        public ComponentState.FireStatus FireStatus {
            get { return ComponentState.FireStatus.OFF; }
            set { }
        }

        public override void Init(BaseController controller, string context, bool isPlacement) {
            base.Init(controller, context, isPlacement);

            if (CurrentContext.TryGetValue("type.rangeMin", out mRangeMin) == false)
                mRangeMin = 0f;
            if (CurrentContext.TryGetValue("type.rangeMax", out mRangeMax) == false)
                mRangeMax = 0f;
        }

        /// <summary>
        /// Base ranges are reloaded before CalculateRange adjusts them by reference, so boosts
        /// apply to the type values and do not stack on an earlier result. Without a boost category
        /// the current range is left as it is. moduleController must be a ModuleController.
        /// </summary>
        public void UpdateWeaponBoosters(IModuleController moduleController) {
            string boostCategory;
            
            if(CurrentContext.TryGetValue("type.boostCategory", out boostCategory)) {
                CurrentContext.TryGetValue("type.rangeMin", out mRangeMin);
                CurrentContext.TryGetValue("type.rangeMax", out mRangeMax);

                (moduleController as ModuleController).CalculateRange(boostCategory, ref mRangeMin, ref mRangeMax);
            }
        }

        public string SlotName() {
            string slotName;

            CurrentContext.TryGetValue("fullSlotId", out slotName);
            return slotName;
        }
    }
}
