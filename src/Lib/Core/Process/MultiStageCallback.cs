/*
 * Runs one completion callback after several independent stages have all finished. Create builds a
 * hidden RootCallback that holds the callback and returns its first stage. CreateChildCall adds
 * further stages to the same root, and each root counts its unfinished stages. Disposing a stage
 * marks it finished, and when the count reaches zero the callback is processed once, unless the
 * global reload count has changed since the root was created. Each root also sits in a static list
 * until it completes, which GetDebugInfo and LogDebugInfo read to show what is still waiting.
 */
namespace Lib.Core.Process 
{
    using System;
    using System.Collections.Generic;
    using Core;
    using Logging;
    using Lib.Core.Utils;

    public sealed class MultiStageCallback : Disposable
    {
        #region Root callback class
        sealed class RootCallback : SyviTia
        {
            internal RootCallback( Call callBack, string debugName )
            {
                // Captures the global reload count, which is compared again when the last stage
                // finishes.
                mReloadCount = sReloadCount;
                mAllRootCalls.Add(this);
                mCallOnComplete = callBack;
                mDebugName = debugName;
                log.Trace("RootCallback DebugName: ", mDebugName, ", ReloadCount: ", mReloadCount);
            }

            internal static List<RootCallback> mAllRootCalls = new List<RootCallback>();

            internal string DebugName { get { return mDebugName; } }
            internal int WaitingCalls { get { return mWaitCount; } }

            internal string[] ChildNames
            {
                get
                {
                    string[] childNames = new string[mChildren.Count];
                    for (int i = 0; i < mChildren.Count; ++i)
                    {
                        childNames[i] = mChildren[i].mDebugName;
                    }
                    return childNames;
                }
            }

            internal int NumChildren
            {
                get { return mChildren.Count; }
            }

            ~RootCallback()
            {
                if (mAllRootCalls != null)
                    mAllRootCalls.Remove(this);
            }

            internal void OnStageCompleted( MultiStageCallback child, bool doCall = true )
            {
                // The count can fall to zero and below, and any value of zero or less completes
                // the root.
                mWaitCount--;
                mChildren.Remove( child );

                // For example, Create gives count 1, two CreateChildCall calls raise it to 3, and
                // the callback fires on the third dispose. If the first stage is disposed before
                // any child is made, the count hits 0 and the callback fires at once, so children
                // must be created while another stage is still open.
                if (mWaitCount <= 0)
                {
                    mAllRootCalls.Remove(this);

					// Reload count is made in the hopes to mitigate the bug caused by MultiStageCallback that occured after the advent of the
					// reconnect system
                    if(mCallOnComplete != null && doCall) 
					{
                        // A reload between creation and completion drops the callback with a
                        // warning. For example, a root made at count 2 that completes after
                        // IncrementReloadCount raised the count to 3 never runs.
                        if (mReloadCount == sReloadCount)
                        {
                            mCallOnComplete.Process();
                        }
                        else
                        {
                            log.Warn("Multi stage callback completed: ", mDebugName, " but loadCount does not equal expected value. Expected: ", sReloadCount, " but got ", mReloadCount);
                        }
                        // Clearing the call makes later completions of the same root, with its
                        // count at or below zero, do nothing.
                        mCallOnComplete = null;
                    }
                }
            }

            internal void AddCall( MultiStageCallback child )
            {
                mWaitCount++;
                mChildren.Add( child );
            }

            private Call mCallOnComplete;
            private List<MultiStageCallback> mChildren = new List<MultiStageCallback>();
            private int mWaitCount;
            private string mDebugName;
            private int mReloadCount;
        }

        #endregion

        #region 
        public struct MultiStageDebugInfo
        {
            public string RootCallName;
            public string[] Children;
        }
        #endregion

		private readonly static Logger log = Log.GetLoggerForClass(typeof(MultiStageCallback));

        private static int sReloadCount = 0;

        private MultiStageCallback( RootCallback owner, string debugName )
        {
            mDebugName = debugName;
            mOwner = owner;
            // Registering with the owner here is what makes the root wait for this stage.
            mOwner.AddCall( this );
        }

		/// <summary>
		/// Bumping the count makes every root created before this call drop its callback when it
		/// completes.
		/// </summary>
		public static void IncrementReloadCount() {
			log.Trace("IncrementReloadCount");
			MultiStageCallback.sReloadCount++;
		}

        public override void Dispose ()
        {
            base.Dispose ();
            // Setting mOwner to null afterwards makes a repeated Dispose a no-op, so one stage
            // never counts twice.
            if (mOwner != null)
            {
                mOwner.OnStageCompleted( this );
                mOwner = null;
            }
        }

        public void DisposeWithoutCalling()
        {
            base.Dispose ();
            if (mOwner != null)
            {
                // With doCall false the count still drops. If this was the last stage, the
                // completion call is not processed and is left set rather than cleared.
                mOwner.OnStageCompleted( this, false );
                mOwner = null;
            }
        }

        /// <summary>
        /// Returns a snapshot with one entry per root still waiting, holding the debug names of its
        /// unfinished stages.
        /// </summary>
        public static MultiStageDebugInfo[] GetDebugInfo()
        {
            var res = new MultiStageDebugInfo[RootCallback.mAllRootCalls.Count];

            for (int i = 0; i < RootCallback.mAllRootCalls.Count; ++i)
            {
                res[i] = new MultiStageDebugInfo
                {
                    RootCallName = RootCallback.mAllRootCalls[i].DebugName,
                    Children = RootCallback.mAllRootCalls[i].ChildNames
                };
            }

            return res;
        }

        public static void LogDebugInfo()
        {
            log.Info("Root calls pending: ", RootCallback.mAllRootCalls.Count);
            foreach (var root in RootCallback.mAllRootCalls)
            {
                log.Info( "Root call [", root.DebugName, "] Children(", root.NumChildren,"):");
                foreach (var child in root.ChildNames)
                {
                    log.Info("\t", child);
                }
            }
        }

        public MultiStageCallback CreateChildCall(string debugName)
        {
            // The new stage joins this stage's root, raising its pending count by one.
            return new MultiStageCallback( mOwner, debugName );
        }

        public static MultiStageCallback Create( string debugName, Call callback )
        {
            // The first stage is named "root" in debug output.
            return new MultiStageCallback( new RootCallback(callback, debugName ), "root" );
        }

        public static MultiStageCallback Create( string debugName, Delegate onLoad )
        {
            // These overloads wrap the delegate and its bound values with Call.Make before handing
            // them to the main Create.
            return Create( debugName, Call.Make( onLoad ) );
        }

        public static MultiStageCallback Create<B>( string debugName, Delegate<B> onLoad, B b )
        {
            return Create( debugName, Call.Make( onLoad, b ) );
        }

        public static MultiStageCallback Create<B,C>( string debugName, Delegate<B,C> onLoad, B b, C c )
        {
            return Create( debugName, Call.Make( onLoad, b, c ) );
        }

        public static MultiStageCallback Create<B,C,D>( string debugName, Delegate<B,C,D> onLoad, B b, C c, D d )
        {
            return Create( debugName, Call.Make( onLoad, b, c,d ) );
        }

        

        

        private RootCallback mOwner;
        private string mDebugName;
    }
    
}
