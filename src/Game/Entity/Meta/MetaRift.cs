/*
 * A sector-map rift whose event handling and looping sound follow the controller's spawn cycle.
 * Init turns events off unless the context value "isSpawning" is nonzero. Spawn start turns them
 * back on, plays the open sound and starts the loop. Spawn end turns events off, hides the context
 * menu if it targets this rift, deselects the rift, plays the close sound, adds a "rift_close"
 * view effect and fades the loop. mLoopSound is set only by the play callback, so it stays null
 * until the audio engine actually starts the loop.
 */
using Game.Controllers;
using Game.Controllers.Meta;
using Lib.Core.Math;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Audio;
using UnityEngine;
using Lib.Core.Logging;

namespace Game.Entity.Meta
{
	public class MetaRift : MetaCelestial
	{
		private SoundObject mLoopSound;
        private SoundInitParams mSound_RiftOpen;
        private SoundInitParams mSound_RiftClose;
		private SoundInitParams mSound_RiftSpawn;
		private SoundInitParams mSound_Loop;
		
		/// <summary>
		/// Real time of the last spawn effect. Init sets it, so a spawn within 5 seconds of Init
		/// plays no effect.
		/// </summary>
		private float mLastSpawnTime = 0;

        #region gate selection

        private static string GATE_SELECTION_EFFECT = "fxsystem/hud/meta_select_rift";

        #endregion
		

        protected SectorRiftController RiftController
		{
			get
			{
				return mController as SectorRiftController;
			}
		}

		protected override string SelectedEffectUrl
		{
			get { return GATE_SELECTION_EFFECT; } // this is the effect to play when selecting the object
		}

		public override void Init()
		{
			base.Init();

			DontWaitForVisualLoading = true;
			
			// Fixed mesh scale, set after base Init.
			mMeshScale = 95;
			ViewFrustumRadiusScale = 6.5f;

			mLastSpawnTime = TimeManager.GetRealTimeSinceStartup();
			
			SetupLocalEffectsInSectorView();


			// #OPT-86008: Don't even process events until spawn triggered
			if(CurrentContext.GetValueOrElse("isSpawning", 0) == 0)
			{
				SetOption(Option.NoEvents);
			}
			else
			{
				PlaySoundLoop();
			}
		}

		public override void Dispose()
		{
			base.Dispose();
			
			if(mLoopSound != null)
			{
				mLoopSound.FadeOut();
				mLoopSound = null;
			}
		}

		protected override void RegisterForControllerEvents()
		{
			base.RegisterForControllerEvents();
			RiftController.OnSpawnStart += HandleOnSpawnStart;
			RiftController.OnSpawnEnd += HandleOnSpawnEnd;
			RiftController.OnSpawn += HandleOnSpawn;
		}

		protected override void ClearControllerEvents()
		{
			base.ClearControllerEvents();
			RiftController.OnSpawnStart -= HandleOnSpawnStart;
			RiftController.OnSpawnEnd -= HandleOnSpawnEnd;
			RiftController.OnSpawn -= HandleOnSpawn;
		}

		public override void GfxUpdate(float posX, float posY)
		{
			base.GfxUpdate(posX, posY);

			float x, y;
			// Text is drawn again using the display position computed from the parent offset plus
			// Pos.
			Singleton<RootView>.Inst.CurrentView.ToDisplayPos(posX + Pos.x, posY + Pos.y, out x, out y);
			RenderText(x, y);
		}
		
		private void PlaySoundLoop()
		{
			if(mSound_Loop == null)
			{
				mSound_Loop = Singleton<AudioEngine>.Inst.GetSoundFromBankName("objectloop", this);
				mSound_Loop.OnPlay.Add(OnLoopSoundPlayed);
				mSound_Loop.OnDispose.Add(OnLoopSoundDisposed);
				// The loop starts at a far-off placeholder position. Once it plays,
				// AudioPositionUpdate forwards positions through mLoopSound.
				mSound_Loop.SetPos(new Vector3(999.0f, 999.0f, 999.0f));
			}
			Singleton<AudioEngine>.Inst.Play(mSound_Loop);
		}
		
		private void StopSoundLoop()
		{
			if(mLoopSound != null)
			{
				mLoopSound.FadeOut();
				mLoopSound = null;
			}
		}

		void HandleOnSpawn()
		{
			if (Disposable.IsNullOrDisposed(this))
				return;
			
			float now = TimeManager.GetRealTimeSinceStartup();
			// For example, with Init at time 0, spawns at 3 and 6 seconds: the one at 3 is
			// skipped, and the one at 6 plays and resets the timer.
			if(now - mLastSpawnTime > 5)		//Interval to avoid sound flood, only consider rough timing here
			{
				PlayEffect("fx-spawning", true);
				PlaySoundAtPosition(RenderPos.ToVector3(), ref mSound_RiftSpawn, "alienwavespawn");
				mLastSpawnTime = now;
			}
		}

		void HandleOnSpawnStart()
		{
			if (Disposable.IsNullOrDisposed(this))
				return;

			//#OPT-86008:  Turn on events when spawn started
			ClearOption(Option.NoEvents);
			PlaySoundAtPosition(RenderPos.ToVector3(), ref mSound_RiftOpen, "alienwormholespawn");
			PlaySoundLoop();
		}

		void HandleOnSpawnEnd()
		{
			if (Disposable.IsNullOrDisposed(this))
				return;

			SetOption(Option.NoEvents);
			// The menu is hidden only when its current target is this rift's controller.
			if(Controller != null && Singleton<RootView>.Inst.ContextMenu != null && Singleton<RootView>.Inst.ContextMenu.IsCurrentContextTarget(Controller))
			{
				Singleton<RootView>.Inst.ContextMenu.Hide();
			}

			if(IsSelected)
			{
				Deselect();
			}
			PlaySoundAtPosition(RenderPos.ToVector3(), ref mSound_RiftClose, "alienwormholedespawn");
			
			if(Singleton<RootView>.Inst.CurrentView != null)
			{
				((MetaView)Singleton<RootView>.Inst.CurrentView).AddEffect("rift_close", Pos, true);
			}
			
			StopSoundLoop();
		}

		public override void AudioPositionUpdate(float x, float y)
		{
			if(mLoopSound != null)
			{
				mLoopSound.OnPosChanged(new Vector2(x, y));
			}
			base.AudioPositionUpdate(x, y);
		}
		#region Callbacks
		private void OnLoopSoundDisposed(SoundObject so)
		{
			// The field is cleared only when the disposed sound is the current loop, so disposing
			// an older instance does not drop a newer one.
			if (mLoopSound == so)
			{
				mLoopSound = null;
			}
		}

		public void OnLoopSoundPlayed(SoundObject so)
		{
			// A loop that starts after the rift is disposed is stopped at once and not stored.
			if(IsDisposed)
			{
				so.Stop();
				return;
			}
			mLoopSound = so;
		}
		#endregion
	}
}
