/*
 * Serialises leaderboard queries so that only one is in flight at a time. Request methods build a
 * query string, wrap it in a request object and append it to mQueryQueue. SendNextQuery sends the
 * head of the queue and records it as mActiveRequest. When a response handler gets a reply whose
 * query matches the active request, it removes every queued request with the same key and hands
 * each one the single response object built for it. It then sends the next query. Disconnect and
 * reconnect drop all pending work without calling any callbacks.
 */
namespace Game.Leaderboard
{
	using Entity;
	using Lib.Core.Logging;
	using Lib.Core.Process;
	using Lib.Core.Utils;
	using Lib.Engine.Event;
	using System;
	using System.Collections.Generic;
	using Comms.Messages;

	public class LeaderboardRequestManager : Singleton<LeaderboardRequestManager>
	{
		public const int ALLIANCE_QUERY_ID = 0;

		private ILeaderboardComms mComms;

		/// <summary>
		/// Delay for each replayed Hydra reply; it is read when each ScheduledCall is created.
		/// </summary>
		public float mDelayTime;
		/// <summary>
		/// Request awaiting its reply; it also stays at index 0 of mQueryQueue, and while it is set
		/// nothing else is sent.
		/// </summary>
		private LeaderboardRequest mActiveRequest;
		private List<LeaderboardRequest> mQueryQueue = new List<LeaderboardRequest>();

		private ScheduledCall mDelayedResponse;
		/// <summary>
		/// Held Hydra replies in arrival order, created lazily; mDelayedResponse holds the one
		/// scheduled replay, or null.
		/// </summary>
		private Queue<string[]> mDelayedResponses;

		private static Logger log = Log.GetLoggerForClass(typeof(LeaderboardRequestManager));

		/// <summary>
		/// Starts true, so requests are accepted before any connect event.
		/// </summary>
		private bool mConnected = true;

		public ILeaderboardComms Comms
		{
			set { mComms = value; }
		}

		public void Init(ILeaderboardComms comms)
		{
			mComms = comms;
		}

		/// <summary>
		/// Drops queued requests without calling their callbacks and cancels held replays; nothing
		/// is resent.
		/// </summary>
		public void OnGameReconnected(ILeaderboardComms comms)
		{
			mConnected = true;
			mComms = comms;

			mActiveRequest = null;
			mQueryQueue.Clear();

			Scheduler.Inst.SafeUnregisterAndDispose(ref mDelayedResponse);
			mDelayedResponses = null;
		}

		/// <summary>
		/// Also blocks new requests until OnGameReconnected.
		/// </summary>
		public void OnGameDisconnected()
		{
			mConnected = false;
			mQueryQueue.Clear();

			mActiveRequest = null;
			mComms = null;

			Scheduler.Inst.SafeUnregisterAndDispose(ref mDelayedResponse);
			mDelayedResponses = null;
		}

		public override void Dispose()
		{
			base.Dispose();

			Scheduler.Inst.SafeUnregisterAndDispose(ref mDelayedResponse);
			mDelayedResponses = null;
		}

		/// <summary>
		/// Replies are replayed in FIFO order, each one mDelayTime after the previous one was
		/// handled.
		/// </summary>
		public void DelayHydraResponse(string[] tokens)
		{
			if (mDelayedResponses == null)
			{
				mDelayedResponses = new Queue<string[]>();
			}
			mDelayedResponses.Enqueue(tokens);
			QueueNextResponse();
		}

		/// <summary>
		/// Schedules only when no replay is pending, which keeps replays one at a time.
		/// </summary>
		private void QueueNextResponse()
		{
			if (mDelayedResponse == null &&
				mDelayedResponses != null &&
				mDelayedResponses.Count > 0)
			{
				mDelayedResponse = new ScheduledCall(Call.Make<string[]>(NextHydraResponse, mDelayedResponses.Dequeue()), mDelayTime);
				Scheduler.Inst.Register(mDelayedResponse);
			}
		}

