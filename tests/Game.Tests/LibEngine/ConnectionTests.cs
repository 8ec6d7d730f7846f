/*
 * Drives ConnectionAsync, ConnectionFallback and ConnectionAsyncEncrypted over real loopback
 * sockets. Connection events arrive on other threads, so each wait is bounded by WAIT_MS, either
 * through ManualResetEventSlim or through SpinWait.SpinUntil. Read keeps reading until it has the
 * requested bytes or the stream ends. BrokenWriteStream sits under an SslStream so that writes can
 * be made to fail once the TLS handshake is done, which lets the encrypted send-completion path be
 * reached by reflection.
 */
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using Lib.Engine.Comms;

namespace Game.Tests.LibEngine;

public class ConnectionTests
{
	/// <summary>
	/// Upper bound in milliseconds on every wait, so a missing event fails the test instead of
	/// hanging it.
	/// </summary>
	private const int WAIT_MS = 5000;

	private static string Read(NetworkStream stream, int count)
	{
		byte[] buffer = new byte[count];
		int got = 0;
		// With no data before the timeout, Read throws instead of blocking forever.
		stream.ReadTimeout = WAIT_MS;
		while (got < count)
		{
			int n = stream.Read(buffer, got, count - got);
			// A zero-byte read means the peer closed. The bytes received so far are returned, so
			// the assertion shows what actually arrived.
			if (n <= 0) break;
			got += n;
		}
		return Encoding.ASCII.GetString(buffer, 0, got);
	}

	/// <summary>A transport whose writes fail, once Broken is set, with an IOException that wraps nothing.</summary>
	private sealed class BrokenWriteStream(Stream inner) : Stream
	{
		/// <summary>
		/// Set only after the handshake, so that the handshake's own writes go through.
		/// </summary>
		public bool Broken;
		public override bool CanRead => true;
		public override bool CanSeek => false;
		public override bool CanWrite => true;
		public override long Length => throw new NotSupportedException();
		public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
		public override void Flush() => inner.Flush();
		public override int Read(byte[] buffer, int offset, int count) => inner.Read(buffer, offset, count);
		public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
		public override void SetLength(long value) => throw new NotSupportedException();
		public override void Write(byte[] buffer, int offset, int count)
		{
			if (Broken) throw new IOException("connection reset");
			inner.Write(buffer, offset, count);
		}
	}

	[Fact]
	public void ConnectionSendsAndReceivesOverALocalSocketAndReportsTheRemoteClose()
	{
		// Port 0 asks the OS for a free port, which is read back from LocalEndpoint.
		TcpListener server = new TcpListener(IPAddress.Loopback, 0);
		server.Start();
		int port = ((IPEndPoint)server.LocalEndpoint).Port;
		ConnectionAsync connection = new ConnectionAsync();
		ManualResetEventSlim connected = new ManualResetEventSlim(), disconnected = new ManualResetEventSlim();
		StringBuilder received = new StringBuilder();
		connection.Connected += c => connected.Set();
		connection.Disconnected += c => disconnected.Set();
		// DataReceived runs on a connection thread while the test polls the text, so both sides
		// lock the builder.
		connection.DataReceived += (c, data) => { lock (received) received.Append(Encoding.ASCII.GetString(data.ToArray())); };

		connection.Connect("localhost", "127.0.0.1", port, WAIT_MS);
		using TcpClient peer = server.AcceptTcpClient();
		Assert.True(connected.Wait(WAIT_MS));
		Assert.True(connection.IsConnected);

		byte[] message = Encoding.ASCII.GetBytes("xxhello");
		// Send returns the number of bytes it sent. Offset 2 skips the "xx".
		Assert.Equal(5, connection.Send(message, 2, 5));
		NetworkStream stream = peer.GetStream();
		Assert.Equal("hello", Read(stream, 5));

		RepeatingSendHandle handle = connection.SendRepeating(Encoding.ASCII.GetBytes("p"), 0.05f);
		// The handle must be valid, and at least one repeat must reach the peer, before it is
		// cleared.
		Assert.True(handle.IsValid);
		Assert.Equal("p", Read(stream, 1));
		connection.ClearRepeating(handle);

		stream.Write(Encoding.ASCII.GetBytes("world"));
		// Polls until exactly "world" has arrived, since the data may come in more than one
		// callback.
		Assert.True(SpinWait.SpinUntil(() => { lock (received) return received.ToString() == "world"; }, WAIT_MS));

		peer.Close();
		// A close from the peer must raise Disconnected and mark the connection as closed
		// remotely.
		Assert.True(disconnected.Wait(WAIT_MS));
		Assert.True(connection.ClosedRemotely);
		Assert.False(connection.IsConnected);
		// Once disconnected, Send returns -1 instead of throwing.
		Assert.Equal(-1, connection.Send(message, 0, 1));
		server.Stop();
	}

