/*
 * Turns "wnr" messages into stored announcement data and decides when to show the announcement
 * dialog. DispatchEvent hands the message fields to ProcessData, which splits a colon-separated
 * payload and writes its fields into the context named by id. It then notifies OnNewDataRecieved
 * subscribers. Base properties "newest" and "lastSeen" keep the ids that decide whether a dialog
 * is spawned and whether RequestLatestWhatsNew reports unseen news.
 */
using Game.UIControllers;
using Lib.Core.Utils;
using Lib.Engine.GameData;
using System;
using Lib.Core.Logging;

namespace Game.Controllers.Base
{
	public class WhatsNewManagerController : BaseObjectController
	{
		// Declarations
        static Logger log = Log.GetLoggerForClass(typeof(WhatsNewManagerController));

		string mLatestNews = string.Empty, mLatestSeen = string.Empty;

        /// <summary>
        /// Set before a request the player started, so the next processed item opens its dialog
        /// even if it is not the newest; ProcessData clears it after one dialog.
        /// </summary>
        bool mIsPlayerSolicit = false;
        public bool IsPlayerSolicit { get { return mIsPlayerSolicit; } set { mIsPlayerSolicit = value; } }

        public event Action<string> OnNewDataRecieved;

		public override void Init(BaseController controller, string context, bool isPlacement)
		{
			base.Init(controller, context, isPlacement);
		}

		public override void Dispose()
		{
			base.Dispose();
		}

		#region Public
		public override bool DispatchEvent(string[] tokens)
		{
			switch (tokens[2])
			{
				case "wnr":
					// A "wnr" message needs at least seven tokens: the id, previous id, next id
					// and payload sit at positions 3 to 6.
					ProcessData (tokens[3], tokens[4], tokens[5], tokens[6]);
					return true;
			}
			return base.DispatchEvent(tokens);
		}
		
		public override void OnBasePropertySet(string name, object value)
		{
			if (name == "newest")
				mLatestNews = value.ToString();
			if (name == "lastSeen")
				mLatestSeen = value.ToString();
			base.OnBasePropertySet(name, value);
		}

		void ProcessData(string id, string prev, string next, string data)
		{
			string [] _info = data.Split(':');
			// A payload with fewer than ten fields is logged and dropped, so listeners are not
			// notified and no dialog appears.
			if (_info.Length < 10)
			{
				log.Error("Data for Whats New Manager is invalid!");
				return;
			}
			Context n = CurrentContext.Get (id);
			// When no context exists for the id, nothing is stored, but listeners are still
			// notified and the dialog check still runs.
			if (n != null) 
			{
				n ["prev"] = prev;
				n ["next"] = next;
				// The first seven fields are Base64 text decoded as UTF-8; the date, time and
				// dialog type fields are stored as received.
				AddData (n, "language", System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(_info[0])));
				AddData (n, "heading", System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(_info[1])));
				AddData (n, "title", System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(_info[2])));
				AddData (n, "youtube_link", System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(_info[3])));
				AddData (n, "image_link", System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(_info[4])));
				AddData (n, "text", System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(_info[5])));
				AddData (n, "button_text", System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(_info[6])));
				AddData (n, "announce_date", _info[7]);
				AddData (n, "event_time", _info[8]);
                AddData (n, "dialog_type", _info[9]);
            }

            if (OnNewDataRecieved != null)
                OnNewDataRecieved(id);

            if (id == mLatestNews || mIsPlayerSolicit) {
				Singleton<GameEventManager>.Inst.SpawnWhatsNewDialog (id, mIsPlayerSolicit);
				mIsPlayerSolicit = false; 
			} 
		}

		void AddData(Context c, string name, string data)
		{
			c[name] = data;
		}

		public bool RequestLatestWhatsNew()
		{
			// True whenever the two ids differ, including when only one of them has been set.
			return (mLatestNews != mLatestSeen);
		}

		#endregion
	}
}
