/*
 * Bundles a remote error with the device, session and quality-settings dictionaries and recent log
 * text, and formats them into a plain-text description. BugReport.Create fills the context and log
 * snapshots when the report is made. A static counter, shared with the upload code in
 * HockeyAppLogTarget, limits how many reports are posted, and a hook lets one more through after
 * the limit.
 */
using System.Collections.Generic;
using System.Text;
using Game;
using Lib.Core.Data;
using Lib.Core.Utils;

namespace Lib.Core.Logging.Targets
{
	public class BugContext : SyviTia
	{
		public Dictionary<string,object> deviceInfo;
		public Dictionary<string,object> sessionInfo;
		public Dictionary<string,object> QualitySettings;

		/// <summary>
		/// The two info dictionaries are taken as they are from the services singleton.
		/// QualitySettings stays null when the graphics quality singleton is null.
		/// </summary>
		public static BugContext Create() 
		{
			BugContext c = new BugContext();
			c.deviceInfo =  Singleton<Services>.Inst.DeviceInfoDictionary;
			c.sessionInfo =  Singleton<Services>.Inst.SessionInfoDictionary;
            if (Singleton<Lib.Engine.Graphics.GfxQualitySettings>.Inst != null)
            {
                c.QualitySettings = Singleton<Lib.Engine.Graphics.GfxQualitySettings>.Inst.QualitySettingsDictionary();
            }
			return c;
		}

		/// <summary>
		/// Dictionary indexing throws if the key is absent, and a value that is not a string yields
		/// null.
		/// </summary>
		public string userId
		{
			get { return this.sessionInfo["game_user_id"] as string; }
		}

		public string gameUpTime
		{
			get 
			{
				Dictionary<string,object> timeInfo = this.sessionInfo["time"] as Dictionary<string,object>;
				return timeInfo["gameUpTime"].ToString();
			}
		}
	}

	public class BugReport : SyviTia 
	{
        private const int MAX_ERRORS = 3;

		public string Key;
		public string Message;
		public string Stack;
		public BugContext Context;
		public string LastPreviousErrors;
		public string Log;

		/// <summary>
		/// UploadBugReport raises this by one on every call, even when the gate blocks posting, so
		/// it counts every report, not only the ones sent.
		/// </summary>
		public static int ErrorsLoggedAlready = 0;

		public static bool CanLogRemoteErrors() {
			return ErrorsLoggedAlready < MAX_ERRORS;
		}

		/// <summary>
		/// Worked case: after five reports the counter is 5. This drops it to 2, so the next upload
		/// passes the 2 &lt; 3 check and lifts it back to 3, which blocks again.
		/// </summary>
		public static void EnsureNextRemoteIsSubmitted() {
			if(!CanLogRemoteErrors()) {
				//ensure the next one gets through
				ErrorsLoggedAlready = MAX_ERRORS - 1;
			}
		}

		public static BugReport Create(string key) 
		{
			BugReport bug = new BugReport();
			bug.Key = key;
			bug.Context = BugContext.Create();
			bug.Log = HockeyAppLogTarget.GetRecentLog();
			bug.LastPreviousErrors = HockeyAppLogTarget.GetPreviousErrors();


			return bug;
		}

		public string GetDescription() 
		{
            StringBuilder stringBuilder = new StringBuilder();

			stringBuilder.Append("DEVICE INFO\n");
			StringUtil.DictionaryToText(stringBuilder,Context.deviceInfo, 2);
			stringBuilder.Append('\n');

			stringBuilder.Append("SESSION INFO\n");
			StringUtil.DictionaryToText(stringBuilder, Context.sessionInfo, 2);
			stringBuilder.Append('\n');

			stringBuilder.Append("QUALITY SETTINGS\n");
			StringUtil.DictionaryToText(stringBuilder,Context.QualitySettings, 2);
			stringBuilder.Append('\n');

			// This section appears only when the game has recorded at least one disconnection
			// reason.
			CircularBuffer<string> buffer = Game.Game.Inst.PreviousDisconnectionReasons;
			if (buffer.Count > 0) {
				stringBuilder.Append("\nPrevious Disconnection Reasons: ");
				foreach (string reason in buffer) {
					stringBuilder.Append("\n\t").Append(reason);
				}
				stringBuilder.Append('\n');
			}

			stringBuilder.Append("PREVIOUS ERRORS\n");
			stringBuilder.Append("ErrorCount: ").Append(ErrorsLoggedAlready).Append('\n');
			if(!string.IsNullOrEmpty(this.LastPreviousErrors)) 
			{
				stringBuilder.Append(this.LastPreviousErrors);
				stringBuilder.Append('\n');
			}

			stringBuilder.Append("\nRECENT LOG MESSAGES\n");
			stringBuilder.Append(this.Log);

			return stringBuilder.ToString();
		}

		/// <summary>
		/// Keeps any stack already set. Otherwise it records the current call stack with file info,
		/// skipping the given number of top frames so helper frames drop out.
		/// </summary>
		public void CaptureStackIfMissing(int skipTopLevels) 
		{
			if(string.IsNullOrEmpty(Stack)) 
			{
				// create from here
				Stack = new System.Diagnostics.StackTrace(skipTopLevels, true).ToString(); // include trace file info
			}
		}
	}
}
