/*
 * Advances all of its children once per DoWork call and finishes when every child has completed.
 * The first failure makes the whole group fail.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Lib.Core.Logging;
using Lib.Core.Utils;

namespace Lib.Core.Worker
{
	public class ParallelWorker : ContainerWorker
	{
		private static Logger log = Log.GetLoggerForClass(typeof(ParallelWorker));

		private List< IWorker > mChildWorkers;

		/// <summary>
		/// The params array is copied into a list, so removing finished children does not touch the
		/// caller's array.
		/// </summary>
		public ParallelWorker(params IWorker[] children)
		{
			mChildWorkers = new List< IWorker >(children);
		}

		protected override IEnumerable< IWorker > Children
		{
			get { return mChildWorkers;  }
		}

		public override StringBuilder WorkerInfo(StringBuilder builder)
		{
			return builder
				.Append("ParallelWorker(Children:")
				.Append(mChildWorkers == null ? -1 : mChildWorkers.Count)
				.Append(')');
		} 

		public override WorkResult DoWork()
		{
			// A disposed or empty group counts as done, and the same happens once every child has
			// been removed.
			if(IsDisposed || mChildWorkers == null || mChildWorkers.Count == 0)
			{
				return WorkResult.Completed;
			}

			for(int i=0; i < mChildWorkers.Count; i++)
			{
				IWorker worker = mChildWorkers[i];
				WorkResult result = worker.DoWork();

				switch (result)
				{
				case WorkResult.Completed:
					// Remove it from the list.
					mChildWorkers.RemoveAt(i);
					// After RemoveAt, the next child shifts into index i. Stepping back keeps it
					// from being skipped in this pass.
					i--;
					break;

				case WorkResult.Failed:
					log.Error( "Child worker failed: ", worker.WorkerInfo( StringUtil.EmptyStringBuilder ));
					// Children after the failing one are not run in this pass. All of them are
					// discarded, so later calls return Completed.
					mChildWorkers.Clear();
					return WorkResult.Failed;
					
				case WorkResult.Running:
					// Nothing to do.
					break;
					
				default:
					log.Error( "Unknown work result: ", result,", from worker: ", worker.WorkerInfo( StringUtil.EmptyStringBuilder ));
					mChildWorkers.Clear();
					return WorkResult.Failed;
				}
			}

			if(mChildWorkers.Count == 0)
			{
				return WorkResult.Completed;
			}

			// At least one child returned Running and remains in the list for the next call.
			return WorkResult.Running;
		}
	}
}
