using Lib.Core.Logging;
using Lib.Core.Utils;

namespace Game.Comms.Framework
{
	/// <summary>
	/// Knows the framework connection while the game is ready: from the first base load with full
	/// data until the game disconnects.
	/// </summary>
	public class CachedFrameworkCallManager : Singleton<CachedFrameworkCallManager>
	{
		private static Logger log = Log.GetLoggerForClass(typeof(CachedFrameworkCallManager));

		private FrameworkGatewayConnection mFrameworkComms;

		public void OnGameReady(FrameworkGatewayConnection frameworkComms)
		{
			log.Info("OnGameReady");
			mFrameworkComms = frameworkComms;
		}

		public void OnGameDisconnected()
		{
			log.Info("OnGameDisconnected");
			mFrameworkComms = null;
		}
	}
}
