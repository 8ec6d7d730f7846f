/*
 * Outpost variant of the module controller, with no behaviour of its own.
 */
using Game.Controllers.Interfaces;

namespace Game.Controllers.Combat {
	public class CombatOutpostModuleController : CombatModuleController {
	}
}
