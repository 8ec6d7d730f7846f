/*
 * Repairs a building's fleet slots one after another while the run progresses. Reset builds a
 * table with a zero entry followed by one entry per slot. Each entry holds the slot's starting
 * health and its cumulative finish time from the building's repairs list. UpdateProgress then
 * marks each slot whose finish time has passed as fully repaired and interpolates the health of
 * the slot in progress.
 */
using System.Linq;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.GameData;

namespace Game.Event {
    public class RepairFleet : ProgressWithCostProcess {
        protected Info[] mInfo;
        protected int mIndex;
        protected Context mBuildingContext;

        /// <summary>
        /// Time is the cumulative elapsed time at which the slot is fully repaired; Health is its
        /// health when repair starts.
        /// </summary>
        public struct Info {
            public float Time;
            public float Health;
            public IContext Slot;
        }

        private static Logger log = Log.GetLoggerForClass(typeof(RepairFleet));

        public void Init(Call onComplete, float duration, float completed, Context context, Context buildingContext) {
            DebugUtils.Assert(context != null, "Context is null");
            DebugUtils.Assert(buildingContext != null, "Building context is null");
            mBuildingContext = buildingContext;
            base.Init(onComplete, duration, completed, context);
        }

        public override void Reset(float duration, float completed, bool update) {
            // Until a building context is set, nothing is rebuilt and the base reset is skipped
            // too.
            if (mBuildingContext == null) {
                return;
            }

            var repairingCtx = mBuildingContext.Exists("repairing");
            if (repairingCtx != null) {
                var slotCtx = repairingCtx.Exists("slots");
                var slotCount = slotCtx.Keys.Count();

                mInfo = new Info[slotCount + 1];  // always add 1, simplifies code - mInfo[0] always being 0 time, 0 health
                mInfo[0].Time = 0;
                mInfo[0].Health = 0;
                mInfo[0].Slot = repairingCtx;

                mIndex = 1;

                foreach (var slotKey in slotCtx.Keys) {
                    int slotKeyInt;
                    // Slot key is 0 based. We use 1 based key.
                    if (int.TryParse(slotKey, out slotKeyInt)) {
                        slotKeyInt += 1;  // shift us to 1 based.
                        var slot = slotCtx.Exists(slotKey) as Context;
                        DebugUtils.Assert(null != slot, "Unable to find slot context. Key: ", slotKey,
                            ", SlotKeyInt: ", slotKeyInt
                        );

                        if (null == slot) {
                            continue;
                        }

                        float health;
                        slot.TryGetValue("health", out health);

                        mInfo[slotKeyInt].Slot = slot;
                        mInfo[slotKeyInt].Health = health;
                    } else {
                        log.Error("slotKey not a valid int: ", slotKey);
                    }
                }


                mIndex = 1;
                float prevTime = 0;
                var repairMod = mBuildingContext.GetValueOrElse("repairmod", 1f);
                var repairs = mBuildingContext["repairs"] as string;
                if (repairs != string.Empty) {
                    // Entries are colon-separated durations scaled by repairmod and summed: 10:20
                    // with repairmod 0.5 gives finish times 5 and 15 for slots 1 and 2.
                    var timeEntries = repairs.Split(ArrayUtils.SingletonColon);
                    foreach (var entry in timeEntries) {
                        var time = float.Parse(entry, System.Globalization.CultureInfo.InvariantCulture);
                        time *= repairMod;

                        mInfo[mIndex].Time = time + prevTime;

                        prevTime += time;
                        mIndex++;
                    }
                }


                // The cursor starts at the first real slot; entry 0 only supplies the start time.
                mIndex = 1;
            }

            base.Reset(duration, completed, update);
        }  // end Reset()


        public override void UpdateProgress() {
            base.UpdateProgress();

            if (mBuildingContext == null)
                return;

            if (mInfo == null)
                return;

            // Once every slot is done, no further health writes happen.
            if (mIndex >= mInfo.Length)
                return;

            var elapsed = Elapsed;

            // Several slots can finish in one tick, each set to full health before moving on;
            // reaching the end stops the update.
            while (elapsed >= mInfo[mIndex].Time) {
                if (mInfo[mIndex].Slot != null) {
                    mInfo[mIndex].Slot["health"] = 1f;
                } else {
                    log.Error("Slot at index ", mIndex, ", is null");
                }

                ++mIndex;

                if (mIndex == mInfo.Length) {
                    return;
                }
            }

            // Entry 0 with time 0 makes mIndex - 1 valid for the first slot. Start health 0.4,
            // previous time 5, finish 15 and elapsed 10 give 0.4 + 0.5 * 0.6 = 0.7.
            var prevTime = mInfo[mIndex - 1].Time;
            var timeSpan = mInfo[mIndex].Time - prevTime;
            var health = mInfo[mIndex].Health + (elapsed - prevTime) / timeSpan * (1f - mInfo[mIndex].Health);
            if (mInfo[mIndex].Slot != null) {
                mInfo[mIndex].Slot["health"] = health;
            } else {
                log.Error("Slot at index ", mIndex, ", is null");
            }
        }
    }
}
