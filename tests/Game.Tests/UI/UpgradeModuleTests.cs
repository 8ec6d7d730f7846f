/*
 * Runs a module upgrade from start to finish in a test scene. It seeds game data so one module can
 * upgrade into another, builds the upgrade dialog by hand and registers it under the prefab path
 * the game loads, then starts the upgrade from the context menu. Messages sent through the gateway
 * session are read back in the order they were sent, so the asserts check each command's exact
 * text.
 */
using com.belvora.net.proto;
using Game.Controllers.Base;
using Game.Entity;
using Game.Tests.Comms;
using Game.UIControllers.ContextMenu;
using Game.UIControllers.UpgradeModuleDialog;
using Game.UIControllers.UpgradeModuleDialog.Components;
using Lib.Engine.Components;
using Lib.Engine.GameData;
using Lib.Engine.UIManagement;
using UnityEngine;

namespace Game.Tests.UI;

/// <summary>
/// The base view's context menu opens the module upgrade dialog; its mission and cost panels send
/// the module's commands, and the server's reply starts the upgrade.
/// </summary>
public class UpgradeModuleTests : UITest
{
    [Fact]
    public void UpgradeDialogsPanelsSendTheModulesMissionAndUpgrade()
    {
        using var s = new GatewaySession();
        UIScene.BuildRoot(s);
        // LabA is tagged as a module and given an upgradesTo entry with a Time cost of 60, while
        // LabB supplies the level it upgrades to; the Missions object gives the base a mission
        // source.
        Context.Root["objects.LabB.level"] = 2;
        Context.Root["objects.LabA.tag"] = "Module";
        Context.Root["objects.LabA.upgradesTo"] = ">!/objects.LabB";
        Context.Root["objects.LabA.upgradesTo.cost.Time"] = 60;
        Context.Root["objects.Missions.tag"] = "Missions";
        UIScene.Base("t,101,LabA");
        UIScene.Base("t,60,Missions");
        // The object created with id 101 is the module whose commands appear below as "c 101 …".
        var lab = RootView.Inst.BaseControl.FindObj<ModuleController>("101");

        // The dialog and its panels are built and cross-wired by hand, then registered under the
        // prefab path so that opening the upgrade dialog uses this object.
        GameObject dialog = UIScene.NewPrefab("UpgradeModuleDialog");
        dialog.AddComponent<ContextPathComponent>();
        var controller = dialog.AddComponent<UpgradeModuleController>();
        controller.mCostPanel = UIScene.Child(dialog, "Cost").AddComponent<UpgradeCostPanel>();
        controller.mMissionPanel = UIScene.Child(dialog, "Mission").AddComponent<UpgradeMissionPanel>();
        controller.mMissionPanel.mContextPath = controller.mMissionPanel.gameObject.AddComponent<ContextPathComponent>();
        controller.mCostPanel.mParentDialog = controller;
        UIScene.Register("UIAssets/Prefabs/UI/Dialogs/UpgradeModule/UpgradeModuleDialog.prefab", dialog);

        var view = new BaseView(); // the base view, as it stands over the base controller
        UIScene.Set(view, "mController", RootView.Inst.BaseControl);
        view.OnContextMenuClick(lab, ContextMenuController.ContextButton.Upgrade);
        // The dialog needs a few frames to open, and opening it sends one base message.
        UIScene.Frames(3);
        Assert.Equal("f", s.Read<GPBaseMessage>(GPActions.GP_SEND_BASE_MESSAGE).msg);
        // The controller is fetched again by the tag of the open dialog, so the panels clicked
        // below belong to the dialog that is actually shown.
        controller = (UpgradeModuleController)UIManager.Inst.GetDialogPackageWithTag("Upgrade Module").Dialog;

        // Both clicks happen before the reads, so the mission command must come out ahead of the
        // upgrade command.
        controller.mMissionPanel.OnStartMissionClicked();
        controller.mCostPanel.OnUpgradeClicked();
        Assert.Equal("c 101 tm", s.Read<GPBaseMessage>(GPActions.GP_SEND_BASE_MESSAGE).msg);
        Assert.Equal("c 101 u", s.Read<GPBaseMessage>(GPActions.GP_SEND_BASE_MESSAGE).msg);
        // After two more frames the dialog is no longer registered under its tag.
        UIScene.Frames(2);
        Assert.Null(UIManager.Inst.GetDialogPackageWithTag("Upgrade Module"));

        // This server action for object 101 moves the module into its upgrade state.
        UIScene.Base("a,101,upgrade,0,60,0");
        Assert.Equal("upgrade", lab.GetCurrentStateTag());
    }
}
