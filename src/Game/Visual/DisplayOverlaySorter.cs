/*
 * Gathers overlay displays into one list per priority each frame and, in Update, draws debug
 * markers for the text among them relative to the game camera. Callers add displays with
 * AddDisplay between updates; Update walks every list and then clears it, so displays must be
 * re-added each frame. A 40 by 50 byte grid can also be drawn as debug boxes by DebugDraw, which
 * resets each cell as it draws it.
 */
using Lib.Core.Utils;
using System;
using System.Collections.Generic;

using Lib.Core.Logging;
using Lib.Core.Math;
using Lib.Core.Process;
using Lib.Engine.Graphics;
using Lib.Engine.Graphics.Display;
using UnityEngine;

namespace Game.Visual
{
    public class DisplayOverlaySorter : Disposable
    {
        /// <summary>
        /// Count is not a priority but the number of lists allocated in the constructor.
        /// </summary>
        public enum Priority
        {
            Static,
            Dynamic,
            Count
        }
        private const int GridSizeX = 40;
        private const int GridSizeY = 50;
        private List<List<GfxDisplay>> mDisplays;

        public DisplayOverlaySorter()
        {
            for (int y = 0; y < GridSizeY; y++)
            {
                for (int x = 0; x < GridSizeX; x++)
                {
                    Grid[x, y] = 0;
                }
            }

            // One list per priority, indexed by the enum's integer value.
            mDisplays = new List<List<GfxDisplay>>((int)Priority.Count);
            for (int i = 0; i < (int)Priority.Count; ++i)
            {
                mDisplays.Add( new List<GfxDisplay>() );
            }
        }

        private static Lib.Core.Logging.Logger log = Log.GetLoggerForClass(typeof(DisplayOverlaySorter));

        public override void Dispose()
        {
            base.Dispose ();
        }

        public void AddDisplay(Priority priority, GfxDisplay disp)
        {
            mDisplays[((int)priority)].Add (disp);
        }

        /// <summary>
        /// Grid cells are indexed [x, y]; a nonzero cell is drawn yellow by DebugDraw, and every
        /// cell is reset to zero after drawing.
        /// </summary>
        private byte[,] Grid = new byte[GridSizeX, GridSizeY];
        private void DebugDraw(UnityEngine.Vector2 boxSize, UnityEngine.Vector2 offset)
        {
            Gfx gfx = Singleton<global::Lib.Engine.Graphics.Gfx>.Inst;
            var ra = gfx.GetRenderAction("Game");
            for (int y = 0; y < GridSizeY; y++)
            {
                for (int x = 0; x < GridSizeX; x++)
                {
                    byte b = Grid[x, y];
                    // Each box is inset by 2 on every side so neighbouring cells show a gap; cell
                    // (3, 1) with box size 20 and zero offset starts at (62, 22) and is 16 wide.
                    ra.Debug.AddBox2D(
                        offset.x + x * boxSize.x + 2.0f,
                        offset.y + y * boxSize.y + 2.0f,
                        boxSize.x - 4.0f,
                        boxSize.y - 4.0f,
                        b == 0 ? Color32Utils.DarkGrey : Color32Utils.Yellow);
                    Grid[x, y] = 0;
                }
            }
        }

        public void Update (UnityEngine.Camera gameCam)
        {
            Gfx gfx = Singleton<global::Lib.Engine.Graphics.Gfx>.Inst;
            var ra = gfx.GetRenderAction ("Game");

            UnityEngine.Vector2 camPos = new UnityEngine.Vector2 (gameCam.transform.localPosition.x, gameCam.transform.localPosition.y);
            // Marks the camera position with a small green debug circle.
            ra.Debug.AddCircle (camPos.x, camPos.y, 10.0f, 4, Color32Utils.Green);

            // Markers fade out as the third HUD keyframe interpolator rises; at 0.9 or more, alpha
            // drops to 0.1 or less and text is skipped, though the lists are still cleared.
            float alpha = 1.0f - Singleton<global::Game.Entity.RootView>.Inst.CurrentView.HudKeyframeInterpolators [2];
            for (int i = 0; i < mDisplays.Count; ++i)
            {
                List<GfxDisplay> list = mDisplays [i];
                if (alpha > 0.1f)
                {
                    for (int j = 0; j < list.Count; ++j)
                    {
                        GfxDisplay disp = list[j];
                        GfxText txt = disp as GfxText;
                        // A display counts as text either directly or as a container whose first
                        // element is text.
                        if (txt == null
                            && (disp as GfxContainer) != null
                            && (disp as GfxContainer).Elements != null
                            && (disp as GfxContainer).Elements.Count > 0
                            && (disp as GfxContainer).Elements[0] is GfxText)
                        {
                            txt = (disp as GfxContainer).Elements[0] as GfxText;
                        }

                        if (txt != null)
                        {
                            UnityEngine.Rect area = txt.AlignedArea;
                            ra.Debug.AddBox2DArea (area, Color32Utils.DarkGrey);

                            UnityEngine.Vector2 diff = area.center - camPos;
                            float d = diff.magnitude;
                            // Distance to the camera maps to a margin that falls smoothly from 80
                            // at the camera to 0 at 300 or more; at distance 150 with alpha 1 the
                            // margin is 40.
                            float t = UnityEngine.Mathf.Clamp01 (d / 300.0f);
                            float altMargin = UnityEngine.Mathf.SmoothStep (80.0f, 0.0f, t) * alpha;

                            // Only text near enough to get a margin above 0.1 gets the yellow
                            // marker.
                            if (altMargin > 0.1f)
                            {
                                ra.Debug.AddLine2D (area.center, area.center, Color32Utils.Yellow);
                            }
                        }
                    }
                }
                // Clearing happens whatever the alpha, so nothing carries over to the next frame.
                mDisplays [i].Clear ();
            }
        }
    }
}
