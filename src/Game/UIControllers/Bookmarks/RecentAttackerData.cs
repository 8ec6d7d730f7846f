/*
 * One attacker's battle id, name, attack count and player id.
 */
namespace Game.UIControllers.Bookmarks
{
	public struct RecentAttackerData
	{
		public string battleId;
		public string playerName;
		public int timesAttacked;
		public string playerId;
	}
}
