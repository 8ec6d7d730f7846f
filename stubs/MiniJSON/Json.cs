// Stands in for MiniJSON: JSON text to and from plain objects. Objects become
// Dictionary<string, object>, arrays List<object>, whole numbers long, other numbers double.
// Reading hands on to Newtonsoft.Json's reader.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Newtonsoft.Json;

namespace MiniJSON
{
	public static class Json
	{
		/// <summary>The value the JSON text stands for; null when the text is empty or not JSON.</summary>
		public static object Deserialize(string json)
		{
			if (string.IsNullOrEmpty(json)) return null;
			try
			{
				using (JsonTextReader reader = new JsonTextReader(new StringReader(json)))
				{
					reader.DateParseHandling = DateParseHandling.None;
					reader.FloatParseHandling = FloatParseHandling.Double;
					if (!reader.Read()) return null;
					object value = ReadValue(reader);
					// Anything but whitespace after the value makes the text invalid.
					if (reader.Read()) return null;
					// Trailing text beyond whitespace gives null here, while MiniJSON itself
					// returns the first value and ignores what follows it.
					return value;
				}
			}
			catch (JsonException)
			{
				return null;
			}
		}

		private static object ReadValue(JsonTextReader reader)
		{
			switch (reader.TokenType)
			{
				case JsonToken.StartObject:
					Dictionary<string, object> obj = new Dictionary<string, object>();
					while (reader.Read() && reader.TokenType != JsonToken.EndObject)
					{
						string key = (string)reader.Value;
						if (!reader.Read()) throw new JsonReaderException("Unexpected end of object");
						obj[key] = ReadValue(reader);
					}
					return obj;
				case JsonToken.StartArray:
					List<object> list = new List<object>();
					while (reader.Read() && reader.TokenType != JsonToken.EndArray) list.Add(ReadValue(reader));
					return list;
				case JsonToken.Integer:
					if (reader.Value is long) return reader.Value;
					return Convert.ToDouble(reader.Value, CultureInfo.InvariantCulture);
				case JsonToken.Float:
					return Convert.ToDouble(reader.Value, CultureInfo.InvariantCulture);
				case JsonToken.String:
				case JsonToken.Boolean:
					return reader.Value;
				case JsonToken.Null:
				case JsonToken.Undefined:
					return null;
				// This stub skips comments between tokens, which MiniJSON itself does not read.
				case JsonToken.Comment:
					reader.Read();
					return ReadValue(reader);
			}
			throw new JsonReaderException("Unexpected token " + reader.TokenType);
		}

		/// <summary>JSON text for a dictionary, list, string, number, bool or null; other values are written as their text.</summary>
		public static string Serialize(object obj)
		{
			StringBuilder sb = new StringBuilder();
			WriteValue(sb, obj);
			return sb.ToString();
		}

		private static void WriteValue(StringBuilder sb, object value)
		{
			if (value == null)
			{
				sb.Append("null");
			}
			else if (value is string || value is char)
			{
				sb.Append(JsonConvert.ToString(value.ToString()));
			}
			else if (value is bool)
			{
				sb.Append((bool)value ? "true" : "false");
			}
			else if (value is IDictionary)
			{
				IDictionary dict = (IDictionary)value;
				sb.Append('{');
				bool first = true;
				foreach (DictionaryEntry entry in dict)
				{
					if (!first) sb.Append(',');
					first = false;
					sb.Append(JsonConvert.ToString(entry.Key.ToString()));
					sb.Append(':');
					WriteValue(sb, entry.Value);
				}
				sb.Append('}');
			}
			else if (value is IEnumerable)
			{
				sb.Append('[');
				bool first = true;
				foreach (object item in (IEnumerable)value)
				{
					if (!first) sb.Append(',');
					first = false;
					WriteValue(sb, item);
				}
				sb.Append(']');
			}
			else if (value is float || value is double || value is decimal)
			{
				double d = Convert.ToDouble(value, CultureInfo.InvariantCulture);
				sb.Append(value is decimal ? ((decimal)value).ToString(CultureInfo.InvariantCulture) : d.ToString("R", CultureInfo.InvariantCulture));
			}
			else if (value is sbyte || value is byte || value is short || value is ushort || value is int || value is uint || value is long || value is ulong)
			{
				sb.Append(Convert.ToString(value, CultureInfo.InvariantCulture));
			}
			else
			{
				sb.Append(JsonConvert.ToString(value.ToString()));
			}
		}
	}
}
