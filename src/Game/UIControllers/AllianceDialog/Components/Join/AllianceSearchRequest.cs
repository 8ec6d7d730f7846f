/*
 * Holds one queued alliance search. It carries the key that AllianceSearchRequestManager matches
 * replies against, the command text that Send passes to BaseComms.SendAllianceCommand, and the
 * callback for the parsed reply. ClearCallback blanks the callback, so the manager skips this
 * request when the reply arrives.
 */
using Game.Entity;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Core.Utils;

namespace Game.UIControllers.AllianceDialog.Components.Join
{
    public class AllianceSearchRequest
        : Lib.Core.SyviTia
    {
        private static Logger log = Log.GetLoggerForClass(typeof(AllianceSearchRequest));

        public string SearchKey { get; private set; }
        public string Command { get; private set; }
        public Call<AllianceSearchResponse> Callback { get; private set; }

        public AllianceSearchRequest(string searchKey, string command, Call<AllianceSearchResponse> callback)
        {
            SearchKey = searchKey;
            Command = command;
            Callback = callback;
        }

        public void Send()
        {
            Singleton<RootView>.Inst.BaseComms.SendAllianceCommand(Command);
        }

        public void ClearCallback()
        {
            Callback = null;
        }
    }
}
