/*
 * Checks that the leaderboard manager keeps one query in flight. A reply is matched to its query
 * text, then parsed into rows for the caller. Only after that does the held query go out.
 */
using Game.Entity;
using Game.Leaderboard;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.GameData;

namespace Game.Tests.Model;

public class LeaderboardTests
{
    /// <summary>Plays the sector connection's side: records the queries the manager sends.</summary>
    sealed class SentQueries : ILeaderboardComms
    {
        /// <summary>
        /// Each request is recorded as the map id, a space, then the query.
        /// </summary>
        public readonly List<string> Sent = new List<string>();
        public void RequestLeaderBoard(int mapId, string query) => Sent.Add(mapId + " " + query);
    }

    [Fact]
    public void OneQueryInFlightAndTheMetaReplyIsParsedForItsCaller()
    {
        Context.Init();
        Singleton<LeaderboardRequestManager>.RecreateSingleton();
        Config.Inst.SetPlayerId("u1");
        var comms = new SentQueries();
        LeaderboardRequestManager.Inst.Init(comms);
        OldLeaderboardResponse first = null, second = null;

        LeaderboardRequestManager.Inst.RequestLeaderboard(1650, 1, 2, Call<OldLeaderboardResponse>.Make(r => first = r));
        // Sent while the first query is unanswered, so it is held back and only one query goes
        // out.
        LeaderboardRequestManager.Inst.RequestLeaderboardByPlayer(1650, "u1", 5, Call<OldLeaderboardResponse>.Make(r => second = r));
        Assert.Equal(new[] { "1650 all:u1:1:2" }, comms.Sent);

        // A reply to another query is not this request's.
        RootView.Inst.DispatchMeta("lbrd,1650,pl:u9:5,0".Split(','), 1650);
        Assert.Null(first);
        // Matches query all:u1:1:2, with a total of 120 and two semicolon-separated rows. Vex's
        // row is expected as &#91;ABC&#93;Vex, with a rank delta of -2.
        RootView.Inst.DispatchMeta("lbrd,1650,all:u1:1:2,120,u7;Vex;12;1651;900;3:ABC;0;1;-2;0;;,u1;Me;9;1650;700;0;60;2;1;1;gold".Split(','), 1650);
        var rows = Assert.IsType<OldPlayerLeaderboardResponse>(first).Rows;
        Assert.Equal(120, first.TotalNumRows);
        Assert.Equal("&#91;ABC&#93;Vex", rows[0].PlayerName);
        Assert.Equal(-2, rows[0].PlayerRankDelta);
        // u1 is the second row, index 1.
        Assert.Equal(1, first.FindUser("u1"));
        var row = Context.Root.Get("lb.me");
        // Row 1 is the configured player u1, so isPlayer comes out as 1.
        first.WriteToContext(1, row);
        Assert.Equal(1, row["isPlayer"]);
        Assert.Equal(1, row["isProtected"]);
        // The held query goes out as pl:u1:5 only after the first reply. Its reply never comes, so
        // second stays null.
        Assert.Equal(new[] { "1650 all:u1:1:2", "1650 pl:u1:5" }, comms.Sent);
        Assert.Null(second);
    }
}
