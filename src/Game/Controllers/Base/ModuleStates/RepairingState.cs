/*
 * Timed repair in slot 1, behind only moving. It shows the "repairing" visual state only once
 * repairs have begun, meaning there is progress above zero or the activity is unpaused. It runs a
 * RepairProcess that is given the module's context, and its context menu always reports "damaged",
 * even when the module is unpowered.
 */
using Game.Event;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Event;
using Lib.Engine.GameData;

namespace Game.Controllers.Base.ModuleStates
{
    public sealed class RepairingState : ProgressState
    {
        public const string TAG = "repair";

        /// <summary>
        /// Latches to true and nothing here resets it.
        /// </summary>
        private bool mRepairsStarted;

        public RepairingState( ModuleStateManager manager )
            : base( manager )
        {
        }

        public override string Tag
        {
            get
            {
                return TAG;
            }
        }

        public override string VisState
        {
            get
            {
                return ( mRepairsStarted ? "repairing" : "normal" );
            }
        }

        public override int Priority
        {
            get
            {
                return ModuleStateManager.PRIORITY_REPAIRING;
            }
        }

        protected override void OnInit( float duration, float completed, bool paused )
        {
            base.OnInit( duration, completed, paused );
            // Example: a repair saved at completed 0 while paused stays "normal" until a later
            // refresh unpauses it or reports progress.
            if ( completed > 0.0f || !paused )
            {
                mRepairsStarted = true;
            }
        }

        public override void Refresh( float duration , float completed , bool paused )
        {
            base.Refresh( duration , completed, paused );

            if ( !mRepairsStarted )
            {
                // Example: paused at 0, then refreshed unpaused with completed 0.3, the latch sets
                // and the visual state is written. A refresh with completed 1.0 sets the latch
                // without writing it.
                if ( completed > 0.0f || !paused )
                {
                    mRepairsStarted = true;
                    if ( completed < 1.0f )
                    {
                        // Writes "visstate" without checking focus.
                        UpdateVisState();
                    }
                }
            }
        }

        protected override void StartProgress( float duration, float completed, bool paused )
        {
            // These asserts cover every value that the context string and the process setup below
            // dereference.
            DebugUtils.AssertNotNull( mManager, "mManager" );
            DebugUtils.AssertNotNull( OwnerModule, "OwnerModule" );
            DebugUtils.AssertNotNull( OwnerModule.FullContextStr, "OwnerModule.FullContextStr" );

            mProcessFullContextStr = OwnerModule.FullContextStr + "." + Tag;

            if ( mProcess != null )
            {
                Singleton<Scheduler>.Inst.Unregister( mProcess );
                mProcess.Dispose();
                mProcess = null;
            }

            DebugUtils.AssertNotNull( OwnerModule.CurrentContext, "OwnerModule.CurrentContext" );
            Context ctx = OwnerModule.CurrentContext.Get( Tag );
            
            var p = new RepairProcess();
            ctx[ "tag" ] = Tag;
            // The initial pause flag is stored under "ispaused" here, whereas the base Refresh
            // later writes "paused".
            ctx[ "ispaused" ] = paused ? 1 : 0;
            p.Init(Call.Make(mManager.RemoveActivity, Tag, true), duration, completed, ctx, OwnerModule.CurrentContext);
            mProcess = p;
            mProcess.Pause( paused );
            Singleton<Scheduler>.Inst.Register( mProcess );
        }

        public override string GetCurrentContextMenuState()
        {
            return "damaged";
        }
    }
}
