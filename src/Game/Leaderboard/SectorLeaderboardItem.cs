/*
 * Sector row that parses like SimpleLeaderboardItem, but reports the sector row type and always
 * uses one fixed name.
 */
namespace Game.Leaderboard
{

	public class SectorLeaderboardItem : SimpleLeaderboardItem
	{
		public SectorLeaderboardItem() { }

		protected override int RowType
		{
			get { return (int)eLeaderboardEntryTypes.CIVIL_WAR_SECTOR; }
		}

		protected override void ProcessName(string name)
		{
			mName = "[/s.civil_war_lb_sector_row]";
		}
	}
}
