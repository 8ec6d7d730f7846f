/*
 * Callers add and remove shapes, and each shape in the list holds one reference on the shared
 * texture atlas. Render is called each frame. It first checks whether the atlas has changed its
 * texture and, if so, gives the material the new texture. If the instance is Dirty, it rebuilds
 * the mesh. It then passes the last built quad count to the base Update. BuildMesh works in two
 * passes: the first counts quads to size the inherited vertex, uv, colour and index arrays, and
 * the second fills them one quad at a time through SetQuad.
 */
using System.Collections.Generic;
using Lib.Core.Utils;
using Lib.Engine.Graphics.Display;
using Lib.Engine.Params;
using UnityEngine;

namespace Lib.Engine.Graphics
{
	/// <summary>
	/// Draws the shapes of one shape atlas as a single mesh. Lines are one quad from start to end;
	/// arcs are a ring of NumQuads quads between their inside and outside radii. The mesh is
	/// rebuilt only on a frame after a shape marked the instance Dirty.
	/// </summary>
	public class GfxShapeAtlasInstance : GfxInstanceBase
	{
		/// <summary>
		/// Shapes per instance; the viewport opens another instance for more.
		/// </summary>
		private const int MAX_SHAPES = 512;

		protected GfxTextureAtlas mTextureAtlas;
		protected List<GfxShape> mShapes = new List<GfxShape>();
		protected GfxViewport mViewport;
		protected ShapeParams mShapeDescr;
		/// <summary>
		/// Quads written by the last BuildMesh. Render passes it on every frame, so frames without
		/// a rebuild draw the same geometry.
		/// </summary>
		private int mNumQuadsBuilt;

		/// <summary>
		/// Set by the shapes when their geometry or colour changed.
		/// </summary>
		public bool Dirty = true;

		public GfxShapeAtlasInstance(string name, ShapeParams shapeDescr, GfxViewport vp, GameObject gaRoot, Material shapeLineMat)
		{
			mViewport = vp;
			mShapeDescr = shapeDescr;
			Primitive = new GfxPrimitive(vp.Name + " # " + name, true, gaRoot, GfxPrimitive.RendererType.Mesh);
			UseColors = true;

			Material material = new Material(shapeLineMat != null ? shapeLineMat : Singleton<Gfx>.Inst.GetMaterialTemplate("MaterialTemplates/TexturedColorSprite"));
			Primitive.Material = material;

			mTextureAtlas = Singleton<Gfx>.Inst.GetTextureAtlas(shapeDescr.Url, shapeDescr.AtlasDescr);
			// Remembers which texture the material was given, so Render can tell when the atlas
			// has moved to a different texture.
			mAtlasTextureCache = mTextureAtlas.AtlasBase.Texture;
			material.mainTexture = mAtlasTextureCache;
			Gfx.SetMaterialAlphaBlendMode(material, shapeDescr.AlphaBlendMode);
		}

		public GfxTextureAtlas TextureAtlas
		{
			get { return mTextureAtlas; }
		}

		public GfxViewport Viewport
		{
			get { return mViewport; }
		}

		/// <summary>
		/// Tints every shape of the instance.
		/// </summary>
		public Color MaterialColor
		{
			get { return Primitive.Material.color; }
			set { Primitive.Material.color = value; }
		}

		public override bool IsActive
		{
			get { return mTextureAtlas.IsTextureLoaded; }
		}

		public bool IsFull()
		{
			return mShapes.Count >= MAX_SHAPES;
		}

		public void AddShape(GfxShape shape)
		{
			// Each added shape takes one atlas reference, and RemoveShape releases one.
			mTextureAtlas.AddRef();
			DebugUtils.Assert(!mShapes.Contains(shape), "AddShape: shape added twice");
			mShapes.Add(shape);
			Dirty = true;
		}

