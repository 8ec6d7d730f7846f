using Lib.Engine.UIManagement;
using Game.Controllers.Base;

namespace Game.UIControllers.EventHUDElements.InitData
{
    /// <summary>
    /// Created to allow the HUD to specify which controller it wants us to display.
    /// </summary>
    public sealed class NPCAttackBaseEventTimerInitData : DialogInitProperties
    {
        /// <summary>
        /// This may be null; the timer dialog checks it and closes itself.
        /// </summary>
        private NPCAttackPlayerBaseEventController mEventController = null;

        /// <summary>
        /// Stores a reference to the Controllers.BaseEvents.NPCAttackPlayerBaseEventController that the UI should listen to.
        /// </summary>
        public NPCAttackBaseEventTimerInitData(NPCAttackPlayerBaseEventController eventController)
        {
            mEventController = eventController;
        }

        /// <summary>
        /// Read-Only property providing access to the NPCAttackPlayerBaseEventController that this dialog will
        /// listen to state changes of.
        /// </summary>
        public NPCAttackPlayerBaseEventController EventController { get { return mEventController; } }
    }
}
