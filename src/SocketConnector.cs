/*
 * Attempts a socket connection by walking a list of remote IPs and, for each IP, a list of ports.
 * It starts from the given index offsets and wraps around until one connects or every combination
 * has failed. Start makes the first attempt, and each IConnection reports through OnConnect or
 * OnConnectFailed. These either complete or call TryNext, which advances port then IP and grows
 * the timeout. Complete delivers one SocketDescOut to the callback and clears the running flag,
 * and Stop clears the callback; mRunning and mCallback are accessed under mThreadLock.
 */
using System;
using Game.Entity.Base;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Engine.Comms;

public class SocketConnector : BaseObject
{
    private static Logger log = Lib.Core.Logging.Log.GetLoggerForClass(typeof(SocketConnector));

    private int mId = -1;

    #region Connection Descriptors

    /// <summary>
    /// Both lists must be non-empty, because CurrentIP and CurrentPort index them directly; during
    /// a run, the offsets hold the current position.
    /// </summary>
    public struct SocketDescIn
    {
        public string Hostname;

        public string[] RemoteIPList;

        public int[] PortList;

        /// <summary>
        /// Index of the first IP to try; MoveToNextIP advances it with wrap-around.
        /// </summary>
        public int IPIndexOffset;

        // we allow multiple ports per ip
        public int PortIndexOffset;
    }

    /// <summary>
    /// On failure only Id and Successful (false) are set; the other fields keep their defaults.
    /// </summary>
    public struct SocketDescOut
    {
        public int Id;
        public bool Successful;
        public string RemoteIP;
        public int Port;
        public IConnection Socket;

        public int SuccessfulIPIndex;
        public int SuccessfulPortIndex;
    }

    #endregion

    #region Timeout Descriptor

    /// <summary>
    /// The first attempt uses TimeoutBegin, and each retry adds TimeoutIncrement, capped at
    /// TimeoutMax. Example: 2000, 1000, 5000 gives 2000, 3000, 4000, 5000, 5000.
    /// </summary>
    public struct TimeoutDesc
    {
        public int TimeoutBegin;
        public int TimeoutIncrement;
        public int TimeoutMax;
    }
    #endregion

    private SocketDescIn mInputDesc;
    private TimeoutDesc mTimeoutDesc;

    private SocketDescOut mResult;

    private Call<SocketDescOut> mCallback;

    /// <summary>
    /// Attempt counters for the current IP's ports and for abandoned IPs; they are compared with
    /// the list lengths so each entry is tried once.
    /// </summary>
    private int mIPsTried;
    private int mPortsTried;

    private int mCurrentTimeout;
    private object mThreadLock = new object();

    private bool Running
    {
        get
        {
            bool ret;
            lock (this.mThreadLock)
            {
                ret = this.mRunning;
            }
            return ret;
        }
    }
    private bool mMultiThreaded;
    private bool mEncrypted;
    private bool mRunning;

    #region External Callbacks
    public System.Action<string> OnEverySocketConnectFailed;
    #endregion

    public SocketConnector(int id, SocketDescIn inputDesc, TimeoutDesc timeoutDesc, Call<SocketDescOut> callback, bool multithreaded, bool encrypted)
    {
        mId = id;
        mInputDesc = inputDesc;
        mTimeoutDesc = timeoutDesc;
        mCurrentTimeout = mTimeoutDesc.TimeoutBegin;
        mCallback = callback;

        this.mMultiThreaded = multithreaded;
        this.mEncrypted = encrypted;
        this.mRunning = false;
    }

    public void Start()
    {
        lock (this.mThreadLock)
        {
            // A second Start while a run is active does nothing.
            if (!this.mRunning)
            {
                this.mRunning = true;
                TryConnect(CurrentIP, CurrentPort);
            }
        }
    }

    public void Stop()
    {
        lock (this.mThreadLock)
        {
            this.mRunning = false;
            // Once the callback is cleared, a result reached afterwards is logged as missing
            // instead of being delivered; TryNext also stops while not running.
            mCallback = null;
        }
    }

    /// <summary>
    /// Resumes by moving to the next port or IP rather than retrying the current one; the attempt
    /// counters are not reset.
    /// </summary>
    public void Continue()
    {
        lock (this.mThreadLock)
        {
            this.mRunning = true;
        }
        TryNext();
    }


    #region Internals

    private void TryConnect(string ip, int port)
    {
        log.Trace("[", mId, "] TryConnect IP: ", ip, " Port: ", port);

        // A new connection object and a new pair of handlers are created for every attempt.
        IConnection sock = this.GetConnectionObject();

        sock.Connected += OnConnect;
        sock.ConnectFailed += OnConnectFailed;

        sock.Connect(mInputDesc.Hostname, ip, port, mCurrentTimeout);
    }

    private bool GetPolicyFile(string ip, int port)
    {
        log.Trace("[", mId, "] looking for policy on [" + ip + "]:[" + port, "]");

        bool result = false;
        try
        {
            // If prefetching throws, the exception is logged and false is returned.
            result = UnityEngine.Security.PrefetchSocketPolicy(CurrentIP, port, mTimeoutDesc.TimeoutBegin);
        }
        catch (Exception e)
        {
            log.Error("[", mId, "] CrossDomain Policy Exception: " + e);
        }

        log.Trace("[", mId, "] SocketPolicy Result: ", result);

        return result;
    }

