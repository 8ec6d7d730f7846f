// Stands in for the game's servers on this machine, which can't be had here: one HTTP listener for
// the maintenance status, the internet check's fallback endpoint and the CDN (Cdn.cs), and the TLS
// gateway (Gateway.cs). It answers what the client's start asks, for a new player, and prints each
// request it gets; it is not the game's server rebuilt. Port 0 takes a free port, as the tests do.
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Game;
using Newtonsoft.Json.Linq;

namespace GameServer
{
	public sealed class Servers : IDisposable
	{
		/// <summary>The status page under Config's maintenanceUrl (MaintenanceState.BuildUrl).</summary>
		private const string STATUS_PATH = "/service/status";
		/// <summary>The internet check's fallback endpoint, Config's frameworkExternalApiHostRoot.</summary>
		private const string TIME_PATH = "/time";
		/// <summary>The name the gateway's address goes by (Config.json's gatewaySslHostname).</summary>
		private const string HOST_NAME = "localhost";

		private readonly TcpListener mHttp;
		private readonly Gateway mGateway;
		private readonly Cdn mCdn = new Cdn();
		private readonly string mAddress;
		private readonly string mCdnFolder;
		private readonly Action<string> mPrint;

		/// <summary>
		/// Listens on address: HTTP on httpPort, the gateway on gatewayPort. The status reply
		/// sends the client to cdnFolder on the CDN and to this gateway.
		/// </summary>
		public Servers(string address, int httpPort, int gatewayPort, string cdnFolder, Action<string> print)
		{
			mAddress = address;
			mCdnFolder = cdnFolder;
			mPrint = print;
			mHttp = new TcpListener(IPAddress.Parse(address), httpPort);
			mHttp.Start();
			mGateway = new Gateway(IPAddress.Parse(address), gatewayPort, print);
			Task.Run(ServeHttp);
		}

		public int HttpPort { get { return ((IPEndPoint)mHttp.LocalEndpoint).Port; } }

		public int GatewayPort { get { return mGateway.Port; } }

		public void Dispose()
		{
			mHttp.Stop();
			mGateway.Dispose();
		}

		private async Task ServeHttp()
		{
			while (true)
			{
				TcpClient client;
				try
				{
					client = await mHttp.AcceptTcpClientAsync();
				}
				catch (Exception)
				{
					// Stopped.
					return;
				}
				_ = Task.Run(() => Answer(client));
			}
		}

		/// <summary>Reads one GET request and answers it; the connection closes after each answer.</summary>
		private void Answer(TcpClient client)
		{
			using (client)
			{
				try
				{
					NetworkStream stream = client.GetStream();
					StreamReader reader = new StreamReader(stream, Encoding.ASCII);
					string[] requestLine = (reader.ReadLine() ?? string.Empty).Split(' ');
					while (!string.IsNullOrEmpty(reader.ReadLine()))
					{
					}
					if (requestLine.Length < 2)
					{
						return;
					}

					string target = requestLine[1];
					string path = target.Split('?')[0];
					int status = 200;
					byte[] body;
					if (path.EndsWith(STATUS_PATH, StringComparison.Ordinal))
					{
						body = Encoding.UTF8.GetBytes(StatusReply(((IPEndPoint)client.Client.RemoteEndPoint).Address.ToString()));
					}
					else if (path == TIME_PATH)
					{
						body = Encoding.UTF8.GetBytes(DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture));
					}
					else
					{
						body = mCdn.Find(path);
						if (body == null)
						{
							status = 404;
							body = new byte[0];
						}
					}

					mPrint("http: " + requestLine[0] + " " + target + " -> " + status + " (" + body.Length + " bytes)");
					byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + (status == 200 ? " OK" : " Not Found") + "\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n");
					stream.Write(head, 0, head.Length);
					stream.Write(body, 0, body.Length);
				}
				catch (IOException)
				{
					// The client went away.
				}
			}
		}

		/// <summary>
		/// The maintenance status as MaintenanceState reads it: not in maintenance, this client's
		/// own version as the minimum, the CDN folder, this gateway's address and the client's.
		/// </summary>
		private string StatusReply(string clientIp)
		{
			JObject reply = new JObject
			{
				{ "maintenance", false },
				{ "maintenanceData", new JObject() },
				{ "minVersion", "v" + Config.CLIENT_HARD_VERSION + ".v" + Config.CLIENT_SOFT_VERSION },
				{ "CDNVersion", mCdnFolder },
				{ "gatewayIP", mAddress },
				{ "gateway", HOST_NAME },
				{ "gatewaySSLIP", mAddress },
				{ "gatewaySSL", HOST_NAME },
				{ "clientIp", clientIp }
			};
			return reply.ToString(Newtonsoft.Json.Formatting.None);
		}
	}
}
