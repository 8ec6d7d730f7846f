/*
 * Merges concurrent player-info requests so that each player id has at most one query in flight,
 * then hands the single reply to every callback waiting for that id. mPendingRequests keeps every
 * callback in arrival order, and mCurrentActiveQueries records the ids already sent.
 * OnPlayerInfoResponse is expected to receive the reply for a query that RequestInfo sent.
 */
using System;
using System.Collections.Generic;

using Lib.Core;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Core.Utils;

using Lib.Engine.Utils;
using Game.Entity;

namespace Game
{
	public sealed class PlayerInfoQueryManager : SyviTia
	{
		private static Logger log = Log.GetLoggerForClass(typeof(PlayerInfoQueryManager));

		private List<PendingRequest> mPendingRequests = new List<PendingRequest>();
		private List<String> mCurrentActiveQueries = new List<string>();

		public void RequestInfo(string playerId, Call<PlayerInfoQueryResponse> callback)
		{
			var comms = Singleton<RootView>.Inst.BaseComms;

			// When the game is not connected the request is dropped: the callback is not stored
			// and will never be called.
			if(Disposable.IsNullOrDisposed(comms) || !comms.Connected)
			{
				log.Remote("ERROR.PlayerInfoQueryManager.RequestInfo", "Cannot supply player info until game is connected");
				return;
			}

			mPendingRequests.Add(new PendingRequest { PlayerId = playerId, Callback = callback});

			// Is this in the active request queue
			if(mCurrentActiveQueries.Contains(playerId))
			{
				// A second request for the same id only adds its callback, which the query already
				// sent will answer.
				return;
			}

			// Not in the active request queue so add it
			mCurrentActiveQueries.Add(playerId);

			comms.InfoQuery(playerId, "player");
		}

		public void OnPlayerInfoResponse(string playerId, string data)
		{
			log.Info("Processing player info response. PlayerId: ", playerId, ", Data: ", data);

			// The id is cleared before the callbacks run, so a later RequestInfo for it sends a
			// fresh query.
			mCurrentActiveQueries.Remove(playerId);

			// The reply is deserialized once, and the same result object goes to every matching
			// callback.
			var result = JSONUtils.DeserialiseStr<PlayerInfoQueryResponse>(data);

			for(var i = 0; i < mPendingRequests.Count; ++i)
			{
				if(mPendingRequests[i].PlayerId == playerId)
				{
					// A callback that throws is logged and still removed, and the remaining
					// callbacks still run.
					try
					{
						mPendingRequests[i].Callback.Process(result);
					}
					catch (Exception e)
					{
						log.Remote("CRITICAL.PlayerInfoQueryManager.OnPlayerInfoResponse", "Failed processing player info response. Exception: ", e);
					}

					mPendingRequests.RemoveAt(i);
					// Steps back after RemoveAt so the element that shifted into index i is not
					// skipped.
					--i;
				}
			}
		}

		private struct PendingRequest
		{
			internal string PlayerId;
			internal Call<PlayerInfoQueryResponse> Callback;
		}
	}
}
