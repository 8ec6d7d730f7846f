using System.Collections.Generic;
using Lib.Core.Logging;
using Lib.Core.Utils;

namespace Lib.Core.Worker
{
	/// <summary>
	/// A worker which executes a first child, and if that child fails, executes a second child.
	/// 
	/// When neither child fails, the worker completes.
	/// </summary>
	public class TryOrFailWorker : ContainerWorker
	{
		private static Logger log = Log.GetLoggerForClass(typeof(TryOrFailWorker));

		/// <summary>
		/// Either child may be null: with no try worker the fail worker runs directly; with
		/// neither, it completes at once.
		/// </summary>
		public TryOrFailWorker(IWorker tryWorker = null, IWorker failWorker = null)
		{
			mTryWorker = tryWorker;
			mFailWorker = failWorker;
		}

		protected override IEnumerable< IWorker > Children
		{
			get 
			{ 
				if(mTryWorker != null)
				{
					yield return mTryWorker;
				}

				if(mFailWorker != null)
				{
					yield return mFailWorker;
				}
			}
		}

		public override WorkResult DoWork()
		{
			if(mTryWorker != null)
			{
				WorkResult result = mTryWorker.DoWork();
				switch(result)
				{
				case WorkResult.Running:
				case WorkResult.Completed:
					return result;

				case WorkResult.Failed:
					// The try-er failed, and used up it's worker to do so.  
					mTryWorker = null;
					
					// If we have a desire to fail, do so now.
					if(mFailWorker != null)
					{
						// The fail worker's own result is returned, so the whole worker finishes
						// when the fallback finishes.
						return mFailWorker.DoWork();
					}
					// With no fallback, a failed attempt still counts as Completed.
					return WorkResult.Completed;
					
				default:
					// Logs before clearing, because mTryWorker is used to describe the worker.
					log.Error( "Unknown work result: ", result,", from worker: ", mTryWorker.WorkerInfo( StringUtil.EmptyStringBuilder ));
					mTryWorker = null;
					return WorkResult.Failed;
				}
			}
			// No try-er, just fail immediately. (if we have a failing worker).
			else if(mFailWorker != null)
			{
				return mFailWorker.DoWork();
			}

			return WorkResult.Completed;
		}

		private IWorker mTryWorker;
		private IWorker mFailWorker;
	}
}
