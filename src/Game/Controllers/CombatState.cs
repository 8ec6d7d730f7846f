/*
 * Combat phases, where Initial and NotBegun alias Init, and the kinds of combat.
 */
namespace Game.Controllers
{
	public enum CombatState
	{
		Init = 0,
		CountDown = 1,
		Begun = 2,
		End = 3,
		Initial = Init,
		NotBegun = Init,
	}
	
	public enum CombatType
	{
		Fleet2Fleet = 0,
		Fleet2Base = 1,
		BaseEncounter = 2,
		Sandbox = 3
	}
}