		private void NextHydraResponse(string[] tokens)
		{
			// Cleared first so that QueueNextResponse can schedule the next reply.
			mDelayedResponse = null;
			ResponseOnHydraLeaderboardData(tokens);
			QueueNextResponse();
		}

		/// <summary>
		/// tokens[1] is the leaderboard id and tokens[2] the query; a reply that does not match the
		/// active request is ignored.
		/// </summary>
		public void ResponseOnHydraLeaderboardData(string[] tokens)
		{
			var queryId = tokens[2];

			if (mActiveRequest != null &&
				mActiveRequest.Query == queryId)
			{
				mActiveRequest = null;

				var leaderboardId = tokens[1];

				ILeaderboardResponse items = null;
				// Walks backwards so RemoveAt skips nothing; every queued Hydra request with the
				// same query and leaderboard id is answered with one response object, built for
				// the first request that has a callback.
				for (int i = mQueryQueue.Count - 1; i >= 0; --i)
				{
					var request = mQueryQueue[i] as HydraLeaderboardRequest;
					if (request != null &&
						request.Query == queryId && 
						request.QueryId == leaderboardId)
 					{
						mQueryQueue.RemoveAt(i);

						if (request.Callback != null)
						{
							if (items == null)
							{
								// PW gives player rows, SW sector rows and AW alliance rows; with
								// any other prefix items stays null and the callbacks receive
								// null.
								if (leaderboardId.StartsWith("PW"))
								{
									items = new LeaderboardResponse<PlayerLeaderboardItem>(tokens);
								}
								else if (leaderboardId.StartsWith("SW"))
								{
									items = new LeaderboardResponse<SectorLeaderboardItem>(tokens);
								}
								else if (leaderboardId.StartsWith("AW"))
								{
									items = new LeaderboardResponse<SimpleAllianceLeaderboardItem>(tokens);
								}
							}
							request.Callback.Process(items);
						}
					}
				}

				SendNextQuery();
			}
		}

		public void ResponseOnInvalidLeaderboardQuery(string[] tokens)
		{
			var leaderboardId = tokens[1];
			var queryId = tokens[2];

			log.Info("Invalid query to ", leaderboardId, ", Query: ", queryId);
			log.Remote("ERROR.LeaderboardRequestManager.RespInvalidQuery",
					   "Invalid query requested");

			if (mActiveRequest != null &&
				mActiveRequest.Query == queryId)
			{
				mActiveRequest = null;

				ILeaderboardResponse items = null;
				// Here queued requests of any type match on the query alone, and each one with
				// Callback set gets a zero-row response.
				for (int i = mQueryQueue.Count - 1; i >= 0; --i)
				{
					var request = mQueryQueue[i];
					if (request.Query == queryId)
					{
						mQueryQueue.RemoveAt(i);
						if (request.Callback != null)
						{
							if (items == null)
							{
								if (leaderboardId.StartsWith("PW"))
								{
									items = new LeaderboardResponse<PlayerLeaderboardItem>(queryId);
								}
								else if (leaderboardId.StartsWith("SW"))
								{
									items = new LeaderboardResponse<SectorLeaderboardItem>(queryId);
								}
								else if (leaderboardId.StartsWith("AW"))
								{
									items = new LeaderboardResponse<SimpleAllianceLeaderboardItem>(queryId);
								}
							}
							request.Callback.Process(items);
						}
					}
				}

				SendNextQuery();
			}
		}

		public void ResponseOnLeaderboardData(string[] tokens, int mapId)
		{
			var queryId = tokens[2];
			// Both the map id and the query must match, so equal queries on different maps stay
			// apart.
			if (mActiveRequest != null &&
				mapId == mActiveRequest.MapId &&
				mActiveRequest.Query == queryId)
			{
				mActiveRequest = null;

				OldLeaderboardResponse items = null;
				for (int i = mQueryQueue.Count - 1; i >= 0; --i)
				{
					var request = mQueryQueue[i];
					if (request.MapId == mapId &&
						request.Query == queryId)
					{
						mQueryQueue.RemoveAt(i);
						if (request.OldCallback != null)
						{
							if (items == null)
							{
								items = new OldPlayerLeaderboardResponse(tokens);
							}
							request.OldCallback.Process(items);
						}
					}
				}

				SendNextQuery();
			}
		}

