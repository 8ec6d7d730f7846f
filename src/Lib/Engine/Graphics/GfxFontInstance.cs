/*
 * Builds one mesh per font and viewport that draws every registered GfxText as textured quads
 * taken from the font's dynamic glyph atlas. Texts are added and removed by reference, and Render
 * culls them against the view frustum, sizes the shared vertex arrays from the visible character
 * count, writes one quad per glyph and passes the filled arrays to GfxInstanceBase.UpdateMeshData.
 * UpdateTexture runs after each render so the material follows the atlas when glyph requests
 * replace it. The instance owns its texts and disposes them with itself.
 */
using Lib.Core;
using Lib.Core.Logging;
using Lib.Core.Math;
using Lib.Core.Profile;
using Lib.Core.Utils;
using Lib.Engine.Graphics.Display;
using System.Collections.Generic;
using UnityEngine;

namespace Lib.Engine.Graphics
{
	public class GfxFontInstance : GfxInstanceBase
	{
		private static Lib.Core.Logging.Logger log = Lib.Core.Logging.Log.GetLoggerForClass(typeof(GfxFontInstance));

		/// <summary>
		/// Glyphs are requested at this multiple of the on-screen size and drawn scaled down by the
		/// same factor.
		/// </summary>
		public static float TextureOversampling = 1.5f;

		protected GfxFont mFont;

		protected List<GfxText> mTexts;

		public GfxFont Font
		{
			get
			{
				return this.mFont;
			}
		}

		public GfxFontInstance(GfxFont font, GfxViewport vp, Gfx.AlphaBlend alphaBlendMode, GameObject gaRoot)
		{
			this.mFont = font;
			this.mTexts = new List<GfxText>();
			this.Primitive = new GfxPrimitive(vp.Name + " # " + font.Descr.Url, true, gaRoot, GfxPrimitive.RendererType.Mesh);
			// A very large fixed bounds box keeps the mesh from being culled by its bounds; text
			// culling is done per text in Render.
			this.Primitive.Mesh.bounds = new Bounds(new Vector3(0f, 0f, 0f), new Vector3(100000f, 100000f, 100000f));
			Material material = new Material(Singleton<Gfx>.Inst.GetMaterialTemplate("MaterialTemplates/Font"));
			this.mAtlasTextureCache = this.mFont.Descr.Texture;
			material.mainTexture = this.mAtlasTextureCache;
			if (this.mAtlasTextureCache != null)
			{
				// Offsets of a quarter texel, e.g. 0.25/512 for a 512-pixel-wide atlas.
				material.SetVector("_UVOffsets", new Vector4(0.25f / this.mFont.Descr.Texture.width, 0.25f / this.mFont.Descr.Texture.height));
			}
			Gfx.SetMaterialAlphaBlendMode(material, alphaBlendMode);
			this.Primitive.Material = material;
			// Set before the first ReallocateData so the per-vertex color array gets allocated.
			this.UseColors = true;
		}

		public void AddText(GfxText text)
		{
			// A text may be registered only once; RemoveText, unlike Dispose, does not dispose the
			// text it drops.
			DebugUtils.Assert(this.GetTextIndex(text) < 0, "Invalid TextIndex");
			this.mTexts.Add(text);
		}

		public static int CurrentFontSize(GfxText text)
		{
			// Example: FontSize 20, Scale 1 and a screen multiplier of 1 give RoundToInt(20 * 1.5)
			// = 30 pixels; Render then draws at Scale / 1.5, so the 30-pixel glyph covers 20
			// units.
			return Mathf.RoundToInt(text.FontSize * GfxFontInstance.CurrentFontSizeMultiplier(text));
		}

		private static float CurrentFontSizeMultiplier(GfxText text)
		{
			return text.Scale * GfxFontInstance.TextureOversampling / Singleton<Gfx>.Inst.CurrentWorldToScreenVerticalMultiplier;
		}

		public override void Dispose()
		{
			for (int i = 0; i < this.mTexts.Count; i++)
			{
				this.mTexts[i].Dispose();
			}
			this.mTexts.Clear();
			base.Dispose();
		}

		protected int GetTextIndex(GfxText text)
		{
			if (this.mTexts != null)
			{
				for (int i = 0; i < this.mTexts.Count; i++)
				{
					if (this.mTexts[i] == text)
					{
						return i;
					}
				}
			}
			return -1;
		}

		public void RemoveText(GfxText text)
		{
			int textIndex = this.GetTextIndex(text);
			if (textIndex >= 0)
			{
				this.mTexts.RemoveAt(textIndex);
			}
		}

