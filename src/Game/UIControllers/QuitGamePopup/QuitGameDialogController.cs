/*
 * Quit-confirmation popup: the quit button asks for a delayed quit and destroys the popup, and any
 * destruction notifies Game.
 */
using Lib.Core.Components;
using UnityEngine;

namespace Game.UIControllers.QuitGamePopup
{
    public sealed class QuitGameDialogController : TaldevexBehaviour
    {
        public void OnQuitGameButtonPressed()
        {
            Game.Inst.DelayedGameQuit();
            Close();
        }

        public void Close()
        {
            // Unity's == is true for a destroyed object, so a repeated Close does nothing.
            if (this == null)
                return;
            Destroy(gameObject);
        }

        protected override void OnTaldevexDestroy()
        {
            if (Game.Inst != null)
                Game.Inst.OnQuitGameDialogClosed();
            base.OnTaldevexDestroy();
        }
    }
}
