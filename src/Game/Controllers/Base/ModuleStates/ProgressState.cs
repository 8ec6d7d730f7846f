/*
 * Base for timed activities. Each owns one scheduled ProgressWithCostProcess, whose completion
 * calls RemoveActivity on the manager with this state's tag and completed true. OnInit starts the
 * process, or removes the activity at once when completed is already 1.0 or more, and Refresh
 * pushes pause and progress into the process. The state's context node, found by Tag under the
 * module context, holds "tag" and "paused" and is cleared when the state is disposed. Focus
 * changes are passed on to the module through ProgressFocus.
 */
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Event;
using Lib.Engine.GameData;

namespace Game.Controllers.Base.ModuleStates
{
    public abstract class ProgressState : State
    {
        public ProgressState( ModuleStateManager manager )
            : base( manager )
        {
        }

        public Event.ProgressWithCostProcess Process
        {
            get
            {
                return mProcess;
            }
        }

        /// <summary>
        /// The module context string plus "." and Tag; StartProgress sets it, StopProgress nulls
        /// it, and the manager reads it through ProgressFullContextStr.
        /// </summary>
        public string ProcessFullContextString
        {
            get
            {
                return mProcessFullContextStr;
            }
        }

        protected override void OnInit( float duration, float completed, bool paused )
        {
            base.OnInit( duration, completed, paused );
            if ( completed < 1.0f )
            {
                StartProgress( duration, completed, paused );

                OnProgressStarted();
                // Example: a fresh unpaused start (completed 0) fires both hooks, while resuming
                // saved progress fires only OnProgressStarted.
                if ( completed == 0f && !paused )
                {
                    OnInitialProgressStarted();
                }
            }
            else
            {
                // This removal happens inside the manager's init broadcast; the null check on the
                // slot in AddActivityState covers it.
                mManager.RemoveActivity( Tag, true );
            }
        }

        public override void Refresh( float duration, float completed, bool paused )
        {
            base.Refresh( duration, completed, paused );

            if ( OwnerModule != null && OwnerModule.CurrentContext != null )
            {
                Context activityContext = OwnerModule.CurrentContext.Get( Tag );
                if ( activityContext != null )
                {
                    activityContext[ "paused" ] = paused ? 1 : 0;
                }
            }

            if ( mProcess != null )
            {
                mProcess.Pause( paused );
                mProcess.Reset( duration , completed , true );
            }

            // Fires again on any refresh that reports zero progress while unpaused, so overrides
            // can run more than once per activity.
            if(completed == 0f && !paused){
                OnInitialProgressStarted();
            }
        }

        public override void Dispose()
        {
            // Progress is stopped before base disposal because StopProgress reaches OwnerModule
            // through mManager, which the base Dispose clears.
            StopProgress();
            base.Dispose();
        }

        protected virtual void StartProgress( float duration, float completed, bool paused )
        {
            // Any previous process is unregistered and disposed so the scheduler never drives two
            // processes for one state.
            if ( mProcess != null )
            {
                Singleton<Scheduler>.Inst.Unregister( mProcess );
                mProcess.Dispose();
                mProcess = null;
            }

            mProcessFullContextStr = OwnerModule.FullContextStr + "." + Tag;

            Context ctx = OwnerModule.CurrentContext.Get( Tag );
            ctx[ "tag" ] = Tag;
            ctx[ "paused" ] = paused ? 1 : 0;
            mProcess = new Event.ProgressWithCostProcess();
            // The completion callback routes back to the manager, which runs OnComplete on this
            // state and then disposes it.
            mProcess.Init( Call.Make( mManager.RemoveActivity, Tag, true ), duration, completed, ctx );
            mProcess.Pause( paused );
            Singleton<Scheduler>.Inst.Register( mProcess );
        }

        protected void StopProgress()
        {
            ModuleController module = OwnerModule;
            if ( module != null && !module.IsDisposed )
                module.CurrentContext.ClearData( Tag );
            if ( mProcess != null )
            {
                Singleton<Scheduler>.Inst.Unregister( mProcess );
                mProcess.Dispose();
                mProcess = null;
            }
            mProcessFullContextStr = null;
        }

        //Runs when progress isn't paused and completed is 0
        protected virtual void OnInitialProgressStarted()
        {
            
        }

        protected virtual void OnProgressStarted()
        {
        }

        public override void OnGainFocus()
        {
            base.OnGainFocus();
            OwnerModule.ProgressFocus( true );
        }

        public override void OnLoseFocus()
        {
            base.OnLoseFocus();
            OwnerModule.ProgressFocus( false );
        }

        public void Help( int helped, int time )
        {
            if ( mProcess != null )
                mProcess.Help( helped, time );
        }

        protected Event.ProgressWithCostProcess mProcess;
        protected string mProcessFullContextStr;
    }
}
