using System.Collections.Generic;
using UnityEngine;

namespace Lib.Core.Math
{
	/// <summary>
	/// A smooth 2D curve through a list of points, one cubic Hermite piece between each pair.
	/// Inner points take the Catmull-Rom tangent; the first and last take the directions set by
	/// SetStartTangent and SetEndTangent, scaled to the length of their piece. Evaluate runs from
	/// the first point at 0 to the last at 1, each piece taking an equal share.
	/// </summary>
	public class Hermite2d : SyviTia
	{
		/// <summary>
		/// Samples per piece used to measure the length.
		/// </summary>
		private const int LENGTH_STEPS = 16;

		private List<Vector2> mPoints = new List<Vector2>();
		private Vector2 mStartTangent;
		private Vector2 mEndTangent;

		public List<Vector2> Points
		{
			get { return mPoints; }
		}

		public void Reset()
		{
			mPoints.Clear();
			mStartTangent = Vector2.zero;
			mEndTangent = Vector2.zero;
		}

		public void AddPoint(Vector2 point)
		{
			mPoints.Add(point);
		}

		public void AddPoint(float x, float y)
		{
			mPoints.Add(new Vector2(x, y));
		}

		public void SetStartTangent(float x, float y)
		{
			mStartTangent = new Vector2(x, y);
		}

		public void SetEndTangent(float x, float y)
		{
			mEndTangent = new Vector2(x, y);
		}

		public float GetEndX()
		{
			return mPoints.Count > 0 ? mPoints[mPoints.Count - 1].x : 0.0f;
		}

		public float GetEndY()
		{
			return mPoints.Count > 0 ? mPoints[mPoints.Count - 1].y : 0.0f;
		}

		public Vector2 Evaluate(float t)
		{
			int count = mPoints.Count;
			if (count == 0)
			{
				return Vector2.zero;
			}
			if (count == 1)
			{
				return mPoints[0];
			}

			int pieces = count - 1;
			float f = Mathf.Clamp01(t) * pieces;
			int i = Mathf.Min((int)f, pieces - 1);
			float s = f - i;

			Vector2 p0 = mPoints[i];
			Vector2 p1 = mPoints[i + 1];
			Vector2 m0 = Tangent(i);
			Vector2 m1 = Tangent(i + 1);

			float s2 = s * s;
			float s3 = s2 * s;
			float h00 = 2.0f * s3 - 3.0f * s2 + 1.0f;
			float h10 = s3 - 2.0f * s2 + s;
			float h01 = -2.0f * s3 + 3.0f * s2;
			float h11 = s3 - s2;
			return p0 * h00 + m0 * h10 + p1 * h01 + m1 * h11;
		}

		/// <summary>
		/// Length of the curve, measured along LENGTH_STEPS straight steps per piece.
		/// </summary>
		public float GetLength()
		{
			int pieces = mPoints.Count - 1;
			if (pieces < 1)
			{
				return 0.0f;
			}
			int steps = pieces * LENGTH_STEPS;
			float length = 0.0f;
			Vector2 prev = Evaluate(0.0f);
			for (int i = 1; i <= steps; ++i)
			{
				Vector2 next = Evaluate((float)i / steps);
				length += (next - prev).magnitude;
				prev = next;
			}
			return length;
		}

		private Vector2 Tangent(int index)
		{
			int last = mPoints.Count - 1;
			if (index == 0)
			{
				return EndTangent(mStartTangent, mPoints[1] - mPoints[0]);
			}
			if (index == last)
			{
				return EndTangent(mEndTangent, mPoints[last] - mPoints[last - 1]);
			}
			return (mPoints[index + 1] - mPoints[index - 1]) * 0.5f;
		}

		/// <summary>
		/// The set direction with the length of the piece; with no direction set, the piece itself.
		/// </summary>
		private static Vector2 EndTangent(Vector2 direction, Vector2 piece)
		{
			float dirLength = direction.magnitude;
			if (dirLength <= 0.0f)
			{
				return piece;
			}
			return direction * (piece.magnitude / dirLength);
		}
	}
}
