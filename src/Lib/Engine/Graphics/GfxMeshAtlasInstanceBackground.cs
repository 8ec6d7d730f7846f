/*
 * Builds one fixed background mesh of scattered textured quads from layer parameters and draws it
 * with a copy of the background material template. The constructor prepares the material. Init
 * then fills the vertex, UV, color and index buffers once through GenerateMeshData and
 * GenerateQuads, which share running vertex and index cursors. Each layer either scatters its
 * count of quads around one offset or splits that count over the alpha of a distribution map.
 * Update only steps the texture V offset for animated atlases, and Render rebinds the main and
 * alpha textures whenever the atlas hands out different ones.
 */
using Game.Params;
using UnityEngine;
using Lib.Core.Utils;
using Lib.Core.Math;

namespace Lib.Engine.Graphics
{
	public class GfxMeshAtlasInstanceBackground : GfxMeshAtlasInstance
	{
		private BackgroundMeshParams mBackgroundMeshDescr;
		/// <summary>
		/// Lowered to the smallest layer ZMin seen while quads are generated.
		/// </summary>
		private float mZMin;

		public GfxMeshAtlasInstanceBackground(GfxTextureAtlas textureAtlas, BackgroundViewportParams par) 
			: base(textureAtlas, Singleton<Gfx>.Inst.GetViewport(par.Viewport), string.Empty)
		{
			mBackgroundMeshDescr = par.MeshParams;
			Material material = new Material(Singleton<Gfx>.Inst.GetMaterialTemplate("MaterialTemplates/Background"));
			DebugUtils.Assert(material != null, "GfxMeshAtlasInstanceBackground: material is null");
			// Caching the texture here lets Render skip rebinding until the atlas returns a
			// different texture object.
			mAtlasTextureCache = mTextureAtlas.AtlasBase.Texture;
			if ((mAtlasTextureCache != null))
			{
				material.SetTexture("_MainTex", mAtlasTextureCache);
			}
			
			// The atlas is flagged as cached only when its URL contains one of these two names;
			// every other background atlas gets false.
			mTextureAtlas.Cached = mTextureAtlas.AtlasBase.Url.Contains("backgroundatlas_stars") || mTextureAtlas.AtlasBase.Url.Contains("backgroundatlas_small_stars");
			
			Gfx.SetMaterialAlphaBlendMode(material, mBackgroundMeshDescr.AlphaBlendMode);
			base.Primitive.Material = material;
			base.Primitive.Material.EnableKeyword("USE_ALPHA_TEXTURES");
			base.UseColors = true;
		}

		public override void Dispose()
		{
			base.Dispose();
		}

		/// <summary>
		/// Call after construction; with null Layers nothing is generated and the mesh keeps no
		/// data.
		/// </summary>
		public void Init(BackgroundViewportParams bv)
		{
			Generate(bv);
		}

		/// <summary>
		/// Steps the V offset in whole frames: the fractional part of game time times animSpeed is
		/// floored to a multiple of 1/animatedTextureCount. For example, 4 frames and a scaled time
		/// of 2.7 give 0.7, then (int)2.8 = 2, so the offset is 0.5. Counts of 0 or 1 leave the
		/// offset as it is.
		/// </summary>
		public void Update(float dt, Camera backgroundCamera, Camera gameCamera, int animatedTextureCount, float animSpeed)
		{
			dt *= TimeManager.TimeScale;
			if (animatedTextureCount > 1)
			{
				float time = TimeManager.GetGameTimeSeconds() * animSpeed;
				float timeFrag = time - (int)time;
				timeFrag = (int)(timeFrag * (animatedTextureCount)) / (float)(animatedTextureCount);
				Primitive.Material.SetTextureOffset("_MainTex", new Vector2(0, timeFrag));
			}
		}

		override public bool IsActive
		{
			get
			{
				// Active only when the atlas has its base, its frame params and a texture; the
				// texture test uses Unity's object-to-bool check.
				return (mTextureAtlas.AtlasBase != null && mTextureAtlas.AtlasBase.AtlasFrameParams != null && mTextureAtlas.AtlasBase.Texture);
			}
		}
		
		override public void Render(GfxRenderAction ra, int renderOrderId)
		{
			// A reference comparison each frame catches atlases that load or replace their
			// textures after construction; Active is re-evaluated then, because a texture
			// appearing or going away changes IsActive.
			Texture texture = mTextureAtlas.AtlasBase.Texture;
			if ((mAtlasTextureCache != texture))
			{
				mAtlasTextureCache = texture;
				Primitive.Material.SetTexture("_MainTex", texture);
				Active = IsActive;
			}
			Texture alphaTexture = mTextureAtlas.AtlasBase.AlphaTexture;
			if ((mAtlasAlphaTextureCache != alphaTexture))
			{
				mAtlasAlphaTextureCache = alphaTexture;
				Primitive.Material.SetTexture("_AlphaTex", alphaTexture);
				Active = IsActive;
			}

			base.Render(ra,  renderOrderId);
		}

