using Game.Controllers.Base.ModuleStates;

namespace Game.Utils
{
	/// <summary>
	/// The names of the module processes, as module activities report them.
	/// </summary>
	public static class InventoryUtility
	{
		public const string PROCESS_RESEARCH = ResearchingState.TAG;
		public const string PROCESS_BUILD = BuildingState.TAG;
		public const string PROCESS_UPGRADE = UpgradingState.TAG;
		public const string PROCESS_CONSHIP = ConstructingState.TAG;
		public const string PROCESS_CONCOMP = ConstructingComponentsState.TAG;
		public const string PROCESS_REPAIR_FLEET = RepairingFleetState.TAG;
		public const string PROCESS_CRAFT = CraftingState.TAG;
	}
}
