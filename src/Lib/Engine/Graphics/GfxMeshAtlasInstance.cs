/*
 * Ties a mesh instance to a viewport and a reference-counted texture atlas, creating its primitive
 * under the viewport's debugging GameObject. It holds one atlas reference for its lifetime, and
 * its base Render only applies the render order.
 */
using Lib.Core;
using Lib.Core.Utils;

namespace Lib.Engine.Graphics
{
	public class GfxMeshAtlasInstance : GfxInstanceBase
	{
		private string mName;

		protected GfxTextureAtlas mTextureAtlas;

		public GfxViewport mViewport;

		public GfxTextureAtlas TextureAtlas
		{
			get
			{
				return this.mTextureAtlas;
			}
		}

		public GfxMeshAtlasInstance(GfxTextureAtlas textureAtlas, GfxViewport vp, string name = "")
		{
			this.mName = name;
			this.mViewport = vp;
			this.mTextureAtlas = textureAtlas;
			if (this.mTextureAtlas != null)
			{
				// The reference taken here is released in Dispose.
				this.mTextureAtlas.AddRef();
			}
			DebugUtils.Assert(!(this.mViewport == null), "GfxMeshAtlasInstance: Unable to find viewport");
			this.Primitive = new GfxPrimitive(this.mViewport.Name + " # " + this.mName, false, this.mViewport.RenderAction.DebuggingGameObject, GfxPrimitive.RendererType.Mesh);
		}

		public override void Dispose()
		{
			this.mViewport = null;
			if (this.mTextureAtlas != null)
			{
				// Released only once, since the field is cleared right after.
				this.mTextureAtlas.Release();
				this.mTextureAtlas = null;
			}
			base.Dispose();
		}

		public virtual void Render(GfxRenderAction ra, int renderOrderId)
		{
			this.Update(renderOrderId, 1);
		}
	}
}
