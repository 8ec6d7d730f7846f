/*
 * Acts as a log target that keeps every logged line in a static ring buffer and turns remote game
 * errors into crash reports. RemoteGameError builds a BugReport on the calling thread, so the
 * recent log and prior errors are captured at that moment, then schedules UploadBugReport on the
 * main thread. The upload reads the app identity from config and, while the shared BugReport
 * counter allows it, posts a multipart form and sends two analytics events. It also records the
 * error in a small static history. The buffers, the stack hash list and LastErrorDetail are
 * static, so every instance shares them.
 */
using System.IO;
using System.Text;
using System.Collections.Generic;
using Game;
using Lib.Core.Data;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Analytics;
using UnityEngine;

namespace Lib.Core.Logging.Targets
{
    /// <summary>
    /// hockey app log target only keeps a small logging buffer of messages.
    /// it pays attention to unhandled message and remote logs, based on the
    /// HockeyApp remote xml log format. This allows log information logged
    /// locally to be remotely logged back to HockeyApp servers.
    /// </summary>
    public class HockeyAppLogTarget : SyviTia, ILogTarget
	{
		/// <summary>
		/// Xml posts a crash.xml part with a token header to the SDK path. API posts the user id,
		/// the formatted log and the description parts to the upload path.
		/// </summary>
		public enum Mode { Xml, API }
		/// <summary>
		/// Upper bound on the formatted stack text placed in the form. Longer text is cut at this
		/// length.
		/// </summary>
		private const int MAX_CHARS = 195000; // safety value, to drop chars beyond the expected limit

		private static Mode mMode = Mode.API;

		private const string HOCKEYAPP_SDK_BASEURL = "https://rink.hockeyapp.net/api/2/apps/";
		private const string HOCKEYAPP_SDK_CRASHESPATH = "/crashes?sdk=HockeySDK&sdk_version=3.5.4&feedbackEnabled=no";

		private const string HOCKEYAPP_BASEURL = "https://rink.hockeyapp.net/api/2/apps/";
		private const string HOCKEYAPP_CRASHESPATH = "/crashes/upload";

		public class HockeyAppAppInfo : SyviTia
		{
			public string AppVersion = string.Empty;
			public string BundleID = string.Empty;
			public string AppID = string.Empty;
			public string APIToken = string.Empty;

			/// <summary>
			/// Only the bundle id decides validity. The empty info returned for incomplete config
			/// fails here, and that stops uploads.
			/// </summary>
			public bool IsValid()
			{
				return !string.IsNullOrEmpty(BundleID);
			}
			
			public override string ToString() 
			{
				// Ids longer than six characters keep only their first and last three characters,
				// so a ten-character id prints like abc...hij.
				string maskedAppID = AppID;
				if(!string.IsNullOrEmpty(maskedAppID) && maskedAppID.Length > 6) {
					maskedAppID = AppID.Substring(0, 3) + "..." + AppID.Substring(AppID.Length - 3);
				}
				return "\nHockeyAppAppVersion: " + AppVersion
					+ "\nHockeyAppBundleID: " + BundleID
					+ "\nHockeyAppID: " + maskedAppID;
			}
		}

		public static string LastErrorDetail;

	    public HockeyAppLogTarget()
	    {
        
	    }

        /// <summary>
        /// Shared by all instances and sized for 1024 entries. It is read back to build the
        /// recent-log section of each report.
        /// </summary>
        private static CircularBuffer<string> mBuffer = new CircularBuffer<string>(1024);

		/// <summary>
		/// Stores the already-formatted line whatever its level. The level string and the scratch
		/// builder are not used.
		/// </summary>
		public void LogMessage(Log.LogLevels level, string levelStr, string message, StringBuilder tempStringBuilder) 
		{
			mBuffer.Add(message);
		}

		public void LogRemote(string key, string message, StringBuilder tempStringBuilder) 
		{
			mBuffer.Add(message);
		}

