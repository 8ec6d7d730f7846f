/*
 * Collects device, application and session facts into nested string-keyed dictionaries for
 * reporting. Most values are read from Unity's SystemInfo and Application and from
 * DeviceInformation in field initializers, so they are fixed when the singleton instance is
 * constructed. DeviceInfoDictionary is built lazily and cached. Setting MobileCarrier or
 * WifiEnabled clears that cache so the next read rebuilds it. SessionInfoDictionary is rebuilt on
 * every read from live Config, RootView, clock and memory values, and then the non-empty platform
 * identifiers are appended. DebugText and WebService are looked up lazily under the scene object
 * named "Services".
 */
using System;
using System.Collections.Generic;
using UnityEngine;

using Lib.Core.Logging;
using Lib.Core.Logging.Targets;
using Game;
using Game.Entity;
using Game.Platform;
using Game.Utils;

namespace Lib.Core.Utils
{
	/// <summary>
	/// Reached through Singleton&lt;Services&gt;.Inst. RecreateSingleton constructs a new instance,
	/// which re-reads every instance field below.
	/// </summary>
	public class Services : Singleton<Services>
	{
		private DebugText   mDebugText;
		private WebService  mWebService;

		/// <summary>
		/// Cached result of DeviceInfoDictionary. Null means the next read builds it again.
		/// </summary>
		private Dictionary<string, object>  mDeviceInfoDictionary;

		private string mOS              = SystemInfo.operatingSystem;
		private string mDeviceModel     = SystemInfo.deviceModel;

		private DeviceType mDeviceType  = SystemInfo.deviceType;

		private string mProcessorType   = SystemInfo.processorType;
		private int mProcessorCount     = SystemInfo.processorCount;

		private int mSystemMemorySize   = SystemInfo.systemMemorySize;

		private int mGraphicsDeviceID       = SystemInfo.graphicsDeviceID;
		private string mGraphicsDeviceName  = SystemInfo.graphicsDeviceName;
		private string mGraphicsDeviceVendor    = SystemInfo.graphicsDeviceVendor;
		public  string GraphicsDeviceVersion = SystemInfo.graphicsDeviceVersion;
		private int mGraphicsMemorySize     = SystemInfo.graphicsMemorySize;
		private int mGraphicsShaderLevel    = SystemInfo.graphicsShaderLevel;

		private bool            mIsWebplayer            = Application.isWebPlayer;
		private string          mApplicationAbsoluteURL = Application.absoluteURL;
		private string          mApplicationSrcValue    = Application.srcValue;
		/// <summary>
		/// Captured once at construction, so SessionInfoDictionary reports reachability as it was
		/// then, not as it is now.
		/// </summary>
		private NetworkReachability mNetworkReachability    = Application.internetReachability;

		private RuntimePlatform mApplicationPlatform = Application.platform;
		/// <summary>
		/// Always a string: the fixed N/A text when the genuine check is unavailable, otherwise
		/// "True" or "False".
		/// </summary>
		private string          ApplicationGenuine   = (! Application.genuineCheckAvailable) ? " N/A" : Application.genuine.ToString();
		private string UnityVersion	                 = Application.unityVersion;
		private string SystemLanguage                = Application.systemLanguage.ToString();

		private string Android_ID = DeviceInformation.Android_ID();
		private string GAID       = DeviceInformation.Inst.GAID;
		private string IDFA       = DeviceInformation.Inst.IDFA;
		private string IDFV       = DeviceInformation.Inst.IDFV;
		private string MACAddress = DeviceInformation.MACAddressWlan0();

		/// <summary>
		/// Reported as "N/A" until the MobileCarrier or WifiEnabled setters assign real values.
		/// </summary>
		private string mMobileCarrier = "N/A";
		private string mNetworkType   = "N/A";

		/// <summary>
		/// Static, so it is shared by every instance and is not replaced when the singleton is
		/// recreated.
		/// </summary>
		public static string CLIENT_SESSION_GUID = System.Guid.NewGuid().ToString();

