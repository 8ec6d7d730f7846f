using UnityEngine;
using System;
using System.Net;
using System.Net.Sockets;
using System.IO;
using System.Diagnostics;
using System.Collections.Generic;
using Lib.Core;
using Lib.Core.Utils;
using Lib.Core.Logging;
using Game;

namespace Lib.Engine.Comms
{
    /// <summary>
    /// This is a version of the Connection class created during the time of the 'protomania' kingdoms disconnect problems. It provides a fallback in case the threaded connection
    /// is not working and we need to revert back to the old code.
    /// </summary>
    public class ConnectionFallback : SyviTia, IConnection, IPollingConnection
    {
        private static Logger log = Log.GetLoggerForClass(typeof(ConnectionFallback));

        protected const float CHECK_SOCKET_STATUS_INTERVAL = 10.0f;
        public static readonly int BufferSize = 16 * 1024;
        protected const int DEFAULT_BUFFER_SIZE = 128 * 1024;

        private struct RepeatingSendData
        {
            internal RepeatingSendHandle Handle;
            internal float NextTime;
            internal float IntervalTime;
            internal byte[] Data;
        }

        Socket mSocket;
        bool mIsReadAndWritable;
        List<RepeatingSendData> mRepeatingData = new List<RepeatingSendData>();
        protected float mSocketStatusTimer;
        protected object mSendLock = new object();
        protected byte[] mRecvBuffer = new byte[BufferSize];
        protected bool mHasTimedOut = false;
        protected bool mSkipDisconnectCallback = false;
        protected int mSocketId = 0; 
        /// <summary>
        /// [socket:id] - Improves debug logging and remote log search queries
        /// </summary>
        protected string mLogTag = string.Empty;


        #region Public

        /// <summary>
        /// Has the scoket timed out
        /// </summary>
        public bool HasTimedOut
        {
            get { return mHasTimedOut; }
        }
        public bool ClosedRemotely { get; set; }  

        /// <summary>
        /// Constructor
        /// </summary>
        public ConnectionFallback()
        {
            // Set the socket ID
            mSocketId = ConnectionConfig.GetNextConnectionID();
            mLogTag = "[socket:" + mSocketId + "]";

            log.Trace("Constructor called for Connection with ", mLogTag, "\n", Environment.StackTrace);
        }

        public event ConnectionEventHandler Connected; // Called on connect complete
        public event ConnectionEventHandler ConnectFailed; // Called on connect failure
        public event ConnectionEventHandler Disconnected; // Called async on disconnect
        public event Action<Exception> Errored; // Called async on error
        public event ConnectionDataEventHandler DataReceived;// Called async when data is received - must not use Send on connection from this method
        public event ConnectionEventHandler DataSent;// Called async when data is sent - must not use Send on connection from this method

        public bool IsConnected
        {
            get {return mSocket != null && mSocket.Connected && mIsReadAndWritable;}
        }

        public string SocketIdentifier
        {
            get { return mLogTag; }
        }

        public string ConnectionDetails { get; protected set; }

        /// <summary>
        /// Connect to the specified host.
        /// </summary>
        public void Connect(string hostName, string hostIP, int port, int connectTimeoutMillis)
        {
            log.Info(mLogTag, " Connecting with Single Threaded Sockets: ", hostName, " - ", hostIP, ":" + port);
            ClosedRemotely = false;
            ConnectionDetails = StringUtil.EmptyStringBuilder.Append("[").Append(hostName).Append("][").Append(hostIP).Append("][").Append(port).Append("]").ToString();
            if (!ConnectInternal(hostIP, port, connectTimeoutMillis))
            {
                if (ConnectFailed != null)
                {
                    ConnectFailed(this);
                }
            }
        }

