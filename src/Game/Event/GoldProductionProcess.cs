/*
 * Times a gold production run on the real-time clock and mirrors it into a context. Reset anchors
 * the start so that the given completed time counts as already elapsed. OnUpdate, polled each
 * tick, advances the clock unless paused and writes progress, remaining, elapsed and produced
 * amount, at most once per whole second left. OnDone runs the completion call once, and only after
 * the duration has passed.
 */
using Game.Event;
using Game.Utils;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.GameData;
using UnityEngine;

namespace Game.Event {
    public sealed class GoldProductionProcess : Disposable, Lib.Engine.Event.ISchedule {
        public const string STR_DURATION = "duration";
        public const string STR_CURRENT = "cur";
        public const string STR_REMAINING = "rem";
        public const string STR_ELAPSED = "elapsed";
        public const string STR_AMOUNT = "amount";

        public const float InvInterval = 1f;

        /// <summary>
        /// Not a whole number, so it cannot equal the first floored remaining value and the first
        /// unforced update writes.
        /// </summary>
        private float mLastRemaining = -0.666f;

        private float mStartTime;
        private float mCurrentTime;
        private float mDuration;
        private Call mOnComplete;
        private Context mContext;
        private float mCapacity;
        private bool mPaused;

        public bool IsPaused {
            get {
                return mPaused;
            }
        }

        public float Remaining {
            get {
                return Mathf.Max(mDuration - Elapsed, 0);
            }
        }

        public float Elapsed {
            get {
                return mCurrentTime - mStartTime;
            }
        }

        public float Progress {
            get {
                return Mathf.Clamp01(Elapsed / mDuration);
            }
        }

        public float Duration {
            get {
                return mDuration;
            }
        }

        public void Init(Call onComplete, float duration, float completedTime, Context context, float capacity) {
            Init(onComplete, duration, completedTime, context, capacity, false);
        }

        public void Init(Call onComplete, float duration, float completedTime, Context context, float capacity, bool paused) {
            mCapacity = capacity;
            mContext = context;
            mOnComplete = onComplete;
            Reset(duration, completedTime, capacity, false, paused);
        }

        public override void Dispose() {
            base.Dispose();
            mOnComplete = null;
            mContext = null;
        }

        /// <summary>
        /// Setting the start to now minus completedTime makes Elapsed equal completedTime right
        /// away: duration 60 and completed 15 give Elapsed 15, Remaining 45 and Progress 0.25.
        /// </summary>
        public void Reset(float duration, float completedTime, float capacity, bool update, bool paused) {
            mCapacity = capacity;
            mPaused = paused;
            mCurrentTime = TimeManager.GetRealTimeSinceStartup();
            mStartTime = mCurrentTime - completedTime;
            mDuration = duration;

            // Init passes update false, so an already complete run never fires its completion call
            // during Init.
            if (update && completedTime >= duration) {
                OnDone();
            }

            if (mContext != null) {
                mContext[STR_DURATION] = duration;
                UpdateProgress(true);
            }
        }

        public void UpdateProgress(bool forced) {
            if (mContext == null)return;
            if (forced)UpdateProgress();
            else {
                // With InvInterval 1, Remaining 44.7 and 44.2 both floor to 44, so the second tick
                // writes nothing.
                var rem = Mathf.Floor(Remaining * InvInterval);
                if (mLastRemaining != rem) {
                    mLastRemaining = rem;
                    UpdateProgress();
                }
            }
        }

        /// <summary>
        /// With capacity 200 and Progress 0.25 the amount written is 50; the context must be set.
        /// </summary>
        public void UpdateProgress() {
            mContext[STR_CURRENT] = Progress;
            mContext[STR_REMAINING] = Remaining;
            mContext[STR_ELAPSED] = Elapsed;
            mContext[STR_AMOUNT] = Mathf.FloorToInt(Progress * mCapacity);
        }

        /// <summary>
        /// Returns true once disposed or out of time, after one last unthrottled write; returns
        /// false while running.
        /// </summary>
        public bool OnUpdate(float deltaTime) {
            if (IsDisposed)
                return true;
            // While paused the clock is not advanced, so Elapsed and every value derived from it
            // stay frozen.
            if (!mPaused)
                mCurrentTime = TimeManager.GetRealTimeSinceStartup();
            if (Remaining <= 0) {
                UpdateProgress();
                return true;
            }
            UpdateProgress(false);

            return false;
        }

        /// <summary>
        /// The callback is cleared after it runs, so repeated calls fire it at most once.
        /// </summary>
        public void OnDone() {
            if (!IsDisposed && mOnComplete != null && Remaining <= 0) {
                mOnComplete.Process();
                mOnComplete = null;
            }
        }

        public static void WriteDefaultData(Context context) {
            Lib.Engine.Event.ProgressProcess.WriteDefaultData(context);
            context[STR_AMOUNT] = 0;
        }
    }
}
