// Stands in for the Unity engine: UnityEngine.PlayerPrefs, kept in a JSON file
// (Application.persistentDataPath/PlayerPrefs.json), written by Save and when the game shuts down.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace UnityEngine
{
	public class PlayerPrefs
	{
		private const string kFileName = "PlayerPrefs.json";
		/// <summary>
		/// This lock lets any thread call the stub, whereas Unity allows PlayerPrefs calls only on
		/// the main thread.
		/// </summary>
		private static readonly object sLock = new object();
		private static Dictionary<string, object> sValues;
		private static string sLoadedFrom;

		private static Dictionary<string, object> Values
		{
			get
			{
				// Unlike Unity, which keeps PlayerPrefs in the registry or a plist, the stub uses
				// a file under persistentDataPath and reloads it whenever that path changes.
				string path = Path.Combine(Application.persistentDataPath, kFileName);
				if (sValues == null || sLoadedFrom != path)
				{
					sValues = Load(path);
					sLoadedFrom = path;
				}
				return sValues;
			}
		}

		private static Dictionary<string, object> Load(string path)
		{
			Dictionary<string, object> values = new Dictionary<string, object>();
			if (!File.Exists(path)) return values;
			try
			{
				using (JsonDocument doc = JsonDocument.Parse(File.ReadAllText(path)))
				{
					foreach (JsonProperty p in doc.RootElement.EnumerateObject())
					{
						if (p.Value.ValueKind == JsonValueKind.Number) values[p.Name] = p.Value.GetInt32();
						else if (p.Value.ValueKind == JsonValueKind.String) values[p.Name] = p.Value.GetString();
					}
				}
			}
			catch (Exception e)
			{
				Debug.LogWarning("PlayerPrefs: could not read " + path + ": " + e.Message);
			}
			return values;
		}

		public static bool HasKey(string key)
		{
			lock (sLock) return Values.ContainsKey(key);
		}

		public static void DeleteKey(string key)
		{
			lock (sLock) Values.Remove(key);
		}

		public static void SetString(string key, string value)
		{
			lock (sLock) Values[key] = value ?? string.Empty;
		}

		public static string GetString(string key) { return GetString(key, string.Empty); }

		/// <summary>The stored string, or defaultValue when the key is missing or holds an int.</summary>
		public static string GetString(string key, string defaultValue)
		{
			lock (sLock)
			{
				object value;
				return Values.TryGetValue(key, out value) && value is string ? (string)value : defaultValue;
			}
		}

		public static void SetInt(string key, int value)
		{
			lock (sLock) Values[key] = value;
		}

		public static int GetInt(string key) { return GetInt(key, 0); }

		public static int GetInt(string key, int defaultValue)
		{
			lock (sLock)
			{
				object value;
				return Values.TryGetValue(key, out value) && value is int ? (int)value : defaultValue;
			}
		}

		/// <summary>Writes every value to the file.</summary>
		public static void Save()
		{
			lock (sLock)
			{
				if (sValues == null) return;
				Directory.CreateDirectory(Path.GetDirectoryName(sLoadedFrom));
				using (MemoryStream stream = new MemoryStream())
				{
					using (Utf8JsonWriter writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true }))
					{
						writer.WriteStartObject();
						foreach (KeyValuePair<string, object> pair in sValues)
						{
							if (pair.Value is int) writer.WriteNumber(pair.Key, (int)pair.Value);
							else writer.WriteString(pair.Key, (string)pair.Value);
						}
						writer.WriteEndObject();
					}
					File.WriteAllBytes(sLoadedFrom, stream.ToArray());
				}
			}
		}
	}
}
