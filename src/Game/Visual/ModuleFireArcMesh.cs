/*
 * Builds an additively blended ring mesh that shows a module's firing range around it in isometric
 * space, with sprites from a texture atlas. InitData must run first to fill the static per-size
 * offset tables that bend the ring to follow a 2x2, 2x1 or 1x2 module footprint; Init then stores
 * the ranges and calls Generate. Generate lays out an outer cap band, a fill band and, for a hard
 * minimum range, an inner cap band, each written by GenerateSection as a closed strip of 200
 * quads. Render rebinds the atlas texture whenever the atlas swaps it.
 */
using Game.Params;
using Lib.Core.Math;
using Lib.Core.Utils;
using Lib.Engine.Graphics;
using Lib.Engine.Params;
using UnityEngine;
using Lib.Core.Logging;

namespace Game.Visual
{
    class ModuleFireArcMesh : GfxMeshAtlasInstance
    {
        /// <summary>
        /// These constants double as row indices into sModule.
        /// </summary>
        public const int MODULE_SIZE_2x2 = 0;
        public const int MODULE_SIZE_2x1 = 1;
        public const int MODULE_SIZE_1x2 = 2;

        public ModuleFireArcMesh(ModuleFireArcParams p, GfxTextureAtlas atlas, string viewportName) :
            base(atlas, Singleton<Lib.Engine.Graphics.Gfx>.Inst.GetViewport(viewportName), string.Empty)
        {
            mModuleFireArcParams = p;

            // Each instance gets its own material copy, so Alpha and the texture can be set per
            // arc.
            Material material = new Material(Singleton<global::Lib.Engine.Graphics.Gfx>.Inst.GetMaterialTemplate("MaterialTemplates/ModuleFireArc"));
            DebugUtils.Assert(material != null, "ModuleFireArcMesh: material is null");
            mAtlasTextureCache = mTextureAtlas.AtlasBase.Texture;
            material.SetTexture("_MainTex", mAtlasTextureCache);
            global::Lib.Engine.Graphics.Gfx.SetMaterialAlphaBlendMode(material, global::Lib.Engine.Graphics.Gfx.AlphaBlend.Add);

            Primitive.Material = material;

            // Enables the per-vertex colors that GenerateSection fills from each section's color.
            UseColors = true;
        }

        private static Lib.Core.Logging.Logger log = Lib.Core.Logging.Log.GetLoggerForClass(typeof(ModuleFireArcMesh));

        public override void Render(GfxRenderAction ra, int renderOrderId)
        {
            Texture t = mTextureAtlas.AtlasBase.Texture;
            // The atlas can replace its texture, so the cached reference is compared each frame
            // and the material is rebound on change.
            if (mAtlasTextureCache != t)
            {
                mAtlasTextureCache = t;
                OnTextureUpdate();
                Primitive.Material.SetTexture("_MainTex", t);
            }
            base.Render(ra, renderOrderId);
        }

        /// <summary>
        /// Ranges are in server units; the mesh is built only here, so changing them needs another
        /// Init call.
        /// </summary>
        public void Init(int moduleSize, float minRange, float maxRange, bool minRangeHard)
        {
            mMinRange = minRange;
            mMaxRange = maxRange;
            mMinRangeHard = minRangeHard;
            Generate(moduleSize);
        }

        public bool Visible
        {
            set
            {
                Primitive.GetGameObject.SetActive(value);
            }
        }

        public float Alpha
        {
            set
            {
                // Alpha goes into the material color with white RGB, clamped to 0..1.
                Primitive.Material.SetColor("_Color", new Color(1, 1, 1, MathUtils.Clamp(value, 0, 1)));
            }
        }

        /// <summary>
        /// Segments per full turn; the tables and strips hold one extra entry to close the ring.
        /// </summary>
        static uint sNumSegments = 200;
        float mMinRange = 0;
        float mMaxRange = 0;
        bool mMinRangeHard = true;

        /// <summary>
        /// One offset table per module size, indexed by segment; the arrays stay zero until
        /// InitData runs, so an arc built earlier is a plain circle in server space.
        /// </summary>
        static float[][] sModule = new float[][] {new float[sNumSegments + 1], new float[sNumSegments + 1], new float[sNumSegments + 1]};

