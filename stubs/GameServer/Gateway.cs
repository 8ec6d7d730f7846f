// Stands in for the game's TLS gateway, which can't be had here. It takes the client's TLS
// connections with a self-signed certificate made at start (a sandbox build skips the certificate
// check, ConnectionAsyncEncrypted.ValidateServerCertificate), reads and writes the gateway's
// length-delimited Action frames with the game's own protocol classes, and answers what the start
// asks: PING, AUTHENTICATE as a new player, the game-play ping, the base session (connect, then
// the base view) and the framework's getSettings. Anything else is printed and let be.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using com.belvora.net.proto;
using Lib.Core.Utils;
using Newtonsoft.Json.Linq;
using ProtoAction = com.belvora.net.proto.Action;

namespace GameServer
{
	internal sealed class Gateway : IDisposable
	{
		private readonly TcpListener mListener;
		private readonly X509Certificate2 mCertificate;
		private readonly Action<string> mPrint;
		private readonly List<TcpClient> mClients = new List<TcpClient>();
		private int mPlayerCount;

		public Gateway(IPAddress address, int port, Action<string> print)
		{
			mPrint = print;
			using (RSA key = RSA.Create(2048))
			{
				CertificateRequest request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
				using (X509Certificate2 certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1)))
				{
					mCertificate = X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null);
				}
			}
			mListener = new TcpListener(address, port);
			mListener.Start();
			Task.Run(Accept);
		}

		public int Port { get { return ((IPEndPoint)mListener.LocalEndpoint).Port; } }

		public void Dispose()
		{
			mListener.Stop();
			lock (mClients)
			{
				mClients.ForEach(c => c.Close());
			}
			mCertificate.Dispose();
		}

		private async Task Accept()
		{
			while (true)
			{
				TcpClient client;
				try
				{
					client = await mListener.AcceptTcpClientAsync();
				}
				catch (Exception)
				{
					// Stopped.
					return;
				}
				lock (mClients)
				{
					mClients.Add(client);
				}
				_ = Task.Run(() => Serve(client));
			}
		}

		/// <summary>One connection: the TLS handshake, then each frame as it comes.</summary>
		private void Serve(TcpClient client)
		{
			VCProto model = new VCProto();
			string playerId = null;
			try
			{
				using (client)
				using (SslStream stream = new SslStream(client.GetStream()))
				{
					stream.AuthenticateAsServer(mCertificate);
					MemoryStream buffer = new MemoryStream();
					byte[] chunk = new byte[4096];
					while (true)
					{
						ProtoAction action = ProtoBufferUtils.DecodeDelimited<ProtoAction>(model, ref buffer, false);
						if (action != null)
						{
							Answer(model, stream, action, ref playerId);
							continue;
						}
						int read = stream.Read(chunk, 0, chunk.Length);
						if (read <= 0)
						{
							return;
						}
						buffer.Position = buffer.Length;
						buffer.Write(chunk, 0, read);
					}
				}
			}
			catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is System.Security.Authentication.AuthenticationException)
			{
				// The connection closed.
			}
			finally
			{
				lock (mClients)
				{
					mClients.Remove(client);
				}
			}
		}

		private void Answer(VCProto model, Stream stream, ProtoAction action, ref string playerId)
		{
			if (action.handler == ActionHandler.GATEWAY_GLOBAL && action.actionId == (int)Actions.PING)
			{
				mPrint("gateway: PING -> PONG");
				Send(model, stream, ActionHandler.GATEWAY_GLOBAL, (int)Actions.PONG, null);
			}
			else if (action.handler == ActionHandler.GATEWAY_GLOBAL && action.actionId == (int)Actions.AUTHENTICATE)
			{
				// Every sign-in is a new player.
				UserInfo user = ProtoBufferUtils.Decode<UserInfo>(model, action.payload);
				playerId = Interlocked.Increment(ref mPlayerCount).ToString();
				mPrint("gateway: AUTHENTICATE " + user.authPlatform + " " + user.authType + " -> player " + playerId);
				AuthenticationResponse response = new AuthenticationResponse { authenticated = true, playerid = playerId, isNew = true, sessionId = Guid.NewGuid().ToString("N") };
				Send(model, stream, ActionHandler.GATEWAY_GLOBAL, (int)Actions.AUTHENTICATE_RESPONSE, ProtoBufferUtils.Encode(model, response));
			}
			else if (action.handler == ActionHandler.GATEWAY_GAME_PLAY && action.actionId == (int)GPActions.GP_GATEWAY_PING)
			{
				mPrint("gateway: GP_GATEWAY_PING -> GP_GATEWAY_PONG");
				Send(model, stream, ActionHandler.GATEWAY_GAME_PLAY, (int)GPActions.GP_GATEWAY_PONG, null);
			}
			else if (action.handler == ActionHandler.GATEWAY_GAME_PLAY && action.actionId == (int)GPActions.GP_SEND_BASE_MESSAGE)
			{
				string message = ProtoBufferUtils.Decode<GPBaseMessage>(model, action.payload).msg;
				string[] replies;
				if (message.StartsWith("c ", StringComparison.Ordinal))
				{
					// Connected to the base; no A/B splits; not in the tutorial.
					replies = new[] { "r", "abt,,", "ista,0,0" };
				}
				else if (message.StartsWith("vb ", StringComparison.Ordinal))
				{
					// The base view may be shown; a new player's base has no objects, so all its data is sent.
					replies = new[] { "v," + playerId + ",v", "hs" };
				}
				else
				{
					replies = new string[0];
				}
				mPrint("gateway: base \"" + message + "\"" + (replies.Length > 0 ? " -> \"" + string.Join("\", \"", replies) + "\"" : string.Empty));
				foreach (string reply in replies)
				{
					Send(model, stream, ActionHandler.GATEWAY_GAME_PLAY, (int)GPActions.GP_RECEIVE_BASE_MESSAGE, ProtoBufferUtils.Encode(model, new GPBaseResponse { msg = reply }));
				}
			}
			else if (action.handler == ActionHandler.GATEWAY_GAME_PLAY && action.actionId == (int)GPActions.GP_SEND_FRAMEWORK_MESSAGE)
			{
				GPFrameworkApiMessage message = ProtoBufferUtils.Decode<GPFrameworkApiMessage>(model, action.payload);
				if (message.endpointId == "getSettings")
				{
					// A new player's settings: no email, and no notification settings chosen yet.
					string settings = new JObject { { "settings", new JObject() } }.ToString(Newtonsoft.Json.Formatting.None);
					mPrint("gateway: framework getSettings [" + message.correlationId + "] -> " + settings);
					GPFrameworkApiResponse response = new GPFrameworkApiResponse { correlationId = message.correlationId, success = true, data = settings };
					Send(model, stream, ActionHandler.GATEWAY_GAME_PLAY, (int)GPActions.GP_RECEIVE_FRAMEWORK_MESSAGE, ProtoBufferUtils.Encode(model, response));
				}
				else
				{
					// The keep-alive ("-1") expects no answer.
					mPrint("gateway: framework " + message.endpointId + " [" + message.correlationId + "]");
				}
			}
			else
			{
				string name = action.handler == ActionHandler.GATEWAY_GLOBAL ? ((Actions)action.actionId).ToString()
					: action.handler == ActionHandler.GATEWAY_GAME_PLAY ? ((GPActions)action.actionId).ToString() : action.actionId.ToString();
				mPrint("gateway: " + action.handler + " " + name);
			}
		}

		private static void Send(VCProto model, Stream stream, ActionHandler handler, int actionId, byte[] payload)
		{
			using (MemoryStream frame = new MemoryStream())
			{
				ProtoBufferUtils.EncodeDelimited(model, frame, new ProtoAction { handler = handler, actionId = actionId, payload = payload });
				stream.Write(frame.ToArray(), 0, (int)frame.Length);
				stream.Flush();
			}
		}
	}
}
