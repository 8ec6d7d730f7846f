/*
 * Button popup data with its tag prefixed "GenericPopup_" and an optional context path that is
 * empty when omitted.
 */
namespace Game.UIControllers.GenericPopup
{
    using Lib.Core.Process;
    using UnityEngine;

    public sealed class GenericPopupInitData : ButtonPopupInitData
    {
        public GenericPopupInitData(string tag, string title, string message, GenericPopupDialogController.ButtonSetup[] buttons, string contextPath = "") : base("GenericPopup_" + tag, title, message, buttons)
        {
            base.ContextPath = contextPath;
        }
    }
}