		private void Generate(BackgroundViewportParams bv)
		{
			if (mBackgroundMeshDescr.Layers != null)
			{
				GenerateMeshData(bv);
			}
		}

		private void GenerateMeshData(BackgroundViewportParams bv)
		{
			// Each unit of a layer's Count is one quad, so the buffers are sized for 2 triangles
			// and 4 vertices per quad over all layers. Quads that are skipped for empty URLs or
			// lost to map rounding leave the tail unused, and UpdateMeshData receives only the
			// filled counts.
			System.Collections.Generic.List<LayerParams> layers = mBackgroundMeshDescr.Layers;
			int numLayers = layers.Count;
			int numVertexPairs = 0;
			for (int layerIndex = 0; layerIndex < numLayers; layerIndex++)
			{
				LayerParams elemDescr = layers[layerIndex];
				numVertexPairs += elemDescr.Count;

			}
			int numTriangles = numVertexPairs * 2;
			int numVerts = numVertexPairs * 4;


			ReallocateData(numTriangles, numVerts, 0, true);
			if (numLayers <= 0)
			{
				return;
			}

			int vertexIndex = 0;
			int triangleIndex = 0;
			// A fixed seed makes each generation place the same quads in the same spots for
			// unchanged layer data.
			Random.seed = 7337;
			
			float offsetXBase = mBackgroundMeshDescr.BackgroundSize.x;
			float offsetYBase = mBackgroundMeshDescr.BackgroundSize.y;
			
			float offsetX = 0;
			float offsetY = 0;

			Lib.Engine.Params.SpriteInfoParams emptyInfo;
			emptyInfo = new Lib.Engine.Params.SpriteInfoParams();

			// Marker value: GenerateQuads draws nothing for an element whose info has HotspotX at
			// or below -99998, which is how empty URLs are skipped.
			emptyInfo.HotspotX = -99999.0f;
			
			for (int layerIndex = 0; layerIndex < numLayers; layerIndex++)
			{
				LayerParams layer = layers[layerIndex];
				int numElements = layer.Elements.Count;
				int count = layer.Count;
				
				if (numElements > 0 && count > 0)
				{
					// get Infos
					System.Collections.Generic.List<Lib.Engine.Params.SpriteInfoParams> atlasInfos = new System.Collections.Generic.List<Lib.Engine.Params.SpriteInfoParams>(numElements);
					for (int elementIndex = 0; elementIndex < numElements; elementIndex++)
					{
						string url = layer.Elements[elementIndex].Url;
						if (string.IsNullOrEmpty(url))
						{
							atlasInfos.Add(emptyInfo);
						}
						else
						{
							// Drops everything up to and including the first colon, so the atlas
							// is asked for the bare name.
							int i = url.IndexOf(":");
							if (i >= 0)
							{
								url = url.Substring(i + 1);
							}
							// Only frame 0 of each looked-up entry is used.
							atlasInfos.Add(mTextureAtlas.GetInfo(url, false).GetInfo(0));
						}
					}

					// -1 means unset and falls back to the running offset, which stays 0 here.
					float layerOffsetX = layer.XOffset != -1 ? layer.XOffset : offsetX;
					float layerOffsetY = layer.YOffset != -1 ? layer.YOffset : offsetY;

					Texture2D map = layer.DistributionMap;
					if (map != null)
					{
						var colors = map.GetPixels();
						
						// mapsum is the map's total alpha in 0..255 steps; each pixel later gets a
						// share of count in proportion to its own alpha.
						int mapsum = 0;
						for (int i = 0; i < colors.Length; i++)
						{
							mapsum += (int)(colors[i].a * 255) ;
						}
						
						int w = map.width;
						int h = map.height;

						float sizex = mBackgroundMeshDescr.BackgroundSize.x;
						float sizey = mBackgroundMeshDescr.BackgroundSize.y;

						float nw = sizex / w;
						float nh = sizey / h;
						
						// Cell centers: the map spans BackgroundSize around the layer offset. x
						// starts half a background left plus half a cell, and y starts half a
						// background up minus half a cell and falls by nh per row.
						float mapOffsetX = layer.XOffset - sizex/2 + nw/2;
						float mapOffsetY = layer.YOffset + sizey/2 - nh/2;

						float extra = 0;

						int c = 0;
						for (int y = 0; y < h; y++)
						{
							float oy = mapOffsetY - y * nh;
							for (int x = 0; x < w; x++)
							{
								float ox = mapOffsetX + x * nw;
								int mapv = (int)(colors[c++].a * 255);
								
								if (mapv > 0 && mapsum > 0)
								{
									// Fractions of a quad carry from pixel to pixel through extra,
									// so rounding loss is passed on rather than dropped. With
									// count 10 and mapsum 300, a pixel of alpha 45 gives 1.5, so 1
									// quad with 0.5 carried; a second such pixel gives 0.5 + 1.5 =
									// 2 quads.
									float normap = ((float)mapv / mapsum);
									float normcount = extra + normap * count;
									int appcount = (int)normcount;

									float f = normcount - appcount;
									extra = f;
									if (appcount >= 1)
									{
										// Each map cell passes its own size as width and height,
										// so default radii and ScaleToBackgroundSize refer to the
										// cell, not to the whole background.
										GenerateQuads(ox, oy, nw, nh, appcount, numElements, ref vertexIndex, ref triangleIndex, layer, atlasInfos, bv.AnimatedTextureCount ) ;									
									}
								}
							}
						}						
					}					
					else
					{
						// Without a map, the whole count is scattered around the layer offset,
						// with the full background size as the area.
						GenerateQuads(layerOffsetX, layerOffsetY, offsetXBase, offsetYBase, count, numElements, ref vertexIndex, ref triangleIndex, layer, atlasInfos, bv.AnimatedTextureCount) ;
					}
				}
			}
			UpdateMeshData(triangleIndex, vertexIndex);
		}
		
