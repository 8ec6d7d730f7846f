/*
 * Returns Failed on every call and logs the message it was given. Any container that runs it
 * therefore takes its failure path.
 */
using Lib.Core.Logging;
using Lib.Core.Utils;

namespace Lib.Core.Worker
{
	/// <summary>
	/// The message is fixed at construction and only appears in the log.
	/// </summary>
	public class FailWorker : Worker
	{
		private static Logger log = Log.GetLoggerForClass(typeof(FailWorker));

		public FailWorker(string failMessage)
		{
			this.mFailMessage = failMessage;
		}

		public override WorkResult DoWork()
		{
			log.Info( "FailWorker ", WorkerInfo( StringUtil.EmptyStringBuilder ), " failed :", mFailMessage );
			return WorkResult.Failed;
		}

		private string mFailMessage;
	}
}
