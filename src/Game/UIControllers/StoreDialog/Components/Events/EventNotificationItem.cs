/*
 * A feed notification for a DestroyCargoEventController event. Init finds the controller by the Id
 * stored at the item's context path. The item dismisses itself when that controller is disposed or
 * was never found, and a tap opens the event dialog.
 */
using Lib.Engine.UIManagement;
using Game.Controllers.Base;
using Game.Entity;
using Game.UIControllers.PlayerFeed;

namespace Game.UIControllers.StoreDialog.Components.Events {
    public class EventNotificationItem : NotificationItem {
        private DestroyCargoEventController mController;

        public override void Init(HUDNotificationItem item, float dismissalTime, int currentIndex) {
            mMinSlide_X = -187f;
            mWillMinimise = true;

            base.Init(item, dismissalTime, currentIndex);

            var data = Lib.Engine.GameData.Context.Root.Get(item.ContextPath);

            // A missing Id falls back to -1 for the lookup.
            mController = DestroyCargoEventController.GetControllerForId(data.GetValueOrElse("Id", "-1"));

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
        /// The base click handling runs first. The dialog opens only for a tap, not a swipe (touch
        /// id -2), and only while the controller is live and has a current context.
        /// </summary>
        public override void OnBarClick() {
            base.OnBarClick();

            if (mController == null || mController.IsDisposed || mController.CurrentContext == null) {
                return;
            }

            bool swipe = UICamera.currentTouchID == -2;

            if (!swipe) {
                GameEventManager.Inst.SpawnEventDialog(mController.Id);
            }
        }
    }
}
