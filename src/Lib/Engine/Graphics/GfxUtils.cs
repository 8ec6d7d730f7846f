/*
 * Makes a tinted copy of a texture so the mip level in use shows on screen. Up to the first three
 * levels are blended 33% toward red, green and blue, and the source texture is left untouched.
 * Apply(false) uploads the edited levels without regenerating the mips from level 0, which would
 * overwrite the tints.
 */
using UnityEngine;

namespace Lib.Engine.Graphics
{
    public class GfxUtils
    {
        public static Texture2D TintMipmaps(Texture2D tex)
        {
            var newTex = (Texture2D)Texture2D.Instantiate(tex);
            var colors = new Color32[] { Color.red, Color.green, Color.blue };
            var mipToTint = Mathf.Min(3, newTex.mipmapCount);

            for (var mip = 0; mip < mipToTint; mip++)
            {
                var mipPixels = newTex.GetPixels32(mip);
                for (var i = 0; i < mipPixels.Length; i++)
                {
                    // White blended toward red becomes about (255, 170, 170).
                    mipPixels[i] = Color32.Lerp(mipPixels[i], colors[mip], 0.33f);
                }
                newTex.SetPixels32(mipPixels, mip);
            }
            newTex.Apply(false);
            return newTex;
        }
    }
}
