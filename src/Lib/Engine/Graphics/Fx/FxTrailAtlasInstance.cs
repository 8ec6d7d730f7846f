/*
 * Builds camera-facing trail ribbons from quads that share one texture atlas, keeping a live
 * buffer plus a ring of six frozen batches. Callers start a quad with AllocQuad, which sets its
 * leading edge, and finish it with SetQuad, which sets its trailing edge. Both write into shared
 * CPU arrays that grow in steps of 200 quads. Each Render stamps the current game time on the
 * materials. Every half second of scaled time it copies the live quads into the next batch and
 * restarts the live buffer from slot 0. It then uploads the remaining live quads to this instance
 * itself.
 */
using System;
using Lib.Core.Utils;
using UnityEngine;

namespace Lib.Engine.Graphics.Fx
{
    public class FxTrailAtlasInstance : GfxInstanceBase
    {
        private enum Constants
        {
            /// <summary>
            /// Six batches swapped every BufferSwapTime means a frozen batch is overwritten after 6
            /// × 0.5 = 3 seconds of scaled time, the same as MaxLifeTime.
            /// </summary>
            MaxNumStaticBatches         = 6,
            /// <summary>
            /// Initial quad capacity and growth step: 200 quads is 800 vertices and 1200 indices.
            /// </summary>
            InternalQuadAllocationCount = 200,
        }

        #region Batches
        
        /// <summary>
        /// Ring of frozen snapshots; CurrentBatchIndex starts at 0 and is incremented before each
        /// write, so the first swap fills batch 1 and the index wraps from 5 back to 0.
        /// </summary>
        private GfxInstanceBase[] Batches = null;
        private int CurrentBatchIndex = 0;

        #endregion

        /// <summary>
        /// Game time in seconds, stamped into each new vertex's first UV component and sent to the
        /// shaders as _CurrentTime; refreshed at the start of each Render.
        /// </summary>
        private float mCurrentTime = 0;

        /// <summary>
        /// Four entries per quad: vertices 0 and 1 are the leading edge from AllocQuad, 2 and 3 the
        /// trailing edge from SetQuad; Data0 holds (time, intensity) per vertex and Data1 the
        /// left/right atlas UV data.
        /// </summary>
        public Vector3[] mInternalVertices;
        public Vector2[] mInternalData0;
        public Vector4[] mInternalData1;
        public int[] mInternalIndicies;

        private float mTimeToSwap = BufferSwapTime;
        /// <summary>
        /// Direction toward the camera, captured once in the constructor, so later camera rotation
        /// does not change how quads are oriented.
        /// </summary>
        private Vector3 mViewDir = Vector3.zero;

        /// <summary>
        /// NumQuadsAllocated is the capacity of the internal arrays, InternalQuadCount the quads
        /// written since the last swap; AllocQuad grows the capacity when the two meet.
        /// </summary>
        private int NumQuadsAllocated = 0;
        private int InternalQuadCount = 0;

        public const float MaxLifeTime = 3.0f;
        private const float BufferSwapTime = 0.5f;

        protected GfxTextureAtlas mTextureAtlas;

        public int BufferSwapIndex = 1;

        public GfxTextureAtlas TextureAtlas { get { return mTextureAtlas; } }

        public FxTrailAtlasInstance(GfxTextureAtlas atlas, GfxViewport vp, 
            Gfx.AlphaBlend ab, GameObject gaRoot, Camera camera)
        {
            UseTangents = true;
            mCurrentTime = Lib.Core.Utils.TimeManager.GetGameTimeSeconds();

            mTextureAtlas = atlas;

            Primitive = new GfxPrimitive(vp.Name + " # FxTrail " + atlas.Name, true, gaRoot, GfxPrimitive.RendererType.Mesh);
            
            Material tmpMaterial = new Material(Singleton<Gfx>.Inst.GetMaterialTemplate("MaterialTemplates/FxTrail"));
            Lib.Core.Utils.DebugUtils.Assert(tmpMaterial != null, "FxTrailAtlasInstance: material is null");
            Gfx.SetMaterialAlphaBlendMode(tmpMaterial, Gfx.AlphaBlend.Add);
            Texture tex = atlas.AtlasBase.Texture;
            tmpMaterial.SetTexture("_MainTex", tex);
            Primitive.Material = tmpMaterial;
            mAtlasTextureCache = tex;
            
            // Negated camera forward, so the width vector in AllocQuad and SetQuad is
            // perpendicular to both the trail direction and the line of sight.
            mViewDir = -camera.transform.forward.normalized;
            
            GameObject t = Primitive.GetGameObject;
            // Batches must exist before ReallocateBuffers runs, because that method assigns the
            // shared arrays to every batch.
            Batches = new GfxInstanceBase[(int)Constants.MaxNumStaticBatches];
            for(int i = 0;i < (int)Constants.MaxNumStaticBatches; i++)
            {
                // Every batch shares tmpMaterial and the viewport's culling layer and is parented
                // under the main primitive's GameObject.
                Batches[i] = new GfxInstanceBase
                {
                    UseTangents = true,
                    Primitive = new GfxPrimitive(" Batch " + i, true, t, GfxPrimitive.RendererType.Mesh)
                    {
                        Material = tmpMaterial,
                        CullingLayer = vp.CullingLayer
                    }
                };
            }

            ReallocateBuffers((int)Constants.InternalQuadAllocationCount);
        }

