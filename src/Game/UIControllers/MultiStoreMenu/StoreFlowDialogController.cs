/*
 * Reports store-flow analytics for a dialog. Awake sends an open event. Close sends a back event
 * unless the dialog is already destroyed or a close-all was already sent. The first CloseAll sends
 * one close-all event. Subclasses supply the DialogTag attached to these events.
 */
using Lib.Engine.UIManagement;

using Game.Controllers.Managers;

namespace Game.UIControllers.MultiStoreMenu
{
    public abstract class StoreFlowDialogController : DialogController
    {
        private bool mSendAnalyticsEvents;
        private bool mDialogClosed;

        protected abstract string DialogTag { get; }

        protected override void Awake()
        {
            base.Awake();

            StoreFlowAnalyticsManager.Inst.PerformedDialogOpen(DialogTag);

            mSendAnalyticsEvents = true;
            mDialogClosed = false;
        }

        protected override void OnTaldevexDestroy()
        {
            mDialogClosed = true;

            base.OnTaldevexDestroy();
        }

        public override void Close()
        {
            if (mSendAnalyticsEvents && !mDialogClosed)
            {
                StoreFlowAnalyticsManager.Inst.PerformedDialogBackAction(DialogTag);
            }

            base.Close();
        }

        public override void CloseAll()
        {
            if (mSendAnalyticsEvents)
            {
                StoreFlowAnalyticsManager.Inst.PerformedDialogCloseAll();
                // Cleared so any later Close or CloseAll on this dialog sends no further analytics
                // event.
                mSendAnalyticsEvents = false;
            }

            base.CloseAll();
	   }
    }
}
