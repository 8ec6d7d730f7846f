/*
 * Global hooks for context-menu button clicks and notification clearing; both start as empty
 * lambdas, so invoking them before anyone subscribes does nothing.
 */
using Game.Controllers;
using Game.UIControllers.ContextMenu;

namespace Game.UIControllers
{
    public static class UIEventController
    {
        public delegate void OnContextMenuClick(ObjectController controller, ContextMenuController.ContextButton type);
        public delegate void OnClearNotifications();

        public static OnContextMenuClick    onContextMenuClick      = (controller, type) => {};
        public static OnClearNotifications  onClearNotifications    = () => {};
    }
}
