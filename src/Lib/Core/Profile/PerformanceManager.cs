/*
 * Collects frame-time profiling samples and FPS and ping statistics for the running app. Callers
 * build a tree of PerformanceSample objects through CreatePerformanceSample, call Update once per
 * frame, and read a text view from GetReport. Update also feeds each frame delta into an FPS
 * bucket average. Ping and ICMP round-trip times arrive through the Add...Sample methods, each
 * filling its own bucket average, which is created on first use. The buckets keep accumulating
 * until ResetBuckets clears them, and ReportBuckets turns them into log lines and analytics
 * events.
 */
using Lib.Core.Utils;
using System.Collections.Generic;
using Lib.Core.Logging;
using Lib.Engine.Analytics;
using Lib.Core.Data;
using System;
using System.Text;

namespace Lib.Core.Profile
{
    class PerformanceManager : Singleton<PerformanceManager>
    {
        static Logger log = Log.GetLoggerForClass(typeof(PerformanceManager));

        /// <summary>
        /// When true, ReportBuckets also shows the FPS summary in the on-screen debug text for a
        /// duration of 30.
        /// </summary>
        static public bool PrintPerformance = false;
        /// <summary>
        /// Ping reporting in ReportBuckets runs only when this is true and DisableLoggingPingData
        /// is false; ping samples are still collected either way.
        /// </summary>
        static public bool ReportPingData = false;
        /// <summary>
        /// Overrides ReportPingData: when true, no ping log lines or ping analytics events are
        /// produced.
        /// </summary>
        static public bool DisableLoggingPingData = false;

        /// <summary>
        /// Flat list of every registered sample, roots and children alike, so Update reaches each
        /// sample once without walking the tree.
        /// </summary>
        List<PerformanceSample> mSamplesAll = new List<PerformanceSample>();

        public List<PerformanceSample> SamplesAll
        {
            get { return mSamplesAll; }
        }

        /// <summary>
        /// Only samples created without a parent; GetReport starts its tree walk here.
        /// </summary>
        List<PerformanceSample> mSamplesRoot = new List<PerformanceSample>();
        /// <summary>
        /// Scratch builder shared by ReportBuckets, ReportPing and GetReport; each sets Length to 0
        /// before writing, so their calls must not interleave.
        /// </summary>
        StringBuilder mStringBuilder = new System.Text.StringBuilder();

        public List<PerformanceSample> SamplesRoot
        {
            get { return mSamplesRoot; }
        }

        /// <summary>
        /// Frames counted since the last half-second tick; kept as a float because it is passed
        /// straight to PerformanceSample.Update.
        /// </summary>
        float mNumFramesSinceLastUpdate;
        /// <summary>
        /// Cached GetReport text; Update clears it on each half-second tick, so the report is
        /// rebuilt at most once per tick.
        /// </summary>
        string mReport;

