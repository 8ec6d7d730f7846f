/*
 * Passes the player id to the messaging binding, immediately or after a delay through Game.Inst's
 * delayed callback.
 */
using Lib.Core;
using Lib.Core.Logging;
using Lib.Core.Utils;
using Lib.Core.Process;

namespace Game.Startup
{
	public class AppboyWrapper : SyviTia
	{
		private static Logger log = Log.GetLoggerForClass(typeof(AppboyWrapper));
		private bool mInitialized = false;
		private string mAppboyUserid = string.Empty;

		public void InitAfterDelay(string playerid, float delay)
		{
			log.Info("InitAfterDelay playerId: ", playerid, " with delay: ", delay);
			Game.Inst.StartDelayedCallback(
				() =>
				{
					Init(playerid);
				}, delay);
		}

		public void Init(string playerId)
		{
			log.Info("Init AppboyUserId: ", mAppboyUserid, " | playerId: ", playerId);
			// A repeat of the last stored id does nothing; the id is stored before the sandbox
			// check, so sandbox builds record it without any calls.
			if (mAppboyUserid != playerId)
			{
				mAppboyUserid = playerId;

				if (Singleton<Config>.Inst.BUILD_ENV != "sandbox")
				{
					// Notification registration runs once per instance; later id changes only
					// update the user id and request in-app messages.
					if (!mInitialized)
					{
						Singleton<global::Game.Entity.RootView>.Inst.PlatformComms.RegisterAppboyNotifications();
						mInitialized = true;
					}

					Game.Inst.PlatformComms.SetAppboyUserid(playerId);

					if (Singleton<Config>.Inst.BUILD_ENV != "sandbox")
						Appboy.AppboyBinding.RequestInAppMessage();
				}
			}
		}
	}
}
