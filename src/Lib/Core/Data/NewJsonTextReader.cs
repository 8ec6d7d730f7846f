using System.IO;
using Newtonsoft.Json;

namespace Lib.Core.Data
{
	/// <summary>
	/// The streaming JSON token reader used for the game's data files, over any text reader.
	/// </summary>
	public class NewJsonTextReader : JsonTextReader
	{
		public NewJsonTextReader(TextReader reader) : base(reader)
		{
		}
	}
}
