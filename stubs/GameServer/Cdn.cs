// Stands in for the game's CDN, which can't be had here: the bundles that the client's DataManager
// asks for at the start, in the Unity stand-in's bundle form (a zip whose entries are the bundle's
// assets). They are the two manifests, an empty preload bundle, the config pack with the configs
// that the start loads from it (the client settings, none known; the profanity filters, no patterns),
// and the game-state pack of a new player, one entry per language.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using Game;
using Lib.Core.Data;
using Lib.Engine.GameData;

namespace GameServer
{
	internal sealed class Cdn
	{
		/// <summary>The config that ClientSettingsManager loads from the config pack (Game.PostInit).</summary>
		private const string CLIENT_SETTINGS_CONFIG = "config/load/SavedSettingsCfg.txt";
		/// <summary>The config that ProfanityFilter loads from the config pack (Game.PreInit).</summary>
		private const string PROFANITY_CONFIG = "config/load/ProfanityCfg.txt";
		/// <summary>
		/// Each filter that ProfanityFilter.OnProfanityDataLoaded sets up, with no patterns of its own,
		/// so every filter is set.
		/// </summary>
		private const string PROFANITY_FILTERS = "{\"Filters\":[],\"BadAllianceBaseNameFilter\":[],\"BadBaseFleetName\":[],\"CharacterInputFilter\":[]," +
		                                         "\"BadAllianceName\":[],\"AllianceNameInputFilter\":[],\"BadAllianceTag\":[],\"AllianceTagInputFilter\":[],\"AllianceDescInputFilter\":[]}";
		private const string CONFIG_PACK = "config";
		private const string OLD_MANIFEST = "manifest.unity3d";
		private const string PRELOAD_BUNDLE = "preload.unity3d";
		private const string CONFIG_BUNDLE = "config.unity3d";
		private const string GAME_STATE_BUNDLE = "gamestate.unity3d";

		private readonly Dictionary<string, byte[]> mBundles = new Dictionary<string, byte[]>();

		public Cdn()
		{
			// The pack addresses as the client's DataManager forms them.
			DataManager names = new DataManager();
			StringBuilder manifest = new StringBuilder();

			// The old manifest's records (DataManager.ProcessManifest): none.
			mBundles[OLD_MANIFEST] = Bundle(("manifest.bytes", new byte[0]));

			Add(manifest, PRELOAD_BUNDLE, Bundle(), PRELOAD_BUNDLE);

			string configPack = names.GetDescriptorPackUrl(CONFIG_PACK);
			byte[] configs = DescriptorPack((CLIENT_SETTINGS_CONFIG, Encoding.UTF8.GetBytes("[]")), (PROFANITY_CONFIG, Encoding.UTF8.GetBytes(PROFANITY_FILTERS)));
			Add(manifest, CONFIG_BUNDLE, Bundle((configPack, configs)), configPack);

			List<(string, byte[])> gameStates = new List<(string, byte[])>();
			byte[] gameState = NewGameState();
			foreach (string language in Config.AllLanguageList)
			{
				gameStates.Add((names.GetDescriptorPackUrl(DataManager.GAME_STATE_PACK_FILENAME + "_" + language), gameState));
			}
			(string, byte[])[] entries = gameStates.ToArray();
			Add(manifest, GAME_STATE_BUNDLE, Bundle(entries), Array.ConvertAll(entries, e => e.Item1));

			// The new manifest: one text asset of lines "key,url,urlWithPrefix,hash" (BundleManifest).
			mBundles[BundleManifest.ManifestFileName] = Bundle(("manifest_new.txt", Encoding.UTF8.GetBytes(manifest.ToString())));
		}

		/// <summary>
		/// The bundle a CDN address asks for: DataManager asks for "&lt;folder&gt;_&lt;bundle&gt;"; null for
		/// any other.
		/// </summary>
		public byte[] Find(string path)
		{
			foreach (KeyValuePair<string, byte[]> bundle in mBundles)
			{
				if (path.EndsWith("_" + bundle.Key, StringComparison.Ordinal))
				{
					return bundle.Value;
				}
			}
			return null;
		}

		/// <summary>Serves the bundle and lists each of its assets in the new manifest, with the bundle's hash.</summary>
		private void Add(StringBuilder manifest, string name, byte[] bundle, params string[] assets)
		{
			mBundles[name] = bundle;
			string hash = Convert.ToHexString(MD5.HashData(bundle)).ToLowerInvariant();
			foreach (string asset in assets)
			{
				manifest.Append(asset).Append(',').Append(name).Append(',').Append(name).Append(',').Append(hash).Append('\n');
			}
		}

		private static byte[] Bundle(params (string name, byte[] bytes)[] assets)
		{
			using (MemoryStream output = new MemoryStream())
			{
				using (ZipArchive zip = new ZipArchive(output, ZipArchiveMode.Create, true))
				{
					foreach ((string name, byte[] bytes) in assets)
					{
						using (Stream entry = zip.CreateEntry(name).Open())
						{
							entry.Write(bytes, 0, bytes.Length);
						}
					}
				}
				return output.ToArray();
			}
		}

		/// <summary>
		/// A descriptor pack of the files as DataManager reads it: magic, version, the index of
		/// urls and offsets, then at each offset an error flag and the file's bytes (Reader's form).
		/// </summary>
		private static byte[] DescriptorPack(params (string url, byte[] file)[] files)
		{
			using (MemoryStream output = new MemoryStream())
			{
				using (BinaryWriter writer = new BinaryWriter(output, Encoding.UTF8, true))
				{
					writer.Write(DataManager.PACK_HEADER_MAGIC);
					writer.Write(DataManager.PACK_VERSION_NUMBER);
					writer.Write(files.Length);
					int offset = 0;
					foreach ((string url, byte[] file) in files)
					{
						writer.Write(url);
						writer.Write(offset);
						offset += sizeof(bool) + sizeof(int) + file.Length;
					}
					foreach ((string url, byte[] file) in files)
					{
						writer.Write(false);
						writer.Write(file.Length);
						writer.Write(file);
					}
				}
				return output.ToArray();
			}
		}

		/// <summary>
		/// A new player's game state in the form GameState.Serialize reads it through
		/// Lib.Core.Serialization.Reader: no A/B overrides, empty object lists and lookups, empty
		/// object, string and int context tables, and an empty root context map.
		/// </summary>
		private static byte[] NewGameState()
		{
			using (MemoryStream output = new MemoryStream())
			{
				using (BinaryWriter writer = new BinaryWriter(output, Encoding.UTF8, true))
				{
					// GameState's A/B overrides, 15 object lists and 2 lookups; ObjectContext's 4
					// tables, StringsContext's strings, IntContext's 2 tables: each a count of 0.
					for (int i = 0; i < 1 + 15 + 2 + 4 + 1 + 2; i++)
					{
						writer.Write(0);
					}
					// The root context: its type name as a present string, then its map, empty.
					writer.Write(true);
					writer.Write(typeof(ContextMap).FullName);
					writer.Write(0);
				}
				return output.ToArray();
			}
		}
	}
}
