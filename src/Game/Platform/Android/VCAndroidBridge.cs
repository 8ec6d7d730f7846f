/*
 * Calls into the Android side of the app through Unity's JNI wrappers. Most methods forward to a
 * static Java method on either the game's interface class or a native utilities class, each
 * reached through a handle that is created on first use and then reused. The methods are virtual
 * so that VCAndroidBridgeEditor can replace them when no Java runtime is present. Resource loading
 * is static and opens its own short-lived class handle, and UI-thread work goes through the
 * activity that Unity's player class currently holds.
 */
using System;

using UnityEngine;

using Lib.Core;
using Lib.Core.Logging;

using Lib.Core.Utils;

namespace Game.Platform.Android
{
	public class VCAndroidBridge : SyviTia
	{
		/// <summary>
		/// Returned by the editor subclass from string queries it cannot answer.
		/// </summary>
		protected const string UNSUPPORTED_ERROR = "unsupported";

		public const string ANDROID_VC_INTERFACE = "com.belvora.android.vegaconflict.VCAndroidStaticInterface";
		public const string ANDROID_NATIVE_UTILS = "com.belvora.android.lib.utils.BelvoraAndroidUtils";
		public const string ANDROID_UNITY_PLAYER_CLASS = "com.unity3d.player.UnityPlayer";

		private static Logger log = Log.GetLoggerForClass(typeof(VCAndroidBridge));

		private AndroidJavaClass mActivityClass;

		private AndroidJavaClass mBelvoraAndroidUtilsClass;

		/// <summary>
		/// Created lazily and cached, so later calls reuse the same AndroidJavaClass instead of
		/// looking the class up again; AndroidNativeUtils below works the same way.
		/// </summary>
		private AndroidJavaClass Activity
		{
			get
			{
				if (mActivityClass == null)
				{
					mActivityClass = new AndroidJavaClass(ANDROID_VC_INTERFACE);
				}

				return mActivityClass;
			}
		}

		private AndroidJavaClass AndroidNativeUtils
		{
			get
			{
				if (mBelvoraAndroidUtilsClass == null)
				{
					mBelvoraAndroidUtilsClass = new AndroidJavaClass(ANDROID_NATIVE_UTILS);
				}

				return mBelvoraAndroidUtilsClass;
			}
		}

		/**
		 * Get the current actual activity
		 */
		private AndroidJavaObject CurrentActivity
		{
			// Not cached: each access makes a new class handle and reads currentActivity, so the
			// result is whatever activity Unity holds at that moment.
			get
			{
				AndroidJavaClass unityPlayerActivityClass = new AndroidJavaClass(ANDROID_UNITY_PLAYER_CLASS);
				AndroidJavaObject unityCurrentActivity = unityPlayerActivityClass.GetStatic<AndroidJavaObject>("currentActivity");

				return unityCurrentActivity;
			}
		}

		/// <summary>
		/// Loads a raw resource with the given name.
		/// For use with Android plugin 
		/// </summary>
		/// <returns>The raw resource bytes.</returns>
		/// <param name="name">The file name, which should exist in a (CUSTOM-BUILD.NATIVE)/Android/assets folder.</param>
		public static byte[] LoadResourceFromAndroidResRaw(string name)
		{
			log.Info("LoadResourceFromAndroidResRaw: ", name, " Env: ", Singleton<Config>.Inst.BUILD_ENV);

			// Returns null when the Java call throws, when it returns a null array, or when the
			// conversion fails, so callers must check for null.
			try
			{
				var androidUtils = new AndroidJavaClass(ANDROID_NATIVE_UTILS);

				AndroidJavaObject data = androidUtils.CallStatic<AndroidJavaObject>("LoadRawResourceFromString", name);

				log.Info("LoadResourceFromAndroidResRaw obj: ", data);

				byte[] rawbytes = null;

				// A Java null arrives as a zero JNI pointer, so only a non-zero pointer is
				// converted into a managed byte array.
				if(data.GetRawObject().ToInt32() != 0)
				{
					rawbytes = AndroidJNIHelper.ConvertFromJNIArray<byte[]>(data.GetRawObject());

					log.Info("LoadResourceFromAndroi dResRaw data length: ",  rawbytes.Length);
				}

				// Disposes the class handle made for this call alone; the cached handles are not
				// used here.
				androidUtils.Dispose();

				return rawbytes;
			}
			catch (Exception e)
			{
				log.Warn("LoadResourceFromAndroidResRaw.Exception Resource: ", name, " Exception: ",  e);
			}

			return null;
		}

