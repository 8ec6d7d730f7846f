/*
 * Measures and lays out a run of text drawn through a shared GfxFontInstance. SetText stores the
 * raw text, and UpdateBind runs it through the data-binding Context (if any) and the HTML code
 * replacements, marking the text dirty only when the result changes. Refresh then measures the
 * processed string with the Unity Font and caches width, height and top extent. UpdateAlignedArea
 * turns those cached sizes, scaled by Scale over the font's texture oversampling, into an aligned
 * rectangle inside Area. SetContext registers binds for text that contains '[', and Dispose
 * removes them along with the font registration.
 */
using UnityEngine;
using System;
using Lib.Core.Utils;
using Lib.Core.Process;
using System.Linq;

using Lib.Engine.Params;
using Lib.Engine.GameData;

namespace Lib.Engine.Graphics.Display
{
    /// <summary>
    /// Base for GfxText3D and GfxText2D displays
    /// </summary>
    public class GfxText : GfxDisplay, IBindable
    {
        protected GfxFontInstance mFontInstance = null;

        protected string mCachedPreProcessedText = null;

        protected string mText;
        protected string mProcessedText;

        protected float mCachedTextWidth;
        protected float mCachedTextHeight;
        /// <summary>
        /// Highest glyph maxY found by the last Refresh; stays at -9999 if no character had glyph
        /// info.
        /// </summary>
        protected float mCachedTextMaxY;

        /// <summary>
        /// Indent kept separately from the base class so UpdateVisualPos can subtract it from the
        /// size.
        /// </summary>
        protected UnityEngine.Rect mTextIndent;

        public float Width
        {
            get { return mCachedTextWidth; }
        }

        public float Height
        {
            get { return mCachedTextHeight; }
        }

        public float MaxY
        {
            get { return mCachedTextMaxY; }
        }

        protected Vector2 mSize;

        protected int mFontSize = 1;
        protected float mScale = 1;

        [Flags]
        public enum TextOptions
        {
            None = 0,
            AlignLeft = (1 << 1),
            AlignRight = (1 << 2),
            AlignCenter = (1 << 3),
            AlignJustify = (1 << 4),
            AlignCenterVertical = (1 << 5),
            AlignBottomVertical = (1 << 7),

            /// <summary>
            /// Covers every alignment bit, so Alignment can replace the alignment without touching
            /// other flags.
            /// </summary>
            AlignMask = AlignLeft | AlignRight | AlignCenter | AlignJustify | AlignCenterVertical | AlignBottomVertical,
        };
        public TextOptions Flags = TextOptions.AlignLeft;

        protected Context mContext;
        protected IBind[] mBinds;
        public int AlphaOverrideIndex = -1;
        public byte AlphaOverride = 255;

        protected UnityEngine.Rect mAlignedArea;

        public bool InViewFrustum = true;
        //-------------------------------
        //-------------------------------
        //Core
        //-------------------------------
        //-------------------------------

        public GfxText(float fontSize)
        {
            //init member vars
            mFontInstance = null;
            Flags = TextOptions.AlignLeft;
            
            // The font size is stored as a whole number, e.g. 12.6 becomes 13.
            mFontSize = Mathf.RoundToInt(fontSize);

            mAlignedArea = new Rect(0,0,0,0);
        }

        public int FontSize { get { return mFontSize; } }

        /// <summary>
        /// Starts true so the first Refresh always measures.
        /// </summary>
        protected bool mTextDirty = true;
               

        public virtual Rect AlignedArea { get { return mAlignedArea; } }

        //-------------------------------
        //-------------------------------
        //gfxdisplay overrides
        //-------------------------------
        //-------------------------------

        public override void Dispose()
        {                        
            if (mFontInstance != null)
            {
                mFontInstance.RemoveText(this);
                mFontInstance = null;
            }

            DisposeBinds();

            base.Dispose();
        }

        public override void SetSize(float width, float height)
        {
            mSize.x = width;
            mSize.y = height;
            base.SetSize(width, height);
        }

        public override void SetIndent(float x, float y, float w, float h)
        {
            base.SetIndent(x, y, w, h);
            mTextIndent = new UnityEngine.Rect(x, y, w, h);
        }

        public TextOptions Alignment
        {
            set
            {
                // Clears the old alignment before adding the new one. Example: Flags AlignLeft set
                // to AlignRight gives only AlignRight.
                Flags &= ~TextOptions.AlignMask;
                Flags |= value;
            }

            get
            {
                return (Flags & TextOptions.AlignMask);
            }
                    
        }

        protected override void UpdateVisualPos()
        {
            mArea.x = PosX - mHotSpot.x + mTextIndent.x;
            mArea.y = PosY - mHotSpot.y + mTextIndent.y; // Adjustment because we have the hotspot in top left by default. Y is inverted.
            // xMax is x + width of the indent, so both the left inset and the width part shrink
            // the area.
            mArea.width = mSize.x - mTextIndent.xMax;
            mArea.height = mSize.y - mTextIndent.yMax;
        }


        //---------------------------
        //---------------------------

