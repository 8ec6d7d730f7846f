/*
 * Records and replays a camera path as keyframes of game-space x, y and zoom, with zoom kept in
 * the z of a Vector3 on an open Catmull-Rom spline. Update is the per-frame entry point. It
 * fetches the current view, runs HandleInput unless the mode is Off, and advances t modulo
 * Duration. It then either moves the camera along the spline or, while a keyframe is selected,
 * writes the camera's position and zoom back into that keyframe. Every vertex edit is followed by
 * SplineDirty so the arc-length parametrization and total length match the vertices. mView is
 * assigned in Update and read by DebugPoint, so drawing relies on Update having set it.
 */
using Dest.Math;
using Game.Entity;
using Game.Visual;
using Lib.Core.Math;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Graphics;
using UnityEngine;

namespace Game.Visual
{
    public class SimpleCameraKeyframes : Disposable
    {
        /// <summary>
        /// Off skips all input and playback in Update; Record also draws the path, keyframes and a
        /// crosshair; M switches only between Play and Record.
        /// </summary>
        public enum Mode
        {
            Off,
            Record,
            Play
        }
        public Mode CurrentMode;
        private CatmullRomSpline3 mSpline;
        /// <summary>
        /// EvalPositionParametrized takes a distance along the curve, so a fraction in [0, 1] is
        /// multiplied by this length before sampling.
        /// </summary>
        private float mSplinePositionLength;
        public static string DebugInfo;
        private bool IsPlaying;
        private bool IsKeyframeSelected;
        /// <summary>
        /// Lets the first Update after a selection move the camera onto the keyframe before later
        /// frames start overwriting the keyframe with the camera's position.
        /// </summary>
        private bool KeyFrameJustSelected;
        private int SelectedKeyframeIndex;
        /// <summary>
        /// Sample count for arc-length parametrization and the step count of the debug polyline.
        /// </summary>
        private int NumParametricPoints = 200;
        /// <summary>
        /// Playback length in the units of TimeManager.GetDtScaled; AdjustDuration keeps it at 0.2
        /// or more.
        /// </summary>
        private float Duration = 5f;
        /// <summary>
        /// Playback clock, wrapped into [0, Duration) each Update.
        /// </summary>
        private float t;
        private CommonView mView;

        public SimpleCameraKeyframes()
        {
            mSpline = CatmullRomSpline3.Create();
            mSpline.SplineType = SplineTypes.Open;
            SplineDirty();
        }

        public override void Dispose()
        {
            base.Dispose();
        }

        /// <summary>
        /// Must run after any vertex add, remove or set; otherwise parametrized sampling and
        /// mSplinePositionLength still describe the old curve.
        /// </summary>
        private void SplineDirty()
        {
            mSpline.ParametrizeByArcLength(NumParametricPoints);
            mSplinePositionLength = mSpline.CalcTotalLength();
        }

        public void DebugRender(GfxRenderAction ra)
        {
            if (mSpline.Valid)
            {
                Vector2 p1 = DebugPoint(mSpline.EvalPositionParametrized(0f));
                // Draws the path as a polyline of about NumParametricPoints segments, each end
                // sampled at fraction times the total length.
                float step = 1f / NumParametricPoints;
                float fraction = 0f;
                while (fraction <= 1f)
                {
                    Vector2 p2 = DebugPoint(mSpline.EvalPositionParametrized(fraction * mSplinePositionLength));
                    ra.Debug.AddLine2D(p1.x, p1.y, p2.x, p2.y, Color32Utils.Green);
                    p1 = p2;
                    fraction += step;
                }
            }

            for (int i = 0; i < mSpline.VertexCount; i++)
            {
                Vector3 vertex = mSpline.GetVertex(i);
                Vector2 point = DebugPoint(vertex);
                Color32 col = (IsKeyframeSelected && SelectedKeyframeIndex == i) ? Color32Utils.White : Color32Utils.Green;
                // Radius grows with the zoom stored in z; for example, zoom 1 gives 15 + 30 = 45.
                // The selected keyframe is drawn white.
                ra.Debug.AddCircle(point.x, point.y, 15f + 30f * vertex.z, 4, col);
            }
        }
        /// <summary>
        /// Stops playback and clamps the index so the arrows stop at the ends; for example, with 3
        /// keys, -1 becomes 0 and 3 becomes 2. With no vertices, the index is left as it was but
        /// the selection flags are still set.
        /// </summary>
        private void SelectKey(int index)
        {
            IsPlaying = false;
            IsKeyframeSelected = true;
            KeyFrameJustSelected = true;
            if (mSpline.VertexCount > 0)
            {
                SelectedKeyframeIndex = MathUtils.iClamp(index, 0, mSpline.VertexCount - 1);
            }
        }

        /// <summary>
        /// Keeps the same relative position in the clip: t 2.5 of 5 is 50%, and after +0.03 it
        /// becomes 2.515 of 5.03.
        /// </summary>
        private void AdjustDuration(float delta)
        {
            float percent = t / Duration;
            Duration = Mathf.Max(Duration + delta, 0.2f);
            t = percent * Duration;
        }

