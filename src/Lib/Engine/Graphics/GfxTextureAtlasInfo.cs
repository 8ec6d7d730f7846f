/*
 * Keeps the ordered list of sprite infos for one atlas entry; the sprite renderer indexes this
 * list by frame number. Besides lookups by index, it can fill in draw offsets from hotspots and
 * build a horizontally mirrored copy of the whole list.
 */
using System.Collections.Generic;
using Lib.Core;
using Lib.Core.Math;
using Lib.Core.Utils;
using Lib.Engine.Params;
using UnityEngine;

namespace Lib.Engine.Graphics
{
    public class GfxTextureAtlasInfo : SyviTia
    {
        protected List<SpriteInfoParams> mInfos = new List<SpriteInfoParams>();

        public GfxTextureAtlasInfo()
        {
        }

        public int Count
        {
            get { return mInfos.Count; }
        }
        public void AddInfo(SpriteInfoParams info)
        {
            mInfos.Add(info);
        }

        /// <summary>
        /// An index out of range throws from the list indexer; only GetArea asserts beforehand.
        /// </summary>
        public SpriteInfoParams GetInfo(int index)
        {
            return mInfos[index];
        }

        public void GetHotSpot(int index, out float x, out float y)
        {
            x = mInfos[index].HotspotX;
            y = mInfos[index].HotspotY;
        }

        public void GetArea(int index, out float x, out float y, out float w, out float h)
        {
            DebugUtils.Assert(index >= 0 && index < mInfos.Count, "Index invalid: ", index, "   count: ", mInfos.Count);
            x = mInfos[index].X;
            y = mInfos[index].Y;
            w = mInfos[index].Width;
            h = mInfos[index].Height;
        }

        public void PreCalcSpriteInfo(int index, bool isMirrored)
        {
            SpriteInfoParams info = mInfos[index];
            // The mirrored offset is Width - HotspotX. For example, width 32 and hotspot 10 give X
            // = 22, while the unmirrored X stays 10.
            info.X = (isMirrored ? -(info.HotspotX - info.Width) : info.HotspotX);
            info.Y = (info.HotspotY);
            mInfos[index] = info;
        }

        public GfxTextureAtlasInfo CreateMirror()
        {
            var mirrorInfo = new GfxTextureAtlasInfo();
            // Every entry keeps its V range, hotspot and size. Swapping the U bounds flips the
            // image horizontally, and X uses the same mirrored offset as PreCalcSpriteInfo.
            for (var i = 0; i < mInfos.Count; i++)
            {
                SpriteInfoParams info = mInfos[i];
                SpriteInfoParams newInfo = new SpriteInfoParams();
                newInfo.Umin = info.Umax; // mirror here u's
                newInfo.Umax = info.Umin;
                newInfo.Vmin = info.Vmin;
                newInfo.Vmax = info.Vmax;
                newInfo.HotspotX = info.HotspotX;
                newInfo.HotspotY = info.HotspotY;
                newInfo.Width = info.Width;
                newInfo.Height = info.Height;
                newInfo.X = -(info.HotspotX - info.Width); // mirror here x
                newInfo.Y = info.HotspotY;
                mirrorInfo.AddInfo(newInfo);
            }
            return mirrorInfo;
        }
    }
}
