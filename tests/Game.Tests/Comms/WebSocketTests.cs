/*
 * Runs a local TLS WebSocket server and drives the game's WebSocket connection against it,
 * checking connect, send, receive, repeating sends and a remote close. WebSocketResponder collects
 * what its sessions receive on the server's own threads. The client side only moves forward as the
 * tests pump engine frames or the fallback manager's update.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Lib.Engine.Comms;
using UnityEngine;
using WebSocketSharp.Server;

namespace Game.Tests.Comms;

/// <summary>A secure WebSocket server on 127.0.0.1 that keeps what it receives.</summary>
sealed class WebSocketResponder : IDisposable
{
	public readonly ConcurrentQueue<byte[]> Received = new ConcurrentQueue<byte[]>();
	public readonly int Port;
	readonly WebSocketServer mServer;

	sealed class Keep : WebSocketBehavior
	{
		public ConcurrentQueue<byte[]> Into;
		protected override void OnMessage(WebSocketSharp.MessageEventArgs e) { Into.Enqueue(e.RawData); }
	}

	public WebSocketResponder()
	{
		// Binding to port 0 lets the system pick a free loopback port, which is released for the
		// server to take.
		var probe = new TcpListener(IPAddress.Loopback, 0);
		probe.Start();
		Port = ((IPEndPoint)probe.LocalEndpoint).Port;
		probe.Stop();
		mServer = new WebSocketServer(IPAddress.Loopback, Port, true);
		using (RSA key = RSA.Create(2048))
		{
			var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
			// The certificate is self-signed and valid from a day before now to a day after, so it
			// is current while the test runs.
			mServer.SslConfiguration.ServerCertificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
		}
		mServer.SslConfiguration.EnabledSslProtocols = SslProtocols.None;
		mServer.Log.Output = (data, path) => { };
		// Each session gets its own Keep, and all of them write into the one Received queue.
		mServer.AddWebSocketService<Keep>("/", () => new Keep { Into = Received });
		mServer.Start();
	}

	public void Send(byte[] data) { mServer.WebSocketServices["/"].Sessions.Broadcast(data); }

	/// <summary>
	/// Stopping only while listening lets a test dispose the server early and the using statement
	/// dispose it again.
	/// </summary>
	public void Dispose() { if (mServer.IsListening) mServer.Stop(); }
}

public class WebSocketTests
{
	static ConnectionWebSocket Connect(WebSocketResponder server, List<string> events)
	{
		var connection = new ConnectionWebSocket { GlobalMonoBehaviour = CommsWorld.StartGame() };
		connection.Connected += c => events.Add("connected");
		connection.ConnectFailed += c => events.Add("failed");
		connection.Disconnected += c => events.Add("disconnected");
		connection.DataReceived += (c, data) => events.Add("data " + string.Join(",", data.ToArray()));
		connection.Connect("localhost", "127.0.0.1", server.Port, 5000);
		// Waits for the first event of any kind, then requires it to be the connect and nothing
		// else.
		Assert.True(CommsWorld.Pump(() => events.Count > 0, () => EngineLoop.RunFrame(0.02f)));
		Assert.Equal("connected", events.Single());
		return connection;
	}

	[Fact]
	public void WebSocketConnectionConnectsSendsAndReceives()
	{
		using var server = new WebSocketResponder();
		var events = new List<string>();
		ConnectionWebSocket connection = Connect(server, events);
		connection.Send(new byte[] { 1, 2, 3 }, 0, 3);
		// No step is needed here because the server receives on its own threads.
		Assert.True(CommsWorld.Pump(() => server.Received.Count == 1, () => { }));
		Assert.Equal(new byte[] { 1, 2, 3 }, server.Received.Single());

		server.Send(new byte[] { 9, 8 });
		// Received data reaches DataReceived only while the fallback manager updates; events[0] is
		// the connect.
		Assert.True(CommsWorld.Pump(() => events.Count == 2, ConnectionFallbackManager.Inst.Update));
		Assert.Equal("data 9,8", events[1]);
		connection.Dispose();
	}

	// Rules, branches and error paths.

	[Fact]
	public void WebSocketRepeatsSendsUntilClearedAndReportsARemoteClose()
	{
		using var server = new WebSocketResponder();
		var events = new List<string>();
		ConnectionWebSocket connection = Connect(server, events);
		// At 0.05 s intervals, two copies arriving show that the send repeats.
		RepeatingSendHandle handle = connection.SendRepeating(new byte[] { 7 }, 0.05f);
		Assert.True(CommsWorld.Pump(() => server.Received.Count >= 2, ConnectionFallbackManager.Inst.Update));
		connection.ClearRepeating(handle);
		int sent = server.Received.Count;
		CommsWorld.Pump(() => false, ConnectionFallbackManager.Inst.Update, 300);
		// A send already under way when ClearRepeating runs may still land, so the count may grow
		// by one at most.
		Assert.InRange(server.Received.Count, sent, sent + 1);

		server.Dispose();
		// A close from the server side must drop the connection and leave Disconnected as the last
		// event.
		Assert.True(CommsWorld.Pump(() => !connection.IsConnected, ConnectionFallbackManager.Inst.Update));
		Assert.Equal("disconnected", events.Last());

		// Without a host name there is nothing to connect to.
		var noHost = new ConnectionWebSocket();
		bool failed = false;
		noHost.ConnectFailed += c => failed = true;
		noHost.Connect(null, "127.0.0.1", server.Port, 5000);
		// ConnectFailed fires inside Connect itself, since nothing is pumped before the check.
		Assert.True(failed);
	}
}
