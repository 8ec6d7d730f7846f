/*
 * Sets up a reduced-resolution mask pass for post-processing when the quality settings enable it.
 * The constructor creates a material copy and a mask camera with its own render action and
 * viewport. Each GfxUpdate then mirrors the image-effect camera onto the mask camera and binds a
 * new temporary render texture to both the mask camera and the material's _MaskTex. A null
 * material means post-processing is disabled, and Dispose and GfxUpdate check for it first.
 */
using UnityEngine;
using Lib.Core;
using Lib.Core.Data;
using Lib.Core.Logging;
using Lib.Core.Utils;
using Lib.Core.Process;
using Lib.Core.Math;
using Lib.Engine.Graphics;
using Lib.Engine.Graphics.Display;
using Game.Entity;

namespace Game.Visual
{
	public class Postprocess : Disposable
	{
		protected GfxRenderAction mRenderActionMask;
		protected Camera mCameraMask;
		protected RenderTexture mRTMask;
		/// <summary>
		/// Screen-size divisor for the mask texture. It stays 0 when disabled, and GfxUpdate
		/// divides by it only after the material check, which passes only when the divider was
		/// positive.
		/// </summary>
		private int mPostprocessDivider = 0;
		private Material mMaterial = null;

		public Postprocess(string maskCameraName)
		{
			GfxQualitySettings settings = Singleton<Gfx>.Inst.QualitySettings;
			if (settings.PostprocessingDivider > 0)
			{
				mPostprocessDivider = settings.PostprocessingDivider;
				mMaterial = new Material(Singleton<Gfx>.Inst.GetMaterialTemplate("MaterialTemplates/Postprocessing"));
				CommonView.SetupRenderAction(maskCameraName, out mCameraMask, out mRenderActionMask);

				mRenderActionMask.CreateViewport("postmask", (int)CommonView.CullingLayer.GfxPostprocessMask, 0, 0, null, false, settings.ViewportRefreshHigh);
			}
		}

		/// <summary>
		/// Returns null when post-processing is disabled.
		/// </summary>
		public Material GetMaterial()
		{
			return mMaterial;
		}

		override public void Dispose()
		{
			if (mMaterial != null)
			{
				ReleaseRTs();
				mCameraMask.enabled = false;
				mMaterial = null;
				mRenderActionMask.Reset();
                Singleton<Gfx>.Inst.DeRegisterRenderAction(mRenderActionMask);
			}
		}

		private void ReleaseRTs()
		{
			if (mRTMask)
			{
				RenderTexture.ReleaseTemporary(mRTMask);
				mRTMask = null;
			}
		}

		private void UpdateMaskCamera(Camera imageEffectCamera)
		{
			mCameraMask.transform.position = imageEffectCamera.transform.position;
			mCameraMask.transform.rotation = imageEffectCamera.transform.rotation;
			mCameraMask.orthographicSize = imageEffectCamera.orthographicSize;
			mCameraMask.farClipPlane = imageEffectCamera.farClipPlane;
			mCameraMask.nearClipPlane = imageEffectCamera.nearClipPlane;
			mCameraMask.enabled = true;
		}

		public void GfxUpdate(Camera imageEffectCamera)
		{
			//If the default renderer is not disabled
			if (mMaterial != null)
			{
				// The previous frame's temporary texture is released before a new one is
				// requested, so at most one is held at a time.
				ReleaseRTs();
				UpdateMaskCamera(imageEffectCamera);

				// Integer division sizes the mask; 1920x1080 with divider 2 gives 960x540.
				int rtWidth = Screen.width / mPostprocessDivider;
				int rtHeight = Screen.height / mPostprocessDivider;

				//this will render the targeting mask
				mRTMask = RenderTexture.GetTemporary(rtWidth, rtHeight, 0, RenderTextureFormat.Default);
				mCameraMask.targetTexture = mRTMask;
				mMaterial.SetTexture("_MaskTex", mRTMask);
		   }
		}

		public void DisplayTexture()
		{

		}
	}
}
