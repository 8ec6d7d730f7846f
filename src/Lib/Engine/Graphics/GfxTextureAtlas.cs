/*
 * Holds one texture atlas: its frame descriptor, a name-keyed table of frame infos built from that
 * descriptor, and a reference count that unloads the atlas base's textures when the last user
 * releases. Users take a reference with AddRef and drop it with Release. Lookups can also derive
 * new entries, either a horizontally mirrored copy of a frame or a sub-rectangle of a frame's
 * first image, and cache them in the same table under derived keys. While Cached is set, reload,
 * unload and texture-quality requests are ignored.
 */
using System.Collections.Generic;
using Lib.Core;
using Lib.Engine.Params;
using UnityEngine;

namespace Lib.Engine.Graphics
{
    public class GfxTextureAtlas : SyviTia
    {
        /// <summary>
        /// When true, Reload, Unload and the low and high texture switches do nothing, so the atlas
        /// stays loaded even after its reference count reaches zero.
        /// </summary>
        private bool mCached;

        private int mRefCount;
        protected string mName;

        protected AtlasFrameParams mDescriptor;
        /// <summary>
        /// Maps frame key to info, and also holds the derived entries added by both GetInfo
        /// overloads.
        /// </summary>
        protected Dictionary<string, GfxTextureAtlasInfo> mAtlasInfo = new Dictionary<string, GfxTextureAtlasInfo>();

        protected GfxAtlasBase mAtlasBaseDescr;
        protected int mTextureWidth;
        protected int mTextureHeight;

        protected float mTextureWidthInv;
        protected float mTextureHeightInv;

        public GfxTextureAtlas(string name, GfxAtlasBase abDescr)
        {
            mName = name;
            mAtlasBaseDescr = abDescr;
            // The table is filled during construction from the atlas base's frame parameters, so
            // abDescr must not be null.
            onDescrLoad(mAtlasBaseDescr.AtlasFrameParams);
        }

        public string Name
        {
            get { return mName; }
        }

        public AtlasFrameParams Atlas
        {
            get { return mDescriptor; }
        }

        public GfxAtlasBase AtlasBase
        {
            get { return mAtlasBaseDescr; }
        }

        public int TextureWidth
        {
            get { return mTextureWidth; }
        }

        public int TextureHeight
        {
            get { return mTextureHeight; }
        }

        public float TextureWidthInv
        {
            get { return mTextureWidthInv; }
        }

        public float TextureHeightInv
        {
            get { return mTextureHeightInv; }
        }

        public void AddInfo(string name, GfxTextureAtlasInfo info)
        {
            // Dictionary.Add throws when the key is already present, so two frames with the same
            // key make construction fail.
            mAtlasInfo.Add(name, info);
        }

        public bool Cached
        {
            get { return mCached; }
            set { mCached = value; }
        }

        public void AddRef()
        {
            ++mRefCount;
        }

        public void Release()
        {
            // Unload runs once the count drops to zero or below. A Cached atlas ignores it.
            if (--mRefCount <= 0)
                Unload();
        }

        public void Reload()
        {
            if (mAtlasBaseDescr != null && !mCached)
            {
                mAtlasBaseDescr.Reload();
            }
        }

        public void Unload()
        {
            if (mAtlasBaseDescr != null && !mCached)
            {
                mAtlasBaseDescr.Unload();
            }
        }

        public void SetLoadLowTextures()
        {
            if (mAtlasBaseDescr != null && !mCached)
                mAtlasBaseDescr.SetLoadLowTextures();
        }

        public void SetLoadHighTextures()
        {
            if (mAtlasBaseDescr != null && !mCached)
                mAtlasBaseDescr.SetLoadHighTextures();
        }

        public bool IsTextureLoaded
        {
            get { return AtlasBase != null && AtlasBase.Texture != null; }
        }

        private void onDescrLoad(AtlasFrameParams d)
        {
            mDescriptor = d;
            if (mDescriptor != null)
            {
                // Sizes are truncated to int from the descriptor's Size vector.
                mTextureWidth = (int)mDescriptor.Size.x;
                mTextureHeight = (int)mDescriptor.Size.y;

                for (var i = 0; i < mDescriptor.Frames.Length; i++)
                {
                    FrameParams frameParams = mDescriptor.Frames[i];

                    var info = new GfxTextureAtlasInfo();
                    for (var j = 0; j < frameParams.FrameInfo.Length; j++)
                    {
                        info.AddInfo(frameParams.FrameInfo[j]);
                    }
                    AddInfo(frameParams.Key, info);
                }
            }

            // The inverses are computed even without a descriptor. In that case both sizes are 0
            // and float division gives positive infinity.
            mTextureWidthInv = 1.0f / mTextureWidth;
            mTextureHeightInv = 1.0f / mTextureHeight;
        }

        public GfxTextureAtlasInfo GetInfo(string name, bool mirror = false)
        {
            GfxTextureAtlasInfo info = null;
            // An unknown name returns null, whether mirrored or not. A mirrored entry is built
            // once with CreateMirror and stored under the name plus "_m", so later calls return
            // that same object.
            if (mAtlasInfo.TryGetValue(name, out info) && mirror)
            {
                GfxTextureAtlasInfo mirroredInfo = null;
                var mirrorName = name + "_m";
                if (!mAtlasInfo.TryGetValue(mirrorName, out mirroredInfo))
                {
                    mirroredInfo = info.CreateMirror();
                    mAtlasInfo[mirrorName] = mirroredInfo;
                }
                info = mirroredInfo;
            }
            return info;
        }
        public GfxTextureAtlasInfo GetInfo(string name, Rect subArea)
        {
            GfxTextureAtlasInfo info;
            // Entries are cached under the name followed by the rectangle's text form, so asking
            // again with the same name and rectangle returns the stored info.
            var rectString = subArea.ToString();
            var key = name + rectString;
            if (mAtlasInfo.TryGetValue(key, out info))
                return info;

            // The indexer throws KeyNotFoundException for an unknown name. Only frame 0 of that
            // entry is used.
            info = mAtlasInfo[name];
            SpriteInfoParams frameInfo = info.GetInfo(0);
            var w = mTextureWidth;
            var h = mTextureHeight;

            // fill 
            SpriteInfoParams newSpriteInfo = new SpriteInfoParams();
            // The new entry has its hotspot and offset at zero and takes its size from the
            // sub-rectangle.
            newSpriteInfo.HotspotX = 0;
            newSpriteInfo.HotspotY = 0;
            newSpriteInfo.X = 0;
            newSpriteInfo.Y = 0;
            newSpriteInfo.Width = subArea.width;
            newSpriteInfo.Height = subArea.height;
            // The frame's start is snapped to whole texels, and subArea is read as a texel offset
            // from it. For example, width 256, Umin 0.25 and xMin 8 to xMax 24 give srcX 64, Umin
            // 72/256 = 0.28125 and Umax 88/256 = 0.34375.
            float srcX = Mathf.Round(frameInfo.Umin * w);
            float srcY = Mathf.Round(frameInfo.Vmin * h);
            newSpriteInfo.Umin = (srcX + subArea.xMin) / w;
            newSpriteInfo.Umax = (srcX + subArea.xMax) / w;
            newSpriteInfo.Vmin = (srcY + subArea.yMin) / h;
            newSpriteInfo.Vmax = (srcY + subArea.yMax) / h;
            info = new GfxTextureAtlasInfo();
            info.AddInfo(newSpriteInfo);
            mAtlasInfo[key] = info;
            return info;
        }
    }

}
