using Game.Entity;
using Lib.Engine.GameData;
using static Game.Tests.Model.ModelWorld;

namespace Game.Tests.Model;

public class PeakPlayTests
{
    [Fact]
    public void HiddenActivityRunsItsFullActivePhase()
    {
        StartModel();
        Type("PP", "PeakPlay");
        Base("t,30,PP");
        Base("v,30,ppa,A1");

        // Shown in 70 s, starts in 100 s, ends in 400 s.
        Base("v,30,tm,A1,100,400,30,0");
        Context act = Context.Root.Get("instances.base.PeakPlay.act.A1");
        Tick(70f);
        Tick(30f);
        // Active now, with the whole 300 s still to run.
        Tick(250f);
        Assert.Equal(50f, (float)act["timer.rem"], 0.01f);
    }
}
