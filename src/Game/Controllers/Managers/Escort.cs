namespace Game.Controllers.Managers
{
	/// <summary>
	/// The values of a fleet's escort status ("escort.state" and "escort.isTarget"); they match
	/// FleetEscortManager.FleetEscortState.
	/// </summary>
	public static class Escort
	{
		public enum State
		{
			Empty = (int)FleetEscortManager.FleetEscortState.None,
			Pending = (int)FleetEscortManager.FleetEscortState.PendingRequest,
			PendingAccept = (int)FleetEscortManager.FleetEscortState.PendingAccept,
			Target = (int)FleetEscortManager.FleetEscortState.Target,
		}

		public enum TargetCandidate
		{
			No = 0,
			Yes = 1,
		}
	}
}
