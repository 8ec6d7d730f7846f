/*
 * Tests the gateway connections through GatewaySession. In each test the game sends through a
 * connection, the responder reads the resulting Action frames in order and writes replies, and the
 * provider's Update is pumped until the Messenger log or a callback shows the result. The tests
 * cover sign-in and time offset, correlation ids on framework calls, the text formats of base,
 * hydra and sector messages, repeating keep-alives, line splitting and the string table, partial
 * and broken frames, messages that are ignored, and a drop by the server.
 */
using com.belvora.net.proto;
using Game.Comms.Framework;
using Game.Comms.Messages;
using Lib.Core.Process;
using Lib.Core.Utils;
using Action = com.belvora.net.proto.Action;

namespace Game.Tests.Comms;

public class GatewayTests
{
	[Fact]
	public void GatewayConnectsAuthenticatesAndReportsThePlayer()
	{
		using var s = new GatewaySession(authenticate: false);
		AuthenticationResponse got = null;
		s.Provider.OnAuthenticated += r => got = r;

		s.Provider.Authenticate(DevicePlatform.WEB, AuthPlatform.GUEST, "gpl", "token", "secret", "127.0.0.1");
		Action auth = s.Server.Read<Action>();
		Assert.Equal((ActionHandler.GATEWAY_GLOBAL, (int)Actions.AUTHENTICATE), (auth.handler, auth.actionId));
		UserInfo user = TcpResponder.Decode<UserInfo>(auth.payload);
		// The payload is a UserInfo; the token and secret become the auth type and data, and the
		// client technology is "unity".
		Assert.Equal((AuthPlatform.GUEST, "token", "secret", "unity"), (user.authPlatform, user.authType, user.authData, user.clientTechnology));
		// The connect info holds a successful entry for the loopback address the game reached.
		Assert.Contains(user.connectInfo, f => f.result && f.ip == "127.0.0.1");

		// The reply's timestamp is 60 s ahead of the local clock; the offset test allows 59 to 61
		// for the time spent and rounding.
		ulong serverTime = (ulong)OSTime.GetUTCTimeMilli() + 60000;
		s.Server.Write(TcpResponder.ActionFrame(ActionHandler.GATEWAY_GLOBAL, (int)Actions.AUTHENTICATE_RESPONSE,
			new AuthenticationResponse { authenticated = true, playerid = "42", isNew = true }, serverTime));
		Assert.True(s.Pump(() => got != null));
		Assert.True(s.Provider.IsAuthenticated && got.isNew);
		Assert.Equal("42", s.Provider.UserId);
		Assert.InRange(s.Provider.TimeOffsetSeconds, 59, 61);
		// The connections on the provider hear of the sign-in as "*".
		Assert.Equal(new[] { "base:*", "meta:-1:*=*" }, s.Msg.Log);
	}

	[Fact]
	public void FrameworkCallsGetTheResponseThatCarriesTheirCorrelationId()
	{
		using var s = new GatewaySession();
		var got = new List<string>();
		// Both calls go out before any reply, so two requests are outstanding at once.
		s.Framework.GetSettings(Call<FrameworkResponse>.Make(r => got.Add("settings " + r.Successful + " " + r.Data)));
		s.Framework.CheckInviteCode("ABC", Call<FrameworkResponse>.Make(r => got.Add("invite " + r.Successful + " " + r.Data)));

		var settings = s.Read<GPFrameworkApiMessage>(GPActions.GP_SEND_FRAMEWORK_MESSAGE);
		var invite = s.Read<GPFrameworkApiMessage>(GPActions.GP_SEND_FRAMEWORK_MESSAGE);
		Assert.Equal(("getSettings", "checkInviteCode", "ABC"), (settings.endpointId, invite.endpointId, invite.@params.Single()));
		Assert.NotEqual(settings.correlationId, invite.correlationId);

		// Answered in the other order: each callback still gets its own response.
		s.Server.Write(GatewaySession.Reply(GPActions.GP_RECEIVE_FRAMEWORK_MESSAGE, new GPFrameworkApiResponse { correlationId = invite.correlationId }),
			GatewaySession.Reply(GPActions.GP_RECEIVE_FRAMEWORK_MESSAGE, new GPFrameworkApiResponse { correlationId = settings.correlationId, success = true, data = "{}" }));
		Assert.True(s.Pump(() => got.Count == 2));
		// The invite reply sets neither success nor data, so its text is "False" followed by an
		// empty string.
		Assert.Equal(new[] { "invite False ", "settings True {}" }, got);
	}

