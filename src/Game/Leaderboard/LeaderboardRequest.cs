/*
 * Defines leaderboard requests that hold a map ID, a query string and a response callback, and
 * that send themselves through a communications object. The abstract base stores whichever of two
 * callback types its constructor received and leaves the other null. The subclasses differ only in
 * what SendQuery transmits and through which channel.
 */
using Lib.Core;

using Lib.Core.Process;
using Lib.Core.Logging;
using Lib.Core.Utils;

using Game.Entity;

namespace Game.Leaderboard
{
	public abstract class LeaderboardRequest : SyviTia
	{
		public int MapId { get; private set; }
		public string Query { get; private set;  }
		public Call<OldLeaderboardResponse> OldCallback { get; private set; }
		public Call<ILeaderboardResponse> Callback { get; private set;  }

		protected LeaderboardRequest(int id, string query, Call<OldLeaderboardResponse> callback)
		{
			MapId = id;
			Query = query;
			OldCallback = callback;
		}

		protected LeaderboardRequest(int id, string query, Call<ILeaderboardResponse> callback)
		{
			MapId = id;
			Query = query;
			Callback = callback;
		}


		public abstract void SendQuery();

		/// <summary>
		/// Nulls both callbacks, so code that reads either property afterward sees null.
		/// </summary>
		public void ClearCallback()
		{
			OldCallback = null;
			Callback = null;
		}
	}

	public class PlayerLeaderboardRequest : LeaderboardRequest
	{

		ILeaderboardComms mComms;

		public PlayerLeaderboardRequest(ILeaderboardComms comms, int mapId, string query, Call<OldLeaderboardResponse> callback) : base(mapId, query, callback)
		{
			mComms = comms;
		}

		private static Logger log = Log.GetLoggerForClass(typeof(PlayerLeaderboardRequest));
		public override void SendQuery()
		{
			mComms.RequestLeaderBoard(MapId, Query);
		}
	}

	public class AllianceLeaderboardRequest : LeaderboardRequest
	{
		string mCommand;
		/// <summary>
		/// Passes the query ID to the base as Query with map ID 0; SendQuery sends only the stored
		/// command, through the root view's base comms.
		/// </summary>
		public AllianceLeaderboardRequest(string queryId, string command, Call<OldLeaderboardResponse> callback) : base(0, queryId, callback)
		{
			mCommand = command;
		}

		private static Logger log = Log.GetLoggerForClass(typeof(AllianceLeaderboardRequest));
		public override void SendQuery()
		{
			Singleton<RootView>.Inst.BaseComms.SendAllianceCommand(mCommand);
		}
	}

	public class HydraLeaderboardRequest : LeaderboardRequest
	{
		string mQueryId;
		/// <summary>
		/// Stores the query ID separately and sends it together with Query, unlike the alliance
		/// request, which keeps its ID only as Query.
		/// </summary>
		public HydraLeaderboardRequest(string queryId, string query, Call<ILeaderboardResponse> callback) : base(0, query, callback)
		{
			mQueryId = queryId;
		}

		private static Logger log = Log.GetLoggerForClass(typeof(PlayerLeaderboardRequest));
		public string QueryId
		{
			get { return mQueryId; }
		}

		public override void SendQuery()
		{
			Singleton<RootView>.Inst.BaseComms.SendLeaderboardQuery(mQueryId, Query);
		}
	}
}
