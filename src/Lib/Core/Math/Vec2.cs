using UnityEngine;

namespace Lib.Core.Math
{
	/// <summary>
	/// A whole-number 2D position or size, such as a base grid cell.
	/// </summary>
	public struct Vec2
	{
		public static readonly Vec2 zero = new Vec2(0, 0);
		public static readonly Vec2 one = new Vec2(1, 1);

		public int X;
		public int Y;

		public Vec2(int x, int y)
		{
			X = x;
			Y = y;
		}

		/// <summary>
		/// The components are truncated toward zero.
		/// </summary>
		public Vec2(Vector2 v)
		{
			X = (int)v.x;
			Y = (int)v.y;
		}

		public int sqrMagnitude
		{
			get { return X * X + Y * Y; }
		}

		public Vector2 ToVector2()
		{
			return new Vector2(X, Y);
		}

		public static Vec2 operator -(Vec2 a, Vec2 b)
		{
			return new Vec2(a.X - b.X, a.Y - b.Y);
		}

		public override string ToString()
		{
			return "(" + X + ", " + Y + ")";
		}
	}
}
