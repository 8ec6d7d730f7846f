/*
 * A named timing node in a tree: each sample knows its Parent and Children and holds average and
 * max milliseconds plus an optional history buffer for graphing.
 */
using System.Collections.Generic;
using System.Diagnostics;
using Lib.Core.Data;

namespace Lib.Core.Profile
{
    public class PerformanceSample
    {
        const int HistorySize = 128;

        public string Name;
        public float AverageMS;
        public float MaxMS;

        float LastMS = 0f;
        float CurrentMaxMS;
        float AccumMS;

        System.Diagnostics.Stopwatch mStopWatch = new Stopwatch();
        bool mRunning;

        public List<PerformanceSample> Children;
        public PerformanceSample Parent;
        public CircularBuffer<float> HistoryMS;

        /// <summary>
        /// Links itself into the parent's Children, creating that list for the first child;
        /// Children stays null on leaves, which ListReport checks.
        /// </summary>
        public PerformanceSample(string name, PerformanceSample parent)
        {
            Name = name;
            mRunning = false;

            if (parent != null)
            {
                if (parent.Children == null)
                {
                    parent.Children = new List<PerformanceSample>();
                }
                parent.Children.Add(this);
                Parent = parent;
            }
        }

        public void EnableHistory(bool val)
        {
            // True allocates a fresh 128-entry buffer, discarding any earlier history; false drops
            // the buffer.
            HistoryMS = val ? new CircularBuffer<float>(HistorySize) : null;
        }

        // Called by PerformanceManager.Update
        public void Update(bool fullUpdate, float numFramesSinceLastUpdate)
        {
        }

        // Called by code to start timer
        public void Start()
        {
        }

        // Called by code to stop timer
        public void Stop()
        {
        }
    }
}
