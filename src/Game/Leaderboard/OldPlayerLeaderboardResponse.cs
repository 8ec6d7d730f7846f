/*
 * Response types for the older leaderboard replies that the manager hands to OldCallback.
 * OldLeaderboardResponse fixes the indexed API and writes rows into numbered child contexts.
 * OldPlayerLeaderboardResponse parses player rows from a token array into OldPlayerLeaderBoardItem
 * values. AllianceLeaderboardResponse wraps rows that AllianceSearchResult builds from one results
 * string.
 */
namespace Game.Leaderboard
{
	using Lib.Engine.GameData;
	using Lib.Core;
	using global::Game.Controllers;
	using Controllers.Base;

	public abstract class OldLeaderboardResponse : SyviTia
	{
		protected OldLeaderboardResponse() { }

		public abstract int NumRows { get; }
		public abstract string OriginalQuery { get; protected set; }
		public abstract int TotalNumRows { get; protected set; }

		public abstract int FindUser(string userId);
		public abstract int GetRowIndex(int index);
		public abstract void WriteToContext(int index, Context context);
		public abstract int GetRank(int index);
		public abstract int GetGlobalIndex(int index);

		/// <summary>
		/// Row i goes to the child context named by i, so rows land under "0", "1" and so on.
		/// </summary>
		public void WriteAllToContext(Context context)
		{
			for (int i = 0; i < NumRows; ++i)
			{
				WriteToContext(i, context.Get(i.ToString()));
			}
		}
	}

	public struct OldPlayerLeaderBoardItem
	{
		public int LeaderBoardMapId;
		public string PlayerId;
		public string PlayerName;
		public string PlayerVIPRank;
		public string PlayerAllianceId;
		public string PlayerAllianceTag;
		public int PlayerLevel;
		public int PlayerHomeMapId;
		public int PlayerScore;
		public int PlayerProtectionRem;
		public int PlayerRank;
		public int PlayerRankDelta;
		public int Index;

		/// <summary>
		/// A row counts as valid only while both id and name are set; Invalidate clears both to
		/// mark the row empty.
		/// </summary>
		public bool IsValid { get { return PlayerId != null && PlayerName != null; } }

		public void Invalidate()
		{
			PlayerId = null;
			PlayerName = null;
		}

		/// <summary>
		/// Writes the same keys as WriteToContext, with zero or empty values and valid set to 0.
		/// </summary>
		public static void WriteDefaultsToContext(Context context)
		{
			context["rowType"] = (int)eLeaderboardEntryTypes.TARGETS;
			context["valid"] = 0;
			context["lbid"] = 0;
			context["id"] = "0";
			context["name"] = string.Empty;
			context["vip"] = VIPIncentivesController.GetVIPLevelPath(string.Empty, true);
			context["level"] = 0;
			context["homeMapId"] = 0;
			context["score"] = 0;
			context["isProtected"] = 0;
			context["rank"] = 0;
			context["rankDelta"] = 0;
			context["isPlayer"] = 0;
		}

		public void WriteToContext(Context context)
		{
			context["rowType"] = (int)eLeaderboardEntryTypes.TARGETS;
			context["valid"] = IsValid ? 1 : 0;
			context["lbid"] = LeaderBoardMapId;
			context["id"] = PlayerId;
			context["name"] = PlayerName;
			context["vip"] = VIPIncentivesController.GetVIPLevelPath(PlayerVIPRank, true);
			context["level"] = PlayerLevel;
			context["homeMapId"] = PlayerHomeMapId;
			context["score"] = PlayerScore;
			// Only the sign matters: any remaining protection above 0 becomes 1.
			context["isProtected"] = PlayerProtectionRem > 0 ? 1 : 0;
			context["rank"] = PlayerRank;
			context["rankDelta"] = PlayerRankDelta;
			// Marks the row of the signed-in user by comparing it with Config.Inst.USER_ID.
			context["isPlayer"] = PlayerId == Config.Inst.USER_ID ? 1 : 0;
		}
	}

	public class OldPlayerLeaderboardResponse : OldLeaderboardResponse
	{
		public OldPlayerLeaderboardResponse(string[] tokens)
		{
			// tokens[1] is the map id, [2] the query and [3] the total row count; each token from
			// index 4 holds one ';'-separated row. int.Parse throws on malformed numbers.
			MapId = int.Parse(tokens[1]);
			OriginalQuery = tokens[2];
			TotalNumRows = int.Parse(tokens[3]);

			int offset = 4;
			Rows = new OldPlayerLeaderBoardItem[tokens.Length - offset];
			for (int i = offset, s = tokens.Length; i < s; ++i)
			{
				Rows[i - offset] = GenerateRowFromTokens(MapId, tokens[i].Split(';'));
			}
		}

