/*
 * Minimal row with id, score and rank, used directly or as a base whose ProcessName and RowType
 * subclasses override.
 */
namespace Game.Leaderboard
{
	using Lib.Engine.GameData;

	public class SimpleLeaderboardItem : ILeaderboardRow
	{
		public string Id { get; set; }
		public string MapId { get; set; }
		public int Index { get; set; }
		public int Rank { get; set; }

		protected string mName;
		protected string mPlayerId;
		int mScore;

		public bool IsValid { get { return true; } }
		protected virtual int RowType { get { return (int)eLeaderboardEntryTypes.ALLIANCE; } }

		public SimpleLeaderboardItem()
		{
		}

		/// <summary>
		/// data[0] is the id and is also given to ProcessName, data[1] is the score and data[2] the
		/// rank; the base ProcessName leaves the name null.
		/// </summary>
		public void Load(string mapId, string playerId, string[] data)
		{
			MapId = mapId;
			mPlayerId = playerId;
			Id = data[0];
			mScore = int.Parse(data[1]);
			Rank = int.Parse(data[2]);

			ProcessName(data[0]);
		}

		protected virtual void ProcessName(string name)
		{
			//	Do nothing
		}

		public void WriteToContext(Context context)
		{
			context["rowType"] = RowType;
			context["valid"] = IsValid ? 1 : 0;
			context["lbid"] = MapId;
			context["id"] = Id;
			context["name"] = mName;
			context["score"] = mScore;
			context["rank"] = Rank;
			// isPlayer compares Id with the second argument given to Load, not with the config
			// user id.
			context["isPlayer"] = Id == mPlayerId ? 1 : 0;
		}

		public void WriteDefaultsToContext(Context context)
		{
			context["rowType"] = RowType;
			context["valid"] = 0;
			context["lbid"] = "0";
			context["id"] = "0";
			context["name"] = string.Empty;
			context["score"] = 0;
			context["rank"] = 0;
			context["isPlayer"] = 0;
		}
	}
}
