/*
 * A map object that adds only an "ac" message setting its position from integer coordinates; every
 * other message goes to the base class.
 */
using Lib.Core.Utils;

using UnityEngine;

namespace Game.Controllers.Meta.Sector
{
	public class SectorBaseSpawnerController : MetaObjectController,global::Game.Controllers.Interfaces.INoVisualEntity
	{
		// Constructor --------------
		public SectorBaseSpawnerController () : base() {}

		public override void Init (MetaController controller, string contextStr)
		{
			base.Init(controller, contextStr);
		}

		// Dispatch -----------------
		public override bool Dispatch(string[] tokens)
		{
			switch(tokens[0])
			{
			case "ac": // Location data
				
				ResponseOnLocationDataReceived(tokens);
				
				return true;

			default:
				return base.Dispatch(tokens);   
			}
		}

		private void ResponseOnLocationDataReceived(string[] tokens)
		{
			int x,y;
			// The position changes only with at least four tokens and both coordinates parsing as
			// integers; otherwise the message is ignored.
			if(tokens.Length >= 4 && int.TryParse(tokens[2], out x) && int.TryParse(tokens[3], out y))
			{
				Pos = new Vector2(x,y);
			}
		}
	}
}
