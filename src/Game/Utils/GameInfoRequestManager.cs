/*
 * Tracks outstanding game-info queries by numeric id and routes Hydra replies back to them.
 * RequestGameInfo builds the line "<id> <command> <fields> <ids>", stores a HydraGameInfoRequest
 * under that id and sends it. DispatchGameInfo reads the id from each reply and loads the reply
 * into that request's response object. Once the response reports its last part, it runs the
 * callback and removes the request. A request also leaves the table through its own timeout.
 * DispatchOnlineStatus separately parses a JSON status map and raises OnOnlineStatusChange once
 * per entry.
 */
using System;
using Lib.Core;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Core.Utils;
using MiniJSON;
using Game.Comms.Hydra;
using Game.Entity;
using System.Collections.Generic;

namespace Game.Utils
{
    public class GameInfoRequestManager : Singleton<GameInfoRequestManager>
    {
        private static Logger log = Lib.Core.Logging.Log.GetLoggerForClass(typeof(GameInfoRequestManager));
        /// <summary>
        /// Static, so ids keep rising across manager instances; QueryId returns the current value
        /// and then increments it.
        /// </summary>
        private static int mQueryId = 0;
        private const string PLAYER_INFO_COMMAND = "pi";

        //hydra fields
        public const string PLAYER_NAME = "playerName";
        public const string META_ID = "metaId";
        public const string PLAYER_RATING_SCORE = "playerRatingScore";
        public const string PLAYER_LEVEL = "playerLevel";
        public const string PLAYER_VIP_RANK = "playerVIPRank";
        public const string ALLIANCE_ID = "allianceId";
        public const string ALLIANCE_TAG = "allianceTag";
        public const string ALLIANCE_NAME = "allianceName";
        public const string ONLINE_STATUS = "status";
        public const string LAST_SEEN = "playerLastSeen";

        public static event Action<string, bool> OnOnlineStatusChange;

        private Dictionary<int, GameInfoRequest> mQueryQueue = new Dictionary<int, GameInfoRequest>();

        public int QueryId { get { return mQueryId++;}}

        public override void Dispose()
        {
            base.Dispose();
            foreach(var query in mQueryQueue)
            {
                query.Value.Dispose();
            }
            mQueryQueue.Clear();
        }

        public void RequestGameInfo(string ids, string fields, Call<IGameInfoResponse> callback,  IGameInfoResponse response)
        {
            HydraGatewayConnection hydraComms = RootView.Inst.HydraComms;
            if (Disposable.IsNullOrDisposed(hydraComms))
            {
                log.Remote("ERROR.GameInfoRequester.RequestGameInfo", "Cannot supply game info from Hydra");
                return;
            }

            // Empty ids or fields send nothing, so the callback is never called.
            if(!string.IsNullOrEmpty(ids) && !string.IsNullOrEmpty(fields))
            {
                int queryId = QueryId;
                // Example: id 7, fields "playerName" and ids "123" give the line "7 pi playerName
                // 123".
                string query = StringUtil.EmptyStringBuilder.Append(queryId.ToString()).Append(' ').Append(PLAYER_INFO_COMMAND).Append(' ').Append(fields).Append(' ').Append(ids).ToString();
                HydraGameInfoRequest request = new HydraGameInfoRequest(queryId, query, callback, response);
                // The indexer replaces any entry already stored under the same id.
                mQueryQueue[queryId] = request;
                request.SendQuery();
            }

        }

        /// <summary>
        /// Same as the overload above, except the service word replaces the fixed "pi" command.
        /// </summary>
        public void RequestGameInfo(string ids, string fields, string service, Call<IGameInfoResponse> callback, IGameInfoResponse response)
        {
            HydraGatewayConnection hydraComms = RootView.Inst.HydraComms;
            if (Disposable.IsNullOrDisposed(hydraComms))
            {
                log.Remote("ERROR.GameInfoRequester.RequestGameInfo", "Cannot supply game info from Hydra");
                return;
            }

            if(!string.IsNullOrEmpty(ids) && !string.IsNullOrEmpty(fields))
            {
                int queryId = QueryId;
                string query = StringUtil.EmptyStringBuilder.Append(queryId.ToString()).Append(' ').Append(service).Append(' ').Append(fields).Append(' ').Append(ids).ToString();
                HydraGameInfoRequest request = new HydraGameInfoRequest(queryId, query, callback, response);
                mQueryQueue[queryId] = request;
                request.SendQuery();
            }
        }

        public void RemoveRequest(GameInfoRequest request)
        {
            GameInfoRequest outRequest;
            if(mQueryQueue.TryGetValue(request.Id, out outRequest))
            {
                mQueryQueue.Remove(request.Id);
            }
            outRequest.Dispose();
        }

        public void DispatchGameInfo(string command)
        {
            log.Trace("Dispatch GameInfo : " + command);
            // Splits into at most four parts, so everything after the third space stays in the
            // last element; "7 pi x y z" gives "7", "pi", "x", "y z".
            string[] resultString = command.Split(new char[] { ' ' }, 4); // queryId subservice_id result1[result2] ipSubResult
            int queryId;
            // A reply whose first word isn't an integer is dropped without a log.
            if(int.TryParse(resultString[0], out queryId))
            {
                GameInfoRequest request;
                if(mQueryQueue.TryGetValue(queryId, out request))
                {
                    // This is used if the response type contains structured data
                    request.Response.Load(resultString);
                    // The request stays registered across replies until its response reports
                    // LastPart, so several replies can arrive for one id.
                    if(request.Response.LastPart)
                    {
                        request.Callback.Process(request.Response);
                        RemoveRequest(request);
                    }
                }
                else
                {
                    log.Warn("GameInfoRequester.DispatchGameInfo", "Response recieved for unknown request ID: ", queryId);
                }
            }
        }

        public void DispatchOnlineStatus(string command)
        {
            log.Trace("Dispatch Online Status : " + command);

            // With no subscribers the command isn't parsed at all.
            if (OnOnlineStatusChange == null)
            {
                return;
            }

            // Splits on every space, so the JSON in the second word must contain no spaces. Each
            // map value must hold a "status" entry, and only the text "true" counts as online.
            string[] args = command.Split(new char[] { ' ' });
            var json = Json.Deserialize(args[1]) as Dictionary<string, object>;

            foreach (var kvp in json)
            {
                string status = (kvp.Value as Dictionary<string, object>)[ONLINE_STATUS].ToString();
                OnOnlineStatusChange(kvp.Key, status == "true" ? true : false);
            }
        }

        public Call<IGameInfoResponse> CreateResponseCallback(Delegate<IGameInfoResponse> func)
        {
            return Call<IGameInfoResponse>.Make(func);
        }
    }
}
