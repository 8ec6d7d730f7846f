using System.IO;
using System.Text;

namespace Lib.Core.Data
{
	/// <summary>
	/// Reads text from a stream as UTF-8, or in the encoding its byte order mark names.
	/// </summary>
	public class NewStreamReader : StreamReader
	{
		public NewStreamReader(Stream stream) : base(stream, Encoding.UTF8, true)
		{
		}
	}
}
