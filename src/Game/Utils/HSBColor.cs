/*
 * Represents a colour as hue, saturation, brightness and alpha, each normally in 0 to 1, with hue
 * as a fraction of a full turn, and converts to and from Unity Color. FromColor and ToColor are
 * the paired conversions; the Color constructor and the instance ToColor both route through them.
 * Lerp blends two values, moving hue round the colour circle.
 */
using System;
using UnityEngine;

namespace Game.Utils
{
    [Serializable]

    public struct HSBColor
    {
        public float h;
        public float s;
        public float b;
        public float a;

        public HSBColor(float h, float s, float b, float a)
        {
            this.h = h;
            this.s = s;
            this.b = b;
            this.a = a;
        }

        public HSBColor(float h, float s, float b)
        {
            this.h = h;
            this.s = s;
            this.b = b;
            this.a = 1f;
        }

        public HSBColor(Color col)
        {
            HSBColor temp = FromColor(col);
            this.h = temp.h;
            this.s = temp.s;
            this.b = temp.b;
            this.a = temp.a;
        }

        public static HSBColor FromColor(Color color)
        {
            // Alpha is copied unchanged. The early return for black leaves h and s at 0, and it
            // also avoids dividing by a zero max.
            HSBColor ret = new HSBColor(0f, 0f, 0f, color.a);

            float r = color.r;
            float g = color.g;
            float b = color.b;

            float max = Mathf.Max(r, Mathf.Max(g, b));

            if (max <= 0)
            {
                return ret;
            }

            float min = Mathf.Min(r, Mathf.Min(g, b));
            float dif = max - min;

            // The largest channel picks the hue sector. Pure red (1,0,0) reaches the last case
            // with h 0; yellow (1,1,0) takes the green case, (0 - 1) * 60 + 120 = 60; and
            // (1,0,0.5) takes the third case, (0 - 0.5) * 60 + 360 = 330.
            if (max > min)
            {
                if (g == max)
                {
                    ret.h = (b - r) / dif * 60f + 120f;
                }
                else if (b == max)
                {
                    ret.h = (r - g) / dif * 60f + 240f;
                }
                else if (b > g)
                {
                    ret.h = (g - b) / dif * 60f + 360f;
                }
                else
                {
                    ret.h = (g - b) / dif * 60f;
                }
                if (ret.h < 0)
                {
                    ret.h = ret.h + 360f;
                }
            }
            else
            {
                ret.h = 0;
            }

            // Hue is scaled from degrees to 0..1, so yellow's 60 becomes about 0.167; saturation
            // is the spread between channels relative to the brightest one.
            ret.h *= 1f / 360f;
            ret.s = (dif / max) * 1f;
            ret.b = max;

            return ret;
        }

        public static Color ToColor(HSBColor hsbColor)
        {
            float r = hsbColor.b;
            float g = hsbColor.b;
            float b = hsbColor.b;
            // Zero saturation leaves all three channels at the brightness value, which gives a
            // grey.
            if (hsbColor.s != 0)
            {
                float max = hsbColor.b;
                float dif = hsbColor.b * hsbColor.s;
                float min = hsbColor.b - dif;

                // Each 60-degree sector holds one channel at max and one at min and ramps the
                // third. For example, h 0.5 with s 1 and b 1 is 180 degrees, which takes the h <
                // 240 case: g = -(180 - 240) / 60 = 1, giving cyan (0, 1, 1).
                float h = hsbColor.h * 360f;

                if (h < 60f)
                {
                    r = max;
                    g = h * dif / 60f + min;
                    b = min;
                }
                else if (h < 120f)
                {
                    r = -(h - 120f) * dif / 60f + min;
                    g = max;
                    b = min;
                }
                else if (h < 180f)
                {
                    r = min;
                    g = max;
                    b = (h - 120f) * dif / 60f + min;
                }
                else if (h < 240f)
                {
                    r = min;
                    g = -(h - 240f) * dif / 60f + min;
                    b = max;
                }
                else if (h < 300f)
                {
                    r = (h - 240f) * dif / 60f + min;
                    g = min;
                    b = max;
                }
                else if (h <= 360f)
                {
                    r = max;
                    g = min;
                    b = -(h - 360f) * dif / 60 + min;
                }
                else
                {
                    r = 0;
                    g = 0;
                    b = 0;
                }
            }

            // Clamping keeps each channel in 0..1 even when the brightness or a negative hue
            // drives the ramp outside that range.
            return new Color(Mathf.Clamp01(r), Mathf.Clamp01(g), Mathf.Clamp01(b), hsbColor.a);
        }

        public Color ToColor()
        {
            return ToColor(this);
        }

        public override string ToString()
        {
            return "H:" + h + " S:" + s + " B:" + b;
        }

        public static HSBColor Lerp(HSBColor a, HSBColor b, float t)
        {
            float h;
            float s;

            // check special case were a or b is grey
            if (a.b == 0)
            { // a is black
                h = b.h;
                s = b.s;
            }
            else if (b.b == 0)
            { // b is black
                h = a.h;
                s = a.s;
            }
            else
            {
                if (a.s == 0)
                { // a is grey
                    h = b.h;
                }
                else if (b.s == 0)
                { // b is grey
                    h = a.h;
                }
                else
                { // join the hues smoothly, taking the shortest route

                    // LerpAngle takes the shorter way round and may return angles outside 0..360,
                    // which the loops wrap. Hues 0.9 and 0.1 at t 0.5 give 324 + 36 = 360, which
                    // is kept as 1.0 because only values above 360 are reduced; that is the same
                    // hue as 0.
                    float angle = Mathf.LerpAngle(a.h * 360, b.h * 360, t);
                    while (angle < 0f)
                    {
                        angle += 360f;
                    }
                    while (angle > 360f)
                    {
                        angle -= 360f;
                    }
                    h = angle / 360f;
                }
                s = Mathf.Lerp(a.s, b.s, t);
            }
            return new HSBColor(h, s, Mathf.Lerp(a.b, b.b, t), Mathf.Lerp(a.a, b.a, t));
        }
    }
}
