/*
 * Timed research in slot 3, sharing that value with the building, upgrading and crafting
 * constants. It reports start, completion and cancel to the module as a construction named
 * "research_" plus the "type.techType" context value. When the module context holds no tech type,
 * those calls are skipped.
 */
using Lib.Core.Utils;

namespace Game.Controllers.Base.ModuleStates
{
    public sealed class ResearchingState : ProgressState
    {
        public const string TAG = "research";

        public ResearchingState( ModuleStateManager manager )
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
                //here we explicitly say active to select the correct animation.
                return "active";
            }
        }

        public override int Priority
        {
            get
            {
                return ModuleStateManager.PRIORITY_RESEARCHING;
            }
        }

        public override string GetCurrentContextMenuState()
        {
            if ( !OwnerModule.IsPowered )
            {
                return "unpowered";
            }

            // Unpowered wins; otherwise the build-style acceleration menu is offered.
            return "buildaccel";
        }

        protected override void OnCancel()
        {
            string techType;
            if ( OwnerModule.CurrentContext.TryGetValue( "type.techType", out techType ) )
            {
                // Example: tech type "X" gives "research_X", the same key used when progress
                // started, so each start and stop call pair up.
                OwnerModule.OnStopConstruction( StringUtil.EmptyStringBuilder.Append( TAG ).Append( "_" ).Append( techType ).ToString() );
            }
            base.OnCancel();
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

        protected override void OnComplete()
        {
            string techType;
            if ( OwnerModule.CurrentContext.TryGetValue( "type.techType", out techType ) )
            {
                OwnerModule.OnStopConstruction( StringUtil.EmptyStringBuilder.Append( TAG ).Append( "_" ).Append( techType ).ToString() );
            }
            base.OnComplete();
        }
        protected override void OnProgressStarted()
        {
            // Here the base hook runs before the construction start, while OnCancel and OnComplete
            // notify the module before calling the base.
            base.OnProgressStarted();
            string techType;
            if ( OwnerModule.CurrentContext.TryGetValue( "type.techType", out techType ) )
            {
                OwnerModule.OnStartConstruction( this, StringUtil.EmptyStringBuilder.Append( TAG ).Append( "_" ).Append( techType ).ToString() );
            }
        }

    }
}
