/*
 * Button popup data whose dialog tag is the given tag prefixed with "ErrorPopup_"; it adds nothing
 * else.
 */
namespace Game.UIControllers.GenericPopup
{
    using Lib.Core.Process;
    using UnityEngine;

    public sealed class ErrorPopupInitData : ButtonPopupInitData
    {
        public ErrorPopupInitData(string tag, string title, string message, GenericPopupDialogController.ButtonSetup[] buttons) : base("ErrorPopup_" + tag, title, message, buttons)
        {
        }
    }
}
