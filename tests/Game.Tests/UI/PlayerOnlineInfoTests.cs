using Game.Utils;
using Lib.Engine.GameData;

namespace Game.Tests.UI;

/// <summary>
/// A friend's online reply, as the friends list writes it into the friend's context: the status
/// becomes "online", and the VIP rank points at its row of the VIP table.
/// </summary>
public class PlayerOnlineInfoTests
{
    [Fact]
    public void OnlineReplyWritesTheStatusAndTheVIPRow()
    {
        Context.Init();
        try
        {
            Context.Root["instances.base.VIP.table.5.rank"] = 5;
            var reply = new GameInfoResponse<PlayerOnlineGameInfo>();
            reply.Load(new[] { "rsp", "true", "", "{\"77\":{\"status\":\"true\",\"playerVIPRank\":\"5\"}}" });
            Context friend = Context.Root.Get("friends.77");

            Assert.True(reply.WriteToContext("77", friend));
            Assert.Equal("1", friend["online"]);
            Assert.Equal(5, Context.Root["friends.77.playerVIPRank.rank"]);
        }
        finally
        {
            Context.Init();
        }
    }
}
