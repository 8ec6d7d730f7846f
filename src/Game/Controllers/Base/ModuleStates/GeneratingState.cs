/*
 * Base for states that accumulate output in the module's producing slot. It publishes "prodfull"
 * or "normal" as the visual state, depending on a full flag that each subclass supplies. OnInit
 * calls the virtual Refresh, so a subclass builds its process there. When that process fills up it
 * calls OnProductionFull, which updates the mining arm and the visual state and then notifies the
 * module. mInFocus, set by the focus callbacks, gates every write to "visstate", so an unfocused
 * producer never overwrites the visual state of the state in charge.
 */
using Lib.Core.Logging;

namespace Game.Controllers.Base.ModuleStates
{
    public abstract class GeneratingState : State
    {
        public const string TAG = "prod";

        static Logger log = Log.GetLoggerForClass( typeof( GeneratingState ) );

        /// <summary>
        /// True between OnGainFocus and OnLoseFocus; only in that window may this state write
        /// "visstate" into the module context.
        /// </summary>
        private bool mInFocus;

        public GeneratingState( ModuleStateManager manager )
            : base( manager )
        {
        }

        public abstract bool IsProductionFull
        {
            get;
        }

        public abstract bool IsActive
        {
            get;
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
                // Example: a subclass with no live process reports full, giving "prodfull", which
                // GetCurrentContextMenuState later reads back from the context.
                return IsProductionFull ? "prodfull" : "normal";
            }
        }

        public override int Priority
        {
            get
            {
                return ModuleStateManager.PRIORITY_PRODUCING;
            }
        }

        protected override void OnInit( float duration, float completed, bool paused )
        {
            base.OnInit( duration, completed, paused );
            // Refresh is virtual, so this reaches the subclass override that creates or resets its
            // process.
            Refresh( duration, completed, paused );

            if ( !( OwnerModule is ProductionModuleController ) )
            {
                log.Warn( "Module entered production state but is not a production module." );
            }
        }

        public override void Refresh( float duration, float completed, bool paused )
        {
            base.Refresh( duration, completed, paused );

            if ( mInFocus )
            {
                UpdateVisState();
            }
        }

        /// <summary>
        /// Subclasses register this as their process callback and clear their process before
        /// calling it, so IsActive is false here and the mining arm is told to stop.
        /// </summary>
        protected virtual void OnProductionFull()
        {
            ProductionModuleController productionModule = OwnerModule as ProductionModuleController;
            if ( productionModule != null )
            {
                productionModule.UpdateMiningArm( IsActive );
            }

            if ( mInFocus )
            {
                UpdateVisState();
            }

            if ( OwnerModule != null )
            {
                OwnerModule.StateChanged();
            }
        }

        public override void OnGainFocus()
        {
            base.OnGainFocus();
            mInFocus = true;
        }

        public override void OnLoseFocus()
        {
            base.OnLoseFocus();
            mInFocus = false;
        }

        /// <summary>
        /// The checks run in a fixed order: no power wins, then a full store, then a production
        /// limit flag of 1, then the plain case, and each of the last three has a max-level
        /// variant. The "visstate" read here is whatever the focused state last wrote, not
        /// necessarily this state's own VisState.
        /// </summary>
        public override string GetCurrentContextMenuState()
        {
            if ( !OwnerModule.IsPowered )
            {
                return "unpowered";
            }

            string visState;
            if ( OwnerModule.CurrentContext.TryGetValue( "visstate" , out visState ) && visState == "prodfull" )
            {
                if ( OwnerModule.IsMaxLevel )
                    return "resfullmax";
                else
                    return "resfull";
            }

            int progLimit;
            if ( OwnerModule.CurrentContext.TryGetValue( "prodlim", out progLimit) && progLimit == 1 )
            {
                if ( OwnerModule.IsMaxLevel )
                    return "reslimmax";
                else
                    return "reslim";
            }
            
            
            if ( OwnerModule.IsMaxLevel )
            {
                return "normalmax";
            }

            return "normal";
        }
    }
}
