namespace Game.Maintenance
{
	using Lib.Core;
	using Lib.Core.Data;
	using Lib.Core.Logging;
	using Lib.Core.Process;
	using Lib.Core.Utils;
	using static Lib.Core.WebService;
	using Lib.Engine.Comms;
	using MiniJSON;
	using System;
	using System.Collections.Generic;
	using UnityEngine;
	using global::Game;
	using global::Game.Entity;
	using global::Game.UIControllers;
	using global::Game.Utils;

	/// <summary>
	/// Check to see whether the system is doing maintenance or not.
	/// It will automatically retry a few times before calling back.
	/// </summary>
	public class MaintenanceState : SyviTia
	{
		private static Lib.Core.Logging.Logger log = Log.GetLoggerForClass(typeof(MaintenanceState));
		
		private static readonly long[] HTTP_TIMEOUT_MILLIS = { 2000, 4000, 8000, 16000, 32000 };
		private static MaintenanceState Inst = null;

		public static bool InMaintenanceMode
		{
			get{ return Inst != null && Inst.mInMaintenanceMode; }
		}
		
		private const string SERVICE_PAGE_ERROR_TAG = "ERROR";

		private const int MAX_MAINTENANCE_STATUS_ATTEMPTS = 4;
		private const int RESET_STATUS_CHECK_COUNTER = -1;

		private int mMaintenanceStatusAttempts = 0;
		private Call mMaintenanceCallback = null;
		private Dictionary<string, object> mMaintenanceData = null;
		private bool mExpectingResult = false;
		private GameObject mMaintenanceScreen = null;
		private bool mInMaintenanceMode = false;
		private enum StatusChecks
		{
			Maintenance,
			MinVersion,
			GatewayIP,
			ClientIP,
			CDNUrl,
			ReviewVersion
		}

		private readonly StatusChecks[] mChecks =
		{
			StatusChecks.CDNUrl,
			StatusChecks.Maintenance,
			StatusChecks.MinVersion,
			StatusChecks.GatewayIP,
			StatusChecks.ClientIP,
			StatusChecks.ReviewVersion
		};
		private int mStatusCheckIndex = RESET_STATUS_CHECK_COUNTER;

		private long mHttpCallStartTime = -1;

		private MaintenanceState()
		{
		} // prevent instantiation
		
		public static void Check(Call callback)
		{
			log.Info("MaintenanceState.Check");
			
			Cancel();
			
			Inst = new MaintenanceState();
			Inst.CheckInternal(callback);
		}

		private void CheckInternal(Call callback)
		{
			Inst.mMaintenanceCallback = callback;
			Inst.MaintenanceData_HTTP_GET();
		}

		public static void Cancel()
		{
			if (Inst != null)
			{
				RemoveMaintenanceScreen();
				Inst.mExpectingResult = false;
				Inst.mMaintenanceCallback = null;
				Inst = null;
			}
		}

		private static void RemoveMaintenanceScreen()
		{
			if (Inst != null)
			{
				Inst.mInMaintenanceMode = false;
				if (Inst.mMaintenanceScreen != null)
				{
					UnityEngine.Object.Destroy(Inst.mMaintenanceScreen);
					Inst.mMaintenanceScreen = null;
				}
			}
		}

		/*!
		* @param Never set the data so the maintenance check will proceed in live mode. Used for testing only.
		*/
		public void TestSetMaintenanceData(Dictionary<string, object> data)
		{
			mMaintenanceData = data;
		}

		public static void Update()
		{
            if(Inst != null && Inst.mExpectingResult == true)
            {
                if(OSTime.GetUTCTimeMilli() - Inst.mHttpCallStartTime > HTTP_TIMEOUT_MILLIS[Inst.mMaintenanceStatusAttempts -1])
                {
                    log.Info("Maintenance Timed out. OSTime: ", OSTime.GetUTCTimeMilli(), ", Start time: ", Inst.mHttpCallStartTime);
                    log.Warn("HTTP GET request has not returned after ", HTTP_TIMEOUT_MILLIS[Inst.mMaintenanceStatusAttempts - 1]/1000, " seconds");
                    Inst.OnMaintenanceHTTPFailed(default(Lib.Core.WebService.Request));
                }
            }
		}

