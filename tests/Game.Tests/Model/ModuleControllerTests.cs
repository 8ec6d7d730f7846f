/*
 * Checks a module's timed activities as driven by base lines and scheduler ticks: upgrade, repair,
 * refund and help. It also checks that an upgrade fills the build queue and that the upgrade
 * completion message moves the module to its next type. Tallying equipped components is covered
 * too. In the activity lines used here, the fourth field is the fraction done, the fifth the full
 * duration and the sixth a paused flag.
 */
using Game.Controllers.Base;
using Game.Entity;
using Lib.Engine.GameData;
using static Game.Tests.Model.ModelWorld;

namespace Game.Tests.Model;

public class ModuleControllerTests
{
    /// <summary>
    /// Each test starts a fresh model where LabA upgrades to LabB and places module 101 of type
    /// LabA.
    /// </summary>
    static ModuleController NewModule()
    {
        StartModel();
        Type("LabB", "Module", ("name", "Lab B"), ("level", 2));
        Type("LabA", "Module", ("name", "Lab A"), ("level", 1), ("upgradesTo", ">!/objects.LabB"));
        Base("t,101,LabA");
        return RootView.Inst.BaseControl.FindObj<ModuleController>("101");
    }

    [Fact]
    public void UpgradeTimerRunsInTheBuildQueueAndCompletionMovesToTheNextType()
    {
        var lab = NewModule();
        bool upgraded = false;
        lab.OnUpgraded += () => upgraded = true;

        // A 60 s upgrade with nothing done. The module's type and id go into the build queue, and
        // it becomes the current build module.
        Base("a,101,upgrade,0,60,0");
        Assert.Equal("upgrade", lab.GetCurrentStateTag());
        Assert.Equal("LabA", Context.Root["buildqueues.build.type"]);
        Assert.Equal("101", Context.Root["buildqueues.build.buildingId"]);
        Assert.Same(lab, RootView.Inst.BaseControl.GetCurrentBuildingModule("build"));

        // After 20 s, 60 − 20 = 40 s remain, and the queue shows the same.
        Tick(20f);
        Assert.Equal(40f, (float)lab.CurrentContext["upgrade.rem"]);
        Assert.Equal(40f, (float)Context.Root["buildqueues.build.build.rem"]);

        // 41 more seconds pass the end, so the module goes idle and the queue's type returns to
        // none.
        Tick(41f);
        Assert.Equal("idle", lab.GetCurrentStateTag());
        Assert.Equal("none", Context.Root["buildqueues.build.type"]);

        // Completion naming the current type LabA moves the module to LabB, the last level.
        Base("v,101,uc,LabA");
        Assert.True(upgraded);
        Assert.Equal("Lab B", lab.CurrentContext["type.name"]);
        Assert.True(lab.IsMaxLevel);
    }

    [Fact]
    public void RefundTimerCountsDownAndExpires()
    {
        var lab = NewModule();
        ModuleController expired = null;
        lab.OnRefundExpired += m => expired = m;

        // 100 s with 0.25 done leaves 100 × (1 − 0.25) = 75 s.
        Base("rf,101,100,0.25");
        Assert.Equal(75f, lab.GetRefundRemainingTime());
        Tick(50f);
        Assert.Equal(25f, (float)lab.CurrentContext["refundTimer.rem"]);
        // 30 s more passes the remaining 25 s: OnRefundExpired fires, and the remaining time reads
        // 0 rather than going negative.
        Tick(30f);
        Assert.Same(lab, expired);
        Assert.Equal(0f, lab.GetRefundRemainingTime());
    }

    [Fact]
    public void UrgentStatesTakeFocusAndServerTimerControlsApply()
    {
        var lab = NewModule();
        // Half of 100 s done leaves 50 s.
        Base("a,101,upgrade,0.5,100,0");
        Assert.Equal(50f, (float)lab.CurrentContext["upgrade.rem"]);

        // Repair outranks the upgrade; cancelling it hands focus back.
        Base("a,101,repair,0,30,0");
        Assert.Equal("repair", lab.GetCurrentStateTag());
        // activeProcess holds a reference string to the focused activity's context.
        Assert.Equal(">!/" + lab.FullContextStr + ".repair", lab.CurrentContext.GetRawValue("activeProcess"));
        Base("ac,101,repair");
        Assert.Equal("upgrade", lab.GetCurrentStateTag());

        // Paused timers stand still; a refresh that claims completion is refused.
        Base("a,101,upgrade,0.5,100,1");
        // The paused flag in the sixth field shows as paused = 1, and 20 s of ticks leave 50 s.
        Assert.Equal(1, lab.CurrentContext["upgrade.paused"]);
        Tick(20f);
        Assert.Equal(50f, (float)lab.CurrentContext["upgrade.rem"]);
        // A fraction of 1 would mean done, yet the upgrade stays the current state.
        Base("a,101,upgrade,1,100,0");
        Assert.Equal("upgrade", lab.GetCurrentStateTag());

        // Sets the upgrade's helped count to 3 and helpTime to 120.
        Base("h,101,upgrade,3,120");
        Assert.Equal(3, lab.CurrentContext["upgrade.helped"]);
        Assert.Equal(120, lab.CurrentContext["upgrade.helpTime"]);

        // Acceleration finishes the activity at once.
        Base("aa,101,upgrade");
        Assert.Equal("idle", lab.GetCurrentStateTag());
        Assert.Equal("none", Context.Root["buildqueues.build.type"]);

        // A stale completion for another type leaves the module alone.
        Base("v,101,uc,LabZ");
        Assert.Equal("Lab A", lab.CurrentContext["type.name"]);
    }

    [Fact]
    public void EquipmentTallyFollowsEachEquip()
    {
        var lab = NewModule();
        Type("Gem", "Component");
        Type("Laser", "Component");
        Base("t,201,Gem");
        Base("t,202,Laser");

        Base("e,101,s0,201");
        // One Gem in slot s0 tallies as Gem: 1.
        Assert.Equal(new Dictionary<string, int> { ["Gem"] = 1 }, lab.CreateEquipmentTally());
        // Replacing the slot's component and filling another both show in the next tally.
        Base("e,101,s0,202");
        Base("e,101,s1,201");
        Assert.Equal(new Dictionary<string, int> { ["Laser"] = 1, ["Gem"] = 1 }, lab.CreateEquipmentTally());
    }
}
