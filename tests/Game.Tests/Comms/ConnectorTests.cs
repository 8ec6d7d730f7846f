using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using Lib.Core.Process;

namespace Game.Tests.Comms;

public class ConnectorTests
{
	static TcpListener Listen()
	{
		var listener = new TcpListener(IPAddress.Loopback, 0);
		listener.Start();
		return listener;
	}

	static int Port(TcpListener listener) { return ((IPEndPoint)listener.LocalEndpoint).Port; }

	/// <summary>A port of this machine that nothing listens on.</summary>
	internal static int ClosedPort()
	{
		TcpListener listener = Listen();
		listener.Stop();
		return Port(listener);
	}

	static ParallelSocketConnector Connector(string hostname, string fallbackIp, int[] ports, BlockingCollection<SocketConnector.SocketDescOut> results)
	{
		CommsWorld.StartGame();
		return new ParallelSocketConnector("[test]", hostname, fallbackIp, ports, false, Call<SocketConnector.SocketDescOut>.Make(r => results.Add(r)));
	}

	static SocketConnector.SocketDescOut Next(BlockingCollection<SocketConnector.SocketDescOut> results)
	{
		Assert.True(results.TryTake(out SocketConnector.SocketDescOut result, 5000));
		return result;
	}

	[Fact]
	public void ConnectorTriesThePortsInTurnAndReportsTheOneThatAnswers()
	{
		using TcpListener open = Listen();
		var results = new BlockingCollection<SocketConnector.SocketDescOut>();
		Connector("localhost", "127.0.0.1", new[] { ClosedPort(), Port(open) }, results).Start();
		SocketConnector.SocketDescOut result = Next(results);
		Assert.True(result.Successful && result.Socket.IsConnected);
		Assert.Equal(("127.0.0.1", Port(open), 1), (result.RemoteIP, result.Port, result.SuccessfulPortIndex));
		result.Socket.Dispose();
	}

	// Rules, branches and error paths.

	[Fact]
	public void ConnectorsInParallelReportOneFailureAndContinuePastATakenSocket()
	{
		// Two address families (IPv4 from the name, IPv6 from the fallback) whose every port is refused: one failure.
		var results = new BlockingCollection<SocketConnector.SocketDescOut>();
		Connector("localhost", "::1", new[] { ClosedPort(), ClosedPort() }, results).Start();
		Assert.False(Next(results).Successful);
		Assert.False(results.TryTake(out _, 300));

		// Continue after a taken socket goes on to the next port, although the IPv6 side has already failed.
		using TcpListener first = Listen(), second = Listen();
		ParallelSocketConnector connector = Connector("localhost", "::1", new[] { Port(first), Port(second) }, results);
		connector.Start();
		Assert.Equal(Port(first), Next(results).Port);
		Thread.Sleep(300);
		connector.Continue();
		SocketConnector.SocketDescOut next = Next(results);
		Assert.True(next.Successful);
		Assert.Equal(Port(second), next.Port);
	}
}