        public UnityEngine.Rect UpdateAlignedArea()
        {
            // The measured sizes are in oversampled font-texture units, so they are divided back
            // down before being compared with Area.
            float scale = Scale / GfxFontInstance.TextureOversampling;

            float alignedX = Area.x;
            // Left alignment is the fallback: with neither right nor center set, x stays at
            // Area.x. Example: area width 200 and scaled text 100 give +100 for right and +50 for
            // center.
            if ((Alignment & TextOptions.AlignRight) != 0)
            {
                alignedX += Area.width - (Width * scale);
            }
            else if ((Alignment & TextOptions.AlignCenter) != 0)
            {
                alignedX += 0.5f * (Area.width - (Width * scale));
            }

            float alignedY = Area.y;
            if ((Alignment & TextOptions.AlignBottomVertical) != 0)
            {
                // Bottom alignment places the text so it ends at the bottom edge.
                alignedY += Area.height - (Height * scale);
            }
            else if ((Alignment & TextOptions.AlignCenterVertical) != 0)
            {
                alignedY += 0.5f * (Area.height - (Height * scale));
            }

            mAlignedArea.Set(alignedX, alignedY, Width * scale, Height * scale);

            return mAlignedArea;
        }
        //-------------------------------
        //-------------------------------
        //-------------------------------
        //-------------------------------

        public override void SetText(string key)
        {
            mText = key;
            UpdateBind();
        }

        //the processed text
        public string Text
        {
            get
            {
                return mProcessedText;
            }
        }

        public float Scale
        {
            get
            {
                return mScale;
            }
            set
            {
                // Check quality deviation.
                float stopDiff = 0.0001f;
                // Changes of 0.0001 or less are ignored, so tiny float changes don't force the
                // text to be measured again.
                if (Mathf.Abs(mScale - value) > stopDiff)
                {
                    mScale = value;
                    MarkTextAsDirty();
                }
            }
        }

        public override void SetScale(float scale)
        {
            Scale = scale;
        }

        //-------------------------------
        //-------------------------------
        //-------------------------------
        //-------------------------------
        
                

        public void Init(GfxFont font, string viewportName)
        {
            //get the viewport
            GfxViewport viewport = Singleton<Gfx>.Inst.GetViewport(viewportName);
            // Without a viewport there is no font instance, and the text is not registered for
            // drawing.
            if (viewport != null)
            {
                DebugUtils.Assert(font != null, "Creating GfxText with null font");

                //get the font instance
                mFontInstance = viewport.GetFontInstance(font, Gfx.AlphaBlend.Lerp);  
                               

                //then add this sprite
                mFontInstance.AddText(this);
            }

            // The size is taken from whatever area is set at this point.
            mSize = new Vector2(mArea.width, mArea.height);
        }

        public void RecreateBinds()
        {
            // Rebuilds binds against the current context; without a context any old binds are only
            // removed.
            if (mContext != null)
            {
                SetContext(mContext);
            }
            else
            {
                DisposeBinds();
            }
        }

        private void DisposeBinds()
        {
            // Remove reference to this data binding.
            Context.RemoveContextBinds(ref mBinds, this);
        }

        public override void SetContext(Context c)
        {
            // Old binds are removed first so a context change never leaves the text listening to
            // the previous context.
            DisposeBinds();

            mContext = c;
            
            // Only text containing '[' gets binds; plain text keeps its context but registers
            // nothing.
            if (mText.Contains('['))
            {
                Context.SetContextBinds(ref mBinds, this, mContext, null, mText);
                UpdateBind();
            }
        }
        
        public void Refresh(GfxFontParams fontParams)
        {
            // Does nothing unless the text or scale changed since the last measure.
            if (mTextDirty)
            {
                char[] cArray = Text.ToCharArray();

                int length = cArray.Length;

                Vector2 spaceSize = fontParams.SpaceSize;

                float caretWidth = 0;
                float caretHeight = 0;

                mCachedTextMaxY = -9999;

                Font font = fontParams.Font;
                // The font size depends on this text's settings through the font instance, and the
                // same size must be used for the request and for each lookup.
                int finalFontSize = GfxFontInstance.CurrentFontSize(this);

                // Glyphs must be in the font texture before GetCharacterInfo can return them.
                font.RequestCharactersInTexture(Text, finalFontSize);

                for (int i = 0; i < length; ++i)
                {
                    CharacterInfo c;
                    if (font.GetCharacterInfo(cArray[i], out c, finalFontSize))
                    {
                        caretWidth += c.advance;
                        // Height is the tallest glyph, not the sum, so the measure assumes a
                        // single line.
                        caretHeight = Mathf.Max(caretHeight, Mathf.Abs(c.glyphHeight));
                        mCachedTextMaxY = Mathf.Max(mCachedTextMaxY, c.maxY);
                    }
                    else
                    {
                        // Characters with no glyph info are measured as the font's space size.
                        caretWidth += spaceSize.x;
                        caretHeight = Mathf.Max(caretHeight, spaceSize.y);
                    }
                }

                mCachedTextWidth = caretWidth;
                mCachedTextHeight = caretHeight;



                mTextDirty = false;
            }
        }

        public void MarkTextAsDirty()
        {
            // update final size and text
            mTextDirty = true;
        }

        public void UpdateBind()
        {
            string s;

            if (mContext != null)
            {
                s = mContext.Process(mText);
            }
            else
            {
                s = mText;
            }

            // Skips the replacements and the new measure when the bound result is the same as last
            // time.
            if (mCachedPreProcessedText != s)
            {
                mCachedPreProcessedText = s;

                mProcessedText = s;

                // Replaces HTML entity codes with their characters before the text is measured.
                foreach (NGUIText.CharCode c in NGUIText.htmlCodeReplacements)
                    mProcessedText = mProcessedText.Replace(c.html, c.replacementStr);

                MarkTextAsDirty();
            }
        }

    }//end class
}//end namespace
