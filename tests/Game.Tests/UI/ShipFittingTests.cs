using Game.Controllers.Base;
using Game.Entity;
using Game.UIControllers;
using Game.UIControllers.Common.MultiStateButton;
using Game.UIControllers.FleetManagerDialog.Components.Mobile;
using Game.UIControllers.ShipFactory.Components;
using Lib.Engine.Components;
using Lib.Engine.GameData;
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

    /// <summary>The ship popup's scrap button is off for a damaged ship, whether or not it is in a fleet.</summary>
    [Fact]
    public void ShipPopupKeepsScrapOffForADamagedShipInNoFleet()
    {
        UIScene.BuildRoot();
        Context.Root["objects.Raider.tag"] = "Hull";
        Context.Root["objects.Raider.type"] = "Raider";
        UIScene.Base("t,300,Raider");
        var ship = RootView.Inst.BaseControl.FindObj<BaseShipController>("300");
        ship.CurrentContext["health"] = 0.5f;
        UIScene.Register("GameAssets/UI/Prefabs/Shared/HullLayouts/Flipped/Raider.prefab", UIScene.NewPrefab("Raider"));

        GameObject go = UIScene.Child(GameEventManager.Inst.GetUILayer("PrimaryDialogs"), "ShipStats");
        var popup = go.AddComponent<MobileShipStatsPopup>();
        popup.mScrapButton = UIScene.Child(go, "Scrap").AddComponent<MultiStateButton>();
        UIScene.Set(popup.mScrapButton, "StateObjects", new MultiStateButton.StateObject[0]);
        popup.mDialogContext = go.AddComponent<ContextPathComponent>();
        popup.mPaperDollContainer = UIScene.Child(go, "PaperDoll").AddComponent<UIWidget>();

        popup.Init(ship, null, null);
        Assert.False(popup.mScrapButton.ButtonEnabled);
    }
}
