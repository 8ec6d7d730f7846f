/*
 * A notification item for PeakPlay events: it binds itself to the activity named by the item's
 * response data and adjusts the base click handling.
 */
using Game.Controllers.Base;
using Game.UIControllers;
using Game.UIControllers.PlayerFeed;
using Lib.Engine.GameData;
using Lib.Core.Utils;

namespace UIControllers.PeakPlay
{
    class PeakPlayNotificationController : NotificationItem
    {
        #region Public methods and Properties
        public override void Init(HUDNotificationItem item, float dismissalTime, int currentIndex)
        {
            mWillMinimise = !item.SwipeToDismiss;
            base.Init(item, dismissalTime, currentIndex);
            // For response data A the context becomes "instances.base.PeakPlay.act.A".
            gameObject.SetContext("instances.base.PeakPlay.act." + item.FrameworkResponseData);
        }

        public override void OnBarClick()
        {
            var fromKey = (UICamera.currentTouchID == -2);
            if (mIsDismissed || mSpawnProtectActive)
            {
                return;
            }
            // A fromKey click on an item that can't be swiped away minimises it instead of acting
            // on it.
            if (mWillMinimise && fromKey)
            {
                OnMinimise();
                return;
            }

            mTimeoutActive = false; //cancel the timeout for the Main Base HUD Notification Framework till the event has finished with this notification
            
            mItem.HasBeenRead = true;
            // A fromKey click leaves mClicked false and so always takes the full Dismiss. A normal
            // click soft-dismisses unless the item asks to be dismissed after interaction.
            mClicked = !fromKey;
            if (mItem.DismissAfterInteraction || !mClicked)
            {
                Dismiss();
            }
            else
            {
                SoftDismiss();
            }
        }
        #endregion
    }
}