		public void Render(GfxRenderAction ra, int renderOrderId)
		{
			int nGfxText;
			int vertIndex;
			int triIndex;

			nGfxText = this.mTexts.Count;
			vertIndex = 0;
			triIndex = 0;
			// With no texts or no atlas, counts stay at zero and UpdateMeshData below clears the
			// mesh and deactivates it.
			if (nGfxText > 0 && this.mAtlasTextureCache != null)
			{
				int charCount = 0;
				for (int i = 0; i < nGfxText; i++)
				{
					GfxText gfxText = this.mTexts[i];
					if (gfxText.Visible)
					{
						// InViewFrustum is stored on the text so the second pass and the debug
						// boxes reuse this result.
						gfxText.InViewFrustum = ra.ViewFrustum.IsAreaVisible(gfxText.Area);
						if (gfxText.InViewFrustum)
						{
							gfxText.Refresh(this.mFont.Descr);
							charCount += gfxText.Text.Length;
						}
					}
				}
				if (charCount > 0)
				{
					Gfx.RenderCallCount++;
					Gfx.FontsRenderedCount += charCount;
					// Each character gets 4 vertices and 2 triangles, which matches the ratio
					// ReallocateData asserts.
					int numTris = charCount * 2;
					int numVerts = charCount * 4;
					this.ReallocateData(numTris, numVerts, 0, false);
					float spaceWidth = this.mFont.Descr.SpaceWidth;
					Font font = this.mFont.Descr.Font;
					for (int j = 0; j < nGfxText; j++)
					{
						GfxText gfxText = this.mTexts[j];
						if (gfxText.Visible && gfxText.InViewFrustum)
						{
							Color32 color = gfxText.Color;
							char[] text = gfxText.Text.ToCharArray();
							float depth = 0f;
							float scale = gfxText.Scale / GfxFontInstance.TextureOversampling;
							float spaceAdvance = scale * spaceWidth;
							float maxY = gfxText.MaxY;
							// With bottom alignment glyph offsets are measured from zero instead
							// of the text's MaxY.
							if ((gfxText.Alignment & GfxText.TextOptions.AlignBottomVertical) != 0)
							{
								maxY = 0f;
							}
							Rect rect = gfxText.UpdateAlignedArea();
							float penX = rect.x;
							float penY = rect.y;
							int fontSize = GfxFontInstance.CurrentFontSize(gfxText);
							// Glyphs must be requested at this size before GetCharacterInfo can
							// find them; the request may rebuild the atlas texture, which
							// UpdateTexture picks up after the loop.
							font.RequestCharactersInTexture(gfxText.Text, fontSize);
							int textLength = text.Length;
							for (int k = 0; k < textLength; k++)
							{
								// color is a local copy that is never reset, so the overridden
								// alpha applies to this character and every one after it in the
								// text.
								if (gfxText.AlphaOverrideIndex == k)
								{
									color.a = gfxText.AlphaOverride;
								}
								CharacterInfo ci;
								if (font.GetCharacterInfo(text[k], out ci, fontSize))
								{
									// Y grows downward from the pen: with maxY 20, glyph maxY 15,
									// minY -3 and scale 0.5, top is penY + 2.5 and bottom is penY
									// + 11.5.
									float left = penX + ci.minX * scale;
									float right = penX + ci.maxX * scale;
									float top = penY + (maxY - ci.maxY) * scale;
									float bottom = penY + (maxY - ci.minY) * scale;
									penX += ci.advance * scale;
									this.mVertices[vertIndex].Set(left, top, depth);
									this.mVertices[vertIndex + 1].Set(right, top, depth);
									this.mVertices[vertIndex + 2].Set(left, bottom, depth);
									this.mVertices[vertIndex + 3].Set(right, bottom, depth);
									this.mUvs[vertIndex].Set(ci.uvTopLeft.x, ci.uvTopLeft.y);
									this.mUvs[vertIndex + 1].Set(ci.uvTopRight.x, ci.uvTopRight.y);
									this.mUvs[vertIndex + 2].Set(ci.uvBottomLeft.x, ci.uvBottomLeft.y);
									this.mUvs[vertIndex + 3].Set(ci.uvBottomRight.x, ci.uvBottomRight.y);
									this.mColors[vertIndex] = color;
									this.mColors[vertIndex + 1] = color;
									this.mColors[vertIndex + 2] = color;
									this.mColors[vertIndex + 3] = color;
									// Vertices are top-left, top-right, bottom-left, bottom-right,
									// giving triangles (2,1,0) and (2,3,1) in a fixed pattern per
									// quad.
									this.mIndicies[triIndex] = vertIndex + 2;
									this.mIndicies[triIndex + 1] = vertIndex + 1;
									this.mIndicies[triIndex + 2] = vertIndex;
									this.mIndicies[triIndex + 3] = vertIndex + 2;
									this.mIndicies[triIndex + 4] = vertIndex + 3;
									this.mIndicies[triIndex + 5] = vertIndex + 1;
									vertIndex += 4;
									triIndex += 6;
								}
								else
								{
									// Characters with no glyph info emit no quad, so vertIndex can
									// end below the allocated count; only the pen advances by a
									// space width.
									penX += spaceAdvance;
								}
							}
						}
					}
					// Debug boxes are grey for hidden texts, orange for texts outside the frustum
					// and green for drawn ones.
					if ((Singleton<Gfx>.Inst.DebugRendering & Gfx.DebugRender.BoundingBoxText) != 0)
					{
						for (int k = 0; k < this.mTexts.Count; k++)
						{
							ra.Debug.AddBox2DArea(this.mTexts[k].Area, (!this.mTexts[k].Visible) ? Color32Utils.Grey : ((!this.mTexts[k].InViewFrustum) ? Color32Utils.Orange : Color32Utils.Green));
						}
					}
				}
			}
			this.UpdateTexture();
			// triIndex counts indices, six per drawn quad, so triIndex / 6 below is the number of
			// quads.
			this.UpdateMeshData(triIndex, vertIndex, null, false);
			this.Update(renderOrderId, triIndex / 6);
		}

		public void UpdateTexture()
		{
			Texture texture;

			texture = this.mFont.Descr.Texture;
			// Only when the atlas texture object changes does the material get the new texture, a
			// new activity state and recomputed UV offsets.
			if (this.mAtlasTextureCache != texture)
			{
				this.Primitive.Material.mainTexture = texture;
				this.mAtlasTextureCache = texture;
				this.OnTextureUpdate();
				if (texture != null)
				{
					this.Primitive.Material.SetVector("_UVOffsets", new Vector4(0.25f / texture.width, 0.25f / texture.height));
				}
			}
		}
	}
}
