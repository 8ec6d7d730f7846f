/*
 * Checks a timed encounter's countdowns as the scheduler ticks. First the event starts, then it
 * completes, then the shop closes and the encounter is disposed. The results query waits for its
 * delay. A shop close time of 0 removes the encounter before any countdown runs.
 */
using Game.Controllers.Base;
using Game.Entity;
using static Game.Tests.Model.ModelWorld;

namespace Game.Tests.Model;

public class TimedEncounterTests
{
    [Fact]
    public void EventTimesRunStartEventAndShopCloseInTurn()
    {
        StartModel();
        Type("Invasion", "BaseEncounterEvent");
        Base("t,50,Invasion");
        var bc = RootView.Inst.BaseControl;
        var ev = bc.FindObj<BaseEncounterEventController>("50");
        bool closed = false;
        bc.OnShopClosed += (e, b) => closed = e == ev;

        // start 100 s, event 400 s, shop 500 s, announce now, notification 50 s
        Base("v,50,et,100,x,400,500,0,50");
        // The last field, 50, is the notification offset.
        Assert.Equal(50f, ev.CurrentContext["notifOffset"]);
        Assert.False(ev.IsActive);
        Assert.Null(bc.FindActiveTimedEncounter<BaseEncounterEventController>());
        // 101 s passes the 100 s start, leaving 400 − 101 = 299 s of event.
        Tick(101f);
        Assert.True(ev.IsActive);
        Assert.Same(ev, bc.FindActiveTimedEncounter<BaseEncounterEventController>());
        Assert.Equal(299f, (float)ev.CurrentContext["eventTimer.rem"]);
        // At 401 s the event has ended, but the encounter stays active until the shop closes at
        // 500 s.
        Tick(300f);
        Assert.True(ev.EventCompleted);
        Assert.True(ev.IsActive);
        // At 501 s the shop closes. OnShopClosed fires for this encounter, and it is disposed and
        // removed.
        Tick(100f);
        Assert.True(closed);
        Assert.True(ev.IsDisposed);
        Assert.Null(bc.FindObj("50"));
    }

    [Fact]
    public void QueryDelayCompletesAndAShopAlreadyClosedStartsNoTimers()
    {
        StartModel();
        Type("Invasion", "BaseEncounterEvent");
        Base("t,50,Invasion");
        Base("t,51,Invasion");
        var bc = RootView.Inst.BaseControl;
        var ev = bc.FindObj<BaseEncounterEventController>("50");
        var closed = bc.FindObj<BaseEncounterEventController>("51");
        var started = new List<TimedEncounter>();
        bc.OnEventStarted += (e, b) => started.Add(e);

        // The results are queried 50 s after the event's end.
        Prop("50", "finalQueryDelay", 450f);
        Base("v,50,et,100,x,400,500,0,50");
        // At 420 s the event, which ended at 400 s, is complete, but the 450 s query time is not
        // reached.
        Tick(420f);
        Assert.True(ev.EventCompleted);
        Assert.False(ev.IsQueryDelayComplete);
        // 451 s passes the query time.
        Tick(31f);
        Assert.True(ev.IsQueryDelayComplete);

        // A shop close time of 0 ends the encounter at once; its later countdowns never run.
        Base("v,51,et,100,x,400,0,0,50");
        Assert.True(closed.IsDisposed);
        // Even past the 100 s start, no event start is raised for the disposed encounter.
        Tick(101f);
        Assert.DoesNotContain(closed, started);
    }
}
