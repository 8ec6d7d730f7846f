using com.belvora.net.proto;
using Game.Controllers.Base;
using Game.Entity;
using Game.Tests.Comms;
using Game.UIControllers;
using Game.UIControllers.Common.MultiStateButton;
using Game.UIControllers.FleetManagerDialog.Components.Mobile;
using Game.UIControllers.ManageModuleDialog.Components;
using Game.UIControllers.ShipFactory.Components;
using Game.UIControllers.TBar.Components;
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

    /// <summary>
    /// Refilling an animated group's slots after the internal slots were shown puts the hull layout
    /// back at once, and its animator on the hull layout with it.
    /// </summary>
    [Fact]
    public void AnimatedGroupRefilledAfterTheInternalViewLeavesItsAnimatorOnTheHull()
    {
        UIScene.Build();
        GameObject go = UIScene.Child(GameEventManager.Inst.GetUILayer("PrimaryDialogs"), "HullLayout");
        go.SetActive(false);
        Animator animator = go.AddComponent<Animator>();
        var group = go.AddComponent<HullSlotGroup>();
        var hull = UIScene.Child(go, "Hull").AddComponent<UIWidget>();
        UIScene.Set(group, "mHullLayout", hull);
        UIScene.Set(group, "mInternalLayout", UIScene.Child(go, "Internal").AddComponent<UIWidget>());
        group.mSlots = new ItemSlot[0];
        go.SetActive(true);
        UIScene.Frames(1);

        group.OnDisplayInternalSlots();
        group.SetSlotsContent(null, null);
        Assert.True(hull.gameObject.activeSelf);
        Assert.Equal(true, UIScene.Get<Dictionary<string, object>>(animator, "mValues")["ShowExternal"]);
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

    /// <summary>
    /// A part dropped on a module slot that holds another is sent to the module; when the module
    /// refuses it, the slot shows its part again and the module keeps it.
    /// </summary>
    [Fact]
    public void RefusedPartOnAnOccupiedModuleSlotLeavesTheFittedPart()
    {
        using var s = new GatewaySession();
        UIScene.BuildRoot(s);
        Context.Root["objects.LabA.tag"] = "Module";
        Context.Root["objects.LabEdit.tag"] = "EditModuleEquipment";
        Context.Root["objects.GunA001.cb"] = 1;
        Context.Root["objects.GunB001.cb"] = 1;
        UIScene.Base("t,101,LabA");
        UIScene.Base("t,150,LabEdit");

        GameObject part = UIScene.NewPrefab("Part");
        var partItem = part.AddComponent<ItemSlotTypeByContext>();
        partItem.mContextPath = part.AddComponent<ContextPathComponent>();
        UIScene.Set(partItem, "mAlertIcon", UIScene.Child(part, "Alert").AddComponent<UISprite>());

        GameObject go = UIScene.Child(GameEventManager.Inst.GetUILayer("PrimaryDialogs"), "ManageModule");
        go.SetActive(false);
        GameObject layout = UIScene.Child(go, "Layout");
        var group = layout.AddComponent<ModuleSlotGroup>();
        GameObject slotObject = UIScene.Child(layout, "Slot");
        UIScene.Set(UIScene.Child(slotObject, "Button").AddComponent<MultiStateButton>(), "StateObjects", new MultiStateButton.StateObject[0]);
        var slot = slotObject.AddComponent<HullSlot>();
        slot.mType = TBarHelper.SLOT_TYPE.AM; // its id: "AM_01"
        slot.mSlotNumber = 1;
        group.mItemPrefab = part;
        group.mSlots = new ItemSlot[0]; // as the prefab's serializer leaves an unset array
        var manager = go.AddComponent<ModuleSlotGroupScrollerManager>();
        manager.mGroupSelector = go.AddComponent<UICenterOnChild>();
        manager.mCenterOnChild = manager.mGroupSelector;
        manager.mScrollView = go.AddComponent<UIScrollView>();
        manager.mMassBar = UIScene.Child(go, "MassBar").AddComponent<ContextPathComponent>();
        go.SetActive(true);
        UIScene.Frames(1);
        group.Controller = RootView.Inst.BaseControl.FindObj<ModuleController>("101");
        group.Init(null, 0);
        group.EditInstanceController = RootView.Inst.BaseControl.FindObj<EditModuleController>("150");
        UIScene.Set(manager, "mActiveSlotGroup", group);
        group.SetSlotContent(part, null, "AM_01", "/objects.GunA001"); // the part the module has fitted

        var dragged = NGUITools.AddChild(go, part).GetComponent<ItemSlotTypeByContext>();
        dragged.Init("/objects.GunB001", null, true);
        manager.OnItemDroppedOnSlot(dragged, slot);
        Assert.Equal("c 150 e,AM_01,GunB001", s.Read<GPBaseMessage>(GPActions.GP_SEND_BASE_MESSAGE).msg);
        UIScene.Base("v,150,ad,stk,GunB001");
        UIScene.Frames(1);

        RootView.Inst.BaseComms.Ping(); // the next thing sent, so nothing went between
        Assert.Equal("ping", s.Read<GPBaseMessage>(GPActions.GP_SEND_BASE_MESSAGE).msg);
        Assert.Equal("/objects.GunA001", slot.Occupied.ObjectType);
    }
}
