/*
 * Converts text to and from Base64 through UTF-8. UTF8IfAt treats a string starting with '@' as
 * Base64 and decodes the rest, returning anything else, including null or empty, unchanged.
 */
using System;
using System.Text;

namespace Lib.Engine.Utils {

	public static class Encode {

		public static string base64( string s8 ) {
			return base64( Encoding.UTF8.GetBytes( s8 ) );
		}
		public static string base64( byte[] b ) {
			return Convert.ToBase64String( b );
		}

		public static string UTF8( string s64 ) {
			return UTF8( Convert.FromBase64String( s64 ) );
		}
		public static string UTF8( byte[] b ) {
			return Encoding.UTF8.GetString( b );
		}

		public static string UTF8IfAt( string s ) {
			if( !string.IsNullOrEmpty( s ) && s[0] == '@' )
				return UTF8( s.Substring( 1 ) );
			return s;
		}
	}
}
