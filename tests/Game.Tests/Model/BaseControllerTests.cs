using Game.Controllers;
using Game.Controllers.Base;
using Game.Entity;
using Game.Tests.LibCore;
using Game.Utils;
using Lib.Engine.GameData;
using UnityEngine;
using static Game.Tests.Model.ModelWorld;

namespace Game.Tests.Model;

public class BaseControllerTests
{
    [Fact]
    public void InstanceMessageCreatesTheControllerRegisteredForTheTypeTag()
    {
        StartModel();
        Type("OutpostL1", "Outpost", ("name", "Outpost"), ("gridSize", "4x4"));
        Type("LaserLab", "Module", ("name", "Lab"), ("gridSize", "2x3,3x2"));
        Type("Tug", null);
        Base("t,100,OutpostL1");
        Base("t,101,LaserLab,1");
        Base("t,102,Tug");

        var bc = RootView.Inst.BaseControl;
        Assert.IsType<OutpostController>(bc.FindObj("100"));
        Assert.Same(bc.FindObj("100"), bc.GetMainBaseObject(BaseController.TAG_OUTPOST));
        Assert.Equal("Outpost", Context.Root["instances.base.Outpost.type.name"]);
        var lab = Assert.IsType<ModuleController>(bc.FindObj("101"));
        Assert.Equal("Lab", lab.CurrentContext["type.name"]);
        Assert.Equal(3f, lab.GridSize.x);
        Assert.Equal(2f, lab.GridSize.y);
        // No tag: the kind is the type name, which has no registration, so the default class.
        Assert.Equal(typeof(BaseObjectController), bc.FindObj("102").GetType());
    }

    [Fact]
    public void PlacementRecreationAndBaseLevelMessages()
    {
        StartModel();
        Type("LaserLab", "Module", ("gridSize", "2x3,3x2"));
        Type("Crate", "MysteryBox");
        var bc = RootView.Inst.BaseControl;
        int distance = 0;
        bc.OnPowerDistanceChanged += d => distance = d;

        // A placement is finalised by the instance message of the same kind, not created twice.
        Base("n,60,LaserLab,0");
        var placed = bc.FindObj<ModuleController>("60");
        Assert.True(placed.IsPlacement);
        Base("t,60,LaserLab,1");
        Assert.Same(placed, bc.FindObj("60"));
        Assert.False(placed.IsPlacement);
        Assert.Equal(1, placed.GridRot);
        Assert.Single(bc.AllObjects);

        // The same id sent again as another kind replaces the old object.
        Base("t,60,Crate");
        Assert.True(placed.IsDisposed);
        Assert.IsType<MysteryBoxController>(bc.FindObj("60"));
        Assert.Single(bc.AllObjects);

        Base("d,3");
        Assert.Equal(3, distance);
        Assert.False(bc.DispatchBase("zz,60".Split(',')));
        Assert.False(bc.DispatchBase("a,999,build,0,10,0".Split(',')));

        // A loot table override that gives a tier but no version range; the table's own item has
        // no range either. Both stay listed for the current loot version.
        Type("GF", "GameFeatures");
        Type("Gem", "Component");
        Type("Laser", "Component");
        Base("t,55,GF");
        Prop("55", "loot", 2);
        Context table = Context.Root.Get("lootTables.T");
        table.Get("items", () => new ContextList("items")).Get("NEW")["type"] = ">!/objects.Gem";
        Base("v,-1,lto,T,ModifyExisting,0,Laser:2,");
        Assert.Equal(new[] { "lootTables.T.items.0", "lootTables.T.items.1" }, LootHelper.GetLootItems("T"));
    }

    [Fact]
    public void ServerDecimalsReadTheSameUnderACommaLocale()
    {
        StartModel();
        Type("LabA", "Module", ("name", "Lab A"));
        Type("Rock", "BonusNode", ("power", 100));
        Base("t,101,LabA");
        Base("t,102,Rock");
        Type("Mine", "GoldMine");
        Base("t,103,Mine");
        var bc = RootView.Inst.BaseControl;

        using (new CommaLocale())
        {
            Base("a,101,upgrade,0.5,100,0");
            Assert.Equal(50f, (float)bc.FindObj<ModuleController>("101").CurrentContext["upgrade.rem"]);
            // A negative duration holds the node at the completed fraction.
            Base("a,102,update,0.25,-1,0");
            Assert.Equal(75, Context.Root["instances.base.102.curPow"]);
            Base("gma,103,upgrade,0.5,100,0");
            Assert.Equal(50f, bc.FindObj<GoldMineController>("103").CurrentContext["upgrade.rem"]);
            Base("mid,0,12.5,7.25,100,100,Earth;x");
            Assert.Equal(new Vector2(12.5f, 7.25f), RootView.Inst.PlanetViewBaseCoordinates);
        }
    }
}
