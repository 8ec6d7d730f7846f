/*
 * Drives the alliance controller with ModelWorld helpers that feed base and alliance messages and
 * advance time. Alliance data that arrives before the base names its alliance is held. Setting the
 * base's allianceId to that id builds the objects and publishes member totals into Context, and
 * "0" drops them. The other tests check the leader vote timers and the leave countdown after
 * joining.
 */
using Game.Controllers;
using Game.Controllers.Alliance;
using Game.Entity;
using Lib.Core.Utils;
using Lib.Engine.GameData;
using static Game.Tests.Model.ModelWorld;

namespace Game.Tests.Model;

public class AllianceTests
{
    [Fact]
    public void AllianceDataHeldUntilTheBaseNamesTheAllianceThenBuildsMembersAndInfo()
    {
        StartModel();
        Type("BaseAlliance", "BaseAlliance");
        Type("AllianceInfo", null);
        Type("AllianceMember", null);
        Type("AllianceRank", null);
        Config.Inst.SetPlayerId("u1");
        Base("t,5,BaseAlliance");
        var alliance = RootView.Inst.AllianceControl;

        // This is one message for alliance 77: lines that create and fill the info, rank and
        // member objects, ending with hs.
        RootView.Inst.DispatchAlliance("msg 77 t,300,AllianceInfo\nt,310,AllianceRank\ni,310,level,0\nt,311,AllianceRank\ni,311,level,1\n"
            + "t,301,AllianceMember\ns,301,playerId,u1\ns,301,rank,310\ni,301,medals,40\ni,301,level,3\n"
            + "t,302,AllianceMember\ns,302,playerId,u2\ns,302,rank,311\ni,302,medals,90\ni,302,level,6\nhs");
        // No objects exist yet, because the base has not named alliance 77.
        Assert.Null(alliance.FindObj("301"));

        // The member levels are 3 and 6, giving averageLevel "4" and a top level of 6. u2 holds
        // the rank with level 1, so officers is 1. The player's medals, 40, come from u1, the
        // viewer's own member object.
        Prop("5", "allianceId", "77");
        Assert.Equal("77", alliance.AllianceId);
        Assert.True(alliance.FullDataRecieved);
        Assert.IsType<AllianceInfoController>(alliance.FindAllianceInfo());
        Assert.Equal(90, alliance.FindObj<AllianceMemberController>("302").Medals);
        Assert.Equal("4", Context.Root["instances.alliance.info.averageLevel"]);
        Assert.Equal(6, Context.Root["instances.alliance.info.topPlayer.level"]);
        Assert.Equal(1, Context.Root["instances.base.BaseAlliance.current.info.officers"]);
        Assert.Equal(40, Context.Root["instances.alliance.player.medals"]);

        // Leaving ("0") drops the alliance's objects.
        Prop("5", "allianceId", "0");
        Assert.False(alliance.IsInAlliance);
        Assert.Null(alliance.FindObj("301"));
    }

    [Fact]
    public void LeaderVoteFollowsTheLatestLastVoteAndLeavesVoteButtonsOpenUntilTheViewerVotes()
    {
        StartModel();
        Type("BaseAlliance", "BaseAlliance");
        Type("AllianceInfo", null);
        Type("AllianceMember", null);
        Type("AllianceRank", null);
        // These are the lengths of the vote phase (100) and the kick phase (50) that the vote
        // countdowns read.
        Context.Root["global.vars.allianceVoteTime"] = 100;
        Context.Root["global.vars.allianceVoteKickTime"] = 50;
        Config.Inst.SetPlayerId("u1");
        Base("t,5,BaseAlliance");
        var alliance = RootView.Inst.AllianceControl;
        RootView.Inst.DispatchAlliance("msg 77 t,300,AllianceInfo\nt,310,AllianceRank\ni,310,level,0\nt,311,AllianceRank\ni,311,level,1\n"
            + "t,301,AllianceMember\ns,301,playerId,u1\ns,301,rank,311\n"
            + "t,302,AllianceMember\ns,302,playerId,u2\ns,302,rank,310\ni,302,active,0\nhs");
        Prop("5", "allianceId", "77");

        // u2 leads and is inactive; u1 has not voted yet, so both vote buttons are open.
        RootView.Inst.DispatchAlliance("msg 77 i,300,lastVote," + OSTime.GetUTCTime());
        Assert.Equal(AllianceController.KICKING_LEADER_STATUS.VOTING, alliance.LeaderVoteActive);
        Assert.Equal(1, Context.Root["instances.alliance.302.UI.VoteYes"]);
        Assert.Equal(1, Context.Root["instances.alliance.302.UI.VoteNo"]);

        // A cancelled vote's countdown no longer runs on into the kick phase.
        RootView.Inst.DispatchAlliance("msg 77 i,300,lastVote,0");
        Tick(101f);
        Assert.Equal(AllianceController.KICKING_LEADER_STATUS.NONE, alliance.LeaderVoteActive);
    }

    [Fact]
    public void JoiningStartsALeaveCountdownOfTheConfiguredMinutes()
    {
        StartModel();
        // A joinDurationMin of 1 gives a 60 s wait before leaving is possible.
        Type("BaseAlliance", "BaseAlliance", ("joinDurationMin", "1"));
        Base("t,5,BaseAlliance");

        // Joined 15 s ago with a one-minute wait: about 45 s are left.
        Prop("5", "joinTime", (OSTime.GetUTCTimeMilli() - 15000).ToString());
        // The remaining 45 s less 40 ticked leaves about 5 s, and the range allows for time spent
        // between reading the clock and the tick.
        Tick(40f);
        Assert.InRange(Context.Root.GetValueOrElse("instances.base.BaseAlliance.leaveTimer.rem", 0f), 4f, 5f);
    }
}
