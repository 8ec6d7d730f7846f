/*
 * Drives a second camera that renders the volume shadow culling layer into a low-resolution
 * temporary render texture covering the part of the game plane the game camera sees. The
 * constructor creates the camera and its render action. Update must run whenever a fresh texture
 * is wanted: it releases the previous texture, allocates a new one at one sixth of the render
 * size, binds it to the camera and refits the camera. GetCameraMatrix gives the world-to-texture
 * transform for that texture, and Dispose releases the texture before resetting and unregistering
 * the render action.
 */
using UnityEngine;
using Lib.Core.Process;
using Lib.Engine.Graphics;
using Lib.Core.Logging;
using Lib.Core.Utils;

namespace Game.Visual
{
	public class VolumeShadow : Disposable
	{
        /// <summary>
        /// Maps clip space in the range -1..1 to texture space 0..1 on every axis, as 0.5 * x +
        /// 0.5: a value of -1 becomes 0 and a value of 1 becomes 1.
        /// </summary>
        private static Matrix4x4 ScaleOffset = Matrix4x4.TRS(new Vector3(0.5f, 0.5f, 0.5f), Quaternion.identity, new Vector3(0.5f, 0.5f, 0.5f));

		protected GfxRenderAction mRenderAction;
        protected Camera		  mCamera;
        protected RenderTexture   mRT;

        protected Camera          mGameCamera;

		public VolumeShadow(Camera gameCamera)
		{
            const int RENDER_ACTION_LAYER = 30;
            CommonView.SetupRenderAction("_VolumeShadowCamera", out mCamera, out mRenderAction);
            mRenderAction.CreateViewport("volumeshadowadd", (int)CommonView.CullingLayer.GfxVolumeShadow, 0, 0, null, false, RENDER_ACTION_LAYER);
            mGameCamera = gameCamera;
		}

        public RenderTexture RT { get { return mRT; } }
        
		public override void Dispose()
		{
            ReleaseRTs();
			mRenderAction.Reset();
			Singleton<Gfx>.Inst.DeRegisterRenderAction(mRenderAction);
			base.Dispose();
		}

        public Matrix4x4 GetCameraMatrix()
        {
            // The view matrix is applied first, then the projection, then ScaleOffset, so
            // multiplying a world position by this matrix gives coordinates in 0..1 that line up
            // with mRT.
            return ScaleOffset * mCamera.projectionMatrix * mCamera.worldToCameraMatrix;

        }
        private void UpdateCamera()
        {
            // Rays through the four viewport corners of the game camera hit the game plane at the
            // corners of the visible ground area.
            Ray bl = mGameCamera.ViewportPointToRay(new Vector3(0, 0, 0));
            Ray br = mGameCamera.ViewportPointToRay(new Vector3(1, 0, 0));
            Ray tr = mGameCamera.ViewportPointToRay(new Vector3(1, 1, 0));
            Ray tl = mGameCamera.ViewportPointToRay(new Vector3(0, 1, 0));

            float dist;
            SectorView.GamePlane.Raycast(bl, out dist);
            // The box starts with zero size at the first hit and grows to enclose the other three
            // corner hits.
            Bounds b = new Bounds(bl.GetPoint(dist), Vector3.zero);

            SectorView.GamePlane.Raycast(br, out dist);
            b.Encapsulate(br.GetPoint(dist));

            SectorView.GamePlane.Raycast(tr, out dist);
            b.Encapsulate(tr.GetPoint(dist));

            SectorView.GamePlane.Raycast(tl, out dist);
            b.Encapsulate(tl.GetPoint(dist));
            

            // Centres the shadow camera over the box in x and y at z -500, and sets the
            // orthographic size to half the box height so the visible ground fits vertically.
            mCamera.transform.position = new Vector3(b.center.x, b.center.y, -500);
            mCamera.orthographicSize = b.size.y * 0.5f;
        }
        
        public void Update()
        {
            // The previous texture goes back to the pool before a new one is taken, so at most one
            // temporary texture is held at a time.
            ReleaseRTs();
            // Integer division by 6: a 1920x1080 render gives a 320x180 texture.
            int w = Singleton<Gfx>.Inst.RenderWidth / 6;
            int h = Singleton<Gfx>.Inst.RenderHeight / 6;

            mRT = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.Default);
            mCamera.targetTexture = mRT;
            UpdateCamera();
        }

        private void ReleaseRTs()
        {
            // The implicit bool conversion of a Unity object is false for null, so the first call
            // to Update has nothing to release.
            if (mRT)
            {
                RenderTexture.ReleaseTemporary(mRT);
                mRT = null;
            }
        }
        public void DisplayTexture()
        {
        }

    }

}
