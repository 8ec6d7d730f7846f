using System.Collections.Generic;
using Game.Data;

namespace Game.Data.GameState
{
	/// <summary>
	///  Override used to allow custom parsing of state tables without adding special-case code to StateRestorer
	/// </summary>
	internal interface IParseCustom
	{
		/// <summary>
		/// Receives the raw table data together with a map of named value transforms.
		/// </summary>
		void CustomParse(Dictionary<string, object> data, Dictionary<string, System.Func<object, object>> modifiers);
	}
}
