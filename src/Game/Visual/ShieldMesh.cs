/*
 * Batches every visible shield into one atlas mesh drawn in its viewport. Create builds the
 * ShieldMesh and registers it with the viewport. The constructor loads one mesh per configured
 * entry, using the high-quality variant only when shield quality is High, and copies its vertex
 * data. CreateInstance pairs a shield type with its mesh data by name, and each Instance holds a
 * world matrix and visibility. Adding, removing or toggling an instance marks the batch dirty, and
 * Render rebuilds all vertices and indices only then.
 */
using System;
using System.Collections.Generic;

using System.Xml.Serialization;
using System.Xml.Schema;

using UnityEngine;

using Lib.Core;
using Lib.Core.Math;
using Lib.Core.Data;
using Lib.Core.Utils;
using Lib.Core.Logging;
using Lib.Core.Process;

using Lib.Engine.Graphics;
using Lib.Engine.Graphics.Fx;

using Game.Entity;

namespace Game.Visual
{
    public class ShieldMesh : GfxMeshAtlasInstance
	{
		/// <summary>
		/// Defines a mesh to be used for the shield
		/// </summary>
		public class ShieldMeshData : SyviTia
		{
			public string Name;
			public int NumVerts;
			public int NumTris;
			public Vector3[] Positions;
			public byte[] Alphas;
			public Vector2[] UVs;
			public int[] Tris;
		}

		/// <summary>
		/// Defines a ShieldMesh instance, which is the control point for size, position, lifetime, etc
		/// </summary>
		public class Instance : Disposable
		{
			public GlobalParams.ShieldTypeParams ShieldTypeParams;
			public ShieldMeshData ShieldMeshData;
			protected ShieldMesh mShieldMesh;
			public GlobalParams.ShieldTypeParams Params;
			public bool mVisible = true;
            /// <summary>
            /// Applied to this instance's vertices when Render rebuilds. Changing it alone does not
            /// set the dirty flag, so it takes effect at the next rebuild triggered by another
            /// change.
            /// </summary>
            public Matrix4x4 Matrix = Matrix4x4.identity;

			public Instance(ShieldMesh sm)
			{
				mShieldMesh = sm;
			}

			/// <summary>
			/// Removes itself from the owner's batch, which marks the batch dirty so the next
			/// Render drops its geometry.
			/// </summary>
			override public void Dispose()
			{
				mShieldMesh.RemoveInstance(this);
				mShieldMesh = null;
				ShieldTypeParams = null;
				ShieldMeshData = null;
				base.Dispose();
			}

			public bool Visible
			{
				get { return mVisible; }
				set
				{
					if(mVisible != value)
					{
						mVisible = value;
						mShieldMesh.mDirty = true;
					}
				}
			}
		}

		//stores the shield definitions and meshes.
		private GlobalParams.ShieldsParams mShieldParams;
		private List<ShieldMeshData> mShieldMeshes = new List<ShieldMeshData>();
		private List<Instance> mInstances = new List<Instance>();

		/// <summary>
		/// Set by instance add, remove and visibility changes, which the nested Instance class
		/// writes directly, and cleared at the start of a rebuild in Render.
		/// </summary>
		private bool mDirty = false;

		private static Logger log = Log.GetLoggerForClass( typeof( ShieldMesh));

		//constructor
		private ShieldMesh(GlobalParams.ShieldsParams parameters, GfxViewport vp) : base(null, vp, "ShieldMesh")
		{
			mShieldParams = parameters;
			Material mat = new Material(Singleton<Gfx>.Inst.GetMaterialTemplate("MaterialTemplates/ModuleShield"));
			DebugUtils.Assert(mat != null, "ShieldMesh: material is null");
			Primitive.Material = mat;
			UseColors = true;

			//sets up the meshes for the shields
			foreach (GlobalParams.ShieldMeshParams shieldMeshParams in parameters.Meshes)
			{
				string meshName = shieldMeshParams.MeshHigh;
				if (Singleton<Gfx>.Inst.QualitySettings.ShieldMesh != GfxQualitySettings.Level.High || string.IsNullOrEmpty(meshName))
					meshName = shieldMeshParams.Mesh;

				if (!string.IsNullOrEmpty(shieldMeshParams.Mesh))
				{
					UnityEngine.Object obj = Singleton<DataManager>.Inst.LoadFromResourcesImmediately(meshName) as UnityEngine.Object;
					if (obj != null)
					{
						// The resource is instantiated only to read its MeshFilter data, and the
						// temporary GameObject is disposed afterwards; objects without a
						// MeshFilter add no entry.
						GameObject go = (GameObject)GameObject.Instantiate(obj);
						MeshFilter mf = go.GetComponent("MeshFilter") as MeshFilter;
						if (mf != null)
						{
                            // Triangles store three indices each, so 36 indices give 12 triangles.
                            ShieldMeshData smd = new ShieldMeshData()
                            {
                                Name = shieldMeshParams.Name,
                                Positions = mf.mesh.vertices,
                                Tris = mf.mesh.triangles,
                                UVs = mf.mesh.uv,
                                NumVerts = mf.mesh.vertices.Length,
                                NumTris = mf.mesh.triangles.Length / 3
                            };

                            int numVertices = mf.mesh.colors32.Length;
                            smd.Alphas = new byte[numVertices];
                            for (int i = 0; i < mf.mesh.colors32.Length; i++)
                            {
                                // Only the red vertex channel is kept, and it becomes the
                                // per-vertex alpha. A mesh without colors gets an empty array, and
                                // the rebuild then uses the shield type's color alpha.
                                smd.Alphas[i] = mf.mesh.colors32[i].r;
                            }
                            mShieldMeshes.Add(smd);
						}
						Disposable.SafeDisposeGameObject(ref go);
					}
				}
			}
		}

