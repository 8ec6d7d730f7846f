/*
 * Positions the planet view camera once both the planet controller and the sector controller have
 * their initial data and bounds, returning Running until then. On the home planet it scrolls to
 * the base owned by the local player, and fails if there is none. On any other planet it scrolls
 * to the player's fleet on that map. If no fleet with a map object is found, it jumps to a random
 * point instead.
 */
using System;
using Game.Controllers;
using Game.Controllers.Managers;
using Game.Controllers.Meta.Planet;
using Game.Entity.Meta;
using Game.Controllers.Fleet;
using Game.Entity;
using Lib.Core.Logging;
using Lib.Core.Utils;
using Lib.Core.Worker;
using Game.Workers.ViewSwitch.Meta.Planet;

namespace Game.Workers.ViewSwitch.Default
{
    public sealed class DefaultPlanetViewSwitchWorker : PlanetViewWorker
    {
        static Logger log = Log.GetLoggerForClass(typeof(DefaultPlanetViewSwitchWorker));
        public DefaultPlanetViewSwitchWorker()
        {

        }

        public override WorkResult DoWork()
        {
            PlanetView view = Singleton<RootView>.Inst.CurrentView as PlanetView;

            if (view != null)
            {
                SectorController sectorController = view.GetSectorController;
                PlanetController planetController = view.GetPlanetController;

                // All four readiness flags are required, because the sector controller's bounds
                // are used for the random jump below.
                if (planetController != null && planetController.InitialDataLoaded && planetController.BoundsSet &&
                    sectorController != null && sectorController.InitialDataLoaded && sectorController.BoundsSet)
                {
                    if (view.MapId == Singleton<RootView>.Inst.HomePlanet)
                    {
                        // Finds the planet base owned by the local player.
                        PlanetBaseController controller = planetController.FindObj<PlanetBaseController>(
                            (PlanetBaseController b)=>
                                {
                                    return b.IsOwnedByLocalPlayer;
                                });

                        // A home planet without the player's base is treated as a failure, not a
                        // wait.
                        if (controller == null)
                        {
                            log.Error("Unable to find local players base on local players planet.");
                            return WorkResult.Failed;
                        }
                        MetaObject entity = view.GetEntityFromController(controller) as MetaObject;
                        // If the view has not yet created an entity for the base, the worker keeps
                        // waiting.
                        if (entity != null)
                        {
                            view.ScrollToMetaObject(entity, 0f);
                            return WorkResult.Completed;
                        }
                    }
                    else
                    {
                        // The fleet on this map is looked up by map id and then resolved to a
                        // proxy fleet by that id.
                        string fleetId = Singleton<FleetManager>.Inst.GetFleetOnMap(view.MapId);
                        ProxyFleet fleet = Singleton<FleetManager>.Inst.GetFleetFromBaseId(fleetId);
                        if (fleet != null && fleet.MetaFleet != null)
                        {
                            MetaObject entity = view.GetEntityFromController(fleet.MetaFleet) as MetaObject;
                            // If the fleet exists but its entity is not created yet, the worker
                            // keeps waiting instead of making the random jump.
                            if (entity != null)
                            {
                                view.ScrollToMetaObject(entity, 0f);
                                return WorkResult.Completed;
                            }
                        }
                        else
                        {
                            var rect = sectorController.Bounds;
                            // The point is picked between zero and the bounds' width and height,
                            // without adding the bounds' own position.
                            UnityEngine.Vector2 target = new UnityEngine.Vector2(UnityEngine.Random.Range(0, rect.width), 
                                UnityEngine.Random.Range(0, rect.height));
                            view.ScrollCamera.JumpTo(target);

                            return WorkResult.Completed;
                        }
                    }
                }
            }

            return WorkResult.Running;
        }
    }
}
