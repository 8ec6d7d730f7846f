/*
 * Runs one socket's lifetime from connect, through receiving and sending, to dispose. Events are
 * raised on whichever thread completes the asynchronous call. Connect starts a one-shot timer and
 * then BeginConnect; if the timer fires first, OnConnectFailed disposes the connection and the
 * late OnConnectComplete returns at its mIsDisposed check. Otherwise FinaliseComplete starts a
 * receive loop in which each OnReceive copies the bytes out and posts the next read. Sends go into
 * a queue under mSendLock, and a single BeginSend/OnSend chain drains it. Dispose is the one
 * teardown path, and it raises Disconnected unless SilentDispose suppressed it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Timers;
using Lib.Core;
using Lib.Core.Logging;
using Lib.Core.Utils;

namespace Lib.Engine.Comms
{
	/// <summary>
	/// TCP connection through sockets that uses asynchronous calls. Received bytes are handed on
	/// as they arrive, on the socket's thread; sends are queued and written one at a time. The
	/// connect runs against a timer. Subclasses replace the Internal steps to run the same
	/// connection over another stream.
	/// </summary>
	/// <seealso cref="UDPConnectionAsync"/>
	public class ConnectionAsync : SyviTia, IConnection
	{
		private static Logger log = Log.GetLoggerForClass(typeof(ConnectionAsync));

		/// <summary>
		/// These are the operating-system buffer sizes set on the socket, 128 KB each way.
		/// </summary>
		protected const int DEFAULT_BUFFER_SIZE = 1024 * 128;
		/// <summary>
		/// Size of the reused application read buffer: one read hands on at most 16 KB.
		/// </summary>
		protected const int RECV_BUFFER_SIZE = 16 * 1024;

		protected enum TimerType
		{
			None,
			Connection,
			Authentication,
		}

		protected class SendRequest
		{
			public byte[] Buffer;
			public int Offset;
			public int Count;
		}

		protected byte[] mRecvBuffer = new byte[RECV_BUFFER_SIZE];
		protected Socket mSocket;
		protected object mSendLock = new object();
		protected string mHostName;
		protected string mHostIP;
		protected int mPort;
		/// <summary>
		/// This timeout applies until Connect replaces it with the caller's value.
		/// </summary>
		protected int mSocketTimeout = ConnectionConfig.SOCKET_TIMEOUT_MS;
		/// <summary>
		/// Set once by Dispose and never cleared. The asynchronous callbacks check it first, so
		/// completions that arrive after teardown do nothing.
		/// </summary>
		protected bool mIsDisposed = false;
		/// <summary>
		/// True only while SilentDispose runs, which keeps Dispose from raising Disconnected.
		/// </summary>
		protected bool mSkipDisconnectCallback = false;
		protected bool mHasTimedOut = false;
		protected Timer mTimer;
		protected TimerType mTimerType = TimerType.None;
		protected int mSocketId;
		protected string mLogTag = string.Empty;

		/// <summary>
		/// Set by FinaliseComplete and cleared by Dispose.
		/// </summary>
		private bool mIsConnected;
		/// <summary>
		/// True while a write is in flight. It is guarded by mSendLock, so only one send chain runs
		/// at a time.
		/// </summary>
		private bool mIsSending;
		private readonly Queue<SendRequest> mSendQueue = new Queue<SendRequest>();
		private readonly List<ConnectionAsyncRepeatingData> mRepeatingData = new List<ConnectionAsyncRepeatingData>();
		/// <summary>
		/// Shared by all connections and incremented with Interlocked, so ids stay unique across
		/// threads.
		/// </summary>
		private static int sRepeatingDataId = 0;

		public ConnectionAsync()
		{
			mSocketId = ConnectionConfig.GetNextConnectionID();
			mLogTag = "[socket:" + mSocketId + "]";
			log.Trace("Constructor called for Connection with ", mLogTag);
		}

		public event ConnectionEventHandler Connected;
		public event ConnectionEventHandler ConnectFailed;
		public event ConnectionEventHandler Disconnected;
		public event Action<Exception> Errored;
		public event ConnectionDataEventHandler DataReceived;
		public event ConnectionEventHandler DataSent;

		public virtual bool IsConnected
		{
			// Socket.Connected reflects the state as of the last operation, so this can stay true
			// briefly after the peer has gone.
			get { return mIsConnected && !mIsDisposed && mSocket != null && mSocket.Connected; }
		}

		public bool IsDisposed
		{
			get { return mIsDisposed; }
		}

		public bool HasTimedOut
		{
			get { return mHasTimedOut; }
		}

		public bool ClosedRemotely { get; set; }

		protected bool IsReceiving { get; set; }

		public string SocketIdentifier
		{
			get { return mLogTag; }
		}

		public string ConnectionDetails { get; protected set; }

		#region Connect

		public void Connect(string hostName, string hostIP, int port, int connectTimeoutMillis)
		{
			ClosedRemotely = false;
			mHostName = hostName;
			mHostIP = hostIP;
			mPort = port;
			mSocketTimeout = connectTimeoutMillis;
			ConnectionDetails = StringUtil.EmptyStringBuilder.Append("[").Append(hostName).Append("][").Append(hostIP).Append("][").Append(port).Append("]").ToString();

			IPAddress ip;
			// Only a literal IP is accepted, and no lookup of hostName happens. A bad IP fails at
			// once through ConnectFailed, before any socket is created.
			if (!IPAddress.TryParse(hostIP, out ip))
			{
				log.Error(mLogTag, " Cannot Parse host into IPAddress object: ", hostIP);
				OnConnectFailed();
				return;
			}

			try
			{
				mSocket = new Socket(ip.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
				mSocket.SendBufferSize = DEFAULT_BUFFER_SIZE;
				mSocket.ReceiveBufferSize = DEFAULT_BUFFER_SIZE;
				// NoDelay turns off Nagle's algorithm, so small messages go out without waiting to
				// be batched.
				mSocket.NoDelay = true;
				// The timer starts before BeginConnect, so a connect that never completes still
				// ends at the timeout.
				StartTimer(TimerType.Connection, connectTimeoutMillis);
				mSocket.BeginConnect(new IPEndPoint(ip, port), OnConnectComplete, null);
			}
			catch (Exception e)
			{
				log.Error(mLogTag, " Connect failed: ", e.Message);
				OnConnectFailed();
			}
		}

		protected virtual void OnConnectComplete(IAsyncResult ar)
		{
			if (mIsDisposed)
			{
				return;
			}
			StopTimer();
			try
			{
				// EndConnect rethrows the connect error, such as a refused connection, and that
				// error is reported as a failed connect.
				mSocket.EndConnect(ar);
			}
			catch (Exception e)
			{
				log.Info(mLogTag, " OnConnectComplete failed: ", e.Message);
				OnConnectFailed();
				return;
			}
			log.Info(mLogTag, " OnConnectComplete. Connected: ", mSocket.Connected);
			if (mSocket.Connected)
			{
				FinaliseComplete();
			}
			else
			{
				OnConnectFailed();
			}
		}

		/// <summary>
		/// The connection is up: reading starts and the listeners are told.
		/// </summary>
		protected void FinaliseComplete()
		{
			log.Info(mLogTag, " Connect -> FinaliseComplete");
			mIsConnected = true;
			// The first read is posted before the listeners are told, so data may already be
			// arriving while the Connected handlers run.
			BeginReceiveInternal();
			if (Connected != null)
			{
				Connected(this);
			}
		}

		/// <summary>
		/// Tells the listeners and lets the socket go, without a Disconnected call.
		/// </summary>
		protected void OnConnectFailed()
		{
			StopTimer();
			if (mIsDisposed)
			{
				return;
			}
			log.Info(mLogTag, " Connect failed ", ConnectionDetails);
			if (ConnectFailed != null)
			{
				ConnectFailed(this);
			}
			// SilentDispose closes the socket without raising Disconnected, so listeners see only
			// ConnectFailed for a connection that never came up.
			SilentDispose();
		}

		#endregion

		#region Timer

		protected void StartTimer(TimerType type, int timeoutMillis)
		{
			StopTimer();
			mTimerType = type;
			mHasTimedOut = false;
			// System.Timers.Timer rejects intervals of zero or less, so a timeout of 0 becomes 1
			// ms.
			mTimer = new Timer(Math.Max(timeoutMillis, 1));
			// With AutoReset false, the timer fires once.
			mTimer.AutoReset = false;
			mTimer.Elapsed += OnAsyncTimedOut;
			mTimer.Start();
		}

		private void StopTimer()
		{
			// The field is cleared first, so a later call finds no timer to stop.
			Timer timer = mTimer;
			mTimer = null;
			if (timer != null)
			{
				timer.Stop();
				timer.Elapsed -= OnAsyncTimedOut;
				timer.Dispose();
			}
		}

		/// <summary>
		/// Runs on a thread-pool thread. A connection timeout reports a failed connect; any other
		/// timer type reports an error with no exception and disposes the connection with
		/// Disconnected.
		/// </summary>
		protected virtual void OnAsyncTimedOut(object sender, ElapsedEventArgs args)
		{
			log.Error(mLogTag, " OnAsyncTimedOut: ", mTimerType);
			mHasTimedOut = true;
			if (mTimerType == TimerType.Connection)
			{
				OnConnectFailed();
			}
			else
			{
				OnError(null);
			}
		}

		#endregion

		#region Dispose

		public virtual void SilentDispose()
		{
			try
			{
				mSkipDisconnectCallback = true;
				Dispose();
			}
			catch (Exception e)
			{
				log.Remote("CRITICAL.ConnectionAsync.SilentDispose", "Failed during SilentDispose: ", e);
			}
			finally
			{
				mSkipDisconnectCallback = false;
			}
		}

		public virtual void Dispose()
		{
			// This guard lets Dispose be called from the timer, send and receive paths without
			// repeating the teardown.
			if (mIsDisposed)
			{
				return;
			}
			log.Info(mLogTag, " Dispose");
			mIsDisposed = true;
			mIsConnected = false;
			StopTimer();
			ClearAllRepeating();
			// Subclasses that run over another stream release that stream here.
			InternalDispose();
			if (!mSkipDisconnectCallback && Disconnected != null)
			{
				Disconnected(this);
			}
		}

		protected virtual void InternalDispose()
		{
			lock (mSendLock)
			{
				// Pending sends are dropped, not flushed. Clearing them under mSendLock means
				// BeginSend finds the queue empty and ends the chain.
				mSendQueue.Clear();
				if (mSocket != null)
				{
					Socket socket = mSocket;
					mSocket = null;
					// Closing makes any pending read or write complete, its End call throws, and
					// the handlers return at their mIsDisposed checks.
					socket.Close();
				}
			}
		}

		/// <summary>
		/// Reports the error and closes the connection.
		/// </summary>
		protected void OnError(Exception e)
		{
			if (Errored != null)
			{
				Errored(e);
			}
			// e may be null, as it is after a timeout or a failed write.
			Dispose();
		}

		#endregion

		#region Receive

		protected virtual void BeginReceiveInternal()
		{
			if (mIsDisposed || mSocket == null)
			{
				return;
			}
			IsReceiving = true;
			try
			{
				mSocket.BeginReceive(mRecvBuffer, 0, RECV_BUFFER_SIZE, SocketFlags.None, OnReceive, null);
			}
			catch (Exception e)
			{
				log.Error(mLogTag, " BeginReceiveInternal::Exception: ", e.Message);
				OnError(e);
			}
		}

		/// <summary>
		/// Ends the read; the byte count, 0 when the remote closed, or -1 when the read failed.
		/// </summary>
		protected virtual int OnReceiveInternal(IAsyncResult ar)
		{
			IsReceiving = false;
			try
			{
				Socket socket = mSocket;
				// The local copy guards against Dispose setting mSocket to null between the check
				// and EndReceive.
				return socket != null ? socket.EndReceive(ar) : -1;
			}
			catch (Exception e)
			{
				log.Info(mLogTag, " OnReceiveInternal: ", e.Message);
				return -1;
			}
		}

		protected void OnReceive(IAsyncResult ar)
		{
			int length = OnReceiveInternal(ar);
			if (mIsDisposed)
			{
				return;
			}
			// For example, a read of 0 bytes sets ClosedRemotely and then disposes with
			// Disconnected, while -1 disposes without setting it.
			if (length <= 0)
			{
				if (length == 0)
				{
					log.Info(mLogTag, " OnReceive: remote connection closed");
					ClosedRemotely = true;
				}
				Dispose();
				return;
			}
			if (DataReceived != null)
			{
				// The bytes are copied because the next read, posted below, reuses mRecvBuffer.
				// The stream over the copy is read-only, and its buffer is exposed.
				byte[] data = new byte[length];
				Buffer.BlockCopy(mRecvBuffer, 0, data, 0, length);
				DataReceived(this, new MemoryStream(data, 0, length, false, true));
			}
			// The next read is posted only after DataReceived returns, so handlers run one at a
			// time, in arrival order.
			BeginReceiveInternal();
		}

		#endregion

		#region Send

		public int Send(byte[] buffer, int start, int count)
		{
			// Returns -1 when not connected; otherwise it returns count before anything is
			// written. The buffer is held by reference until its bytes are sent, so the caller
			// must not change it in the meantime.
			if (!IsConnected)
			{
				log.Error(mLogTag, " Send: socket is not connected");
				return -1;
			}
			lock (mSendLock)
			{
				mSendQueue.Enqueue(new SendRequest { Buffer = buffer, Offset = start, Count = count });
				// While a write is in flight, OnSend picks this request up later. Only the caller
				// that sets mIsSending starts BeginSend, and it does so outside the lock.
				if (mIsSending)
				{
					return count;
				}
				mIsSending = true;
			}
			BeginSend();
			return count;
		}

		private void BeginSend()
		{
			SendRequest request;
			lock (mSendLock)
			{
				// mIsSending is cleared under the same lock that Send checks, so the next Send
				// restarts the chain.
				if (mIsDisposed || mSendQueue.Count == 0)
				{
					mIsSending = false;
					return;
				}
				// The request is peeked, not dequeued, so the head stays queued until OnSend
				// confirms all its bytes were written.
				request = mSendQueue.Peek();
			}
			try
			{
				InternalSend(request);
			}
			catch (Exception e)
			{
				log.Error(mLogTag, " BeginSend::Exception: ", e.Message);
				OnError(e);
			}
		}

		protected virtual void InternalSend(SendRequest head)
		{
			Socket socket = mSocket;
			if (mIsDisposed || socket == null)
			{
				return;
			}
			socket.BeginSend(head.Buffer, head.Offset, head.Count, SocketFlags.None, OnSend, head);
		}

		/// <summary>
		/// Ends the write; the byte count, or -1 when it failed.
		/// </summary>
		protected virtual int OnSendInternal(IAsyncResult result)
		{
			try
			{
				Socket socket = mSocket;
				return socket != null ? socket.EndSend(result) : -1;
			}
			catch (Exception e)
			{
				log.Error(mLogTag, " OnSendInternal: ", e.Message);
				return -1;
			}
		}

		/// <summary>
		/// A part written short is sent on before the next request.
		/// </summary>
		protected void OnSend(IAsyncResult result)
		{
			int sent = OnSendInternal(result);
			if (mIsDisposed)
			{
				return;
			}
			// A failed write raises Errored and disposes the connection, which also clears the
			// queue.
			if (sent < 0)
			{
				OnError(null);
				return;
			}
			lock (mSendLock)
			{
				if (mSendQueue.Count > 0)
				{
					SendRequest head = mSendQueue.Peek();
					// For example, a 100-byte request with 60 bytes written moves its Offset on by
					// 60, keeps a Count of 40, and is sent again next.
					if (sent < head.Count)
					{
						head.Offset += sent;
						head.Count -= sent;
					}
					else
					{
						mSendQueue.Dequeue();
					}
				}
			}
			// DataSent is raised after every completed write, including partial ones.
			if (DataSent != null)
			{
				DataSent(this);
			}
			BeginSend();
		}

		#endregion

		#region Repeating

		/// <summary>
		/// Sends the data every interval seconds until the handle is cleared.
		/// </summary>
		public RepeatingSendHandle SendRepeating(byte[] data, float interval)
		{
			RepeatingSendHandle handle = RepeatingSendHandle.Create();
			// Interlocked keeps entry ids unique across threads; each entry is given this
			// connection.
			ConnectionAsyncRepeatingData repeating = new ConnectionAsyncRepeatingData(System.Threading.Interlocked.Increment(ref sRepeatingDataId), handle, this, interval, data);
			lock (mRepeatingData)
			{
				mRepeatingData.Add(repeating);
			}
			return handle;
		}

		public void ClearRepeating(RepeatingSendHandle handle)
		{
			ConnectionAsyncRepeatingData found = null;
			lock (mRepeatingData)
			{
				// Only the first matching entry is found and disposed.
				found = mRepeatingData.Find(r => r.SendHandle.Matches(handle));
			}
			if (found != null)
			{
				// The entry is disposed outside the lock; it removes itself from the list through
				// OnRepeatingDataDisposing.
				found.Dispose();
			}
		}

		public void ClearAllRepeating()
		{
			ConnectionAsyncRepeatingData[] all;
			lock (mRepeatingData)
			{
				// The list is copied so entries can remove themselves from mRepeatingData while
				// the loop disposes them.
				all = mRepeatingData.ToArray();
			}
			for (int i = 0; i < all.Length; ++i)
			{
				all[i].Dispose();
			}
		}

		/// <summary>
		/// Called by repeating data as it is disposed.
		/// </summary>
		public void OnRepeatingDataDisposing(ConnectionAsyncRepeatingData data)
		{
			lock (mRepeatingData)
			{
				mRepeatingData.Remove(data);
			}
		}

		#endregion
	}
}
