/*
 * Wraps a new GameObject with a mesh filter and a mesh or skinned mesh renderer, with shadows off,
 * and exposes its mesh, material and layer. Dispose destroys the mesh and the GameObject.
 */
using UnityEngine;
using Lib.Core.Process;
using System.Diagnostics;
using Lib.Core.Utils;
using Lib.Core.Logging;

namespace Lib.Engine.Graphics
{
	public class GfxPrimitive : Disposable
	{
		public enum RendererType
		{
			None = 0,
			Mesh = 1,
			SkinnedMesh = 2
		}

		protected static GameObject mRootGameObject = null;

		protected string mName;
		protected MeshFilter mMeshFilter;	
		protected Renderer mMeshRenderer;	
		protected GameObject mGameObject;
		public Mesh Mesh;
		
		public GfxPrimitive(string name, bool dynamic, GameObject goRoot, RendererType rt)
		{
			mName = name;
			mGameObject = new GameObject(name);

			if (rt != RendererType.None)
			{
				mMeshFilter = mGameObject.AddComponent<MeshFilter>();
			}
			if (rt == RendererType.Mesh)
			{
				mMeshRenderer = mGameObject.AddComponent<MeshRenderer>();
				// The Mesh type takes the filter's mesh, while the skinned type creates a separate
				// Mesh object.
				Mesh = mMeshFilter.mesh;
			}
			else if (rt == RendererType.SkinnedMesh)
			{
				mMeshRenderer = mGameObject.AddComponent<SkinnedMeshRenderer>();
				// Skinned bounds keep updating even while off screen.
				SkinnedRenderer.updateWhenOffscreen = true;
				Mesh = new Mesh ();
			}

			if (mMeshRenderer != null)
			{
				mMeshRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
				mMeshRenderer.receiveShadows = false;
			}
			
			// Put the object under the given root object
			if (goRoot != null) { 
				mGameObject.transform.parent = goRoot.transform;
			}

			if (dynamic && Mesh != null)
			{
				// MarkDynamic tells Unity the mesh will be rewritten often.
				Mesh.MarkDynamic();
			}
			
			mGameObject.transform.position = Vector3.zero;
			mGameObject.transform.rotation = Quaternion.identity;
		}
		
		public GameObject GetGameObject {
			get { return mGameObject; }
		}
		
		public Renderer Renderer {
			get {return mMeshRenderer;}
		}

		public SkinnedMeshRenderer SkinnedRenderer {
			get {return mMeshRenderer as SkinnedMeshRenderer;}
		}
		
		public override void Dispose()
		{
			base.Dispose();
			Material = null;
			// The material is cleared first, then the mesh is destroyed before the GameObject that
			// holds the filter.
			if (Mesh != null) Object.Destroy(Mesh);
			Mesh = null;
			Object.Destroy(mGameObject);
			mGameObject = null;
		}
		
		/// <summary>
		/// With the Conditional attribute, calls remain only in builds that define UNITY_EDITOR.
		/// </summary>
		[Conditional("UNITY_EDITOR")]
		public void SetDynamicName(int renderOrder, int count)
		{
		}

		public void SetSkinQuality(SkinQuality quality)
		{
			if (SkinnedRenderer != null)
				SkinnedRenderer.quality = quality;
		}

		public int CullingLayer {
			get { return mGameObject.layer; }
			set { mGameObject.layer = value; }
		}

		public Material	Material {
			// With RendererType.None, both material properties read null and ignore writes.
			// Reading material returns the renderer's own material instance in Unity, while
			// SharedMaterial reads the material that other renderers may share.
			get { return mMeshRenderer == null ? null : mMeshRenderer.material; }
			set { if (mMeshRenderer != null) { mMeshRenderer.material = value; } }
		}
		
		public Material	SharedMaterial {
			get { return mMeshRenderer == null ? null : mMeshRenderer.sharedMaterial; }
			set { if (mMeshRenderer != null) { mMeshRenderer.sharedMaterial = value; } }
		}
	}
}
