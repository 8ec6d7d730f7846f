/*
 * Builds analytics events as flat JSON objects and hands them to a primary comms channel. While
 * that channel is missing or cannot log, events are queued. Each event holds its tag, the caller's
 * name/value pairs and every pair added through AddDefaultData. The queue is flushed when Init
 * supplies a channel that can log, or when that channel raises OnEnableGenericEventLog. A second
 * channel receives only LogEvent2 events, wrapped in a header-and-events envelope, and nothing is
 * queued for it.
 */
using System.Collections.Generic;
using Lib.Core.Utils;
using MiniJson = MiniJSON.Json;
using Lib.Core.Logging;
using Lib.Engine.Graphics;
using Game;

namespace Lib.Engine.Analytics
{
	/// <summary>
	/// One name/value pair. Data is placed as it is under Name in the event JSON.
	/// </summary>
	public struct AnalyticEventData
	{
		public string Name;
		public object Data;

		public AnalyticEventData(string name, object data)
		{
			Name = name;
			Data = data;
		}
	}

	public class AnalyticsService : Singleton<AnalyticsService>
	{
		private static Logger log = Log.GetLoggerForClass( typeof(AnalyticsService) );

		/// <summary>
		/// Unhooks the previous primary channel before replacing it, then hooks the new one and
		/// tries to flush anything queued so far.
		/// </summary>
		public void Init( ILogGenericEventComms comms, ILogGenericEventComms comms2 )
		{
			ClearCommsEvents();

			mComms = comms;
                        mComms2 = comms2;
			RegisterForCommsEvents();

			SendPendingEvents();
		}

		/// <summary>
		/// Drops the primary channel so that later events queue again. Any existing queue is
		/// replaced by an empty one. mComms2 is left as it is.
		/// </summary>
		public void OnGameDisconnected()
		{
			ClearCommsEvents();
			mComms = null;
			if(mPendingEvents != null)
			{
				mPendingEvents = new List<PendingAnalyticEvent>();
			}
		}

		private void RegisterForCommsEvents()
		{
			if(mComms == null)
			{
				return;
			}

			// Removing before adding leaves exactly one subscription, even when registration runs
			// more than once for the same channel.
			ClearCommsEvents();
			mComms.OnEnableGenericEventLog += SendPendingEvents;
		}

		private void ClearCommsEvents()
		{
			if(mComms == null)
			{
				return;
			}
		
			mComms.OnEnableGenericEventLog -= SendPendingEvents;
		}

		/// <summary>
		/// The queue is kept when there is no channel or it cannot log yet. After sending, the list
		/// is set to null, and LogEventInternal creates a new one when it next has to queue.
		/// </summary>
		private void SendPendingEvents()
		{
			if(mPendingEvents == null || mComms == null || !mComms.CanLogGenericEvent)
			{
				return;
			}

			foreach(var pendingEvent in mPendingEvents)
			{
				mComms.LogGenericEvent(pendingEvent.Tag, pendingEvent.Data);
			}
			mPendingEvents = null;
		}

		/// <summary>
		/// An existing key keeps its position and only its value changes. New keys are appended,
		/// and every key is added to each later event.
		/// </summary>
		public void AddDefaultData(string key, string value)
		{
			for(int end = mDefaultData.Count, i = 0; i < end; i++)
			{
				if(mDefaultData[i].Key == key)
				{
					mDefaultData[i] = new KeyValuePair<string, string>(key, value);
					return;
				}
			}

			mDefaultData.Add(new KeyValuePair<string, string>(key, value));
		}

		public void LogFunnel(string name, string phase, string step, string reason)
		{
			LogEvent("funnel",
				new AnalyticEventData("name", name),
				new AnalyticEventData("phase", phase),
				new AnalyticEventData("step", step),
				new AnalyticEventData("reason", reason)
			);
		}
		
		public void LogFunnel(string name, string phase, string step, string reason, Dictionary<string, object> desc)
		{
			// A null or empty desc falls back to the four-field overload, so no empty desc key is
			// written.
			if(desc == null || desc.Count == 0)
			{
				LogFunnel(name, phase, step, reason);
				return;
			}

			LogEvent("funnel",
				new AnalyticEventData("name", name),
				new AnalyticEventData("phase", phase),
				new AnalyticEventData("step", step),
				new AnalyticEventData("reason", reason),
				new AnalyticEventData("desc", desc)
				);
		}

		public void LogUI(string element, Dictionary<string, object> desc)
		{
                        // Tablet platforms report "tap"; every other platform reports "click".
                        string guesture = Singleton<Gfx>.Inst.QualitySettings.IsAnyTabletPlatform() ? "tap" : "click";
                        LogUI(element, guesture, desc);
		}

		public void LogUI(string element, string guesture, Dictionary<string, object> desc)
		{
                        // Without desc, the event carries only element and event.
                        if (desc != null)
                        {
				LogEvent("ui_input",
					     new AnalyticEventData("element", element),
                                     new AnalyticEventData("event", guesture),
					     new AnalyticEventData( "desc", desc)
						);
                        
                        }
                        else
                        {
				LogEvent("ui_input",
					     new AnalyticEventData("element", element),
                                     new AnalyticEventData("event", guesture)
						);
                        
                        }
		}

