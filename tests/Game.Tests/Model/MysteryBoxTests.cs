/*
 * Checks a mystery box's open reply. The reply is a list of type:quantity entries, and only known
 * types go into the context. Resource amounts are clamped to free storage. Replies that cannot be
 * read remove the box and its inventory count.
 */
using Game.Controllers.Base;
using Game.Entity;
using Lib.Engine.GameData;
using static Game.Tests.Model.ModelWorld;

namespace Game.Tests.Model;

public class MysteryBoxTests
{
    [Fact]
    public void OpenedBoxListsTheKnownItemsAndClampsResourcesToFreeStorage()
    {
        StartModel();
        Type("Crate", "MysteryBox");
        Type("Ore", "Resource", ("instance", ">/instances.base.Ore"));
        Type("Gem", "Component", ("cur", 1), ("max", 5));
        // Ore holds 800 of 1000, leaving 200 free.
        Context.Root["instances.base.Ore.cur"] = 800;
        Context.Root["instances.base.Ore.max"] = 1000;
        Base("t,40,Crate");
        var box = RootView.Inst.BaseControl.FindObj<MysteryBoxController>("40");
        MysteryBoxController ready = null;
        RootView.Inst.BaseControl.OnMysteryBoxReady += b => ready = b;
        // The placed box counts as one inventory item.
        Assert.Equal(1, Context.Root["hud.numInventoryItems"]);

        // Setting refund to 1 raises OnMysteryBoxReady with this box.
        Prop("40", "refund", 1);
        Assert.Same(box, ready);

        // Unknown has no object type, so the context holds 2 items while NumItems still counts all
        // 3 entries.
        Base("v,40,mo,Ore:500;Gem:2;Unknown:7");
        Assert.Equal(2, box.CurrentContext["numItems"]);
        Assert.Equal(3, box.NumItems);
        Assert.Equal("Gem", box.CurrentContext["contents.1.type.type"]);
        Assert.Equal(2, box.CurrentContext["contents.1.quantity"]);
        box.UpdateItemQuantities();
        // Ore's 500 is clamped to the 200 of free storage.
        Assert.Equal(200, box.CurrentContext["contents.0.quantity"]);
        Assert.True(box.CanClaimAllItems());
        Context.Root["objects.Gem.cur"] = 4;
        // Gem at 4 of 5 has room for 1, not the 2 offered.
        Assert.False(box.CanClaimAllItems());
    }

    [Fact]
    public void MalformedOpenRepliesDropTheBox()
    {
        StartModel();
        Type("Crate", "MysteryBox");
        Type("Ore", "Resource");
        // An empty list, a missing quantity, a non-numeric quantity and an unknown type each
        // remove the box, leaving 0 inventory items.
        foreach (var contents in new[] { "", "Ore", "Ore:lots", "Unknown:3" })
        {
            Base("t,41,Crate");
            Base("v,41,mo," + contents);
            Assert.Null(RootView.Inst.BaseControl.FindObj("41"));
        }
        Assert.Equal(0, Context.Root["hud.numInventoryItems"]);
    }
}