		private static CircularBuffer<string> mPrevErrors = new CircularBuffer<string>(8);
		private static List<string> mHashedStacks = new List<string>();

		/// <summary>
		/// The log implementation calls this outside its lock, possibly off the main thread. The
		/// report and its log snapshot are built here, and the captured stack skips this method's
		/// own frame when none was passed in. Only the network and analytics work is deferred to
		/// the main thread.
		/// </summary>
		public void RemoteGameError(string key, string text, string stack = null)
		{
			BugReport bug = BugReport.Create(key);
			bug.Message = text;
			bug.Stack = stack;
			bug.CaptureStackIfMissing(1);

			Singleton<ThreadManager>.Inst.RunInMainThread(() =>
			{
				UploadBugReport(bug);
			});
		}

		public static string GetRecentLogShort(int numLines = 20)
		{
			StringBuilder sb = new StringBuilder();
			int lines = 0;
			foreach(var str in mBuffer) {
				sb.Append(str).Append('\n');
				lines++;
				if(lines > numLines) {
					break;
				}
			}

			return sb.ToString();
		}

		public static string GetRecentLog()
		{
			StringBuilder sb = new StringBuilder();
			foreach(var str in mBuffer) {
				sb.Append(str).Append('\n');
			}

			return sb.ToString();
		}

		public static string GetPreviousErrors()
		{
			StringBuilder sb = new StringBuilder();
			foreach(var str in mPrevErrors) {
				sb.Append(str).Append('\n');
			}
			
			return sb.ToString();
		}

		public static HockeyAppAppInfo GetAppInfo()
		{
			HockeyAppAppInfo appInfo = new HockeyAppAppInfo();

			// supply appinfo from build o
			if(Config.BUILD_MARK == "debug-v1.v1" || Config.BUILD_MARK == "dev-v1-v1") 
			{
				// Two fixed build marks get hard-coded app info and skip the config values
				// entirely.
				appInfo.APIToken = string.Empty; // NOT USED IN SDK MODE
				appInfo.AppVersion = "1.0";
				appInfo.BundleID = "com.example.game.sandbox";
				appInfo.AppID = "YOUR_HOCKEYAPP_APP_ID";
				return appInfo;
			}
				// If any of the three config values is empty, the still-empty info is returned.
				// IsValid later rejects it, so nothing is uploaded.
				if (string.IsNullOrEmpty(Singleton<Config>.Inst.HOCKEY_APP_APPVERSION)
					|| string.IsNullOrEmpty(Singleton<Config>.Inst.HOCKEY_APP_BUNDLEID)
					|| string.IsNullOrEmpty(Singleton<Config>.Inst.HOCKEY_APP_ID))
				{
					// could log error here, but will silently not send and error reports to HockeyApp
					return appInfo;
				}
				appInfo.AppVersion = Singleton<Config>.Inst.HOCKEY_APP_APPVERSION;
				appInfo.BundleID = Singleton<Config>.Inst.HOCKEY_APP_BUNDLEID;
				appInfo.AppID = Singleton<Config>.Inst.HOCKEY_APP_ID;

			return appInfo;
		}

		/// <summary>
		/// The app id sits between the shared base and the path for the current mode.
		/// </summary>
		private static string GetUrl(HockeyAppAppInfo app) {
			if(mMode == Mode.Xml) {
				return HOCKEYAPP_SDK_BASEURL + app.AppID + HOCKEYAPP_SDK_CRASHESPATH;
			}
			else {
				return HOCKEYAPP_BASEURL + app.AppID + HOCKEYAPP_CRASHESPATH;
			}
		}

