/*
 * A feed notification for a civil war act. Init points the item at the act's data under
 * instances.base.PeakPlay.act, reads the parent event id and looks up its CivilWarController. The
 * notification dismisses itself once that controller is disposed. Update also dismisses it on any
 * frame where no controller is set.
 */
using System.Text;
using Lib.Engine.GameData;
using Lib.Engine.UIManagement;
using Game.Controllers.Base;
using Game.Entity;
using Game.UIControllers.PlayerFeed;

namespace Game.UIControllers.StoreDialog.Components.Events {
    internal class EventCivilWarNotification : NotificationItem {
        private CivilWarController mController;
        private string mActId = string.Empty;

        public override void Init(HUDNotificationItem item, float dismissalTime, int currentIndex) {
            mMinSlide_X = -187f;
            // The item can be minimised only when it is not swipe-to-dismiss.
            mWillMinimise = !item.SwipeToDismiss;

            var contextPath = new StringBuilder()
                .Append("instances.base.PeakPlay.act.")
                .Append(item.FrameworkResponseData)
                .ToString();

            this.gameObject.SetContext(contextPath);
            base.Init(item, dismissalTime, currentIndex);

            var context = Context.Root.Get(contextPath);
            mActId = context.GetValueOrElse("parentEvent.Id", string.Empty);
            // If FindObj returns null, mController stays null and the next Update dismisses the
            // item.
            mController = RootView.Inst.BaseControl.FindObj<CivilWarController>(mActId);

            this.RegisterForControllerEvents();
        }

        protected override void OnTaldevexDestroy() {
            base.OnTaldevexDestroy();

            this.ClearControllerEvents();
            mController = null;
        }

        protected override void SetContext(string state) {
        }

        private void RegisterForControllerEvents() {
            this.ClearControllerEvents();

            if (mController != null) {
                mController.OnDisposed += OnControllerDisposed;
            }
        }

        private void ClearControllerEvents() {
            if (mController != null) {
                mController.OnDisposed -= OnControllerDisposed;
            }
        }

        protected override void Update() {
            base.Update();
            if (mController == null) {
                this.Dismiss();
            }
        }

        private void OnControllerDisposed() {
            this.Dismiss();
        }

        /// <summary>
        /// Replaces the base click handling. A touch id of -2 counts as a swipe here. A swipe on a
        /// minimisable item minimises it. A swipe otherwise, or a tap with DismissAfterInteraction
        /// set, dismisses it. Any other tap marks it read and soft-dismisses it.
        /// </summary>
        public override void OnBarClick() {
            bool swipe = UICamera.currentTouchID == -2;

            if (mIsDismissed || mSpawnProtectActive)
                return;

            if (mWillMinimise && swipe) {
                OnMinimise();
                return;
            }

            mTimeoutActive = false;
            mItem.HasBeenRead = true;
            mClicked = !swipe;

            if (mItem.DismissAfterInteraction || !mClicked) {
                this.Dismiss();
            }
            else {
                this.SoftDismiss();
            }
        }
    }
}
