/*
 * Carries datagrams over a connected UDP socket using asynchronous begin/end calls. Each outgoing
 * payload gets a four-byte header, and incoming payloads are reassembled by sequence number and
 * fragment index. Connect parses the IP, opens the socket and starts BeginConnect;
 * OnConnectComplete then hands off to FinaliseComplete, which arms the first receive and raises
 * Connected. Each OnReceive strips the header, files fragments into a five-slot window of recent
 * sequence numbers, raises DataReceived for whole payloads and re-arms the receive. Send queues
 * requests under mSendLock, and BeginSend/OnSend drain that queue one datagram at a time while
 * IsSending marks a send in flight; Dispose closes the socket, and later callbacks check
 * mIsDisposed or a null socket to stop.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Collections.Generic;

using Lib.Core;
using Lib.Core.Logging;
using Lib.Core.Utils;

namespace Lib.Engine.Comms
{
	/// <summary>
	/// Abstraction of UDP connection via sockets that uses asynchronous calls</summary>
	/// <seealso cref="SocketConnection"/>
    internal class UDPConnectionAsync : SyviTia, IConnection
    {
        /// <summary>
        /// Debug trace level read in OnReceive: any nonzero value logs each datagram's header
        /// fields, and 2 also logs five bytes from each end of a fragment's data when the datagram
        /// is longer than 10 bytes.
        /// </summary>
        public static int      DEBUG              = 0;

        static readonly Logger log = Log.GetLoggerForClass(typeof(UDPConnectionAsync));
        /// <summary>
        /// Static, so one pool serves every instance: Send takes requests from it and OnSend
        /// returns them once their send has completed.
        /// </summary>
        static MemoryPool<SendRequest> RequestPool = new MemoryPool<SendRequest>();

        /// <summary>
        /// Size given to the socket's receive buffer in Connect: 1024 * 128 = 131072 bytes.
        /// </summary>
        protected const int DEFAULT_BUFFER_SIZE = 1024 * 128;
        /// <summary>
        /// Each datagram starts with these four bytes: sequence number low byte, sequence number
        /// high byte, fragment index, flags.
        /// </summary>
        const int UDPHeaderSize = 4;
        /// <summary>
        /// Bit in header byte 3 that marks a fragment as the last one of its payload.
        /// </summary>
        const byte UDP_LAST_FRAGMENT = 1; // Used for UDP packet fragment flags
        /// <summary>
        /// Largest datagram a single receive reads into mRecvBuffer.
        /// </summary>
        protected const int RECV_BUFFER_SIZE = 4096;
        /// <summary>
        /// Number of consecutive sequence numbers for which partial payloads are held in mPackets.
        /// </summary>
        const int maxKeepPackets = 5;

        /// <summary>
        /// Reused by every receive, so OnReceive copies each datagram's payload out into a stream
        /// before re-arming.
        /// </summary>
        protected byte[] mRecvBuffer = new byte[RECV_BUFFER_SIZE];
        protected Socket mSocket;

        /// <summary>
        /// Guards mSendQueue, the IsSending changes inside BeginSend, returns to RequestPool and
        /// the socket swap in InternalDispose.
        /// </summary>
        protected object mSendLock = new object();

        protected string mHostName;
        protected string mHostIP;
        protected int mPort;
        protected bool mIsDisposed = false;
        /// <summary>
        /// Set only while SilentDispose runs, so Dispose skips raising Disconnected.
        /// </summary>
        protected bool mSkipDisconnectCallback = false;
        /// <summary>
        /// Last sequence number sent; it is incremented before each datagram, and only its low 16
        /// bits go into the header.
        /// </summary>
        protected int mSeqNum;

        /// <summary>
        /// One queued outgoing payload; a pooled instance keeps its Header array, which BeginSend
        /// rewrites for each send.
        /// </summary>
        protected class SendRequest
        {
            public byte[] Buffer;
            public int Offset;
            public int Count;
            public byte[] Header = new byte[UDPHeaderSize];
        };

        /// <summary>
        /// Collects the fragments of one sequence number until every index up to lastFragmentInd is
        /// present; -1 in either field means not yet known.
        /// </summary>
        class PacketFragments
        {
            public int seqNum = -1;
            public int lastFragmentInd = -1;

            /// <summary>
            /// Indexed by fragment index and grown on demand as higher indices arrive.
            /// </summary>
            public MemoryStream[] fragments;
        };

        Queue<SendRequest> mSendQueue = new Queue<SendRequest>();

        /// <summary>
        /// Slot i holds the fragments for sequence number mMinSeqNum + i; unused slots are null.
        /// </summary>
        PacketFragments[] mPackets = new PacketFragments[maxKeepPackets];
        /// <summary>
        /// Lowest sequence number still accepted; datagrams below it are dropped in OnReceive.
        /// </summary>
        int mMinSeqNum;

        protected int mSocketId;
        protected string mLogTag = String.Empty;

        /// <summary>
        /// Takes a new ID from ConnectionConfig and builds the log tag from it, so ID 7 gives
        /// "[socket:7]".
        /// </summary>
        public UDPConnectionAsync()
        {
            mSocketId = ConnectionConfig.GetNextConnectionID();
            mLogTag = "[socket:" + mSocketId + "]";
            log.Trace("Constructor called for Connection with ", mLogTag, "\n", Environment.StackTrace);
        }

		/// <summary>Triggered when a connection is made.</summary>
        public event ConnectionEventHandler Connected;

        /// <summary>Triggered when a connection attempt fails.</summary>
        public event ConnectionEventHandler ConnectFailed;

        /// <summary>Triggered when this connection is disconnected.</summary>
        public event ConnectionEventHandler Disconnected;

        /// <summary>Triggered when an error is encountered.</summary>
        public event Action<Exception> Errored;

        /// <summary>Triggered when data has arrived (continuously on the main thread).</summary>
        public event ConnectionDataEventHandler DataReceived;

        /// <summary>Triggered when data has been sent.</summary>
        public event ConnectionEventHandler DataSent;

		/// <summary>Use to query if this socket connection is still valid.</summary>
        public virtual bool IsConnected
        {
            // True from socket creation in Connect until Dispose, whether or not the asynchronous
            // connect has finished yet.
            get { return mSocket != null && !mIsDisposed; }
        }

        /// <summary>
        /// Never reports a timeout.
        /// </summary>
        public bool HasTimedOut { get { return false; } }

        /// <summary>
        /// Cleared by Connect and set by OnReceive when a receive completes with zero bytes.
        /// </summary>
        public bool ClosedRemotely { get; set; }

        /// <summary>
        /// Set while a datagram is in flight; Send reads it to decide whether to start BeginSend
        /// itself.
        /// </summary>
        public bool IsSending { get; protected set; }

        public string SocketIdentifier { get { return mLogTag; } }

        // Stores connection details for debugging purposes
        public string ConnectionDetails { get; protected set; }

		/// <summary>
		/// Connect the specified hostName, hostIP, port and timeoutMillis. Must be called on the main thread.</summary>
		/// <param name="hostName">The host name/URL.</param>
		/// <param name="hostIp">The host IP address.</param>
		/// <param name="port">The destination port.</param>
		/// <param name="connectTimeoutMillis">The timeout in milliseconds.</param>
        public void Connect(string hostName, string hostIP, int port, int connectTimeoutMillis)
		{
			ClosedRemotely = false;

            this.mHostName = hostName;
            this.mHostIP = hostIP;
            this.mPort = port;

            // Builds the form [hostName][hostIP][port] for debug output.
            ConnectionDetails = StringUtil.EmptyStringBuilder
                                       .Append("[").Append(hostName)
                                       .Append("][").Append(hostIP)
                                       .Append("][").Append(port)
                                       .Append("]").ToString();

            IPAddress ip;
            // When the parse fails no socket is made and ConnectFailed is raised.
            if (!IPAddress.TryParse(hostIP, out ip))
            {
                log.Error(mLogTag, " Cannot Parse host into IPAddress object: ", mHostIP);
                if (ConnectFailed != null) ConnectFailed(this);
                return;
            }

            log.Info(mLogTag, " IP string successfully parsed into IPAddress object. AddressFamily: ", ip.AddressFamily);

            IPEndPoint endpoint = new IPEndPoint(ip, this.mPort);

            // The socket uses the parsed address's family, so both IPv4 and IPv6 addresses get a
            // matching datagram socket.
            mSocket = new Socket(ip.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
            mSocket.ReceiveBufferSize = DEFAULT_BUFFER_SIZE;
            // For UDP the connect only fixes the default remote endpoint; the outcome is handled
            // asynchronously in OnConnectComplete.
            mSocket.BeginConnect(endpoint, OnConnectComplete, null);
		}

        protected virtual void OnConnectComplete(IAsyncResult ar)
        {
            // A connect that completes after Dispose is dropped without EndConnect or any event.
            if (mIsDisposed)
            {
                return;
            }
            log.Info(mLogTag, " OnConnectComplete. IsComplete: ", ar.IsCompleted, " | Connected: ", mSocket.Connected);
            // EndConnect is called only on this path. On failure Errored and ConnectFailed are
            // raised.
            if (ar.IsCompleted && mSocket.Connected)
            {
                mSocket.EndConnect(ar);
                FinaliseComplete();
            }
            else
            {
                if (Errored != null)
                    Errored(new Exception("UDP connection failed " + mHostIP + ":" + mPort));
                if (ConnectFailed != null)
                    ConnectFailed(this);
            }
        }
        protected void FinaliseComplete()
        {
            log.Info(mLogTag, " Connect -> FinaliseComplete");

            // The receive loop is armed before Connected is raised, so handlers never run before
            // receiving starts; with no Connected handler, no receive is ever armed.
            if (Connected != null)
            {
                BeginReceive();
                Connected(this);
            }
            else
            {
                log.Error(mLogTag, " No Connected delegate assigned");
            }

            log.Info(mLogTag, " Connected");
        }

        /// <summary>
        /// Disposes without raising Disconnected; an exception from Dispose is logged rather than
        /// rethrown, and the flag is cleared again in every case.
        /// </summary>
        public virtual void SilentDispose()
        {
            try
            {
                mSkipDisconnectCallback = true;
                Dispose();
            }
            catch (Exception e)
            {
                log.Remote("CRITICAL.UDPConnectionAsync.SilentDispose",
                        "Failed during SilentDispose: ", e);
            }
            finally
            {
                mSkipDisconnectCallback = false;
            }
        }

        /// <summary>
        /// Runs once: a second call only logs a warning. Closes the socket through InternalDispose,
        /// then raises Disconnected unless SilentDispose is in progress or no handler is attached.
        /// </summary>
        public virtual void Dispose()
        {
            log.Info(mLogTag, " Dispose\n");

            if (mIsDisposed)
            {
                log.Warn(mLogTag, " Already disposed");
                return;
            }
            mIsDisposed = true;

            InternalDispose();

            if(!mSkipDisconnectCallback && Disconnected != null)
            {
                 Disconnected(this);
            }
            else
            {
                log.Warn(mLogTag, " Connection Dispose and no Callback invoked. SkipDisconnectCallback - ", mSkipDisconnectCallback, " | Disconnected - ", Disconnected);
            }
        }

        protected virtual void InternalDispose()
        {
            log.Info(mLogTag, " ConnectionAsync::InternalDispose");

            lock (mSendLock)
            {
                if (mSocket != null)
                {
                    // mSocket is nulled before Close so callbacks that test it treat the
                    // connection as gone.
                    Socket tSocket = mSocket;
                    mSocket = null;
                    tSocket.Close();
                }
            }
        }

        /// <summary>
        /// Arms one asynchronous receive into mRecvBuffer; OnReceive calls this again after each
        /// datagram, forming a continuous loop. If the socket is already null the call throws, and
        /// the exception is reported through Errored.
        /// </summary>
        public void BeginReceive()
        {
            try
            {
                mSocket.BeginReceive(mRecvBuffer, 0, RECV_BUFFER_SIZE, SocketFlags.None, OnReceive, null);
            }
            catch (Exception ex)
            {
                log.Remote("CRITICAL.UDPConnectionAsync.Exception in UDPConnectionAsync::BeginReceive",
                    "Caught Exception on BeginRecieve: ", ex);
                if (Errored != null) Errored(ex);
            }
        }

        /// <summary>
        /// Receive completion. length starts at -2, so the not-completed and exception paths fall
        /// through to Dispose. closing becomes true only when EndReceive returned a count, so
        /// exactly zero bytes marks a remote close while -1 or -2 marks a failed receive.
        /// </summary>
        public void OnReceive(IAsyncResult ar)
        {
            int length = -2;
            bool closing = false;
            try
            {
                if (mIsDisposed) // If we have tidied up, but the async operation still pending, just throw it all away
                {
                    log.Info(mLogTag, " OnReceive::Socket is disposed. Cleaning up Async Read Call");
                    // Still ends the pending receive, then stops without re-arming the loop.
                    OnReceiveInternal(ar);
                    return;
                }

                if (ar.IsCompleted)
                {
                    length = OnReceiveInternal(ar);
                    closing = (length >= 0);
                }
                else
                {
                    log.Remote("OnReceive::UDPConnectionAsync failed",
                                "Recieve Call failed, shutting down socket");
                }
            }
            catch (Exception ex)
            {
                log.Error(mLogTag, " OnReceive::", ex.Message);

                if (Errored != null)
                    Errored(ex);
            }

            // 0 bytes received indicates remote is closing link, so we should too
            if (length <= 0)
            {
                if (closing)
                {
                    log.Info(mLogTag, " OnReceive:: <= ZERO bytes received. Remote Connection Closed");
                    this.ClosedRemotely = true;
                }
                else
                {
                    log.Info(mLogTag, " OnReceive:: <= ZERO bytes received. Async Receive was declared invalid, possibly from exception");
                }
                Dispose();
                return;
            }

            // A datagram too short to hold the header is skipped and the loop continues.
            if (length < UDPHeaderSize)
            {
                log.Warn(mLogTag, " OnReceive: packet of ", length, " bytes is shorter than the header, ignoring");
                BeginReceive();
                return;
            }

            // With no DataReceived handler the datagram is discarded, but receiving still
            // continues.
            if (DataReceived != null)
            {
                // Copies the payload out of mRecvBuffer because the next receive overwrites that
                // buffer.
                MemoryStream str = new MemoryStream(length - UDPHeaderSize);
                str.Write(mRecvBuffer, UDPHeaderSize,  length - UDPHeaderSize);
                str.Position = 0;
                // Little-endian 16-bit sequence number: header bytes 2 and 1 give 2 + 1 * 256 =
                // 258.
                int seqNum = mRecvBuffer[0] + mRecvBuffer[1] * 256;
                int fragmentInd = mRecvBuffer[2];
                byte flags = mRecvBuffer[3];

                // Sequence numbers below the window start are treated as stale and dropped.
                if (seqNum >= mMinSeqNum)
                {
                    if (DEBUG != 0) log.Trace(mLogTag, " OnReceive " + length + " seq " + seqNum + " fragment " + fragmentInd + " flags " + flags);

                    int seqInd = seqNum - mMinSeqNum;
                    // Slides the window so seqNum lands in the last slot. Example: mMinSeqNum 10
                    // and seqNum 16 give seqInd 6 and minToRemove 2; slots 2-4 move to 0-2,
                    // mMinSeqNum becomes 12, seqNum goes in slot 4, and slots 3-4 are cleared. A
                    // jump of five or more slots, such as seqNum 30, clears every slot and starts
                    // a fresh window at seqNum.
                    if (seqInd >= maxKeepPackets)
                    {
                        int minToKeep = 0;
                        int minToRemove = seqInd + 1 - maxKeepPackets;
                        if (minToRemove < maxKeepPackets)
                        {
                            Array.Copy(mPackets, minToRemove, mPackets, 0, maxKeepPackets - minToRemove);
                            seqInd = maxKeepPackets - 1;
                            mMinSeqNum = seqNum - seqInd;
                            minToKeep = maxKeepPackets - minToRemove;
                        }
                        else
                        {
                            seqInd = 0;
                            mMinSeqNum = seqNum;
                        }
                        for (int i = minToKeep; i < maxKeepPackets; i++)
                        {
                            mPackets[i] = null;
                        }
                    }

                    // Fragment 0 flagged as last is a whole payload and bypasses the reassembly
                    // window.
                    bool complete = (fragmentInd == 0 && (flags & UDP_LAST_FRAGMENT) != 0);
                    if (!complete)
                    {
                        if (DEBUG == 2 && length > 10)
                        {
                            log.Trace(mLogTag, "  " + mRecvBuffer[4] + " " + mRecvBuffer[5] + " " + mRecvBuffer[6] + " " + mRecvBuffer[7] + " " + mRecvBuffer[8] 
                                + " ... " + mRecvBuffer[length-5] + " " + mRecvBuffer[length-4] + " " + mRecvBuffer[length-3] + " " + mRecvBuffer[length-2] + " " + mRecvBuffer[length-1]);
                        }

                        if (mPackets[seqInd] == null)
                        {
                            mPackets[seqInd] = new PacketFragments();
                        }
                        PacketFragments packet = mPackets[seqInd];

                        // A slot keeps the sequence number of its first fragment; a different
                        // sequence number arriving in the same slot only triggers a warning and is
                        // still stored.
                        if (packet.seqNum == -1) packet.seqNum = seqNum;
                        if (packet.seqNum != seqNum)
                        {
                            log.Warn(mLogTag, " OnReceive: wrong packet ? seq {0}, fragmentInd{1}, packet seq {2}", seqNum, fragmentInd, packet.seqNum);
                        }
                        if ((flags & UDP_LAST_FRAGMENT) != 0)
                        {
                            packet.lastFragmentInd = fragmentInd;
                        }
                        // Fragments beyond a known last index are dropped.
                        if (packet.lastFragmentInd >= 0 && fragmentInd > packet.lastFragmentInd)
                        {
                            log.Error(mLogTag, " OnReceive: fragmentInd({0}) > lastFragmentInd({1}), ignoring", fragmentInd, packet.lastFragmentInd);
                        }
                        else
                        {
                            if (packet.fragments == null || fragmentInd >= packet.fragments.Count())
                            {
                                // Grows the array to fit this index; Array.Resize also creates it
                                // when it is null.
                                Array.Resize(ref packet.fragments, fragmentInd + 1);
                            }
                            // A duplicate fragment replaces the earlier one.
                            if (packet.fragments[fragmentInd] != null)
                            {
                                log.Warn(mLogTag, " OnReceive: duplicate fragment ? seq {0}, fragmentInd{1}", seqNum, fragmentInd);
                            }
                            packet.fragments[fragmentInd] = str;
                            // Once the last index is known, every arrival checks whether indices
                            // 0..lastFragmentInd are all present and, if so, concatenates them in
                            // order into one stream. Example: lastFragmentInd 2 with fragments of
                            // 100, 100 and 40 bytes yields a 240-byte stream.
                            if (packet.lastFragmentInd >= 0)
                            {
                                int totalLength = 0;
                                complete = true;
                                for (int i = 0; i <= packet.lastFragmentInd && complete; i++)
                                {
                                    if (packet.fragments[i] == null)
                                    {
                                        complete = false;
                                    }
                                    else
                                    {
                                        totalLength += (int)packet.fragments[i].Length;
                                    }

                                }

                                if (complete)
                                {
                                    str = new MemoryStream(totalLength);
                                    for (int i = 0; i <= packet.lastFragmentInd; i++)
                                    {
                                        packet.fragments[i].WriteTo(str);
                                    }
                                    str.Position = 0;
                                }
                            }
                        }
                    }
                    if (complete)
                    {
                        // Handler exceptions are logged so they cannot break the receive loop.
                        try
                        {
                            DataReceived(this, str);
                        }
                        catch (Exception ex)
                        {
                            log.Remote("CRITICAL.UDPConnectionAsync.Exception DataReceived()",
                                "Exception caught in DataReceived: ", ex);
                        }
                    }
                }
            }

            // Re-arms the loop only after the handler has returned.
            BeginReceive();
        }

        /// <summary>
        /// Returns the byte count from EndReceive, or -1 when the socket is already gone or
        /// EndReceive throws; in the throwing case the exception also goes to Errored.
        /// </summary>
        protected virtual int OnReceiveInternal(IAsyncResult ar)
        {
            int length = -1;
            if (mSocket == null)
            {
                return length;
            }

            try
            {
                length = mSocket.EndReceive(ar);
            }
            catch (Exception ex)
            {
                 log.Error(mLogTag, " OnReceiveInternal::Caught Exception - ", ex);

                if (Errored != null)
                    Errored(ex);
            }
            return length;
        }

        /// <summary>
        /// Queues the payload and starts sending unless a send is already in flight, in which case
        /// the OnSend chain picks it up. Returns count as soon as the payload is queued, not the
        /// bytes actually sent, or -1 when not connected. The request keeps a reference to the
        /// caller's array, and that array is read when its send is issued.
        /// </summary>
        public int Send(byte[] buffer, int start, int count)
        {
            if (IsConnected == false)
            {
                log.Error(mLogTag, " Send: socket is not connected");
                return -1;
            }

            lock(mSendLock)
            {
                // ignore client seq nums
                SendRequest request = RequestPool.Alloc();
                request.Buffer = buffer;
                request.Offset = start;
                request.Count = count;
                mSendQueue.Enqueue(request);

                // IsSending is cleared inside this same lock when the queue empties, so a request
                // queued while it is true is dequeued by the next BeginSend that OnSend calls.
                if(IsSending)
				{
					return count;
				}
            }

            this.BeginSend();
            return count;
        }

        /// <summary>
        /// Sends the oldest queued request as one datagram, gathering header and payload from two
        /// buffer segments, and returns true; with an empty queue it clears IsSending and returns
        /// false.
        /// </summary>
        private bool BeginSend()
        {
            lock(mSendLock)
            {
                if (mSendQueue.Count > 0)
                {
                    IsSending = true;
                    // UdpClient.Send sends one UDP packet - it can be as big as 64kb
                    // as it's UDP it can be split by the network into smaller packets (MTU sized ... up to 1.5kb ?)
                    mSeqNum++;
                    SendRequest request = mSendQueue.Dequeue();
                    request.Header[0] = (byte)(mSeqNum & 0xff);
                    request.Header[1] = (byte)((mSeqNum >> 8) & 0xff);
                    // Bytes 2 and 3 are written as zero, so every datagram sent here is fragment 0
                    // with no flags set.
                    request.Header[2] = 0;
                    request.Header[3] = 0;
                    List<ArraySegment<byte>> sendBuffers = new List<ArraySegment<byte>>();
                    sendBuffers.Add(new ArraySegment<byte>(request.Header));
                    sendBuffers.Add(new ArraySegment<byte>(request.Buffer, request.Offset, request.Count));

                    mSocket.BeginSend(sendBuffers, SocketFlags.None, OnSend, request);
                    return true;
                }
                else
                {
                    IsSending = false;
                }
            }
            return false;
        }

        /// <summary>
        /// Send completion: raises DataSent, returns the request to the pool, ends the send and
        /// starts the next queued one, so the queue drains one datagram at a time. A null socket,
        /// disposal, a negative count or an exception ends the chain with IsSending cleared.
        /// </summary>
        protected void OnSend(IAsyncResult result)
        {
            if (DataSent != null)
            {
                DataSent(this);
            }

            if( result.AsyncState is SendRequest)
            {
                lock(mSendLock)
                {
                    RequestPool.Free((SendRequest)result.AsyncState);
                }
            }

            //Test that our socket still exists, and hasn't been disposed of
            if(mSocket == null)
            {
                log.Info(mLogTag, " OnSend::Socket - socket is null");
                this.IsSending = false;
                return;
            }
            else if (mIsDisposed) // We are in the process of disposing - prevent EndSend throwing an exception
            {
                log.Info(mLogTag, " OnSend::Socket is disposed. Cleaning up Async Send Call");
                // EndSend is still called on a disposed connection to complete the pending
                // operation.
                mSocket.EndSend(result);
                this.IsSending = false;
                return;
            }

            try
            {
                int sent = mSocket.EndSend(result);
                if (sent < 0)
                {
                    log.Info(mLogTag, " EndSend error " + sent);
                    this.IsSending = false;
                    return;
                }

                BeginSend();
            }
            catch (Exception ex)
            {
                log.Error(mLogTag, " ConnectionAsync::OnSend Exception - ", ex.Message);
                this.IsSending = false;

                if (Errored != null)
                    Errored(ex);
            }
        }

        #region IConnection implementation
		/// <summary>
		/// Repeating sends are not supported: each of these three methods only calls
		/// DebugUtils.Break, and SendRepeating returns RepeatingSendHandle.Empty.
		/// </summary>
		public void ClearAllRepeating()
        {
            DebugUtils.Break("Unsupported");
        }

        public	void ClearRepeating(RepeatingSendHandle handle)
        {
            DebugUtils.Break("Unsupported");
        }

		public RepeatingSendHandle SendRepeating(byte[] data, float interval)
        {
            DebugUtils.Break("Unsupported");
            return RepeatingSendHandle.Empty;
        }
        #endregion

        struct UDPHeader
        {
            short seqNum;
            byte partNum;
            byte flags;
        };
    }
}