		public int MapId { get; private set; }

		#region implemented abstract members of OldLeaderboardResponse

		public override int NumRows { get { return Rows.Length; } }

		public override string OriginalQuery { get; protected set; }
		public override int TotalNumRows { get; protected set; }

		public OldPlayerLeaderBoardItem[] Rows { get; private set; }

		#endregion

		/// <summary>
		/// Linear search that returns the first row with this player id, or -1.
		/// </summary>
		public override int FindUser(string userid)
		{
			int size = NumRows;

			for (int i = 0; i < size; ++i)
			{
				if (Rows[i].PlayerId == userid)
				{
					return i;
				}
			}

			return -1;
		}

		public override void WriteToContext(int index, Context context)
		{
			Rows[index].WriteToContext(context);
		}

		public override int GetRowIndex(int index)
		{
			return Rows[index].Index;
		}

		public override int GetRank(int index)
		{
			return Rows[index].PlayerRank;
		}

		public override int GetGlobalIndex(int index)
		{
			return Rows[index].Index;
		}

		/// <summary>
		/// Field order: 0 id, 1 name, 2 level, 3 home map, 4 score, 5 alliance as id:tag, 6
		/// protection left, 7 rank, 8 rank delta, 9 index, 10 VIP rank. At least 11 fields are
		/// needed.
		/// </summary>
		OldPlayerLeaderBoardItem GenerateRowFromTokens(int mapId, string[] tokens)
		{
			int rank = int.Parse(tokens[7]);
			var playerAlliance = "0";
			var playerAllianceTag = "0";

			var alliance = tokens[5].Split(new[] { ':' });
			// With fewer than two ':' parts, both alliance id and tag stay "0" and the name gets
			// no tag prefix; 42:XY gives id 42 and tag XY.
			if (alliance.Length >= 2)
			{
				playerAlliance = alliance[0];
				playerAllianceTag = alliance[1];
			}

			return new OldPlayerLeaderBoardItem
			{
				LeaderBoardMapId = mapId,
				PlayerId = tokens[0],
				PlayerName = playerAllianceTag != "0" ? "&#91;" + playerAllianceTag + "&#93;" + tokens[1] : tokens[1],
				PlayerLevel = int.Parse(tokens[2]),
				PlayerHomeMapId = int.Parse(tokens[3]),
				PlayerScore = int.Parse(tokens[4]),
				PlayerAllianceId = playerAlliance,
				PlayerAllianceTag = playerAllianceTag,
				PlayerProtectionRem = int.Parse(tokens[6]),
				PlayerRank = rank,
				PlayerRankDelta = int.Parse(tokens[8]),
				Index = int.Parse(tokens[9]),
				PlayerVIPRank = tokens[10]
			};
		}
	}

	public class AllianceLeaderboardResponse : OldLeaderboardResponse
	{
		public AllianceLeaderboardResponse(string originalQuery, int totalNumRows, string results)
		{
			OriginalQuery = originalQuery;
			TotalNumRows = totalNumRows;

			Rows = AllianceSearchResult.GenerateSearchResults(results);
		}

		#region implemented abstract members of OldLeaderboardResponse

		public override int NumRows { get { return Rows.Length; } }

		public override string OriginalQuery { get; protected set; }
		public override int TotalNumRows { get; protected set; }

		public AllianceSearchResult[] Rows { get; private set; }

		#endregion

		/// <summary>
		/// Compares the alliance id, not a user id, and returns the first match or -1.
		/// </summary>
		public override int FindUser(string userid)
		{
			int size = NumRows;

			for (int i = 0; i < size; ++i)
			{
				if (Rows[i].AllianceId == userid)
				{
					return i;
				}
			}

			return -1;
		}

		public override void WriteToContext(int index, Context context)
		{
			Rows[index].WriteToContext(context);
		}

		/// <summary>
		/// The row index is the rank itself, while GetGlobalIndex is rank - 1; rank 1 gives row
		/// index 1 and global index 0.
		/// </summary>
		public override int GetRowIndex(int index)
		{
			return GetRank(index);
		}

		public override int GetGlobalIndex(int index)
		{
			return Rows[index].Rank - 1;
		}

		public override int GetRank(int index)
		{
			return Rows[index].Rank;
		}
	}
}
