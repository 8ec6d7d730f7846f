using Game.Tests.LibCore;
using Lib.Core.Data;
using Lib.Core.Process;
using Lib.Engine.GameData;

namespace Game.Tests.UI;

/// <summary>
/// A game data file as the start loads it through GameState: its objects land under "objects.",
/// weapons join the weapon list, and costs get their instant coin price.
/// </summary>
public class GameDataTests
{
    [Fact]
    public void GameDataListsWeaponsAndScalesInstantCosts()
    {
        using var data = new LocalData();
        Context.Init();
        data.Res.Write("data/descriptors/gamedata/gamedata_.bytes", LocalData.Pack(("gamedata/objects.txt", "{\"root\":{\"objects\":[" +
            "{\"type\":\"Time\",\"initialDivisor\":\"60\",\"powerTerm\":\"2\",\"finalDivisor\":\"10\",\"discountAmount\":0}," +
            "{\"type\":\"Store\",\"coinScalar\":\"2.5\"}," +
            "{\"type\":\"Laser\",\"tag\":\"Weapon\",\"descriptor\":\"weapons/laser\",\"cost\":{\"item\":[{\"@id\":\"Time\",\"@amount\":\"600\"}]}}]}}")));
        data.Res.Write("data/descriptors/list/list_.bytes", LocalData.Pack(("list/objects.txt", "{\"testData\":{\"T\":{\"Ops\":\"ops/t.txt\",\"B\":\"ab/t.txt\"}}}")));
        data.Res.Write("data/descriptors/ops/ops_.bytes", LocalData.Pack(("ops/t.txt", "{\"objects\":[{\"type\":\"triple\",\"command\":\"Multiply\",\"arg1\":\"3\"}]}")));
        data.Res.Write("data/descriptors/ab/ab_.bytes", LocalData.Pack(("ab/t.txt", "{\"root\":{\"objects\":[{\"type\":\"Store\",\"coinScalar\":\"triple\"}]}}")));
        using var locale = new CommaLocale();
        try
        {
            var gameState = new GameState();
            gameState.LoadData("gamedata/objects.txt", null);
            gameState.LoadObjectList("list/objects.txt", null, "test");
            DataManager.Inst.Update();
            gameState.LoadABTestOverrides(new Dictionary<string, string> { { "T", "B" } }, MultiStageCallback.Create("AB", () => { }));
            DataManager.Inst.Update();
            gameState.SetupPostABStaticData();

            Assert.Equal("objects.Laser", Context.Root["objects.weaponList.all.list"]);
            // 600 s: (600 / 60)^2 / 10 = 10 coins, times the store's scalar of 2.5, which the A/B test
            // triples to 7.5 (not 75) on a machine that writes decimals with a comma.
            Assert.Equal(75, Context.Root["objects.Laser.cost.Coins"]);
        }
        finally
        {
            GameState.Reset();
            Context.Init();
        }
    }
}
