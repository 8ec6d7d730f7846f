/*
 * Holds the frame parameters and URL for a texture atlas and forwards texture loading calls to the
 * parameters. After the default constructor both stay null until SetAtlasBaseDescr runs. While the
 * parameters are null, Texture and AlphaTexture return null and Unload, Reload and the
 * texture-quality setters do nothing.
 */
using Lib.Core;
using Lib.Engine.Params;
using UnityEngine;

namespace Lib.Engine.Graphics
{
    /// <summary>
    /// Represents texture atlas. May be removed from memory if missing.
    /// </summary>
    public class GfxAtlasBase : SyviTia
    {
        public GfxAtlasBase()
        {
        }

        public GfxAtlasBase(AtlasFrameParams atlasDescr, string url)
		{
			mUrl = url;
			mAtlasFrameParams = atlasDescr;
		}

        public AtlasFrameParams AtlasFrameParams { get { return mAtlasFrameParams; } }

        public Texture Texture { get { return mAtlasFrameParams != null ? mAtlasFrameParams.Texture : null; } }

		/// <summary>
		/// Replaces both the descriptor and the URL, with the same effect as the two-argument
		/// constructor.
		/// </summary>
		public void SetAtlasBaseDescr(AtlasFrameParams atlasDescr, string url)
		{
			mUrl = url;
			mAtlasFrameParams = atlasDescr;
		}

        public Texture AlphaTexture { get { return mAtlasFrameParams != null ? mAtlasFrameParams.AlphaTexture : null; } }

        public virtual string Url { get { return mUrl; } set { mUrl = value; } }

        public void Unload()
        {
            if (mAtlasFrameParams != null)
            {
                mAtlasFrameParams.Unload();
            }
        }

        public void Reload()
        {
            if (mAtlasFrameParams != null)
            {
                mAtlasFrameParams.UpdateTextureState();
            }
        }

        public void SetLoadLowTextures()
        {
            if (mAtlasFrameParams != null)
            {
				mAtlasFrameParams.SetLoadLowTextures();
            }
        }

        public void SetLoadHighTextures()
        {
            if (mAtlasFrameParams != null)
            {
				mAtlasFrameParams.SetLoadHighTextures();
            }
        }

        protected string mUrl = null;

        protected AtlasFrameParams mAtlasFrameParams = null;
    }
}
