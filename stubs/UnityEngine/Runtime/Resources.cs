// Stands in for the Unity engine: UnityEngine.Resources, loading from a folder of this machine
// (EngineLoop.ResourcesPath). Text files become TextAssets; images, sounds and materials become blank
// placeholders; a .prefab file names a settings component and its fields (see PrefabFile) and becomes
// a prefab holding it. The engine's own prefabs (views, models), scenes and other engine assets don't
// exist here, so those loads return null.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
	public class Resources
	{
		private static readonly Dictionary<string, Object> sLoaded = new Dictionary<string, Object>();

		public static Object Load(string path) { return Load(path, typeof(Object)); }

		/// <summary>The asset at path (a path under the resources folder, without extension) of the given type, or null.</summary>
		public static Object Load(string path, Type systemTypeInstance)
		{
			if (string.IsNullOrEmpty(path)) return null;
			string file = FindFile(EngineLoop.ResourcesPath, path.Replace('\\', '/'));
			if (file == null) return null;
			Type type = systemTypeInstance ?? typeof(Object);
			Object asset;
			if (!sLoaded.TryGetValue(file, out asset) || asset == null)
			{
				asset = LoadFile(file);
				if (asset != null) sLoaded[file] = asset;
			}
			return asset != null && type.IsInstanceOfType(asset) ? asset : null;
		}

		private static Object LoadFile(string file)
		{
			string name = Path.GetFileNameWithoutExtension(file);
			Object asset = null;
			switch (Path.GetExtension(file).ToLowerInvariant())
			{
				case ".txt": case ".json": case ".bytes": case ".xml": case ".csv": case ".html": case ".htm": case ".yaml": case ".fnt":
					asset = new TextAsset(File.ReadAllBytes(file));
					break;
				case ".prefab":
					asset = PrefabFile.Load(file);
					break;
				default:
					asset = Placeholder(Path.GetExtension(file), File.ReadAllBytes(file));
					break;
			}
			if (asset != null) asset.name = name;
			return asset;
		}

		/// <summary>A blank texture, sound or material (with a shader that draws nothing) for an image, sound or material file's extension; null for any other.</summary>
		internal static Object Placeholder(string extension, byte[] bytes)
		{
			switch (extension.ToLowerInvariant())
			{
				case ".png": case ".jpg": case ".jpeg": case ".tga": case ".gif": case ".psd": case ".bmp":
					return Texture2D.Placeholder(bytes);
				case ".wav": case ".ogg": case ".mp3":
					return AudioClip.FromFile(bytes);
				case ".mat":
					return new Material(Shader.Find("Blank"));
			}
			return null;
		}

		/// <summary>Finds root/path.* (any extension), matching names without regard to case.</summary>
		private static string FindFile(string root, string path)
		{
			string dir = root;
			string[] parts = path.Trim('/').Split('/');
			for (int i = 0; i < parts.Length - 1; i++)
			{
				dir = FindEntry(Directory.Exists(dir) ? Directory.GetDirectories(dir) : null, parts[i], false);
				if (dir == null) return null;
			}
			return Directory.Exists(dir) ? FindEntry(Directory.GetFiles(dir), parts[parts.Length - 1], true) : null;
		}

		private static string FindEntry(string[] entries, string name, bool withoutExtension)
		{
			if (entries == null) return null;
			string match = null;
			foreach (string entry in entries)
			{
				string entryName = withoutExtension ? Path.GetFileNameWithoutExtension(entry) : Path.GetFileName(entry);
				if (entryName == name) return entry;
				if (match == null && string.Equals(entryName, name, StringComparison.OrdinalIgnoreCase)) match = entry;
			}
			return match;
		}

		/// <summary>Forgets the loaded assets, so the next Load reads the file again.</summary>
		public static void UnloadUnusedAssets()
		{
			sLoaded.Clear();
		}

		/// <summary>Every live object of the type: the scene's GameObjects and components, and the loaded assets.</summary>
		public static Object[] FindObjectsOfTypeAll(Type type)
		{
			List<Object> found = new List<Object>();
			foreach (GameObject go in GameObject.All)
			{
				if (type.IsInstanceOfType(go)) found.Add(go);
				foreach (Component c in go.Components)
				{
					if (type.IsInstanceOfType(c)) found.Add(c);
				}
			}
			foreach (Object asset in sLoaded.Values)
			{
				if (asset != null && type.IsInstanceOfType(asset) && !found.Contains(asset)) found.Add(asset);
			}
			return found.ToArray();
		}
	}

	public class TextAsset : Object
	{
		private readonly byte[] mBytes;

		internal TextAsset(byte[] bytes)
		{
			mBytes = bytes;
		}

		public byte[] bytes { get { return mBytes; } }

		public string text { get { return System.Text.Encoding.UTF8.GetString(mBytes); } }

		public override string ToString() { return text; }
	}
}