        /// <summary>
        /// All bucket averages are created lazily, FPS on the first Update and each ping kind on
        /// its first sample, so any of them may still be null when reporting or resetting.
        /// </summary>
        FPSPerformanceBucketAverage mFpsBuckets;
        PingPerformanceBucketAverage mGatewayPingBuckets;
        PingPerformanceBucketAverage mCombatPingBuckets;
        PingPerformanceBucketAverage mGatewayICMPBuckets;
        PingPerformanceBucketAverage mCombatICMPBuckets;
        PingPerformanceBucketAverage mRootNameICMPBuckets;

        
        /// <summary>
        /// Logs the FPS buckets gathered so far under the given mode name, then the ping buckets if
        /// enabled. Counts are not cleared here; ResetBuckets starts a new window.
        /// </summary>
        public void ReportBuckets(string name)
        {
            if (mFpsBuckets != null)
            {
                mStringBuilder.Length = 0;
                PerformanceBucketAverage.Bucket[] buckets = mFpsBuckets.Buckets;
                foreach (PerformanceBucketAverage.Bucket bucket in buckets)
                {
                    // Each bucket renders as its Range, a colon, its Count and a bar separator.
                    mStringBuilder.Append(bucket.Range).Append(": ").Append(bucket.Count).Append(" | ");
                }

                // Frames divided by seconds, e.g. 1800 frames over 30 seconds gives an average of
                // 60.
                float averageFPS = mFpsBuckets.TotalNumberOfBucketSamples/mFpsBuckets.TotalDurationOfBucketSamples;
                string fpsLogText = "Perfomance in mode: " + name
                                    + ",  Total Num Frames: " + mFpsBuckets.TotalNumberOfBucketSamples
                                    + ", Total Duration: " + mFpsBuckets.TotalDurationOfBucketSamples
                                    + ", Average FPS: " + averageFPS;
                string fpsBucketsText = "    FPS performance buckets: " + mStringBuilder.ToString();
                log.Info(fpsLogText);
                log.Info(fpsBucketsText);

                if (PrintPerformance)
                {
                    Services.Inst.DebugText.Add(fpsLogText + "\n" + fpsBucketsText, 30);
                }

                // Do not log samples below 30 seconds
                if (mFpsBuckets.TotalDurationOfBucketSamples >= 30.0f && mFpsBuckets != null)
                {
                    // Range strings become keys, so every bucket needs a distinct Range;
                    // Dictionary.Add throws on a repeated key.
                    Dictionary<string, int> fpsBuckets = new Dictionary<string, int>();
                    foreach (PerformanceBucketAverage.Bucket bucket in buckets)
                    {
                        fpsBuckets.Add(bucket.Range, bucket.Count);
                    }

                    AnalyticsService.Inst.LogEvent("perf",
                        new AnalyticEventData("view", name),
                        new AnalyticEventData("frames", mFpsBuckets.TotalNumberOfBucketSamples),
                        new AnalyticEventData("duration", mFpsBuckets.TotalDurationOfBucketSamples),
                        new AnalyticEventData("fps", fpsBuckets)
                    );
                }
            }

            if (ReportPingData && !DisableLoggingPingData)
            {
                ReportPing("gateway", "app", name, mGatewayPingBuckets);
                ReportPing("combat", "app", name, mCombatPingBuckets);
                ReportPing("gateway", "ICMP", name, mGatewayICMPBuckets);
                ReportPing("combat", "ICMP", name, mCombatICMPBuckets);
                ReportPing("rootname", "ICMP", name, mRootNameICMPBuckets);
            }
        }

        /// <summary>
        /// Logs one sampler's buckets and, once it holds at least 3 samples, sends a "ping"
        /// analytics event tagged with server, ping type and view. A null sampler means no sample
        /// of that kind has arrived yet and is skipped.
        /// </summary>
        void ReportPing(string serverLabel, string pingType, string view, PerformanceBucketAverage sampler)
        {
            if (sampler != null)
            {
                mStringBuilder.Length = 0;
                PerformanceBucketAverage.Bucket[] buckets = sampler.Buckets;
                foreach (PerformanceBucketAverage.Bucket bucket in buckets)
                {
                    mStringBuilder.Append(bucket.Range).Append(": ").Append(bucket.Count).Append(" | ");
                }

                log.Info("Server: ", serverLabel, ", Ping Type: ", pingType, " Performance: ", mStringBuilder.ToString());

                // With fewer than 3 samples only the log line is written.
                if (sampler.TotalNumberOfBucketSamples >= 3)
                {
                    Dictionary<string, int> pingBuckets = new Dictionary<string, int>();
                    foreach (PerformanceBucketAverage.Bucket bucket in buckets)
                    {
                        pingBuckets.Add(bucket.Range, bucket.Count);
                    }

                    AnalyticsService.Inst.LogEvent("ping",
                        new AnalyticEventData("connection", serverLabel),
                        new AnalyticEventData("ping_type", pingType),
                        new AnalyticEventData("view", view),
                        new AnalyticEventData("samples", sampler.TotalNumberOfBucketSamples),
                        new AnalyticEventData("duration", sampler.TotalDurationOfBucketSamples),
                        new AnalyticEventData("pings", pingBuckets)
                    );
                }
            }
        }

