/*
 * Raises a building's health in step with a repair run, from the health read at Init up to 1.
 */
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.GameData;

namespace Game.Event {
    public class RepairProcess : ProgressWithCostProcess {
        private Context mBuildingContext;
        private float mInitialHealth;

        public void Init(Call onComplete, float duration, float completed, Context context, Context buildingContext) {
            mBuildingContext = buildingContext;

            bool ok = mBuildingContext.TryGetValue("health", out mInitialHealth);
            DebugUtils.Assert(ok, "Failed to find health context value");

            base.Init(onComplete, duration, completed, context);
        }

        public override void UpdateProgress() {
            base.UpdateProgress();

            if (mBuildingContext != null) {
                // Initial health 0.25 at Progress 0.5 gives 0.625; Progress 0 leaves it unchanged
                // and Progress 1 sets it to 1.
                var health = mInitialHealth + Progress * (1f - mInitialHealth);
                mBuildingContext["health"] = health;
            }
        }
    }
}
