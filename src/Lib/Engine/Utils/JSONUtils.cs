/*
 * Wraps Newtonsoft.Json: DeserialiseStr and Deserialise read JSON from a string or a byte array
 * through stream-based readers, and Serialize writes an object back to a string. Parse failures
 * are logged locally with the raw text and the call stack, reported remotely with the target type
 * and exception, and then rethrown, so callers still see the error. GetValueAsInt reads integers
 * from loosely typed dictionaries.
 */
using System;
using Lib.Core.Data;
using Lib.Core.Logging;
using Newtonsoft.Json;
using System.Text;
using Lib.Core.Utils;
using System.Collections.Generic;

namespace Lib.Engine.Utils
{
	public static class JSONUtils
	{
		private static Logger log = Lib.Core.Logging.Log.GetLoggerForClass(typeof (JSONUtils));

		public static T DeserialiseStr<T>( string jsonStr )
		{
			try {
				// The string is turned into UTF-8 bytes so it goes through the same stream-reader
				// path as Deserialise.
				using( var stream = new System.IO.MemoryStream( Encoding.UTF8.GetBytes( jsonStr ) ) ) {
					using( var sr = new NewStreamReader( stream ) ) {
						using( var reader = new NewJsonTextReader( sr ) ) {
							var serializer = new JsonSerializer();
							return serializer.Deserialize<T>( reader );
						}
					}
				}
			} catch (Exception e){
				log.Error("Failed parsing json string: ", jsonStr, "\n\nCallstack: \n", System.Environment.StackTrace);
				log.Remote("CRITICAL.JSONUtils.DeserialiseStr", "Failed parsing json string (see log for more info). Type: ", typeof(T).FullName, ". Exception: ", e);
				throw e;
			}
		}

		public static T Deserialise<T>( byte[] jsonBytes, string errorMsg )
		{
			try {
				using( var stream = new System.IO.MemoryStream( jsonBytes ) ) {
					using( var sr = new NewStreamReader( stream ) ) {
						using( var reader = new NewJsonTextReader( sr ) ) {
							var serializer = new JsonSerializer();
							return serializer.Deserialize<T>( reader );
						}
					}
				}
			} catch (Exception e){
				log.Error( "Failed parsing json data. Debug Message: ", errorMsg );
				// The raw bytes are re-read in their own try block so that a failure while logging
				// the text cannot replace the original exception that is rethrown below.
				try{
					using (System.IO.MemoryStream stream = new System.IO.MemoryStream(jsonBytes)){
						using (System.IO.TextReader reader = new System.IO.StreamReader(stream)){
							log.Error("Failed parsing json string: ", reader.ReadToEnd(), "\n\nCallstack: \n", System.Environment.StackTrace);
						}
					}
				} catch (Exception e2){
					log.Error("Failed parsing bad json data. Text reader exception: ", e2);
				}
				log.Remote("CRITICAL.JSONUtils.Deserialise", "Failed parsing json binary data (see log for more info). Type: ", typeof(T).FullName, ". Exception: ", e);
				throw e;
			}
		}

		public static string Serialize(object data, bool prettyPrint = false)
		{
			using (System.IO.MemoryStream stream = new System.IO.MemoryStream()){
				using (System.IO.TextWriter writer = new System.IO.StreamWriter(stream)){
					using (JsonTextWriter textWriter = new JsonTextWriter(writer)){
						if (prettyPrint){
							textWriter.Formatting = Formatting.Indented;
						}
						JsonSerializer serializer = new JsonSerializer();
						serializer.Serialize(textWriter, data);
						// Flushing pushes buffered text into the stream before it is rewound and
						// read back; without it the output could be empty or cut short.
						textWriter.Flush();
						stream.Position = 0;
						using (System.IO.TextReader reader = new System.IO.StreamReader(stream)){
							return reader.ReadToEnd();
						}
					}
				}
			}
		}

		public static int GetValueAsInt( this Dictionary<string, object> self, string key, int defaultVal )
		{
			object valueObj;
			if ( self.TryGetValue( key, out valueObj ) && valueObj != null ) {
				// Any value type is accepted through its string form: a boxed long 42 gives "42"
				// and then 42, " 7 " gives 7, while 3.5 or a missing or null entry gives
				// defaultVal.
				string valStr = valueObj.ToString().Trim();
				int result;
				if( int.TryParse( valStr, out result ) ) {
					return result;
				}
			}
			return defaultVal;
		}
	}
}
