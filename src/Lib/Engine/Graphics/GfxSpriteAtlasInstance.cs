/*
 * Batches every sprite that uses one texture atlas into a single mesh, which is rebuilt only on
 * calls where Render is asked to refresh. The constructor builds the primitive and its material,
 * binds the atlas texture and gets the atlas from Gfx. AddSprite and RemoveSprite keep the sprite
 * list and the atlas reference count in step, with one reference per listed sprite. Render first
 * updates the sprites and counts those inside the view frustum to size the buffers, then writes
 * four vertices and two triangles for each drawn sprite and passes the counts to the base class.
 * Depth comes from list order when AutoSort is on, and otherwise from each sprite's own Depth.
 */
using System.Collections.Generic;
using Lib.Core;
using Lib.Core.Math;
using Lib.Core.Utils;
using Lib.Engine.Graphics.Display;
using Lib.Engine.Params;
using UnityEngine;
using Component = UnityEngine.Component;

namespace Lib.Engine.Graphics
{
    public class GfxSpriteAtlasInstance : GfxInstanceBase
    {
        protected GfxTextureAtlas mTextureAtlas;
        protected List<GfxSprite> mSprites;
        /// <summary>
        /// Span between depthNear and depthFar. Sprites are placed from mDepthNear up to mDepthNear
        /// plus this range.
        /// </summary>
        protected float mDepthRange;
        protected float mDepthNear;
        public static bool Disabled = false;

        /// <summary>
        /// Cleared by AddSprite and set by Sort. With AutoSort, Render sorts again only while this
        /// is false.
        /// </summary>
        public bool Sorted;
        public bool AutoSort;
        public static bool DisabledChanged = false;

        /// <summary>
        /// depthNear and depthFar both default to 0, which gives a zero range and puts every sprite
        /// at depth 0.
        /// </summary>
        public GfxSpriteAtlasInstance(string name, GfxAtlasBase abDescr, GfxViewport vp, GameObject gaRoot,
                            float depthNear = 0f, float depthFar = 0f, Material viewportMaterial = null)
        {
            mSprites = new List<GfxSprite>();
            Primitive = new GfxPrimitive(vp.Name + " # " + name, true, gaRoot, GfxPrimitive.RendererType.Mesh);

            Material material = null;
            UseColors = true;
            // A viewport material is copied rather than shared, so the texture, keyword and blend
            // changes below affect only this instance.
            if (viewportMaterial != null)
            {
                material = new Material(viewportMaterial);
            }
            else
            {
                material =
                    new Material(
                        Singleton<Gfx>.Inst.GetMaterialTemplate("MaterialTemplates/TexturedColorSprite"));
            }
            DebugUtils.Assert(material != null, "GfxSpriteAtlasInstance: material is null");

            Primitive.Material = material;
            mDepthRange = (depthFar - depthNear);
            mDepthNear = depthNear;
            AutoSort = vp.AutoSort;

            mTextureAtlas = Singleton<Gfx>.Inst.GetTextureAtlas(name, abDescr);
            mAtlasTextureCache = mTextureAtlas.AtlasBase.Texture;
            material.mainTexture = mAtlasTextureCache;
            material.EnableKeyword("USE_ALPHA_TEXTURES");
            // Additive blending is chosen when the viewport name contains "add" after its first
            // character, because IndexOf must return more than 0. Any other name gets the default
            // blend.
            Gfx.SetMaterialAlphaBlendMode(material,
                vp.Name.IndexOf("add") > 0 ? Gfx.AlphaBlend.Additive : Gfx.AlphaBlend.Default);

            // Runs last because the DualTint tag it reads belongs to the material's shader, which
            // is fixed by now.
            ScanMaterialTags(material);
        }

        public GfxTextureAtlas TextureAtlas
        {
            get { return mTextureAtlas; }
        }

        public override void Dispose()
        {
            // Each sprite's Dispose removes it from mSprites, so the list is walked from its end.
            for (int i = mSprites.Count - 1; i >= 0; i--)
            {
                mSprites[i].Dispose();
            }
            mSprites.Clear();
            base.Dispose();
        }

        /// <summary>
        /// Linear search with ==. It returns -1 when the sprite is absent or the list is null, so
        /// AddSprite and RemoveSprite both take time in proportion to the sprite count.
        /// </summary>
        protected int GetSpriteIndex(GfxSprite sprite)
        {
            if (mSprites != null)
            {
                for (int i = 0; i < mSprites.Count; i++)
                {
                    if (mSprites[i] == sprite)
                    {
                        return i;
                    }
                }
            }
            return -1;
        }

        private void ScanMaterialTags(Material material)
        {
            // Unity's GetTag returns an empty string when the shader has no such tag, so any
            // non-empty value turns on dual tinting. Render then pushes the lighting's shadow and
            // highlight tints to the material on every drawn refresh.
            string tagValue = material.GetTag("DualTint", false);
            if (tagValue != string.Empty)
            {
                mDualTinting = true;
            }
        }

