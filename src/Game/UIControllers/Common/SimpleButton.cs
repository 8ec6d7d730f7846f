/*
 * Holds a bound path, a label and a multi-state button, and SetEnabled passes the enabled flag to
 * the button's ButtonEnabled.
 */
using Game.UIControllers.Common.MultiStateButton;
using Lib.Core.Components;
using Lib.Engine.Components;

namespace Game.UIControllers.Common
{
    public class SimpleButton : TaldevexBehaviour
    {
        public ContextPathComponent PathComponent;
        public ContextLabelComponent LabelComponent;
        public MultiStateButton.MultiStateButton Button;

        public void SetEnabled(bool e)
        {
            Button.ButtonEnabled = e;
        }
    }
}
