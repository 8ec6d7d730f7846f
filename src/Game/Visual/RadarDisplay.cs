/*
 * Renders the radar layer through a dedicated camera into a small temporary texture. The
 * constructor sets up the radar camera, its render action and a viewport for the radar culling
 * layer. Init copies the game camera's transform and clip planes. Update then runs each frame,
 * swapping in a new 255x255 temporary texture and applying Zoom as the orthographic size. Dispose
 * releases the texture, disables the camera and deregisters the render action.
 */
using UnityEngine;
using Lib.Core;
using Lib.Core.Data;
using Lib.Core.Logging;
using Lib.Core.Utils;
using Lib.Core.Process;
using Lib.Engine.Graphics;
using Lib.Engine.Graphics.Display;

using Game.Entity;

namespace Game.Visual
{
	public class RadarDisplay : Disposable
	{
		/// <summary>
		/// Applied as the radar camera's orthographic size on every Update; MIN_ZOOM, MAX_ZOOM and
		/// ZOOM_STEP are not applied within this class.
		/// </summary>
		public float Zoom = 3150;
		public const float MIN_ZOOM = 2300;
		public const float MAX_ZOOM = 4000;
		public const float ZOOM_STEP = 425;

		protected GfxRenderAction mRadarRenderAction;
		protected Camera mRadarCamera;
		protected RenderTexture mRTRadar;

		private Camera mTargetCamera;
		private GfxViewport mViewport;

		public RadarDisplay()
		{
			GfxQualitySettings settings = Singleton<Gfx>.Inst.QualitySettings;

			CommonView.SetupRenderAction("_RadarCamera", out mRadarCamera, out mRadarRenderAction);

            mViewport = mRadarRenderAction.CreateViewport("radarships", (int)CommonView.CullingLayer.GfxRadar, 0, 0, null, false, settings.ViewportRefreshMedium);
		}

		public Camera RadarCamera
		{
			get
			{
				return mRadarCamera;
			}
		}

		public RenderTexture renderTexture
		{
			get
			{
				return mRTRadar;
			}
		}

		public Camera TargetCamera
		{
			get { return mTargetCamera; }
		}

		/// <summary>
		/// Both fall back to zero values until a camera has been assigned through Init or Update.
		/// </summary>
		public Vector3 CameraPos
		{
			get { return mTargetCamera == null ? Vector3.zero : mTargetCamera.transform.position; }
		}
		public float CameraSize
		{
			get { return mTargetCamera == null ? 0f : mTargetCamera.orthographicSize; }
		}

		public void Init(Camera gameCamera)
		{
			mTargetCamera = gameCamera;
			mRadarCamera.transform.position = gameCamera.transform.position;
			mRadarCamera.transform.rotation = gameCamera.transform.rotation;
			mRadarCamera.farClipPlane = gameCamera.farClipPlane;
			mRadarCamera.nearClipPlane = gameCamera.nearClipPlane;
			mRadarCamera.enabled = true;
			mRadarCamera.aspect = 1.414214f;
		}
		override public void Dispose()
		{
			ReleaseRTs();
			mRadarCamera.enabled = false;
			mViewport = null;
			mRadarRenderAction.Reset();
            Singleton<Gfx>.Inst.DeRegisterRenderAction(mRadarRenderAction);
			base.Dispose();
		}

		public void Update(Camera gameCamera)
		{
			UpdateRendering(gameCamera);
		}

		private void ReleaseRTs()
		{
			if (mRTRadar)
			{
				RenderTexture.ReleaseTemporary(mRTRadar);
				mRTRadar = null;
			}
		}

		/// <summary>
		/// Limits the position copy to the first UpdateRendering; after that this method no longer
		/// moves the radar camera.
		/// </summary>
		private bool once = false;
		private void UpdateRendering(Camera gameCamera)
		{
			// Each call releases the previous texture before allocating the next, so renderTexture
			// holds the current frame's texture and is null only before the first update or after
			// Dispose.
			ReleaseRTs();

			if (mTargetCamera != gameCamera)
			{
				mTargetCamera = gameCamera;
			}
            int width = 255;
            int height = 255;

			mRTRadar = RenderTexture.GetTemporary(width, height, 0, RenderTextureFormat.Default);
			mRadarCamera.targetTexture = mRTRadar;
			if (!once)
			{
				mRadarCamera.transform.position = gameCamera.transform.position;
				once = true;
			}

			mRadarCamera.orthographicSize = Zoom;
			
		}
		
		public void DisplayTexture()
		{

		}
	}
}
