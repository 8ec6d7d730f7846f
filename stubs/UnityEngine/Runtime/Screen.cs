// Stands in for the Unity engine: UnityEngine.Screen. There is no window; the size and mode are kept
// as state that SetResolution changes (1280x720 windowed unless the host sets another).
namespace UnityEngine
{
	public struct Resolution
	{
		public int width { get; set; }
		public int height { get; set; }

		public override string ToString() { return width + " x " + height; }
	}

	public sealed class SleepTimeout
	{
		public const int NeverSleep = -1;
		public const int SystemSetting = -2;
	}

	public sealed class Screen
	{
		private static int sWidth = 1280;
		private static int sHeight = 720;

		public static int width { get { return sWidth; } }

		public static int height { get { return sHeight; } }

		public static float dpi { get { return 96f; } }

		public static bool fullScreen { get; set; }

		public static int sleepTimeout { get; set; } = SleepTimeout.SystemSetting;

		public static Resolution currentResolution
		{
			get { return new Resolution { width = sWidth, height = sHeight }; }
		}

		public static void SetResolution(int width, int height, bool fullscreen)
		{
			sWidth = width;
			sHeight = height;
			fullScreen = fullscreen;
		}
	}
}
