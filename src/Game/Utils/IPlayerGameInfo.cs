using System.Collections.Generic;
using Lib.Engine.GameData;
using Lib.Core.Logging;

namespace Game.Utils
{
	public interface IPlayerGameInfo
	{
		string Id { get; set; }

		bool Valid { get; set; }

		/// <summary>
		/// Data maps field names to boxed values, so readers must cast each value to its expected
		/// type.
		/// </summary>
		Dictionary<string, object> Data { get; set; }

		// add a map of new values
		void Load(string id, object data);

		// not sure why this is neccesary - but downstream methods are written partly in terms of other context code and
		// so it is easiest to do this here than re-write for a different data format
		void WriteDefaultsToContext(Context context);

		// convert values to a context usable by the Props/GUI system
		void WriteToContext(Context context);

		object GetValueOrElse(string field, object defaultValue);
	}
}
