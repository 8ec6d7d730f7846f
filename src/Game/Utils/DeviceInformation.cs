/*
 * Collects device tracking identifiers in a dictionary and lets callers wait until they arrive.
 * Outside sandbox builds the constructor asks the Android side for the advertising ID. The
 * TRACKING_IDS setter takes a JSON object of IDs, adds the wlan0 MAC and any stored
 * install-referrer fields, stores the dictionary and marks readiness, which runs the callback left
 * by ContinueOnTrackingIDsReady. The getters read single IDs from that dictionary or serialise all
 * of it back to JSON.
 */
using Lib.Core.Process;
using Lib.Core.Utils;
using UnityEngine;
using System.Collections.Generic;
using Lib.Core.Logging;
using Lib.Core.Serialization;
using System;
using MiniJSON;

namespace Game.Utils
{
	public class DeviceInformation : Singleton<DeviceInformation>
	{
		private static Logger log = Log.GetLoggerForClass(typeof(DeviceInformation));

		public const string PLAYER_PREFS_INSTALL_REFERRER = "ref";
		public const string UNSUPPORTED_STRING = "unsupported";
		private string mTrackingInfo = string.Empty;
		private Dictionary<string, object> mDeviceInformation;

		private bool mTrackingIdsReady = false;
		private Call mOnTrackingIdsReadyCallback;

		

		public DeviceInformation()
		{
			log.Trace("DeviceInformation()");

			// Sandbox builds skip the Java call, and ContinueOnTrackingIDsReady does not wait in
			// them either.
			if(Config.Inst.BUILD_ENV != "sandbox")
			{
				log.Trace("Call getAdvertisingIDFromUnity");
				AndroidJavaClass ajc = new AndroidJavaClass("com.belvora.vegaconflict.GoogleAdvertisingID.AdvertisingID");
				ajc.CallStatic("getAdvertisingIDFromUnity");

			}
		}
			
		/// <summary>
		/// Null until IDs are stored, and null when the key is absent or its value is not a string.
		/// </summary>
		public string IDFA
		{
			get
			{
				if(mDeviceInformation != null)
				{
					object val;
					mDeviceInformation.TryGetValue("idfa", out val);
					return val as string;
				}
				else
				{
					return null;
				}
			}
		}

		public string IDFV
		{
			get
			{
				if(mDeviceInformation != null)
				{
					object val;
					mDeviceInformation.TryGetValue("idfv", out val);
					return val as string;
				}
				else
				{
					return null;
				}
			}
		}	

		public string GAID
		{
			get
			{
				if(mDeviceInformation != null)
				{
					object val;
					mDeviceInformation.TryGetValue("gaid", out val);
					return val as string;
				}
				else
				{
					return null;
				}
			}
			// Creates the dictionary if needed, then adds the gaid entry.
			set
			{
				if(mDeviceInformation == null)
				{
					mDeviceInformation = new Dictionary<string, object>();
				}

				mDeviceInformation.Add("gaid", value);
			}
		}

		public string TRACKING_IDS
		{
			get
			{
				if(mDeviceInformation != null)
				{
					// Serialises every stored ID, including any added MAC and referrer fields.
					return Json.Serialize(mDeviceInformation);
				}
				else
				{
					log.Warn("TRACKING_IDS get - mDeviceInformation is null");
					return string.Empty;
				}
			}
			set
			{
				log.Trace("TRACKING_IDS: ", value);
				Dictionary<string, object> trackingIDs = Json.Deserialize(value) as Dictionary<string, object>;

				// An "unsupported" advertising ID is dropped rather than kept.
				if(trackingIDs["gaid"] as string == UNSUPPORTED_STRING)
				{
					trackingIDs.Remove("gaid");
				}
				string mac = MACAddressWlan0();
				if(mac != UNSUPPORTED_STRING)
				{
					trackingIDs.Add("mac_address", mac);
				}
				
				// The referrer is read only once, since GetInstallReferrer deletes it.
				string referrer = GetInstallReferrer();
				if(!string.IsNullOrEmpty(referrer))
				{
					HandleInstallReferrer(referrer, ref trackingIDs);
				}

				// The parsed dictionary replaces any earlier one, including a gaid set through the
				// GAID setter.
				mDeviceInformation = trackingIDs;

				TrackingIdsReady = true;
				
			}
		}

