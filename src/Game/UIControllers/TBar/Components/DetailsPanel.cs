/*
 * Base for panels that show one item. It points a ContextPathComponent at a context string, given
 * directly or taken from a controller's full context. Subclasses override the virtual hooks to
 * subscribe to and drop a controller's events. On destroy it sets mDisposing before the deregister
 * hook, so overrides can tell teardown apart.
 */
using Lib.Core.Components;
using Lib.Engine.Components;
using Lib.Engine.UIManagement;
using Game.Controllers.Base;


namespace Game.UIControllers.TBar.Components
{
    public class DetailsPanel : TaldevexBehaviour
    {
        public ContextPathComponent mContextPath;
        public DialogController mParentDialog;
        public Item CurrentItem
        {
            get { return this.mCurItem; }
            set { this.mCurItem = value; }
        }

        protected BaseObjectController mCurrentController;
        private Item mCurItem;
        protected bool mDisposing = false;
        protected bool mRegistered = false;
        
        protected override void OnTaldevexDestroy()
        {
            this.mDisposing = true;
            this.DeregisterControllerEvent();
            base.OnTaldevexDestroy();
        }
        
        public virtual void SetContext(string context)
        {
            mContextPath.Path = context;
        }

        public virtual void SetContext(BaseObjectController controller)
        {
            // In the base, the deregister hook clears mRegistered, so the register hook runs on
            // each call. A null controller still runs both hooks but leaves the path unchanged.
            this.DeregisterControllerEvent();
            this.mCurrentController = controller;

            if (!this.mRegistered)
            {
                this.RegisterControllerEvents();
            }

            if (this.mCurrentController != null)
            {
                SetContext(this.mCurrentController.FullContextStr);
            }
        }

        protected virtual void RegisterControllerEvents()
        {
            this.mRegistered = true;
        }

        protected virtual void DeregisterControllerEvent()
        {
            this.mRegistered = false;
        }
    }
}
