/*
 * Timed upgrade in slot 3, so adding it cancels any research, crafting or construction state
 * holding that slot. It selects the "building" animation and reports itself to the module as a
 * "build" construction on start, completion and cancel. It offers acceleration unless the module
 * is unpowered.
 */
using Lib.Core.Utils;

namespace Game.Controllers.Base.ModuleStates
{
    public sealed class UpgradingState : ProgressState
    {
        public const string TAG = "upgrade";

        public UpgradingState( ModuleStateManager manager )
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
                //here we explicitly say building to select the correct animation.
                return "building";
            }
        }

        public override int Priority
        {
            get
            {
                return ModuleStateManager.PRIORITY_UPGRADING;
            }
        }

        protected override void OnCancel()
        {
            OwnerModule.OnStopConstruction( "build" );
            base.OnCancel();
        }

        protected override void OnComplete()
        {
            OwnerModule.OnStopConstruction( "build" );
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
            base.OnProgressStarted();
            // The "build" key matches the one that OnCancel and OnComplete stop, so each start has
            // a matching stop.
            OwnerModule.OnStartConstruction( this, "build" );
        }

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
