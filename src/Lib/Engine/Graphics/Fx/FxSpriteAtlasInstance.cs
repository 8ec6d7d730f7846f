/*
 * Batches sprites drawn from one texture atlas into a single mesh that is rebuilt on each Render.
 * Owners queue sprites with AddSprite. Render ages each sprite, picks its animation frame and
 * keyframe values, and writes one four-vertex quad for each visible sprite. Live sprites go into a
 * second list that is then swapped in, so dead sprites drop out without being removed from the
 * middle of a list. The mesh never holds corner positions: the four vertices of a quad share the
 * sprite centre, and the corner signs, sizes, rotation, offsets and depth travel in the tangent,
 * normal and vertex z channels.
 */
using System.Linq;
using Game.Params;
using UnityEngine;
using Lib.Core.Utils;
using Lib.Core.Math;
using Lib.Core.Logging;
using Lib.Core.Process;

namespace Lib.Engine.Graphics.Fx
{
    /// <summary>
    /// The buffers (mVertices, mTangents, mUvs, mNormals, mColors, mIndicies) and
    /// ReallocateData/UpdateMeshData come from GfxInstanceBase, and Render fills those buffers
    /// directly.
    /// </summary>
    public class FxSpriteAtlasInstance : GfxInstanceBase
    {
        protected GfxTextureAtlas mTextureAtlas = null;
        /// <summary>
        /// The list that collects this frame's sprites: AddSprite appends to it and Render reads
        /// it.
        /// </summary>
        protected System.Collections.Generic.List<FxSprite> mSprites = null;
        /// <summary>
        /// Receives the surviving sprites during Render; after the loop the two references swap.
        /// </summary>
        protected System.Collections.Generic.List<FxSprite> mSpritesNext = null;
        /// <summary>
        /// mSprites0 and mSprites1 own the two list objects, and mSprites and mSpritesNext each
        /// point at one of them, so the swap never allocates.
        /// </summary>
        protected System.Collections.Generic.List<FxSprite> mSprites0 = null;
        protected System.Collections.Generic.List<FxSprite> mSprites1 = null;
        public static bool DisabledChanged;
        /// <summary>
        /// Builds the mesh primitive and a copy of the Fx material template, with blending taken
        /// from ab and the depth test from the viewport's FxDepthCompare; each instance then binds
        /// its own textures to that copy in Render.
        /// </summary>
        public FxSpriteAtlasInstance(GfxTextureAtlas atlas, GfxViewport vp, Gfx.AlphaBlend ab, GameObject gaRoot)
        {
            VertexMemoryCountAlignment=64;
            mTextureAtlas = atlas;

            Primitive = new GfxPrimitive(vp.Name + " # FxSprite " + atlas.Name, true, gaRoot, GfxPrimitive.RendererType.Mesh);

            Material material = new Material(Singleton<Gfx>.Inst.GetMaterialTemplate("MaterialTemplates/Fx"));
            DebugUtils.Assert(material != null, "FxSpriteAtlasInstance: material is null");
            Gfx.SetMaterialAlphaBlendMode(material, ab);
            Gfx.SetMaterialZTest(material, vp.RenderProperties.FxDepthCompare);
            // Cached is true only when the atlas base URL contains "generic".
            mTextureAtlas.Cached = mTextureAtlas.AtlasBase.Url.Contains("generic");
            Primitive.Material = material;
            // This keyword goes with the _AlphaTex binding made in Render, which supplies the
            // separate alpha texture.
            Primitive.Material.EnableKeyword("USE_ALPHA_TEXTURES");

            // our mesh contain all we need
            UseTangents = true;
            // Render writes tangents, normals and colours for every vertex, so all three channels
            // must be enabled here.
            UseNormals = true;
            UseColors = true;

            mSprites0 = new System.Collections.Generic.List<FxSprite>();
            mSprites1 = new System.Collections.Generic.List<FxSprite>();
            // List 0 starts as the current list and list 1 as the next one.
            mSprites = mSprites0;
            mSpritesNext = mSprites1;
        }

        public static bool Disabled = false;

        /// <summary>
        /// Unloads the atlas and drops both lists; AddSprite and Render use the lists without null
        /// checks, so neither may run after Dispose.
        /// </summary>
        public override void Dispose()
        {
            if (mTextureAtlas != null)
            {
                mTextureAtlas.Unload();
                mTextureAtlas = null;
            }
            mSprites = null;
            mSpritesNext = null;
            mSprites0 = null;
            mSprites1 = null;
            base.Dispose();
        }

