/*
 * Serializable description of a drawn shape (line, arc, iso arc or lightning) with width, frames,
 * blend mode, color and U scrolling, plus a factory that sets defaults.
 */
using UnityEngine;
using System;
using static Lib.Engine.Graphics.Gfx;

namespace Lib.Engine.Params
{
    [Serializable]
    public class ShapeParams : AtlasParams
    {
        public enum ShapeType
        {
            None,
            Line,
            Arc,
            ArcIso,
            Lightning
        }

        public ShapeType Type;
        public float Width;
        public int NumFrames;
        public float FrameSpeed;
        public float YOffset;

        public AlphaBlend AlphaBlendMode;

        public Color32 Color;

        public float FramesPerSecond;
        public float ScrollSpeedU;
        public float ScaleU;

        public override void Init()
        {
            base.Init();

            // A negative FramesPerSecond leaves FrameSpeed as it is. Zero gives 0, and a positive
            // rate becomes seconds per frame, so 20 fps gives 0.05.
            if (FramesPerSecond >= 0)
            {
                if (FramesPerSecond != 0)
                {
                    FrameSpeed = 1.0f / FramesPerSecond;
                }
                else
                {
                    FrameSpeed = 0;
                }
            }
        }

        public static ShapeParams Create()
        {
            ShapeParams ret = new ShapeParams();
            ret.Type = ShapeType.None;
            ret.Width = 1.0f;
            ret.NumFrames = 1;
            ret.FrameSpeed = 1.0f;
            ret.YOffset = 0.0f;
            // -1 marks the rate as unset, so Init keeps the FrameSpeed of 1.0 set above.
            ret.FramesPerSecond = -1.0f;

            ret.ScrollSpeedU = 0.0f;
            ret.ScaleU = 0.0f;

            return ret;
        }
    }
}
