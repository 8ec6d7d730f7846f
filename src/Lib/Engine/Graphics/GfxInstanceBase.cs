/*
 * Base for renderable instances that keep CPU-side vertex, UV, color, normal, tangent and
 * bone-weight arrays and upload them to a GfxPrimitive mesh. The Use* flags pick which arrays
 * ReallocateData creates and UpdateMeshData sends, so they must be set before the first
 * allocation. Subclasses call ReallocateData, fill the public arrays, then UpdateMeshData with how
 * many indices and vertices they wrote and Update with the render order. The Active flag mirrors
 * onto the primitive's GameObject.
 */
using Lib.Core;
using Lib.Core.Math;
using Lib.Core.Process;
using Lib.Core.Profile;
using Lib.Core.Utils;
using UnityEngine;

namespace Lib.Engine.Graphics
{
	public class GfxInstanceBase : Disposable
	{
		public const int MaxNumBones = 30;

		public GfxPrimitive Primitive;

		protected int mNumVerticies;

		public Vector3[] mVertices;

		public Vector3[] mNormals;

		public Vector2[] mUvs;

		public Vector2[] mUvs1;

		public Vector4[] mTangents;

		public Color32[] mColors;

		public BoneWeight[] mBoneWeights;

		public int[] mIndicies;

		protected int mNumTriangles;

		private int mMaxTriIndex;

		protected Transform[] mBones;

		protected Matrix4x4[] mBindPoses;

		private bool mActive = true;

		public bool UseVerticies = true;

		public bool UseTris = true;

		public bool UseUvs = true;

		public bool UseTangents;

		public bool UseNormals;

		public bool UseColors;

		public bool UseUVs1;

		public bool UseBoneWeights;
		
		private Bounds mBounds;

		private Bounds mZeroBounds;

		public Texture mAtlasTextureCache;

		public Texture mAtlasAlphaTextureCache;

		/// <summary>
		/// When above zero, growing allocations round the vertex count up to this multiple.
		/// </summary>
		public int VertexMemoryCountAlignment;

		private static PerformanceSample mPerformanceSample = Singleton<PerformanceManager>.Inst.CreatePerformanceSample("UpdateMeshData", null);

		/// <summary>
		/// If the arrays hold more than this many vertices beyond the current need, ReallocateData
		/// shrinks them.
		/// </summary>
		public int MaxVertexMemoryCountOverallocation = 65535;

		public bool Active
		{
			get
			{
				return this.mActive;
			}
			set
			{
				// The GameObject is toggled only on a real change.
				if (value != this.mActive)
				{
					this.mActive = value;
					if (this.Primitive != null)
					{
						this.Primitive.GetGameObject.SetActive(this.mActive);
					}
				}
			}
		}

		public GfxInstanceBase()
		{
			// A huge fixed bounds box is used while the mesh has content; zero-sized bounds after
			// a clear.
			this.mBounds = new Bounds(Vector3.zero, new Vector3(100000f, 100000f, 100000f));
			this.mZeroBounds = new Bounds(Vector3.zero, Vector3.zero);
		}

		private void ClearMesh(Mesh mesh)
		{
			// Resetting the mark forces the next non-empty UpdateMeshData to send the index array
			// again.
			this.mMaxTriIndex = 0;
			mesh.Clear();
			mesh.bounds = this.mZeroBounds;
		}
		
		public override void Dispose()
		{
			this.mAtlasTextureCache = null;
			this.mAtlasAlphaTextureCache = null;
			Disposable.SafeDispose<GfxPrimitive>(ref this.Primitive);
			base.Dispose();
		}
		
		public void OnTextureUpdate()
		{
			this.Active = (this.mAtlasTextureCache != null);
		}

