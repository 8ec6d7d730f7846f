/*
 * A market celestial that replaces the base market's selection effect and its move, spawn and
 * despawn sound bank names. Its spawn and despawn sounds play at the meta object controller's
 * position instead of the render position that the base class uses.
 */
using Game.Controllers;
using Game.Controllers.Meta;
using Lib.Engine.Audio;
using Lib.Engine.Utils;
using UnityEngine;
namespace Game.Entity.Meta
{
    public class MetaGeneralStore : MetaMarket
	{
		public MetaGeneralStore()
		{
		}

		private const string BLACK_MARKET_SELECTION_EFFECT = "meta_bloodambercomet_selection_01";

		protected override string SelectedEffectUrl
		{
			get { return BLACK_MARKET_SELECTION_EFFECT; }
		}

        protected override string MoveSound
        {
            get
            {
                return "scrapyardmove";
            }
        }

        protected override string SpawnSound
        {
            get
            {
                return "scrapyardspawn";
            }
        }

        protected override string DespawnSound
        {
            get
            {
                return "scrapyarddespawn";
            }
        }

        protected override Vector2 SoundPosition
        {
            get
            {
                return GetMetaObjectController.Pos;
            }
        }

		public override void Init()
		{
			// Local sector-view effects are set up before base.Init subscribes to events and
			// starts the move loop. Mesh scale and frustum radius are assigned after it, so they
			// replace any value base.Init gives them.
			SetupLocalEffectsInSectorView();
			base.Init();
			mMeshScale = 95f;
			ViewFrustumRadiusScale = 2.5f;
		}
    }
}