		/// <summary>
		/// The counter gate covers only the post and the analytics events. The history entry, the
		/// debug text and the counter increment run regardless. When savedReport is true, the
		/// history and debug text are skipped. Example: the first call records "0. message" and
		/// then the counter becomes 1.
		/// </summary>
		public static void UploadBugReport(BugReport bug, bool savedReport = false)
		{
			HockeyAppAppInfo app = GetAppInfo();
			if(app == null || !app.IsValid()) { return; }

			// A skip count of 5 applies only when the report arrives without a stack.
			bug.CaptureStackIfMissing(5);

			// log remote errors
			if (BugReport.CanLogRemoteErrors() ) {
				string url = GetUrl(app);
				Dictionary<string, string> postContent = new Dictionary<string, string>();
				WWWForm postForm = CreateForm(bug, out postContent);
				Singleton<Services>.Inst.WebService.Post(url, postForm, CreateHeaders(postForm, app));
				
				// Analytic events
				UploadAnalyticsReport(bug);
				UploadAnalyticsReport2(bug);
			}

			// update in game debug text
			// add to tracked loggin reports
			if(!savedReport) {
				mPrevErrors.Add(BugReport.ErrorsLoggedAlready + ". " + bug.Message);

				LastErrorDetail = FormatStackTrace(bug.Key, bug.Message, bug.Stack);

				// Add to the in game debug log
				Singleton<Services>.Inst.DebugText.Add(bug.Message + "\n" + bug.Stack, DEFAULT_DEBUG_ERROR_MSG_DURATION);
			}

			BugReport.ErrorsLoggedAlready++;
		}

		const float DEFAULT_DEBUG_ERROR_MSG_DURATION = 10f;

		private static void UploadAnalyticsReport(BugReport bug)
		{
			string stack = bug.Stack;

			// Identical stacks give the same hash, so repeats send only stackId and drop the stack
			// body. The hash list lives for the whole process.
			string md5Stack = StringUtil.ToMd5String(stack);
			if(mHashedStacks.Contains(md5Stack)) {
				stack = string.Empty; //dont upload duplicate stack bodies, but track duplicate counts via the uuid
			}
			else {
				mHashedStacks.Add(md5Stack);
			}

			List<AnalyticEventData> events = new List<AnalyticEventData>();
			events.Add(new AnalyticEventData("key", bug.Key));
			events.Add(new AnalyticEventData("text", bug.Message));
			// This is the counter before UploadBugReport increments it, so the first report sends
			// 0.
			events.Add(new AnalyticEventData("index", BugReport.ErrorsLoggedAlready));
			events.Add(new AnalyticEventData("uptime", bug.Context.gameUpTime));
			events.Add(new AnalyticEventData("stackId", md5Stack));
			if (!string.IsNullOrEmpty(stack))
			{
				events.Add(new AnalyticEventData("stack", stack));
			}

			Singleton<AnalyticsService>.Inst.LogEventQuiet("bug",events.ToArray());
		}

		private static void UploadAnalyticsReport2(BugReport bug)
		{
			Dictionary<string, object> eventProperties = new Dictionary<string, object>();
			eventProperties.Add("key", bug.Key);
			eventProperties.Add("message", bug.Message);
			eventProperties.Add("stack", bug.Stack);
			eventProperties.Add("lastPreviousErrors", bug.LastPreviousErrors);
			eventProperties.Add("log", bug.Log);
			eventProperties.Add("qualitySettings", bug.Context.QualitySettings);

			Singleton<AnalyticsService>.Inst.LogEvent2("bug", eventProperties);
		}

		private static Dictionary<string,string> CreateHeaders(WWWForm postForm, HockeyAppAppInfo app) 
		{
			Dictionary<string,string> headers = new Dictionary<string,string>();

			if (mMode == Mode.Xml) {
				headers.Add("X-HockeyAppToken",app.APIToken);
			}
			// Quote characters are stripped from the form's own Content-Type value before it is
			// reused as the request header.
			string formType = postForm.headers["Content-Type"].ToString();
			formType = formType.Replace("\"",string.Empty); //HockeyApp doesnt quite like this
			headers.Add("Content-Type",formType);
			
			return headers;
		}