        /// <summary>
        /// Clears each bucket average that exists; ones never created stay null until their first
        /// sample.
        /// </summary>
        public void ResetBuckets()
        {
            log.Trace("ResetBuckets");

            if (mFpsBuckets != null) mFpsBuckets.ResetBuckets();
            if (mGatewayPingBuckets != null) mGatewayPingBuckets.ResetBuckets();
            if (mCombatPingBuckets != null) mCombatPingBuckets.ResetBuckets();
            if (mGatewayICMPBuckets != null) mGatewayICMPBuckets.ResetBuckets();
            if (mCombatICMPBuckets != null) mCombatICMPBuckets.ResetBuckets();
            if (mRootNameICMPBuckets != null) mRootNameICMPBuckets.ResetBuckets();
        }

        /// <summary>
        /// Registers the sample in the flat list and, with no parent, in the root list; the
        /// PerformanceSample constructor links it into parent.Children. Samples made directly with
        /// new skip this and are not updated by Update.
        /// </summary>
        public PerformanceSample CreatePerformanceSample(string name, PerformanceSample parent = null)
        {
            PerformanceSample sample = new PerformanceSample(name, parent);
            mSamplesAll.Add(sample);

            if (parent == null)
            {
                mSamplesRoot.Add(sample);
            }

            return sample;
        }

        /// <summary>
        /// Toggles history on the first sample whose Name matches; later samples with the same name
        /// are untouched and an unknown name does nothing.
        /// </summary>
        public void EnableGraphing(string name, bool value)
        {
            PerformanceSample sample = mSamplesAll.Find(x => x.Name == name);
            if (sample != null)
            {
                sample.EnableHistory(value);
            }
        }

        /// <summary>
        /// Toggles history on each root sample only; children keep their current setting.
        /// </summary>
        public void EnableGraphing(int level, bool value)
        {
            foreach(PerformanceSample sample in mSamplesRoot)
            {
                sample.EnableHistory(value);
            }
        }

        /// <summary>
        /// Turns history off for every registered sample, so NeedsToRenderGraph becomes false on
        /// the next Update.
        /// </summary>
        public void DisableAllGraphing()
        {
            foreach (PerformanceSample sample in mSamplesAll)
            {
                sample.EnableHistory(false);
            }
        }

        /// <summary>
        /// Unregisters a sample and unlinks it from its parent. Its own children stay in the flat
        /// list and keep being updated unless removed separately.
        /// </summary>
        public void RemoveSample(PerformanceSample sample)
        {
            if (sample != null)
            {
                mSamplesAll.Remove(sample);
                if (sample.Parent == null)
                {
                    mSamplesRoot.Remove(sample);
                }
                if (sample.Parent != null)
                {
                    sample.Parent.Children.Remove(sample);
                }
            }
        }

        /// <summary>
        /// Recomputed by each Update: true when at least one sample holds a history buffer.
        /// </summary>
        public bool NeedsToRenderGraph;

        /// <summary>
        /// Call once per frame with the frame delta; every sample is updated each frame, with
        /// fullUpdate true only on half-second ticks.
        /// </summary>
        public void Update(float dt)
        {
            NeedsToRenderGraph = false;

            UpdatePerformanceBuckets(dt);

            bool fullUpdate = false;

            mNumFramesSinceLastUpdate += 1.0f;
            // The count handed on includes this frame and is captured before the reset, e.g. the
            // 30th frame after a tick passes 30 and the next frame counts from 1 again.
            float numFramesSinceLastUpdate = mNumFramesSinceLastUpdate;

            if (TimeManager.TimeHalfSecondPassed)
            {
                mNumFramesSinceLastUpdate = 0f;
                mReport = null;

                fullUpdate = true;
            }

            int count = mSamplesAll.Count;
            for(int i=0; i<count; ++i)
            {
                // The count is read before the loop, so a sample added during it waits until the
                // next frame.
                mSamplesAll[i].Update(fullUpdate, numFramesSinceLastUpdate);

                if (mSamplesAll[i].HistoryMS != null)
                {
                    NeedsToRenderGraph = true;
                }
            }
        }

