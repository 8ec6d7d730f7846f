/*
 * A singleton that holds the device platform and the distribution platform the client reports. The
 * device platform is fixed to Android. The distribution platform starts as the name of
 * DistributionPlatform.GPL, and OverwriteDefaultDistributionPlatform can replace it at run time.
 */
using com.belvora.net.proto;

using UnityEngine;

using Lib.Core;
using Lib.Core.Utils;

using Lib.Core.Logging;

namespace Game.Platform
{
	public class ClientProperties : Singleton<ClientProperties>
	{
		private static Logger log = Log.GetLoggerForClass(typeof(ClientProperties));

		/// <summary>
		/// Filled from the static default when the singleton is constructed, so it holds "GPL"
		/// until overwritten.
		/// </summary>
		private string mDistributionPlatform = GetDefaultDistributionPlatform();
		
		// Specify what platform you want to run instead of the current device
		public DevicePlatform WebDeviceOverride = DevicePlatform.WEB;
		
		/*///////////////////////////////////////////////////////////////////////////
		// Device platform
		///////////////////////////////////////////////////////////////////////////*/
		
		public DevicePlatform GetDevicePlatform()
		{
			// Returns ANDROID regardless of WebDeviceOverride.
			return DevicePlatform.ANDROID;
		}

		/*///////////////////////////////////////////////////////////////////////////
		// Distribution platform
		///////////////////////////////////////////////////////////////////////////*/
		
		public string GetDistributionPlatform()
		{
			return mDistributionPlatform;
		}

		/*///////////////////////////////////////////////////////////////////////////
		// Overriding
		///////////////////////////////////////////////////////////////////////////*/
		
		public void OverwriteDefaultDistributionPlatform(string distributionPlatform)
		{
			log.Info("OverwriteDefaultDistributionPlatform ", mDistributionPlatform, " -> ", distributionPlatform);
			// Accepts any string, including null or empty, and replaces what
			// GetDistributionPlatform returns from then on.
			mDistributionPlatform = distributionPlatform;
		}

		public static string GetDefaultDistributionPlatform()
		{
			// The enum name, "GPL", serves as the string form.
			return DistributionPlatform.GPL.ToString();
		}
	}
}
