// Stands in for the Unity engine: low-level drawing (GL, Graphics, Gizmos), lights and quality
// settings. Nothing is drawn; settings are kept, and GL keeps its matrix stack balanced.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
	public sealed class GL
	{
		public const int TRIANGLES = 4;
		public const int LINES = 1;

		private static int sMatrixDepth;
		private static int sMode = -1;

		public static bool invertCulling { get; set; }

		public static void PushMatrix() { sMatrixDepth++; }

		public static void PopMatrix()
		{
			if (sMatrixDepth == 0) throw new InvalidOperationException("GL.PopMatrix without GL.PushMatrix");
			sMatrixDepth--;
		}

		public static void Begin(int mode) { sMode = mode; }

		public static void End()
		{
			if (sMode < 0) throw new InvalidOperationException("GL.End without GL.Begin");
			sMode = -1;
		}

		public static void Color(Color c)
		{
		}

		public static void Vertex3(float x, float y, float z)
		{
		}
	}

	public sealed class Graphics
	{
		/// <summary>Copies a texture through a material on the GPU in Unity; there is no GPU here.</summary>
		public static void Blit(Texture source, RenderTexture dest)
		{
		}

		public static void Blit(Texture source, RenderTexture dest, Material mat)
		{
		}
	}

	/// <summary>Editor scene-view drawing; only called from OnDrawGizmos, which this player never sends.</summary>
	public sealed class Gizmos
	{
		public static void DrawLine(Vector3 from, Vector3 to)
		{
		}
	}

	public enum LightType
	{
		Directional = 1,
		Point = 2
	}

	public sealed class Light : Behaviour
	{
		public LightType type { get; set; } = LightType.Point;
		public Color color { get; set; } = Color.white;
		public float intensity { get; set; } = 1f;
		public int cullingMask { get; set; } = -1;
	}

	public sealed class QualitySettings
	{
		public static int vSyncCount { get; set; } = 1;
		public static int antiAliasing { get; set; }
	}

	public struct LayerMask
	{
		// Unity's built-in layers (0-7); the project's own layers (8-31) take the next free index when first named.
		private static readonly List<string> sLayers = new List<string> { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "" };

		public static int NameToLayer(string layerName)
		{
			lock (sLayers)
			{
				int index = sLayers.IndexOf(layerName);
				if (index < 0 && !string.IsNullOrEmpty(layerName) && sLayers.Count < 32)
				{
					sLayers.Add(layerName);
					index = sLayers.Count - 1;
				}
				return index;
			}
		}
	}

	public sealed class Profiler
	{
		/// <summary>Estimated memory of an object: its pixels, vertices or text; 0 for other objects.</summary>
		public static int GetRuntimeMemorySize(Object o)
		{
			Texture2D texture = o as Texture2D;
			if (texture != null) return texture.width * texture.height * 4;
			Mesh mesh = o as Mesh;
			if (mesh != null) return mesh.vertexCount * 12 + mesh.triangles.Length * 4;
			TextAsset text = o as TextAsset;
			if (text != null) return text.bytes.Length;
			return 0;
		}
	}
}