		public DebugText DebugText
		{
			get
			{
				// The component is cached after the first successful lookup. While it stays null,
				// each read searches again, and the search needs an active GameObject named
				// "Services".
				if (mDebugText == null)
				{
					mDebugText = UnityEngine.GameObject.Find("Services").GetComponentInChildren<DebugText>();
					DebugUtils.Assert(mDebugText != null, "Unable to find DebugText component");
				}

				return mDebugText;
			}
		}

		public WebService WebService
		{
			get
			{
				if (mWebService == null)
				{
					mWebService = UnityEngine.GameObject.Find("Services").GetComponentInChildren<WebService>();
					DebugUtils.Assert(mWebService != null, "Unable to find WebService component");
				}

				return mWebService;
			}
		}

		public string OperatingSystem
		{
			get { return mOS; }
		}

		public string DeviceModel
		{
			get { return mDeviceModel; }
		}

		/// <summary>
		/// Write-only. Clearing the cache makes the next DeviceInfoDictionary read pick up the new
		/// carrier.
		/// </summary>
		public string MobileCarrier
		{
			set
			{
				mMobileCarrier = value;
				mDeviceInfoDictionary = null;
			}
		}

		public bool WifiEnabled
		{ 
			set
			{
				// true gives "WIFI" and false gives "notWIFI". The cache is dropped for the same
				// reason as in MobileCarrier.
				mNetworkType = value ? "WIFI" : "notWIFI";
				mDeviceInfoDictionary = null;
			} 
		} 

		public Dictionary<string, object> DeviceInfoDictionary
		{
			get
			{
				// On a cache hit this config value alone decides the reset check further down. On
				// a rebuild, valid HockeyApp app info replaces it first.
				string lookupBundleID = Config.Inst.HOCKEY_APP_BUNDLEID;
				if (mDeviceInfoDictionary == null)
				{
					HockeyAppLogTarget.HockeyAppAppInfo appInfo = HockeyAppLogTarget.GetAppInfo();
					if (appInfo != null  &&  appInfo.IsValid())
					{
						lookupBundleID = appInfo.BundleID;
					}

					mDeviceInfoDictionary = new Dictionary<string, object>()
					{
						{ "model",			mDeviceModel },
						{ "os",				mOS },
						{ "network_type",	mNetworkType },
						{ "carrier",		mMobileCarrier },
						{ "platform",		Singleton<ClientProperties>.Inst.GetDevicePlatform() },
						{ "device", 	    new Dictionary<string, object>()
						    {
						        { "type",	mDeviceType },
						        { "memory",	mSystemMemorySize },
						        { "cpu",	mProcessorType },
						        { "cores",	mProcessorCount },
						    }
						},
						{ "gpu", 	new Dictionary<string, object>()
						    {
						        { "id",	        mGraphicsDeviceID },
						        { "name",	    mGraphicsDeviceName },
						        { "vendor",		mGraphicsDeviceVendor },
						        { "version",		GraphicsDeviceVersion },
						        { "memory",		mGraphicsMemorySize },
						        { "shaderLevel",	mGraphicsShaderLevel }
						    }
						},
						{ "application", 	new Dictionary<string, object>()
						    {
						        { "unity_player",	mApplicationPlatform },
						        { "bundleId",		lookupBundleID },
						        { "genuine",		ApplicationGenuine },
						        { "UnityVersion",	UnityVersion },
						        { "systemLanguage",	SystemLanguage },
								{ "appLanguage",	Config.Inst.DEFAULT_LANGUAGE }
						    }
						}
					};

					// The cast is valid because "application" was just built as a
					// Dictionary<string, object> above.
					if( mIsWebplayer)
					{
						Dictionary<string, object> appDictionary = (Dictionary<string, object>) mDeviceInfoDictionary["application"];
						appDictionary.Add( "gameURL", mApplicationAbsoluteURL);
						appDictionary.Add( "srcURL", mApplicationSrcValue);
					}
				}

				// Callers get the cached object itself, so any changes they make show up in later
				// reads until the cache is dropped.
				Dictionary<string, object> deviceInfoDictionary = mDeviceInfoDictionary;
				// An empty bundle ID, or one containing "M4_", returns the dictionary but clears
				// the cache, so every read rebuilds it. For example, with an empty config ID and
				// no valid app info, each call creates a new dictionary.
				if ( String.IsNullOrEmpty(lookupBundleID) 
				     || lookupBundleID.Contains("M4_"))
				{
					mDeviceInfoDictionary = null;
				}

				return deviceInfoDictionary;
			}
		}

