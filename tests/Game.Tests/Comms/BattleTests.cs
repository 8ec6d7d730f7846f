/*
 * Tests the battle connection against a local TcpResponder that plays the battle server, over TCP
 * and over UDP. BattleSession builds the game's singletons and a BattleSocketConnection, and its
 * helpers drive the handshake in the order the connection needs: accept the socket, answer the
 * discovery ping with a pong, read the connect Command, reply with a BattleConnection state, then
 * optionally announce a UDP port. Pump runs the connection's Update on the test thread until a
 * condition holds. Any blocking read on the responder runs in a task, so the game keeps running
 * frames while the test waits.
 */
using System.Net;
using System.Net.Sockets;
using Game.Comms.Combat;
using Game.Comms.Platform.Implementation;
using Game.Entity;
using game.combat.comms;
using game.combat.comms.client;
using Ionic.Zlib;
using Lib.Core.Utils;
using Lib.Engine.Event;
using Lib.Engine.GameData;

namespace Game.Tests.Comms;

/// <summary>
/// A battle connection made the way RootView makes it, to a local responder that plays the battle
/// server: Commands in, length-prefixed BattleStates out.
/// </summary>
sealed class BattleSession : IDisposable
{
	/// <summary>
	/// False means plain TCP with no TLS.
	/// </summary>
	public readonly TcpResponder Server = new TcpResponder(false);
	public BattleSocketConnection Comms;
	/// <summary>
	/// Counts OnConnected events; AnswerDiscovery waits for this to rise, and the reconnect test
	/// expects it to reach 2.
	/// </summary>
	public int Connects;
	public bool Joined;

	/// <summary>Connects to the responder; with a silentPort, to that port first.</summary>
	public BattleSession(int silentPort = 0)
	{
		// Game.Inst, RootView and the Scheduler are rebuilt for each session, so no state from an
		// earlier test carries into this connection.
		CommsWorld.StartGame();
		Context.Init();
		Singleton<Scheduler>.RecreateSingleton();
		Singleton<RootView>.RecreateSingleton();
		RootView.Inst.Init(new NullPlatformComms(), null, null, null, null, null, new GameState(), null);
		// The 42 comes back as connect.userId in Join. With a silentPort the list is { silentPort,
		// Server.Port }, so the connection tries the silent port before the responder.
		Comms = new BattleSocketConnection(42, "127.0.0.1", "127.0.0.1", silentPort > 0 ? new[] { silentPort, Server.Port } : new[] { Server.Port });
		Comms.OnConnected += () => Connects++;
		Comms.OnBattleJoined += () => Joined = true;
	}

	/// <summary>
	/// Each pumped frame advances the connection by 0.02 s, while CommsWorld.Pump sleeps about 5 ms
	/// of wall time between frames.
	/// </summary>
	public bool Pump(Func<bool> done, int ms = 5000) { return CommsWorld.Pump(done, () => Comms.Update(0.02f), ms); }

	/// <summary>
	/// Encodes the state as protobuf, then prefixes its varint length, the same framing
	/// TcpResponder.ReadFrame expects.
	/// </summary>
	public static byte[] State(BattleState state) { return TcpResponder.Frame(TcpResponder.Encode(state)); }

	/// <summary>Accepts the game (unless accepted already) and answers its discovery ping (after the given frames).</summary>
	public void AnswerDiscovery(bool accept, params byte[][] beforePong)
	{
		// Taken before the pong is written, so the Pump below waits for a new OnConnected and not
		// an old one.
		int connects = Connects;
		// With accept false the short-circuit skips Accept, for a socket the responder already
		// holds.
		Assert.True(!accept || Server.Accept());
		// The discovery ping is a Command whose pingCommand has id 0.
		Assert.Equal(0u, Server.Read<Command>().pingCommand.id);
		// Any extra frames go out in the same write, ahead of the pong, so the test can check what
		// the game does with states that arrive before discovery ends.
		Server.Write(beforePong.Append(State(new BattleState { pingResponse = new PingPong() })).ToArray());
		Assert.True(Pump(() => Connects > connects));
	}

	/// <summary>Connects and joins battle b1.</summary>
	public void Join(params byte[][] beforePong)
	{
		// Accepts only while the responder has no stream, so Join also works after an earlier test
		// step has already accepted the socket.
		AnswerDiscovery(Server.Stream == null, beforePong);
		Comms.ConnectToBattle("b1", "u1", false, "Ann", 1, 0);
		Connect connect = Server.Read<Command>().connect;
		// Battle id, battle uid and player name come from the ConnectToBattle call; the user id
		// comes from the constructor.
		Assert.Equal(("b1", "u1", 42, "Ann"), (connect.battleId, connect.battleUId, connect.userId, connect.playerName));
		// A BattleConnection with connectionState 0 is the reply after which OnBattleJoined is
		// expected to fire.
		Server.Write(State(new BattleState { battleConnection = new BattleConnection { connectionState = 0 } }));
		Assert.True(Pump(() => Joined));
	}