		/// <summary>
		/// The "unsupported" start value is overwritten by whatever the Java method returns.
		/// </summary>
		public static string MACAddressWlan0()
		{
			string ret = DeviceInformation.UNSUPPORTED_STRING;

			AndroidJavaClass ajc = new AndroidJavaClass("com.belvora.vegaconflict.GoogleAdvertisingID.AdvertisingID");
			ret = ajc.CallStatic<string>("getMACAddressWlan0");

			return ret;
		}
		public static string MACAddressEth0()
		{
			string ret = DeviceInformation.UNSUPPORTED_STRING;

			AndroidJavaClass ajc = new AndroidJavaClass("com.belvora.vegaconflict.GoogleAdvertisingID.AdvertisingID");
			ret = ajc.CallStatic<string>("getMACAddressEth0");

			return ret;
		}


		public static string Android_ID()
		{
			string ret = DeviceInformation.UNSUPPORTED_STRING;

			AndroidJavaClass ajc = new AndroidJavaClass("com.belvora.vegaconflict.GoogleAdvertisingID.AdvertisingID");
			ret = ajc.CallStatic<string>("getAndroid_ID");

			return ret;
		}

		/// <summary>
		/// Setting this marks the IDs ready and runs the pending callback, then clears it so it
		/// runs only once.
		/// </summary>
		public bool TrackingIdsReady
		{
			get { return mTrackingIdsReady; }
			set { 
				log.Trace("TrackingIdsReady: ", value);
				mTrackingIdsReady = true;
				if( mTrackingIdsReady && mOnTrackingIdsReadyCallback != null)
				{
					mOnTrackingIdsReadyCallback.Process();
					mOnTrackingIdsReadyCallback = null;
				}
			}
		}

		/// <summary>
		/// Runs the callback now when the IDs are ready or the build is sandbox; otherwise stores
		/// it for TrackingIdsReady, replacing any callback already waiting.
		/// </summary>
		public void ContinueOnTrackingIDsReady(Call callback)
		{
			log.Trace("ContinueOnTrackingIDsReady. Current State: ", mTrackingIdsReady );
			if(mTrackingIdsReady || Config.Inst.BUILD_ENV == "sandbox")
			{
				if( callback != null)
				{
					callback.Process();
				}
			}
			else
			{
				mOnTrackingIdsReadyCallback = callback;
			}
		}
		
		/// <summary>
		/// Returns the stored referrer and deletes it, so later calls return null until it is
		/// stored again.
		/// </summary>
		public string GetInstallReferrer()
		{
			log.Trace("GetInstallReferrer");
			string referrer = null;
			if(PlayerPrefs.HasKey(PLAYER_PREFS_INSTALL_REFERRER))
			{
				referrer = PlayerPrefs.GetString(PLAYER_PREFS_INSTALL_REFERRER);
				PlayerPrefs.DeleteKey(PLAYER_PREFS_INSTALL_REFERRER);
				log.Trace("Install referrer found in player prefs: ", referrer);
				log.Trace("Deleting Install referrer from player prefs: ");
			}
			return referrer;
		}
		
		/// <summary>
		/// Splits the referrer into "k=v" pairs separated by "&amp;"; pairs without exactly one "="
		/// are skipped. Example: "utm_source=abc&amp;x=1&amp;click_id=7" adds utm_source "abc" and
		/// click_id "7". Only utm_source, utm_campaign and click_id are copied, overwriting any
		/// existing entries.
		/// </summary>
		public void HandleInstallReferrer(string referrer, ref Dictionary<string, object> output)
		{
			log.Info("HandleInstallReferrer: ", referrer);
			
			Dictionary<string, string> parsedReferrer = new Dictionary<string, string>();
			
			foreach(string query in referrer.Split('&'))
			{
				if(string.IsNullOrEmpty(query))
					continue;

				// Don't decode the utm_source and utm_campaign as we'll need to encode them when sending to tracking
				string[] parts = query.Split('=');
				if(parts.Length == 2)
					parsedReferrer[Uri.EscapeDataString(parts[0])] = parts[1];
			}
			
			string utmSource;
			if(parsedReferrer.TryGetValue("utm_source", out utmSource))
				output["utm_source"] = utmSource;
			string utmCampaign;
			if(parsedReferrer.TryGetValue("utm_campaign", out utmCampaign))
				output["utm_campaign"] = utmCampaign;
			string clickId;
			if(parsedReferrer.TryGetValue("click_id", out clickId))
				output["click_id"] = clickId;
		}

		
		/// <summary>
		/// Returns the first interface whose physical address string is non-empty, or an empty
		/// string when none has one.
		/// </summary>
		public static string GetMacAddress()
		{
			string macAddress = string.Empty;
			
			System.Net.NetworkInformation.NetworkInterface[] adapters = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces();
			foreach (var adapter in adapters)
			{
				var pa = adapter.GetPhysicalAddress();
				if (pa.ToString() != string.Empty)
				{
					macAddress = pa.ToString(); 
					return macAddress;
				}
			}
			
			return string.Empty;
		}

	}
}
