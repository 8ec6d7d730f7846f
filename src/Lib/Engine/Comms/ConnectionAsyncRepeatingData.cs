/*
 * Resends a fixed byte payload over a ConnectionAsync at an interval, driven by one shared
 * background thread. Each instance registers itself with the RepeatingDataThread singleton when
 * constructed. The thread holds it only through a weak reference and wakes every 2000 ms. On each
 * pass it checks for input inactivity, then collects due instances under its lock and calls
 * OnTimer_Elapsed on them after releasing the lock. OnTimer_Elapsed sends only while the
 * connection is connected, and disposes the instance once the connection has been collected or
 * disposed. The thread ends when its list empties and is recreated by the next Add.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading;
using Lib.Core;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Core.Utils;
using Game;
using Lib.Engine.Event;


namespace Lib.Engine.Comms
{
    /// <summary>
    /// A class encapsulating repeating send data. This class publicly exposes no mechanisms to load data into nor modify the repeating behaviour. Data must be provided in the constructor
    /// </summary>
    public sealed class ConnectionAsyncRepeatingData : Disposable
    {
        #region Public

        /// <summary>
        /// Constructor
        /// This constructor creates an instance of ConnectionAsyncRepeatingData which will repeat whenever Update is called. Data must be provided as it cannot be modified later. Interval must be greater than 0
        /// </summary>
        /// <param cName="handle">A handle which is returned allowing the calling connection to modify or dispose of the repeating data instance</param>
        /// <param cName="connection">The connection associated with this ConnectionAsyncRepeatingData instance</param>
        /// <param cName="interval">The time in seconds between Send messages</param>
        /// <param cName="data">The data which which the connection will repeatedly send. This cannot be modified or cleared later</param>
        public ConnectionAsyncRepeatingData(int id, RepeatingSendHandle handle, ConnectionAsync connection, float interval, byte[] data)
        {
            mId = id;

            DebugUtils.Assert(data != null && data.Length > 0, "Repeating data is null or has 0 length");
            DebugUtils.Assert(interval > 0f, "Interval must be more than 0 seconds");
            // In builds where the assert does not stop execution, a non-positive interval falls
            // back to one second.
            if (interval <= 0f) { interval = 1f; }
            mSendHandle = handle;
            // The connection is held weakly, so this object does not keep it alive. A collected
            // connection makes the next elapsed call dispose this instance.
            mConnection = new System.WeakReference(connection);
            mData = data;
            mCalledAfterDisposed = 0;
            mSentCalledAfterDisposeError = false;

            // Set the next timestamp to the past so it handles the first update request
            mIntervalMillis = (long)(interval * 1000.0f);
            // Registration comes last so the thread never sees a partly initialised instance. With
            // mLastUpdateTimestamp at 0, the first pass of the thread sends at once.
            RepeatingDataThread.Inst.Add(this);
        }

        #endregion

        #region Internal

        #endregion

        #region Protected

        #endregion

        #region Private

        private static Logger log = Log.GetLoggerForClass(typeof(ConnectionAsyncRepeatingData));

        private int mId;
        private RepeatingSendHandle mSendHandle;
        private WeakReference mConnection;
        byte[] mData;
        private long mIntervalMillis = 0;
        /// <summary>
        /// Set at the start of each OnTimer_Elapsed, so the interval counts from the last attempt
        /// whether or not a send happened.
        /// </summary>
        long mLastUpdateTimestamp = 0;
        /// <summary>
        /// Counts OnTimer_Elapsed calls that arrive after disposal, until the debug break is
        /// raised.
        /// </summary>
        int mCalledAfterDisposed = 0;
        bool mSentCalledAfterDisposeError = false;



        /// <summary>
        /// Uses a strict comparison. For an interval of 5 s, with the last update at time T, this
        /// is true only after T + 5000 ms. Because the thread checks every 2000 ms, the sends land
        /// about 6 s apart.
        /// </summary>
        public bool NeedsUpdate
        {
            get { return OSTime.GetUTCTimeMilli() > mLastUpdateTimestamp + mIntervalMillis; }
        }

        public RepeatingSendHandle SendHandle { get { return mSendHandle; } }

        /// <summary>
        /// base.Dispose runs first so IsDisposed is already true for the thread and for
        /// OnTimer_Elapsed. The instance is then removed from the thread's list, the connection is
        /// told through OnRepeatingDataDisposing if it is still alive, and all references are
        /// dropped.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();
            log.Info("[Id:", mId, "] Disposing repeating data");
            System.Diagnostics.Stopwatch stopwatch = new System.Diagnostics.Stopwatch();
            stopwatch.Start();
            {
                RepeatingDataThread.Inst.Remove(this);
                ConnectionAsync connection = null;
                if (mConnection != null && mConnection.IsAlive)
                {
                    connection = mConnection.Target as ConnectionAsync;
                }
                if (connection != null)
                {
                    connection.OnRepeatingDataDisposing(this);
                }
                mSendHandle = RepeatingSendHandle.Empty;
                mConnection = null;
                mData = null;
            }
            stopwatch.Stop();
            log.Info("[Id:", mId, "] Repeating data disposed in ", stopwatch.ElapsedMilliseconds, "ms");
        }

        /// <summary>
        /// Called only from RepeatingDataThread.Update, outside the thread's lock, which lets
        /// Dispose here take that lock through Remove.
        /// </summary>
        private void OnTimer_Elapsed()
        {
            if (IsDisposed)
            {
                if (mSentCalledAfterDisposeError == false)
                {
                    // Sometimes the timer is called a few more times after it's disposed, but if it get's mcalled more than 5 times, something is wrong
                    if (mCalledAfterDisposed++ > 5)
                    {
                        mSentCalledAfterDisposeError = true;
                        DebugUtils.Break("ConnectionAsyncRepeatingData still updating after it has been disposed");
                    }
                }
                return;
            }
            mLastUpdateTimestamp = OSTime.GetUTCTimeMilli();

            ConnectionAsync connection = null;

            if (mConnection != null && mConnection.IsAlive) { connection = mConnection.Target as ConnectionAsync; }
            // A collected or disposed connection, or missing data, ends this instance for good.
            if (connection == null || connection.IsDisposed || mData == null || mData.Length < 0)
            {
                Dispose(); 
                return;
            }

            // Send Data
            if (connection.IsConnected)
            {
                connection.Send(mData, 0, mData.Length); 
            }
        }
        /// <summary>
        /// A single lazily created worker shared by all instances. Its list and thread are created
        /// in Add and discarded by Update once no live entries remain.
        /// </summary>
        private sealed class RepeatingDataThread : SyviTia
        {
            const int UPDATE_FREQ_MILLISECONDS = 2000;
            /// <summary>
            /// Set when the singleton is created. The inactivity timeout cannot fire until
            /// GAME_TIMEOUT_MILLIS has passed since then.
            /// </summary>
            long mStartupTime = OSTime.GetUTCTimeMilli();

            private RepeatingDataThread()
            {
            }

            Thread mThisThread;
            /// <summary>
            /// Weak references, so an instance that nothing else holds drops out on the next pass.
            /// </summary>
            List<WeakReference> mRepeatingData;
            object mLock = new object();

            static object sSingletonLock = new object();
            static RepeatingDataThread sSingleton = null;
            internal static RepeatingDataThread Inst
            {
                get
                {
                    // Double-checked lock. The unlocked fast path returns an existing instance,
                    // and the locked check makes sure only one is created.
                    if (sSingleton != null) { return sSingleton; }
                    lock (sSingletonLock)
                    {
                        if (sSingleton == null) { sSingleton = new RepeatingDataThread(); }
                    }
                    return sSingleton;
                }
            }

            internal void Add(ConnectionAsyncRepeatingData data)
            {
                lock (mLock)
                {
                    log.Info("Registering repeating data ID: ", data.mId);
                    if (mRepeatingData == null)
                    {
                        mRepeatingData = new List<WeakReference>(1);
                        DebugUtils.Assert(mThisThread == null, "Thread is not null but repeating data doesn't exist");
                    }
                    // Because a new thread is started only when mThisThread is null, and Update
                    // clears it under this lock when it exits, at most one update thread runs at a
                    // time.
                    mRepeatingData.Add(new WeakReference(data));
                    // The thread is also started again after an exception has ended it.
                    if (mThisThread == null)
                    {
                        log.Info("Creating new thread");
                        mThisThread = new Thread(Update);
                        mThisThread.Priority = System.Threading.ThreadPriority.Highest;
                        mThisThread.Start();
                    }
                }
            }

            /// <summary>
            /// Scans the whole list. The index steps back after each removal so the entry that
            /// slides into place is still checked.
            /// </summary>
            internal void Remove(ConnectionAsyncRepeatingData data)
            {
                lock (mLock)
                {
                    if (mRepeatingData == null) { return; }
                    for (int i = 0; i < mRepeatingData.Count; ++i)
                    {
                        if (mRepeatingData[i].Target == data)
                        {
                            log.Info("Removed repeating data ID: ", data.mId);
                            mRepeatingData.RemoveAt(i);
                            --i;
                        }
                    }
                }
            }

            /// <summary>
            /// Each pass sleeps, checks for input inactivity, prunes dead or disposed entries,
            /// collects due ones under mLock and then calls them outside it.
            /// </summary>
            private void Update()
            {
                try
                {
                    log.Info("Repeating data thread starting");
                    while (true)
                    {
                        try
                        {
                            Thread.Sleep(UPDATE_FREQ_MILLISECONDS);
                        }
                        catch (Exception) { }
                        List<ConnectionAsyncRepeatingData> needsUpdate = null;

                        long now = OSTime.GetUTCTimeMilli();
                        long timeoutMillis = Game.Game.GAME_TIMEOUT_MILLIS;
                        long lastInputTimeUtc = InputManager.Inst.LastInputTimeUTC;

                        long timeSinceStart = now - mStartupTime;
                        long timeSinceLastInput = now - lastInputTimeUtc;
                        
                        // Both the time since startup and the time since the last input must
                        // exceed the timeout. While that holds, UserInputGameTimeout is called on
                        // every pass, roughly every 2000 ms.
                        if (timeSinceStart > timeoutMillis && timeSinceLastInput > timeoutMillis)
                        {
                            log.Info("Input not received for ", timeoutMillis / 1000, " seconds. Disconnecting from server. StartTimeUtcMillis: ", mStartupTime,
                                ", CurrentTimeUtcMillis: ", now,
                                " TimeSinceStart: ", timeSinceStart,
                                ", TimeSinceLastInput: ", timeSinceLastInput);
                            Game.Game.Inst.UserInputGameTimeout();
                        }

                        lock (mLock)
                        {
                            DebugUtils.Assert(mRepeatingData != null, "Repeating data should not be null while thread is active");
                            for (int i = 0; i < mRepeatingData.Count; ++i)
                            {
                                // An entry is dropped when its target has been collected or
                                // disposed. Stepping the index back keeps the following entry from
                                // being skipped.
                                ConnectionAsyncRepeatingData data = mRepeatingData[i].IsAlive ? mRepeatingData[i].Target as ConnectionAsyncRepeatingData : null;
                                if (data == null || data.IsDisposed)
                                {
                                    mRepeatingData.RemoveAt(i);
                                    --i;
                                    continue;
                                }
                                if (data.NeedsUpdate)
                                {
                                    if (needsUpdate == null) { needsUpdate = new List<ConnectionAsyncRepeatingData>(); }
                                    needsUpdate.Add(data);
                                }
                            }
                            // Shutdown happens under the same lock Add uses, so a concurrent Add
                            // either sees the old thread before this point or starts a new one
                            // after it.
                            if (mRepeatingData.Count == 0)
                            {
                                // close thread
                                log.Info("Shutting down repeating data thread");
                                mThisThread = null;
                                mRepeatingData = null;
                                return;
                            }
                        }
                        // Break running thread into two parts so that Send calls don't trigger deadlock but still allow for quick cancelling underwhich only one thread can manage access to mRepeatingData
                        if (needsUpdate != null)
                        {
                            for (int i = 0; i < needsUpdate.Count; ++i)
                            {
                                // OnTimer_Elapsed may dispose the instance, which calls Remove and
                                // takes mLock again, and may call Send. Both happen after the lock
                                // is released.
                                needsUpdate[i].OnTimer_Elapsed();
                            }
                            needsUpdate.Clear();
                            needsUpdate = null;
                        }
                    }
                }
                catch (Exception e)
                {
                    log.Remote("CRITICAL.RepeatingDataThread.Update", "Exception processing repeating data (this may result in unexpected disconnections). Exception: ", e);
                    lock (mLock)
                    {
                        mThisThread = null;
                    }
                }
            }
        }
        #endregion
    }
}