	/// <summary>Has the server announce a UDP port and returns the responder's UDP socket with the game's first datagram.</summary>
	public (UdpClient udp, UDPClientMessage first, IPEndPoint game) OpenUdp(uint pingInterval)
	{
		// Port 0 lets the system pick a free loopback port, which the next line announces to the
		// game.
		var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
		udp.Client.ReceiveTimeout = 5000;
		Server.Write(State(new BattleState { udp = new UDPhandshake { port = (uint)((IPEndPoint)udp.Client.LocalEndPoint).Port, pingInterval = pingInterval } }));
		var game = new IPEndPoint(IPAddress.Any, 0);
		// Receive blocks, so it runs in a task while the game pumps; game is filled with the
		// sender's endpoint, and the tests send their datagrams back to that endpoint.
		Task<byte[]> receive = Task.Run(() => udp.Receive(ref game));
		Assert.True(Pump(() => receive.IsCompleted));
		// The caller owns the returned UdpClient and disposes it.
		return (udp, Datagram(receive.Result), game);
	}

	/// <summary>Reads the next Command while the game runs its frames.</summary>
	public Command ReadWhilePumping()
	{
		// Read in a task for the same reason as the UDP receive: the game only sends once its
		// frames run.
		Task<Command> read = Task.Run(() => Server.Read<Command>());
		Assert.True(Pump(() => read.IsCompleted));
		return read.Result;
	}

	/// <summary>The game's datagrams carry a 4-byte header before the message.</summary>
	public static UDPClientMessage Datagram(byte[] data) { return TcpResponder.Decode<UDPClientMessage>(data[4..]); }

	/// <summary>A one-fragment datagram: sequence (little-endian), fragment 0, last-fragment flag.</summary>
	public static byte[] Datagram(int seq, BattleState state)
	{
		// The sequence fills two little-endian bytes, so seq 258 gives 2, 1, then fragment 0 and
		// flag 1; the header holds only 16 bits of sequence.
		return new byte[] { (byte)seq, (byte)(seq >> 8), 0, 1 }.Concat(TcpResponder.Encode(state)).ToArray();
	}

	public void Dispose()
	{
		// The connection is told to expect the disconnect and is disposed before the responder
		// shuts.
		Comms.DisconnectExpected();
		Comms.Dispose();
		Server.Dispose();
	}
}

public class BattleTests
{
	[Fact]
	public void BattleSocketJoinsTheBattleQueuesStatesAndSendsCommands()
	{
		using var b = new BattleSession();
		b.Join();
		// Two states 33 ms of server time apart, written in one go.
		b.Server.Write(BattleSession.State(new BattleState { frameNum = 1, serverTime = 100 }), BattleSession.State(new BattleState { frameNum = 2, serverTime = 133 }));
		Assert.True(b.Pump(() => b.Comms.NumQueuedStates == 2));
		// 33 is the gap between serverTime 100 and 133; the call is given the first state's time.
		Assert.Equal(33u, b.Comms.CalculateQueuedTime(100));
		// Each read of NextBattleState takes the next queued state, so the array holds the states
		// in arrival order.
		Assert.Equal(new[] { 1, 2 }, new[] { b.Comms.NextBattleState.frameNum, b.Comms.NextBattleState.frameNum });

		var command = new Command();
		// An infinite direction is expected to go out as no direction, which the null in the
		// assert checks.
		command.AddMoveCommand(7, 1f, 2f, float.PositiveInfinity, false);
		b.Comms.SendCommand(command);
		UnitCommand sent = b.Server.Read<Command>().unitCommands.Single();
		Assert.Equal((7, 1f, 2f, (float?)null), (sent.unit, sent.move.x, sent.move.y, sent.move.direction));
	}

	[Fact]
	public void BattleOverUdpSendsItsStatisticsAndQueuesTheStatesItReceives()
	{
		using var b = new BattleSession();
		b.Join();
		var (udp, first, game) = b.OpenUdp(50);
		using (udp)
		{
			// The game's first datagram is a connect that names the battle and user.
			Assert.Equal(("b1", 42), (first.connect.battleId, first.connect.userId));
			udp.Send(BattleSession.Datagram(1, new BattleState { frameNum = 1 }), game);
			Assert.True(b.Pump(() => b.Comms.NumQueuedStates == 1));
			Assert.Equal(1, b.Comms.NextBattleState.frameNum);
			// The ping sent after frame 1 arrived reports ping number 1 and last frame 1.
			UDPPing ping = BattleSession.Datagram(udp.Receive(ref game)).ping;
			Assert.Equal((1u, 1), (ping.pingNum, ping.lastFrameNum));
		}
	}

	// Rules, branches and error paths.