        /// <summary>
        /// Appends one line per sample as "name:average / max" in milliseconds to one decimal,
        /// descending into children while levels is above 1 and indenting four spaces per level.
        /// </summary>
        void ListReport(List<PerformanceSample> samples, int levels, string tab)
        {
            int count = samples.Count;
            for (int i = 0; i < count; ++i)
            {
                PerformanceSample sample = samples[i];

                mStringBuilder.Append(tab).Append(sample.Name).Append(":");
                mStringBuilder.Append(sample.AverageMS.ToString("F1")).Append(" / ").Append(sample.MaxMS.ToString("F1"));
                // A max more than 1 ms above the average gets one star per whole millisecond of
                // gap, e.g. average 2.0 and max 5.5 give 3 stars.
                if (sample.AverageMS + 1 < sample.MaxMS)
                {
                    mStringBuilder.Append(" ").Append(new string('*', (int)(sample.MaxMS-sample.AverageMS)));
                }
                mStringBuilder.Append("\n");

                // levels is the number of tree rows shown: 1 lists roots only, 2 adds their direct
                // children.
                if (levels > 1 && sample.Children != null && sample.Children.Count > 0)
                {
                    ListReport(sample.Children, levels - 1, tab + "    ");
                }
            }
        }

        /// <summary>
        /// Returns the cached text if present, else builds it from the roots. levels only matters
        /// on a rebuild, so a new depth appears after the next half-second tick; with no samples
        /// the text is empty and is rebuilt on every call.
        /// </summary>
        public string GetReport(int levels)
        {
            if (string.IsNullOrEmpty(mReport))
            {
                mStringBuilder.Length = 0;
                ListReport(mSamplesRoot, levels, string.Empty);
                mReport = mStringBuilder.ToString();
            }

            return mReport;
        }

        // FPS and Ping performance classifications
        public void UpdatePerformanceBuckets(float dt)
        {
            // Built on the first call with fixed Init arguments, then fed every frame delta.
            if (mFpsBuckets == null)
            {
                mFpsBuckets = new FPSPerformanceBucketAverage();
                mFpsBuckets.Init(60, 5);
            }
            
            mFpsBuckets.UpdatePerformanceBuckets(dt);
        }

        /// <summary>
        /// Each Add...Sample method logs the value in milliseconds and feeds its own ping bucket
        /// average, created on first use with the same Init arguments as the others.
        /// </summary>
        public void AddGatewayPingSample(int millis)
        {
            log.Info("AddGatewayPingSample: ", millis);

            if (mGatewayPingBuckets == null)
            {
                mGatewayPingBuckets = new PingPerformanceBucketAverage();
                mGatewayPingBuckets.Init(6000, 500);
            }
            mGatewayPingBuckets.UpdatePerformanceBuckets(millis);
        }

        public void AddCombatPingSample(int millis)
        {
            log.Info("AddCombatPingSample: ", millis);

            if (mCombatPingBuckets == null)
            {
                mCombatPingBuckets = new PingPerformanceBucketAverage();
                mCombatPingBuckets.Init(6000, 500);
            }
            mCombatPingBuckets.UpdatePerformanceBuckets(millis);
        }

        public void AddGatewayICMPSample(int millis)
        {
            log.Info("AddGatewayICMPSample: ", millis);

            if (mGatewayICMPBuckets == null)
            {
                mGatewayICMPBuckets = new PingPerformanceBucketAverage();
                mGatewayICMPBuckets.Init(6000, 500);
            }
            mGatewayICMPBuckets.UpdatePerformanceBuckets(millis);
        }

        public void AddCombatICMPSample(int millis)
        {
            log.Info("AddCombatICMPSample: ", millis);

            if (mCombatICMPBuckets == null)
            {
                mCombatICMPBuckets = new PingPerformanceBucketAverage();
                mCombatICMPBuckets.Init(6000, 500);
            }
            mCombatICMPBuckets.UpdatePerformanceBuckets(millis);
        }

        public void AddRootNameICMPSample(int millis)     
        {
            log.Info("AddRootNameICMPSample: ", millis);

            if (mRootNameICMPBuckets == null)
            {
                mRootNameICMPBuckets = new PingPerformanceBucketAverage();
                mRootNameICMPBuckets.Init(6000, 500);
            }
            mRootNameICMPBuckets.UpdatePerformanceBuckets(millis);
        }
    }
}
