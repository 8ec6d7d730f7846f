/*
 * Removes everything from the last dot onward; a string with no dot comes back unchanged.
 */
namespace Lib.Core.Utils
{
	using System;
	public static class MiscUtils
	{
		public static string StripExtension( string url )
		{
			string stripped = url;
			int extensionIdx = stripped.LastIndexOf('.');
			if( extensionIdx >= 0 )
				stripped = stripped.Substring( 0, extensionIdx );
			return stripped;
		}
	}
}