		private void PerformNextStatusCheck()
		{
			RemoveMaintenanceScreen();

			mStatusCheckIndex++;
            log.Info("PerformNextStatusCheck. Index: ", mStatusCheckIndex);

            if (mStatusCheckIndex >= mChecks.Length)
            {
                OnComplete();
                return;
            }

            switch (mChecks[mStatusCheckIndex])
            {

                case StatusChecks.Maintenance:
                    MaintenanceCheck();
                    break;
                case StatusChecks.MinVersion:
                    MinVersionCheck();
                    break;
                case StatusChecks.GatewayIP:
                    ExtractGatewayData();
                    break;
                case StatusChecks.ClientIP:
                    ClientIpCheck();
                    break;
                case StatusChecks.CDNUrl:
                    GetCDNURL();
                    break;
                case StatusChecks.ReviewVersion:
                    SetReviewVersion(true);
                    break;
                default:
                    log.Info("Status Check not handled: ", mChecks[mStatusCheckIndex].ToString());
                    log.Remote("MaintenanceState.PeformNextStatusCheck.UnhandledCase", "Status Check Not handled in switch");
                    PerformNextStatusCheck();
                    break;
            }
    }

		public static string BuildUrl(string baseurl, int versionMinorOverride = 0)
		{
			string statusUrlDecoration = "?timestamp=" + OSTime.GetUTCTime().ToString();
			string versionDecoration = "&version=v" + Config.CLIENT_HARD_VERSION + ".v" + (versionMinorOverride > 0? versionMinorOverride : Config.CLIENT_SOFT_VERSION);
			Dictionary<string, object> platform = new Dictionary<string, object>();
			string platformDecoration = string.Empty;
			if(Game.Inst != null  && Game.Inst.PlatformComms != null)
			{
				platform.Add("id", (int)Game.Inst.PlatformComms.PlatformType);
				platform.Add("name", Game.Inst.PlatformComms.PlatformType.ToString());
				platformDecoration = "&platform=" + WWW.EscapeURL(Json.Serialize(platform));
			}

			string nodeDecoration = string.Empty;
			string nodeid = GatewayConnection.GetGatewayNodeId();
			if (!string.IsNullOrEmpty(nodeid))
			{
				nodeDecoration = "&nodeid=" + nodeid;
			}
			
			string trackingDecoration = "&tracking_ids=" + WWW.EscapeURL(Singleton<DeviceInformation>.Inst.TRACKING_IDS);
			
			if (!baseurl.Contains("http"))
			{
				baseurl = "https://" + baseurl;
			}
			
			if(!baseurl.Contains("/service/status"))
			{
				baseurl += "/service/status";
			}
			
			string url = baseurl
				+ statusUrlDecoration
				+ versionDecoration
				+ nodeDecoration
				+ platformDecoration
				+ trackingDecoration;
			
			return url;
		}
		
		private void MaintenanceData_HTTP_GET()
		{
			log.Info("GrabMaintenanceData");
			mMaintenanceStatusAttempts++;
			
			string baseUrl = Singleton<Config>.Inst.MAINTENANCE_URL;
			int versionOverride = Config.CLIENT_SOFT_VERSION;
			
			string url = BuildUrl(baseUrl, versionOverride);

			mExpectingResult = true;
            mHttpCallStartTime = OSTime.GetUTCTimeMilli();
            log.Info("Set start time: ", mHttpCallStartTime);
			log.Info("Loading maintenance attempt: ", mMaintenanceStatusAttempts, " |  url: ", url);
			
			Singleton<Services>.Inst.WebService.Load(
					0,
					url,
					OnMaintenanceHTTPSuccess,
					OnMaintenanceHTTPFailed,
					null
					);
		}
		