		/// <summary>
		/// Appends up to count quads at the shared cursors; vertexIndex advances by 4 and
		/// triangleIndex by 6 per quad written, and the caller must have allocated room for them.
		/// </summary>
		private void GenerateQuads(	float offsetX, float offsetY, float width, float height, int count, int numElements, ref int vertexIndex, ref int triangleIndex, LayerParams layer, 
			System.Collections.Generic.List<Engine.Params.SpriteInfoParams> atlasInfos, int animTexCount)
		{
			Color32		color = mBackgroundMeshDescr.Color;

			Vector2		hotspot = new Vector2(0, 0);

			Vector2		v0 = new Vector2(0, 0);
			Vector2		v1 = new Vector2(0, 0);
			Vector2		v2 = new Vector2(0, 0);
			Vector2		v3 = new Vector2(0, 0);

			if (mZMin > layer.ZMin)
			{
				mZMin = layer.ZMin;
			}
			
			float z = mBackgroundMeshDescr.TotalZMin;
			float distance = mBackgroundMeshDescr.TotalZDistance;

			float distanceMul = mBackgroundMeshDescr.DistanceMultiplier;

			float minRadius = mBackgroundMeshDescr.MinRadius >= 0 ? mBackgroundMeshDescr.MinRadius : 0;
			// Negative radii mean unset: the minimum falls back to 0 and the maximum to half the
			// width; layer radii override these when they are not negative.
			float maxRadius = mBackgroundMeshDescr.MaxRadius >= 0 ? mBackgroundMeshDescr.MaxRadius : (width / 2);

			float zmin = 0f;
			float zsize = 60000f;
			// Layer Z values are fractions scaled to a 0..60000 range; zminl comes from ZMax, so
			// curZ moves from the ZMax end toward the ZMin end as rr grows.
			float zminl = zmin + layer.ZMax*zsize;
			float zmaxl = zmin + layer.ZMin*zsize;

			float lminRadius = layer.MinRadius >= 0 ? layer.MinRadius : minRadius;
			float lmaxRadius = layer.MaxRadius >= 0 ? layer.MaxRadius : maxRadius;

			float rd = lmaxRadius - lminRadius;

			Vector2		elemSize = new Vector2();

			// fogcolors
			Color32 fogColor = layer.FogColor;
			float fogZMin = layer.FogZMin;
			float fogZMax = layer.FogZMax;
			// Fog is off when the fog range is empty.
			bool useFog = Mathf.Abs(fogZMax - fogZMin) > 0.0001f;

			for (int i = 0; i < count; i++)
			{
				float rr = Random.value;
				float curZ = zminl + (zmaxl-zminl)*rr;
				float zRatio = (curZ - z) / distance;
				// Both components get at least 0.01, so the vector never has zero length before
				// Normalize. It points into the positive quadrant, and the random signs below
				// mirror it into all four; v1 is reused as a corner afterwards.
				v1.Set(Random.value + 0.01f, Random.value + 0.01f);
				v1.Normalize();
				float distanceDiv = 1.0f;
				if (layer.DistanceSpread)
				{
					// With DistanceSpread, the spread is scaled from DistanceMultiplier at
					// TotalZMin to 1 at TotalZMin + TotalZDistance, and Lerp clamps. For example,
					// a multiplier of 3 at half the distance gives 2.
					distanceDiv = Mathf.Lerp(distanceMul, 1.0f, zRatio);
				}
				
				// Each axis draws its own radius between the layer minimum and maximum, and its
				// own sign.
				float x = offsetX + (v1.x * (lminRadius + Random.value * rd)) * distanceDiv * (Random.value >= 0.5f ? 1 : -1);
				float y = offsetY + (v1.y * (lminRadius + Random.value * rd)) * distanceDiv * (Random.value >= 0.5f ? 1 : -1);
				
				// Unity's int Range excludes the upper bound, so this picks any element index;
				// with a single element this is Range(0,1), which returns 0.
				int element = Random.Range(0, numElements);
				
				Lib.Engine.Params.SpriteInfoParams atlasInfo = atlasInfos[element];
				ElementParams elementInfo = layer.Elements[element];

				// Elements carrying the empty marker write no vertices or indices, so the cursors
				// do not move.
				if (atlasInfo.HotspotX > (-99998.0f) && !string.IsNullOrEmpty(elementInfo.Url))
				{
					Vector2	s = elementInfo.UVScaleFactor;
				
					elemSize.x = elementInfo.ScaleToBackgroundSize ? width : elementInfo.Width;
					elemSize.y = elementInfo.ScaleToBackgroundSize ? height :elementInfo.Height ;

					// Half extents, then scaled by the element's UV scale factor: a 100 by 50
					// element at scale 1 gives corners at ±50, ±25 around the center.
					elemSize.x /= 2;
					elemSize.y /= 2;

					elemSize.x *= s.x;
					elemSize.y *= s.y;

					// Corners run top-left, bottom-left, bottom-right, top-right, matching the
					// triangles (0,1,2) and (0,2,3) written below, which share the 0 to 2
					// diagonal.
					v0.x = -elemSize.x;
					v0.y = elemSize.y;
					
					v1.x = -elemSize.x;
					v1.y = -elemSize.y;

					v2.x = elemSize.x;
					v2.y = -elemSize.y;

					v3.x = elemSize.x;
					v3.y = elemSize.y;

					if (layer.Rotate)
					{
						// One random angle turns all four corners about the quad center.
						float angle = Random.value * Mathf.PI * 2;
						v0 = MathUtils.Rotate(v0, angle);
						v1 = MathUtils.Rotate(v1, angle);
						v2 = MathUtils.Rotate(v2, angle);
						v3 = MathUtils.Rotate(v3, angle);
					}
					
					mVertices[vertexIndex].Set(x + v0.x, y + v0.y, curZ);
					mVertices[vertexIndex + 1].Set(x + v1.x, y + v1.y, curZ);
					mVertices[vertexIndex + 2].Set(x + v2.x, y + v2.y, curZ);
					mVertices[vertexIndex + 3].Set(x + v3.x, y + v3.y, curZ);

					float vmin = (1 - atlasInfo.Vmin) * s.x;
					float vmax = (1 - atlasInfo.Vmax) * s.y;
					
					// For animated atlases the V range is cut into animTexCount bands, and the
					// quad uses one band picked at random.
					if (animTexCount > 1)
					{
						vmin /= animTexCount;
						int aindex = (int)(Random.value * (animTexCount-1));
						vmax = vmin * aindex;
						vmin = vmin * (aindex + 1);
					}
					
					float umin = atlasInfo.Umin * s.x;
					float umax = atlasInfo.Umax * s.y;
					mUvs[vertexIndex].Set(umin , vmax);
					mUvs[vertexIndex + 1].Set(umin , vmin);
					mUvs[vertexIndex + 2].Set(umax , vmin);
					mUvs[vertexIndex + 3].Set(umax , vmax);

					Color32 col = color;
					if (useFog)
					{
						// Fog uses the same rr as curZ, but in the layer's unscaled Z units. t is
						// 1 at FogZMin and 0 at FogZMax, and Color32.Lerp moves from the fog color
						// to the base color. For example, FogZMin 0.2, FogZMax 0.6 and a fogZ of
						// 0.5 give t = 0.25, mostly fog.
						float fogZ = layer.ZMax + (layer.ZMin - layer.ZMax) * rr;
						float t = MathUtils.Clamp( (fogZMax - fogZ)/(fogZMax-fogZMin), 0, 1);
						col = Color32.Lerp(fogColor, col, t);
					}

					mColors[vertexIndex] = col;
					mColors[vertexIndex + 1] = col;
					mColors[vertexIndex + 2] = col;
					mColors[vertexIndex + 3] = col;

					mIndicies[triangleIndex] = vertexIndex;
					mIndicies[triangleIndex + 1] = vertexIndex + 1;
					mIndicies[triangleIndex + 2] = vertexIndex + 2;
		
					mIndicies[triangleIndex + 3] = vertexIndex;
					mIndicies[triangleIndex + 4] = vertexIndex + 2;
					mIndicies[triangleIndex + 5] = vertexIndex + 3;

					vertexIndex += 4;
					triangleIndex += 6;
				}
			}
		}
	}
}
