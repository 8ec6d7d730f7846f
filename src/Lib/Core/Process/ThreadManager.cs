/*
 * Lets any thread queue work to run on the main thread. Init records the calling thread's id as
 * the main thread, so it has to be called from that thread before IsMainThread or UpdateMainThread
 * are used. RunInMainThread appends to a list under a lock. UpdateMainThread, called on the main
 * thread, takes the whole list and runs it.
 */
namespace Lib.Core.Process
{
    using System.Collections.Generic;
    using System.Threading;
    using Lib.Core.Utils;
    using Lib.Core.Logging;

    using pAction = System.Action;

    public class ThreadManager : Singleton<ThreadManager>
    {
        public void Init()
        {
            mMainThreadId = Thread.CurrentThread.ManagedThreadId;
        }

        /**
            Call from the main thread, will process any pending calls for the main thread
        */
        public void UpdateMainThread()
        {
            DebugUtils.Assert(IsMainThread, "Must be called from Main Thread");

            pAction[] pendingActions = null;

            lock (mLock)
            {
                if (mPendingMainThreadCalls.Count == 0)
                    return;

                // The queue is copied and emptied inside the lock but run outside it, so an action
                // can queue further work without deadlocking. That work waits for the next
                // UpdateMainThread.
                pendingActions = mPendingMainThreadCalls.ToArray();
                mPendingMainThreadCalls.Clear();
            }

            if (pendingActions != null)
            {
                foreach (var action in pendingActions)
                {
                    // Each action has its own try, so one failure is logged and the remaining
                    // actions still run.
                    try
                    {
                        action();
                    }
                    catch (System.Exception ex)
                    {
                        log.Remote("Critical.ThreadManager.Update", "Exception calling callback in main thread: ", ex);
                    }
                }
            }

        }

		/**
        Run the given function in the main thread on the next frame
        */
        public void RunInMainThreadOnNextFrame( pAction func )
        {
            // Forwards to RunInMainThread with no extra delay.
            RunInMainThread( func );
        }

        /**
        Run the given function in the main thread
        */
        public void RunInMainThread( pAction func )
        {
            lock (mLock)
            {
                mPendingMainThreadCalls.Add( func );
            }
        }

        public bool IsMainThread
        {
            get { return Thread.CurrentThread.ManagedThreadId == mMainThreadId; }
        }

		private readonly static Logger log = Log.GetLoggerForClass(typeof(ThreadManager));

        int mMainThreadId;
        object mLock = new object();

        List<pAction> mPendingMainThreadCalls = new List<pAction>();
    }
}
