/*
 * Game-info request sent over the Hydra connection. SendQuery arms the base timeout before it
 * hands the query line to the Hydra command sender.
 */
using Lib.Core.Logging;
using Game.Comms.Hydra;
using Game.Entity;

namespace Game.Utils
{
    public class HydraGameInfoRequest : GameInfoRequest
    {
        private static Logger log = Lib.Core.Logging.Log.GetLoggerForClass(typeof(HydraGameInfoRequest));

        public HydraGameInfoRequest(int id, string query, Lib.Core.Process.Call<IGameInfoResponse> callback, IGameInfoResponse response) : base(id, query, callback, response) { }

        public override void SendQuery()
        {
            StartTimeout();
            RootView.Inst.HydraComms.SendGameInfoCommand(this.Query);
        }
    }
}
