/*
 * Dialog controller for the new-player incentive dialog; Init and the destroy override add nothing
 * to the base DialogController.
 */
using Lib.Engine.UIManagement;

namespace Game.UIControllers.NewPlayerIncentive
{
    public class NewPlayerIncentiveDialogController : DialogController
    {   
        public NewPlayerIncentiveDialogController()
        {
        }

        public void Init()
        {
        }

        protected override void OnTaldevexDestroy()
        {
            base.OnTaldevexDestroy();
        }
    }
}
