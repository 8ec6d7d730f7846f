using Game.UIControllers;
using Game.UIControllers.ShipFactory.Components;
using Lib.Engine.Components;
using UnityEngine;

namespace Game.Tests.UI;

/// <summary>The hull and module screens' slot groups, as the fitting and paper doll screens set them up.</summary>
public class ShipFittingTests : UITest
{
    private static HullSlotGroup HullGroup(out GameObject label)
    {
        UIScene.Build();
        GameObject go = UIScene.Child(GameEventManager.Inst.GetUILayer("PrimaryDialogs"), "HullLayout");
        var group = go.AddComponent<HullSlotGroup>();
        label = UIScene.Child(go, "Label");
        UIScene.Set(group, "mLabel", label.AddComponent<UILabel>());
        return group;
    }

    /// <summary>A slot group manager hands on a ship that isn't being edited as no edit controller.</summary>
    [Fact]
    public void HullGroupWithAMassBarTakesNoEditController()
    {
        HullSlotGroup group = HullGroup(out _);
        group.mMassBar = UIScene.Child(group.gameObject, "MassBar").AddComponent<ContextPathComponent>();

        group.EditInstanceController = null;
        Assert.Null(group.EditInstanceController);
    }

    /// <summary>A paper doll hides the group's label, on a group without a mass bar too.</summary>
    [Fact]
    public void PaperDollOnAGroupWithoutAMassBarHidesItsLabel()
    {
        HullSlotGroup group = HullGroup(out GameObject label);

        group.PaperDoll = true;
        Assert.False(label.activeSelf);
    }
}
