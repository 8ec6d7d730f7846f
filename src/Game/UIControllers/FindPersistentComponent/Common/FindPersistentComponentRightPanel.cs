using System;
using Game.Controllers.Base;
using Game.UIControllers.Common;

namespace Game.UIControllers.FindPersistentComponent.Common
{
    /// <summary>
    /// Right side panel on FindPersistentComponentDialog.
    /// Only has a Refit button.
    /// </summary>
    public class FindPersistentComponentRightPanel : PaperDollRightHandPanelComponent
    {
        public event Action<BaseShipController> OnRefitButtonPressed;

        /// <summary>
        /// Notifies that the button has been pressed
        /// </summary>
        public void OnRefitPressed()
        {
            // The press is ignored until a ship is assigned to the panel or when nobody is
            // listening.
            if(OnRefitButtonPressed != null && mBaseShipController != null)
            {
                OnRefitButtonPressed(mBaseShipController);
            }
        }
    }
}