		private void OnMaintenanceHTTPSuccess(Request req)
		{
			if (!mExpectingResult)
			{
				log.Warn("OnMaintenanceHTTPSuccess but result was not expected. Maintenance call may have timed out or been cancelled");
				return;
			}
			string serviceResult = string.Empty;
			//If we can't get the text from the request, this is an abnormal case that needs special attention.
			try {
				serviceResult = req.www.text;
			} catch(System.Exception ex)
			{
				log.Error("Caught exception on WWW.text read: ", ex);

				OnMaintenanceHTTPFailed(req);
				return;
			}
			log.Info("Maintenance Check Successful got string: ", serviceResult);
			Game.Inst.LoadingScreen.ItemFinishedLoading(0.5f);
			
			try
			{
				mMaintenanceData = Json.Deserialize(serviceResult) as Dictionary<string, object>;
			}
			catch(Exception ex)
			{
                // if this happens, that means our json response from the gatekeeper was invalid OR an uncaught exception happened down the line
				log.Remote("Critical.Exception.MaintenanceState.OnMaintenanceHTTPSuccess Exception on JSON Deserialize", ex);
				OnMaintenanceHTTPFailed(req);
				return;
			}
			
			mExpectingResult = false;
			
			if (mMaintenanceData == null)
			{
				log.Error ("cannot parse data to json");

                // NOTE This is where we have our EXIT NODE for how we know maintenance has failed completely and we are attempting to disable the loading
                // screen. However, we do not explicitly remove the MaintenanceState singleton which means we can carry this state from
                // session to session -- causing all sorts of grief for creating new loading screens, etc.
                //  - This was the culprit for a split-second 'flash-screen' bug we are seeing
                SpawnMaintenanceFailedDialog();
			}
			else
			{
				PerformNextStatusCheck();
			}			
		}

		
		private void OnMaintenanceHTTPFailed(Request req)
		{
			if (!mExpectingResult)
			{
				log.Warn("OnMaintenanceHTTPFailed but result was not expected. Maintenance call may have timed out or been cancelled");
				return;
			}

			mExpectingResult = false;
			
			if (req.www != null)
			{
				//If get error, might because of time-out, deal with this type of error first before dealing with any others
				log.Error("Maintenance Check Failed: ", req.www.error);
			}
			
			if (mMaintenanceStatusAttempts < MAX_MAINTENANCE_STATUS_ATTEMPTS)
			{
				MaintenanceData_HTTP_GET();
			}
			else
			{
				Singleton<RootView>.Inst.DisableLoadingScreen();
				// This is the EXIT NODE if the loading screen fails. However, we do not explicitly remove the MaintenanceState singleton
				// which means we can carry this state from session to session -- causing all sorts of grief for creating new loading screens, etc.
				// Log a remote to notify us that we're doing something BAD because the user cant get into the game
				log.Remote("Failed to get Maintenance Status", "Could not grab maintenance info from ", Singleton<Config>.Inst.MAINTENANCE_URL, " after ", MAX_MAINTENANCE_STATUS_ATTEMPTS, "attempts");
				
				Game.Inst.OnCommsDisconnection(
					"Failed to get Maintenance Status. Please check your internet connection.", 
					Call.Make(SpawnMaintenanceFailedDialog)
					);
					
				// Explicitly remove the Maintenance State singleton to free up all of its behaviors and not interfere with the retry logic
				if (Inst == this)
				{
					Inst = null;
				}
			}
		}
		
		private void SpawnMaintenanceFailedDialog()
		{
            if (UserFacingErrorMessage.Inst.ShowMessage("pre_failed_maint_long", false))
            {
                UserFacingErrorMessage.Inst.ShowButton("pre_accept", new EventDelegate(MaintenanceFailedReloadPressed));
                UserFacingErrorMessage.Inst.AutoQuitOnBackButton = true;
            }
        }

		
		private void MaintenanceFailedReloadPressed()
		{
            UserFacingErrorMessage.Inst.RemoveMessage();
            Game.Inst.ReloadGame("Retry Maintenance Grab");
		}

		private bool ShouldUseCDN()
		{
#if UNITY_WEBPLAYER || UNITY_EDITOR
			return false;
#else
			return true;
#endif
		}
		
