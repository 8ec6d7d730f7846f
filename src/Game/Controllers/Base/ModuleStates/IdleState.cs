/*
 * Fallback state in the lowest-priority slot (5), so any other activity becomes current over it.
 * It shows the "normal" visual state and offers only the unpowered, max-level or normal context
 * menu.
 */
namespace Game.Controllers.Base.ModuleStates
{
    public sealed class IdleState : State
    {
        public const string TAG = "idle";

        public IdleState( ModuleStateManager manager )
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
                return "normal";
            }
        }

        public override int Priority
        {
            get
            {
                return ModuleStateManager.PRIORITY_IDLE;
            }
        }

        /// <summary>
        /// Power is checked first, so a module that is both unpowered and max level shows
        /// "unpowered".
        /// </summary>
        public override string GetCurrentContextMenuState()
        {
            if ( !OwnerModule.IsPowered )
            {
                return "unpowered";
            }

            if ( OwnerModule.IsMaxLevel )
            {
                return "normalmax";
            }

            return "normal";
        }
    }
}
