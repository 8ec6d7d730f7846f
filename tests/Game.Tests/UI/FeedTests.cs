/*
 * A PlayerFeedController tab is built with a FeedItem row prefab, a table and a scrollbar, then
 * base messages add feed events out of time order. Rows reads the table's data after a frame. The
 * tests check that entries are sorted newest first by timestamp, that a filter click shows only
 * matching entries and a second click of the same filter clears it, and that only the newest
 * hundred events are kept.
 */
using Game.Entity;
using Game.UIControllers;
using Game.UIControllers.PlayerFeed;
using Game.UIControllers.PlayerSettingsDialog.Components.Feed;
using Lib.Engine.Components;
using Lib.Engine.GameData;
using UnityEngine;

namespace Game.Tests.UI;

/// <summary>
/// The player's feed keeps the persisted events newest first, and its tab shows them, filtered by
/// the filter button the player taps.
/// </summary>
public class FeedTests : UITest
{
    [Fact]
    public void FeedTabShowsTheFeedNewestFirstAndFiltersIt()
    {
        UIScene.BuildBase();
        Context.Root["s.feed_BaseLevel"] = "Level [level]";
        Context.Root["s.feed_RelocateSuccessful"] = "Moved to [name]";
        Context.Root["s.feed_forcedrelocate"] = "Moved away from [name]";
        GameObject tab = UIScene.Child(GameEventManager.Inst.GetUILayer("PrimaryDialogs"), "Feed");
        // The tab stays inactive while its private table and scrollbar fields are set, so the
        // controller has them once it is enabled.
        tab.SetActive(false);
        var feed = tab.AddComponent<PlayerFeedController>();
        GameObject row = UIScene.NewPrefab("FeedItem");
        UIWidget size = row.AddComponent<UIWidget>();
        size.width = 300;
        size.height = 40;
        FeedItem item = row.AddComponent<FeedItem>();
        item.mMessage = UIScene.Child(row, "Message");
        item.mMessage.AddComponent<UILabel>();
        item.mTimeStamp = UIScene.Child(row, "Time");
        item.mTimeStamp.AddComponent<UILabel>();
        item.mFilterButton = UIScene.Child(row, "Filter");
        UIScene.Set(item, "mPathComponent", row.AddComponent<ContextPathComponent>());
        var rows = UIScene.Table(tab, row);
        UIScene.Set(feed, "m_ItemTable", rows);
        UIScene.Set(feed, "mScrollbar", UIScene.Child(tab, "Scrollbar").AddComponent<UIScrollBar>());
        tab.SetActive(true);
        UIScene.Frames(1);
        // Waits a frame so the table's data reflects the latest message, then returns each entry's
        // message text in table order.
        string[] Rows()
        {
            UIScene.Frames(1);
            return Enumerable.Range(0, rows.Data.Count).Select(i => ((TaldevexRowWithFeedData) rows.Data[i]).DataPackage.Message).ToArray();
        }

        // The second field is the timestamp: 1700000003000 is the newest, so Level 6 comes first,
        // and Moved away from Sol, at 1700000000000, comes last.
        UIScene.Base("vp,1700000002000,1,|,1,lu,5,4");
        UIScene.Base("vp,1700000001000,1,|,2,rln,Rigel");
        UIScene.Base("vp,1700000003000,1,|,3,lu,6,5");
        UIScene.Base("vp,1700000000000,1,|,4,rlf,Sol");
        Assert.Equal(new[] { "Level 6", "Level 5", "Moved to Rigel", "Moved away from Sol" }, Rows());
        // The table shows them in its (pooled) rows.
        Assert.Equal(new[] { "Level 5", "Level 6", "Moved away from Sol", "Moved to Rigel" },
                     tab.GetComponentsInChildren<FeedItem>().Select(f => f.mMessage.GetComponent<UILabel>().text).OrderBy(t => t));

        // Clicking Player keeps only the two level entries; clicking it again turns the filter off
        // and all four return.
        feed.OnFilterClick("Player");
        Assert.Equal(new[] { "Level 6", "Level 5" }, Rows());
        feed.OnFilterClick("Player");
        Assert.Equal(4, Rows().Length);
        // A forced move is filed under "Base,Official": it shows under either.
        feed.OnFilterClick("Base");
        Assert.Equal(new[] { "Moved to Rigel", "Moved away from Sol" }, Rows());
        feed.OnFilterClick("Base");
        feed.OnFilterClick("Base,Official");
        Assert.Equal(new[] { "Moved to Rigel", "Moved away from Sol" }, Rows());
        feed.OnFilterClick("Base,Official");

        // The feed keeps the newest hundred.
        for (int i = 0; i < 100; i++) UIScene.Base("vp," + (1700000004000 + i) + ",1,|,9,lu," + (10 + i) + ",1");
        // The hundred added timestamps, 1700000004000 to 1700000004099, are all newer than the
        // first four events, with levels 10 to 109. So Level 109 leads, and all four earlier
        // events are dropped.
        string[] kept = Rows();
        Assert.Equal(100, kept.Length);
        Assert.Equal("Level 109", kept[0]);
        Assert.DoesNotContain("Moved away from Sol", kept);
    }
}
