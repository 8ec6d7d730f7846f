/*
 * Narrows the meta view worker base to planet views only: IsValidView accepts the Planet view type
 * and no longer accepts Sector.
 */
using Game.Entity;
using Game.Workers.ViewSwitch.Meta;

namespace Game.Workers.ViewSwitch.Meta.Planet
{
    public abstract class PlanetViewWorker : MetaViewWorker
    {
        protected PlanetViewWorker() { }
        public override bool IsValidView(RootView.ViewType targetView)
        {
            return targetView == RootView.ViewType.Planet;
        }
    }
}
