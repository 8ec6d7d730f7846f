/*
 * Base class for workers that belong to the sector view. IsValidView accepts the Sector view type
 * and rejects every other type.
 */
using Game.Entity;
using Game.Entity.Meta;

using Lib.Core.Utils;
using Lib.Core.Worker;

namespace Game.Workers.ViewSwitch.Meta.Sector
{
    public abstract class SectorViewWorker : MetaViewWorker
    {
        protected SectorViewWorker()
        {

        }

        public override bool IsValidView (RootView.ViewType targetView)
        {
            return targetView == RootView.ViewType.Sector;
        }
    }
}