    private IConnection GetConnectionObject()
    {
        // Multithreaded runs use async connections, encrypted or not; otherwise ConnectionFallback
        // is used and the encrypted flag is not consulted.
        if (this.mMultiThreaded)
        {
            if (this.mEncrypted)
            {
                return new ConnectionAsyncEncrypted();
            }
            else
            {
                return new ConnectionAsync();
            }
        }
        else
        {
            return new ConnectionFallback();
        }
    }

    private void OnConnect(Lib.Engine.Comms.IConnection sender)
    {
        log.Trace("[", mId, "] OnConnect IP: ", CurrentIP, " Port: ", CurrentPort);

        // Only a non-null sender that reports IsConnected counts as success; anything else moves
        // on to the next attempt.
        if (sender != null && sender.IsConnected)
        {
            Complete(sender);
        }
        else
        {
            TryNext();
        }
    }

    private void OnConnectFailed(Lib.Engine.Comms.IConnection sender)
    {
        log.Trace("[", mId, "] OnConnectFailed IP: ", CurrentIP, " Port: ", CurrentPort);
        TryNext();
    }

    private void TryNext()
    {
        if (!Running)
            return;

        log.Info("[", mId, "] TryNext");
        // The timeout grows before every retry and never exceeds TimeoutMax.
        mCurrentTimeout = Math.Min(mCurrentTimeout + mTimeoutDesc.TimeoutIncrement, mTimeoutDesc.TimeoutMax);

        // Example with 2 IPs and 2 ports, port offset 1: tries (ip0,p1), (ip0,p0), (ip1,p0),
        // (ip1,p1), then Complete(null).
        if (MoveToNextPort())
        {
            log.Warn("[", mId, "] Move to next ports for IP Address: ", CurrentIP, " -> ", CurrentPort);
        }
        else
        {
            log.Warn("[", mId, "] Ran out of Ports for IP Address: ", CurrentIP);

            // Raised once for each IP whose ports are exhausted, including the last one, before
            // trying the next IP.
            if (this.OnEverySocketConnectFailed != null)
            {
                this.OnEverySocketConnectFailed.Invoke(this.CurrentIP);
            }

            if (!MoveToNextIP())
            {
                log.Error("[", mId, "] No more IP addresses to try for this Connector");
                Complete(null);
                return;
            }
        }

        TryConnect(CurrentIP, CurrentPort);
    }


    private int CurrentPort
    {
        get
        {
            return mInputDesc.PortList[mInputDesc.PortIndexOffset];
        }
    }

    private bool MoveToNextPort()
    {
        // mPortsTried counts ports already used on this IP: with 3 ports this returns true twice,
        // then false.
        mPortsTried++;
        if (mPortsTried < mInputDesc.PortList.Length)
        {
            mInputDesc.PortIndexOffset++;
            mInputDesc.PortIndexOffset %= mInputDesc.PortList.Length;

            return true;
        }

        return false;
    }

    private string CurrentIP
    {
        get
        {
            return mInputDesc.RemoteIPList[mInputDesc.IPIndexOffset];
        }
    }

    private bool MoveToNextIP()
    {
        mIPsTried++;
        if (mIPsTried < mInputDesc.RemoteIPList.Length)
        {
            mPortsTried = 0;
            // Later IPs start at port index 0, not the original PortIndexOffset.
            mInputDesc.PortIndexOffset = 0;

            mInputDesc.IPIndexOffset++;
            mInputDesc.IPIndexOffset %= mInputDesc.RemoteIPList.Length;

            return true;
        }

        return false;
    }

    private void Complete(IConnection socket)
    {
        // Completion happens at most once per run, and nothing is reported after Stop.
        if (!Running)
            return;
        mRunning = false;
        mResult = new SocketDescOut();
        mResult.Id = mId;

        if (socket != null && socket.IsConnected)
        {
            log.Info("[", mId, "] Completed Successfully. IP: ", CurrentIP, " Port: ", CurrentPort);
            mResult.Successful = true;

            mResult.SuccessfulIPIndex = mInputDesc.IPIndexOffset;
            mResult.SuccessfulPortIndex = mInputDesc.PortIndexOffset;

            mResult.RemoteIP = mInputDesc.RemoteIPList[mInputDesc.IPIndexOffset];
            mResult.Port = mInputDesc.PortList[mInputDesc.PortIndexOffset];

            mResult.Socket = socket;
        }
        else
        {
            log.Error("[", mId, "] Completed Fail");
            mResult.Successful = false;
        }

        Call<SocketDescOut> callback = null;
        // The callback is read under the lock because Stop may clear it; it is invoked outside the
        // lock.
        lock (mThreadLock)
        {
            callback = mCallback;
        }

        if (callback != null)
        {
            callback.Process(mResult);
        }
        else
        {
            log.Error("No Callback Set");
        }
    }

    #endregion
}
