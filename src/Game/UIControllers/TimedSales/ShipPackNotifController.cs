/*
 * Shows a minimisable HUD notification for a timed ship pack and binds it to the sale's
 * TimedSaleController once that controller exists. Update keeps asking GameEventManager for the
 * controller by the notification's context path until a live one is found. GetBaseController then
 * subscribes to its disposal, copies the lead ship's icon fields into the sale context and points
 * the context path component at the notification's path. Disposal or destruction clears the
 * reference, which lets Update look again.
 */
using Game.Controllers.Base;
using Game.UIControllers.PlayerFeed;
using Lib.Core.Logging;
using Lib.Core.Utils;
using Lib.Engine.Components;
using Lib.Engine.GameData;
using Game.Controllers;

namespace Game.UIControllers.TimedSales
{
    public class ShipPackNotifController : NotificationItem
    {
        private static Logger log = Log.GetLoggerForClass(typeof(ShipPackNotifController));
        
        public ContextPathComponent mContextPathComponent;

        public TimedSaleController mBaseController;

        public override void Init(HUDNotificationItem item, float dismissalTime, int currentIndex)
        {
            // Set before base.Init so the flag is in place while the base class initialises.
            mWillMinimise = true;
            base.Init(item, dismissalTime, currentIndex);
        }

        protected override void OnTaldevexDestroy()
        {
            base.OnTaldevexDestroy();

            if (mBaseController != null)
            {
                mBaseController.OnDisposing -= OnTimedSaleControllerDisposing;

                mBaseController = null;
            }
        }

        /// <summary>
        /// Left empty: this notification binds its context through SetContextPath instead.
        /// </summary>
        protected override void SetContext(string state)
        {

        }

        private void GetBaseController()
        {
            if (mBaseController != null)
            {
                return;
            }

            // Can return null when no sale matches the context path; Update then tries again on a
            // later frame.
            mBaseController = Singleton<GameEventManager>.Inst.GetTimedSaleControllerWithContextStr(mItem.ContextPath);

            if (mBaseController != null)
            {
                // Removing before adding keeps a single subscription.
                mBaseController.OnDisposing -= OnTimedSaleControllerDisposing;
                mBaseController.OnDisposing += OnTimedSaleControllerDisposing;

                Context currentContext = mBaseController.CurrentContext;
                Context type = currentContext.Get("type");
                Context leadShip = type.Get("leadShip");

                string iconAtlas = string.Empty;
                string iconSprite = string.Empty;
                string rootPath = string.Empty;

                // Copies the lead ship's icon fields onto the top level of the sale context under
                // the same keys.
                leadShip.TryGetValue("iconAtlas", out iconAtlas);
                leadShip.TryGetValue("iconSprite", out iconSprite);
                leadShip.TryGetValue("rootPath", out rootPath);

                currentContext["iconAtlas"] = iconAtlas;
                currentContext["iconSprite"] = iconSprite;
                currentContext["rootPath"] = rootPath;


                SetContextPath(mItem.ContextPath);
            }
        }

        public void SetContextPath(string contextPath)
        {
            mContextPathComponent.gameObject.SetContext(contextPath);
        }


        protected override void Update()
        {
            base.Update();

            if (mIsDismissed)
            {
                return;
            }

            // Looks up a controller only while none is bound, and binds only to one that exists
            // and isn't disposed.
            if (mBaseController == null)
            {
                TimedSaleController timedSaleController = Singleton<GameEventManager>.Inst.GetTimedSaleControllerWithContextStr(mItem.ContextPath);

                if (timedSaleController != null && !timedSaleController.IsDisposed)
                {
                    GetBaseController();
                }
            }
        }
        
        /// <summary>
        /// Always unsubscribes the sender; if a different controller was bound, it logs remotely
        /// and unsubscribes that one too. The reference is cleared either way so Update can bind
        /// again.
        /// </summary>
        private void OnTimedSaleControllerDisposing(ObjectController obj)
        {
            if (obj != null)
            {
                obj.OnDisposing -= OnTimedSaleControllerDisposing;
            }

            if (obj != mBaseController && mBaseController != null)
            {
                log.Remote("ERROR.ShipPackNotifController.OnTimedSaleControllerDisposing",
                    "Received Timed Sale controller disposed from an unexpected controller");
                mBaseController.OnDisposing -= OnTimedSaleControllerDisposing;
            }

            mBaseController = null;
        }
    }
}
