/*
 * Subtracts TimeManager.GetDt() from the remaining seconds on each DoWork and completes once it
 * reaches zero; for 1 second at 0.4 per call it completes on the third call.
 */
using Lib.Core.Utils;
using Lib.Core.Worker;

namespace Lib.Engine.Workers
{
	public class SleepWorker : Worker
	{
		private float mTimeRemaining;

		public SleepWorker( float seconds ){
			mTimeRemaining = seconds;
		}

		public override WorkResult DoWork()
		{
			mTimeRemaining -= TimeManager.GetDt();
			if (mTimeRemaining <= 0f){
				return WorkResult.Completed;
			}
			return WorkResult.Running;
		}
	}
}
