/*
 * Player row for the generic response, chosen for leaderboard ids that start with PW. Load fills
 * the row from ';'-separated fields in the same order as the older player rows. WriteToContext
 * exposes the row under the same keys as OldPlayerLeaderBoardItem.
 */
namespace Game.Leaderboard
{
	using Controllers.Base;
	using Lib.Engine.GameData;

	public class PlayerLeaderboardItem : ILeaderboardRow
	{
		public string Id { get; set; }
		public string MapId { get; set; }
		public int Index { get; set; }
		public int Rank { get; set; }

		string mPlayerName;
		string mPlayerVIPRank;
		int mPlayerLevel;
		int mPlayerHomeMapId;
		int mPlayerScore;
		int mPlayerProtectionRem;
		int mPlayerRank;
		int mPlayerRankDelta;

		public PlayerLeaderboardItem()
		{
		}

		/// <summary>
		/// playerId is not used here. Only an id that parses as an integer above 0 fills the stats.
		/// For 0 or a non-numeric id, only MapId and Id are set; on a fresh item the name stays
		/// null, so WriteToContext reports valid 0.
		/// </summary>
		public void Load(string mapId, string playerId, string[] data)
		{
			var playerAlliance = "0";

			MapId = mapId;
			Id = data[0];

			int i;
			if (int.TryParse(Id, out i) && i > 0)
			{
				mPlayerLevel = int.Parse(data[2]);
				mPlayerHomeMapId = int.Parse(data[3]);
				mPlayerScore = int.Parse(data[4]);

				// Only the tag, the second ':' part, is kept; the alliance id is dropped.
				var alliance = data[5].Split(new[] { ':' });
				if (alliance.Length >= 2)
				{
					playerAlliance = alliance[1];
				}

				// A tag other than "0" is shown before the name inside HTML-encoded brackets, so
				// tag ABC and name Bob gives "&#91;ABC&#93;Bob".
				mPlayerName = playerAlliance != "0" ? "&#91;" + playerAlliance + "&#93;" + data[1] : data[1];
				mPlayerProtectionRem = int.Parse(data[6]);
				Rank = int.Parse(data[7]);
				mPlayerRank = Rank;
				mPlayerRankDelta = int.Parse(data[8]);
				Index = int.Parse(data[9]);
				mPlayerVIPRank = data[10];
			}
		}

		public void WriteToContext(Context context)
		{
			context["rowType"] = (int)eLeaderboardEntryTypes.TARGETS;
			context["valid"] = (Id != null && !string.IsNullOrEmpty(mPlayerName)) ? 1 : 0;
			context["lbid"] = MapId;
			context["id"] = Id;
			context["name"] = mPlayerName;
			context["vip"] = VIPIncentivesController.GetVIPLevelPath(mPlayerVIPRank, true);
			context["level"] = mPlayerLevel;
			context["homeMapId"] = mPlayerHomeMapId;
			context["score"] = mPlayerScore;
			context["isProtected"] = mPlayerProtectionRem > 0 ? 1 : 0;
			context["rank"] = mPlayerRank;
			context["rankDelta"] = mPlayerRankDelta;
			context["isPlayer"] = Id == Config.Inst.USER_ID ? 1 : 0;
		}

		public void WriteDefaultsToContext(Context context)
		{
			WriteDefaultsToContextStatic(context);
		}

		public static void WriteDefaultsToContextStatic(Context context)
		{
			context["rowType"] = (int)eLeaderboardEntryTypes.TARGETS;
			context["valid"] = 0;
			// lbid defaults to the string "0", matching MapId being a string here.
			context["lbid"] = "0";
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
	}
}
