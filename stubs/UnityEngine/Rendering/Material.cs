// Stands in for the Unity engine: materials and shaders. Nothing is drawn; a material keeps its
// shader, textures and property values so they read back as set.
using System.Collections.Generic;

namespace UnityEngine
{
	public sealed class Shader : Object
	{
		private static readonly Dictionary<string, Shader> sShaders = new Dictionary<string, Shader>();
		private static readonly HashSet<string> sGlobalKeywords = new HashSet<string>();

		private Shader(string name)
		{
			this.name = name;
		}

		/// <summary>The shader of that name (one object per name; no shader code exists here).</summary>
		public static Shader Find(string name)
		{
			if (string.IsNullOrEmpty(name)) return null;
			lock (sShaders)
			{
				Shader shader;
				// Any nonempty name yields a shader in this stub, which is made on first request
				// and kept for later calls. Unity's Shader.Find returns null for a name that
				// matches no shader.
				if (!sShaders.TryGetValue(name, out shader) || shader == null)
				{
					shader = new Shader(name);
					sShaders[name] = shader;
				}
				return shader;
			}
		}

		public static int globalMaximumLOD { get; set; } = int.MaxValue;

		public static void EnableKeyword(string keyword) { sGlobalKeywords.Add(keyword); }
	}

	public class Material : Object
	{
		private Dictionary<string, object> mProperties = new Dictionary<string, object>();
		private HashSet<string> mKeywords = new HashSet<string>();
		private Dictionary<string, string> mTags = new Dictionary<string, string>();

		public Material(Shader shader)
		{
			this.shader = shader;
		}

		public Material(Material source)
		{
			shader = source.shader;
			name = source.name;
			renderQueue = source.renderQueue;
			mProperties = new Dictionary<string, object>(source.mProperties);
			mKeywords = new HashSet<string>(source.mKeywords);
			mTags = new Dictionary<string, string>(source.mTags);
		}

		public Shader shader { get; set; }

		public int renderQueue { get; set; } = 2000;

		public Texture mainTexture
		{
			get { return GetTexture("_MainTex"); }
			set { SetTexture("_MainTex", value); }
		}

		public Color color
		{
			get { return GetColor("_Color"); }
			set { SetColor("_Color", value); }
		}

		public void SetFloat(string name, float value) { mProperties[name] = value; }
		public void SetInt(string name, int value) { mProperties[name] = (float)value; }
		public void SetColor(string name, Color value) { mProperties[name] = value; }
		private Color GetColor(string name) { object v; return mProperties.TryGetValue(name, out v) && v is Color ? (Color)v : Color.white; }
		public void SetVector(string name, Vector4 value) { mProperties[name] = value; }
		public void SetMatrix(string name, Matrix4x4 value) { mProperties[name] = value; }
		public void SetTexture(string name, Texture value) { mProperties[name] = value; }
		private Texture GetTexture(string name) { object v; return mProperties.TryGetValue(name, out v) ? v as Texture : null; }
		public void SetTextureOffset(string name, Vector2 value) { mProperties[name + "_ST_Offset"] = value; }

		public void EnableKeyword(string keyword) { mKeywords.Add(keyword); }

		/// <summary>The shader tag's value (shaders carry no tags here, so the default).</summary>
		public string GetTag(string tag, bool searchFallbacks) { return GetTag(tag, searchFallbacks, string.Empty); }

		public string GetTag(string tag, bool searchFallbacks, string defaultValue)
		{
			string value;
			return mTags.TryGetValue(tag, out value) ? value : defaultValue;
		}

		/// <summary>Activates the pass for GL drawing; nothing is drawn.</summary>
		public bool SetPass(int pass) { return true; }

		internal override Object CloneObject()
		{
			Material copy = new Material(this);
			copy.name = name + "(Clone)";
			return copy;
		}
	}
}
