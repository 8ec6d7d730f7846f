using System.Reflection;
using Game.Controllers.Base;
using Game.Entity;
using Game.UIControllers;
using Game.UIControllers.Common.MultiStateButton;
using Game.UIControllers.ResearchDialogV2.Components;
using Lib.Engine.Components;
using Lib.Engine.GameData;
using UnityEngine;

namespace Game.Tests.UI;

/// <summary>The research list's rows follow the lab that researches their item.</summary>
public class ResearchTests : UITest
{
    [Fact]
    public void RowStartedWhileItsLabAlreadyResearchesItShowsInProgress()
    {
        UIScene.BuildRoot();
        Context.Root["objects.LabA.tag"] = "Module";
        Context.Root["objects.Laser.type"] = "Laser";
        Context.Root["objects.Laser.researchItem.type"] = "Laser";
        Context.Root["objects.Laser.cb"] = 1;
        UIScene.Base("t,101,LabA");
        var lab = RootView.Inst.BaseControl.FindObj<ModuleController>("101");

        GameObject go = UIScene.Child(GameEventManager.Inst.GetUILayer("PrimaryDialogs"), "Laser");
        var row = go.AddComponent<ResearchItemV2>();
        GameObject button = UIScene.Child(go, "Button");
        button.SetActive(false); // its states come from the prefab, which isn't here; it keeps the last one set
        UIScene.Set(row, "mSelected", button.AddComponent<MultiStateButton>());
        UIScene.Set(row, "mSwitchContextPath", go.AddComponent<ContextPathComponent>());
        row.Lab = lab;
        row.Init("Laser", null, "Weapons");
        Assert.Equal("avail", row.GetState());

        // The lab starts researching the item before the row hears that its research started.
        UIScene.Base("a,101,research,0,60,0");
        lab.CurrentContext["researching.researchItem.type"] = "Laser";
        var started = (Delegate)typeof(ResearchCostPanelV2).GetField("OnResearchStarted", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
        started.DynamicInvoke("Laser");
        Assert.Equal("inprogress", row.GetState());
    }
}
