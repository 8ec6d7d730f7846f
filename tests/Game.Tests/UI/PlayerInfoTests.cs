/*
 * Tests another player's info popup against a gateway session. The constructor sets player 42,
 * connects the base, starts messaging and friends, and keeps the dialog.infoPopup context. Open
 * registers the popup prefab, spawns it for player 77, checks the info request, and then feeds the
 * server's profile reply. The tests then press the friendship and conversation buttons and check
 * the outgoing messages. They also feed the server's friend and conversation records and check the
 * state those records produce.
 */
using Game.Entity;
using Game.Tests.Comms;
using Game.UIControllers;
using Game.UIControllers.MessagingDialog;
using Game.UIControllers.PlayerInfo;
using Lib.Core.Utils;
using Lib.Engine.GameData;
using Lib.Engine.UIManagement;
using UnityEngine;

namespace Game.Tests.UI;

/// <summary>
/// Another player's info popup asks the server for the player and shows the answer; its buttons
/// ask for a friendship and start a private conversation, which the server's records then show.
/// </summary>
public class PlayerInfoTests : UITest, IDisposable
{
    /// <summary>
    /// One session per test instance, since xUnit creates a new instance for each test. It is
    /// disposed in Dispose.
    /// </summary>
    private readonly GatewaySession s = new GatewaySession();
    /// <summary>
    /// The popup writes the shown player's data into this context, for example "name" and
    /// "friendship".
    /// </summary>
    private readonly Context mInfo;

    public PlayerInfoTests()
    {
        Config.Inst.SetPlayerId("42");
        UIScene.BuildRoot(s);
        s.Base.ConnectToBase("42");
        RootView.Inst.OnDataReady(); // as Game does once the game data is in: messaging and friends start
        Context.Root["objects.Friends.tag"] = "Friends";
        UIScene.Base("t,50,Friends");
        UIScene.Chat();
        UIScene.Base("i,55,social_friends,1");
        mInfo = Context.Root.Get("dialog.infoPopup");
    }

    /// <summary>
    /// Undoes the constructor's setup: closes the session, clears the UI scene and resets Config so
    /// the player id does not leak.
    /// </summary>
    void IDisposable.Dispose()
    {
        s.Dispose();
        UIScene.Clear();
        Singleton<Config>.RecreateSingleton();
    }

    /// <summary>
    /// moreProfile is spliced into the reply's JSON, so a test can add fields such as
    /// playerVIPRank.
    /// </summary>
    private PlayerInfoController Open(string moreProfile = "")
    {
        GameObject popup = UIScene.NewPrefab("PlayerInfoPopup");
        var controller = popup.AddComponent<PlayerInfoController>();
        UIScene.Set(controller, "mLoadingSection", UIScene.Child(popup, "Loading"));
        UIScene.Set(controller, "mInfoSection", UIScene.Child(popup, "Info"));
        UIScene.Register("UIAssets/Prefabs/PlayerInfo/PlayerInfoPopup.prefab", popup);

        GameEventManager.Inst.SpawnPlayerInfoPopup("77");
        UIScene.Frames(3);
        var shown = (PlayerInfoController)UIManager.Inst.GetDialogPackageWithTag("PlayerInfo").Dialog;
        Assert.Equal("iq 77 player", UIScene.Sent(s, "iq "));
        // The proxy reply for player 77. Once it is dispatched, the name is in the context and the
        // info section is shown in place of the loading section.
        RootView.Inst.DispatchBProxy("77 rsp player {\"playerName\":\"Bob\",\"allianceId\":\"9\",\"allianceTag\":\"W\",\"playerLevel\":3" + moreProfile + "}");
        Assert.Equal(("Bob", true), ((string)mInfo["name"], UIScene.Get<GameObject>(shown, "mInfoSection").activeSelf));
        return shown;
    }

    [Fact]
    public void PlayerInfoShowsThePlayerAndItsButtonRequestsFriendship()
    {
        Open().OnFriendshipClick();
        Assert.Equal("friend base 0/0 reqv 77 Bob  9 3 0", UIScene.Sent(s, "friend "));
        Game.Inst.DispatchSocialFriends("x 42/77 info f;42:1:0:Me:|T|N:5:0:0:0;77:0:0:Bob:|W|Wolves:3:0:0:0;0;0;0");
        // Both values become 1 once the server's friend record lists 77 with 42.
        Assert.Equal((1, 1), ((int)mInfo["friendship"], (int)mInfo["friend_added"]));
    }

    [Fact]
    public void FriendshipRequestCarriesNoVIPRankLeftByThePlayerShownBefore()
    {
        // The first popup shows a VIP rank and is closed. The request from the second popup must
        // match the one with no rank.
        Open(",\"playerVIPRank\":\"V2\"").Close();
        UIScene.Frames(3);
        Open().OnFriendshipClick();
        Assert.Equal("friend base 0/0 reqv 77 Bob  9 3 0", UIScene.Sent(s, "friend "));
    }

    [Fact]
    public void PlayerInfosMessageButtonStartsAConversationThatOpensTheMessages()
    {
        GameObject messaging = UIScene.NewPrefab("Messaging");
        messaging.AddComponent<MessagingDialogController>();
        UIScene.Register("GameAssets/UI/Prefabs/Desktop/Messaging/Messaging.prefab", messaging);

        Open().OnConvoButton();
        Assert.StartsWith("conv base 42/77 send 77:Bob:9:_:0 ", UIScene.Sent(s, "conv base 42/77 "));
        Game.Inst.DispatchPrivateMessaging("42/77 info c;42:Me:0:en:1:0:0;77:Bob:9:en:1:0:0;0");
        UIScene.Frames(3);
        Assert.NotNull(UIManager.Inst.GetDialogPackageWithTag("Messaging"));
        // Starting the conversation closes the info popup and opens the messaging dialog on convo
        // 42/77.
        Assert.Null(UIManager.Inst.GetDialogPackageWithTag("PlayerInfo"));
        Assert.Equal("42/77", RootView.Inst.PrivateMessaging.DefaultConvoId);
    }
}
