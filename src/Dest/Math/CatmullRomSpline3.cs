using System.Collections.Generic;
using UnityEngine;

namespace Dest.Math
{
/// <summary>
/// A Catmull-Rom spline through its vertices, open (first to last vertex) or closed (back to the
/// first). After ParametrizeByArcLength it can be sampled by distance along the curve.
/// </summary>
public class CatmullRomSpline3
{
    private const int DEFAULT_PARAMETRIC_POINTS = 100;

    private readonly List<Vector3> mVertices = new List<Vector3>();
    private float[] mArcLengths;
    private float[] mArcParams;

    public SplineTypes SplineType { get; set; }

    public static CatmullRomSpline3 Create()
    {
        return new CatmullRomSpline3();
    }

    public int VertexCount
    {
        get { return mVertices.Count; }
    }

    /// <summary>
    /// A curve needs two vertices, a closed one three.
    /// </summary>
    public bool Valid
    {
        get { return mVertices.Count >= (SplineType == SplineTypes.Closed ? 3 : 2); }
    }

    private int SegmentCount
    {
        get
        {
            if (!Valid)
            {
                return 0;
            }
            return SplineType == SplineTypes.Closed ? mVertices.Count : mVertices.Count - 1;
        }
    }

    public Vector3 GetVertex(int index)
    {
        return mVertices[index];
    }

    public void SetVertex(int index, Vector3 position)
    {
        mVertices[index] = position;
        mArcLengths = null;
    }

    public void AddVertexLast(Vector3 position)
    {
        mVertices.Add(position);
        mArcLengths = null;
    }

    public void RemoveVertex(int index)
    {
        mVertices.RemoveAt(index);
        mArcLengths = null;
    }

    /// <summary>
    /// Vertex i of the control polygon; an open curve repeats its end points past its ends.
    /// </summary>
    private Vector3 ControlPoint(int i)
    {
        int count = mVertices.Count;
        if (SplineType == SplineTypes.Closed)
        {
            return mVertices[((i % count) + count) % count];
        }
        return mVertices[Mathf.Clamp(i, 0, count - 1)];
    }

    /// <summary>
    /// The point at curve parameter t, from 0 (first vertex) to 1 (end of the curve).
    /// </summary>
    public Vector3 EvalPosition(float t)
    {
        int segments = SegmentCount;
        if (segments == 0)
        {
            return mVertices.Count > 0 ? mVertices[0] : Vector3.zero;
        }

        float scaled = Mathf.Clamp01(t) * segments;
        int segment = Mathf.Min((int) scaled, segments - 1);
        float u = scaled - segment;

        Vector3 p0 = ControlPoint(segment - 1);
        Vector3 p1 = ControlPoint(segment);
        Vector3 p2 = ControlPoint(segment + 1);
        Vector3 p3 = ControlPoint(segment + 2);

        float u2 = u * u;
        float u3 = u2 * u;
        return 0.5f * ((2f * p1) +
                       (p2 - p0) * u +
                       (2f * p0 - 5f * p1 + 4f * p2 - p3) * u2 +
                       (3f * p1 - p0 - 3f * p2 + p3) * u3);
    }

    /// <summary>
    /// Samples the curve at pointCount + 1 parameters and keeps the distance along the curve to
    /// each, for sampling by distance.
    /// </summary>
    public void ParametrizeByArcLength(int pointCount)
    {
        int points = Mathf.Max(pointCount, 1);
        mArcLengths = new float[points + 1];
        mArcParams = new float[points + 1];

        Vector3 previous = EvalPosition(0f);
        for (int i = 1; i <= points; i++)
        {
            float t = (float) i / points;
            Vector3 current = EvalPosition(t);
            mArcLengths[i] = mArcLengths[i - 1] + (current - previous).magnitude;
            mArcParams[i] = t;
            previous = current;
        }
    }

    public float CalcTotalLength()
    {
        if (mArcLengths == null)
        {
            ParametrizeByArcLength(DEFAULT_PARAMETRIC_POINTS);
        }
        return mArcLengths[mArcLengths.Length - 1];
    }

    /// <summary>
    /// The point at the given distance along the curve, clamped to its ends.
    /// </summary>
    public Vector3 EvalPositionParametrized(float length)
    {
        if (mArcLengths == null)
        {
            ParametrizeByArcLength(DEFAULT_PARAMETRIC_POINTS);
        }

        float total = mArcLengths[mArcLengths.Length - 1];
        if (length <= 0f || total <= 0f)
        {
            return EvalPosition(0f);
        }
        if (length >= total)
        {
            return EvalPosition(1f);
        }

        int low = 0;
        int high = mArcLengths.Length - 1;
        while (high - low > 1)
        {
            int mid = (low + high) / 2;
            if (mArcLengths[mid] < length)
            {
                low = mid;
            }
            else
            {
                high = mid;
            }
        }

        float span = mArcLengths[high] - mArcLengths[low];
        float fraction = span > 0f ? (length - mArcLengths[low]) / span : 0f;
        return EvalPosition(Mathf.Lerp(mArcParams[low], mArcParams[high], fraction));
    }
}
}
