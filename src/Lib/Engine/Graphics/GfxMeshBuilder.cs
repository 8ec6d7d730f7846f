/*
 * Merges several meshes loaded from Resources into one mesh. Loaded vertex data is cached in a
 * static dictionary by URL and shared between all builders; each MeshPiece refers to one cached
 * entry and adds a transform and a visibility flag. Adding or removing a piece, or changing its
 * matrix or visibility, only marks the builder dirty. The next Update call then rebuilds the
 * entire vertex and index buffers from the visible pieces.
 */
using System.Collections.Generic;
using UnityEngine;
using Lib.Core.Utils;
using Lib.Core.Logging;
using Lib.Core.Process;

namespace Lib.Engine.Graphics
{
	public class GfxMeshBuilder : GfxInstanceBase
	{
		private static Logger log = Log.GetLoggerForClass(typeof(GfxMeshBuilder));

		/// <summary>
		/// Replaces the dictionary rather than clearing it, so pieces already created keep their
		/// data and later adds load again.
		/// </summary>
		public static void ClearCache() {
			mVertexMeshDataCache = new Dictionary<string,GfxMeshBuilder.VertexMeshData>();
		}
		
		public class VertexMeshData : Disposable
		{
			private static Logger log = Log.GetLoggerForClass(typeof(VertexMeshData));
			public string MeshUrl;
			public int NumVerts;
			public int NumTris;
			public Vector3[] Positions;
			public Vector3[] mNormals;
			public Vector4[] mTangents;
			public Color32[] mColors;
			public Vector2[] UVs;
			public int[] Tris;
			
			
			public VertexMeshData () {}
			
			
			public void Load(string meshUrl) 
			{
				MeshUrl = meshUrl;
				// The asset is instantiated only to read its MeshFilter arrays and is then
				// disposed; on either failure an error is logged and the arrays stay unset.
				var obj = Resources.Load(meshUrl);
				if (obj != null)
				{
					var meshGO = (GameObject)Object.Instantiate(obj);
					var mf = (MeshFilter)meshGO.GetComponent("MeshFilter");
					if (mf != null) {
						Positions = mf.mesh.vertices;
						UVs = mf.mesh.uv;
						mNormals = mf.mesh.normals;
						mTangents = mf.mesh.tangents;
						mColors = mf.mesh.colors32;
						Tris = mf.mesh.triangles;
						NumVerts = mf.mesh.vertices.Length;
						// NumTris counts triangles, one per three index entries.
						NumTris = (mf.mesh.triangles.Length/3);
					} else {
						log.Error("Failed to get MeshFilter from mesh: ",meshUrl, ", it probably is not a mesh");
					}
					SafeDisposeGameObject(ref meshGO);
				} else {
					log.Error("Failed to load mesh: ",meshUrl);
				}
			} // end of Load
			
		} // end of class VertexMeshData
		
		public class MeshPiece : Disposable
		{
			public VertexMeshData Data;
			GfxMeshBuilder MeshBuilder;
			public bool mVisible = true;
			public Matrix4x4 mMatrix = Matrix4x4.identity;
			
			public MeshPiece(VertexMeshData data, GfxMeshBuilder meshBuilder) 
			{ 
				Data = data; 
				MeshBuilder = meshBuilder;
			}
			
			public bool Visible {
				get {return mVisible;}
				// Only a real change marks the builder dirty, while Matrix below marks it on every
				// assignment.
				set { if (mVisible != value) { mVisible = value; MeshBuilder.mDirty = true; } }
			}
			
			public Matrix4x4 Matrix {
				get {return mMatrix;}
				set { mMatrix = value; MeshBuilder.mDirty = true; }
			}
			
			public override void Dispose() 
			{
				// Detaches from the builder so the next Update drops this piece's geometry.
				MeshBuilder.RemoveMeshPiece(this);
				MeshBuilder = null;
				Data = null;
				
				base.Dispose();
			}
		}
		
		public GfxMeshBuilder() 
		{
			UseColors = true;
			UseNormals = true ;
			UseTangents = true;
		}
		
		public MeshPiece 	AddMeshPiece(string meshUrl) 
		{ 
			VertexMeshData vertexData = null;
			// Each URL is loaded once; failed loads are cached too and are not retried until
			// ClearCache.
			if (!mVertexMeshDataCache.TryGetValue(meshUrl, out vertexData))
			{
				vertexData = new VertexMeshData();
				vertexData.Load(meshUrl);
				mVertexMeshDataCache.Add(meshUrl, vertexData);
			}
			
			var mp = new MeshPiece(vertexData, this);
			mMeshPieces.Add(mp); 
			mDirty = true;
			return mp;
		}
		
		public void RemoveMeshPiece(MeshPiece mp) { 
			mMeshPieces.Remove(mp); 
			mDirty = true;
		}
		
		
		public bool Update()
		{
			// Returns whether a rebuild happened during this call.
			bool retDirty = mDirty;
			
			if (mDirty) 
			{
				mDirty = false;
				int triCount = 0;
				int vertCount = 0;
				int numMeshPieces = mMeshPieces.Count;
				for (int i = 0; i < numMeshPieces; i++) {
					var mp = mMeshPieces[i];
					if (mp.Visible) {
						triCount += mp.Data.NumTris;
		   				vertCount += mp.Data.NumVerts;
					}
	   			}
				
				int triIndex = 0;
				int vertIndex = 0;
				if (triCount > 0) 
				{
					Gfx.RenderCallCount++;
					
		   			// Allocates only the summed counts of visible pieces; two pieces of 4 vertices
		   			// and 2 triangles each give 8 vertices and 4 triangles.
		   			ReallocateData(triCount, vertCount, 0, true);
					
					for (int meshIndex = 0; meshIndex < numMeshPieces; meshIndex++) {
						MeshPiece mp = mMeshPieces[meshIndex];

						if (mp.Visible) {
							VertexMeshData vmd = mp.Data;
							vertCount = vmd.NumVerts;
							for (int vi = 0; vi < vertCount; vi++) {
								int vii = vertIndex + vi;
								mVertices[vii] = mp.Matrix.MultiplyPoint3x4(vmd.Positions[vi]);
								// Colors, normals and tangents are copied only when the source
								// mesh has them; otherwise those slots are not written here.
								if (vmd.mColors.Length > 0) {
									mColors[vii] = vmd.mColors[vi];
								}
								mUvs  [vii] = vmd.UVs[vi];
								if (vmd.mNormals.Length > 0) { mNormals[vii] = vmd.mNormals[vi]; }
								if (vmd.mTangents.Length > 0) { mTangents[vii] = vmd.mTangents[vi]; }
							}
							int numTris = vmd.NumTris*3 ;
							for (int i = 0; i < numTris; i++) {
								// Indices are shifted by the vertices already written, so in the
								// example above the second piece's index 0 becomes 4.
								mIndicies[i+triIndex] = vmd.Tris[i] + vertIndex;
							}
							vertIndex += vertCount;
							triIndex += numTris;
						}
					}
				}
				
				UpdateMeshData(triIndex, vertIndex);
				// With no visible triangles, the mesh is updated with zero counts and the instance
				// turns inactive.
				Active = triCount > 0;
				
			}
			return retDirty;
			
		}
		
		private static Dictionary<string,VertexMeshData>	mVertexMeshDataCache = new Dictionary<string,VertexMeshData>();
		
		
		
		bool      mDirty = false;
		List<MeshPiece>	mMeshPieces = new List<MeshPiece>();
	}
} // Lib.Engine.Graphics
