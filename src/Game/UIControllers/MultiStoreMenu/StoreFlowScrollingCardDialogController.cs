/*
 * Sends the same store-flow analytics as the plain store dialog, on a scrolling-card dialog base.
 * Open is reported in Awake. Close reports a back action while events are enabled and the dialog
 * is not destroyed. Close-all is reported once, after which nothing more is sent.
 */
using Lib.Engine.UIManagement;

using Game.Controllers.Managers;
using Game.UIControllers.Common.ScrollingCardDialog;

namespace Game.UIControllers.MultiStoreMenu
{
    public abstract class StoreFlowScrollingCardDialogController : ScrollingCardDialogController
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
            // Set before base teardown, so any Close from this point on reports no back action.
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
                mSendAnalyticsEvents = false;
            }

            base.CloseAll();
        }
    }
}