        public override void Dispose () 
        {
            if(mTextureAtlas != null)
            {
                mTextureAtlas.Unload();
                mTextureAtlas = null;
            }

            for(int i = 0; i < (int)Constants.MaxNumStaticBatches; i++)
            {
                Batches[i].Dispose();
            }
            Batches = null;
            base.Dispose();
        }

        /// <summary>
        /// Grows the arrays to hold count quads and keeps the first InternalQuadCount quads. For
        /// example, with 200 allocated and 200 in use, a call with 400 copies 800 vertex entries
        /// into 1600-entry arrays and rebuilds 2400 indices.
        /// </summary>
        private void ReallocateBuffers(int count)
        {
            Vector3[] oldVertices = mInternalVertices;
            Vector2[] oldUVs = mInternalData0;
            Vector4[] oldTangents = mInternalData1;
            mInternalVertices = new Vector3[count * 4];
            mInternalData0 = new Vector2[count * 4];
            mInternalData1 = new Vector4[count * 4];
            mInternalIndicies = new int[count * 6];
            // On the constructor's first call the old arrays are null and InternalQuadCount is 0,
            // so the copy is skipped.
            if(InternalQuadCount > 0)
            {
                int numDataElements = InternalQuadCount * 4;
                Array.Copy(oldVertices, mInternalVertices, numDataElements);
                Array.Copy(oldUVs, mInternalData0, numDataElements);
                Array.Copy(oldTangents,mInternalData1,numDataElements);
            }
            // Two triangles per quad, (0,1,2) and (1,3,2): quad 1 fills indices 6..11 with
            // 4,5,6,5,7,6.
            for(int i =0 ; i < count; ++i)
            {
                mInternalIndicies[i * 6 + 0] = i * 4 + 0;
                mInternalIndicies[i * 6 + 1] = i * 4 + 1;
                mInternalIndicies[i * 6 + 2] = i * 4 + 2;
                mInternalIndicies[i * 6 + 3] = i * 4 + 1;
                mInternalIndicies[i * 6 + 4] = i * 4 + 3;
                mInternalIndicies[i * 6 + 5] = i * 4 + 2;
            }
            // Re-points every batch at the new arrays so they stop referring to the old ones.
            for(int i = 0;i < (int)Constants.MaxNumStaticBatches; i++)
            {
                Batches[i].mVertices = mInternalVertices;
                Batches[i].mUvs = mInternalData0;
                Batches[i].mTangents = mInternalData1;
                Batches[i].mIndicies = mInternalIndicies;
            }
            NumQuadsAllocated = count;
        }

        /// <summary>
        /// Takes the next free slot and returns its index. Only the leading edge gets a position
        /// and time here; UV data is written for all four vertices, so the trailing edge must come
        /// from SetQuad.
        /// </summary>
        public int AllocQuad(Vector3 initPos, Vector3 initDir, float width, float intensity, Vector4 uvDataLeft, Vector4 uvDataRight)
        {
            // A full buffer grows by another 200 quads: the 201st allocation raises the capacity
            // from 200 to 400.
            if(InternalQuadCount >= NumQuadsAllocated)
            {
                ReallocateBuffers(NumQuadsAllocated + (int)Constants.InternalQuadAllocationCount);
            }
            int ret = InternalQuadCount;
            InternalQuadCount++;
            int offset = ret * 4;
            // Half-width vector across the trail: dir (1,0,0) and view (0,0,1) cross to (0,-1,0),
            // so with width 2 the edge vertices sit at pos ± (0,2,0). A dir parallel to the view
            // direction gives a zero vector and collapses the edge to a point.
            Vector3 q = (Vector3.Cross(initDir, mViewDir)).normalized * width;
            mInternalVertices[offset + 0] = initPos + q;
            mInternalVertices[offset + 1] = initPos - q;
            mInternalData0[offset + 0].Set(mCurrentTime, intensity);
            mInternalData0[offset + 1].Set(mCurrentTime, intensity);
            mInternalData1[offset + 0] = uvDataLeft;
            mInternalData1[offset + 1] = uvDataRight;
            mInternalData1[offset + 2] = uvDataLeft;
            mInternalData1[offset + 3] = uvDataRight;
            return ret;
        }