        public void AddSprite(GfxSprite sprite)
        {
            // Each added sprite takes one atlas reference, which RemoveSprite gives back. The
            // atlas unloads its textures when the count reaches zero.
            if (mTextureAtlas != null)
                mTextureAtlas.AddRef();

            DebugUtils.Assert(GetSpriteIndex(sprite) < 0, "AddSprite: Invalid sprite index");
            mSprites.Add(sprite);
            // A new sprite can break the order, so AutoSort sorts again on the next refresh that
            // draws something.
            Sorted = false;
        }

        public void RemoveSprite(GfxSprite sprite)
        {
            // Only a sprite in the list holds an atlas reference, so an unknown sprite releases none.
            int index = GetSpriteIndex(sprite);
            if (index >= 0)
            {
                if (mTextureAtlas != null)
                    mTextureAtlas.Release();

                mSprites.RemoveAt(index);
            }
        }

        public void Sort()
        {
            // Uses GfxSprite's own default comparison. With AutoSort the resulting list order
            // becomes depth order, since earlier sprites are placed farther away.
            mSprites.Sort();
            Sorted = true;
        }

        private float mSpriteAtlasDt = 0;
        private bool mForceRefresh = false;
        private bool mDualTinting = false;


        public bool ForceRefresh
        {
            set { mForceRefresh = value; }
        }

        public override bool IsActive
        {
            // True only once the atlas base has a texture. Render also refreshes Active whenever
            // the atlas texture or alpha texture changes.
            get { return mTextureAtlas.IsTextureLoaded; }
        }

