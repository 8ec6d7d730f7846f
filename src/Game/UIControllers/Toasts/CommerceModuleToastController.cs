/*
 * When its toast is disposed, points the player at the commerce module. In the base view it asks
 * GameEventManager to locate the module directly. In planet or sector views it posts a HUD
 * notification whose action locates the module when one was found. The module is found by scanning
 * the base's grid objects for a type.tag of GoldMine.
 */
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.GameData;
using Game.Controllers;
using Game.Controllers.Base;
using Game.Entity;

namespace Game.UIControllers.Toasts
{
    class CommerceModuleToastController : ToastController
    {
        private static Logger log = Log.GetLoggerForClass(typeof(CommerceModuleToastController));

        protected override void PerformActionOnDispose()
        {
            // Empty when there is no base control, so no lookup runs without a loaded base.
            string commModId = Singleton<RootView>.Inst.BaseControl != null ? GetCommerceModuleId() : string.Empty;

            // If the player is in the base view, the module is not in view via the ToastStack Update method; mimic the behavior here
            if (Singleton<RootView>.Inst.CurrentViewType == RootView.ViewType.Base && Singleton<RootView>.Inst.BaseControl != null)
            {
                if (!string.IsNullOrEmpty(commModId))
                {
                    // Pans to the module directly, since the base view is already showing.
                    Singleton<GameEventManager>.Inst.LocateModule(commModId);
                }
                else
                {
                    // No module id was found, so no pan target can be set.
                    log.Warn("Unable to find Commerce Module in order to set camera pan target");
                }
            }
            else if( Singleton<RootView>.Inst.CurrentViewType == RootView.ViewType.Planet ||
                Singleton<RootView>.Inst.CurrentViewType == RootView.ViewType.Sector && 
                Singleton<RootView>.Inst.NotificationManager != null)
            {
                int iconType = 12;

                // Header and body come from localisation keys processed against the root context.
                string headerRaw = Context.Root.Process("[/s.notification_CommerceModuleUnlocked_upper]");
                string bodyRaw = Context.Root.Process("[/s.notification_CommerceModuleUnlocked_lower]");

                // The locate action is attached only when a module id was found; otherwise the
                // notification carries a null action.
                Singleton<RootView>.Inst.NotificationManager.AddNotification(
                    "GoldMineUpgrade",
                    "upgrade.goldMine",
                    headerRaw,
                    bodyRaw,
                    true,
                    false,
                    true,
                    false,
                    UnityEngine.Time.time,
                    "Base,Planet,Sector",
                    iconType,
                    string.IsNullOrEmpty(commModId) ? null : Call.Make(Singleton<GameEventManager>.Inst.LocateModule, commModId),
                    "GameAssets/UI/Prefabs/Shared/Notifications/NotificationItem.prefab",
                    string.Empty,
                    string.Empty,
                    false
                    );
            }
        }

        /// <summary>
        /// Returns the id of the last grid object whose type.tag is GoldMine, or an empty string if
        /// none matches.
        /// </summary>
        private string GetCommerceModuleId()
        {
            string commModId = string.Empty;
            BaseGridPositionableController[] baseControls = Singleton<RootView>.Inst.BaseControl.FindAllObjectsOf<BaseGridPositionableController>();

            foreach (BaseGridPositionableController control in baseControls)
            {
                string val;

                if (control.CurrentContext.TryGetValue("type.tag", out val) && val == "GoldMine")
                {
                    commModId = control.Id;
                }
            }

            return commModId;
        }
    }
}
