/*
 * Wraps a WebSocket as a connection that its owner polls. Connect builds a URL, registers the
 * instance with ConnectionFallbackManager, and starts a coroutine on the supplied MonoBehaviour
 * that opens the socket and raises Connected or ConnectFailed. After that the owner must call
 * Update regularly: it checks the socket for an error, fires any repeating sends that are due, and
 * hands at most one received message to DataReceived. A failed Send, an error on the socket and a
 * remote close all end in Dispose, which closes the socket, deregisters the instance and raises
 * Disconnected.
 */
using UnityEngine;
using System.Collections;
using Lib.Core;
using Lib.Engine.Comms;
using System;
using System.IO;
using System.Collections.Generic;
using Lib.Core.Logging;

public class ConnectionWebSocket : SyviTia, IConnection, IPollingConnection {

	public Lib.Core.Logging.Logger log = Log.GetLoggerForClass(typeof(ConnectionWebSocket));

	private const string STANDARD_URL_PREFIX		= "ws://";
	private const string SECURE_URL_PREFIX			= "wss://";

	private bool mClosedRemotely					= false;

	private WebSocket mSocket						= null;
	private bool mIsConnected						= false;
	private MonoBehaviour mGlobalMonoBehaviour		= null;

	/// <summary>
	/// Scheduled payloads in insertion order; Dispose leaves this list as it is, and only
	/// ClearAllRepeating or ClearRepeating remove entries.
	/// </summary>
	private List<RepeatingSendData> mRepeatingData = new List<RepeatingSendData>();

	/// <summary>
	/// Comes from ConnectionConfig.GetNextConnectionID, so each instance has its own id for
	/// mLogTag, e.g. id 3 gives "[socket:3]".
	/// </summary>
	protected int mSocketId;
	private string mUrlPrefix = SECURE_URL_PREFIX;
	private string mPath = "/";
	private bool mSecure = true;
	protected string mLogTag = string.Empty;

	public ConnectionWebSocket() {
		mSocketId = ConnectionConfig.GetNextConnectionID();
		mLogTag = "[socket:" + mSocketId + "]";
		log.Trace("Constructor called for Connection with ", new object[]{mLogTag, "\n", System.Environment.StackTrace});
	}

	public event ConnectionEventHandler Connected;
	public event ConnectionEventHandler ConnectFailed;
	public event ConnectionEventHandler Disconnected;
	public event Action<Exception> Errored;
	public event ConnectionDataEventHandler DataReceived;
	public event ConnectionEventHandler DataSent;

	/// <summary>
	/// True only after ConnectInternal has succeeded and before Dispose has run, since Dispose
	/// clears both conditions.
	/// </summary>
	public bool IsConnected {
		get {
			return ((mSocket != null) && (mIsConnected == true));
		}
	}

	public bool HasTimedOut {
		get {
			return false;
		}
	}

	public bool ClosedRemotely {
		set {
			mClosedRemotely = value;
		}
		get {
			return mClosedRemotely;
		}
	}

	public string UriPath {
		set {
			mPath = value;
		}
		get {
			return mPath;
		}
	}

	public MonoBehaviour GlobalMonoBehaviour {
		set {
			mGlobalMonoBehaviour = value;
		}
	}

	public bool Secure {
		set {
		}
		get {
			return mSecure;
		}
	}

	public string SocketIdentifier {
		get {
			return mLogTag;
		}
	}

	public string ConnectionDetails {
		get;
		protected set;
	}

	public void Connect(string hostName, string hostIP, int port, int connectTimeoutMillis, bool secure) {
		this.Secure = secure;
		Connect(hostName, hostIP, port, connectTimeoutMillis);
	}	

	public void Connect(string hostName, string hostIP, int port, int connectTimeoutMillis) {

		log.Info(mLogTag, " Connect. hostname: ", hostName, " hostIP: ", hostIP, ", port: ", port, ", secure: ", mSecure, ", connectTimeoutMillis: ", connectTimeoutMillis);

		// Records the inputs in bracket form, e.g. host "h", IP "i", port 443 gives "[h][i][443]".
		ConnectionDetails = Lib.Core.Utils.StringUtil.EmptyStringBuilder
								.Append("[").Append(hostName).Append("]")
								.Append("[").Append(hostIP).Append("]")
								.Append("[").Append(port).Append("]")
								.ToString();
		
		string url = null;
		if (!string.IsNullOrEmpty(hostName)) {
			url = string.Concat(mUrlPrefix, hostName, ":", port, mPath);
		} else if (!Secure && !string.IsNullOrEmpty(hostIP)) {
			url = string.Concat(mUrlPrefix, hostName, ":", port, mPath);
		} else {
			if (ConnectFailed != null) {
				ConnectFailed(this);
			}
			return;
		}

		log.Warn(mLogTag, " Host: ", url);

		// Registered before the socket opens; Dispose removes it again.
		ConnectionFallbackManager.Inst.AddConnection(this);

		log.Warn(mLogTag, " about to connect internal");

		Uri uri = new Uri(url);
		mSocket = new WebSocket(uri);
		// GlobalMonoBehaviour must be set before Connect, because the coroutine that opens the
		// socket runs on it.
		mGlobalMonoBehaviour.StartCoroutine(ConnectInternal(mSocket));
	}

