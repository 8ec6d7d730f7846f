// Test helper: the gateway comms joined as Game.InitComms joins them (one GameServiceProvider with
// the hydra, framework, base and sector connections on it), connected over TLS to a local
// responder that the game finds through Config, and the messenger that records what they
// dispatch.
using com.belvora.net.proto;
using Game.Comms;
using Game.Comms.Base;
using Game.Comms.Framework;
using Game.Comms.Hydra;
using Game.Comms.Sector;
using Action = com.belvora.net.proto.Action;

namespace Game.Tests.Comms;

/// <summary>
/// Records each dispatch as "prefix:text" so tests can compare the exact list and order of what the
/// connections delivered.
/// </summary>
sealed class Messenger : IBaseMessenger, IHydraMessenger, ISectorMessenger
{
	/// <summary>
	/// Written only from the dispatch methods; the gateway session clears it after sign-in.
	/// </summary>
	public readonly List<string> Log = new List<string>();

	public void DispatchBase(string[] tokens) { Log.Add("base:" + string.Join("|", tokens)); }
	public void DispatchPrivateMessaging(string command) { Log.Add("conv:" + command); }
	public void DispatchSocialFriends(string command) { Log.Add("friend:" + command); }
	public void DispatchChat(string command) { Log.Add("chat:" + command); }
	public void DispatchBProxy(string msg) { Log.Add("bproxy:" + msg); }
	public void DispatchAlliance(string command) { Log.Add("alli:" + command); }
	public void DispatchGameInfo(string command) { Log.Add("gi:" + command); }
	public void DispatchOnlineStatus(string command) { Log.Add("online:" + command); }
	/// <summary>
	/// Tokens are joined with "|", so DispatchMeta("u,f1", ["u","f1"], 7) logs "meta:7:u,f1=u|f1".
	/// </summary>
	public void DispatchMeta(string fullMsg, string[] tokens, int mapId) { Log.Add("meta:" + mapId + ":" + fullMsg + "=" + string.Join("|", tokens)); }
}

/// <summary>
/// Tests use Pump to run the provider and Read and Reply for the game-play actions; Dispose shuts
/// the connections before their provider and the responder last.
/// </summary>
sealed class GatewaySession : IDisposable
{
	/// <summary>
	/// True means each accept is wrapped in TLS with a fresh self-signed certificate for localhost.
	/// </summary>
	public readonly TcpResponder Server = new TcpResponder(true);
	public readonly Messenger Msg = new Messenger();
	public readonly GameServiceProvider Provider;
	public readonly HydraGatewayConnection Hydra;
	public readonly FrameworkGatewayConnection Framework;
	public readonly BaseGatewayConnection Base;
	public readonly SectorGatewayConnection Sector;

	/// <summary>
	/// Connects and answers the discovery ping; with authenticate, also signs in as player 42.
	/// </summary>
	public GatewaySession(bool authenticate = true)
	{
		CommsWorld.StartGame();
		// Config must be set before Connect, which reads the host name, IP and the responder's
		// port back from it.
		Config.Inst.SetGatewaySSL_IP_Hostname("127.0.0.1", "localhost");
		Config.Inst.SetServerPorts(Server.Port.ToString(), null);

		Provider = new GameServiceProvider();
		bool connected = false;
		// Holds the latest value the provider reports, so the pump below waits for a true.
		Provider.OnConnectionChanged += c => connected = c;
		Hydra = new HydraGatewayConnection(Provider, Msg);
		Framework = new FrameworkGatewayConnection(Provider);
		Base = new BaseGatewayConnection(Provider, Msg);
		Sector = new SectorGatewayConnection(Provider, Msg);
		// Every connection is built on the provider before it connects, so all of them receive its
		// events from the start.
		Provider.Connect(Config.Inst.GATEWAY_SERVER_HOSTNAME_SSL, Config.Inst.GATEWAY_SERVER_IP_SSL, Config.Inst.GATEWAY_SERVER_PORTS_SSL);

		Assert.True(Server.Accept());
		Action ping = Server.Read<Action>();
		// The first frame the game sends is a PING on the global handler; a PONG with no payload
		// is the answer after which the connection is expected to be reported.
		Assert.Equal((ActionHandler.GATEWAY_GLOBAL, (int)Actions.PING), (ping.handler, ping.actionId));
		Server.Write(TcpResponder.ActionFrame<object>(ActionHandler.GATEWAY_GLOBAL, (int)Actions.PONG, null));
		Assert.True(Pump(() => connected));

		if (authenticate)
		{
			// Player 42 is signed in through the same AUTHENTICATE exchange GatewayTests checks in
			// detail.
			Provider.Authenticate(DevicePlatform.WEB, AuthPlatform.GUEST, "gpl", "token", "secret", "127.0.0.1");
			Assert.Equal((int)Actions.AUTHENTICATE, Server.Read<Action>().actionId);
			Server.Write(Reply(ActionHandler.GATEWAY_GLOBAL, (int)Actions.AUTHENTICATE_RESPONSE, new AuthenticationResponse { authenticated = true, playerid = "42" }));
			Assert.True(Pump(() => Provider.IsAuthenticated));
			// The sign-in itself logs entries, and these are cleared so tests see only what they
			// cause.
			Msg.Log.Clear();
		}
	}

	/// <summary>
	/// Provider.Update is the frame work; the connections on it need no update of their own here.
	/// </summary>
	public bool Pump(Func<bool> done, int ms = 5000) { return CommsWorld.Pump(done, Provider.Update, ms); }

	public static byte[] Reply<T>(ActionHandler handler, int actionId, T payload) { return TcpResponder.ActionFrame(handler, actionId, payload); }

	/// <summary>
	/// Shorthand for replies on the game-play handler, which is where all the base, hydra, sector
	/// and framework traffic travels.
	/// </summary>
	public static byte[] Reply<T>(GPActions actionId, T payload) { return TcpResponder.ActionFrame(ActionHandler.GATEWAY_GAME_PLAY, (int)actionId, payload); }

	/// <summary>Reads the next game-play action, checks its id and returns its payload.</summary>
	public T Read<T>(GPActions actionId)
	{
		Action action = Server.Read<Action>();
		// Fails the test if the next action is not on the game-play handler or has a different id;
		// there is no skipping ahead.
		Assert.Equal((ActionHandler.GATEWAY_GAME_PLAY, (int)actionId), (action.handler, action.actionId));
		return TcpResponder.Decode<T>(action.payload);
	}

	public void Dispose()
	{
		// Marks the disconnect as the user's own before the connections and the provider are
		// disposed.
		Provider.UserTriggeredDisconnect = true;
		Hydra.Dispose();
		Framework.Dispose();
		Base.Dispose();
		Sector.Dispose();
		Provider.Dispose();
		Server.Dispose();
	}
}
