// Stands in for the Unity engine: UnityEngine.Debug, writing the log to the console.
using System;

namespace UnityEngine
{
	public enum LogType
	{
		Error = 0,
		Warning = 2,
		Log = 3,
		Exception = 4
	}

	public class Debug
	{
		private static readonly object sLock = new object();

		public static void Log(object message) { Write(LogType.Log, message); }
		public static void LogFormat(string format, params object[] args) { Write(LogType.Log, string.Format(format, args)); }
		public static void LogWarning(object message) { Write(LogType.Warning, message); }
		/// <summary>
		/// The context object is ignored here; in Unity it ties the message to that object, which
		/// the console then highlights.
		/// </summary>
		public static void LogWarning(object message, Object context) { Write(LogType.Warning, message); }
		public static void LogError(object message) { Write(LogType.Error, message); }
		public static void LogException(Exception exception) { Write(LogType.Exception, exception); }

		private static void Write(LogType type, object message)
		{
			string text = message == null ? "Null" : message.ToString();
			lock (sLock)
			{
				switch (type)
				{
					case LogType.Log:
						Console.Out.WriteLine(text);
						break;
					case LogType.Warning:
						Console.Out.WriteLine("Warning: " + text);
						break;
					case LogType.Exception:
						Console.Error.WriteLine("Exception: " + text);
						break;
					default:
						Console.Error.WriteLine("Error: " + text);
						break;
				}
			}
		}
	}
}
