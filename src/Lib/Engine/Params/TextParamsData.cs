/*
 * Serializable text layout: the string, alignment, font size and color, placed in a named viewport
 * inside an area given by offset and size.
 */
using System;
using UnityEngine;
using Lib.Core.Math;

namespace Lib.Engine.Params
{
    [Serializable]
    public class TextParamsData
    {
        public enum Align
        {
            Left,
            Right,
            Center
        };

        public string Text;
        public Align Alignment;
        public int FontSize = 15;
        public Color32 Color = Color32Utils.White;

        [ViewportName] public string Viewport;
        public Vector2 AreaOffset;
        public Vector2 AreaSize;
    }
}
