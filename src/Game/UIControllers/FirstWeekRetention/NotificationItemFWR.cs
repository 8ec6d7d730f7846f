/*
 * A notification row for FWR that runs the base setup, then points its context path component at
 * the notification's context path; its state-based context step is left empty.
 */
using Game.UIControllers.PlayerFeed;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Components;
using UnityEngine;

namespace Game.UIControllers.FirstWeekRetention
{
    public class NotificationItemFWR : NotificationItem
    {
        public ContextPathComponent mContextPathComponent;
        public override void Init(HUDNotificationItem item, float dismissalTime, int currentIndex)
        {
            base.Init(item, dismissalTime, currentIndex);
            SetContextPath(item.ContextPath);
        }

        public void SetContextPath(string contextPath)
        {
            mContextPathComponent.Path = contextPath;
        }

        protected override void SetContext(string state)
        {
            // No states needed for FWR notifications.
        }
    }
}
