/*
 * Map controller for a planet surface. It registers planet object kinds on top of the
 * MetaController base and treats the horizontal axis as wrapping around the map width. It builds
 * its bounds and optional background from the meta-size response. ResponseOnMetaSize calls Clear,
 * sets Bounds, stores the sector map id as the context-menu destination, then raises the
 * size-changed notification.
 */
namespace Game.Controllers
{
    using global::Game.Comms.Sector;
    using global::Game.Controllers.Meta.Planet;
    using global::Game.Utils;
    using Lib.Engine.GameData;
    using UnityEngine;

    public class PlanetController : MetaController
    {
        private PlanetBackgroundHelper mPlanetBackground;

        public PlanetController(SectorGatewayConnection sectorComms, int mapId) : base(sectorComms, mapId)
        {
        }

        public override string ControllerTypeName
        {
            get
            {
                return "PlanetController";
            }
        }

        public override bool IsSectorMap
        {
            get
            {
                return false;
            }
        }
        
        public PlanetBackgroundHelper PlanetBackground
        {
            get
            {
                return mPlanetBackground;
            }
        }

        protected override void RegisterTypes()
        {
            // The base registrations run first, and these add the planet-only kinds.
            base.RegisterTypes();
            this.Register<PlanetBaseController>("Base", false);
            this.Register<PlanetAsteroidController>("Asteroid", false);
            this.Register<PlanetArtifactController>("Artifact", false);
            this.Register<PlanetComplexController>("Complex", false);
            this.Register<PlanetBlackMarketController>("BlackMarket", false);                
        }

        // Align horizontal coordinate to perform range calculations
        public override float CalculateClosestVectorX(float x1, float x2)
        {
            // Wraps x1 - x2 into the range -halfWidth to halfWidth. For example, with width 100,
            // x1 95 and x2 5, the difference 90 is above 50, so it becomes -10: the short way
            // across the seam.
            float originalCenter = x1 - x2;

            float halfWitdh = Bounds.width / 2f;
            
            // With a zero width each step would add or subtract 0 and the loops would never end,
            // so the raw difference is returned.
            if (halfWitdh != 0)
            {
                while (originalCenter < -halfWitdh)
                {
                    originalCenter += Bounds.width;
                }

                while (originalCenter > halfWitdh)
                {
                    originalCenter -= Bounds.width;
                }
            }

            return originalCenter;
        }


        /// <summary>
        /// Expects tokens[1] and tokens[2] as longitude and latitude units per radian, plus an
        /// optional background in tokens[3], where "none" means no background.
        /// </summary>
        protected override void ResponseOnMetaSize(string[] tokens)
        {
            Clear();

            // Invariant culture makes "1.5" parse the same way under every locale; a bad or
            // missing token throws.
            float lonUnitsPerRadian = float.Parse(tokens[1], System.Globalization.CultureInfo.InvariantCulture);
            float latUnitsPerRadian = float.Parse(tokens[2], System.Globalization.CultureInfo.InvariantCulture);

            // Rect takes x, y, width, height. Tokens 200 and 100 give x from 0 to 200 and y from
            // -100 to 0.
            Bounds = new Rect(0, -latUnitsPerRadian, lonUnitsPerRadian, latUnitsPerRadian);

            if (tokens.Length > 3 && tokens[3] != "none")
            {
                mPlanetBackground = new PlanetBackgroundHelper(tokens[3]);
            }

            (Context.Root)[CONTEXT_META_CONTEXT_MENU + ".destId"] = MetaUtils.GetSectorMap(MapId);
            // Raised last, after the bounds and the context-menu destination are in place.
            InvokeOnMetaSizeChanged();
        }
    }
}
