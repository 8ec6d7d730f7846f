// Stands in for the Unity engine: asset bundles and their download cache. The engine's own bundle
// format isn't read here; a bundle is a zip archive whose entries are its assets, in entry order.
// An entry with a texture or sound extension that Resources knows loads as that placeholder, any
// other as a TextAsset of its bytes; each is named after its file name without extension. Bytes or
// a file that aren't a zip give no bundle, as the engine gives none for what isn't a bundle.
// Caching remembers which URL versions LoadFromCacheOrDownload fetched.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
	public class AssetBundle : Object
	{
		// The entries' full names, lower-cased, and their assets, in entry order.
		private readonly List<string> mNames = new List<string>();
		private readonly List<Object> mAssets = new List<Object>();

		private AssetBundle()
		{
		}

		/// <summary>The bundle in the zip file at path, or null if there is none.</summary>
		public static AssetBundle LoadFromFile(string path)
		{
			if (!File.Exists(path))
			{
				Debug.LogError("AssetBundle.LoadFromFile: no such file: " + path);
				return null;
			}
			return FromBytes(File.ReadAllBytes(path), Path.GetFileName(path));
		}

		/// <summary>The bundle that the bytes hold as a zip archive, or null if they aren't one.</summary>
		internal static AssetBundle FromBytes(byte[] bytes, string name)
		{
			AssetBundle bundle = new AssetBundle();
			bundle.name = name;
			try
			{
				using (ZipArchive zip = new ZipArchive(new MemoryStream(bytes), ZipArchiveMode.Read))
				{
					foreach (ZipArchiveEntry entry in zip.Entries)
					{
						if (entry.Name.Length == 0) continue;
						MemoryStream data = new MemoryStream();
						using (Stream stream = entry.Open()) stream.CopyTo(data);
						Object asset = Resources.Placeholder(Path.GetExtension(entry.Name), data.ToArray()) ?? new TextAsset(data.ToArray());
						asset.name = Path.GetFileNameWithoutExtension(entry.Name);
						bundle.mNames.Add(entry.FullName.ToLowerInvariant());
						bundle.mAssets.Add(asset);
					}
				}
			}
			catch (InvalidDataException)
			{
				return null;
			}
			return bundle;
		}

		public string[] GetAllAssetNames() { return mNames.ToArray(); }

		public Object[] LoadAllAssets() { return mAssets.ToArray(); }

		/// <summary>The asset whose full name, or else whose file name without extension, is name (ignoring case).</summary>
		public Object LoadAsset(string name)
		{
			int index = mNames.FindIndex(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));
			if (index < 0) index = mNames.FindIndex(n => string.Equals(Path.GetFileNameWithoutExtension(n), name, StringComparison.OrdinalIgnoreCase));
			return index >= 0 ? mAssets[index] : null;
		}

		public T LoadAsset<T>(string name) where T : Object { return LoadAsset(name) as T; }

		public void Unload(bool unloadAllLoadedObjects)
		{
			if (unloadAllLoadedObjects)
			{
				foreach (Object asset in mAssets) DestroyImmediate(asset);
			}
			mNames.Clear();
			mAssets.Clear();
		}
	}

	public struct Hash128 : IEquatable<Hash128>
	{
		private readonly ulong mHigh;
		private readonly ulong mLow;

		private Hash128(ulong high, ulong low)
		{
			mHigh = high;
			mLow = low;
		}

		/// <summary>Reads up to 32 hex digits; anything else gives the zero hash.</summary>
		public static Hash128 Parse(string hashString)
		{
			string s = (hashString ?? string.Empty).Trim().PadRight(32, '0');
			ulong high, low;
			if (s.Length == 32 && ulong.TryParse(s.Substring(0, 16), NumberStyles.HexNumber, null, out high) && ulong.TryParse(s.Substring(16), NumberStyles.HexNumber, null, out low))
			{
				return new Hash128(high, low);
			}
			return new Hash128();
		}

		public override string ToString() { return mHigh.ToString("x16") + mLow.ToString("x16"); }

		public bool Equals(Hash128 other) { return mHigh == other.mHigh && mLow == other.mLow; }
		public override bool Equals(object obj) { return obj is Hash128 && Equals((Hash128)obj); }
		public override int GetHashCode() { return mHigh.GetHashCode() ^ mLow.GetHashCode(); }
	}

	public sealed class Caching
	{
		private static readonly Dictionary<string, KeyValuePair<string, long>> sCached = new Dictionary<string, KeyValuePair<string, long>>();

		internal static void Remember(string url, string version, long size)
		{
			lock (sCached) sCached[url] = new KeyValuePair<string, long>(version, size);
		}

		public static bool IsVersionCached(string url, Hash128 hash) { return IsCached(url, hash.ToString()); }

		public static bool IsVersionCached(string url, int version) { return IsCached(url, version.ToString()); }

		private static bool IsCached(string url, string version)
		{
			KeyValuePair<string, long> entry;
			lock (sCached) return sCached.TryGetValue(url, out entry) && entry.Key == version;
		}

		public static long spaceOccupied
		{
			get
			{
				long total = 0;
				lock (sCached)
				{
					foreach (KeyValuePair<string, long> entry in sCached.Values) total += entry.Value;
				}
				return total;
			}
		}

		public static bool CleanCache()
		{
			lock (sCached) sCached.Clear();
			return true;
		}
	}
}
