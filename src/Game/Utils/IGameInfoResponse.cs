using System.Collections;
using System.Collections.Generic;
using Lib.Engine.GameData;
using Lib.Core.Logging;
using Lib.Engine.Event;
using UnityEngine;

namespace Game.Utils
{
	public interface IGameInfoResponse
	{
		string QueryId { get; set; }
		string OriginalQuery { get; set; }
		/// <summary>
		/// A query may be answered in several pieces. Wait for the piece with LastPart set before
		/// treating the data as complete.
		/// </summary>
		bool LastPart { get; set; }		// indicate if this is the last piece from this query
		string InvalidIds { get; set; }
		IEnumerable<string> PlayerIds { get; }

		// add a set of new rows
		void Load(string[] tokens);

		// convert a prarticular player index to fields in a provided context
		bool WriteToContext(string playerId, Context context);

		// convert all rows to individual contexts
		void WriteAllToContext(Context context);
		void WriteAllToContextList(ContextList context);

		object GetFieldForPlayer(string playerId, string field, object defaultValue);

		Dictionary<string, object> GetPlayerData(string playerId);

		/// <summary>
		/// Player lookups take the player id string, not a row index.
		/// </summary>
		IPlayerGameInfo GetPlayerInfo(string playerId);
	}
}
