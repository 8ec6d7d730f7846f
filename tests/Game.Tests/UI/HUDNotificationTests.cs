using Game.Entity;
using Game.UIControllers;
using Lib.Core.Process;

namespace Game.Tests.UI;

/// <summary>
/// HUDNotificationManager decides which notifications the HUD shows and in which order; the
/// notification panel the game loads with its HUD shows them and reports clicks and time-outs.
/// </summary>
public class HUDNotificationTests : UITest
{
    private static HUDNotificationItem Add(string type, string id, string message, bool persistent, float time, string views,
                                           int importance, Call onClick = null, bool unique = false)
    {
        return RootView.Inst.NotificationManager.AddNotification(type, id, message, string.Empty, true, false, true, persistent,
                                                                 time, views, importance, onClick, null, string.Empty, string.Empty, unique);
    }

    private static string[] Shown()
    {
        return UIScene.Hud().Select(n => n.Item.Message).ToArray();
    }

    [Fact]
    public void MostImportantThenNewestShowForTheCurrentView()
    {
        UIScene.BuildBase();
        var manager = RootView.Inst.NotificationManager;
        var a = Add("Building", "a", "A", true, 1, "Base", 20);
        var b = Add("Alliance", "b", "B", true, 1, "Base,Planet", 3);
        var c = Add("Research", "c", "C", true, 1, "Base", 15);
        Add("Building", "d", "D", true, 2, "Base", 20);
        // Three fit; at equal importance the newer goes first, so A waits.
        Assert.Equal(new[] { "B", "C", "D" }, Shown());

        manager.SetGameMode(RootView.ViewType.Planet);
        Assert.Equal(new[] { "B" }, Shown());
        manager.SetGameMode(RootView.ViewType.Base);

        manager.DisableNoticationType("Alliance");
        Assert.Equal(new[] { "C", "D", "A" }, Shown());
        manager.ReEnableNotificationType("Alliance");
        Assert.Equal(new[] { "B", "C", "D" }, Shown());

        // A unique notification replaces the one of its type and id.
        Add("Research", "c", "C2", true, 3, "Base", 15, null, true);
        Assert.True(c.IsClosed);
        manager.ForceCloseItem(b);
        Assert.Equal(new[] { "C2", "D", "A" }, Shown());
        Assert.False(a.IsClosed);
    }

    [Fact]
    public void NotificationsLeaveWhenTimedOutOrClicked()
    {
        UIScene.BuildBase();
        bool clicked = false;
        var timed = Add("Player", "t", "Timed", false, 1, "Base", 20);
        var tap = Add("Building", "tap", "Tap", true, 2, "Base", 20, Call.Make(() => clicked = true));
        NotificationItem tapItem = UIScene.Hud().Single(n => n.Item == tap);

        tapItem.OnBarClick(); // within half a second of appearing a tap is ignored
        UIScene.Frames(30);
        Assert.False(clicked);
        tapItem.OnBarClick();
        UIScene.Frames(20);
        Assert.True(clicked);
        Assert.True(tap.IsClosed);
        Assert.Equal(new[] { "Timed" }, Shown());

        // Five seconds on screen, fading over the last two; then it is gone.
        UIScene.Frames(20, 0.25f);
        Assert.True(timed.IsClosed);
        Assert.Empty(Shown());
    }
}
