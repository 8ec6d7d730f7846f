/*
 * Completes after numFrames DoWork calls, decrementing before the test: 3 gives Running, Running,
 * Completed, and 1 or less completes on the first call.
 */
using Lib.Core.Worker;

namespace Lib.Engine.Workers
{
	public class SkipWorker : Worker
	{
		private int mSkipFrames = 0;

		public SkipWorker(int numFrames = 1){
			mSkipFrames = numFrames;
		}

		public override WorkResult DoWork()
		{
			if (--mSkipFrames <= 0){
				return WorkResult.Completed;
			}
			return WorkResult.Running;
		}
	}
}
