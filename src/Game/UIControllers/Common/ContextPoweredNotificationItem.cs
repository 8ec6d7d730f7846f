using Lib.Core.Utils;
using Game.UIControllers.PlayerFeed;
using Lib.Engine.Components;

namespace Game.UIControllers.Common
{
    /// <summary>
    /// Version of NotificationItem that sets the context on creation.
    /// </summary>
    public class ContextPoweredNotificationItem : NotificationItem
    {
        /// <summary>
        /// The base is initialised first, then the item's response data becomes the context of this
        /// object.
        /// </summary>
        public override void Init(HUDNotificationItem item, float dismissalTime, int currentIndex)
        {
            base.Init(item, dismissalTime, currentIndex);
            gameObject.SetContext(item.FrameworkResponseData);
        }

    } // ContextPoweredNotificationItem
}