        ModuleFireArcParams mModuleFireArcParams;
        /// <summary>
        /// Strips any prefix up to the first colon, so "a:b" is looked up as "b"; an empty url
        /// yields a default sprite info with HotspotX -99999.
        /// </summary>
        SpriteInfoParams GetTextureInfo(ModuleFireArcParams.Item section)
        {
            string url = section.Url;
            if (string.IsNullOrEmpty(url))
            {
                return new SpriteInfoParams() { HotspotX = -99999.0f };
            }
            int level = url.IndexOf(":");
            if (level >= 0 )
            {
                url = url.Substring(level + 1);
            }
            return mTextureAtlas.GetInfo(url, false).GetInfo(0);
        }

        void AddVertex(int vertexIndex, float x, float y, float u, float v, Color color)
        {
            mVertices[vertexIndex].Set(x, y, 0);
            mUvs[vertexIndex].Set(u, v);
            mColors[vertexIndex] = color;
        }

        void GenerateSection(int moduleSize, int sectionIndex, float minRange, float maxRange, bool updateMinRange, bool updateMaxRange, ModuleFireArcParams.Item section)
        {
            SpriteInfoParams texInfo = GetTextureInfo(section);

            // V is flipped, so the inner edge samples 1 - Vmin and the outer edge 1 - Vmax.
            float v0 = 1 - texInfo.Vmin;
            float v1 = 1 - texInfo.Vmax;

            // Each section owns 201 vertex pairs (402 vertices) and 200 quads of two triangles
            // (1200 index slots), so section 1 starts at vertex 402 and index 1200.
            int numVertices = ((int)sNumSegments + 1) * 2;
            int numIndecies = (int)sNumSegments * 2;
            int indexOffset = numIndecies * sectionIndex * 3;
            int vertexOffset = numVertices * sectionIndex;

            var iso = Lib.Engine.Graphics.Fx.FxManager.mIso;

            float arc = ((2 * (float)System.Math.PI) / sNumSegments);
            float angle = 0;
            // U advances evenly from Umin to Umax around the ring.
            float u0 = (texInfo.Umax - texInfo.Umin) / sNumSegments;
            float u = texInfo.Umin;
            
            Vector2 dir = new Vector2(1.0f, 0.0f);
            Vector2 iso_pos;
            // Each edge can be pushed out by the footprint offset for its angle; without the flag
            // it stays at the plain range.
            float r0 = minRange + (updateMinRange ? sModule[moduleSize][0] : 0);
            float r1 = maxRange + (updateMaxRange ? sModule[moduleSize][0] : 0);
            // The first pair sits at angle 0, with the inner edge in the even slot and the outer
            // edge in the next.
            iso.serverToIsoCoords(dir.x * r0, dir.y * r0, out iso_pos);
            AddVertex(vertexOffset, iso_pos.x, iso_pos.y, u, v0, section.Color);
            iso.serverToIsoCoords(dir.x * r1, dir.y * r1, out iso_pos);
            AddVertex(vertexOffset + 1, iso_pos.x, iso_pos.y, u, v1, section.Color);
            for (uint i = 1; i < sNumSegments; ++i)
            {
                u += u0;
                angle += arc;
                dir = MathUtils.Vec2FromAngle(angle);
                r0 = minRange + (updateMinRange ? sModule[moduleSize][i] : 0);
                r1 = maxRange + (updateMaxRange ? sModule[moduleSize][i] : 0);
                iso.serverToIsoCoords(dir.x * r0, dir.y * r0, out iso_pos);
                AddVertex(vertexOffset + 2, iso_pos.x, iso_pos.y, u, v0, section.Color);
                iso.serverToIsoCoords(dir.x * r1, dir.y * r1, out iso_pos);
                AddVertex(vertexOffset + 3, iso_pos.x, iso_pos.y, u, v1, section.Color);
                // Two triangles join the previous pair (vertexOffset, +1) to the new pair (+2,
                // +3).
                mIndicies[indexOffset] = vertexOffset;
                mIndicies[indexOffset + 1] = vertexOffset + 3;
                mIndicies[indexOffset + 2] = vertexOffset + 2;
                mIndicies[indexOffset + 3] = vertexOffset;
                mIndicies[indexOffset + 4] = vertexOffset + 1;
                mIndicies[indexOffset + 5] = vertexOffset + 3;
                indexOffset += 6;
                vertexOffset += 2;
            }
            // The closing pair repeats angle 0 with U at Umax, so the ring closes without the
            // texture wrapping back to Umin; 1 + 199 + 1 pairs fill all 201 slots.
            dir.x = 1;
            dir.y = 0;
            u = texInfo.Umax;
            r0 = minRange + (updateMinRange ? sModule[moduleSize][0] : 0);
            r1 = maxRange + (updateMaxRange ? sModule[moduleSize][0] : 0);
            iso.serverToIsoCoords(dir.x * r0, dir.y * r0, out iso_pos);
            AddVertex(vertexOffset + 2, iso_pos.x, iso_pos.y, u, v0, section.Color);
            iso.serverToIsoCoords(dir.x * r1, dir.y * r1, out iso_pos);
            AddVertex(vertexOffset + 3, iso_pos.x, iso_pos.y, u, v1, section.Color);
            mIndicies[indexOffset] = vertexOffset;
            mIndicies[indexOffset + 1] = vertexOffset + 3;
            mIndicies[indexOffset + 2] = vertexOffset + 2;
            mIndicies[indexOffset + 3] = vertexOffset;
            mIndicies[indexOffset + 4] = vertexOffset + 1;
            mIndicies[indexOffset + 5] = vertexOffset + 3;
            indexOffset += 6;
        }

