/*
 * Reads all font data live from NGUIText.dynamicFont on each access, so values follow whatever
 * font is current at the moment.
 */
namespace Lib.Engine.Graphics
{
    using UnityEngine;

    public class GfxFontParams
    {
        public Font Font =>
            NGUIText.dynamicFont;

        public float SpaceWidth
        {
            get
            {
                Font dynamicFont = NGUIText.dynamicFont;
                // The space glyph is requested into the atlas before its info is read; the
                // returned advance is the width used for characters without glyph info.
                dynamicFont.RequestCharactersInTexture(" ");
                dynamicFont.GetCharacterInfo(' ', out CharacterInfo info);
                return info.advance;
            }
        }

        public Vector2 SpaceSize
        {
            get
            {
                Font dynamicFont = NGUIText.dynamicFont;
                dynamicFont.RequestCharactersInTexture(" ");
                dynamicFont.GetCharacterInfo(' ', out CharacterInfo info);
                // Height is the absolute distance between the glyph's maxY and minY.
                return new Vector2(info.advance, Mathf.Abs((float) (info.maxY - info.minY)));
            }
        }

        /// <summary>
        /// Null when the font material's main texture is not a Texture2D.
        /// </summary>
        public Texture2D Texture =>
            (NGUIText.dynamicFont.material.mainTexture as Texture2D);

        public string Url =>
            "dynamic font";
    }
}
