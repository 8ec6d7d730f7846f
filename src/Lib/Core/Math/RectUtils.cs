using UnityEngine;

namespace Lib.Core.Math
{
	/// <summary>
	/// Helpers for axis-aligned rects.
	/// </summary>
	public static class RectUtils
	{
		/// <summary>
		/// The rect scaled about its centre: 0.9 gives a rect 90 percent as wide and high.
		/// </summary>
		public static Rect CenterScaled(Rect rect, float scale)
		{
			float width = rect.width * scale;
			float height = rect.height * scale;
			return new Rect(rect.center.x - width * 0.5f, rect.center.y - height * 0.5f, width, height);
		}

		public static Vector2 GetCenter(this Rect rect)
		{
			return rect.center;
		}

		/// <summary>
		/// True when the point lies inside the rect or on its edge.
		/// </summary>
		public static bool IsInside(this Rect rect, Vector2 point)
		{
			return point.x >= rect.xMin && point.x <= rect.xMax && point.y >= rect.yMin && point.y <= rect.yMax;
		}
	}
}