		public void ReallocateData(int numTris, int numVerts, int numBones = 0, bool exactAllocate = false)
		{
			// Unless exact, callers must ask for quads: 4 vertices per 2 triangles.
			DebugUtils.Assert(exactAllocate || numVerts / 4 == numTris / 2, "ReallocateData invalid");
			// Arrays are reallocated only when too small or too large by more than
			// MaxVertexMemoryCountOverallocation; otherwise the old, larger arrays are reused.
			bool shrink = this.mNumVerticies > numVerts + this.MaxVertexMemoryCountOverallocation;
			if (this.mNumVerticies < numVerts || shrink)
			{
				// Rounding up is skipped when shrinking.
				if (this.VertexMemoryCountAlignment > 0 && !shrink)
				{
					numVerts = MathUtils.AlignTo(numVerts, this.VertexMemoryCountAlignment);
				}
				// The vertex count never goes above 65535.
				if (numVerts > 65535)
				{
					numVerts = 65535;
				}
				if (this.UseVerticies)
				{
					this.mVertices = new Vector3[numVerts];
				}
				if (this.UseUvs)
				{
					this.mUvs = new Vector2[numVerts];
				}
				if (this.UseTangents)
				{
					this.mTangents = new Vector4[numVerts];
				}
				if (this.UseNormals)
				{
					this.mNormals = new Vector3[numVerts];
				}
				if (this.UseColors)
				{
					this.mColors = new Color32[numVerts];
				}
				if (this.UseUVs1)
				{
					this.mUvs1 = new Vector2[numVerts];
				}
				if (this.UseBoneWeights)
				{
					this.mBoneWeights = new BoneWeight[numVerts];
				}
				this.mNumVerticies = numVerts;
				// Non-exact sizing derives triangles from the vertex count: 40 vertices give 40 /
				// 4 * 6 = 60, and the index array then holds 60 * 3 = 180 entries.
				if (!exactAllocate)
				{
					numTris = numVerts / 4 * 6;
				}
				this.mNumTriangles = numTris;
				this.mIndicies = new int[numTris * 3];
			}
			// Bone arrays only grow, and only for skinned instances, with at most MaxNumBones
			// bones.
			if (this.UseBoneWeights && (this.mBones == null || this.mBones.Length < numBones))
			{
				DebugUtils.Assert(numBones <= MaxNumBones, "Number of bones greater than max number of bones");
				this.mBones = new Transform[numBones];
				this.mBindPoses = new Matrix4x4[numBones];
			}
		}
		
		protected void UpdateBoneData(int numBones, bool keepActive = false)
		{
			if (this.UseBoneWeights)
			{
				if (numBones > 0)
				{
					// Bind poses, bones and the shared mesh are assigned together so the skinned
					// renderer uses this mesh.
					this.Primitive.Mesh.bindposes = this.mBindPoses;
					this.Primitive.SkinnedRenderer.bones = this.mBones;
					this.Primitive.SkinnedRenderer.sharedMesh = this.Primitive.Mesh;
					this.Active = true;
				}
				else
				{
					this.Active = keepActive;
				}
			}
		}
		
		public void UpdateMeshData(int triIndex, int vertIndex, Mesh mesh = null, bool forceClear = false)
		{
			GfxInstanceBase.mPerformanceSample.Start();
			if (mesh == null)
			{
				mesh = this.Primitive.Mesh;
			}
			if (forceClear)
			{
				this.ClearMesh(mesh);
			}
			if (triIndex > 0)
			{
				// IsActive is virtual; by default it requires an atlas texture.
				this.Active = this.IsActive;
				// Vertices past vertIndex are moved to an extreme position so quads left from an
				// earlier, longer fill do not appear at their old places.
				for (int i = vertIndex; i < this.mVertices.Length; i++)
				{
					this.mVertices[i].Set(float.MaxValue, float.MaxValue, -float.MaxValue);
				}
				if (this.UseVerticies)
				{
					mesh.vertices = this.mVertices;
				}
				if (this.UseUvs)
				{
					mesh.uv = this.mUvs;
				}
				if (this.UseTangents)
				{
					mesh.tangents = this.mTangents;
				}
				if (this.UseNormals)
				{
					mesh.normals = this.mNormals;
				}
				if (this.UseColors)
				{
					mesh.colors32 = this.mColors;
				}
				if (this.UseUVs1)
				{
					mesh.uv2 = this.mUvs1;
				}
				if (this.UseBoneWeights)
				{
					mesh.boneWeights = this.mBoneWeights;
				}
				// Indices are sent only when more are used than at any time since the last clear,
				// so index contents below that mark must stay the same between calls.
				if (triIndex > this.mMaxTriIndex)
				{
					this.mMaxTriIndex = triIndex;
					mesh.triangles = this.mIndicies;
				}
				mesh.bounds = this.mBounds;
			}
			else
			{
				// An empty fill clears the mesh and hides the object.
				this.ClearMesh(mesh);
				this.Active = false;
			}
			GfxInstanceBase.mPerformanceSample.Stop();
		}

		public virtual bool IsActive
		{
			get
			{
				return this.mAtlasTextureCache != null;
			}
		}

		public void SetCullingLayer(int layer)
		{
			this.Primitive.CullingLayer = layer;
		}
		
		public void Update(int renderOrderId, int count)
		{
			if (this.Primitive.Material != null)
			{
				// The render order becomes the material's render queue.
				this.Primitive.Material.renderQueue = renderOrderId;
			}
		}
	}
}
