using System;
using UnityEngine;
using System.Text.RegularExpressions;
using Lib.Core.Profile;
using Lib.Core.Utils;
using Lib.Engine.Analytics;
using MiniJson = MiniJSON.Json;

namespace Lib.Core.Utils
{
	class TimeManager : SyviTia
	{
		/// <summary>
		/// Last time this manager was updated.  Necessary since this does
		/// not update at regular intervals.
		/// </summary>
		protected static float mLastRealTime;

		/// <summary>
		/// Amount of time passed since the last update.
		/// </summary>
		protected static float mDt;

		/// <summary>
		/// Accumulates raw real-time deltas, unaffected by TimeScale.
		/// </summary>
		protected static float mTimeSeconds;
		/// <summary>
		/// Accumulates deltas multiplied by TimeScale, so it stops advancing while TimeScale is 0.
		/// </summary>
		protected static float mGameTimeSeconds;
		
		/// <summary>
		/// Timer that flags each time one second has passed.
		/// </summary>
		private static float mTimeOneSecond;
		/// <summary>
		/// True only on the single Update call where the half-open interval elapsed; false on every
		/// other call, so readers must poll it each frame.
		/// </summary>
		public static bool TimeOneSecondPassed; 
		
		/// <summary>
		/// Timer that flags each time .5 of a second has passed.
		/// </summary>
		private static float mTimeHalfSecond;
		public static bool TimeHalfSecondPassed; 

		/// <summary>
		/// Timer that flags each time .2 of a second has passed.
		/// </summary>
		private static float mTimeFifthSecond;
		public static bool TimeFifthSecondPassed;

		/// <summary>
		/// Timer that flags each time 10 seconds have passed.
		/// </summary>
		private static float mTimeTenSecond;
		public static bool TimeTenSecondPassed;

		/// <summary>
		/// Time, and frames passed since the last FPS update.
		/// </summary>
		protected static float mTimeSinceFpsUpdate;
		protected static int mFramesSinceFpsUpdate;

		/// <summary>
		/// The value of the FPS itself
		/// </summary>
		protected static float mFps;

		/// <summary>
		/// Created lazily on the first Update; each later Update stops and restarts it, so one
		/// sample spans exactly one frame.
		/// </summary>
		public static Lib.Core.Profile.PerformanceSample FramePerformanceSample;

		/// <summary>
		/// Multiplier for game time and GetDtScaled only; real time, the interval flags and FPS
		/// ignore it.
		/// </summary>
		public static float TimeScale = 1.0f;
		
		/// <summary>
		/// Get seoconds passed since game began (for event timing).
		/// </summary>
		/// <returns></returns>
		public static float GetTimeSeconds()
		{
			return mTimeSeconds;
		}
		
		public static float GetGameTimeSeconds()
		{
			return mGameTimeSeconds;
		}

		public static float Fps
		{
			get { return mFps;  }
		}

		public static float AverageFrameDurationMS
		{
			// Infinite until the first FPS sample is taken, because mFps starts at 0. At 50 FPS
			// this gives 20 ms.
			get { return 1000f / (mFps); }
		}

		/// <summary>
		/// Get time since last frame, used to update time-integrated systems between frames.
		/// </summary>
		/// <returns></returns>
		public static float GetDt()
		{
			return mDt;
		}

		public static float GetDtScaled()
		{
			return mDt * TimeScale;
		}

		public static float GetRealTimeSinceStartup()
		{
			return Time.realtimeSinceStartup;
		}
		/// <summary>
		/// Flags once the accumulated time strictly exceeds the interval, then resets to zero
		/// rather than carrying the overshoot, so the period drifts long. With 0.12 s frames and a
		/// 0.2 s interval it fires every 0.24 s.
		/// </summary>
		private static void UpdateTimeInterval(ref float time, ref bool result, float dt, float interval)
		{
			time += dt;
			if (time > interval)
			{
				result = true;
				time = 0;
			}
			else
			{
				result = false;
			}
		}
		
/// <summary>
        /// Gets the current unix timestamp UTC.
        /// </summary>
        public static long GetCurrentUnixTimestampUTC()
        {
            // Whole seconds since the Unix epoch; the fraction is truncated by the long cast.
            DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            return (long)(DateTime.UtcNow - epoch).TotalSeconds;
        }
		/// <summary>
		/// Default Update() call.
		/// </summary>
		public static void Update()
		{
			//performance
			if(FramePerformanceSample == null)
			{
				// The first call only creates the sample and has no previous frame to stop.
				FramePerformanceSample = PerformanceManager.Inst.CreatePerformanceSample("Frame");
			}
			else
			{
				FramePerformanceSample.Stop();
				FramePerformanceSample.Start();
			}

			float realTime = Time.realtimeSinceStartup;
			// On the first call mLastRealTime is 0, so the first delta is the whole time since
			// startup.
			float deltaTime = realTime - mLastRealTime;
			mLastRealTime = realTime;

			mDt = deltaTime;
			mTimeSeconds += deltaTime;
			mGameTimeSeconds += (deltaTime * TimeScale);

			// These must run before the FPS block, which reads TimeFifthSecondPassed from this
			// same frame.
			UpdateTimeInterval(ref mTimeFifthSecond, ref TimeFifthSecondPassed, deltaTime, 0.2f);
			UpdateTimeInterval(ref mTimeHalfSecond, ref TimeHalfSecondPassed, deltaTime, 0.5f);
			UpdateTimeInterval(ref mTimeOneSecond, ref TimeOneSecondPassed, deltaTime, 1f);
			UpdateTimeInterval(ref mTimeTenSecond, ref TimeTenSecondPassed, deltaTime, 10f);

			mTimeSinceFpsUpdate += deltaTime;
			mFramesSinceFpsUpdate++;
			if(TimeFifthSecondPassed)
			{
				// Averages over the window since the last fifth-second flag. For example, 12
				// frames in 0.24 s gives 50 FPS.
				mFps = mFramesSinceFpsUpdate / mTimeSinceFpsUpdate;
				mFramesSinceFpsUpdate = 0;
				mTimeSinceFpsUpdate = 0;
			}
		}
	}

	/// <summary>
	/// Represents a "wildcard matching" regular expression.
	/// </summary>
	public class Wildcard : Regex
	{
		/// <summary>
		/// Initializes a new instance of the Wildcard class.
		/// </summary>
		/// <param name="pattern">The wildcard pattern to match.</param>
		public Wildcard(string pattern)
			: base(WildcardToRegex(pattern))
		{
		}
	 
		/// <summary>
		/// Initializes a new instance of the Wildcard class.
		/// </summary>
		/// <param name="pattern">The wildcard pattern to match.</param>
		/// <param name="options">A combination of one or more 
		/// System.Text.RegularExpressions.RegexOptions.</param>
		public Wildcard(string pattern, RegexOptions options)
			: base(WildcardToRegex(pattern), options)
		{
		}

		/// <summary>
		/// Converts a wildcard to a regex.
		/// </summary>
		/// <param name="pattern">The wildcard pattern to convert.</param>
		/// <returns>A regex equivalent of the given wildcard.</returns>
		public static string WildcardToRegex(string pattern)
		{
			// Escape first so regex metacharacters are literal, then turn the escaped * and ? back
			// into wildcards. Anchors force a whole-string match, so "a*.txt" matches "ab.txt" but
			// not "xab.txt".
			return "^" + Regex.Escape(pattern).
			 Replace("\\*", ".*").
			 Replace("\\?", ".") + "$";
		}
	}
}
