using System;
using System.Collections.Generic;
using System.Text;
using Lib.Core.Logging;
using Lib.Core.Utils;

namespace Lib.Core.Worker
{
	/// <summary>
	/// Runs children one at a time in queue order, advancing at most one child per DoWork call.
	/// </summary>
	public class SequentialWorker : ContainerWorker
	{
		private static Logger log = Log.GetLoggerForClass(typeof(SequentialWorker));

		private Queue< IWorker > mChildWorkers;

		public SequentialWorker(params IWorker[] children)
			: base()
		{
			mChildWorkers = new Queue< IWorker >(children);
		}

		protected override IEnumerable< IWorker > Children
		{
			get { return mChildWorkers;  }
		}

		public override StringBuilder WorkerInfo(StringBuilder builder)
		{
			return builder
				.Append("SequentialWorker(Children:")
				.Append(mChildWorkers == null ? -1 : mChildWorkers.Count)
				.Append(')');
		} 

		public override WorkResult DoWork()
		{
			// Nothing to do.
			if(IsDisposed || mChildWorkers == null || mChildWorkers.Count == 0)
			{
				return WorkResult.Completed;
			}

			// Get the worker that we're going to work on.
			IWorker worker = mChildWorkers.Peek();
			// The child stays at the head until it completes, so a Running child is stepped again
			// on the next call.
			WorkResult result = worker.DoWork();

			switch (result)
			{
			case WorkResult.Running:
				// This worker is continuing to work.  We're done for now.
				return WorkResult.Running;

			case WorkResult.Failed:
				log.Error( "Child worker failed: ", worker.WorkerInfo( StringUtil.EmptyStringBuilder ));

				// If the childe worker has failed, we've failed too.
				mChildWorkers.Clear();
				return WorkResult.Failed;

			case WorkResult.Completed:
				// The child worker is finished.  
				// Pop it off the stack and continue the execution.
				mChildWorkers.Dequeue();

				// If there are no more left, we're both done!
				if(mChildWorkers.Count == 0)
				{
					return WorkResult.Completed;
				}

				// Otherwise, just contiue running on the next frame.
				return WorkResult.Running;

			default:
				log.Error( "Unknown work result: ", result,", from worker: ", worker.WorkerInfo( StringUtil.EmptyStringBuilder ));

				// Don't know what happened.  Clear the stack, and fail.
				mChildWorkers.Clear();
				return WorkResult.Failed;
			}
		}
	}
}