		public void RemoveShape(GfxShape shape)
		{
			mTextureAtlas.Release();
			if (mShapes.Remove(shape))
			{
				Dirty = true;
			}
		}

		/// <summary>
		/// Hands a texture, and the matrix that projects it, to the shapes' material.
		/// </summary>
		public void AssignCustomTexture(string textureName, Texture texture, string matrixName, Matrix4x4 matrix)
		{
			Primitive.Material.SetTexture(textureName, texture);
			Primitive.Material.SetMatrix(matrixName, matrix);
		}

		public override void Dispose()
		{
			mShapes.Clear();
			base.Dispose();
		}

		public void Render(GfxRenderAction ra, int renderOrderId)
		{
			Texture texture = mTextureAtlas.AtlasBase.Texture;
			// A changed atlas texture re-points the material and forces a rebuild in the same
			// frame.
			if (mAtlasTextureCache != texture)
			{
				mAtlasTextureCache = texture;
				Primitive.Material.mainTexture = texture;
				Dirty = true;
			}
			if (Dirty)
			{
				Dirty = false;
				BuildMesh();
			}
			// Runs on every frame, including clean ones, with the count from the most recent
			// build.
			Update(renderOrderId, mNumQuadsBuilt);
		}

		private void BuildMesh()
		{
			int quads = 0;
			for (int i = 0; i < mShapes.Count; ++i)
			{
				quads += QuadCount(mShapes[i]);
			}
			// Buffers are sized once per rebuild. For example, two lines plus one arc with
			// NumQuads 8 give 10 quads, so this gets (20, 40), and UpdateMeshData later gets (60,
			// 40).
			ReallocateData(quads * 2, quads * 4);

			int quad = 0;
			for (int i = 0; i < mShapes.Count; ++i)
			{
				GfxShape shape = mShapes[i];
				// A hidden or disposed shape has a QuadCount of 0, so it falls to None and writes
				// nothing.
				switch (QuadCount(shape) > 0 ? mShapeDescr.Type : ShapeParams.ShapeType.None)
				{
					case ShapeParams.ShapeType.Line:
					case ShapeParams.ShapeType.Lightning:
						AddLine(shape, quad++);
						break;
					case ShapeParams.ShapeType.Arc:
					case ShapeParams.ShapeType.ArcIso:
						for (int q = 0; q < shape.NumQuads; ++q)
						{
							AddArcQuad(shape, q, quad++);
						}
						break;
				}
			}
			// quad counts the quads that were actually written, and only these are handed to the
			// mesh.
			mNumQuadsBuilt = quad;
			UpdateMeshData(quad * 6, quad * 4);
		}

		private int QuadCount(GfxShape shape)
		{
			if (!shape.Visible || shape.IsDisposed)
			{
				return 0;
			}
			// The kind comes from the instance's ShapeParams, so every shape in one instance is
			// drawn the same way.
			switch (mShapeDescr.Type)
			{
				case ShapeParams.ShapeType.Line:
				case ShapeParams.ShapeType.Lightning:
					return 1;
				case ShapeParams.ShapeType.Arc:
				case ShapeParams.ShapeType.ArcIso:
					return Mathf.Max(shape.NumQuads, 1);
			}
			return 0;
		}

		/// <summary>
		/// U runs along the line, V across its width.
		/// </summary>
		private void AddLine(GfxShape shape, int quad)
		{
			Vector2 start = new Vector2(shape.StartX, shape.StartY + mShapeDescr.YOffset);
			Vector2 end = new Vector2(shape.EndX, shape.EndY + mShapeDescr.YOffset);
			Vector2 dir = end - start;
			// Turning dir by 90 degrees and scaling it to half of Width makes the quad Width wide.
			// For example, start (0,0), end (10,0) and Width 4 give a side of (0,2) and corners
			// (0,-2), (0,2), (10,-2), (10,2). A zero-length line gets a zero side rather than a
			// normalised zero vector.
			Vector2 side = dir.sqrMagnitude > 0f ? new Vector2(-dir.y, dir.x).normalized * (shape.Width * 0.5f) : Vector2.zero;
			SetQuad(quad, shape,
				start - side, start + side, end - side, end + side,
				new Vector2(shape.MinU, shape.MinV), new Vector2(shape.MinU, shape.MaxV),
				new Vector2(shape.MaxU, shape.MinV), new Vector2(shape.MaxU, shape.MaxV));
		}

