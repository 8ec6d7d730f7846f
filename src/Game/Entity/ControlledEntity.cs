/*
 * Visual entity bound to one ObjectController at a time. InitController unbinds any previous
 * controller by removing the view's controller-to-entity mapping and its event handlers. It then
 * maps and subscribes the new controller when a current view exists, and calls UpdateController
 * last so subclasses can read the new controller. Dispose raises its own events and does the same
 * unbinding before the base disposal.
 */
using Lib.Core.Utils;
using Game.Controllers;

namespace Game.Entity
{
    public class ControlledEntity : Lib.Engine.Entity.Visual
    {
        protected ObjectController mController;

        public event System.Action<ControlledEntity> OnDisposing;

        public event System.Action OnDisposed;

        public ObjectController Controller
        {
            get { return mController; }
        }

        public virtual void InitController(ObjectController controller)
        {
            if (mController != null)
            {
                var cv = Singleton<RootView>.Inst.CurrentView;
                if (cv != null)
                    cv.RemoveControllerToEntityMapping(mController, this);
                ClearControllerEvents();
                mController = null;
            }
            mController = controller;
            // With no current view the controller is stored but neither mapped nor subscribed, so
            // disposing it will not dispose this entity.
            if (Singleton<RootView>.Inst.CurrentView != null)
            {
                Singleton<RootView>.Inst.CurrentView.RegisterControllerToEntity(mController, this);
                RegisterForControllerEvents();
            }
            UpdateController();
        }

        public override void Dispose()
        {
            if (OnDisposing != null)
            {
                OnDisposing(this);
            }
            if (OnDisposed != null)
            {
                OnDisposed();
            }

            if (mController != null)
            {
                var v = Singleton<RootView>.Inst.CurrentView;
                if (v != null)
                    v.RemoveControllerToEntityMapping(mController, this);
                ClearControllerEvents();
                mController = null;
            }
            base.Dispose();
        }

        protected virtual void UpdateController()
        {
        }

        protected virtual void RegisterForControllerEvents()
        {
            // Disposing the controller disposes this entity too. Subclasses overriding these two
            // methods keep this link only by calling the base versions.
            mController.OnDisposed += Dispose;
        }

        protected virtual void ClearControllerEvents()
        {
            mController.OnDisposed -= Dispose;
        }
    }
}
