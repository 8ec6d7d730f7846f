// Stands in for the Unity engine: UnityEngine.Rect, computed for real.
using System;
using System.Globalization;

namespace UnityEngine
{
	[Serializable]
	public struct Rect : IEquatable<Rect>
	{
		private float mX;
		private float mY;
		private float mWidth;
		private float mHeight;

		public Rect(float x, float y, float width, float height) { mX = x; mY = y; mWidth = width; mHeight = height; }
		public Rect(Vector2 position, Vector2 size) { mX = position.x; mY = position.y; mWidth = size.x; mHeight = size.y; }

		public float x { get { return mX; } set { mX = value; } }
		public float y { get { return mY; } set { mY = value; } }
		public float width { get { return mWidth; } set { mWidth = value; } }
		public float height { get { return mHeight; } set { mHeight = value; } }

		public Vector2 center
		{
			get { return new Vector2(mX + mWidth / 2f, mY + mHeight / 2f); }
			set { mX = value.x - mWidth / 2f; mY = value.y - mHeight / 2f; }
		}

		/// <summary>
		/// These getters give the smaller and the larger edge, so a negative width or height swaps
		/// them. Unity's xMin and yMin return x and y as they are, and xMax and yMax return x +
		/// width and y + height. Contains and Overlaps build on these getters, so a rect with a
		/// negative size acts here as its flipped area. For x 10 and width -4, xMin is 6 and xMax
		/// is 10, where Unity gives 10 and 6.
		/// </summary>
		public float xMin { get { return Mathf.Min(mX, mX + mWidth); } set { float oldxmax = xMax; mX = value; mWidth = oldxmax - mX; } }
		public float yMin { get { return Mathf.Min(mY, mY + mHeight); } set { float oldymax = yMax; mY = value; mHeight = oldymax - mY; } }
		public float xMax { get { return Mathf.Max(mX, mX + mWidth); } set { mWidth = value - mX; } }
		public float yMax { get { return Mathf.Max(mY, mY + mHeight); } set { mHeight = value - mY; } }

		public void Set(float x, float y, float width, float height)
		{
			mX = x;
			mY = y;
			mWidth = width;
			mHeight = height;
		}

		public bool Contains(Vector2 point)
		{
			return point.x >= xMin && point.x < xMax && point.y >= yMin && point.y < yMax;
		}

		public bool Contains(Vector3 point) { return Contains(new Vector2(point.x, point.y)); }

		public bool Overlaps(Rect other)
		{
			return other.xMax > xMin && other.xMin < xMax && other.yMax > yMin && other.yMin < yMax;
		}

		public override bool Equals(object other) { return other is Rect && Equals((Rect)other); }
		public bool Equals(Rect other) { return mX == other.mX && mY == other.mY && mWidth == other.mWidth && mHeight == other.mHeight; }
		public override int GetHashCode() { return mX.GetHashCode() ^ (mWidth.GetHashCode() << 2) ^ (mY.GetHashCode() >> 2) ^ (mHeight.GetHashCode() >> 1); }

		public override string ToString()
		{
			return string.Format(CultureInfo.InvariantCulture, "(x:{0:F2}, y:{1:F2}, width:{2:F2}, height:{3:F2})", mX, mY, mWidth, mHeight);
		}
	}
}
