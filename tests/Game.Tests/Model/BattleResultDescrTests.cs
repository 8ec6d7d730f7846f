/*
 * Checks how a battle report parsed from JSON is read back. The player whose id matches the
 * configured one is the local result, and an AI player takes its name from the theme table. The
 * MVP flag is recomputed per side. A health of -1 is written to the context as the mean health of
 * that player's ships or base modules.
 */
using Game.Descriptor;
using Lib.Engine.GameData;

namespace Game.Tests.Model;

public class BattleResultDescrTests
{
    [Fact]
    public void ReportJsonGivesTheLocalResultNpcNamesAndOneMvpPerSharedSide()
    {
        Context.Init();
        // The third player has avatarId 3, so it is expected to show this name instead of the VEGA
        // name from its JSON.
        Context.Root["themes.npc.3.name"] = "Raider Chief";
        // Id 1001 is the local player, so GetLocalPlayerResult must return its scoreDelta of 12.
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
        // The JSON mvp on Me is not kept. On side 0 Ally holds it, with contribution 9 over 5, and
        // the lone side-1 player gets none despite its 40.
        Assert.Equal(new[] { 0, 1, 0 }, report.players.Select(p => p.mvp));
        Assert.Equal(2, report.MaxPlayersOnSide);
        Assert.True(report.HasAI);
        Assert.Equal("raid1", report.GetAITemplate);
    }

    [Fact]
    public void HealthOfMinusOneIsAveragedOverShipsOrModules()
    {
        Context.Init();
        Config.Inst.SetPlayerId("1001");
        const string json = "{\"v\":8,\"players\":["
            + "{\"playerName\":\"Me\",\"id\":1001,\"side\":0,\"health\":-1,\"ships\":[{\"i\":\"s1\",\"h\":40},{\"i\":\"s2\",\"h\":60}]},"
            + "{\"playerName\":\"Foe\",\"id\":2002,\"side\":1,\"health\":-1,\"base\":[{\"i\":\"m1\",\"h\":20},{\"i\":\"m2\",\"h\":80},{\"i\":\"m3\",\"h\":50}]}]}";

        // Ships 40 and 60 average to 50, and modules 20, 80 and 50 give 150 / 3 = 50. The local
        // player goes under playerTeam and the other under enemyTeam.
        BattleResultDescr.LoadFromJSON(json, "b2").WriteToContext("battle", Context.Root.Get("battle"), null);
        Assert.Equal(50, Context.Root.GetValueOrElse("battle.playerTeam.players.0.health", 0));
        Assert.Equal(50, Context.Root.GetValueOrElse("battle.enemyTeam.players.0.health", 0));
    }
}
