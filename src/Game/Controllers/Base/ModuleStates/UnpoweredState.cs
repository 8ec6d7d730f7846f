/*
 * No-power activity in slot 2, ahead of the building, production and idle priorities. Being a
 * progress state, it runs a timed process and is removed when that process completes; it always
 * shows "normal" visuals and the "unpowered" menu.
 */
namespace Game.Controllers.Base.ModuleStates
{
    public sealed class UnpoweredState : ProgressState
    {
        public const string TAG = "unpow";

        public UnpoweredState( ModuleStateManager manager )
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
                return ModuleStateManager.PRIORITY_UNPOWERED;
            }
        }

        public override string GetCurrentContextMenuState()
        {
            return "unpowered";
        }
    }
}