        public void HandleInput(ScrollCamera cam)
        {
            //space to play
            if (Input.GetKeyDown(KeyCode.Space))
            {
                // Starting playback drops the selection so Update samples the path instead of a
                // single keyframe.
                IsPlaying = !IsPlaying;
                if (IsPlaying)
                {
                    IsKeyframeSelected = false;
                }
            }
            //left and right to skip through keyframes
            if (Input.GetKeyDown(KeyCode.LeftArrow))
            {
                SelectKey(SelectedKeyframeIndex - 1);
            }
            if (Input.GetKeyDown(KeyCode.RightArrow))
            {
                SelectKey(SelectedKeyframeIndex + 1);
            }

            //up and down to change duration
            if (Input.GetKey(KeyCode.UpArrow))
            {
                // GetKey fires on every frame the key is held, so the duration changes by 0.03 per
                // frame.
                AdjustDuration(0.03f);
            }
            if (Input.GetKey(KeyCode.DownArrow))
            {
                AdjustDuration(-0.03f);
            }

            //M to toggle mode
            if (Input.GetKeyDown(KeyCode.M))
            {
                CurrentMode = (CurrentMode == Mode.Play) ? Mode.Record : Mode.Play;
            }

            //D to delete currently selected key
            if (Input.GetKeyDown(KeyCode.D) && IsKeyframeSelected && mSpline.VertexCount > 0)
            {
                // Remove, re-parametrize, then reselect the same index; if the last key was
                // deleted, SelectKey clamps the index to the new last key.
                mSpline.RemoveVertex(SelectedKeyframeIndex);
                SplineDirty();
                SelectKey(SelectedKeyframeIndex);
            }

            //I to add new keyframe
            if (Input.GetKeyDown(KeyCode.I))
            {
                // The new key takes the camera's current position and zoom, and is selected so the
                // following frames record into it.
                mSpline.AddVertexLast(new Vector3(cam.InternalGamePos.x, cam.InternalGamePos.y, cam.GetZoom()));
                SelectKey(mSpline.VertexCount - 1);
                SplineDirty();
            }

            //S to stop ( to play from start again)
            if (Input.GetKeyDown(KeyCode.S))
            {
                // Rewinds and drops the selection so playback restarts from the start of the path.
                t = 0f;
                IsPlaying = false;
                IsKeyframeSelected = false;
            }
        }

        private Vector2 DebugPoint(Vector3 pt)
        {
            Vector2 result = default(Vector2);
            // Only x and y are projected to display coordinates; z (zoom) is ignored.
            mView.ToDisplayPos(pt.x, pt.y, out result.x, out result.y);
            return result;
        }

        public void Update(ScrollCamera cam)
        {
            // Cleared on every call, including in Off mode, so old text does not remain.
            DebugInfo = string.Empty;
            mView = RootView.Inst.CurrentView;
            if (CurrentMode != Mode.Off && mView != null)
            {
                HandleInput(cam);

                //display debug info
                DebugInfo += "\nMode: " + CurrentMode;
                DebugInfo += "\nPlaying: " + IsPlaying;

                GfxRenderAction ra = Gfx.Inst.GetRenderAction("Game");

                //get time to sample spline position
                if (IsPlaying)
                {
                    t += TimeManager.GetDtScaled();
                }
                // Wraps the clock, e.g. t 5.2 with Duration 5 becomes 0.2, so percent stays in [0,
                // 1).
                t = t % Duration;
                float percent = t / Duration;

                DebugInfo += "\nTime: " + t.ToString("0.0") + " of " + Duration.ToString("0.0");

                if (mSpline.Valid)
                {
                    //samples from either a keyframe or a parametric point
                    Vector3 pos = IsKeyframeSelected ?
                        mSpline.GetVertex(SelectedKeyframeIndex) : mSpline.EvalPositionParametrized(percent * mSplinePositionLength);

                    //when recording, update keyframe pos
                    if (IsKeyframeSelected && !KeyFrameJustSelected)
                    {
                        pos.x = cam.InternalGamePos.x;
                        pos.y = cam.InternalGamePos.y;
                        pos.z = cam.GetZoom();
                        mSpline.SetVertex(SelectedKeyframeIndex, pos);
                        SplineDirty();
                    }
                    else
                    {
                        // Otherwise the camera follows the sampled point; this includes the single
                        // frame right after a selection.
                        cam.SetPos(new Vector2(pos.x, pos.y));
                        cam.SetZoom(pos.z, true);
                    }
                    DebugInfo += "\nPos: x = " + pos.x.ToString("0.0") + " y = " + pos.y.ToString("0.0") + "  zoom: " + pos.z.ToString("0.00");
                    KeyFrameJustSelected = false;


                    if (CurrentMode == Mode.Record && ra != null)
                    {
                        Vector2 point = DebugPoint(pos);
                        ra.Debug.AddCircle(point.x, point.y, 15f + 20f * pos.z, 20, Color32Utils.Red);
                        float crossHalfSize = 20f;
                        // Grey cross of half-size 20 around the sampled point.
                        ra.Debug.AddLine2D(point - Vector2.left * crossHalfSize, point + Vector2.left * crossHalfSize, Color32Utils.Grey);
                        ra.Debug.AddLine2D(point - Vector2.up * crossHalfSize, point + Vector2.up * crossHalfSize, Color32Utils.Grey);
                    }
                }
                if (CurrentMode == Mode.Record && ra != null)
                {
                    DebugRender(ra);
                }
            }
        }
    }
}
