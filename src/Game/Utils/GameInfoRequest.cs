/*
 * Base for a pending game-info query: it holds the request id, query text, callback and response
 * object, and owns one scheduled timeout. A subclass sends the query and calls StartTimeout; if
 * the timeout fires first, the request takes itself out of GameInfoRequestManager.
 */
using Lib.Core;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Event;
using Game.Comms.Hydra;
using Game.Entity;
using System;

namespace Game.Utils
{
    public abstract class GameInfoRequest : SyviTia, IDisposable
    {
        public static int INFO_REQUEST_TIMEOUT = 30;
        public int Id { get; private set; }
        public string Query { get; private set; }
        public Call<IGameInfoResponse> Callback { get; private set; }
        public IGameInfoResponse Response { get; set; }
        protected ScheduledCall mTimeout;

        protected GameInfoRequest(int id, string query, Call<IGameInfoResponse> callback, IGameInfoResponse response)
        {
            Id = id;
            Query = query;
            Callback = callback;
            Response = response;
        }

        public abstract void SendQuery();

        public void Dispose()
        {
            Scheduler.Inst.SafeUnregisterAndDispose(ref mTimeout);
        }

        protected void StartTimeout()
        {
            mTimeout = new ScheduledCall(Call.Make(OnTimeout), INFO_REQUEST_TIMEOUT);
            Scheduler.Inst.Register(mTimeout);
        }

        public void OnTimeout()
        {
            // Cleared before removal, so the Dispose reached through RemoveRequest finds no
            // timeout left to unregister.
            mTimeout = null;
            GameInfoRequestManager.Inst.RemoveRequest(this);
        }
    }
}
