/*
 * A HUD dialog tied to one SectorView. Its init data stops the dialog from loading if the view is
 * gone once the prefab is ready, and the dialog closes itself when the view reports that it was
 * disposed.
 */
using Lib.Core.Process;
using Lib.Engine.UIManagement;

namespace Game.UIControllers.BaseEncounterEvent
{
    class BaseEncounterHUDInitData : DialogInitProperties
    {
        SectorView mViewController;

        public BaseEncounterHUDInitData(SectorView controller)
        {
            mViewController = controller;
        }

        public SectorView Controller { get { return mViewController; } }

        /// <summary>
        /// Loading continues only while the view is still alive.
        /// </summary>
        public override bool PrefabReadyShouldContinueLoad()
        {
            return Disposable.IsAlive(mViewController);
        }
    }

    class BaseEncounterHUDDialogController : DialogController, IPropertyInitialisableDialog<BaseEncounterHUDInitData>
    {
        BaseEncounterHUDInitData mInitData;

        public void InitDialog(BaseEncounterHUDInitData data)
        {
            mInitData = data;
            RegisterToControllers();
        }


        protected override void OnTaldevexDestroy()
        {
            base.OnTaldevexDestroy();
            UnregisterFromControllers();
        }

        /// <summary>
        /// Removing the handler before adding it keeps at most one subscription on the same view
        /// when InitDialog runs more than once.
        /// </summary>
        private void RegisterToControllers()
        {
            UnregisterFromControllers();

            if (mInitData != null)
            {
                mInitData.Controller.OnViewDisposed += ResponseOnBaseEncounterControllerDisposed;
            }
        }

        private void UnregisterFromControllers()
        {
            if (mInitData != null)
            {
                mInitData.Controller.OnViewDisposed -= ResponseOnBaseEncounterControllerDisposed;
            }
        }


        /// <summary>
        /// The dialog doesn't outlive the view it belongs to.
        /// </summary>
        private void ResponseOnBaseEncounterControllerDisposed()
        {
            Close();
        }
    }
}
