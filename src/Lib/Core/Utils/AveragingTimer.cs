/*
 * Times repeated operations in milliseconds from OSTime and averages the last 10 results held in a
 * ring buffer. Start records a start time; Stop stores the elapsed time and clears it. A start
 * time of -1 means not running.
 */
namespace Lib.Core.Utils
{
    public sealed class AveragingTimer
    {
        private long[] mSamples;
        private int mNumSamplesReceived = 0;
        private int mSampleArrayIndex = 0;
        private int mNumSamplesToStore = 10;
        private long mStartTime = -1;
        private static Logging.Logger log = Logging.Log.GetLoggerForClass(typeof(AveragingTimer));

        public bool IsRunning
        {
            get { return mStartTime != -1; }
        }

        public long CurrentRunningTime
        {
            get { return OSTime.GetUTCTimeMilli() - mStartTime; }
        }

        /// <summary>
        /// Calling Start while running restarts the measurement; the buffer is allocated on the
        /// first Start, before any Stop can write to it.
        /// </summary>
        public void Start()
        {
            if (mSamples == null)
            {
                mSamples = new long[mNumSamplesToStore];
            }

            mStartTime = OSTime.GetUTCTimeMilli();
        }

        public void Stop()
        {
            if (mStartTime == -1)
            {
                log.Warn("Averaging Timer was stopped before it was started. Ignoring");
                return;
            }

            long endTime = OSTime.GetUTCTimeMilli();
            long totalTime = endTime - mStartTime;

            mSamples[mSampleArrayIndex] = totalTime;
            // The write index wraps, so the 11th sample overwrites the 1st.
            mSampleArrayIndex = (mSampleArrayIndex + 1) % mNumSamplesToStore;
            mNumSamplesReceived++;
            mStartTime = -1;
        }

        public long GetAverage()
        {
            if (mNumSamplesReceived == 0)
            {
                //	No new samples received
                return -1;
            }

            long timeSum = 0;
            // Before the buffer fills, only received slots are averaged, e.g. samples of 10, 20
            // and 34 ms give 64 / 3 = 21, as integer division truncates.
            int storedSampleCount = UnityEngine.Mathf.Min(mNumSamplesToStore, mNumSamplesReceived);
            for (int i = 0; i < storedSampleCount; i++)
            {
                timeSum += mSamples[i];
            }

            return timeSum / storedSampleCount;
        }

        public long GetMostRecentSample()
        {
            if (mNumSamplesReceived == 0)
            {
                return -1;
            }

            // The slot just before the write index, wrapping around, e.g. write index 0 reads slot
            // 9.
            int last = (mSampleArrayIndex + mNumSamplesToStore - 1) % mNumSamplesToStore;
            return mSamples[last];
        }
    }
}