		/// <summary>
		/// One slice of the ring; an iso arc is flattened to half height.
		/// </summary>
		private void AddArcQuad(GfxShape shape, int slice, int quad)
		{
			int slices = Mathf.Max(shape.NumQuads, 1);
			// For example, StartAngle 0, AngleRange π and NumQuads 4 give slice 1 the angles π/4
			// to π/2, and its U runs from a quarter to a half of the way from MinU to MaxU.
			float a0 = shape.StartAngle + shape.AngleRange * slice / slices;
			float a1 = shape.StartAngle + shape.AngleRange * (slice + 1) / slices;
			// Only the Y radii are scaled, so an iso ring keeps its full width.
			float iso = mShapeDescr.Type == ShapeParams.ShapeType.ArcIso ? 0.5f : 1f;
			Vector2 centre = new Vector2(shape.StartX, shape.StartY + mShapeDescr.YOffset);
			float u0 = Mathf.Lerp(shape.MinU, shape.MaxU, (float)slice / slices);
			float u1 = Mathf.Lerp(shape.MinU, shape.MaxU, (float)(slice + 1) / slices);
			SetQuad(quad, shape,
				centre + ArcPoint(a0, shape.InsideRadiusX, shape.InsideRadiusY * iso),
				centre + ArcPoint(a0, shape.OutsideRadiusX, shape.OutsideRadiusY * iso),
				centre + ArcPoint(a1, shape.InsideRadiusX, shape.InsideRadiusY * iso),
				centre + ArcPoint(a1, shape.OutsideRadiusX, shape.OutsideRadiusY * iso),
				new Vector2(u0, shape.MinV), new Vector2(u0, shape.MaxV),
				new Vector2(u1, shape.MinV), new Vector2(u1, shape.MaxV));
		}

		private static Vector2 ArcPoint(float angle, float radiusX, float radiusY)
		{
			// Angles are in radians, since Mathf.Cos and Mathf.Sin take radians.
			return new Vector2(Mathf.Cos(angle) * radiusX, Mathf.Sin(angle) * radiusY);
		}

		private void SetQuad(int quad, GfxShape shape, Vector2 p0, Vector2 p1, Vector2 p2, Vector2 p3, Vector2 uv0, Vector2 uv1, Vector2 uv2, Vector2 uv3)
		{
			int v = quad * 4;
			mVertices[v].Set(p0.x, p0.y, 0f);
			mVertices[v + 1].Set(p1.x, p1.y, 0f);
			mVertices[v + 2].Set(p2.x, p2.y, 0f);
			mVertices[v + 3].Set(p3.x, p3.y, 0f);
			mUvs[v] = uv0;
			mUvs[v + 1] = uv1;
			mUvs[v + 2] = uv2;
			mUvs[v + 3] = uv3;
			Color32 color = shape.Color;
			mColors[v] = color;
			mColors[v + 1] = color;
			mColors[v + 2] = color;
			mColors[v + 3] = color;
			int t = quad * 6;
			// The two triangles (v, v+1, v+2) and (v+2, v+1, v+3) cover the quad, whose corners
			// come as two start-side points followed by two end-side points.
			mIndicies[t] = v;
			mIndicies[t + 1] = v + 1;
			mIndicies[t + 2] = v + 2;
			mIndicies[t + 3] = v + 2;
			mIndicies[t + 4] = v + 1;
			mIndicies[t + 5] = v + 3;
		}
	}
}
