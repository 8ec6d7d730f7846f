/*
 * Built the same way as ErrorPopupInitData, with the same "ErrorPopup_" prefix, so both give the
 * same dialog tag for the same input tag.
 */
namespace Game.UIControllers.GenericPopup
{
    using Lib.Core.Process;
    using UnityEngine;

    public sealed class PriorityErrorPopupInitData : ButtonPopupInitData
    {
        public PriorityErrorPopupInitData(string tag, string title, string message, GenericPopupDialogController.ButtonSetup[] buttons) : base("ErrorPopup_" + tag, title, message, buttons)
        {
        }
    }
}
