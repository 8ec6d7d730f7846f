// Stands in for the Unity engine: the player loop. This is the public driver that the host program
// (stubs/Player) calls once a frame; it runs Start, Update, coroutines, LateUpdate, end-of-frame
// coroutines and the deferred destroys, in Unity's order, and advances Time.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace UnityEngine
{
	public static class EngineLoop
	{
		private static readonly List<MonoBehaviour> sBehaviours = new List<MonoBehaviour>();
		private static readonly List<MonoBehaviour> sPendingStart = new List<MonoBehaviour>();
		private static readonly List<Coroutine> sCoroutines = new List<Coroutine>();
		private static readonly List<KeyValuePair<Object, float>> sDestroyQueue = new List<KeyValuePair<Object, float>>();
		private static readonly Stopwatch sFrameClock = new Stopwatch();
		private static string sDataPath;
		private static string sPersistentDataPath;
		private static string sResourcesPath;

		/// <summary>Longest frame step that RunFrame() takes from the real clock, as Unity's maximumDeltaTime.</summary>
		public const float MaximumDeltaTime = 0.3333333f;

		/// <summary>Set by Application.Quit; the host stops its loop and calls Shutdown.</summary>
		public static bool QuitRequested { get; private set; }

		internal static bool InEndOfFrame { get; private set; }

		/// <summary>The game's data folder (Application.dataPath): UNITY_DATA_PATH, else "Data" beside the program.</summary>
		public static string DataPath
		{
			get { return sDataPath ?? (sDataPath = FromEnvironment("UNITY_DATA_PATH", Path.Combine(AppContext.BaseDirectory, "Data"))); }
			set { sDataPath = value; }
		}

		/// <summary>Application.persistentDataPath (PlayerPrefs live here): UNITY_PERSISTENT_DATA_PATH, else a folder under the user's local data.</summary>
		public static string PersistentDataPath
		{
			get
			{
				if (sPersistentDataPath == null)
				{
					string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
					if (string.IsNullOrEmpty(local)) local = Path.GetTempPath();
					sPersistentDataPath = FromEnvironment("UNITY_PERSISTENT_DATA_PATH", Path.Combine(local, "UnityPlayer"));
				}
				return sPersistentDataPath;
			}
			set { sPersistentDataPath = value; }
		}

		/// <summary>The folder that Resources.Load reads: UNITY_RESOURCES_PATH, else DataPath/Resources.</summary>
		public static string ResourcesPath
		{
			get { return sResourcesPath ?? FromEnvironment("UNITY_RESOURCES_PATH", Path.Combine(DataPath, "Resources")); }
			set { sResourcesPath = value; }
		}

		private static string FromEnvironment(string variable, string fallback)
		{
			string value = Environment.GetEnvironmentVariable(variable);
			return string.IsNullOrEmpty(value) ? fallback : value;
		}

		/// <summary>Runs one frame, stepping Time by the real time since the previous frame.</summary>
		public static void RunFrame()
		{
			float delta = sFrameClock.IsRunning ? (float)sFrameClock.Elapsed.TotalSeconds : 0.02f;
			sFrameClock.Restart();
			RunFrame(Math.Min(delta, MaximumDeltaTime));
		}

		/// <summary>Runs one frame, stepping Time by deltaTime seconds.</summary>
		public static void RunFrame(float deltaTime)
		{
			Time.BeginFrame(deltaTime);
			RunPendingStarts();

			foreach (MonoBehaviour b in sBehaviours.ToArray())
			{
				if (b.UpdateAction != null && b.IsStarted && b.IsRunning) Call(b.UpdateAction);
			}

			RunCoroutines(false);

			foreach (MonoBehaviour b in sBehaviours.ToArray())
			{
				if (b.LateUpdateAction != null && b.IsStarted && b.IsRunning) Call(b.LateUpdateAction);
			}

			InEndOfFrame = true;
			try
			{
				RunCoroutines(true);
			}
			finally
			{
				InEndOfFrame = false;
			}

			RunDestroys();
			sBehaviours.RemoveAll(b => b.IsDestroyed);
			sCoroutines.RemoveAll(c => c.Done);
		}

		/// <summary>
		/// Ends the game like Unity's player does on quit: OnApplicationQuit on every behaviour, then every
		/// object is destroyed (OnDisable, OnDestroy) and PlayerPrefs are written.
		/// </summary>
		public static void Shutdown()
		{
			foreach (MonoBehaviour b in sBehaviours.ToArray())
			{
				b.EngineQuit();
			}
			foreach (GameObject go in GameObject.All.ToArray())
			{
				if (!go.IsDestroyed && go.transform.parent == null) go.DestroyNow();
			}
			sBehaviours.Clear();
			sPendingStart.Clear();
			sCoroutines.Clear();
			sDestroyQueue.Clear();
			PlayerPrefs.Save();
		}

		internal static void RequestQuit() { QuitRequested = true; }

		internal static void Register(MonoBehaviour behaviour) { sBehaviours.Add(behaviour); }

		internal static void QueueStart(MonoBehaviour behaviour) { sPendingStart.Add(behaviour); }

		internal static void AddCoroutine(Coroutine coroutine) { sCoroutines.Add(coroutine); }

		internal static void StopCoroutines(MonoBehaviour owner, Predicate<Coroutine> match)
		{
			foreach (Coroutine c in sCoroutines)
			{
				if (c.Owner == (object)owner && !c.Done && match(c)) c.Stop();
			}
		}

		internal static void ScheduleDestroy(Object obj, float delay)
		{
			if (delay <= 0f)
			{
				if (obj.PendingDestroy) return;
				obj.PendingDestroy = true;
			}
			sDestroyQueue.Add(new KeyValuePair<Object, float>(obj, delay <= 0f ? float.NegativeInfinity : Time.time + delay));
		}

		private static void RunPendingStarts()
		{
			while (sPendingStart.Count > 0)
			{
				MonoBehaviour[] pending = sPendingStart.ToArray();
				sPendingStart.Clear();
				foreach (MonoBehaviour b in pending)
				{
					b.EngineStart();
				}
			}
		}

		/// <summary>
		/// Steps every coroutine that may go on. A routine waiting on another one that finishes here
		/// goes on in the same frame, so passes repeat while any routine moved.
		/// </summary>
		private static void RunCoroutines(bool atEndOfFrame)
		{
			bool moved = true;
			for (int pass = 0; moved && pass < 10; pass++)
			{
				moved = false;
				foreach (Coroutine c in sCoroutines.ToArray())
				{
					if (c.CanResume(atEndOfFrame))
					{
						c.Step();
						moved = true;
					}
				}
			}
		}

		private static void RunDestroys()
		{
			// Destroying can queue more destroys (from OnDestroy); those due now go in the same pass.
			for (int pass = 0; pass < 100; pass++)
			{
				List<Object> due = new List<Object>();
				for (int i = sDestroyQueue.Count - 1; i >= 0; i--)
				{
					if (sDestroyQueue[i].Value <= Time.time)
					{
						due.Insert(0, sDestroyQueue[i].Key);
						sDestroyQueue.RemoveAt(i);
					}
				}
				if (due.Count == 0) return;
				foreach (Object obj in due)
				{
					obj.PendingDestroy = false;
					if (!obj.IsDestroyed) obj.DestroyNow();
				}
			}
		}

		private static void Call(Action action)
		{
			try
			{
				action();
			}
			catch (Exception e)
			{
				Debug.LogException(e);
			}
		}
	}
}
