using Lib.Core.Utils;
using System.Text;
using Lib.Engine.Event;
using UnityEngine;

namespace Lib.Engine.Entity.Mode
{
    /// <summary>
    /// The mode system is intermediate between hardcoded input/mouse/scheduling
    /// decisions of a game and complete flexibility.  The mode system allows you to swap out
    /// how mouse events are handled, and has callbacks for events such as delayed
    /// hover.  Think of the mode container as the 'effector'.  The entity manager has
    /// which has access to each entity in the scene, holds the mode.  It will then
    /// direct appropriate calls on the mode instead of on the entities in response to
    /// the normal events.
    /// </summary>
    public class Mode : IEvent, ISchedule, IKeyboardEvent
    {
        /// <summary>
        /// Shared by all modes to avoid allocating while building debug text, so it must not be
        /// used from more than one place at a time.
        /// </summary>
        protected static StringBuilder sb = new StringBuilder();

        /// <summary>
        /// The down target is picked when the pointer goes down and receives later input actions;
        /// the current target follows the pointer for hover and focus.
        /// </summary>
        protected Entity mInputDownTarget;
        protected Entity mInputCurrentTarget;

        public Entity InputDownTarget
        {
            get { return mInputDownTarget; }
        }

        public Entity InputCurrentTarget
        {
            get { return mInputCurrentTarget; }
        }

        /// <summary>
        /// Clearing stops further actions from reaching the entity that was under the pointer at
        /// press time.
        /// </summary>
        public void ClearDownTarget()
        {
            mInputDownTarget = null;
        }

        public virtual void Init()
        {
        }

        public virtual bool OnUpdate(float deltaTime)
        {
            return false;
        }

        public virtual void OnDone()
        {
        }

        public virtual void OnNGUIPress(Collider collider)
        {
        }

        public virtual void OnNGUIEnd()
        {
        }

        public virtual bool OnResize()
        {
            return false;
        }

        public virtual bool OnDelay()
        {
            return false;
        }

        public virtual  bool OnEnter()
        {
            return false;
        }

        public virtual bool OnLeave()
        {
            return false;
        }

        public virtual bool OnKeyDown(KeyboardEvent k)
        {
            return false;
        }

        public virtual bool OnKeyUp(KeyboardEvent k)
        {
            return false;
        }

        /// <summary>
        /// Returns true when the action was consumed; the base handles nothing.
        /// </summary>
        public virtual bool OnInputChanged(int action)
        {
            return false;
        }

        /// <summary>
        /// The base reports the lock removal as handled.
        /// </summary>
        public virtual bool OnLockRemoved()
        {
            return true;
        }

        public virtual void OnLockedUpdate()
        {
        }

        public virtual void OnDown()
        {
        }

        public virtual void OnMove()
        {
        }

        public virtual void OnUp()
        {
        }

        public virtual string GetDebugInfo()
        {
            return string.Empty;
        }

	    /// <summary>
	    /// The base finds nothing; Normal searches the scene within a hit radius.
	    /// </summary>
	    public virtual Entity GetClosestEntityToScreenPoint(Vector2 screenPos, System.Type type)
	    {
		    return null;
	    }
    }
}