		/// <summary>
		/// Builds the description and the formatted stack once. In API mode the form gets the user
		/// id, the log as a text file and, when it is non-empty, the description as a second file.
		/// </summary>
		private static WWWForm CreateForm(BugReport bug, out Dictionary<string,string> content) 
		{
			string description = bug.GetDescription();
			string stackTrace = FormatStackTrace(bug.Key, bug.Message, bug.Stack);

			// drop extraneous zero chars if we're out of bounds
			if (stackTrace.Length > MAX_CHARS) {
				stackTrace = stackTrace.Substring(0, MAX_CHARS);
			}

			// In Xml mode the log body is empty, so the crash.xml part carries zero bytes.
			string logContent = mMode == Mode.Xml ? string.Empty : FormatReportAPI(bug.Context, stackTrace);

			WWWForm form = new WWWForm();
			byte[] bytes = System.Text.Encoding.UTF8.GetBytes(logContent);
			if (mMode == Mode.Xml) {
				form.AddBinaryData("xml", bytes,"crash.xml","text/xml");
			}
			else {
				form.AddField("userID", bug.Context.userId);
				form.AddBinaryData("log", bytes, "logfilename.txt", "text/plain");
				if (!string.IsNullOrEmpty(description)) {
					byte[] desc_bytes = System.Text.Encoding.UTF8.GetBytes(description);
					form.AddBinaryData("description", desc_bytes, "description.txt", "text/plain");
				}
			}

			content = new Dictionary<string,string>();
			content.Add("log", logContent);
			content.Add("description", description);
			content.Add("userID", bug.Context.userId);
			return form;
		}

		private static string  FormatStackTrace(string key, string message, string stackTrace) 
		{
			StringBuilder stackTraceText = new StringBuilder();

			// The header line is the key, a space only when the key is non-empty, then the message
			// flattened to one line.
			stackTraceText.Append(key).Append(key.Length>0?" ":string.Empty).Append(message.Replace("\n"," "));
			string[] stackLines = stackTrace.Split(new char[]{'\n'});
			string delimiter = "\n  at ";

			// If the first stack line has " at " within its first five characters, lines are
			// joined with bare newlines. Otherwise each line gets "  at " in front. Example: "  at
			// Foo()" has index 1 and stays as it is, while "Foo ()" gains the prefix. Empty lines
			// are dropped either way.
			int atIndex = stackLines[0].IndexOf(" at ");

			if (stackLines.Length > 0 && (atIndex >= 0 && atIndex < 5)) { delimiter = "\n"; }

			foreach (string line in stackLines) 
			{
				if(line.Length > 0) {
					stackTraceText.Append(delimiter).Append(line);
				}
			}

			return stackTraceText.ToString();

		}


		/// <summary>
		/// Reads nested device and session dictionaries by fixed keys. A missing key throws, and a
		/// value of the wrong type yields null. The output is CRLF-separated header lines, a blank
		/// line, then the stack text.
		/// </summary>
		private static string FormatReportAPI(BugContext c, string stackTrace)
		{
			string os = c.deviceInfo["os"] as string;
			string bundleId = (c.deviceInfo["application"] as Dictionary<string, object>)["bundleId"] as string;
			string deviceType = c.deviceInfo["model"] as string;
			string crashDateTime = (c.sessionInfo["time"] as Dictionary<string, object>)["date"] as string;

			string appVersion = Singleton<Config>.Inst.HOCKEY_APP_APPVERSION;
			HockeyAppAppInfo app = GetAppInfo();
			if (app != null || app.IsValid()) {
				appVersion = app.AppVersion;
			}

			return string.Format("Package: {0}\r\nVersion Code: {1}\r\nVersion Name: \r\nOS: {2}\r\nModel: {3}\r\nDate: {4}\r\n\r\n{5}\r\n"
				, bundleId, appVersion, os, deviceType, crashDateTime, stackTrace);
		}
	}
}