		public virtual void RunOnAndroidUIThread(Action call)
		{
			AndroidJavaObject unityCurrentActivity = CurrentActivity;

			// The action is wrapped in a Java Runnable and posted to the activity. It therefore
			// runs on Android's UI thread rather than Unity's main thread, and it may run after
			// this method returns.
			unityCurrentActivity.Call("runOnUiThread", new AndroidJavaRunnable(call));
		}

		/**
		 * Gets app pacakge name.
		 */
		public virtual string GetAppPackageName()
		{
			return AndroidNativeUtils.CallStatic<string>("GetAppPackageName");
		}

		public virtual string GetChineseChannelName()
		{
			// Reads the "dh_channelName" metadata entry through the interface class.
			return Activity.CallStatic<string>("GetDHUnionMetaData", "dh_channelName");
		}

		public virtual int GetChineseChannelId()
		{
			return Activity.CallStatic<int>("GetDHChannelId");
		}

		/** 
		 * Gets carrier name.
		 */
		public virtual string GetNetworkOperatorName()
		{
			return AndroidNativeUtils.CallStatic<string>("GetNetworkOperatorName");
		}

		/** 
		 * Gets network type.
		 */
		public virtual bool IsWifiEnabled()
		{
			return AndroidNativeUtils.CallStatic<bool>("IsWifiEnabled");
		}

		public virtual float GetBatteryLevel()
		{
			return AndroidNativeUtils.CallStatic<float>("GetBatteryLevel");
		}

		public virtual void SetSenderId()
		{
			// Passes the sender id from config to the Java side.
			Activity.CallStatic("UnityGCMSenderId", Singleton<Config>.Inst.GPL_GCMSENDER_ID);
		}

		public virtual void GetImage()
		{
			Activity.CallStatic("RequestImageFromUser");
		}

		public virtual void SetHttpsProtocolToTLSv1()
		{
			// The protocol is passed as the plain string "TLSv1".
			AndroidNativeUtils.CallStatic("SetHttpsProtocol", "TLSv1");
		}

		public virtual void GoToGameInStore(string hockeyAppBundleId)
		{
			// The bundle id goes to the utilities class's store-opening method for that product.
			AndroidNativeUtils.CallStatic("OpenGooglePlayToProduct", hockeyAppBundleId);
		}

		public virtual string GetManifestString(string key)
		{
			return Activity.CallStatic<string>("GetAndroidManifestString", key);
		}

		public virtual void ShowAchievementWindow()
		{
			Activity.CallStatic("UnityShowAchievementsWindow");
		}

		public virtual void GetAchievements(string responseId)
		{
			// The achievement and leaderboard calls forward their responseId unchanged, together
			// with the other arguments.
			Activity.CallStatic("UnityGetAchievements", responseId);
		}

		public virtual void ReportAchievementProgress(string responseId, string realId, int current, int max)
		{
			Activity.CallStatic("UnityReportAchievementProgress", responseId, realId, current, max);
		}

		public virtual void ResetAchievements(string responseId)
		{
			Activity.CallStatic("UnityResetAchievements", responseId);
		}

		public virtual void ResetLeaderboards(string responseId, string gplLeaderboardId)
		{
			Activity.CallStatic("UnityResetLeaderboard", responseId, gplLeaderboardId);
		}

		public virtual void ShowLeaderboardWindow(string gplLeaderboardId)
		{
			Activity.CallStatic("UnityShowLeaderboard", gplLeaderboardId);
		}

		public virtual void SetLeaderboardScore(string gplLeaderboardId, int score)
		{
			Activity.CallStatic("UnitySetLeaderboardScore", gplLeaderboardId, score);
		}

		public virtual void SetAppboyUserid(string appboyUserid)
		{
			// The user id here, and the email below, are written to the log before being
			// forwarded.
			log.Info("SetAppboyUserid: ", appboyUserid);
			Activity.CallStatic("UnityAppboyUserid", appboyUserid);
		}

		public virtual void SetAppboyEmail(string email)
		{
			log.Info("SetAppboyEmail: ", email);
			Activity.CallStatic("UnityAppboyEmail", email);
		}

		public virtual void SetAppboySubscribeToNotifs(bool subscribe)
		{
			log.Info("SetAppboySubscribeToNotifs: ", subscribe);
			// The flag is sent as the string "true" or "false", not as a Java boolean.
			Activity.CallStatic("UnityAppboyPushSubscribe", subscribe ? "true" : "false");
		}
	}
}
