/*
 * Starts with timer.rem at -1 and, when a variable-attribute message has a third token, restarts
 * its "timer" countdown from that millisecond value converted to seconds.
 */
namespace Game.Controllers.Meta.Planet
{
	public class PlanetArtifactController : MetaObjectController
	{		
		public override void Init(MetaController controller, string contextStr)
		{
			base.Init (controller, contextStr);

			CurrentContext ["timer.rem"] = -1f;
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
