/*
 * Base for combat objects. It holds the owning CombatController, exposes that controller's comms,
 * and stores this object's server index and side. Init must run first, because Controller, Comms
 * and IsFriendlySide all go through the controller it stores.
 */
namespace Game.Controllers.Combat
{
	/// <summary>
	/// Common Interface class for all combat items 
	/// </summary>
    public class CombatObjectController : ObjectController
	{
        private CombatController mController;
        public CombatController Controller
        {
            get { return mController; }
        }
        public global::Game.Comms.Combat.IBattleComms Comms
        {
            get { return Controller.Comms; }
        }

        /// <summary>
        /// Stays uint.MaxValue until a server index is assigned.
        /// </summary>
        private uint mServerIndex = uint.MaxValue;
        public uint ServerIndex
        {
            get { return mServerIndex; }
            set { mServerIndex = value; }
        }

        private uint mSide;
        public uint Side { get { return mSide; } set { mSide = value; } }

        public virtual void Init(CombatController controller, string context)
        {
            mController = controller;
            SetContext(context);
        }

        public bool IsFriendlySide()
        {
            return mController.IsFriendlySide(mSide);
        }

	}
}
