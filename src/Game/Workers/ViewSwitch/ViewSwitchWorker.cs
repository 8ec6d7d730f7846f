/*
 * Abstract base class for view-switch workers. Subclasses state which RootView view types they
 * accept through IsValidView, and the container reports null for its children.
 */
using System.Collections.Generic;

using Game.Entity;

using Lib.Core.Worker;

namespace Game.Workers.ViewSwitch
{
    public abstract class ViewSwitchWorker : ContainerWorker
    {
        public abstract bool IsValidView (RootView.ViewType targetView);

        protected ViewSwitchWorker()
        {
        }

        protected override IEnumerable<IWorker> Children
        {
            get
            {
                return null;
            }
        }
    }
}
