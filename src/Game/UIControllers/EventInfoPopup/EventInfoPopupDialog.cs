using Game.Controllers.Base;
using Lib.Core.Utils;

namespace Game.UIControllers.EventInfoPopup
{
    /// <summary> UIController for Event Info Popup Dialog </summary>
    public class EventInfoPopupDialog : Lib.Engine.UIManagement.DialogController
    {
        #region Class variables

        private DestroyCargoEventController mEventController;
        #endregion

        /// <summary> Initialise dialog for show </summary>
        public void Init(DestroyCargoEventController ctrl)
        {
            // Unsubscribes from any previous controller before validation, so an early close
            // leaves no handler attached.
            UnregisterFromEventController();
            if (ctrl == null || ctrl.IsDisposed || ctrl.CurrentContext == null)
            {
                Close();
                return;
            }

            // The context is set before subscribing; a disposed controller would already have
            // closed the dialog above.
            gameObject.SetContext(ctrl.FullContextStr);

            mEventController = ctrl;
            RegisterToEventController();
        }

        protected override void OnTaldevexDestroy()
        {
            base.OnTaldevexDestroy();
            UnregisterFromEventController();
            mEventController = null;
        }

        #region Controller Management

        /// <summary> Register our local delegate methods to the corresponding events in the controller </summary>
        private void RegisterToEventController()
        {
            UnregisterFromEventController();
            if(mEventController != null)
            {
                mEventController.OnDisposed += OnEventControllerDisposed;
            }
        }

        /// <summary> Remove our delegates from the controller </summary>
        private void UnregisterFromEventController()
        {
            if(mEventController != null)
            {
                mEventController.OnDisposed -= OnEventControllerDisposed;
            }
        }
        #endregion

        #region Local Event Handling callbacks

        /// <summary> Close when controller disposed </summary>
        private void OnEventControllerDisposed()
        {
            Close();
        }

        #endregion // Local Event Handling
    }
}
