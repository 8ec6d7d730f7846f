// Stands in for the game's servers on this machine: starts them (Servers) where the game's settings,
// src/Game/Config.json, point (the HTTP server at cdnUrl's address and port, the gateway on the
// first of gatewaySslPorts), prints each request on the console, and runs until Ctrl+C.
//
//     dotnet run --project stubs/GameServer
using System;
using System.Threading;
using Game;

namespace GameServer
{
	public static class Program
	{
		public static int Main()
		{
			Config config = Config.Inst;
			Uri cdn = new Uri(config.CDN_URL);
			// The CDN folder that the status reply hands on: cdnPath, under cdnUrl.
			string cdnFolder = new Uri(config.GetCDNPath()).AbsolutePath.Trim('/');
			using (Servers servers = new Servers(cdn.Host, cdn.Port, config.GATEWAY_SERVER_PORTS_SSL[0], cdnFolder, Console.WriteLine))
			{
				Console.WriteLine("Game servers' stand-in: HTTP on " + cdn.Host + ":" + servers.HttpPort + " (status, " + cdn.AbsoluteUri + cdnFolder + "_..., /time), gateway (TLS) on " + cdn.Host + ":" + servers.GatewayPort + "; Ctrl+C stops");
				ManualResetEvent stop = new ManualResetEvent(false);
				Console.CancelKeyPress += (sender, e) =>
				{
					e.Cancel = true;
					stop.Set();
				};
				stop.WaitOne();
			}
			return 0;
		}
	}
}
