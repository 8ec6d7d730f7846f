/*
 * Keeps a CPU-side pixel buffer of w*h entries, either Color32 or Color depending on the
 * constructor flag, and copies it into one of two RGBA32 textures on each UploadData call. Callers
 * fill Data or Data32, call UploadData, then read CurrentTexture, which stays null until the first
 * upload. Dispose destroys both textures and drops every reference.
 */
namespace Lib.Engine.Graphics
{
    using Lib.Core.Process;
    using System;
    using UnityEngine;

    public class GfxDynamicTexture : Disposable
    {
        private int mCurrentTextureIndex;
        private Texture2D[] mTextures;

        public GfxDynamicTexture(int w, int h, bool color32Format)
        {
            if (color32Format)
            {
                this.Data32 = new Color32[w * h];
            }
            else
            {
                this.Data = new Color[w * h];
            }
            // Both textures are created up front; UploadData alternates between them, so the
            // texture handed out by the previous upload is not overwritten by the next one.
            this.mTextures = new Texture2D[(int)Constants.NumTextures];
            for (int i = 0; i < (int)Constants.NumTextures; i++)
            {
                this.mTextures[i] = this.CreateTexture(w, h);
            }
        }

        private Texture2D CreateTexture(int w, int h) => 
            new Texture2D(w, h, TextureFormat.RGBA32, false);

        public override void Dispose()
        {
            for (int i = 0; i < (int)Constants.NumTextures; i++)
            {
                UnityEngine.Object.Destroy(this.mTextures[i]);
            }
            this.Data = null;
            this.Data32 = null;
            this.CurrentTexture = null;
            this.mTextures = null;
            base.Dispose();
        }

        public void UploadData()
        {
            // The index starts at 0, so the first upload fills texture 1, the second texture 0,
            // then 1 again.
            this.mCurrentTextureIndex++;
            if (this.mCurrentTextureIndex >= (int)Constants.NumTextures)
            {
                this.mCurrentTextureIndex = 0;
            }
            this.CurrentTexture = this.mTextures[this.mCurrentTextureIndex];
            // The constructor allocates only one buffer; if Data32 is set it wins over Data.
            if (this.Data32 != null)
            {
                this.CurrentTexture.SetPixels32(this.Data32, 0);
            }
            else
            {
                this.CurrentTexture.SetPixels(this.Data, 0);
            }
            // The textures were created without a mip chain, so Apply(false) only pushes the new
            // pixels.
            this.CurrentTexture.Apply(false);
        }

        public Texture2D CurrentTexture;

        public Color[] Data;

        public Color32[] Data32;

        private enum Constants
        {
            NumTextures = 2
        }
    }
}
