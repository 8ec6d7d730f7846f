/*
 * Shows a dynamic-offer notification. It binds its ContextPathComponent to the HUD item's context
 * path on Init and minimises unless the item allows swipe-to-dismiss. SetContext is overridden
 * empty, so animation-driven context changes do nothing.
 */
using Lib.Engine.Components;
using Game.UIControllers.PlayerFeed;

namespace Game.UIControllers.DynamicStore
{
    public class NotificationItemDynamicOffers : NotificationItem
    {
        public ContextPathComponent mContextPathComponent;

        public override void Init(HUDNotificationItem item, float dismissalTime, int currentIndex)
        {
            base.Init(item, dismissalTime, currentIndex);
            SetContextPath(item.ContextPath);
            mWillMinimise = !item.SwipeToDismiss;
        }

        public void SetContextPath(string contextPath)
        {
            mContextPathComponent.Path = contextPath;
        }

        protected override void SetContext(string state)
        {
            // Changing context from the notification animation is disabled because there is no minimized version.
        }
    }
}