	[Fact]
	public void BaseConnectionSendsCommandsAndDispatchesReplies()
	{
		using var s = new GatewaySession();
		s.Base.ConnectToBase("42");
		// Sent twice, but only one connect request reaches the server.
		s.Base.ConnectToBase("42");
		s.Base.Move("101", 3, 4, 90);
		// The second ConnectToBase sends nothing.
		Assert.Equal("c 42", s.Read<GPBaseMessage>(GPActions.GP_SEND_BASE_MESSAGE).msg);
		Assert.Equal("c 101 m,3,4,90", s.Read<GPBaseMessage>(GPActions.GP_SEND_BASE_MESSAGE).msg);

		// Two lines: "t,101,ModA,1" is split on commas for the base handler, and "conv client 7
		// hi" goes to private messaging without its "conv client " prefix.
		s.Server.Write(GatewaySession.Reply(GPActions.GP_RECEIVE_BASE_MESSAGE, new GPBaseResponse { msg = "t,101,ModA,1\nconv client 7 hi\n" }));
		Assert.True(s.Pump(() => s.Msg.Log.Count == 2));
		Assert.Equal(new[] { "base:t|101|ModA|1", "conv:7 hi" }, s.Msg.Log);
	}

	[Fact]
	public void HydraConnectionSendsTasksAndRoutesRepliesByPrefix()
	{
		using var s = new GatewaySession();
		// The alliance command travels as a hydra task of type alliance_manager, while chat
		// travels as a base message prefixed "chat base ".
		s.Hydra.SendAllianceManagerCommand(AllianceMessage.AllianceClient2ManagerGetBasic("42", "7"));
		s.Hydra.SendChatCommand("say hi");
		GPHydraMessage task = s.Read<GPHydraMessage>(GPActions.GP_SEND_HYDRA_MESSAGE);
		Assert.Equal(("alliance_manager", "alli mngr get_basic 42 7"), (task.taskType, task.msg));
		Assert.Equal("chat base say hi", s.Read<GPBaseMessage>(GPActions.GP_SEND_BASE_MESSAGE).msg);

		// Replies are routed by their first word and reach the messenger without the "alli client
		// " or "chat client " prefix.
		s.Server.Write(GatewaySession.Reply(GPActions.GP_RECEIVE_HYDRA_MESSAGE, new GPHydraResponse { msg = "alli client basic 7 Wolves" }),
			GatewaySession.Reply(GPActions.GP_RECEIVE_HYDRA_MESSAGE, new GPHydraResponse { msg = "chat client hi" }));
		Assert.True(s.Pump(() => s.Msg.Log.Count == 2));
		Assert.Equal(new[] { "alli:basic 7 Wolves", "chat:hi" }, s.Msg.Log);
	}

	[Fact]
	public void SectorConnectionSendsMapCommandsAndDispatchesMapMessages()
	{
		using var s = new GatewaySession();
		s.Sector.ConnectToMeta(7);
		s.Sector.MoveMeta(7, "f1", 10, 20, "3");
		GPSectorMessage join = s.Read<GPSectorMessage>(GPActions.GP_SEND_SECTOR_MESSAGE);
		GPSectorMessage move = s.Read<GPSectorMessage>(GPActions.GP_SEND_SECTOR_MESSAGE);
		// ConnectToMeta(7) sends "n 7" and MoveMeta sends "c f1 m,10,20,3", both with map id 7.
		Assert.Equal((7, "n 7", 7, "c f1 m,10,20,3"), (join.mapId, join.msg, move.mapId, move.msg));

		s.Server.Write(GatewaySession.Reply(GPActions.GP_RECEIVE_SECTOR_MESSAGE, new GPSectorMessage { mapId = 7, msg = "u,f1,10,20" }));
		Assert.True(s.Pump(() => s.Msg.Log.Count == 1));
		Assert.Equal("meta:7:u,f1,10,20=u|f1|10|20", s.Msg.Log.Single());
	}

