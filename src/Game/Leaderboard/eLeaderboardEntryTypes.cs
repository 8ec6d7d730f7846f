namespace Game.Leaderboard
{
	/// <summary>
	/// The kind of a leaderboard row, written to its "rowType"; the values are those of the
	/// leaderboard component's tabs.
	/// </summary>
	public enum eLeaderboardEntryTypes
	{
		PLANET = 0,
		SECTOR = 1,
		TARGETS = 2,
		ALLIANCE = 3,
		CIVIL_WAR_PLAYER = 4,
		CIVIL_WAR_SECTOR = 5,
		CIVIL_WAR_ALLIANCE = 6,
	}
}
