/*
 * Once the alliance controller has its first feed events, sends a single request for the full
 * feed, starting from the earliest event received, and sets the shared flag.
 */
using Lib.Core.Utils;
using Lib.Core.Components;
using Lib.Core.Process;
using Lib.Engine.GameData;
using Lib.Engine.Components;

using Game.Controllers;
using Game.Entity;
using Game.UIControllers.Common.Tab;
using Game.Utils;
using Game.Comms.Messages;

class FeedTabContent : TabContent
{
    void Start()
    {
        if (mTab != null)
        {
            mTab.OnTabOpenedEvent += TabOpened;
        }

        AllianceController ac = Singleton<RootView>.Inst.AllianceControl;

        if (!ac.FullFeedRequested && ac.InitialFeedEventsReceived)
        {
            Singleton<RootView>.Inst.BaseComms.
                SendAllianceCommand(AllianceMessage.AllianceClient2BaseRequestFeed(ac.EarliestReceivedEvent));
            // The flag lives on the shared controller, so later instances of this tab do not
            // request the full feed again.
            ac.FullFeedRequested = true;
        }
    }
    protected override void OnTaldevexDestroy()
    {
        mTab.OnTabOpenedEvent -= TabOpened;

        base.OnTaldevexDestroy();
    }

    private void TabOpened(Tab t, bool opened)
    {
    }
}
