/*
 * Generic leaderboard reply that turns a token array into rows of type T, each parsed from one
 * ';'-separated token. The rows can be read by index or written into a Context tree. The manager
 * builds one for Hydra replies, and builds one from the query alone for an invalid query, which
 * gives zero rows.
 */
namespace Game.Leaderboard
{
	using Lib.Core.Utils;

	public class LeaderboardResponse<T>
		: ILeaderboardResponse
			where T : ILeaderboardRow, new()
	{
		public LeaderboardResponse(string[] tokens)
		{
			MapId = tokens[1];
			OriginalQuery = tokens[2];
			// int.Parse throws on a non-numeric count. Rows start at index 4, so 6 tokens give 2
			// rows.
			TotalNumRows = int.Parse(tokens[3]);

			Load(4, tokens);
		}

		public LeaderboardResponse(string originalQuery)
		{
			MapId = string.Empty;
			OriginalQuery = originalQuery;
			TotalNumRows = 0;

			Rows = new T[0];
		}

		//=====================================================
		#region ILeaderboardResponse implementation

		public int NumRows { get { return Rows.Length; } }

		public string MapId { get; set; }
		public string OriginalQuery { get; set; }
		public int TotalNumRows { get; set; }

		public T[] Rows { get; protected set; }

		public void Load(int offset, string[] rows)
		{
			Rows = new T[rows.Length - offset];

			int size = rows.Length;
			// The value under /leaderboard.<MapId>, or empty, is passed to each row's Load as its
			// second argument.
			var config = Lib.Engine.GameData.Context.Root.GetValueOrElse(StringUtil.EmptyStringBuilder.Append("/leaderboard").Append('.').Append(MapId).ToString(), string.Empty);
			for (int i = offset; i < size; ++i)
			{
				// default(T) is non-null only for value types; reference types get a fresh
				// instance.
				var row = default(T) != null ? default(T) : System.Activator.CreateInstance<T>();
				row.Load(MapId, config, rows[i].Split(';'));
				Rows[i - offset] = row;
			}
		}

		public ILeaderboardRow GetRow(int index)
		{
			return Rows[index];
		}

		public void WriteToContext(int index, Lib.Engine.GameData.Context context)
		{
			Rows[index].WriteToContext(context);
		}

		public void WriteAllToContext(Lib.Engine.GameData.Context context)
		{
			for (int i = 0; i < NumRows; ++i)
			{
				WriteToContext(i, context.Get(i.ToString()));
			}
		}

		public int FindUser(string userid)
		{
			int size = Rows.Length;

			for (int i = 0; i < size; ++i)
			{
				if (Rows[i].Id == userid)
				{
					return i;
				}
			}

			return -1;
		}

		public int GetRowIndex(int index)
		{
			return Rows[index].Index;
		}

		public int GetRank(int index)
		{
			return Rows[index].Rank;
		}

		public int GetGlobalIndex(int index)
		{
			return Rows[index].Index;
		}

		#endregion
	}
}