        /// <summary>
        /// Sets the trailing edge of an allocated quad using the same width rule as AllocQuad.
        /// There is no range check. Because slots restart at 0 after each swap, an index refers to
        /// whatever quad was allocated in that slot since the last swap.
        /// </summary>
        public void SetQuad(int index, Vector3 pos, Vector3 dir, float width, float intensity)
        {
            int offset = index * 4;
            Vector3 q = (Vector3.Cross(dir, mViewDir)).normalized * width;
            mInternalVertices[offset + 2] = pos + q;
            mInternalVertices[offset + 3] = pos - q;
            mInternalData0[offset + 2].Set(mCurrentTime, intensity);
            mInternalData0[offset + 3].Set(mCurrentTime, intensity);
        }

        /// <summary>
        /// Resizes the target to numQuads quads, copies that many from the internal arrays and
        /// uploads them; with zero quads nothing is copied but UpdateMeshData still runs with zero
        /// counts.
        /// </summary>
        private void CopyDataToInstance(GfxInstanceBase instance, int numQuads, bool forceClearMesh)
        {
            if(numQuads > 0)
            {
                int numTris = numQuads * 2;
                int numVerts = numQuads * 4;
                int numIndices = numQuads * 6;
                instance.ReallocateData(numTris, numVerts, 0, false);
                Array.Copy(mInternalVertices, instance.mVertices,numVerts);
                Array.Copy(mInternalData0, instance.mUvs, numVerts);
                Array.Copy(mInternalData1, instance.mTangents, numVerts);
                Array.Copy(mInternalIndicies, instance.mIndicies, numIndices);
            }
            instance.UpdateMeshData(numQuads * 6, numQuads * 4, null, forceClearMesh);
        }

        private void AssignTexture(Texture tex)
        {
            Primitive.Material.SetTexture("_MainTex", tex);

            for(int i = 0; i < (int)Constants.MaxNumStaticBatches; i++)
            {
                Batches[i].Primitive.Material.SetTexture("_MainTex", tex);
            }
        }

        private void AssignTime()
        {
            Primitive.Material.SetFloat("_CurrentTime", mCurrentTime);

            for(int i = 0; i < (int)Constants.MaxNumStaticBatches; i++)
            {
                Batches[i].Primitive.Material.SetFloat("_CurrentTime", mCurrentTime);
            }
        }

        /// <summary>
        /// Order per frame: time, a possible batch swap, a texture check, then the live upload.
        /// Because the swap resets InternalQuadCount, the live mesh is empty on a swap frame.
        /// </summary>
        public void Render(GfxRenderAction ra, int renderOrderId)
        {
            mCurrentTime = TimeManager.GetGameTimeSeconds();
            AssignTime();

            mTimeToSwap -= Lib.Core.Utils.TimeManager.GetDtScaled();
            if(mTimeToSwap <= 0f)
            {
                mTimeToSwap = BufferSwapTime;
                
                CurrentBatchIndex++;
                
                if(CurrentBatchIndex >= (int)Constants.MaxNumStaticBatches)
                {
                    CurrentBatchIndex = 0;
                }

                // Freezes the live quads into the next ring slot, overwriting what it held six
                // swaps ago; the batch takes this instance's current active state.
                CopyDataToInstance(Batches[CurrentBatchIndex], InternalQuadCount, true);
                Batches[CurrentBatchIndex].Active = Active;
                BufferSwapIndex++;

                // Later AllocQuad calls overwrite the live arrays from slot 0.
                InternalQuadCount = 0;
            }

            Texture tex = mTextureAtlas.AtlasBase.Texture;
            // A different atlas texture is pushed to the main and batch materials before
            // OnTextureUpdate is called.
            if (mAtlasTextureCache != tex) {
                mAtlasTextureCache = tex;

                AssignTexture(tex);
                OnTextureUpdate();
            }
            
            CopyDataToInstance(this, InternalQuadCount, false);
            Active = IsActive;
            Update(renderOrderId, InternalQuadCount);

            // Counts this instance plus all six batches as render calls.
            Gfx.RenderCallCount += 1 + (int)Constants.MaxNumStaticBatches;
            for(int i = 0; i < (int)Constants.MaxNumStaticBatches; i++) 
            {
                Batches[i].Primitive.Material.renderQueue = renderOrderId;
            }
        }
    }
}
