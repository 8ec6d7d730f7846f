// Stands in for the Unity player: the host program. It points the engine's folders at this machine,
// sends the game's log to the console, loads the main scene and runs the frame loop (at
// Application.targetFrameRate, else 60 frames a second) until the game calls Application.Quit or
// the frame count given on the command line runs out; then it ends the game as the player does.
//
//     dotnet run --project stubs/Player [-- frames]
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using Lib.Core.Logging;
using Lib.Core.Logging.Targets;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace Player
{
	public static class Program
	{
		private const int DEFAULT_FRAME_RATE = 60;

		public static int Main(string[] args)
		{
			int frameLimit = -1;
			if (args.Length > 1 || (args.Length == 1 && (!int.TryParse(args[0], NumberStyles.None, CultureInfo.InvariantCulture, out frameLimit) || frameLimit <= 0)))
			{
				Console.Error.WriteLine("usage: Player [frames]   (without a count it runs until the game quits)");
				return 2;
			}

			// PlayerPrefs and the game's saved files go beside the program unless a folder is given.
			if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH")))
			{
				EngineLoop.PersistentDataPath = Path.Combine(AppContext.BaseDirectory, "PersistentData");
			}
			Debug.Log("[Player] dataPath " + Application.dataPath + ", persistentDataPath " + Application.persistentDataPath + ", resources " + EngineLoop.ResourcesPath);

			// The game logs through Lib.Core.Logging; its Unity target writes to the engine's console.
			Log.AddTarget(new UnityLogTarget());

			Console.CancelKeyPress += (sender, e) =>
			{
				e.Cancel = true;
				Application.Quit();
			};

			DelayedGameInit delayedInit = MainScene.Load();
			Debug.Log("[Player] main scene loaded");
			bool preInitStarted = false;

			Stopwatch clock = Stopwatch.StartNew();
			int frame = 0;
			while (!EngineLoop.QuitRequested && (frameLimit < 0 || frame < frameLimit))
			{
				double frameStart = clock.Elapsed.TotalSeconds;
				EngineLoop.RunFrame();
				frame++;
				// DelayedGameInit removes itself once it has called Game.StartPreInit.
				if (!preInitStarted && delayedInit == null)
				{
					preInitStarted = true;
					Debug.Log("[Player] DelayedGameInit called Game.StartPreInit in frame " + frame);
				}

				int frameRate = Application.targetFrameRate > 0 ? Application.targetFrameRate : DEFAULT_FRAME_RATE;
				double wait = 1.0 / frameRate - (clock.Elapsed.TotalSeconds - frameStart);
				if (wait > 0)
				{
					Thread.Sleep(TimeSpan.FromSeconds(wait));
				}
			}

			Debug.Log("[Player] " + (EngineLoop.QuitRequested ? "Application.Quit was called" : "the frame count ran out") + " after " + frame + " frames (" + clock.Elapsed.TotalSeconds.ToString("0.0", CultureInfo.InvariantCulture) + " s); shutting down");
			EngineLoop.Shutdown();
			return 0;
		}
	}
}