        private bool ConnectInternal(string host, int port, int connectTimeoutMillis)
        {
            ConnectionFallbackManager.Inst.AddConnection(this);

            try
            {
                IPAddress iPAddress;
                if (IPAddress.TryParse(host, out iPAddress) == false)
                {
                    log.Remote("Failed to convert host string to IPAddress object", "Failed to convert host string ", host, " to IPAddress object");
                    return false;
                }

                log.Info(mLogTag, " IP string successfully parsed into IPAddress object. AddressFamily: ", iPAddress.AddressFamily);
                IPEndPoint endPoint = new IPEndPoint(iPAddress, port);

                mSocket = new Socket(iPAddress.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                mSocket.SendBufferSize = DEFAULT_BUFFER_SIZE;
                mSocket.ReceiveBufferSize = DEFAULT_BUFFER_SIZE;
                mSocket.NoDelay = true;

                mSocket.Blocking = true;
                IAsyncResult connectResult = mSocket.BeginConnect(endPoint, null, null);
                if (!connectResult.AsyncWaitHandle.WaitOne(connectTimeoutMillis > 0 ? connectTimeoutMillis : System.Threading.Timeout.Infinite))
                {
                    log.Warn(mLogTag, " Connect timed out after ", connectTimeoutMillis, "ms");
                    mHasTimedOut = true;
                    mSocket.Close();
                    mSocket = null;
                    return false;
                }
                mSocket.EndConnect(connectResult);
                mSocket.Blocking = false;

                Receive();
                PollConnected();
                return true;
            }
            catch (Exception e)
            {
                if (e is SocketException && (e as SocketException).ErrorCode == 10035) //WSAWOULDBLOCK?
                {
                    log.Warn(mLogTag, " : \"WSAWOULDBLOCK\" non blocking connection warning");
                    // Don't end connection as the connection is most likely going to work
                    return true;
                }
                else
                {
                    log.Error(mLogTag, " Catch Exception on ConnectionFallback::ConnectInternal", e);
                    log.Remote("Info: Socket threw Exception during Connect", "Catch Exception on ConnectionFallback::ConnectInternal");
                }
            }
            finally
            {
                if (mSocket != null)
                {
                    mSocket.Blocking = false;
                }
            }
            return false;
        }

        /// <summary>
        /// Dispose()/CleanupSocket/Disconnect() but does NOT invoke the Disconnected callback
        /// </summary>
        public virtual void SilentDispose()
        {
            try
            {
                mSkipDisconnectCallback = true;
                Dispose();
            }
            catch (Exception ex)
            {
                log.Remote("CRITICAL.ConnectionFallback.SilentDispose", "Failed during SilentDispose: ", ex);
            }
            finally
            {
                mSkipDisconnectCallback = false;
            }
        }

        public void Dispose()
        {
            log.Info(mLogTag, " ConnectionFallback::Disconnect called\n", Environment.StackTrace);
            try
            {
                if (mSocket != null && mSocket.Connected)
                {
                    mSocket.Shutdown(SocketShutdown.Both);
                    mSocket.Close();
                }
            }
            catch (Exception e)
            {
                log.Warn(mLogTag, " Connection is already disposed. Ex: ", e.Message);
            }
            finally
            {
                mIsReadAndWritable = false;
                log.Info(mLogTag, " set socket to null : ", mSocket);
                mSocket = null;
                ConnectionFallbackManager.Inst.RemoveConnection(this);
            }

            if (!mSkipDisconnectCallback && Disconnected != null)
            {
                log.Info(mLogTag, " Calling OnDisconnect");
                Disconnected(this);
            }
            else
            {
                log.Warn(mLogTag, " No OnDisconnect callback");
            }
        }

        /// <summary>
        /// Send the specified buffer synchronously
        /// </summary>
        public int Send(byte[] buffer, int start, int count)
        {
            if (buffer == null)
            {
                throw new ArgumentNullException("buffer");
            }

            int lSentBytes = 0;
            int lBytesRemainingToSend = count;

            lock (mSendLock)
            {
                if (mSocket == null)
                {
                    log.Warn(mLogTag, " Cannot Send. mSocket is ", mSocket == null ? "null" : "not connected");
                    return -1;
                }

                try
                {
                    while (lBytesRemainingToSend > 0)
                    {
                        mSocket.Blocking = true;
                        int lSendResult = mSocket.Send(buffer, start, lBytesRemainingToSend, SocketFlags.None);
                        mSocket.Blocking = false;

                        if (lSendResult > 0)
                        {
                            lBytesRemainingToSend -= lSendResult;
                            lSentBytes += lSendResult;
                            start += lSendResult;
                        }
                    }
                }
                catch (Exception e)
                {
                    log.Error(mLogTag, " Caught Exception in ConnectionFallback::Send", e);
                    log.Remote("Info: Socket threw exception during Send", "Caught Exception in ConnectionFallback::Send");

                    if (Errored != null)
                    {
                        Errored(e);
                    }
                }

                if (DataSent != null)
                {
                    DataSent(this);
                }

                return lSentBytes;
            }
        }

        /// <summary>
        /// Set data to be sent on a regular interval, using interval as the delay between each send
        /// </summary>
        public RepeatingSendHandle SendRepeating(byte[] data, float interval)
        {
            RepeatingSendHandle lHandle = RepeatingSendHandle.Create();
            mRepeatingData.Add(new RepeatingSendData()
            {
                Handle = lHandle,
                IntervalTime = interval,
                NextTime = Time.realtimeSinceStartup + interval,
                Data = data
            });
            return lHandle;
        }

        /// <summary>
        /// Clear out all of the repeating send data
        /// </summary>
        public void ClearAllRepeating()
        {
            mRepeatingData.Clear();
        }

        /// <summary>
        /// Clear out the repeating send data matching the handle
        /// </summary>
        public void ClearRepeating(RepeatingSendHandle handle)
        {
            int lCount = mRepeatingData.Count;
            for (int i = 0; i < lCount; i++)
            {
                RepeatingSendData lData = mRepeatingData[i];
                if (lData.Handle.Matches(handle))
                {
                    mRepeatingData.RemoveAt(i);
                    break;
                }
            }
        }

        /// <summary>
        /// Called on Monobehaviour Update, because Sockets are no longer set to blocking
        /// </summary>
        public void Update()
        {
            // Only update repeating data when connected
            if (IsConnected)
            {
                //-- Check for repeating data that needs sending
                float lTime = Time.realtimeSinceStartup;
                for (int i = 0; i < mRepeatingData.Count; i++)
                {
                    if (lTime >= mRepeatingData[i].NextTime)
                    {
                        RepeatingSendData lData = mRepeatingData[i];
                        lData.NextTime = lTime + lData.IntervalTime;
                        mRepeatingData[i] = lData;

                        log.Trace(mLogTag, " Send Repeating Data");
                        Send(lData.Data, 0, lData.Data.Length);
                    }
                }
            }

            //-- Check connection state and receive data
            if (!IsConnected || mSocketStatusTimer <= 0)
            {
                PollConnected();

                mSocketStatusTimer = CHECK_SOCKET_STATUS_INTERVAL;

                if (!IsConnected)
                {
                    return;
                }
            }

            mSocketStatusTimer -= Time.deltaTime;

            Receive();
        }

        /// <summary>
        /// Receive data
        /// </summary>
        public void Receive()
        {
            try
            {
                int bufferOffset = 0;
                int readBytes = 0;

                while (mSocket.Available > 0)
                {
                    // Read bytes from the stream, limited in size by how much space we have left in the buffer
                    readBytes = Mathf.Min(mSocket.Available - bufferOffset, BufferSize - bufferOffset);
                    if (readBytes > 0)
                    {
                        bufferOffset += mSocket.Receive(mRecvBuffer, bufferOffset, readBytes, SocketFlags.None);
                    }
                    else
                    {
                        //-- We've filled our buffer before we were able to read all the data in the stream - this shouldn't happen provided that we are able to process data fast enough
                        DispatchRecievedData(mRecvBuffer, 0, bufferOffset);
                        bufferOffset = 0;
                    }
                }

                if (bufferOffset != 0)
                {
                    DispatchRecievedData(mRecvBuffer, 0, bufferOffset);
                }
            }
            catch (Exception e)
            {
                if (Config.Inst.CURRENT_CULTURE.Name == "en-US")
                {
                    log.Remote("Info: Socket threw exception during Receive", "Caught Exception in ConnectionFallback::Receive: ", e);
                }
                else
                {
                    log.Error(mLogTag, " Caught Exception in ConnectionFallback::Receive: ", e);
                    log.Remote("Info: Socket threw exception during Receive", "Caught Exception in ConnectionFallback::Receive");
                }
            }
        }

        /// <summary>
        /// Dispatches buffered data which has been received to anyone listening
        /// </summary>
        /// <param name="buffer">The data buffer</param>
        /// <param name="offset">The starting offset into the array</param>
        /// <param name="bytes">The amount of bytes received from offset</param>
        public void DispatchRecievedData(byte[] buffer, int offset, int bytes)
        {
            if (buffer != null && DataReceived != null)
            {
                //-- The stream is read-only so that outside clients can't accidentally overwrite memory in our buffer.
                MemoryStream lStream = new MemoryStream(buffer, offset, bytes, /*Writable*/false, /*PubliclyVisible*/true);
                DataReceived(this, lStream);
            }
        }

        /// <summary>
        /// Reads connection from blocking socket
        /// </summary>
        public void PollConnected()
        {
            if (mSocket == null) { return; }

            //-- Polling is only needed for the purposes of knowing when the connection has been established
            if (mSocket.Connected && !mIsReadAndWritable)
            {
                log.Info(mLogTag, " Socket connect successful\n");
                mIsReadAndWritable = true;

                if (Connected != null)
                {
                    Connected(this);
                }
            }
        }
        #endregion


    }
}
