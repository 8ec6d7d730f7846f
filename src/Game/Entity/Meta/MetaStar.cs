/*
 * A sector-map star that starts a looping "objectloop" sound on Init and tracks the playing
 * instance through play and dispose callbacks. It moves its lens-flare effect to the display
 * position during each frustum test. It answers the audio property "name" with "star". Sound
 * positions come from the stored local position rather than the display coordinates passed in.
 */
using Game.Controllers.Meta.Sector;
using Lib.Core.Logging;
using Lib.Core.Utils;
using Lib.Engine.Audio;
using Lib.Engine.Entity;
using Lib.Engine.Graphics;
using Lib.Engine.Graphics.Fx;
using UnityEngine;

namespace Game.Entity.Meta
{
	public class MetaStar : MetaCelestial
	{
		private SoundObject mLoopSound;
		private SoundInitParams mSoundInitParams_Loop;
		protected uint mLensFlareId;

		protected SectorStarController StarController
		{
			get
			{
				return mController as SectorStarController;
			}
		}

		public override void Init()
		{
			base.Init();
			if(mSoundInitParams_Loop == null)
			{
				mSoundInitParams_Loop = Singleton<AudioEngine>.Inst.GetSoundFromBankName("objectloop", this);
				mSoundInitParams_Loop.OnPlay.Add(OnLoopSoundPlayed);
				mSoundInitParams_Loop.OnDispose.Add(OnLoopSoundDisposed);
				mSoundInitParams_Loop.SetPos(new Vector3(999.0f, 999.0f, 999.0f));
			}
			Singleton<AudioEngine>.Inst.Play(mSoundInitParams_Loop);
			ViewFrustumRadiusScale = 15;
		}

		public override void Dispose()
		{
			// The loop is faded before base disposal runs.
			if(mLoopSound != null)
			{
				mLoopSound.FadeOut();
				mLoopSound = null;
			}
			base.Dispose();
		}

		protected override void RegisterForControllerEvents()
		{
			base.RegisterForControllerEvents();
			StarController.OnStarPositioned += OnStarPositioned;
		}

		protected override void ClearControllerEvents()
		{
			base.ClearControllerEvents();
			StarController.OnStarPositioned -= OnStarPositioned;
		}

		protected override void UpdateController()
		{
			base.UpdateController();

			// Replays positioning when the star was already placed before this entity subscribed.
			if(StarController.StarPositioned)
			{
				OnStarPositioned(StarController.Pos, StarController.Color);
			}
		}

		void OnStarPositioned(Vector2 pos, Vector3 colour)
		{
			// Do nothing this is just to protect us from the Sector Star/Planet message order being out of order
		}
		
		protected override bool IsInViewFrustum(float x, float y)
		{
			// A lens-flare id of 0 means no flare. Otherwise the flare is moved on every frustum
			// test, before the base check runs.
			if(mLensFlareId > 0)
			{
				FxObject fxObj = Singleton<Gfx>.Inst.FxManager.GetFxObjectInternalId(mLensFlareId);
				if(fxObj != null)
				{
					fxObj.PosX = x;
					fxObj.PosY = y;
				}
			}
			return base.IsInViewFrustum(x, y);
		}
		#region LoopSound
		public override void AudioPositionUpdate(float x, float y)
		{
			// Replaces the incoming display coordinates with the stored local position.
			x = mLocalPosX;
			y = mLocalPosY;
			
			if(mLoopSound != null)
			{
				mLoopSound.OnPosChanged(new Vector2(x, y));
			}
			
			base.AudioPositionUpdate(x, y);
		}
		private void OnLoopSoundDisposed(SoundObject so)
		{
			// The field is cleared only when the disposed sound is the current loop.
			if (mLoopSound == so)
			{
				mLoopSound = null;
			}
		}
		
		public void OnLoopSoundPlayed(SoundObject so)
		{
			// A loop that starts after disposal is stopped and never stored.
			if(IsDisposed)
			{
				so.Stop();
				return;
			}
			mLoopSound = so;
		}
		#endregion
		public override bool HasAudioProperty(string key, string value) // Can be used to determine which sound to be played based on the audio state
		{
			switch(key)
			{
			case "name":
				// Matches only the value "star" for the "name" key. Every other key goes to the
				// base class.
				return value == "star";
			default:
				return base.HasAudioProperty(key, value);
			}
		}
	}
}
