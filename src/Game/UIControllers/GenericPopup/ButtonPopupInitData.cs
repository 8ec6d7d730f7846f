/*
 * Base for popups with buttons; it adds button setups and a settable context path to the tag,
 * title and message kept by PopupMessageInitData.
 */
namespace Game.UIControllers.GenericPopup
{
    using Lib.Core.Process;
    using UnityEngine;

    public abstract class ButtonPopupInitData : PopupMessageInitData
    {
        private GenericPopupDialogController.ButtonSetup[] mButtons;
        private string mContextPath;

        public ButtonPopupInitData(string tag, string title, string message, GenericPopupDialogController.ButtonSetup[] buttons) : base(tag, title, message)
        {
            this.mContextPath = string.Empty;
            // The array is kept by reference and exposed read-only through Buttons; ContextPath
            // stays empty until it is set.
            this.mButtons = buttons;
        }

        public string ContextPath
        {
            get
            {
                return this.mContextPath;
            }
            set
            {
                this.mContextPath = value;
            }
        }

        public GenericPopupDialogController.ButtonSetup[] Buttons
        {
            get
            {
                return this.mButtons;
            }
        }
    }
}
