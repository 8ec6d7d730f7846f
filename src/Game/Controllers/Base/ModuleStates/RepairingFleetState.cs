/*
 * Timed fleet repair in slot 4, which it shares with production, so starting either one cancels
 * the other. It replaces the base process with a RepairFleet process that also receives the
 * module's whole context. It reports a "repair" construction to the module when progress starts
 * and again on completion or cancel.
 */
using Game.Event;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Event;
using Lib.Engine.GameData;

namespace Game.Controllers.Base.ModuleStates
{
    public sealed class RepairingFleetState : ProgressState
    {
        public const string TAG = "repairfleet";

        public RepairingFleetState(ModuleStateManager manager )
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
                return "active";
            }
        }

        public override int Priority
        {
            get
            {
                return ModuleStateManager.PRIORITY_REPAIRING_FLEET;
            }
        }

        protected override void OnCancel()
        {
            OwnerModule.OnStopConstruction( "repair" );
            base.OnCancel();
        }

        protected override void OnComplete()
        {
            OwnerModule.OnStopConstruction( "repair" );
            base.OnComplete();
        }

        public override void OnGainFocus()
        {
            base.OnGainFocus();
            // base.OnGainFocus has already taken care of updating the visuals.
        }

        public override void OnLoseFocus()
        {
            base.OnLoseFocus();
            // base.OnLoseFocus has already taken care of cleaning up the visuals.
        }

        protected override void OnProgressStarted()
        {
            OwnerModule.OnStartConstruction( this, "repair" );
            base.OnProgressStarted();
        }

        protected override void StartProgress( float duration, float completed, bool paused )
        {
            // Set before the old process is torn down, the reverse of the base order; the
            // resulting value is the same.
            mProcessFullContextStr = OwnerModule.FullContextStr + "." + Tag;

            if ( mProcess != null )
            {
                Singleton<Scheduler>.Inst.Unregister( mProcess );
                mProcess.Dispose();
                mProcess = null;
            }

            Context ctx = OwnerModule.CurrentContext.Get( Tag );
            ctx[ "tag" ] = Tag;
            ctx[ "paused" ] = paused ? 1 : 0;
            // Stored in the base field so the base Refresh, Help and StopProgress keep working on
            // it; the cast is needed only for the wider Init.
            mProcess = new RepairFleet();
            ( ( RepairFleet )mProcess ).Init( Call.Make( mManager.RemoveActivity, Tag, true ), duration , completed , ctx, OwnerModule.CurrentContext);
            mProcess.Pause( paused );
            Singleton<Scheduler>.Inst.Register( mProcess );
            
        }

        /// <summary>
        /// Unpowered takes precedence; otherwise acceleration is offered, with no max-level
        /// variant.
        /// </summary>
        public override string GetCurrentContextMenuState()
        {
            if ( !OwnerModule.IsPowered )
            {
                return "unpowered";
            }

            return "accel";
        }
    }
}
