/*
 * Positions the sector view camera once the sector controller has its initial data and bounds. On
 * the home sector it scrolls to the player's home planet, and fails if none is found. On other
 * sectors it scrolls to the player's fleet on that map. If there is no such fleet, it hands over
 * to a child worker that locates a warp gate. That child is created when first needed, kept for
 * later calls so its progress carries over, and exposed through Children.
 */
using System.Collections.Generic;
using Game.Controllers;
using Game.Controllers.Managers;
using Game.Controllers.Meta.Planet;
using Game.Controllers.Meta.Sector;
using Game.Entity;
using Game.Entity.Meta;
using Game.Controllers.Fleet;
using Game.Workers.ViewSwitch.Meta.Planet;
using Game.Workers.ViewSwitch.Meta.Sector;
using Lib.Core.Logging;
using Lib.Core.Utils;
using Lib.Core.Worker;
using UnityEngine;

namespace Game.Workers.ViewSwitch.Default
{
    public sealed class DefaultSectorViewSwitchWorker : SectorViewWorker
    {
        static Logger log = Log.GetLoggerForClass(typeof(DefaultSectorViewSwitchWorker));

        /// <summary>
        /// Null until a non-home sector has no usable fleet; once set, it is reused on every later
        /// call.
        /// </summary>
        private IWorker mLocateWarpGateWorker;

        public DefaultSectorViewSwitchWorker()
        {
            
        }

        protected override IEnumerable<IWorker> Children
        {
            get
            {
                // Yields nothing until the warp gate worker exists, so the container sees no
                // children before then.
                if (mLocateWarpGateWorker != null) yield return mLocateWarpGateWorker;
            }
        }

        public override WorkResult DoWork()
        {
            SectorView view = Singleton<RootView>.Inst.CurrentView as SectorView;

            if (view != null)
            {
                SectorController controller = view.GetSectorController;
                if (controller != null && controller.InitialDataLoaded && controller.BoundsSet)
                {
                    if (view.MapId == Singleton<RootView>.Inst.HomeSector)
                    {
                        // Picks the planet flagged as the player's planet.
                        SectorPlanetController planetController = controller.FindObj<SectorPlanetController>(
                            (SectorPlanetController p) =>
                                {
                                    return p.IsPlayerPlanet;
                                });

                        // A home sector without the player's planet fails at once instead of
                        // waiting.
                        if (planetController == null)
                        {
                            log.Error("Unable to find local players homeplanet on local players sector.");
                            return WorkResult.Failed;
                        }

                        MetaObject entity = view.GetEntityFromController(planetController) as MetaObject;
                        if (entity != null)
                        {
                            view.ScrollToMetaObject(entity, 0f);
                            return WorkResult.Completed;
                        }
                    }
                    else
                    {
                        string fleetId = Singleton<FleetManager>.Inst.GetFleetOnMap(view.MapId);
                        ProxyFleet fleet = Singleton<FleetManager>.Inst.GetFleetFromBaseId(fleetId);
                        // If the fleet exists but its entity is not created yet, the worker keeps
                        // waiting rather than falling back to the warp gate search.
                        if (fleet != null && fleet.MetaFleet != null)
                        {
                            MetaObject entity = view.GetEntityFromController(fleet.MetaFleet) as MetaObject;

                            if (entity != null)
                            {
                                view.ScrollToMetaObject(entity, 0f);
                                return WorkResult.Completed;
                            }
                        }
                        else
                        {
                            if (mLocateWarpGateWorker == null)
                            {
                                // Created with the home sector id and false, and stored so that
                                // repeated calls continue the same search.
                                mLocateWarpGateWorker = new LocateWarpGateWorker(
                                    Singleton<RootView>.Inst.HomeSector,
                                    false);
                            }
                            // The child's result becomes this worker's result, so its completion
                            // or failure ends this worker too.
                            return mLocateWarpGateWorker.DoWork();
                        }
                    }
                }
            }

            return WorkResult.Running;
        }
    }
}
