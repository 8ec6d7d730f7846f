/*
 * Runs a single child worker and turns any exception it throws into a Failed result. The exception
 * goes to an optional callback, or to a remote log when there is no callback.
 */
using System;
using System.Text;
using Lib.Core.Logging;
using Lib.Core.Utils;

namespace Lib.Core.Worker
{
	public class TryCatchWorker : Worker
	{
		private static Logger log = Log.GetLoggerForClass(typeof(TryCatchWorker));

		public TryCatchWorker(IWorker child, Action<Exception> onException = null)
		{
			// A null child is allowed; DoWork then reports Completed straight away.
			mChild = child;
			mExceptionCallback = onException;
		}

		public override StringBuilder WorkerInfo(StringBuilder builder)
		{
			builder.Append("TryCatch{");
			
			if(mChild == null)
			{
				builder.Append("null");
			}
			else 
			{
				// The child's description is appended inside the braces, for example
				// "TryCatch{FailWorker}".
				builder = mChild.WorkerInfo(builder);
			}
			
			builder.Append('}');

			return builder;
		} 

		public override WorkResult DoWork()
		{
			// Null child workers complete immediately.
			if(mChild == null)
			{
				return WorkResult.Completed;
			}

			// Handle any uncaught exceptions and eat them.
			try
			{
				return mChild.DoWork();
			}
			catch(Exception ex)
			{
				// Don't call into the child again, instead just return failed.
				mChild = null;

				if(mExceptionCallback != null)
				{
					mExceptionCallback(ex);
				}
				else
				{
					// The remote log is used only when no callback was given, so a supplied
					// callback fully replaces it.
					log.Remote("CRITICAL.TryCatchWorker.DoWork", "Exception thrown while processing child: ", ex);
				}

				return WorkResult.Failed;
			}
		}

		private IWorker mChild;
		private Action<Exception> mExceptionCallback;
	}
}
