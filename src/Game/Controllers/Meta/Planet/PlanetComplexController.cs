/*
 * A spawner whose timer.rem starts at -1 and whose own "timer" countdown restarts from tokens[2],
 * in milliseconds, whenever a variable-attribute message has one.
 */
using Lib.Core.Utils;

namespace Game.Controllers.Meta.Planet
{
	public class PlanetComplexController : MetaSpawnerController
	{
		public override void Init(MetaController controller, string contextStr)
		{		
			base.Init (controller, contextStr);
			
			var context = CurrentContext;
			context ["timer.rem"] = -1f;
		}
		
		protected override void ResponseOnVarAttr (string[] tokens)
		{
			if (tokens.Length > 2) 
			{
				SetTimer (float.Parse(tokens[2], System.Globalization.CultureInfo.InvariantCulture) * 0.001f, 0f, "timer", 0);
			}
		}
	}
}