        /// <summary>
        /// A queued sprite is first drawn at the next Render, which keeps it from frame to frame
        /// until it is flagged dead.
        /// </summary>
        public void AddSprite(FxSprite sprite)
        {
            mSprites.Add(sprite);
        }

        /// <summary>
        /// True only when the atlas has loaded its base, its frame parameters and its texture; the
        /// texture test uses UnityEngine.Object's bool conversion, which is also false for a
        /// destroyed texture.
        /// </summary>
        public override bool IsActive
        {
            get
            {
                return 
                    mTextureAtlas.AtlasBase != null 
                    &&
                    mTextureAtlas.AtlasBase.AtlasFrameParams != null 
                    &&
                    mTextureAtlas.AtlasBase.Texture
                    ;
            }
        }

        /// <summary>
        /// Rebuilds the whole mesh from mSprites; with no sprites it still clears, swaps and pushes
        /// an empty mesh, so the previous frame's quads disappear.
        /// </summary>
        public void Render(GfxRenderAction ra, int renderOrderId)
        {
            int inputCount = mSprites.Count();
            int outputVertice = 0;
            int outputVertice_p1 = 1;
            int outputVertice_p2 = 2;
            int outputVertice_p3 = 3;

            int outputIndice = 0;

            if (inputCount > 0)
            {
                GfxParametricCurves pc = Singleton<Gfx>.Inst.ParametricCurves;

                if (inputCount > 0x3fff)//  and the way we compose sprites sorting bitmask (see RenderParticles)
                {
                    // Sprites past this cap are neither drawn nor carried over, because mSprites
                    // is cleared after the loop.
                    inputCount = 0x3fff;
                }

                // Counts by object visibility alone, so dead sprites and sprites that expire this
                // frame are included; the buffers can end up larger than what is written, and the
                // real counts go to UpdateMeshData.
                int inViewFrustumCounter = 0;
                for (int i=0 ; i<inputCount ; ++i)
                    if (mSprites[i].FxObject.InViewFrustum)
                        ++inViewFrustumCounter;

                Texture textureRef = mTextureAtlas.AtlasBase.Texture;
                // Comparing with the last bound texture means SetTexture runs only when the atlas
                // switches textures.
                if (mAtlasTextureCache != textureRef)
                {
                    mAtlasTextureCache = textureRef;
                    Primitive.Material.SetTexture("_MainTex", textureRef);
                }

                Texture alphaTextureRef = mTextureAtlas.AtlasBase.AlphaTexture;
                if (mAtlasAlphaTextureCache != alphaTextureRef)
                {
                    mAtlasAlphaTextureCache = alphaTextureRef;
                    Primitive.Material.SetTexture("_AlphaTex", alphaTextureRef);
                }

                // Buffer sizes are derived from the visible count, e.g. 10 visible sprites give
                // numTris 20 and newVertexCount 40, which covers the 4 vertices and 6 indices
                // each quad writes.
                int numTris = inViewFrustumCounter * 2;
                // One clock read is shared by all sprites in this pass.
                float particleTime = FxManager.Time;

                int newVertexCount = numTris * 2;

                ReallocateData(numTris, newVertexCount, 0, false);

                // Only the per-sprite maths is timed; the mesh upload afterwards falls outside it.
                ra.mPerformanceFxMath.Start();

                for (int i=0 ; i<inputCount ; ++i)
                {
                    FxSprite sprite = mSprites[i];
                    FxObject fxo = sprite.FxObject;

                    float size_r = 0;
                    float size_h = 0;
                    float size_v = 0;
                    float uv_left = 0;
                    float uv_top = 0;
                    float uv_right = 0;
                    float uv_bottom = 0;
                    float pos_x = 0;
                    float pos_y = 0;
                    float pos_z = 0;
                    float dir_x = 0;
                    float dir_y = 0;
                    // These defaults leave a sprite with zero size and black colour if neither
                    // keyframe branch sets its values.
                    UnityEngine.Color32 color = Color32Utils.Black;
                    // -1 means the values were already interpolated into the locals; any other
                    // value names a keyframe to copy further down.
                    int keyframeIndex = -1;
                    float ptp_x = 0;
                    float ptp_y = 0;
                    float ptp_z = 0;

                    if ((sprite.Flags & FxSprite.Flag.Dead) == 0)
                    {
                        bool useObjectTime = ((fxo.Flags & FxObject.Flag.SpriteUseObjectTime) != 0);
                        // The age either follows the owning object's sequencer or counts from
                        // birth scaled by LifeTimeMultiplier; e.g. a sprite born at 2.0 with
                        // multiplier 0.5 has age 1.0 when FxManager.Time is 4.0.
                        float localParticleTime = useObjectTime ? fxo.SequencerTime : (particleTime - sprite.BirthTime) * sprite.LifeTimeMultiplier;

                        // The dead flag stays set, so a sprite past its lifetime is left out of
                        // mSpritesNext below and its object is flagged as having dead sprites.
                        if (localParticleTime > sprite.LifeTime)
                        {
                            sprite.Flags |= FxSprite.Flag.Dead;
                        }
                        else
                        if (fxo.InViewFrustum)
                        {
                            FxObjectEventParams parameters = sprite.Params;

                            pos_x = fxo.PosX;
                            pos_y = fxo.PosY;
                            pos_z = fxo.PosZ;

                            dir_x = fxo.DirX;
                            dir_y = fxo.DirY;

                            // The offset's x and y slots are swapped here (ptp_y takes Offset.x,
                            // ptp_x takes Offset.y), and the keyframe Pos uses the same crossed
                            // layout below.
                            ptp_y = parameters.Offset.x;
                            ptp_x = parameters.Offset.y;
                            ptp_z = 0f;
                            ptp_y += sprite.OffsetY;
                            ptp_x += sprite.OffsetX;
                            ptp_z += sprite.OffsetZ;

                            // SPRITE ANIM
                            {
                                int animFrame = 0;
                                int animFrames = parameters.SpriteData.UVs.Length;
                                // animation
                                if (animFrames > 1)
                                {
                                    // Example: 4 frames, AnimSpeed 10 and age 0.55 give index 5; a
                                    // looping animation wraps to frame 1, otherwise the clamp
                                    // holds frame 3.
                                    float index_f = localParticleTime * parameters.SpriteData.AnimSpeed;
                                    animFrame = (int)index_f;                                    
                                    if ((parameters.SpriteData.Flags & Game.Params.FxObjectEventSpriteParams.Flag.Loop) != 0)
                                        animFrame = animFrame % animFrames;
                                    animFrame = Mathf.Clamp(animFrame, 0, animFrames - 1);
                                }

                                // uv	
                                Vector4 uvrs = parameters.SpriteData.UVs[animFrame];
                                uv_left = uvrs.x;
                                uv_top = uvrs.y;
                                uv_right = uvrs.z;
                                uv_bottom = uvrs.w;
                            }

                            // interpolation between keyframes
                            if (useObjectTime)
                            {
                                // In object-time mode the lifetime test and the animation frame
                                // above used the raw sequencer time, but keyframes use the scaled
                                // time.
                                localParticleTime *= sprite.LifeTimeMultiplier;
                            }
                            FxObjectKeyframeParams[] keyframes = parameters.SpriteData.Keyframes;
                            int keyframesCount = keyframes.Length;
                            if (keyframesCount > 1)
                            {
                                float lastKeyTime = keyframes[keyframesCount - 1].Time;
                                // wrap mode
                                if (parameters.SpriteData.KeyframeWrap != Game.Params.FxObjectEventSpriteParams.KeyframeWrapType.Clamp)
                                {
                                    if (parameters.SpriteData.KeyframeWrap == Game.Params.FxObjectEventSpriteParams.KeyframeWrapType.Loop)
                                    {
                                        // Loop example: with the last key at 2.0, an age of 5.5
                                        // becomes 1.5.
                                        localParticleTime = localParticleTime % lastKeyTime;
                                    }
                                    else // FxObjectEvent::keyframeWrap_PingPong
                                    {
                                        // Ping-pong runs forward and then back over twice the
                                        // span; with the last key at 2.0, an age of 3.5 gives fmod
                                        // 3.5, which mirrors to 0.5.
                                        float fll = lastKeyTime * 2;
                                        float fmod = localParticleTime % fll;
                                        localParticleTime = (fmod <= lastKeyTime) ? fmod : fll - fmod;
                                    }
                                }

                                // At or past the last key, the last keyframe is used as it is,
                                // which is also how Clamp holds the end pose.
                                if (lastKeyTime <= localParticleTime)
                                {
                                    keyframeIndex = keyframesCount - 1;
                                }
                                else
                                {
                                    // Finds the first key at or after the current time; one must
                                    // exist, because this branch runs only when the last key time
                                    // exceeds the current time.
                                    for (int j = 0; j < keyframesCount; ++j)
                                    {
                                        if (keyframes[j].Time >= localParticleTime)
                                        {
                                            // At or before the first key there is nothing to blend
                                            // with, so keyframe 0 is copied further down.
                                            if (j == 0)
                                            {
                                                keyframeIndex = j;
                                            }
                                            else
                                            {
                                                //interpolate between two keyframes
                                                FxObjectKeyframeParams prevKey = keyframes[j - 1];
                                                FxObjectKeyframeParams nextKey = keyframes[j];
                                                // Example: keys at 1.0 and 2.0 with time 1.25 give
                                                // alpha 0.25, so each value is 75% of the previous
                                                // key plus 25% of the next.
                                                float alpha = (localParticleTime - prevKey.Time) / (nextKey.Time - prevKey.Time);

                                                float invAlpha = 1f - alpha;
                                                size_h = invAlpha * prevKey.Size.x + alpha * nextKey.Size.x;
                                                size_v = invAlpha * prevKey.Size.y + alpha * nextKey.Size.y;

                                                size_r = invAlpha * prevKey.Angle + alpha * nextKey.Angle;

                                                color = UnityEngine.Color32.Lerp(prevKey.Color, nextKey.Color, alpha);

                                                // Keyframe positions are added to the sprite offset
                                                // rather than replacing it.
                                                ptp_y += invAlpha * prevKey.Pos.x + alpha * nextKey.Pos.x;
                                                ptp_x += invAlpha * prevKey.Pos.y + alpha * nextKey.Pos.y;
                                                ptp_z += invAlpha * prevKey.Pos.z + alpha * nextKey.Pos.z;
                                            }
                                            break;
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // With a single keyframe there is nothing to interpolate, so that
                                // keyframe is copied directly.
                                keyframeIndex = 0;
                            }

                        }
                    }

                    // The dead flag is tested here, outside the branch above, so sprites that were
                    // already dead on entry also mark their object.
                    if ((sprite.Flags & FxSprite.Flag.Dead) != 0)
                    {
                        fxo.Flags |= FxObject.Flag.HasDeadSprites;
                    }
                    else
                    {
                        if (fxo.InViewFrustum)
                        {
                            // Copies the keyframe chosen above (the first, the last or the only
                            // one); when values were interpolated this block is skipped and those
                            // values stay.
                            if (keyframeIndex != -1)
                            {
                                size_h = sprite.Params.SpriteData.Keyframes[keyframeIndex].Size.x;
                                size_v = sprite.Params.SpriteData.Keyframes[keyframeIndex].Size.y;
                                size_r = sprite.Params.SpriteData.Keyframes[keyframeIndex].Angle;
                                color = sprite.Params.SpriteData.Keyframes[keyframeIndex].Color;

                                ptp_y += sprite.Params.SpriteData.Keyframes[keyframeIndex].Pos.x;
                                ptp_x += sprite.Params.SpriteData.Keyframes[keyframeIndex].Pos.y;
                                ptp_z += sprite.Params.SpriteData.Keyframes[keyframeIndex].Pos.z;
                            }

                            // Object intensity scales size here, not colour; e.g. Scale 2 with
                            // Intensity 0.5 leaves the sizes unchanged.
                            float scale = sprite.Scale * fxo.Intensity;
                            size_h *= scale;
                            size_v *= scale;

                            size_r += sprite.Rotation;
                            // A positive angle is replaced by 2π minus that angle, so 0.5 becomes
                            // about 5.78; zero and negative angles pass through unchanged.
                            if (size_r > 0) size_r = Mathf.PI * 2 - size_r;

                            // fade curve
                            if (sprite.Params.SpriteData.FadeCurve != GfxParametricCurves.Type.None)
                            {
                                byte curveByte = pc.Get(sprite.Params.SpriteData.FadeCurve).Byte;
                                // Alpha is multiplied by the curve byte taken as a fraction of
                                // 256; e.g. alpha 200 with curve byte 128 gives 100, and even 255
                                // with 255 gives 254.
                                color.a = (byte)((color.a * curveByte) >> 8);
                            }

                            // Only depth takes the z offset directly; the x and y offsets travel
                            // separately in the tangent.
                            pos_z += ptp_z;

                            // All four vertices share the sprite centre, with the rotation in z,
                            // so corner placement comes from the signed sizes in the tangent
                            // rather than from the position.
                            mVertices[outputVertice   ].Set(pos_x, pos_y, size_r);
                            mVertices[outputVertice_p1].Set(pos_x, pos_y, size_r);
                            mVertices[outputVertice_p2].Set(pos_x, pos_y, size_r);
                            mVertices[outputVertice_p3].Set(pos_x, pos_y, size_r);

                            // The sign pattern in the tangent's last two slots marks each corner,
                            // and it matches the UV corner each vertex receives below.
                            mTangents[outputVertice   ].Set(ptp_y, ptp_x, -size_h, -size_v);
                            mTangents[outputVertice_p1].Set(ptp_y, ptp_x,  size_h, -size_v);
                            mTangents[outputVertice_p2].Set(ptp_y, ptp_x, -size_h,  size_v);
                            mTangents[outputVertice_p3].Set(ptp_y, ptp_x,  size_h,  size_v);

                            mUvs[outputVertice   ].Set(uv_left,  uv_top);
                            mUvs[outputVertice_p1].Set(uv_right, uv_top);
                            mUvs[outputVertice_p2].Set(uv_left,  uv_bottom);
                            mUvs[outputVertice_p3].Set(uv_right, uv_bottom);

                            // Normals carry the parent object's direction and the final depth
                            // rather than a surface normal.
                            mNormals[outputVertice   ].Set(dir_x, dir_y, pos_z);
                            mNormals[outputVertice_p1].Set(dir_x, dir_y, pos_z);
                            mNormals[outputVertice_p2].Set(dir_x, dir_y, pos_z);
                            mNormals[outputVertice_p3].Set(dir_x, dir_y, pos_z);

                            mColors[outputVertice   ] = color;
                            mColors[outputVertice_p1] = color;
                            mColors[outputVertice_p2] = color;
                            mColors[outputVertice_p3] = color;

                            // The two triangles (p2, p1, p0) and (p2, p3, p1) cover the quad and
                            // share the same winding order.
                            mIndicies[outputIndice + 0] = outputVertice_p2;
                            mIndicies[outputIndice + 1] = outputVertice_p1;
                            mIndicies[outputIndice + 2] = outputVertice;

                            mIndicies[outputIndice + 3] = outputVertice_p2;
                            mIndicies[outputIndice + 4] = outputVertice_p3;
                            mIndicies[outputIndice + 5] = outputVertice_p1;

                            // The four vertex cursors and the index cursor advance together, so
                            // the indices always point into this quad's block of four vertices.
                            outputVertice += 4;
                            outputVertice_p1 += 4;
                            outputVertice_p2 += 4;
                            outputVertice_p3 += 4;
                            outputIndice += 6;
                        }

                        // Every live sprite, visible or not, is kept for the next frame; only dead
                        // sprites are left out.
                        mSpritesNext.Add(sprite);
                    }
                }
                ra.mPerformanceFxMath.Stop();
            }

            // Clearing before the swap empties the list that becomes mSpritesNext, so the next
            // Render starts with an empty carry-over list.
            mSprites.Clear();
            // swap
            System.Collections.Generic.List<FxSprite> tmp = mSpritesNext;
            mSpritesNext = mSprites;
            mSprites = tmp;

            // Passes the counts actually written, which can be lower than the sizes allocated
            // earlier.
            UpdateMeshData(outputIndice, outputVertice, null, false);

            // Each quad wrote six indices, so this is the number of quads drawn.
            int visibleCount = outputIndice / 6;
            Update(renderOrderId, visibleCount);
            // The render statistics count only passes in which this atlas drew something.
            if (outputIndice > 0)
            {
                Gfx.RenderCallCount++;
                Gfx.FxSpritesRenderedCount += visibleCount;
            }
        }
    }
}