		public void LogEvent(string tag, params AnalyticEventData[] eventData)
		{
			LogEventInternal(tag, eventData, true);
		}

		/// <summary>
		/// Identical to LogEvent except that it skips the info log line.
		/// </summary>
		public void LogEventQuiet(string tag, params AnalyticEventData[] eventData)
		{
			LogEventInternal(tag, eventData, false);
		}

		private void LogEventInternal(string tag, AnalyticEventData[] eventData, bool writeToLog)
		{
			// Formatting happens before queueing. A queued event therefore keeps the default data
			// as it was when it was logged.
			string data = FormatDataToJson(tag, eventData);

			if(writeToLog)
			{
				log.Info("Sending analytics event: ", data);
			}

			if(mComms != null && mComms.CanLogGenericEvent)
			{
				mComms.LogGenericEvent(tag, data);
			}
			else
			{
				if(mPendingEvents == null)
				{
					mPendingEvents = new List<PendingAnalyticEvent>();
				}
				mPendingEvents.Add(new PendingAnalyticEvent { Tag = tag, Data = data });
			}
		}

		/// <summary>
		/// Fills the reused mEventData with the tag, the given pairs and the default pairs, then
		/// serializes it. For example, tag "funnel" with step "start" gives
		/// {"tag":"funnel","step":"start",...}. Dictionary.Add throws ArgumentException if any name
		/// repeats "tag", another given name or a default key.
		/// </summary>
		private string FormatDataToJson(string tag, AnalyticEventData[] eventData)
		{
			// Clearing first also removes pairs left behind when a previous call threw partway
			// through.
			mEventData.Clear();

			mEventData.Add( "tag", tag );
			
			foreach(AnalyticEventData e in eventData)
			{
				mEventData.Add(e.Name, e.Data);
			}

			for(int end = mDefaultData.Count, i = 0; i < end; i++)
			{
				KeyValuePair<string, string> data = mDefaultData[i];
				mEventData.Add(data.Key, data.Value);
			}

			string json = MiniJson.Serialize(mEventData);
			mEventData.Clear();
			return json;
		}


                /// <summary>
                /// A new dictionary is built on every access, so callers may change it freely.
                /// </summary>
                public Dictionary< string, object > VersionsDictionary
                {
                        get
                        {
                                Dictionary< string, object > versionsDictionary = new Dictionary< string, object >();
                                versionsDictionary.Add( "client_version", Config.Inst.CLIENT_VERSION );

                                return versionsDictionary;
                        }
		}
		

		/// <summary>
		/// Wraps one event in an envelope, {"header":{...},"events":[{"type","client_utc","ctx"}]},
		/// and sends it on the second channel. When that channel is null the event is dropped.
		/// </summary>
		public void LogEvent2(string tag, Dictionary< string, object > eventData)
		{
                        if (mComms2 != null)
                        {
                                Dictionary< string, object > headerDictionary = new Dictionary<string, object>();
                                headerDictionary.Add("api_version", "3");
                                headerDictionary.Add("env", Config.Inst.BUILD_ENV);
                                headerDictionary.Add("game_id", "VC");
                                // A null session id is sent as an empty string.
                                headerDictionary.Add("session_id", Config.Inst.SESSION_ID == null ? string.Empty : Config.Inst.SESSION_ID);
                                headerDictionary.Add("type", "client");
                                headerDictionary.Add("hw_info", Singleton<Services>.Inst.DeviceInfoDictionary);
                                headerDictionary.Add("user_info", Singleton<Services>.Inst.SessionInfoDictionary);
                                headerDictionary.Add("versions", VersionsDictionary);

                                Dictionary< string, object > eventDictionary = new Dictionary<string, object>();
                                eventDictionary.Add("type", tag);
                                // Whole seconds since the Unix epoch in UTC.
                                eventDictionary.Add("client_utc", TimeManager.GetCurrentUnixTimestampUTC());
                                eventDictionary.Add("ctx", eventData);

                                List< Dictionary< string, object > > eventsList = new List< Dictionary< string, object > >();
                                eventsList.Add(eventDictionary);

                                Dictionary< string, object > dataDictionary = new Dictionary<string, object>();
                                dataDictionary.Add("header", headerDictionary);
                                dataDictionary.Add("events", eventsList);

                                string data = MiniJson.Serialize(dataDictionary);
                                // The caller's dictionary is emptied after serialization, so its
                                // contents are gone once this call returns.
                                eventData.Clear();
				mComms2.LogGenericEvent(tag, data);

                        }
		}
                

		private ILogGenericEventComms mComms;
		private ILogGenericEventComms mComms2;

		private List<KeyValuePair<string, string>> mDefaultData = new List<KeyValuePair<string, string>>();
		private Dictionary<string, object> mEventData = new Dictionary<string, object>();

		/// <summary>
		/// Starts as an empty list, and becomes null after each successful flush.
		/// </summary>
		private List<PendingAnalyticEvent> mPendingEvents = new List<PendingAnalyticEvent>();

		private struct PendingAnalyticEvent
		{
			public string Tag;
			public string Data;
		}
	}
}
