/*
 * Waits in the base view until the base controller reports it is ready for the battle-complete
 * splash and the view has loaded, then shows the battle toast once. The report and the id are
 * cleared after showing, so every later call completes straight away without showing the toast
 * again.
 */
using Game.Controllers;
using Game.Entity;
using Game.Descriptor;
using Game.Workers.ViewSwitch.Combat;
using Lib.Core.Utils;
using Lib.Core.Worker;

namespace Game.Workers.ViewSwitch.Base
{
    /// <summary>
    /// Gets the battle results to come up after the 
    /// player returns from battle.
    /// </summary>
    public class BaseLoadBattleToastWorker : BaseViewWorker
    {
        private BattleResultDescr mShowBattleLog;
        private string mBattleId;

        public BaseLoadBattleToastWorker(BattleResultDescr battleReport, string battleId)
        {
            DebugUtils.Assert(battleReport != null, "Battle report not specified");

            mShowBattleLog = battleReport;
            mBattleId = battleId;
        }

        public override WorkResult DoWork()
        {
            if (mShowBattleLog == null) return WorkResult.Completed;

            RootView view = Singleton<RootView>.Inst;

            BaseController controller = view.BaseControl;
            BaseView currentView = view.CurrentView as BaseView;

            // A missing controller, or a current view that is not a base view, keeps the worker
            // waiting.
            if (controller == null || currentView == null) return WorkResult.Running;

            if (controller.ReadyForBattleCompleteSplash && currentView.IsLoaded)
            {
                // The ready flag is cleared before the toast is shown, so it must be set again
                // before any later toast can pass this check.
                controller.ReadyForBattleCompleteSplash = false;

                view.LoadBattleToast(mShowBattleLog, mBattleId);

                mShowBattleLog = null;
                mBattleId = null;

                return WorkResult.Completed;
            }

            return WorkResult.Running;
        }
    }
}
