/*
 * Builds a stats list bound to an item that has two stat lines, refreshes it twice, and checks
 * that it still holds two rows and that the second row's label shows the range string.
 */
using Game.UIControllers;
using Game.UIControllers.Common.ContextComponents;
using Game.UIControllers.Common;
using Lib.Engine.Components;
using Lib.Engine.GameData;
using UnityEngine;

namespace Game.Tests.UI;

/// <summary>A stats list shows one row per stat line of the item it is bound to.</summary>
public class StatsListTests : UITest
{
    [Fact]
    public void RebindingTheListReusesItsRows()
    {
        UIScene.Build();
        var lines = (ContextList)Context.Root.Get("objects.Laser.statLines", () => new ContextList());
        // Both assignments use the NEW key, yet the two-row assertion below shows that each one
        // adds a line rather than replacing the last.
        lines["NEW"] = "[/s.stats_damage]";
        lines["NEW"] = "[/s.stats_range]";
        // Only the second line's string gets text, which the final assertion reads back through
        // the second row.
        Context.Root["s.stats_range"] = "Range";

        GameObject row = UIScene.NewPrefab("StatRow");
        row.AddComponent<UIWidget>();
        var item = row.AddComponent<StatsListItem>();
        GameObject label = UIScene.Child(row, "Label");
        label.AddComponent<UILabel>();
        UIScene.Set(item, "mStatInfo", label.AddComponent<ContextLabelComponent>());
        item.mStatBackground = UIScene.Child(row, "Background").AddComponent<UISprite>();

        GameObject go = UIScene.Child(GameEventManager.Inst.GetUILayer("PrimaryDialogs"), "Stats");
        // The object stays inactive while the list's fields are set, so the list starts only once
        // it is fully wired.
        go.SetActive(false);
        go.AddComponent<ContextPathComponent>().Path = "/objects.Laser";
        var stats = go.AddComponent<ContextStatsList>();
        GameObject rows = UIScene.Child(go, "Rows");
        UIScene.Set(stats, "m_StatsListItemPrefab", row);
        UIScene.Set(stats, "m_DepthProvider", go.AddComponent<UIWidget>());
        UIScene.Set(stats, "m_TargetPosition", rows);
        UIScene.Set(stats, "m_DirectStatListLocation", "statLines");
        go.SetActive(true);
        UIScene.Frames(1); // the list binds as it starts

        // A second refresh in a row: if a refresh added rows instead of reusing them, the count
        // would come out as four rather than two.
        stats.RefreshContext();
        stats.RefreshContext();
        Assert.Equal(2, rows.transform.childCount);
        Assert.Equal("Range", rows.transform.GetChild(1).GetComponentInChildren<UILabel>().text);
    }
}
