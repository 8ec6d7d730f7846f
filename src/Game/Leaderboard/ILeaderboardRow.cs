using Lib.Engine.GameData;

namespace Game.Leaderboard
{
	/// <summary>
	/// Flexible interface of the LeaderboardResponse pseudo table.  Adds a new row of all the data requested.
	/// </summary>
	public interface ILeaderboardRow
	{
		/// <summary>
		/// MapId is a string here, while other leaderboard calls take an int map id.
		/// </summary>
		string MapId { get; set; }
		string Id { get; set; }
		int Index { get; set; }
		int Rank { get; set; }
		void Load(string mapId, string playerId, string[] data);
		void WriteDefaultsToContext(Context context);
		void WriteToContext(Context context);
	}
}
