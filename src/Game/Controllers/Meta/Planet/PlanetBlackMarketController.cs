/*
 * Moves the market along x by mSpeed times dt each update, taking the remainder by the planet
 * bounds width, e.g. width 1000 turns 1005 into 5.
 */
using UnityEngine;

namespace Game.Controllers.Meta.Planet
{
	public class PlanetBlackMarketController : MetaMarketController
	{
		public override void Init(MetaController controller, string contextStr)
		{
			base.Init (controller, contextStr);

			RegisterForUpdate ();
		}	
		
		public override bool OnUpdate(float dt)
		{
			var posX = (Pos.x + mSpeed * dt) % ((PlanetController)Controller).Bounds.width;

			Pos = new Vector2(posX, Pos.y);

			return false;
		}
	}
}