	[Fact]
	public void BattleStreamDropsStaleFramesPutsFullStatesFirstAndFollowsCompression()
	{
		using var b = new BattleSession();
		// A state that comes before the discovery pong is dropped.
		b.Join(BattleSession.State(new BattleState { time = 5 }));
		Assert.Equal(0, b.Comms.NumQueuedStates);

		// The leading byte marks the body: 1 for a zlib-compressed state, 0 for plain; from the
		// version 1 state on, the stream carries this byte before each state.
		byte[] compressed = new byte[] { 1 }.Concat(ZlibStream.CompressBuffer(TcpResponder.Encode(new BattleState { frameNum = 6 }))).ToArray();
		byte[] plain = new byte[] { 0 }.Concat(TcpResponder.Encode(new BattleState { frameNum = 7 })).ToArray();
		b.Server.Write(BattleSession.State(new BattleState { frameNum = 5 }),
			BattleSession.State(new BattleState { frameNum = 3 }),
			BattleSession.State(new BattleState { frameNum = 2, isfullstate = true }),
			BattleSession.State(new BattleState { version = 1, frameNum = 5 }),
			TcpResponder.Frame(compressed), TcpResponder.Frame(plain));
		// Update is not run while the frames arrive, so all of them sit in the socket buffer and a
		// single Update handles them together.
		Assert.True(CommsWorld.Pump(() => b.Comms.NumStatesInSocketBuffer == 5, () => { }));
		b.Comms.Update(0.02f);
		var frames = new List<int>();
		while (b.Comms.NumQueuedStates > 0) frames.Add(b.Comms.NextBattleState.frameNum);
		// Frame 3 comes after 5 and is dropped; the full state 2 is placed first, although it
		// arrived after 5; both frame 5 states are kept, and 6 and 7 decode through the compressed
		// and plain paths.
		Assert.Equal(new[] { 2, 5, 5, 6, 7 }, frames);
	}

	[Fact]
	public void UdpPingsCountSkippedAndLateFramesAndTestPacketsAreAnswered()
	{
		using var b = new BattleSession();
		b.Join();
		// A handshake with only testpacketsize is answered over TCP with a udpResponse that echoes
		// the size.
		b.Server.Write(BattleSession.State(new BattleState { udp = new UDPhandshake { testpacketsize = 512 } }));
		Assert.Equal(512u, b.ReadWhilePumping().udpResponse.testpacket);

		var (udp, _, game) = b.OpenUdp(300);
		using (udp)
		{
			// Going 1, then 4 skips 2 and 3; 3 then arrives after 4 and is late, so the totals
			// below are skipped 2 and late 1.
			foreach (int frame in new[] { 1, 4, 3 }) udp.Send(BattleSession.Datagram(frame, new BattleState { frameNum = frame }), game);
			uint skipped = 0, late = 0;
			// The counts may be spread over several pings, so they are summed until a late frame
			// shows up.
			while (late == 0)
			{
				UDPPing ping = BattleSession.Datagram(udp.Receive(ref game)).ping;
				skipped += ping.skipped;
				late += ping.outOfOrder;
			}
			Assert.Equal((2u, 1u), (skipped, late));
			// The late frame 3 is not queued.
			Assert.True(b.Pump(() => b.Comms.NumQueuedStates == 2));
		}
	}

	[Fact]
	public void AnUnansweredDiscoveryPingMovesTheBattleToTheNextPort()
	{
		// This responder accepts the game but never answers its ping.
		using var silent = new TcpResponder(false);
		using var b = new BattleSession(silent.Port);
		Assert.True(silent.Accept());
		Assert.NotNull(silent.Read<Command>().pingCommand);
		// Nothing answers; after 5 s the game gives up on this socket and tries the next port.
		Task<bool> next = Task.Run(() => b.Server.Accept());
		Assert.True(b.Pump(() => next.IsCompleted, 9000) && next.Result);
		// The unanswered port never counted as connected.
		Assert.Equal(0, b.Connects);
		// Server.Stream is already set by the accept above, so Join skips accepting.
		b.Join();
	}

	[Fact]
	public void ABrokenBattleLinkReconnectsSilentlyButAClosedOneEnds()
	{
		using var b = new BattleSession();
		b.Join();
		// The link breaks on the game's side, not by the server's close.
		b.Comms.ForceDispose();
		b.AnswerDiscovery(accept: true);
		Assert.Equal(2, b.Connects);
		// Once the second discovery is answered, the reconnect has finished.
		Assert.False(b.Comms.IsReconnecting());

		b.Server.Drop();
		Assert.True(b.Pump(() => !b.Comms.IsConnected));
		// After 300 ms no new connection attempt waits on the listener, so a close by the server
		// ends the link for good.
		Thread.Sleep(300);
		Assert.False(b.Server.Pending);
		// Commands on a closed link are dropped.
		b.Comms.LeaveBattleCommand();
	}

	[Fact]
	public void ABattleWhoseEveryPortIsRefusedReportsTheFailure()
	{
		CommsWorld.StartGame();
		bool failed = false;
		// The only port offered is refused, so both the host name and the fallback IP fail.
		var comms = new BattleSocketConnection(42, "127.0.0.1", "127.0.0.1", new[] { ConnectorTests.ClosedPort() });
		comms.OnConnectionFailed += () => failed = true;
		// OnConnectionFailed is expected within the default 5 s.
		Assert.True(CommsWorld.Pump(() => failed, () => comms.Update(0.02f)));
		Assert.False(comms.IsConnected);
		comms.Dispose();
	}
}
