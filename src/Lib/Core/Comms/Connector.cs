using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Timers;

namespace Lib.Core.Comms
{
    // Lightweight wrapper around an initial socket connection with a timeout.
    public sealed class Connector : SyviTia, IDisposable
    {
        /// <summary>
        /// Socket ownership stays with the caller: Dispose releases only the timer.
        /// </summary>
        private readonly Socket mSocket;
        private readonly EndPoint mEndPoint;
        private readonly System.Timers.Timer mTimer;
        private readonly Action<Connector> mOnComplete;

        // Socket connector states
        private static int CONNECTOR_UNINITIALIZED = 0;
        /// <summary>
        /// State moves only UNINITIALIZED -&gt; STARTED -&gt; FINISHED. The completion callback
        /// fires only on the STARTED -&gt; FINISHED transition.
        /// </summary>
        private static int CONNECTOR_STARTED = 1;
        private static int CONNECTOR_FINISHED = 2;

        /// <summary>
        /// Updated by Interlocked across the socket callback thread and the timer thread.
        /// </summary>
        private int connectorState = CONNECTOR_UNINITIALIZED;

        // The socket associated with this connector
        public Socket Socket
        {
            get
            {
                return mSocket;
            }
        }

        // Constructor. Does NOT automatically cause a connection attempt.
        // Call the Begin() method for that.
        public Connector(Socket socket, EndPoint endPoint, int timeoutMillis, Action<Connector> onComplete)
        {
            if (onComplete == null)
            {
                throw new ArgumentNullException("onComplete");
            }

            if (socket == null)
            {
                throw new ArgumentNullException("socket");
            }

            mSocket = socket;
            mEndPoint = endPoint;
            mOnComplete = onComplete;

            // A timeout of zero or less creates no timer, so only the connect callback can finish.
            if (timeoutMillis > 0)
            {
                mTimer = new System.Timers.Timer(timeoutMillis);
                // One-shot timer, so the timeout fires at most once.
                mTimer.AutoReset = false;
                mTimer.Elapsed += OnElapsed;
            }
        }
        
        public void Begin()
        {
            // The state is set before BeginConnect, so a synchronous or very fast completion still
            // finds STARTED.
            connectorState = CONNECTOR_STARTED;
            mSocket.BeginConnect(mEndPoint, OnConnect, null);
            if (mTimer != null)
            {
                mTimer.Start();
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread. Connect failures are swallowed; the caller inspects
        /// Socket.Connected in onComplete.
        /// </summary>
        private void OnConnect(IAsyncResult result)
        {
            if (mTimer != null)
            {
                mTimer.Stop();
            }

            try
            {
                mSocket.EndConnect(result);
            }
            catch (SocketException)
            {
                // Nothing to do here
            }
            catch (ObjectDisposedException)
            {
                // Socket was closed by the caller after a timeout; nothing to do here
            }

            Finish();
        }

        /// <summary>
        /// Runs on a timer thread. It may race OnConnect, and Finish makes sure only one of them
        /// runs onComplete.
        /// </summary>
        private void OnElapsed(object sender, ElapsedEventArgs args)
        {
            // Make sure it is okay to kill this as the connection attempt may worked while
            // we were timing out.
            Finish();
        }

        /// <summary>
        /// CompareExchange makes onComplete run exactly once. Calling it before Begin does nothing,
        /// because the state is still UNINITIALIZED.
        /// </summary>
        private void Finish()
        {
            int prevState = Interlocked.CompareExchange(ref connectorState, CONNECTOR_FINISHED, CONNECTOR_STARTED);
            // If prevState is CONNECTOR_STARTED, it means that our attempt to transition state to
            // CONNECTOR_FINISHED is what we did, so the completion code needs to run. Otherwise, we'll skip it.
            if (prevState == CONNECTOR_STARTED)
            {
                mOnComplete(this);
            }
        }

        public void Dispose()
        {
            if (mTimer != null)
            {
                mTimer.Dispose();
            }
        }
    }
}
