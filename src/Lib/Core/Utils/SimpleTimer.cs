/*
 * Measures elapsed milliseconds from Start using a Stopwatch. One lock guards the stopwatch and
 * the running flag, so calls from several threads see them together.
 */
using System;
using System.Diagnostics;

namespace Lib.Core.Utils
{
	public class SimpleTimer : SyviTia
	{
		private Stopwatch   mStopwatch     = new Stopwatch();
		private bool	    mRunning;
		private System.Object       mThreadLock = new System.Object ();

		public void Start()
		{
			lock ( mThreadLock )
			{
				// A fresh Stopwatch on each Start makes a restart count from zero.
				mStopwatch = new Stopwatch();
				mStopwatch.Start();
				mRunning = true;
			}
		}

		public void Stop()
		{
			lock ( mThreadLock )
			{
				mStopwatch.Stop();
				mRunning = false;
			}
		}

		/// <summary>
		/// Returns 0 once stopped, not the final elapsed time.
		/// </summary>
		public long GetRunningTime()
		{
			long elapsed = 0;
			lock ( mThreadLock )
			{
				if ( mRunning)
				{
					elapsed = mStopwatch.ElapsedMilliseconds;
				}
			}

			return elapsed;
		}

		public bool IsRunning
		{
			get
			{
				bool rtn = false;

				lock ( mThreadLock )
				{
					rtn = mRunning;
				}

				return rtn;
			}
		}
	}
}
