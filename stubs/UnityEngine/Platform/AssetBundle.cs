// Stands in for the Unity engine: asset bundles and their download cache. Bundles are the engine's
// own binary format, which isn't read here: no file or download yields one. Caching remembers which
// URL versions LoadFromCacheOrDownload fetched.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace UnityEngine
{
	public class AssetBundle : Object
	{
		private readonly Dictionary<string, Object> mAssets = new Dictionary<string, Object>();

		private AssetBundle()
		{
		}

		/// <summary>Null: engine bundle files can't be read here.</summary>
		public static AssetBundle LoadFromFile(string path)
		{
			Debug.LogWarning("AssetBundle.LoadFromFile: engine bundles can't be read here: " + path);
			return null;
		}

		public string[] GetAllAssetNames() { return new List<string>(mAssets.Keys).ToArray(); }

		public Object[] LoadAllAssets() { return new List<Object>(mAssets.Values).ToArray(); }

		public Object LoadAsset(string name)
		{
			Object asset;
			return mAssets.TryGetValue(name, out asset) ? asset : null;
		}

		public T LoadAsset<T>(string name) where T : Object { return LoadAsset(name) as T; }

		public void Unload(bool unloadAllLoadedObjects)
		{
			if (unloadAllLoadedObjects)
			{
				foreach (Object asset in mAssets.Values) DestroyImmediate(asset);
			}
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
