// Test helpers: small local servers on 127.0.0.1 that play the game's servers for the comms tests,
// and the game objects the connections call into (Game.Inst with its loading screen, the
// Services object that resolves host names).
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Game.UIControllers;
using ProtoBuf;
using UnityEngine;
using Action = com.belvora.net.proto.Action;

namespace Game.Tests.Comms;

/// <summary>
/// A TCP server on 127.0.0.1 (over TLS with a self-signed certificate when asked) that reads and
/// writes frames the way the game's connections do: a base-128 varint length, then a protobuf
/// message.
/// </summary>
sealed class TcpResponder : IDisposable
{
	readonly TcpListener mListener = new TcpListener(IPAddress.Loopback, 0);
	readonly bool mTls;
	TcpClient mClient;
	public Stream Stream;

	public TcpResponder(bool tls)
	{
		mTls = tls;
		mListener.Start();
	}

	public int Port { get { return ((IPEndPoint)mListener.LocalEndpoint).Port; } }

	/// <summary>Waits for the game to connect; returns false when it does not within 10 s.</summary>
	public bool Accept()
	{
		Task<TcpClient> accept = mListener.AcceptTcpClientAsync();
		if (!accept.Wait(10000)) return false;
		mClient = accept.Result;
		Stream = mClient.GetStream();
		if (mTls)
		{
			var ssl = new SslStream(Stream);
			using (RSA key = RSA.Create(2048))
			{
				var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
				ssl.AuthenticateAsServer(request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1)));
			}
			Stream = ssl;
		}
		Stream.ReadTimeout = 10000;
		return true;
	}

	public byte[] ReadFrame()
	{
		int length = 0;
		for (int shift = 0; ; shift += 7)
		{
			int b = Stream.ReadByte();
			if (b < 0) throw new EndOfStreamException();
			length |= (b & 0x7F) << shift;
			if ((b & 0x80) == 0) break;
		}
		byte[] data = new byte[length];
		Stream.ReadExactly(data);
		return data;
	}

	public T Read<T>() { return Decode<T>(ReadFrame()); }

	public static byte[] Frame(byte[] message)
	{
		var output = new MemoryStream();
		for (uint n = (uint)message.Length; ; n >>= 7)
		{
			output.WriteByte((byte)(n < 0x80 ? n : (n & 0x7F) | 0x80));
			if (n < 0x80) break;
		}
		output.Write(message);
		return output.ToArray();
	}

	public void Write(params byte[][] frames)
	{
		Stream.Write(frames.SelectMany(f => f).ToArray());
		Stream.Flush();
	}

	public static byte[] Encode<T>(T message)
	{
		var output = new MemoryStream();
		Serializer.Serialize(output, message);
		return output.ToArray();
	}

	public static T Decode<T>(byte[] data) { return Serializer.Deserialize<T>(new MemoryStream(data)); }

	/// <summary>A gateway Action frame carrying the message as its payload.</summary>
	public static byte[] ActionFrame<T>(com.belvora.net.proto.ActionHandler handler, int actionId, T payload, ulong? timestamp = null)
	{
		var action = new Action { handler = handler, actionId = actionId, payload = payload == null ? null : Encode(payload) };
		if (timestamp != null) action.timestamp = timestamp.Value;
		return Frame(Encode(action));
	}

	/// <summary>Closes the game's connection from the server side.</summary>
	public void Drop()
	{
		mClient.Client.Shutdown(SocketShutdown.Both);
		mClient.Close();
	}

	/// <summary>Whether the game has tried to connect again.</summary>
	public bool Pending { get { return mListener.Pending(); } }

	public void Dispose()
	{
		if (mClient != null) mClient.Close();
		mListener.Stop();
	}
}

/// <summary>Answers one HTTP GET with the given body and remembers the request line.</summary>
sealed class HttpResponder : IDisposable
{
	readonly TcpListener mListener = new TcpListener(IPAddress.Loopback, 0);
	public string RequestLine;

	public HttpResponder(int status, byte[] body)
	{
		mListener.Start();
		Task.Run(() =>
		{
			using TcpClient client = mListener.AcceptTcpClient();
			NetworkStream stream = client.GetStream();
			var reader = new StreamReader(stream, Encoding.ASCII);
			RequestLine = reader.ReadLine();
			while (!string.IsNullOrEmpty(reader.ReadLine())) { }
			byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + " X\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n");
			stream.Write(head);
			stream.Write(body);
		});
	}

	public string Host { get { return "127.0.0.1:" + ((IPEndPoint)mListener.LocalEndpoint).Port; } }

	public void Dispose() { mListener.Stop(); }
}

static class CommsWorld
{
	/// <summary>
	/// A fresh Game.Inst with its loading screen, as the main scene holds it, and the Services
	/// object whose WebService resolves the server's host name.
	/// </summary>
	public static global::Game.Game StartGame()
	{
		var go = new GameObject("Game");
		LoadingScreen loading = go.AddComponent<LoadingScreen>();
		var game = go.AddComponent<global::Game.Game>();
		game.LoadingScreen = loading;
		if (GameObject.Find("Services") == null)
		{
			new GameObject("Services").AddComponent<global::Lib.Core.WebService>();
			global::Lib.Core.Utils.Singleton<global::Lib.Core.Utils.Services>.RecreateSingleton();
		}
		EngineLoop.RunFrame(0.02f);
		Assert.Same(game, global::Game.Game.Inst);
		return game;
	}

	/// <summary>Runs update (the game's frame work) until done holds; false after ms milliseconds.</summary>
	public static bool Pump(Func<bool> done, System.Action update, int ms = 5000)
	{
		var clock = System.Diagnostics.Stopwatch.StartNew();
		while (!done())
		{
			if (clock.ElapsedMilliseconds > ms) return false;
			update();
			Thread.Sleep(5);
		}
		return true;
	}
}
