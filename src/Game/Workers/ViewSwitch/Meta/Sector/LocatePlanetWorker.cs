/*
 * Scrolls the sector view to the planet whose PlanetId matches the id given to the constructor.
 * DoWork is polled. It returns Running until the current SectorView's controller has loaded its
 * data and set its bounds, and until the planet and its entity can be found. It returns Completed
 * after scrolling. It fails only when the current view is not a SectorView, and it logs an error
 * when that happens.
 */
using Game.Entity;
using Game.Entity.Meta;

using Lib.Core.Utils;
using Lib.Core.Logging;
using Lib.Core.Worker;

namespace Game.Workers.ViewSwitch.Meta.Sector
{
    public class LocatePlanetWorker : SectorViewWorker
    {
        private static Logger log = Log.GetLoggerForClass(typeof(LocatePlanetWorker));

        private int mTargetId;

        public LocatePlanetWorker (int targetId)
        {
            mTargetId = targetId;
        }

        public override WorkResult DoWork()
        {
            SectorView sectorView = Singleton<RootView>.Inst.CurrentView as SectorView;
            if (sectorView != null) {
                Controllers.SectorController sectorController = sectorView.GetSectorController;
                // Searching before both flags are set could miss the planet, so the worker reports
                // Running and waits to be polled again.
                if (sectorController != null && sectorController.InitialDataLoaded && sectorController.BoundsSet) {

                    Controllers.Meta.Sector.SectorPlanetController targetPlanet = sectorController.FindObj<Controllers.Meta.Sector.SectorPlanetController>(delegate(Controllers.Meta.Sector.SectorPlanetController p) {
                        return p.PlanetId == mTargetId;
                    });
                    
                    if (targetPlanet != null) {
                        MetaObject entity = sectorView.GetEntityFromController(targetPlanet) as MetaObject;
                        if (entity != null) {
                            sectorView.ScrollToMetaObject(entity);
                            return WorkResult.Completed;
                        }
                    }
                }
                return WorkResult.Running;
            } else {
                log.Error("Invalid view type.  Expectng SectorView.");
            }
            return WorkResult.Failed;
        }
    }
}