	[Fact]
	public void KeepAlivesRepeatUntilTheGameClearsThem()
	{
		using var s = new GatewaySession();
		// Both repeat every 0.05 s until cleared.
		s.Provider.SendPingRepeating(0.05f);
		s.Framework.KeepAliveRepeating(0.05f);
		var seen = new HashSet<string>();
		// The two kinds can interleave in any order, so actions are read until each has been seen
		// once.
		while (seen.Count < 2)
		{
			Action action = s.Server.Read<Action>();
			seen.Add(action.actionId == (int)GPActions.GP_SEND_FRAMEWORK_MESSAGE
				? TcpResponder.Decode<GPFrameworkApiMessage>(action.payload).correlationId + " " + TcpResponder.Decode<GPFrameworkApiMessage>(action.payload).endpointId
				: ((GPActions)action.actionId).ToString());
		}
		// The framework keep-alive uses correlation id -1 with endpoint keepAlive; the provider
		// ping is GP_GATEWAY_PING.
		Assert.Equal(new[] { "-1 keepAlive", "GP_GATEWAY_PING" }, seen.Order());

		// Once cleared (as on a disconnect), at most one send still in flight follows.
		s.Provider.ClearAllRepeatingMessages();
		// Sends a base ping and reads up to it, counting the other actions ahead of it.
		int UntilBasePing()
		{
			s.Base.Ping();
			int others = 0;
			while (s.Server.Read<Action>().actionId != (int)GPActions.GP_SEND_BASE_MESSAGE) others++;
			return others;
		}
		// The first call drains whatever was sent before the clear.
		UntilBasePing();
		Thread.Sleep(300);
		// About six intervals pass during the sleep, yet at most one other action may still come
		// before the ping.
		Assert.InRange(UntilBasePing(), 0, 1);
	}

	// Rules, branches and error paths.

	[Fact]
	public void BaseRepliesSplitOnEveryLineEndAndShareTheStringTable()
	{
		using var s = new GatewaySession();
		// Lines end at \r or \n and blank lines are skipped, so four line ends give three
		// dispatches; the first line's "Hi~7" is logged as "Hi", and the later bare "~7" is logged
		// as "Hi" too.
		s.Server.Write(GatewaySession.Reply(GPActions.GP_RECEIVE_BASE_MESSAGE, new GPBaseResponse { msg = "o,Hi~7,b\r\n\r\n~7,x\nfriend client add 9\n" }));
		Assert.True(s.Pump(() => s.Msg.Log.Count == 3));
		Assert.Equal(new[] { "base:o|Hi|b", "base:Hi|x", "friend:add 9" }, s.Msg.Log);
	}

	[Fact]
	public void BadFramesWaitForTheirRestOrAreSkippedAlone()
	{
		using var s = new GatewaySession();
		// A frame split across two reads is handled once it is whole.
		byte[] frame = GatewaySession.Reply(GPActions.GP_RECEIVE_BASE_MESSAGE, new GPBaseResponse { msg = "split" });
		// Three bytes are not a whole frame, so nothing may be dispatched in the 300 ms.
		s.Server.Write(frame[..3]);
		Assert.False(s.Pump(() => s.Msg.Log.Count > 0, 300));
		s.Server.Write(frame[3..]);
		Assert.True(s.Pump(() => s.Msg.Log.Count == 1));

		// A payload that does not decode is dropped; the message after it still arrives.
		var broken = new Action { handler = ActionHandler.GATEWAY_GAME_PLAY, actionId = (int)GPActions.GP_RECEIVE_BASE_MESSAGE, payload = new byte[] { 0x0A, 0x05, 0x61 } };
		// The broken frame is well framed, so only its payload fails to decode and the next frame
		// is still read.
		s.Server.Write(TcpResponder.Frame(TcpResponder.Encode(broken)), GatewaySession.Reply(GPActions.GP_RECEIVE_BASE_MESSAGE, new GPBaseResponse { msg = "after" }));
		Assert.True(s.Pump(() => s.Msg.Log.Count == 2));
		Assert.Equal(new[] { "base:split", "base:after" }, s.Msg.Log);
	}

