// Stands in for the Unity WebSocket wrapper (WebSocket over a URI, connected by a coroutine,
// polled for messages). It hands on to WebSocketSharp.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;

public class WebSocket
{
	private readonly Uri mUrl;
	private WebSocketSharp.WebSocket mSocket;
	private readonly Queue<byte[]> mMessages = new Queue<byte[]>();
	private bool mIsConnected;
	private bool mClosing;
	private string mError;

	public WebSocket(Uri url)
	{
		mUrl = url;
		string scheme = url.Scheme;
		if (scheme != "ws" && scheme != "wss") throw new ArgumentException("Unsupported protocol: " + scheme);
	}

	/// <summary>The last error, or null.</summary>
	public string error
	{
		get { lock (mMessages) return mError; }
	}

	/// <summary>A coroutine that runs until the socket is open or has failed (see error).</summary>
	public IEnumerator Connect()
	{
		mSocket = new WebSocketSharp.WebSocket(mUrl.ToString());
		// Let the system pick the TLS version: the library's default (SSL 3 / TLS 1.0) finds no cipher here.
		mSocket.SslConfiguration.EnabledSslProtocols = System.Security.Authentication.SslProtocols.None;
		// Failures reach the game through error; the library's own log stays quiet.
		mSocket.Log.Output = (data, path) => { };
		mSocket.OnMessage += (sender, e) =>
		{
			lock (mMessages) mMessages.Enqueue(e.RawData);
		};
		mSocket.OnOpen += (sender, e) =>
		{
			lock (mMessages) mIsConnected = true;
		};
		mSocket.OnError += (sender, e) =>
		{
			lock (mMessages) mError = e.Message;
		};
		mSocket.OnClose += (sender, e) =>
		{
			lock (mMessages)
			{
				// A close the game didn't ask for reads as an empty message: the remote host closed.
				if (mIsConnected && !mClosing) mMessages.Enqueue(new byte[0]);
				else if (!mIsConnected && mError == null) mError = "Connection closed: " + e.Reason;
				mIsConnected = false;
			}
		};
		WebSocketSharp.WebSocket socket = mSocket;
		// The connect blocks, so it runs off the frame loop while the coroutine waits.
		Task.Run(() =>
		{
			try
			{
				socket.Connect();
			}
			catch (Exception e)
			{
				lock (mMessages) mError = e.Message;
			}
		});
		while (true)
		{
			lock (mMessages)
			{
				if (mIsConnected || mError != null) break;
			}
			yield return null;
		}
	}

	public void Send(byte[] buffer)
	{
		mSocket.Send(buffer);
	}

	/// <summary>The next message received, or null when none is waiting.</summary>
	public byte[] Recv()
	{
		lock (mMessages) return mMessages.Count > 0 ? mMessages.Dequeue() : null;
	}

	public void Close()
	{
		lock (mMessages) mClosing = true;
		if (mSocket != null) mSocket.Close();
	}
}
