using System.Collections.Generic;
using UnityEngine;

namespace Lib.Core.Math
{
	/// <summary>
	/// Small float and vector helpers shared by the game and the engine.
	/// </summary>
	public static class MathUtils
	{
		/// <summary>
		/// 1/sqrt(2), the sine and cosine of 45 degrees.
		/// </summary>
		public const float SQRT1_2 = 0.70710678118654752440f;
		public const float TwoPi = 2.0f * Mathf.PI;
		public const float DegreestoRadians = Mathf.PI / 180.0f;

		public static float ToRadians(float degrees)
		{
			return degrees * DegreestoRadians;
		}

		public static float Clamp(float value, float min, float max)
		{
			if (value < min)
			{
				return min;
			}
			if (value > max)
			{
				return max;
			}
			return value;
		}

		public static int iClamp(int value, int min, int max)
		{
			if (value < min)
			{
				return min;
			}
			if (value > max)
			{
				return max;
			}
			return value;
		}

		/// <summary>
		/// Clamps to [0, 1].
		/// </summary>
		public static float Saturate(float value)
		{
			return Clamp(value, 0.0f, 1.0f);
		}

		/// <summary>
		/// The fractional part, always in [0, 1): Frac(2.25) is 0.25 and Frac(-0.25) is 0.75.
		/// </summary>
		public static float Frac(float value)
		{
			return value - Mathf.Floor(value);
		}

		/// <summary>
		/// Hermite step: 0 at or below edge0, 1 at or above edge1, smooth in between.
		/// </summary>
		public static float SmoothStep(float edge0, float edge1, float x)
		{
			float t = Saturate((x - edge0) / (edge1 - edge0));
			return t * t * (3.0f - 2.0f * t);
		}

		/// <summary>
		/// Rounds value up to the next multiple of alignment: AlignTo(10, 8) is 16.
		/// </summary>
		public static int AlignTo(int value, int alignment)
		{
			return ((value + alignment - 1) / alignment) * alignment;
		}

		/// <summary>
		/// Unit vector at the angle, in radians, from the x axis.
		/// </summary>
		public static Vector2 Vec2FromAngle(float radians)
		{
			return new Vector2(Mathf.Cos(radians), Mathf.Sin(radians));
		}

		/// <summary>
		/// Rotates v counter-clockwise by the angle in radians.
		/// </summary>
		public static Vector2 Rotate(Vector2 v, float radians)
		{
			float c = Mathf.Cos(radians);
			float s = Mathf.Sin(radians);
			return new Vector2(v.x * c - v.y * s, v.x * s + v.y * c);
		}

		public static Vector3 ToVector3(this Vector2 v)
		{
			return new Vector3(v.x, v.y, 0.0f);
		}

		public static Vector2 ToVector2(this Vector3 v)
		{
			return new Vector2(v.x, v.y);
		}

		/// <summary>
		/// True when point lies inside the axis-aligned ellipse with the given half-widths around
		/// center. Only the size of each half-width counts, not its sign.
		/// </summary>
		public static bool IsPointInEllipse(Vector2 point, Vector2 center, float radiusX, float radiusY)
		{
			if (radiusX == 0.0f || radiusY == 0.0f)
			{
				return false;
			}
			float dx = (point.x - center.x) / radiusX;
			float dy = (point.y - center.y) / radiusY;
			return dx * dx + dy * dy <= 1.0f;
		}

		/// <summary>
		/// Even-odd test against the closed polygon through the points.
		/// </summary>
		public static bool IsPointInPolygon(Vector2 point, List<Vector2> polygon)
		{
			if (polygon == null || polygon.Count < 3)
			{
				return false;
			}
			bool inside = false;
			for (int i = 0, j = polygon.Count - 1; i < polygon.Count; j = i++)
			{
				Vector2 a = polygon[i];
				Vector2 b = polygon[j];
				if ((a.y > point.y) != (b.y > point.y)
					&& point.x < (b.x - a.x) * (point.y - a.y) / (b.y - a.y) + a.x)
				{
					inside = !inside;
				}
			}
			return inside;
		}

		/// <summary>
		/// True when the segment a1-a2 properly crosses the segment b1-b2. Touching at an end point
		/// or running along the other segment does not count.
		/// </summary>
		public static bool CrossOverCheck(Vector2 a1, Vector2 a2, Vector2 b1, Vector2 b2)
		{
			float d1 = Cross(b2 - b1, a1 - b1);
			float d2 = Cross(b2 - b1, a2 - b1);
			float d3 = Cross(a2 - a1, b1 - a1);
			float d4 = Cross(a2 - a1, b2 - a1);
			return ((d1 > 0.0f && d2 < 0.0f) || (d1 < 0.0f && d2 > 0.0f))
				&& ((d3 > 0.0f && d4 < 0.0f) || (d3 < 0.0f && d4 > 0.0f));
		}

		private static float Cross(Vector2 a, Vector2 b)
		{
			return a.x * b.y - a.y * b.x;
		}
	}
}
