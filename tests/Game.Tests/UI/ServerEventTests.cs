/*
 * Feeds base event messages through the built base and checks where each one lands. Strings puts
 * localisation templates into the context, so the texts can be compared after substitution. The
 * tests cover several cases: the read time held by the persisting-event object, the feed flag, the
 * research tech type, unknown event types, and plain "v" events for the chat language and full
 * alliance help.
 */
using Game.Entity;
using Game.UIControllers;
using Lib.Engine.GameData;

namespace Game.Tests.UI;

/// <summary>
/// GameEventManager turns the server's event messages ("vp" persisted events, "v" events) into HUD
/// notifications and feed entries.
/// </summary>
public class ServerEventTests : UITest
{
    /// <summary>
    /// A fixed timestamp in milliseconds. Later events add 1000 per step so each one is newer.
    /// </summary>
    private const long T = 1700000000000;

    /// <summary>
    /// Templates with placeholders such as [level]. For example, "Level [level]" with level 7
    /// becomes "Level 7".
    /// </summary>
    private static void Strings()
    {
        Context.Root["s.notification_LevelUp_upper"] = "LEVEL UP";
        Context.Root["s.notification_LevelUp_lower"] = "Level [level]";
        Context.Root["s.feed_BaseLevel"] = "Base reached level [level]";
        Context.Root["s.feed_ResearchComplete"] = "Researched [name]";
        Context.Root["s.unity_purchased_coins_event_line1"] = "[amount] coins";
    }

    [Fact]
    public void PersistedLevelUpShowsOnTheHudAndInTheFeed()
    {
        UIScene.BuildBase();
        Strings();

        // A level-up event at time T with feed flag 1 and level 7. It goes to both the HUD and the
        // feed.
        UIScene.Base("vp," + T + ",1,|,17,lu,7,6");

        var shown = UIScene.Hud();
        Assert.Single(shown);
        // The HUD text joins the upper and lower strings with " / ".
        Assert.Equal("LEVEL UP / Level 7", UIScene.Text(shown[0]));
        var feed = RootView.Inst.FeedManager.GetFilteredPackages();
        Assert.Single(feed);
        Assert.Equal(("Player", "Base reached level 7", T), (feed[0].FeedType, feed[0].Message, feed[0].TimeStamp));
    }

    [Fact]
    public void ReadTimeFeedFlagAndEventTypeDecideWhereAnEventGoes()
    {
        UIScene.BuildBase();
        Strings();
        // The server's feed object tells until when the player has read the feed.
        Context.Root["objects.PEM.tag"] = "PersistingEventMessageManager";
        UIScene.Base("t,50,PEM");
        // lastRead is T, so the level-up at T below already counts as read.
        UIScene.Base("s,50,lastRead," + T);
        Context.Root["objects.R1.researchItem.techType"] = "NAL";
        Context.Root["objects.R1.researchItem.name"] = "Hull";
        Context.Root["objects.R2.researchItem.finalItemType.techType"] = "WEL";
        Context.Root["objects.R2.researchItem.name"] = "Laser";
        var notifications = RootView.Inst.NotificationManager;
        var feed = RootView.Inst.FeedManager;

        // Read already: into the feed, not onto the HUD.
        UIScene.Base("vp," + T + ",1,|,18,lu,8,7");
        // T is not later than lastRead, so nothing reaches the HUD, but the feed still gets the
        // entry.
        Assert.Empty(UIScene.Hud());
        Assert.Equal("Base reached level 8", Assert.Single(feed.GetFilteredPackages()).Message);

        // Feed flag "0": onto the HUD only.
        UIScene.Base("vp," + (T + 1000) + ",0,|,19,pc,500");
        Assert.Equal("500 coins", notifications.FindItemWithIdInDisplayList("PurchaseCoins").Message);
        // The coin event at T+1000 has feed flag 0, so the feed still holds only the level-up.
        Assert.Single(feed.GetFilteredPackages());

        // The research's tech type (or its final item's) picks the feed category.
        UIScene.Base("vp," + (T + 2000) + ",1,|,20,rc,R1");
        UIScene.Base("vp," + (T + 3000) + ",1,|,21,rc,R2");
        var entries = feed.GetFilteredPackages();
        // Newest first: R2 (T+3000, final item tech WEL) gives ResearchWeapon, R1 (T+2000, NAL)
        // gives ResearchShip, then the level-up.
        Assert.Equal(new[] { "ResearchWeapon", "ResearchShip", "Player" }, entries.Select(p => p.FeedType));
        Assert.Equal("Researched Laser", entries[0].Message);
        Assert.NotNull(notifications.FindItemWithIdInDisplayList("Research"));

        // An event type the client doesn't know leaves no trace.
        UIScene.Base("vp," + (T + 4000) + ",1,|,22,zzz,1");
        // The unknown type "zzz" adds nothing, so the count stays at 3.
        Assert.Equal(3, feed.GetFilteredPackages().Count);
    }

    [Fact]
    public void PlainEventsSetTheChatLanguageAndTellOfFullHelp()
    {
        UIScene.BuildBase();
        Context.Root["s.notification_alliance_FullHelp_upper"] = "HELP";
        Context.Root["s.notification_alliance_FullHelp_lower"] = "All help received";
        try
        {
            // Sender -1 with "chatlang" sets Config's chat language directly.
            UIScene.Base("v,-1,chatlang,de_DE");
            Assert.Equal("de_DE", Config.Inst.ChatLanguage);

            UIScene.Base("v,-1,ahf");
            Assert.Equal("HELP / All help received", UIScene.Text(Assert.Single(UIScene.Hud())));
        }
        finally
        {
            // ChatLanguage is a setting on Config, so it is cleared here to keep de_DE out of
            // other tests.
            Config.Inst.ChatLanguage = null;
        }
    }
}
