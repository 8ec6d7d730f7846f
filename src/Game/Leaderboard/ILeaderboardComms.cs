/*
 * Requests a map's leaderboard through a query string.
 */
namespace Game.Leaderboard
{
	public interface ILeaderboardComms
	{
		void RequestLeaderBoard(int mapId, string query);
	}
}