		public void ResponseOnAllianceLeaderboardData(string queryId, int totalNumRows, string results)
		{
			// Only requests whose MapId equals ALLIANCE_QUERY_ID are answered here.
			if (mActiveRequest != null &&
				mActiveRequest.MapId == ALLIANCE_QUERY_ID &&
				mActiveRequest.Query == queryId)
			{
				mActiveRequest = null;

				OldLeaderboardResponse items = null;
				for (int i = mQueryQueue.Count - 1; i >= 0; --i)
				{
					var request = mQueryQueue[i];
					if (request.MapId == ALLIANCE_QUERY_ID &&
						request.Query == queryId)
					{
						mQueryQueue.RemoveAt(i);
						if (request.OldCallback != null)
						{
							if (items == null)
							{
								items = new AllianceLeaderboardResponse(queryId, totalNumRows, results);
							}
							request.OldCallback.Process(items);
						}
					}
				}

				SendNextQuery();
			}
		}

		/// <summary>
		/// Removes the first queued entry that is this same object. If it is the active request,
		/// mActiveRequest stays set, so the queue still waits for its reply before sending the next
		/// query.
		/// </summary>
		public void CancelRequest(LeaderboardRequest request)
		{
			if (request == null) return;
			request.ClearCallback();

			int count = mQueryQueue.Count;
			for (int i = 0; i < count; ++i)
			{
				if (mQueryQueue[i] == request)
				{
					mQueryQueue.RemoveAt(i);
					break;
				}
			}
		}

		/// <summary>
		/// For example, ranks 1 to 50 give all:&lt;USER_ID&gt;:1:50.
		/// </summary>
		public PlayerLeaderboardRequest RequestLeaderboard(int mapId, int from, int to, Call<OldLeaderboardResponse> callback)
		{
			//  Query: all:[UserId]:[StartRank]:[EndRank]
			var query = StringUtil.EmptyStringBuilder.Append("all:")
									.Append(Config.Inst.USER_ID).Append(':')
									.Append(from).Append(':')
									.Append(to).ToString();

			return QueryPlayerLeaderboard(mapId, query, callback);
		}

		public PlayerLeaderboardRequest RequestTargetsLeaderboard(int mapId, int from, int to, Call<OldLeaderboardResponse> callback)
		{
			// The level is part of the query text, so requests made at different levels are not
			// merged.
			var level = RootView.Inst.PlayerLevel;

			//  Query: ta:[UserId]:[Level]:[StartRank]:[EndRank]
			var query = StringUtil.EmptyStringBuilder.Append("ta:")
									.Append(Config.Inst.USER_ID).Append(':')
									.Append(level).Append(':')
									.Append(from).Append(':')
									.Append(to).ToString();

			return QueryPlayerLeaderboard(mapId, query, callback);
		}

		public PlayerLeaderboardRequest RequestLeaderboardByPlayer(int mapId, string playerId, int numRows, Call<OldLeaderboardResponse> callback)
		{
			// Query: pl:[Player]:[Rows]
			var query = StringUtil.EmptyStringBuilder.Append("pl:")
									.Append(playerId).Append(':')
									.Append(numRows).ToString();

			return QueryPlayerLeaderboard(mapId, query, callback);
		}

