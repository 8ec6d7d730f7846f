/*
 * Seeds a bonus node's context display values on Init and, on each module state update, stores one
 * minus the entity health as "cur", so health 0.25 gives 0.75.
 */
using Lib.Engine.GameData;

namespace Game.Controllers.Combat
{
	public class CombatBonusNodeController : CombatGridPositionalController
	{
		public override void Init (CombatController controller, string contextStr)
		{
			base.Init (controller, contextStr);
			
			var context = CurrentContext;
			context["depleting"] = 0;
			context["curPow"] = 0;
			context["cur"] = 1f;
			context["rem"] = 0f;
			context["depleted"] = 0;
		}
		
		public void ProcessState(game.combat.comms.ModuleState state)
		{
			CurrentContext["cur"] = 1f - state.entity.health;
		}
	}
}
