using System.Diagnostics;
using Game.Accounts;
using Game.Entity;
using Lib.Core.Data;
using Lib.Engine.UIManagement;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Game.Tests.Start
{
	/// <summary>
	/// Starts the game as the player does: the main scene that stubs/Player builds, driven by
	/// engine frames. Each start begins like a fresh process: the previous game is shut down, the
	/// saved data goes to a new folder, the singletons the start fills are new, and Config takes
	/// the given settings the way the platform hands them over (InitServerConfigData).
	/// </summary>
	public static class StartScene
	{
		private static string sSaveFolder;

		public static DelayedGameInit Load(object settings, params (string key, string value)[] savedPrefs)
		{
			EngineLoop.Shutdown();
			global::Game.Game.GameHasQuit = false;
			if (sSaveFolder != null)
			{
				Directory.Delete(sSaveFolder, true);
			}
			// A new folder each time, so PlayerPrefs start empty.
			sSaveFolder = EngineLoop.PersistentDataPath = Directory.CreateTempSubdirectory("start-").FullName;
			foreach ((string key, string value) in savedPrefs)
			{
				PlayerPrefs.SetString(key, value);
			}
			Config.RecreateSingleton();
			DataManager.RecreateSingleton();
			RootView.RecreateSingleton();
			UserAccountManager.RecreateSingleton();
			GameLoginController.RecreateSingleton();
			UIManager.RecreateSingleton();
			Lib.Engine.GameData.ExpressionManager.RecreateSingleton();
			Lib.Core.Process.ThreadManager.RecreateSingleton();
			global::Game.Utils.DeviceInformation.RecreateSingleton();
			global::Game.Utils.ProfanityFilter.RecreateSingleton();
			global::Game.Maintenance.MaintenanceState.Cancel();
			// A start that reached the base view, or a reconnection, leaves the graphics set up for
			// the scene it ran in.
			Lib.Engine.Graphics.Gfx.RecreateSingleton();
			Config.Inst.InitServerConfigData(JObject.FromObject(settings).ToString());
			// The host program's scene (stubs/Player).
			return global::Player.MainScene.Load();
		}

		/// <summary>Runs frames until done() holds or the time runs out; returns done().</summary>
		public static bool RunUntil(Func<bool> done, double seconds = 10)
		{
			Stopwatch clock = Stopwatch.StartNew();
			while (clock.Elapsed.TotalSeconds < seconds)
			{
				EngineLoop.RunFrame(1f / 60f);
				if (done())
				{
					return true;
				}
				Thread.Sleep(2);
			}
			return done();
		}

		public static void RunFrames(int count)
		{
			for (int i = 0; i < count; i++)
			{
				EngineLoop.RunFrame(1f / 60f);
			}
		}
	}
}
