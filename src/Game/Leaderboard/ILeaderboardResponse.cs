using Lib.Core.Data;
using Lib.Engine.GameData;

namespace Game.Leaderboard
{
	/// <summary>
	/// Flexible interface representing a pseudo table of all the requested rows and possible data held within them.
	/// </summary>
	public interface ILeaderboardResponse
	{
		/// <summary>
		/// NumRows counts the rows held locally. TotalNumRows is the server's count for the query,
		/// so NumRows can be smaller when only a page has been loaded.
		/// </summary>
		int NumRows { get; }
		string OriginalQuery { get; set; }
		int TotalNumRows { get; set; }	  // total number of rows that match the query on the server

		// add a set of new rows
		void Load(int offset, string[] rows);
		// convert a specified row to appropriate player context properties so user can binding things as if 
		// api request had returned keys for all the query attributes
		void WriteToContext(int index, Lib.Engine.GameData.Context context);
		void WriteAllToContext(Lib.Engine.GameData.Context context);

		// get the row information for some index (from binding - so index is always relative to local sub table)
		int GetRowIndex(int index);
		int FindUser(string userid);

		int GetGlobalIndex(int index);
		int GetRank(int index);
		ILeaderboardRow GetRow(int index);
	}
}