        void Generate(int moduleSize)
        {
            const int minSections = 2;
            // A third section is added only for a hard, positive minimum range.
            int minRangesectionCount = mMinRange > 0 && mMinRangeHard ? 1 : 0;
            int sectionCount = minSections + minRangesectionCount;
            int vertices = ((int)sNumSegments + 1) * 2 * sectionCount;
            int indices = (int)sNumSegments * 2 * sectionCount;

            ReallocateData(indices, vertices, 0, true);

            // The outer cap spans the last Cap.Width of the range, with both edges following the
            // module footprint.
            float min = mMaxRange - mModuleFireArcParams.Cap.Width;
            float max = mMaxRange;
            GenerateSection(moduleSize, 0, min, max, true, true, mModuleFireArcParams.Cap);
                        
            min = mMinRange;
            max = mMaxRange;
            // The fill runs from the bare minimum range out to the footprint-adjusted maximum.
            GenerateSection(moduleSize, 1, min, max, false, true, mModuleFireArcParams.Fill);

            if (sectionCount > 2)
            {
                min = mMinRange;
                // The inner cap spans Cap.Width outward from the minimum range, with no footprint
                // offset.
                max = mMinRange + (mMinRange > 0 ? mModuleFireArcParams.Cap.Width : 0);
                GenerateSection(moduleSize, 2, min, max, false, false, mModuleFireArcParams.Cap);
            }

            // Pushes the vertex and index data to the mesh once all sections are written.
            UpdateMeshData(indices, vertices);
        }

        static void InitModule(int moduleSize, float tileSize)
        {
            
            float angle = 0;
            float arc = ((2 * (float)System.Math.PI) / sNumSegments);
            bool logErrorOnce = false;
            for (uint i = 0; i < sNumSegments; ++i)
            {
                // Casts a ray from the module centre, twice the tile size long, at each segment
                // angle.
                Vector2 dir = MathUtils.Vec2FromAngle(angle) * tileSize * 2;

                // Half extents shrink along the short side: with tile size 10, 2x2 gives 10 by 10,
                // 2x1 gives 10 by 5 and 1x2 gives 5 by 10, all with corner radius 5.
                float halfWidth = moduleSize == MODULE_SIZE_1x2 ? tileSize * 0.5f : tileSize;
                float halfHeight = moduleSize == MODULE_SIZE_2x1 ? tileSize * 0.5f : tileSize;
                Vector2 p;
                if (!IntersectUtils.LineRoudedAABBIntersect(0, 0, dir.x, dir.y, 0, 0, halfWidth, halfHeight, tileSize * 0.5f, out p) && !logErrorOnce)
                {
                    // A failed intersection is logged once per module size.
                    log.Error("InitModule failed");
                    logErrorOnce = true;
                    p.y = 0;
                }

                // The offset is the intersection output's y, scaled by twice the tile size.
                sModule[moduleSize][i] = tileSize * 2 * p.y;
                angle += arc;
            }

            // The extra last entry copies the first, so angle 0 and a full turn agree.
            sModule[moduleSize][sNumSegments] = sModule[moduleSize][0];
        }

        /// <summary>
        /// Call once with the tile size before building any arc.
        /// </summary>
        public static void InitData(float tileSize)
        {
            InitModule(MODULE_SIZE_2x2, tileSize);
            InitModule(MODULE_SIZE_2x1, tileSize);
            InitModule(MODULE_SIZE_1x2, tileSize);
        }
    }
}