	[Fact]
	public void ConnectFailuresReportConnectFailedNotDisconnected()
	{
		TcpListener closed = new TcpListener(IPAddress.Loopback, 0);
		closed.Start();
		int port = ((IPEndPoint)closed.LocalEndpoint).Port;
		// Stopping the listener leaves a port that nothing listens on, so the connection is
		// refused.
		closed.Stop();

		// One refused address and one that cannot be parsed: both must raise ConnectFailed and
		// dispose the connection, never Disconnected.
		foreach (string ip in new[] { "127.0.0.1", "not-an-ip" })
		{
			ConnectionAsync connection = new ConnectionAsync();
			ManualResetEventSlim failed = new ManualResetEventSlim();
			bool disconnected = false;
			connection.ConnectFailed += c => failed.Set();
			connection.Disconnected += c => disconnected = true;
			connection.Connect("localhost", ip, port, WAIT_MS);
			Assert.True(failed.Wait(WAIT_MS));
			Assert.True(SpinWait.SpinUntil(() => connection.IsDisposed, WAIT_MS));
			Assert.False(disconnected);
		}
	}

	[Fact]
	public void DisconnectAllClosesEveryFallbackConnection()
	{
		TcpListener server = new TcpListener(IPAddress.Loopback, 0);
		server.Start();
		int port = ((IPEndPoint)server.LocalEndpoint).Port;
		ConnectionFallback[] connections = { new ConnectionFallback(), new ConnectionFallback() };
		foreach (ConnectionFallback connection in connections)
		{
			connection.Connect("localhost", "127.0.0.1", port, WAIT_MS);
			// Connect has already finished when it returns, because IsConnected is checked
			// straight after it.
			Assert.True(connection.IsConnected);
		}

		// Each Dispose takes its connection off the manager's list while the list is walked.
		ConnectionFallbackManager.Inst.DisconnectAll();
		Assert.All(connections, c => Assert.False(c.IsConnected));
		server.Stop();
	}

	[Fact]
	public void EncryptedSendCompletesWhenTheWriteFailsWithAnIOExceptionWithoutInnerException()
	{
		using GatewayResponder server = new GatewayResponder();
		using TcpClient client = new TcpClient("127.0.0.1", server.Port);
		BrokenWriteStream transport = new BrokenWriteStream(client.GetStream());
		using SslStream ssl = new SslStream(transport, false, (sender, certificate, chain, errors) => true);
		// The server's accept runs on another task, because AuthenticateAsClient blocks until the
		// server side answers the handshake.
		Task accept = Task.Run(server.Accept);
		ssl.AuthenticateAsClient("gateway");
		Assert.True(accept.Wait(WAIT_MS));
		ConnectionAsyncEncrypted connection = new ConnectionAsyncEncrypted();
		// Puts the authenticated stream into the private field, so OnSendInternal works on it
		// without a real Connect.
		typeof(ConnectionAsyncEncrypted).GetField("mSslStream", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(connection, ssl);

		// The write now fails with an IOException that has no InnerException, which is the case
		// being tested.
		transport.Broken = true;
		IAsyncResult write = ssl.BeginWrite(new byte[] { 1 }, 0, 1, null, null);
		MethodInfo onSend = typeof(ConnectionAsyncEncrypted).GetMethod("OnSendInternal", BindingFlags.Instance | BindingFlags.NonPublic);
		// OnSendInternal receives the failed write's result. The call must not throw;
		// Record.Exception returns null when nothing was thrown.
		Assert.Null(Record.Exception(() => onSend.Invoke(connection, new object[] { write })));
	}
}
