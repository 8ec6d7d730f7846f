using Game.Descriptor;
using Lib.Engine.GameData;

namespace Game.Tests.Model;

public class BattleResultDescrTests
{
    [Fact]
    public void ReportJsonGivesTheLocalResultNpcNamesAndOneMvpPerSharedSide()
    {
        Context.Init();
        Context.Root["themes.npc.3.name"] = "Raider Chief";
        Config.Inst.SetPlayerId("1001");
        const string json = "{\"v\":8,\"r\":\"rp9\",\"players\":["
            + "{\"playerName\":\"Me\",\"id\":1001,\"side\":0,\"contribution\":5,\"scoreDelta\":12,\"mvp\":1},"
            + "{\"playerName\":\"Ally\",\"id\":1002,\"side\":0,\"contribution\":9},"
            + "{\"playerName\":\"VEGA\",\"id\":7,\"avatarId\":3,\"side\":1,\"contribution\":40,\"templateId\":\"raid1\"}]}";

        var report = BattleResultDescr.LoadFromJSON(json, "b1");
        Assert.Equal("b1", report.BattleID);
        Assert.Equal("rp9", report.replayId);
        Assert.Equal(12, report.GetLocalPlayerResult().scoreDelta);
        Assert.Equal("Raider Chief", report.players[2].playerName);
        Assert.Equal(new[] { 0, 1, 0 }, report.players.Select(p => p.mvp));
        Assert.Equal(2, report.MaxPlayersOnSide);
        Assert.True(report.HasAI);
        Assert.Equal("raid1", report.GetAITemplate);
    }
}
