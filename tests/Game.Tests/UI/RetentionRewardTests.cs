using Game.Tests.LibCore;
using Lib.Core.Data;
using Lib.Engine.GameData;

namespace Game.Tests.UI;

/// <summary>
/// A retention reward in the game data: GameState makes it a reward object, which points at the
/// ship or box that its raw entries name.
/// </summary>
public class RetentionRewardTests
{
    [Fact]
    public void RewardPointsAtItsShipAndItsBox()
    {
        using var data = new LocalData();
        Context.Init();
        data.Res.Write("data/descriptors/gamedata/gamedata_.bytes", LocalData.Pack(("gamedata/objects.txt", "{\"root\":{\"objects\":[" +
            "{\"type\":\"Cutter\",\"name\":\"Cutter\"},{\"type\":\"GoldBox\",\"name\":\"Gold box\"}," +
            "{\"type\":\"Day1\",\"tag\":\"RetentionReward\",\"Ship0\":\"Cutter,2\",\"Box0\":\"GoldBox\"}]}}")));
        try
        {
            new GameState().LoadData("gamedata/objects.txt", null);
            DataManager.Inst.Update();

            // Box0 wins the reward type; the ship stays the one that Ship0 names.
            Assert.Equal("Gold box", Context.Root["objects.Day1.rewardType.name"]);
            Assert.Equal("Cutter", Context.Root["objects.Day1.ship.name"]);
            Assert.Equal("Gold box", Context.Root["objects.Day1.box.name"]);
        }
        finally
        {
            GameState.Reset();
            Context.Init();
        }
    }
}