		public AllianceLeaderboardRequest RequestAllianceLeaderboard(int fromRank, int toRank, Call<OldLeaderboardResponse> callback)
		{
			// Converts 1-based inclusive ranks to a 0-based start and a count: ranks 11 to 20 give
			// fromIndex 10, numItems 10 and query id L10-10.
			var fromIndex = fromRank - 1;
			var numItems = toRank - fromIndex;

			//	QueryId: L[FromIndex]-[LengthOfResponse]
			var queryId = StringUtil.EmptyStringBuilder.Append('L').Append(fromIndex).Append('-').Append(numItems).ToString();
			var query = AllianceMessage.AllianceClient2BaseLeaderBoard(fromIndex, numItems).ToString();

			return QueryAllianceLeaderboard(queryId, query, callback);
		}

		public AllianceLeaderboardRequest RequestAllianceLeaderboardByAlliance(string allianceId, int numRows, Call<OldLeaderboardResponse> callback)
		{
			// allianceId appears only in the query id used to match the reply, not in the command
			// that is sent.
			var queryId = StringUtil.EmptyStringBuilder.Append('A').Append(allianceId).Append('-').Append(numRows).ToString();
			var query = AllianceMessage.AllianceClient2BaseFindLeaderBoard(numRows).ToString();

			return QueryAllianceLeaderboard(queryId, query, callback);
		}

		public HydraLeaderboardRequest RequestCWLeaderboardRange(string sectorWarId, int fromIndex, int length, Call<ILeaderboardResponse> callback)
		{
			//  Query: [QueryType=range]:[UserId]:[StartIndex]:[RowsPerResponse]
			var query = StringUtil.EmptyStringBuilder.Append("range:")
									.Append(Config.Inst.USER_ID).Append(':')
									.Append(fromIndex).Append(':')
									.Append(length).ToString();
			// sectorWarId becomes the request's QueryId, which the reply's tokens[1] must equal.
			return QueryHydraLeaderboard(sectorWarId, query, callback);
		}

		public HydraLeaderboardRequest RequestCWLeaderboardId(string sectorWarId, string rowId, Call<ILeaderboardResponse> callback)
		{
			//  Query: [QueryType=id]:[PlayerId]:[RowId]:[Forward=1,Reverse=-1]
			var query = StringUtil.EmptyStringBuilder.Append("id:")
									.Append(Config.Inst.USER_ID).Append(':')
									.Append(rowId).Append(":1").ToString();
			return QueryHydraLeaderboard(sectorWarId, query, callback);
		}

		/// <summary>
		/// Sends the queue head without removing it; the request leaves the queue when its reply is
		/// handled.
		/// </summary>
		private void SendNextQuery()
		{
			if (!mConnected)
				return;

			if (mActiveRequest == null &&
				mQueryQueue.Count > 0)
			{
				mActiveRequest = mQueryQueue[0];
				mActiveRequest.SendQuery();
			}
		}

		/// <summary>
		/// While disconnected nothing is queued and null is returned; otherwise the request goes to
		/// the tail and is sent at once only if nothing is active.
		/// </summary>
		private PlayerLeaderboardRequest QueryPlayerLeaderboard(int mapId, string query, Call<OldLeaderboardResponse> callback)
		{
			if (mConnected)
			{
				var request = new PlayerLeaderboardRequest(mComms, mapId, query, callback);
				mQueryQueue.Add(request);
				if (mActiveRequest == null)
				{
					SendNextQuery();
				}
				return request;
			}
			return null;
		}

		private AllianceLeaderboardRequest QueryAllianceLeaderboard(string queryId, string command, Call<OldLeaderboardResponse> callback)
		{
			if (mConnected)
			{
				var request = new AllianceLeaderboardRequest(queryId, command, callback);
				mQueryQueue.Add(request);
				if (mActiveRequest == null)
				{
					SendNextQuery();
				}
				return request;
			}
			return null;
		}

		private HydraLeaderboardRequest QueryHydraLeaderboard(string queryId, string query, Call<ILeaderboardResponse> callback)
		{
			if (mConnected)
			{
				var request = new HydraLeaderboardRequest(queryId, query, callback);
				mQueryQueue.Add(request);
				if (mActiveRequest == null)
				{
					SendNextQuery();
				}
				return request;
			}
			return null;
		}
	}
}
