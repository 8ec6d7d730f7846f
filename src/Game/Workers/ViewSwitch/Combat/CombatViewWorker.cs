/*
 * Base for view-switch workers that apply to combat-style views: live combat, base combat, combat
 * replay, pending replay and the combat tutorial. IsValidView returns false for every other view
 * type.
 */
using Game.Entity;
using Lib.Core.Worker;

namespace Game.Workers.ViewSwitch.Combat
{
    public abstract class CombatViewWorker : ViewSwitchWorker
    {
        protected CombatViewWorker()
        {
        }

        public override bool IsValidView(RootView.ViewType targetView)
        {
            return targetView == RootView.ViewType.Combat || targetView == RootView.ViewType.BaseCombat
                || targetView == RootView.ViewType.CombatReplay || targetView == RootView.ViewType.CombatReplayPending
				|| targetView == RootView.ViewType.CombatTutorial;
        }
    }
}
