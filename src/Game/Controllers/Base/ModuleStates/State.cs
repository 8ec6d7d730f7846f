/*
 * Abstract activity held by ModuleStateManager. Each state has a tag, a visual state and a
 * priority slot, and reaches its module only through the manager. It receives the manager's
 * broadcasts and filters them by tag, so only the state with the matching tag runs its init,
 * complete or cancel hook.
 */
using Lib.Core.Logging;
using Lib.Core.Process;

namespace Game.Controllers.Base.ModuleStates
{
    public abstract class State : Disposable
    {
        static Logger log = Log.GetLoggerForClass( typeof( State ) );

        protected ModuleStateManager mManager;

        public State( ModuleStateManager manager )
        {
            mManager = manager;
        }

        /// <summary>
        /// Goes through mManager, so it cannot be used once Dispose has cleared the manager.
        /// </summary>
        protected ModuleController OwnerModule
        {
            get
            {
                return mManager.OwnerModule;
            }
        }

        public override void Dispose()
        {
            base.Dispose();
            mManager = null;
        }

        public virtual void Refresh( float duration, float completed, bool paused )
        {
            // nothing
        }

        public virtual void OnGainFocus()
        {
            // Gaining focus publishes this state's visual state; losing focus writes nothing and
            // leaves that to the next state.
            UpdateVisState();
        }

        public virtual void OnLoseFocus()
        {
            // let the next state update the vis state.
        }

        protected void UpdateVisState()
        {
            OwnerModule.CurrentContext[ "visstate" ] = VisState;
        }

        protected virtual void OnInit( float duration, float completed, bool paused )
        {}

        protected virtual void OnComplete()
        {}

        protected virtual void OnCancel()
        {}

        /// <summary>
        /// The manager sends this to every state; a state ignores it when the tag does not match
        /// its own.
        /// </summary>
        public virtual void ActivityInit( string tag, float duration, float completed, bool paused )
        {
            if ( tag == Tag )
                OnInit( duration, completed, paused );
        }

        /// <summary>
        /// For the matching state only, completed true runs OnComplete and false runs OnCancel.
        /// </summary>
        public virtual void ActivityDone( string tag, bool completed )
        {
            if ( tag == Tag )
            {
                if ( completed )
                    OnComplete();
                else
                    OnCancel();
            }
        }

        public abstract string Tag
        {
            get;
        }

        public abstract string VisState
        {
            get;
        }

        public abstract int Priority
        {
            get;
        }

        /// <summary>
        /// Default for states without a menu of their own: it logs an error and returns an empty
        /// string.
        /// </summary>
        public virtual string GetCurrentContextMenuState()
        {
            log.Error("Error : ContextMenuState is not set");
            
            return string.Empty;
        }
    }
}
