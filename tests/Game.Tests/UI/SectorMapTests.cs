using com.belvora.net.proto;
using Game.Controllers;
using Game.Controllers.Managers;
using Game.Entity;
using Game.Tests.Comms;
using Game.UIControllers;
using Game.UIControllers.Bookmarks;
using Game.UIControllers.Common.MultiStateButton;
using Game.UIControllers.ContextMenu;
using Lib.Engine.Components;
using Lib.Engine.GameData;
using Lib.Engine.UIManagement;
using UnityEngine;

namespace Game.Tests.UI;

/// <summary>
/// The sector map's bookmarks and warp: the bookmarks dialog lists the player's bookmarks and a
/// row's delete button removes one at the server; on the home planet's map, the context menu's
/// warp sends the selected fleet, still docked, out of the base with a warp order to the menu's
/// point, and once the map's server puts it on the map warping, the selected fleet is warping.
/// </summary>
public class SectorMapTests : UITest
{
    [Fact]
    public void BookmarksDialogListsBookmarksAndDeletesOne()
    {
        using var s = new GatewaySession();
        UIScene.BuildRoot(s);
        Context.Root["objects.Friends.tag"] = "Friends";
        Context.Root["objects.BM.tag"] = "Bookmark";
        UIScene.Base("t,50,Friends");
        UIScene.Base("t,61,BM");
        UIScene.Base("t,62,BM");

        GameObject row = UIScene.NewPrefab("Row");
        row.AddComponent<UIWidget>();
        row.AddComponent<ContextPathComponent>();
        row.AddComponent<BookmarkDialogItem>();
        GameObject bookmarks = UIScene.NewPrefab("BookmarksDialog");
        var dialog = bookmarks.AddComponent<BookmarkDialogController>();
        UIScene.Set(dialog, "m_Table", UIScene.Table(bookmarks, row));
        UIScene.Set(dialog, "m_PathComp", bookmarks.AddComponent<ContextPathComponent>());
        var tabs = new MultiStateButton[4];
        for (int i = 0; i < tabs.Length; i++)
        {
            tabs[i] = UIScene.Child(bookmarks, "Tab" + i).AddComponent<MultiStateButton>();
            UIScene.Set(tabs[i], "StateObjects", new MultiStateButton.StateObject[0]);
        }
        UIScene.Set(dialog, "m_Tabs", tabs);
        UIScene.Register("GameAssets/UI/Prefabs/Desktop/Bookmarks/BookmarksDialog.prefab", bookmarks);

        GameEventManager.Inst.SpawnBookmarksDialog();
        UIScene.Frames(3);
        BookmarkDialogItem[] Rows() => UIManager.Inst.GetDialogPackageWithTag("Bookmarks").Dialog.GetComponentsInChildren<BookmarkDialogItem>();
        Assert.Equal(new[] { "/instances.base.61", "/instances.base.62" }, Rows().Select(r => r.Data).OrderBy(d => d));

        Rows().Single(r => (string)r.Data == "/instances.base.61").OnDeletePressed();
        Assert.Equal("c 61 r", s.Read<GPBaseMessage>(GPActions.GP_SEND_BASE_MESSAGE).msg);
        UIScene.Frames(2);
        Assert.Equal("/instances.base.62", Assert.Single(Rows()).Data);
    }


    [Fact]
    public void WarpOnTheHomePlanetLaunchesTheSelectedFleetWithAWarpOrder()
    {
        using var s = new GatewaySession();
        UIScene.BuildRoot(s);
        Context.Root["objects.Fleet.tag"] = "Fleet";
        Context.Root["objects.Scout.tag"] = "Hull";
        UIScene.Base("t,20,Fleet");
        UIScene.Base("t,21,Scout");
        UIScene.Base("e,20,0,21");
        UIScene.Base("f,20,mass,50"); // the fleet's weight, within what the repair yard takes,
        Context.Root["objects.RY.tag"] = "RepairYard";
        UIScene.Base("t,30,RY");
        UIScene.Base("i,30,maxFleetMass,100");
        UIScene.Base("i,20,launch,1"); // and the server's leave to launch
        UIScene.Base("mid,1001,10,10,100,100,Earth;x");
        FleetManager.Inst.SelectFleet("20"); // the fleet tab selects it

        MetaConnectionHandle map = RootView.Inst.ConnectMeta(1001, MetaConnectionType.Spectator);
        var view = new PlanetView(map, null, default); // the planet's map view, as it stands over the map's controller
        UIScene.Set(view, "mController", map.Controller);
        view.OnContextMenuClick(null, ContextMenuController.ContextButton.Warp);
        Assert.Equal("ry lf,20,w,0,0", UIScene.Sent(s, "ry "));

        // The map's answer: its size, then the launched fleet (the signed-in player's fleet 20) warping out.
        Config.Inst.SetPlayerId("42");
        foreach (string msg in new[] { "s,1000,500", "t,7,Fleet", "ac,7,42,20,0,1001,p", "wo,7,1001,0,2000,0,x,0,0", "end,7" })
            Game.Inst.DispatchMeta(msg, msg.Split(','), 1001);
        Assert.Equal("warp", FleetManager.Inst.CurrentSelectedFleet.CurrentContext["activity.type"]);
    }
}
