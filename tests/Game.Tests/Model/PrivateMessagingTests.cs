/*
 * Checks over a gateway session that the conversation list counts as full once it holds
 * conversationsLimit conversations, however far it is from messagesLimit.
 */
using com.belvora.net.proto;
using Game.Comms.Base;
using Game.Entity;
using Game.Tests.Comms;
using Lib.Engine.GameData;
using static Game.Tests.Model.ModelWorld;

namespace Game.Tests.Model;

public class PrivateMessagingTests
{
    [Fact]
    public void ConversationListIsFullAtTheConversationsLimitNotTheMessagesLimit()
    {
        using var s = new GatewaySession();
        // The base connection as Game.InitComms joins it: its replies go to the game.
        using var baseComms = new BaseGatewayConnection(s.Provider, global::Game.Game.Inst);
        StartModel(baseComms);
        Config.Inst.SetPlayerId("42");
        Context.Root["objects.PrivateConversation.messagesLimit"] = 100;
        // Two conversations reach this limit of 2, far below the messagesLimit of 100.
        Context.Root["objects.PrivateConversation.conversationsLimit"] = 2;
        var messaging = RootView.Inst.PrivateMessaging;
        messaging.Init();
        // Init asks for the conversation list over the base connection.
        Assert.Equal("conv base 0/0 enum", s.Read<GPBaseMessage>(GPActions.GP_SEND_BASE_MESSAGE).msg);

        s.Server.Write(GatewaySession.Reply(GPActions.GP_RECEIVE_BASE_MESSAGE, new GPBaseResponse
        {
            msg = "conv client 7/42 info x;7:Ann:0:en:1:5:0;42:Me:0:en:1:5:0;5\n" +
                  "conv client 42/50 info x;42:Me:0:en:1:6:0;50:Bo:0:en:1:6:0;6\n"
        }));
        // Pumps the session until both reply lines have become conversations.
        Assert.True(s.Pump(() => messaging.Conversations.Count == 2));
        Assert.True(messaging.IsFull);
    }
}
