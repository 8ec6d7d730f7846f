/*
 * Checks that equipping places a ship in a fleet's slot. It also checks that the fleet's repair
 * cost follows a time cost modifier as the modifier is added, ended and added again. Both the time
 * cost and the Coins cost derived from it are checked.
 */
using Game.Controllers.Base;
using Game.Entity;
using Game.Utils;
using Lib.Engine.GameData;
using static Game.Tests.Model.ModelWorld;

namespace Game.Tests.Model;

public class FleetTests
{
    [Fact]
    public void ShipEquippedToFleetSlotAndRepairCostFollowsTimeModifiers()
    {
        StartModel();
        // With these values the Coins repair cost is expected at time cost / 60: 1200 s gives 20
        // coins and 600 s gives 10.
        Type("Time", null, ("initialDivisor", "60"), ("powerTerm", "1"), ("finalDivisor", "1"), ("discountAmount", 0));
        Type("Fleet", "Fleet");
        Type("Scout", "Hull");
        Base("t,20,Fleet");
        Base("t,21,Scout");
        var bc = RootView.Inst.BaseControl;
        var fleet = bc.FindObj<BaseFleetController>("20");
        var ship = bc.FindObj<BaseShipController>("21");

        // Equips ship 21 into slot 0 of fleet 20, which sets the ship's Fleet to 20 and the slot's
        // type to Scout.
        Base("e,20,0,21");
        Assert.Same(ship, fleet.getFleetShips()[0]);
        Assert.Equal(20, ship.Fleet);
        Assert.Equal("Scout", Context.Root["instances.base.20.slots.0.type.type"]);

        // A half-time repair offer, shaped as PeakPlayController leaves its modifiers.
        Context mod = Context.Root.Get("promo.mods.0");
        mod["cat"] = "repairfleet"; mod["currency"] = "time"; mod["multiplier"] = 0.5f; mod["time"] = 0.5f;
        // The 0.5 multiplier halves the time cost written next: 1200 becomes 600.
        CostModifier.Inst.AddActivityModifier("p", "repairfleet", "", "time", 0.5f, "promo.mods.0", "PeakSpend");

        Prop("20", "repair.cost.Time.cost", 1200);
        Assert.Equal(600, fleet.CurrentContext["repair.cost.Time.cost"]);
        Assert.Equal(10, fleet.CurrentContext["repair.cost.Coins.cost"]);

        // Ending the modifier brings back the full 1200 s and 20 coins.
        CostModifier.Inst.OnModifierEnd("repairfleet", "", "promo.mods.0", "time");
        Assert.Equal(1200, fleet.CurrentContext["repair.cost.Time.cost"]);
        Assert.Equal(20, fleet.CurrentContext["repair.cost.Coins.cost"]);

        // The same offer again with an empty subCat, as the server may send it.
        mod["subCat"] = "";
        // After subCat is set to an empty string, adding the modifier again must still halve the
        // cost.
        CostModifier.Inst.AddActivityModifier("p", "repairfleet", "", "time", 0.5f, "promo.mods.0", "PeakSpend");
        Assert.Equal(600, fleet.CurrentContext["repair.cost.Time.cost"]);
    }
}
