using System.Collections.Generic;
using System.Text;
using Lib.Core.Logging;
using Lib.Core.Utils;

namespace Lib.Core.Worker
{
	/// <summary>
	/// Executes multiple workers in parallel, in round-robin fashion.
	/// 
	/// Upon completion of any one worker, all other workers are immediately terminated,
	/// and the child worker exits with a result of done.
	/// </summary>
	public class TerminatingParallelWorker : ContainerWorker
	{
		private static Logger log = Log.GetLoggerForClass(typeof(TerminatingParallelWorker));

		private IWorker[] mChildWorkers;

		public TerminatingParallelWorker(params IWorker[] children)
		{
			mChildWorkers = children;
		}

		protected override IEnumerable< IWorker > Children
		{
			get { return mChildWorkers;  }
		}

		public override StringBuilder WorkerInfo(StringBuilder builder)
		{
			return builder
				.Append("TerminatingParallelWorker(Children:")
				.Append(mChildWorkers == null ? -1 : mChildWorkers.Length)
				.Append(')');
		} 

		/// <summary>
		/// Returns on the first Completed or Failed child; children later in the array are not
		/// stepped on that call.
		/// </summary>
		public override WorkResult DoWork()
		{
			// Nothing to do.
			if(IsDisposed || mChildWorkers == null || mChildWorkers.Length == 0)
			{
				return WorkResult.Completed;
			}

			// Run every worker forward.
			for(int i=0; i < mChildWorkers.Length; i++)
			{
				IWorker worker = mChildWorkers[i];
				WorkResult result = worker.DoWork();

				switch (result)
				{
				case WorkResult.Completed:
					// We're the first one to complete, return what we have, and clear our data.
					log.Info( "Worker completed: ", worker.WorkerInfo( StringUtil.EmptyStringBuilder ));
					// Dropping the array abandons the other children without disposing them; they
					// are simply no longer stepped.
					mChildWorkers = null;
					return WorkResult.Completed;

				case WorkResult.Failed:
					log.Error( "Child worker failed: ", worker.WorkerInfo( StringUtil.EmptyStringBuilder ));

					// If any child worker has failed, we've failed too.
					mChildWorkers = null;
					return WorkResult.Failed;

				case WorkResult.Running:
					// Nothing to do.
					break;
					
				default:
					log.Error( "Unknown work result: ", result,", from worker: ", worker.WorkerInfo( StringUtil.EmptyStringBuilder ));
					mChildWorkers = null;
					return WorkResult.Failed;
				}
			}

			// None of them have completed, so... we're still running on this frame.
			return WorkResult.Running;
		}
	}
}
