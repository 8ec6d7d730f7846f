/*
 * Base for view-switch workers that apply only to the Base view type; IsValidView rejects every
 * other view type.
 */
using Game.Entity;
using Game.Workers.ViewSwitch.Combat;
using Lib.Core.Worker;

namespace Game.Workers.ViewSwitch.Base
{
    public abstract class BaseViewWorker : ViewSwitchWorker
    {
        protected BaseViewWorker() { }
        public override bool IsValidView(RootView.ViewType targetView)
        {
            return targetView == RootView.ViewType.Base;
        }
    }
}
