// Stands in for the Unity engine: UnityEngine.Time, advanced once a frame by EngineLoop.
using System;
using System.Diagnostics;

namespace UnityEngine
{
	public class Time
	{
		private static readonly double sStartupOffset = (DateTime.Now - Process.GetCurrentProcess().StartTime).TotalSeconds;
		private static readonly Stopwatch sSinceStartup = Stopwatch.StartNew();
		/// <summary>Game time at the start of this frame, in seconds.</summary>
		public static float time { get; private set; }

		/// <summary>Seconds the last frame took.</summary>
		public static float deltaTime { get; private set; }

		public static float unscaledDeltaTime { get; private set; }

		/// <summary>Real seconds since the process started.</summary>
		public static float realtimeSinceStartup { get { return (float)(sStartupOffset + sSinceStartup.Elapsed.TotalSeconds); } }

		public static int frameCount { get; private set; }

		internal static void BeginFrame(float realDelta)
		{
			frameCount++;
			unscaledDeltaTime = realDelta;
			deltaTime = realDelta;
			time += deltaTime;
		}
	}
}
