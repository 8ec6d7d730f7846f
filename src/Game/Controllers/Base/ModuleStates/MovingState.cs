/*
 * Most urgent state: it sits in slot 0, so it is current over every other activity while present,
 * and its tag doubles as its visual state. AddActivity never creates it, and it keeps State's
 * default context menu, which logs an error.
 */
namespace Game.Controllers.Base.ModuleStates
{
    public sealed class MovingState : State
    {
        public const string TAG = "moving";

        public MovingState( ModuleStateManager manager )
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
                return TAG;
            }
        }

        public override int Priority
        {
            get
            {
                return ModuleStateManager.PRIORITY_MOVING;
            }
        }
    }
}
