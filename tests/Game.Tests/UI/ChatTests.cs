using Game.Entity;
using Game.Tests.Comms;
using Game.UIControllers.ChatDialog.Components;
using UnityEngine;

namespace Game.Tests.UI;

/// <summary>
/// The chat on the HUD: it loads with the base, joins the channel the server puts the player in,
/// sends what the player types and shows what the server says in the channel.
/// </summary>
public class ChatTests : UITest
{
    [Fact]
    public void ChatSendsTypedLinesAndShowsTheChannelsMessages()
    {
        using var s = new GatewaySession();
        UIScene.BuildRoot(s);
        UIScene.Chat();
        Assert.NotNull(RootView.Inst.ChatController);

        Game.Inst.DispatchChat("grp_wolves join ok");
        RootView.Inst.ChatController.SetInputBox("hello all", true);
        Assert.Equal("chat base grp_wolves hello all", UIScene.Sent(s, "chat "));

        Game.Inst.DispatchChat("grp_wolves say 9@77:Bob@None:0@en@en@hi there");
        UIScene.Frames(2);
        var bodies = RootView.Inst.ChatController.GetComponentsInChildren<ChatRowData>().Select(r => UIScene.Get<UILabel>(r, "m_BodyLabel").text);
        Assert.Contains(bodies, b => b.Contains("hi there"));
    }
}
