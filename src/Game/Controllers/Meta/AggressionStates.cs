namespace Game.Controllers.Meta
{
	/// <summary>
	/// The aggression states of a patrolling NPC fleet, as MetaFleetController.AggressionState
	/// holds them; every active state is above DISABLED.
	/// </summary>
	public enum AggressionStates
	{
		DISABLED = 0,
		PATROLLING = 1,
		GUARDING_ENTITY = 2,
		AGGRESSIVE_PURSUIT = 3,
	}
}
