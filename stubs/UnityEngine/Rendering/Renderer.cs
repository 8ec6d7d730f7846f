// Stands in for the Unity engine: renderers, meshes and their settings. Nothing is drawn; each keeps
// what it is given (a mesh its vertex data, a renderer its materials).
using System;

namespace UnityEngine
{
	public enum SkinQuality
	{
		Bone1 = 1
	}

	public class Renderer : Component
	{
		private Material[] mSharedMaterials = new Material[0];
		private bool mInstanced;

		public bool receiveShadows { get; set; } = true;

		public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;

		public Material sharedMaterial
		{
			get { return mSharedMaterials.Length > 0 ? mSharedMaterials[0] : null; }
			set { mSharedMaterials = new[] { value }; mInstanced = false; }
		}

		public Material[] sharedMaterials
		{
			get { return (Material[])mSharedMaterials.Clone(); }
			set { mSharedMaterials = value != null ? (Material[])value.Clone() : new Material[0]; mInstanced = false; }
		}

		/// <summary>This renderer's own copy of its materials, made on first use like Unity does.</summary>
		public Material material
		{
			get { return materials.Length > 0 ? mSharedMaterials[0] : null; }
			set { sharedMaterial = value; mInstanced = true; }
		}

		public Material[] materials
		{
			get
			{
				if (!mInstanced)
				{
					for (int i = 0; i < mSharedMaterials.Length; i++)
					{
						if (mSharedMaterials[i] != null) mSharedMaterials[i] = Instantiate(mSharedMaterials[i]);
					}
					mInstanced = true;
				}
				return (Material[])mSharedMaterials.Clone();
			}
			set { sharedMaterials = value; mInstanced = true; }
		}
	}

	public class MeshRenderer : Renderer
	{
	}

	public class SkinnedMeshRenderer : Renderer
	{
		public Mesh sharedMesh { get; set; }
		public Transform[] bones { get; set; } = new Transform[0];
		public SkinQuality quality { get; set; }
		public bool updateWhenOffscreen { get; set; }
	}

	public class ParticleSystemRenderer : Renderer
	{
	}

	public sealed class MeshFilter : Component
	{
		private Mesh mMesh;
		private bool mInstanced;

		/// <summary>This filter's own copy of its mesh, made on first use like Unity does.</summary>
		public Mesh mesh
		{
			get
			{
				if (mMesh == null)
				{
					mMesh = new Mesh();
					mInstanced = true;
				}
				else if (!mInstanced)
				{
					mMesh = Instantiate(mMesh);
					mInstanced = true;
				}
				return mMesh;
			}
			set { mMesh = value; mInstanced = true; }
		}
	}

	/// <summary>Skinning weights of a vertex; nothing is skinned here.</summary>
	public struct BoneWeight
	{
	}

	public sealed class Mesh : Object
	{
		private Vector3[] mVertices = new Vector3[0];

		public Vector3[] vertices
		{
			get { return (Vector3[])mVertices.Clone(); }
			set { mVertices = value != null ? (Vector3[])value.Clone() : new Vector3[0]; }
		}

		public int vertexCount { get { return mVertices.Length; } }
		/// <summary>
		/// This array, and each array-typed auto-property below it, is stored and returned as the
		/// caller's own array, so later edits to that array change the mesh. Unity's Mesh copies
		/// these arrays on get and set. Unity also rejects triangle indices that point past
		/// vertexCount, which this stub does not check.
		/// </summary>
		public int[] triangles { get; set; } = new int[0];
		public Vector2[] uv { get; set; } = new Vector2[0];
		public Vector3[] normals { get; set; } = new Vector3[0];
		public Vector4[] tangents { get; set; } = new Vector4[0];
		public Color[] colors { get; set; } = new Color[0];
		public Vector2[] uv2 { get; set; } = new Vector2[0];

		public Color32[] colors32
		{
			get
			{
				Color32[] result = new Color32[colors.Length];
				for (int i = 0; i < result.Length; i++) result[i] = colors[i];
				return result;
			}
			set
			{
				Color[] result = new Color[value != null ? value.Length : 0];
				for (int i = 0; i < result.Length; i++) result[i] = value[i];
				colors = result;
			}
		}

		/// <summary>A hint that the mesh changes often; no GPU buffers exist here.</summary>
		public void MarkDynamic()
		{
		}
		public BoneWeight[] boneWeights { get; set; } = new BoneWeight[0];
		public Matrix4x4[] bindposes { get; set; } = new Matrix4x4[0];
		/// <summary>
		/// Assigning vertices leaves bounds unchanged in this stub. Unity recalculates a mesh's
		/// bounds when its vertices are set.
		/// </summary>
		public Bounds bounds { get; set; }

		public void Clear()
		{
			mVertices = new Vector3[0];
			triangles = new int[0];
			uv = new Vector2[0];
			normals = new Vector3[0];
			tangents = new Vector4[0];
			colors = new Color[0];
			uv2 = new Vector2[0];
			boneWeights = new BoneWeight[0];
		}

		internal override Object CloneObject()
		{
			Mesh copy = (Mesh)base.CloneObject();
			copy.mVertices = (Vector3[])mVertices.Clone();
			copy.triangles = (int[])triangles.Clone();
			copy.uv = (Vector2[])uv.Clone();
			copy.normals = (Vector3[])normals.Clone();
			copy.tangents = (Vector4[])tangents.Clone();
			copy.colors = (Color[])colors.Clone();
			copy.uv2 = (Vector2[])uv2.Clone();
			copy.boneWeights = (BoneWeight[])boneWeights.Clone();
			copy.bindposes = (Matrix4x4[])bindposes.Clone();
			return copy;
		}
	}
}

namespace UnityEngine.Rendering
{
	public enum ShadowCastingMode
	{
		Off = 0,
		On = 1
	}

	public enum BlendMode
	{
		SrcAlpha = 5,
		OneMinusSrcAlpha = 10
	}

	public enum CompareFunction
	{
		LessEqual = 4,
		Always = 8
	}

	public enum CullMode
	{
		Off = 0
	}
}