		private void GetCDNURL()
		{
			log.Info("GetCDNURL");

			if(ShouldUseCDN())
			{
				string cdnVersion = mMaintenanceData.GetAsTypeOrElse<string, object, string>("CDNVersion", string.Empty);
				if(!string.IsNullOrEmpty(cdnVersion))
				{
					Singleton<Config>.Inst.SetCDN(cdnVersion);
					Singleton<DataManager>.Inst.Init(Singleton<Config>.Inst.GetCDNPath());
				}
			}
			else
			{
				log.Info("Skipping CDN check. Disabled in this build or via client maintenance override");
			}

			PerformNextStatusCheck();
		}

		private void MaintenanceCheck()
		{
			log.Info("MaintenanceCheck");
			
			bool inMaintenance = mMaintenanceData.GetAsTypeOrElse<string, object, bool>("maintenance", true);
			
			if (inMaintenance)
			{
				var maintData = mMaintenanceData.GetAsTypeOrElse<string, object, Dictionary<string, object>>("maintenanceData", new Dictionary<string, object>());
				bool oldMaintenanceData = maintData.Count == 0;
				if (!oldMaintenanceData) {
					var type = maintData.GetAsTypeOrElse<string, object, string>("type", string.Empty);
					var url = maintData.GetAsTypeOrElse<string, object, string>("url", string.Empty);
					var start = maintData.GetAsTypeOrElse<string, object, long>("startTime", 0);
					var end = maintData.GetAsTypeOrElse<string, object, long>("endTime", 0);
					var maintenance = OSTime.UnixTimeStampToDateTime(start);
					var maintenanceEnd = OSTime.UnixTimeStampToDateTime(end);
					SpawnMaintenanceScreen(type, maintenance, maintenanceEnd, url);
				}
				else {
					// show old maintenance flow to keep it backwards compatable 
					ShowOldMaintenanceDialog();
				}
			}
			else
			{
				PerformNextStatusCheck();
			}
		}

		private void ShowOldMaintenanceDialog()
		{				
			Singleton<RootView>.Inst.DisableLoadingScreen();
			if (UserFacingErrorMessage.Inst.ShowMessage("pre_maintenance", false))
			{
				UserFacingErrorMessage.Inst.AutoQuitOnBackButton = true;
				UserFacingErrorMessage.Inst.ShowButton("pre_exit", new EventDelegate(Game.Inst.GameQuit));
			}
			
			MaintenancePageBypass pageBypass = Game.Inst.gameObject.AddComponent<MaintenancePageBypass>();
			pageBypass.Init(OnMaintenancePageBypassed);
		}

		private void SpawnMaintenanceScreen(string typeString, DateTime start, DateTime end, string moreInfoUrl)
		{
			mInMaintenanceMode = true;
			UnityEngine.Object screen = Resources.Load("UIAssets/Prefabs/MaintenanceScreen", typeof(GameObject));
			mMaintenanceScreen = (GameObject) UnityEngine.Object.Instantiate(screen, Vector3.zero, Quaternion.identity);
			mMaintenanceScreen.transform.parent = Game.Inst.UIRoot.transform;
			mMaintenanceScreen.transform.localScale = Vector3.one;

			MaintenanceScreenController controller = mMaintenanceScreen.GetComponent<MaintenanceScreenController>();

			MaintenancePageBypass pageBypass = mMaintenanceScreen.AddComponent<MaintenancePageBypass>();
			pageBypass.Init(OnMaintenancePageBypassed);

			controller.Init(typeString, start, end, moreInfoUrl);
			controller.PageBypass = pageBypass;
			
			Singleton<RootView>.Inst.DisableLoadingScreen();
		}
		
		
		private void MinVersionCheck()
		{
			log.Info("MinVersionCheck");
			
			string minVersion = mMaintenanceData.GetAsTypeOrElse<string, object, string>("minVersion", string.Empty);
			if (string.IsNullOrEmpty(minVersion))
			{
				log.Remote("Critical.Error.Maintenance.MinVersion not supplied", string.Empty);
				Singleton<UserFacingErrorMessage>.Inst.ShowMessage("SHIT HAPPENED", true);
			}
			else
			{
				if (!Config.IsClientVersionValid(minVersion))
				{
					Singleton<GameEventManager>.Inst.ShowMinVersionDialog(Call.Make(PerformNextStatusCheck));
				}
				else
				{
					PerformNextStatusCheck();
				}
			}
		}
		