		public Dictionary<string, object> SessionInfoDictionary
		{
			get
			{
				// gameUpTime later drops the last five characters of this text. For 65.25 seconds,
				// "00:01:05.2500000" becomes "00:01:05.25".
				string clientUpTimeStr = TimeSpan.FromSeconds( TimeManager.GetTimeSeconds() ).ToString();

				// Connection details stay empty unless the comms object exists and reports
				// IsConnected. The same holds for the combat link below.
				string gatewayConnectionDetails = string.Empty;
				if (RootView.Inst.GatewayComms != null && RootView.Inst.GatewayComms.IsConnected)
				{
					gatewayConnectionDetails = RootView.Inst.GatewayComms.ConnectionDetails;
				}

				string combatConnectionDetails = string.Empty;
				if (RootView.Inst.BattleComms != null && RootView.Inst.BattleComms.IsConnected)
				{
					combatConnectionDetails = RootView.Inst.BattleComms.ConnectionDetails;
				}

				string playerLevelText = string.Empty;
				if (RootView.Inst.BaseControl != null  &&  RootView.Inst.BaseControl.PlayerInfo != null)
				{
					playerLevelText = RootView.Inst.BaseControl.PlayerInfo.PlayerLevel.ToString();
				}

				// The user ID source and its "Last" or "Logged" label follow the same
				// IsUserIdLastKnown test. usedMemory is managed heap bytes divided by 1048576, so
				// 52428800 bytes becomes 50. "s" formats UTC time as sortable ISO 8601 text with
				// no zone suffix.
				Dictionary<string, object> finishedDictionary = new Dictionary<string, object>()
				{
					{ "client_ip",						Config.Inst.CLIENT_IP },
					{ "game_user_id",					Config.Inst.IsUserIdLastKnown() ? Config.Inst.USERID_OrLastKnown : Config.Inst.USER_ID },
					{ "game_user_id_type",				Config.Inst.IsUserIdLastKnown() ? "Last" : "Logged" },
					{ "game_user_level",				playerLevelText },
					{ "social_network",					Config.Inst.SOCIAL_NETWORK.ToString() },
					{ "client_sessionGUID",				CLIENT_SESSION_GUID },
					{ "tutorialState",					RootView.Inst.TutorialState },
					{ "time", 	new Dictionary<string, object>()
					    {
					        { "gameUpTime",	        clientUpTimeStr.Substring(0, clientUpTimeStr.Length - 5) },
					        { "date",   	        DateTime.UtcNow.ToString("s") }
					    }
					},
					{ "system", 	new Dictionary<string, object>()
					    {
					        { "usedMemory",	        (int)(GC.GetTotalMemory(false) / 1048576) },
					        { "internetReachability",	mNetworkReachability }
					    }
					},
					{ "connection", 	new Dictionary<string, object>()
					    {
					        { "gateway",	        gatewayConnectionDetails },
					        { "combat",	            combatConnectionDetails }
					    }
					}
				};


				// Add platform IDs which aren't set to Dictionary and
				// don't expect or parse null or "unsupported" values.
				AddPlatformID( finishedDictionary, "android_id", Android_ID);
				AddPlatformID( finishedDictionary, "g_aid", GAID);
				AddPlatformID( finishedDictionary, "idfa", IDFA);
				AddPlatformID( finishedDictionary, "idfv", IDFV);
				AddPlatformID( finishedDictionary, "mac_address", MACAddress);

				return finishedDictionary;
			}
		}

		/// <summary>
		/// The keys are distinct constants, so Add never meets a duplicate within one
		/// SessionInfoDictionary build.
		/// </summary>
		private void AddPlatformID( Dictionary<string, object> target, string name, string value)
		{
			if ( string.IsNullOrEmpty(value)) { return; }
			if ( value == "unsupported") { return; }

			target.Add( name, value);
		}
	}
}