		override public void Dispose()
		{
			mViewport.RemoveMeshAtlasInstance(this);
			base.Dispose();
		}

		public Instance CreateInstance(string name)
		{
			Instance inst = null;
			// Find returns the first match, so duplicate type or mesh names resolve to the
			// earliest entry. Any failure logs an error and returns null.
			GlobalParams.ShieldTypeParams stp = mShieldParams.ShieldTypes.Find(x => x.Name == name);
			if(stp != null)
			{
				ShieldMeshData smd = mShieldMeshes.Find (x => x.Name == stp.MeshName);
				if(smd != null)
				{
					inst = new Instance(this);
					inst.ShieldTypeParams = stp;
					inst.ShieldMeshData = smd;
					mInstances.Add(inst);
					mDirty = true;
				}
			}

			if(inst == null)
			{
				log.Error( "Fail to create Shield Mesh with type ]", name , "], missing / incorrect description");
			}

			return inst;
		}


		public void RemoveInstance(Instance inst)
		{
			mInstances.Remove(inst);
			mDirty = true;
		}

		/// <summary>
		/// Returns null when parameters is null; otherwise the new mesh is registered with the
		/// viewport, and Dispose later removes it.
		/// </summary>
		public static ShieldMesh Create(GlobalParams.ShieldsParams parameters, GfxViewport vp)
		{
			ShieldMesh sp = null;
			if (parameters != null)
			{
				sp = new ShieldMesh(parameters, vp);
				vp.AddMeshAtlasInstance(sp);
			}
			return sp;
		}

        public void ScrollShieldTexture()
        {
            // Frac keeps the scroll offset in 0..1; 12.5 s at speed 0.2 gives 2.5, which is sent
            // as 0.5.
            Primitive.Material.SetFloat("_ScrollOffset", MathUtils.Frac(TimeManager.GetGameTimeSeconds() * mShieldParams.ScrollSpeed));
        }

        public void SetDynamicTexture(Texture t)
        {
            Primitive.Material.SetTexture("_DynShieldTex", t);
        }

		public override void Render(GfxRenderAction ra, int renderOrderId)
		{
			if(mDirty)
			{
				mDirty = false;

				int totalInstanceTris = 0;
				int totalInstanceVerts = 0;

				// The first pass only sums visible geometry, so the buffers can be sized once
				// before filling.
				int numInstances = mInstances.Count;
				for(int ii=0; ii<numInstances; ii++)
				{
					Instance inst = mInstances[ii];
					if(inst.Visible)
					{
						totalInstanceTris += inst.ShieldMeshData.NumTris;
						totalInstanceVerts += inst.ShieldMeshData.NumVerts;
					}
				}

				int numIndices = 0;
				int numVerts = 0;
				if(totalInstanceTris > 0)
				{
					Gfx.RenderCallCount++;

					ReallocateData(totalInstanceTris, totalInstanceVerts, 0, true);

					for(int ii=0; ii<numInstances; ii++)
					{
						Instance inst = mInstances[ii];
						if(!inst.Visible)
						{
							continue;
						}

						ShieldMeshData smd = inst.ShieldMeshData;
						Color32 color = inst.ShieldTypeParams.Color;

						int instanceVerts = smd.NumVerts;
						//Transform all the verts and store them in the shield mesh verts list
						for(int jj=0; jj<instanceVerts; jj++)
						{
							// Vertices of earlier instances come first, so this instance's block
							// starts at numVerts.
							int newIndex = numVerts + jj;
							mVertices[newIndex] = inst.Matrix.MultiplyPoint3x4(smd.Positions[jj]);
							mColors[newIndex] = new Color32(color.r, color.g, color.b, jj < smd.Alphas.Length ? smd.Alphas[jj] : color.a);
							// Only U is remapped by the shield type's offset and scale, and V
							// stays as authored; offset 0.5 and scale 0.5 map U 0 to 0.5 and U 1
							// to 1.0.
							mUvs[newIndex] = new Vector2(inst.ShieldTypeParams.UVOffsetU + inst.ShieldTypeParams.UVScaleU*smd.UVs[jj].x, smd.UVs[jj].y);
						}

						int triVerts = smd.NumTris * 3;

						for(int jj=0; jj<triVerts; jj++)
						{
							// Indices are rebased by the vertices already written; after a first
							// 4-vertex instance, the second instance's index 2 becomes 6.
							mIndicies[jj + numIndices] = smd.Tris[jj] + numVerts;
						}

						numVerts += instanceVerts;
						numIndices += triVerts;
					}
				}

				// Runs even when nothing is visible, so hiding every instance submits empty data;
				// Active is set true only when triangles exist.
				UpdateMeshData(numIndices, numVerts, null, false);
				if(totalInstanceTris > 0)
				{
					Active = true;
				}

				Update(renderOrderId, numIndices/6);
			}
		}
	}
}