		private void ExtractGatewayData()
		{
			log.Info("ExtractGatewayDataFromMaintenanceData");
			
			string gatewayIP;
			string gatewaySSLIP;
			string gatewayHostname;

			if (mMaintenanceData != null)
			{
				log.Info("Standard IP and Hostname");
				string ipKey = "gatewayIP";
				string hostnameKey = "gateway";
				gatewayIP = mMaintenanceData.GetAsTypeOrElse<string, object, string>(ipKey, null);
				gatewayHostname = mMaintenanceData.GetAsTypeOrElse<string, object, string>(hostnameKey, null);
				log.Info("SSL IP and Hostname");
				ipKey = "gatewaySSLIP";
				hostnameKey = "gatewaySSL";
				gatewaySSLIP = mMaintenanceData.GetAsTypeOrElse<string, object, string>(ipKey, null);
				string gatewaySSLHostname = mMaintenanceData.GetAsTypeOrElse<string, object, string>(hostnameKey, null);

				log.Info("Gateway IP: ", gatewayIP, " Gateway SSL IP: ", gatewaySSLIP, " | Gateway Hostname: ", gatewayHostname, " | Gateway SSL Hostname: ", gatewaySSLHostname);

				Singleton<Config>.Inst.SetGatewaySSL_IP_Hostname(gatewaySSLIP, gatewaySSLHostname);
				Singleton<Config>.Inst.SetGatewayIP(gatewayIP, gatewayHostname);
			}
			else
			{
				gatewayHostname = null;
                gatewaySSLIP = null;
                gatewayIP = null;
                log.Error("MaintenanceData object is null. Fail!");
            }

			if (string.IsNullOrEmpty(gatewayIP) || string.IsNullOrEmpty(gatewaySSLIP) || string.IsNullOrEmpty(gatewayHostname))
			{
				log.Remote("INVALID MAINTENANCE DATA", "Could not grab Gateway Data from Maintenance String. Null/Empty field");
				Game.Inst.LoadingScreen.Disable();
				Singleton<UserFacingErrorMessage>.Inst.ShowMessage("pre_error_long", false);
			}
			else
			{
				PerformNextStatusCheck();
			}
		}
		

		void ClientIpCheck()
		{
			log.Info("ClientIpCheck");
			
			string ip = mMaintenanceData.GetAsTypeOrElse<string, object, string>("clientIp", string.Empty);
			if(!string.IsNullOrEmpty(ip))
			{
				Singleton<Config>.Inst.CLIENT_IP = ip;
			}

			PerformNextStatusCheck();
		}

		public void SetReviewVersion(bool on)
		{
			log.Info("SetReviewVersion: ", on);
			
			PerformNextStatusCheck();
		}
		
		private void OnComplete()
		{
			log.Info("MaintenanceState.OnComplete");
			
			try
			{
				Game.Inst.LoadingScreen.ItemFinishedLoading(0.5f);


				if (mMaintenanceCallback != null)
				{
					Call callback = mMaintenanceCallback;
					mMaintenanceCallback = null;

					callback.Process();
				}
				else
				{
					log.Error("No Maintenance Callback is set");
				}
			}
			finally
			{
				// Explicitly remove the Maintenance State singleton to free up all of its behaviors and not interfere with the retry logic
				if (Inst == this)
				{
					Inst = null;
				}
			}
		}

		private void OnMaintenancePageBypassed()
		{
			RemoveMaintenanceScreen();
			UserFacingErrorMessage.Inst.RemoveMessage();
			// Hop out of Maintenance State
			PerformNextStatusCheck();
		}
	}
}
