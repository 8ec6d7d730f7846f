/*
 * Map controller for a sector view. It reports itself as the sector map and registers sector
 * object kinds on top of the base registrations. It also holds a settable reference to the
 * player's planet controller, which this class only stores and never fills in itself.
 */
using UnityEngine;
using Game.Controllers.Meta.Sector;
using Game.Comms.Sector;
using Game.Comms;
using Lib.Core.Logging;
using Lib.Engine.Event;
using Lib.Engine.GameData;
using Game.Utils;
using Lib.Engine.UIManagement;
using Game.Controllers.Meta;
using Game.Controllers.Meta.Planet;

namespace Game.Controllers
{
    public class SectorController : MetaController
    {
        private SectorPlanetController mPlayerPlanetController;

        public SectorController(SectorGatewayConnection sectorComms, int mapId) : base(sectorComms, mapId)
        {}

        public override string ControllerTypeName
        {
            get
            {
                return "SectorController";
            }
        }

        public override bool IsSectorMap
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Null until some caller assigns it; nothing in this class sets it.
        /// </summary>
        public SectorPlanetController PlayerPlanetController
        {
            get
            {
                return mPlayerPlanetController;
            }
            set
            {
                mPlayerPlanetController = value;
            }
        }

        protected override void RegisterTypes()
        {
            base.RegisterTypes();
            // Several kinds share one controller type: WarpGate and AlienWarpGate both use
            // SectorWarpGateController. Comet and BlackMarket reuse the planet and meta controller
            // types.
            this.Register<SectorPlanetController>("Planet", false);
            this.Register<SectorWarpGateController>("WarpGate", false);
            this.Register<SectorStarController>("Star", false);
            this.Register<PlanetCometController>("Comet", false);
            this.Register<MetaMarketController>("BlackMarket", false);
            this.Register<SectorRiftController>("Rift", false);
            this.Register<SectorWarpGateController>("AlienWarpGate", false);
            this.Register<SectorBaseSpawnerController>("BaseSpawner", false);
        }
    }
}
