/*
 * Disposes this module controller when an event's third token is "d"; every other event passes to
 * ModuleController unchanged.
 */
using Game.Entity;
using Lib.Core.Serialization;
using Lib.Engine.GameData;

namespace Game.Controllers.Base
{
	public class MinefieldController : ModuleController
	{
		public override bool DispatchEvent(string[] tokens)
		{
			switch (tokens[2])
			{
				case "d":
					Dispose();
					return true;
			}

			return base.DispatchEvent(tokens);
		}
	}
}
