using UnityEngine;
using Game.Controllers.Base;
using Lib.Core.Utils;
using Lib.Core.Logging;
using Lib.Engine.UIManagement;
using Game.UIControllers.EventHUDElements.InitData;

namespace Game.UIControllers.EventHUDElements
{
    /// <summary>
    /// A UI element that is linked to a NPCAttackPlayerBaseEventController to give the player the
    /// opportunity to start the event's attack while the event is running.
    /// </summary>
    public class NPCAttackBaseEventTimer : DialogController, IPropertyInitialisableDialog<NPCAttackBaseEventTimerInitData>
    {
        #region Class variables
        private NPCAttackPlayerBaseEventController mController = null;
        #endregion
#region Dialog Properties

        public void InitDialog(NPCAttackBaseEventTimerInitData data)
        {
            NPCAttackPlayerBaseEventController controller = data.EventController;
            // If the controller is invalid, close the usless dialog immediately!
            if(controller == null || controller.IsDisposed || !controller.EventStarted || controller.EventCompleted)
            {
                Close();
                return;
            }

            // Old subscriptions are removed before replacing the controller, so a re-initialised
            // dialog is not left listening to a previous controller.
            UnregisterFromEventController();
            mController = controller;
            RegisterToEventController();

            // Binds the dialog's widgets to the event's data through its context path.
            ComponentExtentions.SetContext(gameObject, controller.FullContextStr);
        }

        /// <summary>
        /// Unregister our delegates on destruction.
        /// </summary>
        protected override void OnTaldevexDestroy()
        {
            base.OnTaldevexDestroy();
            UnregisterFromEventController();
        }
#endregion // Dialog Properties
#region Controller Management

        /// <summary>
        /// Register our local delegate methods to the corresponding events in the BaseEventController
        /// </summary>
        private void RegisterToEventController()
        {
            if(mController == null)
            {
                return;
            }

            UnregisterFromEventController();
            
            mController.OnEventCompleted += HandleOnEventCompleted;
            mController.OnDisposed += HandleOnControllerDisposed;
        }
        
        /// <summary>
        /// Remove our delegates from the BaseEventController
        /// </summary>
        private void UnregisterFromEventController()
        {
            if(mController == null)
            {
                return;
            }

            // Unregister events
            mController.OnEventCompleted -= HandleOnEventCompleted;
            mController.OnDisposed -= HandleOnControllerDisposed;
        }

        /// <summary>
        /// Event callback for when the controller is disposed.
        /// Allow the UI to be closed when we are being disposed as
        /// there is no more data to support the dialog
        /// </summary>
        private void HandleOnControllerDisposed()
        {
            Close();
        }
#endregion // Controller Management
#region Local Event Handling

        /// <summary>
        /// Close the UI when the event completes.
        /// </summary>
        private void HandleOnEventCompleted(TimedEncounter encounter, bool playSound)
        {
            Close();
        }

        /// <summary> Start Attack button press event </summary>
        public void OnStartAttackButtonPressed()
        {
            // The state is re-checked at press time because the event may have finished or been
            // disposed since the dialog opened.
            if(mController != null && !mController.IsDisposed && mController.EventStarted && !mController.EventCompleted)
            {
                mController.StartAttack();
            }
        }
#endregion // Local Event Handling
    }
}
