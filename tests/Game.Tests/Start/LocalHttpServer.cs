/*
 * Runs an HttpListener on a free loopback port and serves requests one at a time on a background
 * loop. Each request's path and query is recorded, passed to the handler, and the status and body
 * it returns are written back as UTF-8. Tests count the recorded requests by path prefix, and
 * Dispose closes the listener, which ends the loop.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Game.Tests.Start
{
	/// <summary>
	/// A server of the game's on 127.0.0.1 (maintenance page, CDN, service endpoint): answers each
	/// request with what the handler gives for its path and query, and keeps the requests it got.
	/// </summary>
	public sealed class LocalHttpServer : IDisposable
	{
		private readonly HttpListener mListener = new HttpListener();
		private readonly Func<string, (int status, string body)> mHandler;

		public ConcurrentQueue<string> Requests { get; } = new ConcurrentQueue<string>();
		public string Root { get; }

		public LocalHttpServer(Func<string, (int status, string body)> handler)
		{
			mHandler = handler;
			// Port 0 lets the system pick a free port. The probe is stopped so the HttpListener
			// can bind that port.
			TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			int port = ((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();
			Root = "http://127.0.0.1:" + port + "/";
			mListener.Prefixes.Add(Root);
			mListener.Start();
			Task.Run(Serve);
		}

		private async Task Serve()
		{
			while (mListener.IsListening)
			{
				HttpListenerContext context;
				try
				{
					// Once Dispose closes the listener, this call throws, which ends the loop.
					context = await mListener.GetContextAsync();
				}
				catch (Exception)
				{
					return;
				}
				string pathAndQuery = context.Request.Url.PathAndQuery;
				Requests.Enqueue(pathAndQuery);
				(int status, string body) = mHandler(pathAndQuery);
				// A null body is sent as an empty one.
				byte[] bytes = Encoding.UTF8.GetBytes(body ?? string.Empty);
				context.Response.StatusCode = status;
				context.Response.ContentLength64 = bytes.Length;
				context.Response.OutputStream.Write(bytes, 0, bytes.Length);
				context.Response.Close();
			}
		}

		public int Count(string path)
		{
			// Prefix match, so a path counts whatever query follows it.
			return Requests.Count(r => r.StartsWith(path, StringComparison.Ordinal));
		}

		public void Dispose()
		{
			mListener.Close();
		}
	}
}
