/*
 * Stores highlight and shadow tint colors, both grey by default, and clamps each RGB channel to at
 * most 0.99 on assignment while keeping alpha as given.
 */
namespace Lib.Engine.Graphics
{
    using UnityEngine;

    public class GfxLighting
    {
        private UnityEngine.Color mTintColorHighlight = UnityEngine.Color.grey;
        private UnityEngine.Color mTintColorShadow = UnityEngine.Color.grey;

        public UnityEngine.Color TintColorHighlight
        {
            get => 
                this.mTintColorHighlight;
            set
            {
                this.SetClampedColor(ref this.mTintColorHighlight, value);
            }
        }

        public UnityEngine.Color TintColorShadow
        {
            get => 
                this.mTintColorShadow;
            set
            {
                this.SetClampedColor(ref this.mTintColorShadow, value);
            }
        }

        private void SetClampedColor(ref UnityEngine.Color target, UnityEngine.Color value)
        {
            // No lower bound is applied; e.g. (1.2, 0.5, 1, 1) is stored as (0.99, 0.5, 0.99, 1).
            target.r = Mathf.Min(value.r, 0.99f);
            target.g = Mathf.Min(value.g, 0.99f);
            target.b = Mathf.Min(value.b, 0.99f);
            target.a = value.a;
        }
    }
}
