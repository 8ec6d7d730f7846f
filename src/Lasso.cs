/*
 * Freehand drag lasso. AddPoint records positions at least 20 units apart, draws a segment between
 * each consecutive pair, and marks the lasso closed once a new segment crosses an earlier one.
 * Segments are clones of a shape template loaded asynchronously by Init. Points added before the
 * template arrives are kept, and OnLassoLoad draws them all. Clear resets for a new drag, and
 * IsPointInLasso tests a point against the recorded polygon.
 */
using System;
using System.Collections.Generic;
using Game;
using Lib.Core.Logging;
using Lib.Core.Math;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Graphics.Display;
using UnityEngine;

public class Lasso : Lib.Core.Process.Disposable
{
    private const float MINIMUM_DRAG_DISTANCE = 20;

    private static Logger log = Log.GetLoggerForClass(typeof(Lasso));

    private List<Vector2> mPoints;

    private List<GfxShape> mLines;
    private GfxShape mLineTemplate;

    private bool mIsInitialised;
    private bool mLassoClosed;

    public bool LassoClosed
    {
        get
        {
            return mLassoClosed;
        }
    }


    public void Init()
    {
        mPoints = new List<Vector2>();
        mLines = new List<GfxShape>();

        Lib.Core.Utils.Singleton<Game.GameFactory>.Inst.CreateShape("linelasso", "shipsbot", Lib.Core.Process.Call<Lib.Engine.Graphics.Display.GfxShape>.Make(OnLassoLoad));
    }

    protected void OnLassoLoad(GfxShape shape)
    {
        DebugUtils.Assert(shape != null, "Lasso Shape is Null");

        mLineTemplate = shape;
        mIsInitialised = true;
        UpdateLines();
    }

    public override void Dispose()
    {
        base.Dispose();

        mIsInitialised = false;

        mPoints = null;
        // Marking the lasso closed makes any later AddPoint return false.
        mLassoClosed = true;
        if (mLines != null)
        {
            DestroyLines();
        }
        mLines = null;
        mLineTemplate = null;
    }

    private void DestroyLines()
    {
        // Removing from the front until the list is empty disposes every segment.
        while (mLines.Count > 0)
        {
            mLines[0].Dispose();
            mLines.RemoveAt(0);
        }
    }

    public void Clear()
    {
        mPoints.Clear();
        DestroyLines();
        mLassoClosed = false;
    }

    public bool AddPoint(Vector2 point)
    {
        if (mLassoClosed)
        {
            return false;
        }

        // The first point is always accepted; later points only when more than 20 from the last
        // one, so a move of 15 is ignored and returns false.
        if ((mPoints.Count == 0) || (Vector2.Distance(point, mPoints[mPoints.Count - 1]) > MINIMUM_DRAG_DISTANCE))
        {
            // Tested before adding, so the crossing check covers the new segment from the last
            // point to this one.
            mLassoClosed = DoesThisPointCloseLoop(point);

            mPoints.Add(point);

            // Before the template arrives the point is stored but not drawn.
            if (!mIsInitialised)
            {
                return true;
            }

            if (mPoints.Count > 2)
            {
                UpdateLines();
            }

            return true;
        }

        return false;
    }

    private void UpdateLines()
    {
        if (!mIsInitialised)
        {
            return;
        }
        DebugUtils.Assert(!IsDisposed, "Lasso Is Disposed");
        if (IsDisposed)
        {
            return;
        }
        DebugUtils.Assert(mPoints != null, "mPoints is Null");
        if (mPoints == null)
        {
            return;
        }
        DebugUtils.Assert(mLines != null, "mLines is Null");
        if (mLines == null)
        {
            return;
        }
        DebugUtils.Assert(mLineTemplate != null, "mLineTemplate is Null");
        if (mLineTemplate == null)
        {
            return;
        }

        // N points need N-1 segments; when that count is already met there is nothing to draw.
        if ((mPoints.Count - 1) == mLines.Count)
        {
            return;
        }

        // Only missing segments are built, starting at the first pair without one. Example: 5
        // points and 2 lines build segments 2 and 3. With more lines than pairs, all segments are
        // rebuilt.
        int start = mLines.Count;
        if (start > (mPoints.Count - 1))
        {
            log.Warn("Lasso Lines Array is corrupt. Recreating");
            DestroyLines();
            start = 0;
        }
        for (int i = start; i < mPoints.Count - 1; i++)
        {
            GfxShape shape = mLineTemplate.Clone();
            Vector2 pointA = mPoints[i];
            Vector2 pointB = mPoints[i + 1];
            shape.SetLine(pointA.x, pointA.y, pointB.x, pointB.y);
            mLines.Add(shape);
        }
    }

    public bool DoesThisPointCloseLoop(Vector2 point)
    {
        if (mPoints.Count < 1)
        {
            return false;
        }

        // Compares the new segment with each earlier segment (i-1, i). The loop stops before the
        // segment that ends at the last point, since that one shares an endpoint with the new
        // segment.
        for (int i = 0; i < mPoints.Count - 1; i++)
        {
            if (i > 0 && mPoints.Count > 2 && MathUtils.CrossOverCheck(point, mPoints[mPoints.Count - 1], mPoints[i], mPoints[i - 1]))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Uses every recorded point as the polygon, whether or not the lasso has closed.
    /// </summary>
    public bool IsPointInLasso(Vector2 point)
    {
        return MathUtils.IsPointInPolygon(point, mPoints);
    }
}
