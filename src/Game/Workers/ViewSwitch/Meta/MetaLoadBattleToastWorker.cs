/*
 * Shows the battle result toast once the current meta view's controller has its initial data,
 * returning Running until then. Before showing the toast, a win back on the home planet with
 * health remaining can fire the RF1 script trigger and close the fleet tabs. The report and the id
 * are cleared after showing, so every later call completes without showing the toast again.
 */
using Game.Controllers;
using Game.Entity;
using Game.Descriptor;
using Lib.Core.Utils;
using Lib.Core.Worker;

namespace Game.Workers.ViewSwitch.Meta
{
    public class MetaLoadBattleToastWorker : MetaViewWorker
    {
        private BattleResultDescr mShowBattleLog;
        private string mBattleId;

        public MetaLoadBattleToastWorker(BattleResultDescr battleReport, string battleId)
        {
            DebugUtils.Assert(battleReport != null, "Battle report not specified");

            mShowBattleLog = battleReport;
            mBattleId = battleId;
        }

        public override WorkResult DoWork()
        {
            if (mShowBattleLog == null) return WorkResult.Completed;

            RootView view = Singleton<RootView>.Inst;

            MetaView metaView = view.CurrentView as MetaView;

            if (metaView != null)
            {
                MetaController controller = metaView.GetMetaController;

                // A meta view without a controller keeps the worker waiting.
                if (controller == null)
                    return WorkResult.Running;

                if (controller.InitialDataLoaded)
                {

                    BattleResultDescr.PlayerResult r = mShowBattleLog.GetLocalPlayerResult();
                    // The conditions are checked left to right and stop at the first false one.
                    // Trigger("RF1") is therefore called only after every earlier check passes,
                    // and the tabs close only when that trigger returns true and the tab group
                    // exists.
                    if (r.BattleOutcome == BattleResultOutcome.Win && controller.MapId == view.HomePlanet &&
                        r.health > 0 && view.BaseControl != null && view.BaseControl.ScriptTriggerSystem != null &&
                        view.BaseControl.ScriptTriggerSystem.IsTriggerPendingCompletion("RF1") && 
                        view.BaseControl.ScriptTriggerSystem.Trigger("RF1") &&
                        view.FleetTabs != null)
                    {
                        view.FleetTabs.SetOpenState(UIControllers.FleetTabs.FleetTabGroupController.OpenState.Closed);
                    }

                    // The toast is shown whether or not the RF1 branch ran.
                    view.LoadBattleToast(mShowBattleLog, mBattleId);
                    mShowBattleLog = null;
                    mBattleId = null;

                    return WorkResult.Completed;
                }
            }

            return WorkResult.Running;
        }
    }
}