	public IEnumerator ConnectInternal(WebSocket sock) {

		log.Trace(mLogTag, " ConnectInternal");
		yield return sock.Connect();
		log.Trace(mLogTag, " Connected socket: ", mSocket, ", error: ", mSocket == null ? "sock null" : mSocket.error);

		// Checks the field rather than the parameter, so if Dispose ran while the connect was
		// pending, mSocket is null and ConnectFailed fires instead of Connected.
		if ((mSocket != null) && string.IsNullOrEmpty(mSocket.error)) {			
			mIsConnected = true;
			log.Trace(mLogTag, " Connected callback: ", Connected);
			if(Connected != null) {
				Connected(this);
			}
		} else {
			if (ConnectFailed != null) {
				ConnectFailed(this);
			}
		}
	}

	/// <summary>
	/// Can run more than once, and each call raises Disconnected again.
	/// </summary>
	public void Dispose() {
		
		log.Info(mLogTag, " Dispose\n", System.Environment.StackTrace);

		ConnectionFallbackManager.Inst.RemoveConnection(this);
		mIsConnected = false;

		if (mSocket != null) {
			mSocket.Close();
			mSocket = null;
		}

		if (Disconnected != null) {
			Disconnected(this);
		}
	}

	public int Send(byte[] buffer, int start, int count) {

		try {
			byte[] payload = buffer;
			// Only a partial range is copied, e.g. start 4 and count 10 give a new 10-byte array
			// from buffer[4] to buffer[13]; a whole buffer is sent as it is.
			if (start != 0 || count != buffer.Length) {
				payload = new byte[count];
				Array.Copy(buffer, start, payload, 0, count);
			}
			mSocket.Send(payload);		
		} catch (Exception e) {
			log.Error(mLogTag, " Exception Caught in Send. Closing Connection e: ", e);
			Dispose();
		}

		return count;
	}	

	public void Update() {

		// Nothing is polled until ConnectInternal has succeeded.
		if (!mIsConnected) {
			return;
		}

		string error = mSocket.error;
		if (!string.IsNullOrEmpty(error)) {
			log.Error(mLogTag, " Error found on Socket: ", error);
			Dispose();
			return;
		}

		// Repeating sends go out before receiving, and mSocket is checked again after them because
		// a failing Send calls Dispose, which nulls mSocket.
		UpdateRepeatingData();

		if (mSocket == null) {
			return;
		}

		// Reads at most one message per Update call.
		byte[] msg = mSocket.Recv();

		if (msg != null) {
			// A null result means nothing is waiting, while an empty array is treated as a close
			// from the remote end.
			if (msg.Length == 0) {
				log.Warn(mLogTag, " 0 bytes received. Closed by remote host");
				Dispose();
				return;
			}

			if (DataReceived != null) {
				DataReceived(this, new MemoryStream(msg));
			}
		}
	}

	public void SilentDispose() {
		Dispose();
	}

	private struct RepeatingSendData {
		internal RepeatingSendHandle Handle;
		internal float NextTime;
		internal float IntervalTime;
		internal byte[] Data;
	}

	#region Repeating Send Data

	public void ClearAllRepeating() {
		mRepeatingData.Clear();
	}

	public void ClearRepeating(RepeatingSendHandle handle) {
		// Removes only the first entry whose handle matches; an unknown handle leaves the list
		// unchanged.
		for (int i = 0, icount = mRepeatingData.Count; i < icount; i++) {
			RepeatingSendData data = mRepeatingData[i];
			if (data.Handle.Matches(handle)) {
				mRepeatingData.RemoveAt(i);
				break;
			}
		}
	}

	/// <summary>
	/// The first send happens one interval after registration, not at once, e.g. interval 2 at time
	/// 100 is first sent at 102 or later.
	/// </summary>
	public RepeatingSendHandle SendRepeating(byte[] data, float interval) {
		RepeatingSendHandle handle = RepeatingSendHandle.Create();
		RepeatingSendData repeatingData = new RepeatingSendData() {
			Handle = handle,
			IntervalTime = interval,
			NextTime = Time.realtimeSinceStartup + interval,
			Data = data
		};
		mRepeatingData.Add(repeatingData);

		return handle;
	}

	private void UpdateRepeatingData() {
		
		float currentTime = Time.realtimeSinceStartup;

		for (int i = 0; i < mRepeatingData.Count; i++) {
			if (currentTime >= mRepeatingData[i].NextTime) {
				RepeatingSendData data = mRepeatingData[i];
				// Rescheduling from the current time avoids catch-up bursts after a late frame:
				// interval 2, due at 10 and checked at 10.5 gives a next time of 12.5.
				data.NextTime = currentTime + data.IntervalTime;
				// The list indexer returns a copy of the struct, so the updated copy must be
				// written back or NextTime would never advance.
				mRepeatingData[i] = data;

				log.Trace(mLogTag, " Send Repeating Data");

				this.Send(data.Data, 0, data.Data.Length);
			}
		}		
	}		

	#endregion
}
