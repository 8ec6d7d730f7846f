using com.belvora.net.proto;
using Game.Tests.Comms;
using Game.UIControllers;
using Game.UIControllers.Bookmarks;
using Game.UIControllers.Common.MultiStateButton;
using Lib.Engine.Components;
using Lib.Engine.GameData;
using Lib.Engine.UIManagement;
using UnityEngine;

namespace Game.Tests.UI;

/// <summary>The bookmarks dialog lists the player's bookmarks; a row's delete button removes one at the server.</summary>
public class BookmarkTests : UITest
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
}
