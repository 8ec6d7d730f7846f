/*
 * Defines a MetaMarket variant with its own selection effect. In Init it sets a larger mesh scale
 * and view-frustum radius scale before the base initialisation runs.
 */
using Lib.Engine.Entity;
using Lib.Engine.GameData;
using Lib.Core.Math;
using UnityEngine;
using Game.Entity.Meta.MetaUI;
using Lib.Core.Utils;
using Game.Utils;
using Game.Entity;
using Game.Controllers.Managers;
using Lib.Engine.Audio;
using Lib.Engine.Graphics;


namespace Game.Entity.Meta
{
    public class PlanetBlackMarket : MetaMarket
    {
        // ------- Constants ---------
        private const string BLACK_MARKET_SELECTION_EFFECT = "meta_blackmarket_planet_selection_01";
        protected override string SelectedEffectUrl { get { return BLACK_MARKET_SELECTION_EFFECT; } }

        // ------------------------------------------ //
        // Constructor
        // ------------------------------------------ //
        public PlanetBlackMarket()
            : base()
        {

        }

        public override void Init()
        {
            // Both values are assigned before base.Init, so they are already set when the base
            // initialisation runs.
            mMeshScale = 300.0f;
            ViewFrustumRadiusScale = 8.0f;
            base.Init();
        }
    }
}