        public void Render(GfxRenderAction ra, GfxViewport vp, int renderOrderId, float dt, bool refresh)
        {
            // Time keeps adding up across skipped calls and reaches the sprites in one piece on
            // the next refresh. For example, three calls of 0.016 where only the last refreshes
            // update every sprite with 0.048.
            mSpriteAtlasDt += dt;
            if (!refresh && !mForceRefresh)
                return; // no need to refresh
            // A forced refresh is used up by a single render.
            mForceRefresh = false;
            dt = mSpriteAtlasDt;
            mSpriteAtlasDt = 0;
            var spriteCount = mSprites.Count;
            var numIndicies = 0;

            var numVerticies = 0; // 4 vertices per sprite
            int vertexIndex1 = 1;
            int vertexIndex2 = 2;
            int vertexIndex3 = 3;

            if (spriteCount > 0)
            {
                Texture texture = mTextureAtlas.AtlasBase.Texture;
                // The texture is compared with the cached one on each refresh, so an atlas whose
                // texture loads or changes later is picked up without building a new material.
                if (mTextureAtlas != null && mTextureAtlas.AtlasBase != null &&
                    mAtlasTextureCache != texture)
                {
                    Primitive.Material.mainTexture = texture;
                    mAtlasTextureCache = texture;
                    Active = mTextureAtlas.IsTextureLoaded;
                }

                Texture alphaTex = mTextureAtlas.AtlasBase.AlphaTexture;
                // The alpha texture is tracked the same way and bound to the material's _AlphaTex
                // property.
                if (mAtlasAlphaTextureCache != alphaTex)
                {
                    mAtlasAlphaTextureCache = alphaTex;
                    Primitive.Material.SetTexture("_AlphaTex", alphaTex);
                    Active = mTextureAtlas.IsTextureLoaded;
                }

                if (mAtlasTextureCache != null)
                {
                    // count sprites in frustum
                    int spritesInFrustum = 0;
                    // First pass: updates every sprite with the accumulated time and flags the
                    // visible ones that lie in the frustum and are not below the minimum size. The
                    // resulting count sizes the buffers, so this pass must finish before anything
                    // is written.
                    for (var i = 0; i < spriteCount; i++)
                    {
                        GfxSprite sp = mSprites[i];
                        sp.Update(dt);
                        if (sp.Visible)
                        {
                            sp.InViewFrustum = ra.ViewFrustum.IsLargerAreaVisible(sp.Area);
                            if (sp.InViewFrustum)
                                spritesInFrustum++;
                        }
                    }
                    // With no sprite in view nothing is written, and the mesh data below is
                    // updated with zero counts.
                    if (spritesInFrustum > 0)
                    {
                        // Sorting happens only here, when something will be drawn, so the list can
                        // stay unsorted while everything is off screen.
                        if (AutoSort && !Sorted)
                            Sort();

                        Material material = Primitive.Material;

                        if (mDualTinting)
                        {
                            material.SetColor("_TintShadow", ra.Lighting.TintColorShadow);
                            material.SetColor("_TintHighlight", ra.Lighting.TintColorHighlight);
                        }

                        // With AutoSort the first drawn sprite starts at the far end, depthNear
                        // plus the range, and each later one is 0.001 closer. Later list entries
                        // therefore draw in front.
                        float depth = mDepthNear + mDepthRange;

                        int maxTriangles = spritesInFrustum * 2;
                        int maxVertices = spritesInFrustum * 4;
                        // Two triangles and four vertices per counted sprite. The second pass
                        // draws only sprites flagged in the first pass, so it writes within these
                        // sizes.
                        ReallocateData(maxTriangles, maxVertices);

                        // rendering
                        Gfx.RenderCallCount++;
                        Gfx.SpritesRenderedCount += spritesInFrustum;
                        for (var i = 0; i < spriteCount; i++)
                        {
                            GfxSprite sp = mSprites[i];
                            // A hidden sprite's InViewFrustum flag was not refreshed this frame,
                            // so Visible is checked as well.
                            if (!sp.Visible || !sp.InViewFrustum)
                                continue;
                            Rect area = sp.Area;
                            bool isVisible = ra.ViewFrustum.IsAreaVisible(area);
                            if (!isVisible)
                                continue;
                            Color32 color = sp.Color;

                            SpriteInfoParams spriteInfo = sp.AtlasInfo.GetInfo(sp.GetFrameIndex());
                            // Without AutoSort, a sprite Depth of 0 maps to the far end and 1 to
                            // the near end. For example, near 0, far 10 and Depth 0.25 give 0 + 10
                            // * 0.75 = 7.5.
                            float spriteDepth = AutoSort
                                                    ? depth
                                                    : (mDepthNear + mDepthRange * (1.0f - sp.Depth));
                            depth -= 0.001f;
                            float x1 = area.xMin;
                            float x2 = area.xMax;
                            float y1 = area.yMin;
                            float y2 = area.yMax;

                            float u1 = spriteInfo.Umin;
                            float u2 = spriteInfo.Umax;
                            // Corners go at offsets 0 to 3 from the sprite's first vertex in this
                            // order: (xMin,yMin), (xMax,yMin), (xMin,yMax), (xMax,yMax).
                            mVertices[numVerticies].Set(x1, y1, spriteDepth);
                            mVertices[vertexIndex1].Set(x2, y1, spriteDepth);
                            mVertices[vertexIndex2].Set(x1, y2, spriteDepth);
                            mVertices[vertexIndex3].Set(x2, y2, spriteDepth);
                            // Atlas V values are turned into 1 - V, with Vmin on the yMin corners
                            // and Vmax on the yMax corners.
                            mUvs[numVerticies].Set(u1, 1.0f - spriteInfo.Vmin);
                            mUvs[vertexIndex1].Set(u2, 1.0f - spriteInfo.Vmin);
                            mUvs[vertexIndex2].Set(u1, 1.0f - spriteInfo.Vmax);
                            mUvs[vertexIndex3].Set(u2, 1.0f - spriteInfo.Vmax);

                            mColors[numVerticies] = color;
                            mColors[vertexIndex1] = color;
                            mColors[vertexIndex2] = color;
                            mColors[vertexIndex3] = color;

                            // Each quad is two triangles, corners 2,1,0 and 2,3,1, which share the
                            // diagonal between corners 1 and 2. For the second sprite these become
                            // 6,5,4 and 6,7,5.
                            mIndicies[numIndicies] = vertexIndex2;
                            mIndicies[numIndicies + 1] = vertexIndex1;
                            mIndicies[numIndicies + 2] = numVerticies;
                            mIndicies[numIndicies + 3] = vertexIndex2;
                            mIndicies[numIndicies + 4] = vertexIndex3;
                            mIndicies[numIndicies + 5] = vertexIndex1;

                            numVerticies += 4;
                            vertexIndex1 += 4;
                            vertexIndex2 += 4;
                            vertexIndex3 += 4;
                            numIndicies += (3 * 2);
                        }
                    }

                    // debug
                    RenderBoungingBoxes(ra);
                }
            }

            // update mesh data
            UpdateMeshData(numIndicies, numVerticies);
            // Passes the number of sprites drawn, since each sprite adds six indices.
            Update(renderOrderId, numIndicies / (3 * 2));
        }

        private void RenderBoungingBoxes(GfxRenderAction ra)
        {
            // Runs only when bounding-box debug rendering is on. Every sprite gets a box: white
            // when visible and in the frustum, cyan when visible but outside it, grey when hidden.
            if ((Singleton<Gfx>.Inst.DebugRendering & Gfx.DebugRender.BoundingBoxDisplay) != 0)
            {
                for (int i = 0; i < mSprites.Count; i++)
                {
                    ra.Debug.AddBox2DArea(mSprites[i].Area,
                        mSprites[i].Visible
                            ? mSprites[i].InViewFrustum ? Color32Utils.White : Color32Utils.Cyan
                            : Color32Utils.Grey);
                }
            }
        }

    }
}
