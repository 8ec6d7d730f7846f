namespace Game.Entity.Combat.CombatUI
{
	/// <summary>
	/// The module footprints that have a shaped fire arc; the values index the arc mesh's
	/// footprint tables (ModuleFireArcMesh.MODULE_SIZE_*).
	/// </summary>
	public enum Size2D
	{
		Large = 0,
		WideAhead = 1,
		WideAside = 2,
	}
}
