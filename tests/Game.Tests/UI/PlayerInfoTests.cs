using Game.Entity;
using Game.Tests.Comms;
using Game.UIControllers;
using Game.UIControllers.PlayerInfo;
using Lib.Core.Utils;
using Lib.Engine.GameData;
using Lib.Engine.UIManagement;
using UnityEngine;

namespace Game.Tests.UI;

/// <summary>
/// Another player's info popup asks the server for the player and shows the answer; its friendship
/// button sends the request, and the server's friendship record shows it on the popup.
/// </summary>
public class PlayerInfoTests : UITest
{
    [Fact]
    public void PlayerInfoShowsThePlayerAndItsButtonRequestsFriendship()
    {
        using var s = new GatewaySession();
        Config.Inst.SetPlayerId("42");
        try
        {
            UIScene.BuildRoot(s);
            s.Base.ConnectToBase("42");
            RootView.Inst.OnDataReady(); // as Game does once the game data is in: messaging and friends start
            Context.Root["objects.Friends.tag"] = "Friends";
            UIScene.Base("t,50,Friends");
            UIScene.Chat();
            UIScene.Base("i,55,social_friends,1");

            GameObject popup = UIScene.NewPrefab("PlayerInfoPopup");
            var controller = popup.AddComponent<PlayerInfoController>();
            UIScene.Set(controller, "mLoadingSection", UIScene.Child(popup, "Loading"));
            UIScene.Set(controller, "mInfoSection", UIScene.Child(popup, "Info"));
            UIScene.Register("UIAssets/Prefabs/PlayerInfo/PlayerInfoPopup.prefab", popup);

            GameEventManager.Inst.SpawnPlayerInfoPopup("77");
            UIScene.Frames(3);
            var shown = (PlayerInfoController)UIManager.Inst.GetDialogPackageWithTag("PlayerInfo").Dialog;
            Assert.Equal("iq 77 player", UIScene.Sent(s, "iq "));
            RootView.Inst.DispatchBProxy("77 rsp player {\"playerName\":\"Bob\",\"allianceId\":\"9\",\"playerLevel\":3}");
            Context info = Context.Root.Get("dialog.infoPopup");
            Assert.Equal(("Bob", true), ((string)info["name"], UIScene.Get<GameObject>(shown, "mInfoSection").activeSelf));

            shown.OnFriendshipClick();
            Assert.Equal("friend base 0/0 reqv 77 Bob  9 3 0", UIScene.Sent(s, "friend "));
            Game.Inst.DispatchSocialFriends("x 42/77 info f;42:1:0:Me:|T|N:5:0:0:0;77:0:0:Bob:|W|Wolves:3:0:0:0;0;0;0");
            Assert.Equal((1, 1), ((int)info["friendship"], (int)info["friend_added"]));
        }
        finally
        {
            Singleton<Config>.RecreateSingleton();
        }
    }
}
