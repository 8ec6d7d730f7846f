/*
 * Stands in for VCAndroidBridge inside the Unity Editor, where the Java classes cannot be reached.
 * Each override here either does nothing or returns a fixed value, so callers keep working without
 * making JNI calls.
 */
using System;

using UnityEngine;

using Lib.Core;
using Lib.Core.Logging;

using Lib.Core.Utils;

namespace Game.Platform.Android
{
	public class VCAndroidBridgeEditor : VCAndroidBridge
	{   
		public VCAndroidBridgeEditor ()
		{
		}

		/// <summary>
		/// Drops the action; in the editor it is never invoked.
		/// </summary>
		public override void RunOnAndroidUIThread(Action call)
		{

		}

		/**
		 * Gets app pacakge name.
		 */
		public override string GetAppPackageName()
		{
			// String queries return UNSUPPORTED_ERROR, so callers receive "unsupported" instead of
			// a real value.
			return UNSUPPORTED_ERROR;
		}

		public override string GetChineseChannelName()
		{
			return UNSUPPORTED_ERROR;
		}

		public override int GetChineseChannelId()
		{
			// We now need to always load the entries so that QA can test the screen;
			return 0;
		}

		public override void GetImage()
		{

		}

		public override void GoToGameInStore(string hockeyAppBundleId)
		{

		}	

		public override void SetHttpsProtocolToTLSv1()
		{

		}

		/** 
		 * Gets carrier name.
		 */
		public override string GetNetworkOperatorName()
		{
			// Fixed device values follow: carrier "editor", Wi-Fi reported as off, and battery
			// level 1.0.
			return "editor";
		}

		/** 
		 * Gets network type.
		 */
		public override bool IsWifiEnabled()
		{
			return false;
		}

		public override float GetBatteryLevel()
		{
			return 1.0f;
		}

		public override void SetSenderId()
		{
			
		}
		
		public override string GetManifestString(string key)
		{
			return UNSUPPORTED_ERROR;
		}
		
		public override void ShowAchievementWindow()
		{
			
		}
		
		public override void ReportAchievementProgress(string responseId, string realId, int current, int max)
		{
			
		}
		
		public override void ResetAchievements(string responseId)
		{
			
		}
		
		public override void ResetLeaderboards(string responseId, string gplLeaderboardId)
		{
			
		}
		
		public override void ShowLeaderboardWindow(string gplLeaderboardId)
		{
			
		}
		
		public override  void SetLeaderboardScore(string gplLeaderboardId, int score)
		{
			
		}

		public override void SetAppboyUserid(string appboyUserid)
		{

		}

		public override void SetAppboyEmail(string email)
		{

		}

		public override void SetAppboySubscribeToNotifs(bool subscribe)
		{

		}
	}
}
