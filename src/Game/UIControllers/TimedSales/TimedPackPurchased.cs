/*
 * Shows a non-minimising HUD notification for a purchased timed pack, binding its context path
 * component to the item's context path right after base initialisation.
 */
using Game.UIControllers.PlayerFeed;
using Lib.Engine.Components;

namespace Game.UIControllers.TimedSales
{
    public class TimedPackPurchased : NotificationItem
    {
        public ContextPathComponent mContextPathComponent;

        public override void Init(HUDNotificationItem item, float dismissalTime, int currentIndex)
        {
            mWillMinimise = false;
            base.Init(item, dismissalTime, currentIndex);

            SetContextPath(item.ContextPath);
        }

        public void SetContextPath(string contextPath)
        {
            mContextPathComponent.gameObject.SetContext(contextPath);
        }

        protected override void SetContext(string state)
        {

        }
    }
}