	[Fact]
	public void UnknownAndUnexpectedMessagesAreIgnored()
	{
		using var s = new GatewaySession();
		var got = new List<string>();
		s.Framework.GetInviteCode(Call<FrameworkResponse>.Make(r => got.Add(r.Data)));
		string id = s.Read<GPFrameworkApiMessage>(GPActions.GP_SEND_FRAMEWORK_MESSAGE).correlationId;

		// In turn: an unknown global action, an unknown game-play action, a hydra reply with an
		// unknown prefix, a keep-alive reply with correlation id -1, an unknown correlation id,
		// the awaited id twice, and a base message that ends the wait.
		s.Server.Write(
			GatewaySession.Reply<object>(ActionHandler.GATEWAY_GLOBAL, 99, null),
			GatewaySession.Reply<object>(ActionHandler.GATEWAY_GAME_PLAY, 77, null),
			GatewaySession.Reply(GPActions.GP_RECEIVE_HYDRA_MESSAGE, new GPHydraResponse { msg = "nobody client x" }),
			GatewaySession.Reply(GPActions.GP_RECEIVE_FRAMEWORK_MESSAGE, new GPFrameworkApiResponse { correlationId = "-1", success = true, data = "keepAlive" }),
			GatewaySession.Reply(GPActions.GP_RECEIVE_FRAMEWORK_MESSAGE, new GPFrameworkApiResponse { correlationId = "999", success = true, data = "stray" }),
			GatewaySession.Reply(GPActions.GP_RECEIVE_FRAMEWORK_MESSAGE, new GPFrameworkApiResponse { correlationId = id, success = true, data = "first" }),
			GatewaySession.Reply(GPActions.GP_RECEIVE_FRAMEWORK_MESSAGE, new GPFrameworkApiResponse { correlationId = id, success = true, data = "again" }),
			GatewaySession.Reply(GPActions.GP_RECEIVE_BASE_MESSAGE, new GPBaseResponse { msg = "end" }));
		Assert.True(s.Pump(() => s.Msg.Log.Count == 1));
		Assert.Equal("base:end", s.Msg.Log.Single());
		// Only the first reply to the id reaches the callback; the repeat is ignored.
		Assert.Equal(new[] { "first" }, got);
		// None of these messages closes the connection.
		Assert.True(s.Provider.IsConnected);
	}

	[Fact]
	public void ServerDroppingTheGatewayHandsTheDisconnectToTheGame()
	{
		using var s = new GatewaySession();
		s.Server.Drop();
		// The game takes the disconnect on its main thread.
		Assert.True(s.Pump(() =>
		{
			// The disconnect reaches the game through the main-thread queue, so the pump runs that
			// queue each frame.
			ThreadManager.Inst.UpdateMainThread();
			return global::Game.Game.Inst.IsDisconnecting;
		}));
		Assert.False(s.Provider.IsConnected);

		// Sends on a dropped or disposed link are refused without throwing.
		Assert.False(s.Provider.SendPing());
		s.Base.Ping();
		s.Base.Disconnect();
		s.Base.Ping();
		s.Sector.Disconnect();
		s.Sector.ConnectToMeta(7);
		// Neither connection reports itself up after the disconnects and refused sends.
		Assert.False(s.Base.Connected || s.Sector.Ready);
	}
}
