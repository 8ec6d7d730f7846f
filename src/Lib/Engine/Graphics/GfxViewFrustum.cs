/*
 * Tracks the world-space rectangle seen by an orthographic camera and answers overlap tests
 * against it for culling. Update must run each frame before the tests; with a perspective camera
 * it leaves the previous bounds in place. Every test counts touching edges as visible.
 * IsLargerAreaVisible also rejects areas too small to matter on screen.
 */
using System;
using Lib.Core.Math;
using Lib.Core.Utils;
using UnityEngine;
using Component = UnityEngine.Component;

namespace Lib.Engine.Graphics
{
    [Serializable]
    public class GfxViewFrustum
    {
        private float MinX;
        private float MaxX;
        private float MinY;
        private float MaxY;

        /// <summary>
        /// Areas both narrower and shorter than this are culled by IsLargerAreaVisible. Update sets
        /// it from the quality settings.
        /// </summary>
        private float MinWorldSize;

        public float Width
        {
            get { return MaxX - MinX; }
        }
        public float Heigth
        {
            get { return MaxY - MinY; }
        }

        public void Update(Camera camera, GfxRenderAction ra)
        {
            if (camera.orthographic)
            {
                var debug = ((Singleton<Gfx>.Inst.DebugRendering & Gfx.DebugRender.ViewFrustum) != 0);
                float cameraHeightHalf = camera.orthographicSize;
                // The half width follows the render aspect ratio. For example, size 5 at 1920x1080
                // gives 5 * 1920 / 1080 ≈ 8.89.
                float cameraWidthHalf = cameraHeightHalf * Singleton<Gfx>.Inst.RenderWidth / Singleton<Gfx>.Inst.RenderHeight;
                if (debug)
                {
                    // In frustum debug mode the box shrinks to 70%, so culling can be watched
                    // inside the screen, with the box outlined in pink below.
                    cameraWidthHalf *= 0.7f;
                    cameraHeightHalf *= 0.7f;
                }

                var pos = camera.transform.position;
                MinX = pos.x - cameraWidthHalf;
                MaxX = pos.x + cameraWidthHalf;
                MinY = pos.y - cameraHeightHalf;
                MaxY = pos.y + cameraHeightHalf;

                float onePixSize = camera.orthographicSize / Singleton<Gfx>.Inst.RenderHeight; // size of 1 pixel in world size
                // For example, orthographicSize 5, RenderHeight 1000 and MinSpriteScreenSize 2
                // give a threshold of 2 * 0.005 = 0.01 world units.
                MinWorldSize = Singleton<Gfx>.Inst.QualitySettings.MinSpriteScreenSize * onePixSize;

                if (debug)
                {
                    ra.Debug.AddBox2D(MinX, MinY, MaxX - MinX, MaxY - MinY, Color32Utils.DeepPink);
                }
            }
        }

        public bool IsAreaVisible(Rect area)
        {
            if (MaxX < area.xMin) return false;
            if (MaxY < area.yMin) return false;
            if (MinX > area.xMax) return false;
            if (MinY > area.yMax) return false;
            return true;
        }

        public bool IsLargerAreaVisible(Rect area)
        {
            // Culls only when both sides are below the threshold, so a long, thin area still
            // passes.
            if (area.width < MinWorldSize && area.height < MinWorldSize)
                return false;
            return IsAreaVisible(area);
        }

        public bool IsAreaVisible(float centerX, float centerY, float width, float height)
        {
            float halfWidth = width * 0.5f;
            float halfHeight = height * 0.5f;
            if (MaxX < centerX - halfWidth) return false;
            if (MaxY < centerY - halfHeight) return false;
            if (MinX > centerX + halfWidth) return false;
            if (MinY > centerY + halfHeight) return false;
            return true;
        }

        public bool IsPointVisible(float centerX, float centerY)
        {
            if (MaxX < centerX) return false;
            if (MaxY < centerY) return false;
            if (MinX > centerX) return false;
            if (MinY > centerY) return false;
            return true;
        }

        public bool IsCircleVisible(float centerX, float centerY, float radius)
        {
            if (MaxX < centerX - radius) return false;
            if (MaxY < centerY - radius) return false;
            if (MinX > centerX + radius) return false;
            if (MinY > centerY + radius) return false;
            return true;
        }

        public void ClampToFrustum(ref float x, ref float y, float border)
        {
            // border is the fraction of the frustum size kept clear at each edge. For example,
            // width 20 and border 0.1 keep x at least 2 units inside MinX and MaxX.
            float width = Width * border;
            float height = Heigth * border;

            x = Mathf.Clamp(x, MinX + width, MaxX - width);
            y = Mathf.Clamp(y, MinY + height, MaxY - height);
        }
    }
}
