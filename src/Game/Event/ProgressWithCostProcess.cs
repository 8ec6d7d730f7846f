/*
 * Progress that also prices finishing instantly and tracks a help amount. Init works out how much
 * of the duration is not free. Each progress update or Help call recomputes the instant cost from
 * the remaining time and help time, writing it only when it changes, along with the fraction of
 * time passed toward the free point.
 */
using Lib.Engine.Event;
using Lib.Engine.GameData;
using Lib.Core.Utils;
using Game.Entity;
using System;

namespace Game.Event {
    public class ProgressWithCostProcess : ProgressProcess {
        public static readonly String STR_INST_COST = "instCost";
        public static readonly String STR_HELPED = "helped";
        public static readonly String STR_HELP_TIME = "helpTime";
        public static readonly String STR_HELP_TIME_PERCENT = "helpTimePercent";
        public static readonly String STR_TIME_UNTIL_FREE = "timeUntilFree";

        /// <summary>
        /// int.MinValue makes the first computed cost differ so that it gets written; Cost returns
        /// int.MinValue until then.
        /// </summary>
        private int mPrevCost = int.MinValue;
        private int mHelpTime;
        private float mHelpTimePercent;
        private float mDurationMinusFree;
        private int mHelped = -1;

        public int Cost {
            get {
                return mPrevCost;
            }
        }

        public override void Init(Lib.Core.Process.Call onComplete, float duration, float completed, Context context) {
            base.Init(onComplete, duration, completed, context);

            // Duration 600 with 300 free leaves 300; a duration inside the free time clamps to 0.
            mDurationMinusFree = duration - Singleton<RootView>.Inst.GetFreeTime();
            if (mDurationMinusFree < 0)
                mDurationMinusFree = 0;

            mContext[STR_HELPED] = mHelped;
            mContext[STR_HELP_TIME] = mHelpTime;
            mContext[STR_TIME_UNTIL_FREE] = 0f;
            mContext[STR_HELP_TIME_PERCENT] = 0f;
        }

        private void UpdateCost() {
            var cost = Singleton<RootView>.Inst.CalculateInstantCost(Remaining, mHelpTime);
            if (cost != mPrevCost) {
                mContext[STR_INST_COST] = cost;
                mPrevCost = cost;
            }
        }

        public override void UpdateProgress() {
            base.UpdateProgress();
            UpdateCost();

            // Zero means there is no non-free time, so 1 is written instead of dividing by zero;
            // otherwise 150 elapsed of 300 gives 0.5, and the value keeps growing past 1.
            if (mDurationMinusFree == 0f) {
                mContext[STR_TIME_UNTIL_FREE] = 1f;
            } else {
                mContext[STR_TIME_UNTIL_FREE] = Elapsed / mDurationMinusFree;
            }
        }

        public void Help(int helped, int time) {
            mHelped = helped;
            mContext[STR_HELPED] = mHelped;
            mHelpTime = time;
            mContext[STR_HELP_TIME] = mHelpTime;
            if (mDurationMinusFree == 0f) {
                mHelpTimePercent = 0f;
            } else {
                // Help time 60 against 300 gives 0.2.
                mHelpTimePercent = mHelpTime / mDurationMinusFree;
            }
            mContext[STR_HELP_TIME_PERCENT] = mHelpTimePercent;

            UpdateCost();
        }
    }
}
