/*
 * Runs GatewayConnection end to end against GatewayResponder. The client connects over TLS and
 * must send a ping first. The server then answers with a burst of framed actions that arrives in
 * two writes, and the client's events, handshake state and clock offset are checked. The shared
 * build environment and the game scene are global state, so the finally block restores and
 * destroys them even when an assertion fails.
 */
using System.Text;
using com.belvora.net.proto;
using Ionic.Zlib;
using Lib.Core.Process;
using Lib.Engine.Comms;
using ProtoAction = com.belvora.net.proto.Action;

namespace Game.Tests.LibEngine;

public class GatewayTests
{
	[Fact]
	public void GatewayConnectsOverTlsPingsAndDeliversFramedActions()
	{
		string buildEnv = global::Game.Config.Inst.BUILD_ENV;
		// The previous build environment is saved just above and written back in the finally
		// block.
		global::Game.Config.Inst.InitServerConfigData("{\"buildEnv\":\"sandbox\"}");
		global::Game.Game game = EngineScene.StartGame();
		using GatewayResponder server = new GatewayResponder();
		GatewayConnection gateway = new GatewayConnection();
		bool connected = false;
		List<ProtoAction> actions = new List<ProtoAction>();
		List<string> responses = new List<string>();
		gateway.OnConnected += () => connected = true;
		gateway.OnAuthenticated += r => responses.Add("auth " + r.playerid);
		gateway.OnErrorResponse += (code, message) => responses.Add(code + " " + message);
		gateway.OnActionEvent += a =>
		{
			actions.Add(a);
			// Only the first delivery throws, and the test still waits for a second action, so one
			// failing subscriber must not stop later actions from reaching the handlers.
			if (actions.Count == 1) throw new InvalidOperationException("a failing handler");
		};
		try
		{
			gateway.ConnectToServer("127.0.0.1", "127.0.0.1", new[] { server.Port });
			server.Accept();
			ProtoAction ping = server.Read();
			Assert.Equal(ActionHandler.GATEWAY_GLOBAL, ping.handler);
			Assert.Equal((int)Actions.PING, ping.actionId);

			// The server claims to be 60 s ahead, and TimeOffsetMilli is later expected to fall
			// within 59000 to 61000 ms of that.
			ulong serverTime = (ulong)DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + 60000;
			byte[] auth = server.Frame(ActionHandler.GATEWAY_GLOBAL, (int)Actions.AUTHENTICATE_RESPONSE, server.Encode(new AuthenticationResponse { authenticated = true, playerid = "42" }));
			byte[] error = server.Frame(ActionHandler.GATEWAY_GLOBAL, (int)Actions.ERROR_RESPONSE, server.Encode(new ErrorResponse { errorCode = ErrorCodes.SERVER_BUSY, errorMessage = "busy" }));
			byte[] play = server.Frame(ActionHandler.GATEWAY_GAME_PLAY, 4, Encoding.ASCII.GetBytes("abc"), serverTime);
			// The payload is a one-byte prefix followed by zlib data, and the delivered action is
			// expected to carry the decompressed text "map".
			byte[] map = server.Frame(ActionHandler.GATEWAY_MAP_ZIP, 1, new byte[] { 1 }.Concat(ZlibStream.CompressBuffer(Encoding.ASCII.GetBytes("map"))).ToArray());
			// A PONG with no payload leads the stream, followed by auth, error, play and map.
			byte[] all = server.Frame(ActionHandler.GATEWAY_GLOBAL, (int)Actions.PONG, null).Concat(auth).Concat(error).Concat(play).Concat(map).ToArray();
			// The last four bytes are held back, and after a pause they are sent, so the final
			// frame arrives split and the client must keep the partial frame until the rest comes.
			server.Write(all.Take(all.Length - 4).ToArray());
			Thread.Sleep(50);
			server.Write(all.Skip(all.Length - 4).ToArray());
			// The wait is for two actions because PONG, auth and error go to their own events and
			// only the play and map frames reach OnActionEvent.
			Assert.True(SpinWait.SpinUntil(() => { gateway.Update(); return actions.Count == 2; }, 5000));

			Assert.True(connected);
			Assert.True(gateway.IsConnected);
			Assert.True(gateway.IsAuthenticated);
			Assert.Equal(new[] { "auth 42", "SERVER_BUSY busy" }, responses);
			Assert.InRange(gateway.TimeOffsetMilli, 59000L, 61000L);
			Assert.Equal(ActionHandler.GATEWAY_GAME_PLAY, actions[0].handler);
			Assert.Equal("abc", Encoding.ASCII.GetString(actions[0].payload));
			Assert.Equal("map", Encoding.ASCII.GetString(actions[1].payload));

			gateway.SendMessage(ActionHandler.GATEWAY_GAME_PLAY, (int)GPActions.GP_SEND_BASE_MESSAGE);
			ProtoAction sent = server.Read();
			Assert.Equal(ActionHandler.GATEWAY_GAME_PLAY, sent.handler);
			Assert.Equal((int)GPActions.GP_SEND_BASE_MESSAGE, sent.actionId);

			server.Close();
			// After the server drops the connection, main-thread work is pumped until the game
			// reports it is disconnecting.
			Assert.True(SpinWait.SpinUntil(() => { ThreadManager.Inst.UpdateMainThread(); return game.IsDisconnecting; }, 5000));
			Assert.False(gateway.IsConnected);
		}
		finally
		{
			gateway.Dispose();
			EngineScene.Destroy(game);
			global::Game.Config.Inst.InitServerConfigData("{\"buildEnv\":\"" + buildEnv + "\"}");
		}
	}
}
