/*
 * Sector-map bookmark marker bound to a BookmarkController. Binding also subscribes to the
 * controller's position changes, and UpdateController pushes the current position once so the
 * marker starts in place. Selecting the marker makes it the context-menu target, and one input
 * action opens the bookmark in a panel.
 */
using Game.Controllers.Base;
using Lib.Core.Logging;
using Lib.Core.Utils;
using UnityEngine;
using Lib.Engine.Event;

namespace Game.Entity.Meta
{
    public class MetaBookmark : MetaObject
    {
        private static string BOOKMARK_SELECTION_EFFECT = "fxsystem/hud/meta_asteroid_01";

        private static Logger log = Log.GetLoggerForClass(typeof(MetaBookmark));

        public BookmarkController BookmarkControl { get { return mController as BookmarkController; } }

        protected override string SelectedEffectUrl { get { return BOOKMARK_SELECTION_EFFECT; } }

        public override void Init()
        {
            base.Init();
            DontWaitForVisualLoading = true;
        }

        protected override void RegisterForControllerEvents()
        {
            base.RegisterForControllerEvents();

            // If the controller is not a BookmarkController, only the base subscription applies.
            if (BookmarkControl == null)
                return;

            BookmarkControl.OnPosChanged += OnControllerPosChanged;
        }

        protected override void ClearControllerEvents()
        {
            base.ClearControllerEvents();

            if (BookmarkControl == null)
                return;

            BookmarkControl.OnPosChanged -= OnControllerPosChanged;
        }

        protected override void UpdateController()
        {
            base.UpdateController();

            if (BookmarkControl == null)
                return;

            OnControllerPosChanged(BookmarkControl.Pos);
        }

        public override bool OnInputChanged(int action)
        {
            if (Singleton<RootView>.Inst.CurrentView != null)
            {
                log.Info("OnInputChanged -> action: ", action, " : CurrentView: ", Singleton<RootView>.Inst.CurrentViewType.ToString());
                // This check runs only when a view exists; other actions and the no-view case go
                // to the base handler.
                if (IsOpenBookmarkTab(action))
                {
                    return OpenBookmarkTab();
                }
            }
            return base.OnInputChanged(action);
        }

        public override bool MetaObjectSelect()
        {
            // Records the action as a selection before the view is asked.
            Singleton<InputManager>.Inst.LastProcessedAction = "MetaObjectSelect";
            if (mView != null && mView.OnNewContextMenuTarget(this))
            {
                Singleton<RootView>.Inst.SetContextMenuController(BookmarkControl);
                PlaySelectAudio();
            }
            // Reports the input as handled even when the view declines the menu target.
            return true;
        }

        private bool IsOpenBookmarkTab(int action)
        {
            return action == 69;
        }

        public bool OpenBookmarkTab()
        {
            // Without a controller id there is nothing to open, so the input is reported as
            // unhandled.
            if (Controller == null || Controller.Id == null)
            {
                log.Error("Attempted to open bookmark tab but Controller is null");
                return false;
            }
            Singleton<RootView>.Inst.OpenBookmarkInPanel(Controller.Id);
            return true;
        }
    }
}
