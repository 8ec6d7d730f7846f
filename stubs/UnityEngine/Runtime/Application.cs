// Stands in for the Unity engine: UnityEngine.Application. Paths point at folders of this machine
// (see EngineLoop), Quit asks the host loop to stop, and there is no web page to call into.
using System;
using System.Globalization;
using System.IO;
using System.Net.NetworkInformation;

namespace UnityEngine
{
	public enum RuntimePlatform
	{
		OSXPlayer = 1,
		WindowsPlayer = 2,
		Android = 11,
		LinuxPlayer = 13
	}

	public enum NetworkReachability
	{
		NotReachable = 0,
		ReachableViaLocalAreaNetwork = 2
	}

	public enum SystemLanguage
	{
		Afrikaans = 0, Arabic = 1, Basque = 2, Belarusian = 3, Bulgarian = 4, Catalan = 5, Chinese = 6,
		Czech = 7, Danish = 8, Dutch = 9, English = 10, Estonian = 11, Faroese = 12, Finnish = 13,
		French = 14, German = 15, Greek = 16, Hebrew = 17, Hungarian = 18, Icelandic = 19, Indonesian = 20,
		Italian = 21, Japanese = 22, Korean = 23, Latvian = 24, Lithuanian = 25, Norwegian = 26, Polish = 27,
		Portuguese = 28, Romanian = 29, Russian = 30, SerboCroatian = 31, Slovak = 32, Slovenian = 33,
		Spanish = 34, Swedish = 35, Thai = 36, Turkish = 37, Ukrainian = 38, Vietnamese = 39,
		ChineseSimplified = 40, ChineseTraditional = 41, Unknown = 42
	}

	public class Application
	{
		public static bool isPlaying { get { return true; } }

		public static bool isEditor { get { return false; } }

		public static bool isWebPlayer { get { return false; } }

		public static RuntimePlatform platform
		{
			get
			{
				if (OperatingSystem.IsWindows()) return RuntimePlatform.WindowsPlayer;
				if (OperatingSystem.IsMacOS()) return RuntimePlatform.OSXPlayer;
				return RuntimePlatform.LinuxPlayer;
			}
		}

		public static string unityVersion { get { return "5.6.7f1"; } }

		/// <summary>The URL of the hosting web page; there is none here.</summary>
		public static string absoluteURL { get { return string.Empty; } }

		/// <summary>The src parameter of the hosting web page; there is none here.</summary>
		public static string srcValue { get { return string.Empty; } }

		public static bool genuineCheckAvailable { get { return false; } }

		public static bool genuine { get { return true; } }

		public static int targetFrameRate { get; set; } = -1;

		public static string dataPath { get { return EngineLoop.DataPath; } }

		/// <summary>A folder that is kept between runs (created when first asked for, as Unity does).</summary>
		public static string persistentDataPath
		{
			get
			{
				string path = EngineLoop.PersistentDataPath;
				Directory.CreateDirectory(path);
				return path;
			}
		}

		public static string streamingAssetsPath { get { return Path.Combine(EngineLoop.DataPath, "StreamingAssets"); } }

		public static NetworkReachability internetReachability
		{
			get
			{
				return NetworkInterface.GetIsNetworkAvailable() ? NetworkReachability.ReachableViaLocalAreaNetwork : NetworkReachability.NotReachable;
			}
		}

		public static SystemLanguage systemLanguage
		{
			get
			{
				CultureInfo culture = CultureInfo.CurrentUICulture;
				while (culture.Parent != null && culture.Parent != CultureInfo.InvariantCulture && !string.IsNullOrEmpty(culture.Parent.Name))
				{
					if (culture.Name == "zh-Hans" || culture.Name == "zh-Hant") break;
					culture = culture.Parent;
				}
				switch (culture.Name)
				{
					case "zh-Hans": return SystemLanguage.ChineseSimplified;
					case "zh-Hant": return SystemLanguage.ChineseTraditional;
					case "": return SystemLanguage.Unknown;
				}
				string english = culture.EnglishName.Split(' ')[0];
				SystemLanguage language;
				return Enum.TryParse(english, out language) ? language : SystemLanguage.Unknown;
			}
		}

		/// <summary>Asks the host's frame loop to stop (EngineLoop.QuitRequested).</summary>
		public static void Quit()
		{
			EngineLoop.RequestQuit();
		}

		/// <summary>Calls a function of the hosting web page; outside a web player Unity ignores it, and so does this.</summary>
		public static void ExternalCall(string functionName, params object[] args)
		{
		}

		/// <summary>No browser is opened; the URL is written to the log.</summary>
		public static void OpenURL(string url)
		{
			Debug.Log("Application.OpenURL: " + url);
		}
	}
}
