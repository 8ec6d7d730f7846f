/*
 * The base meta market, which drives its audio from controller events. Init subscribes to the meta
 * object controller's removal event and the market controller's spawn event, then starts a looping
 * move sound. Dispose removes both handlers and fades out the loop. Sound bank names and the
 * position for one-shot sounds come from virtual properties that subclasses override. The loop
 * sound is only known through the OnPlay callback, so mLoopSound stays null until the audio engine
 * reports playback, and it is cleared when that sound is disposed.
 */
using Game.Controllers.Meta;
using Lib.Core.Utils;
using Lib.Engine.Audio;
using UnityEngine;
namespace Game.Entity.Meta
{
	public class MetaMarket : MetaCelestial
	{
        public MetaMarket(){}

        /// <summary>
        /// This is null when mController is not a MetaMarketController. Dispose checks for null,
        /// but Init dereferences it directly.
        /// </summary>
        protected MetaMarketController BlackMarketController
        {
            get { return this.mController as MetaMarketController; }
        }

        protected virtual string MoveSound
        {
            get
            {
                return "marketmove";
            }
        }

        protected virtual string SpawnSound
        {
            get
            {
                return "marketspawn";
            }
        }

        protected virtual string DespawnSound
        {
            get
            {
                return "marketdespawn";
            }
        }

        protected virtual Vector2 SoundPosition
        {
            get
            {
                return RenderPos;
            }
        }

        public override bool HasDisplay
        {
            get { return true; }
        }

        /// <summary>
        /// Set only in OnLoopSoundPlayed, and cleared by Dispose or OnLoopSoundDisposed.
        /// AudioPositionUpdate forwards positions to it only while it is non-null.
        /// </summary>
        private SoundObject mLoopSound;
        private Lib.Engine.Audio.SoundInitParams mSoundInitParams_Loop;
        private Lib.Engine.Audio.SoundInitParams mSoundInitParams_Spawn;
        private Lib.Engine.Audio.SoundInitParams mSoundInitParams_DeSpawn;

        public override void Dispose()
		{
			// This undoes the += in Init, so the controllers stop calling handlers on a disposed
			// market.
			var metaObjectController = this.GetMetaObjectController;
			if (metaObjectController != null)
			{
				metaObjectController.OnRemove -= HandleOnRemove;
			}
            if (mLoopSound != null)
            {
                // The reference is dropped right away, so later position updates skip the fading
                // sound.
                mLoopSound.FadeOut();
                mLoopSound = null;
            }
            if(BlackMarketController != null)
            {
                BlackMarketController.OnBlackMarketSpawn -= this.HandleOnBlackMarketSpawn;
            }
			base.Dispose();
		}

		public override void Init()
		{
            base.Init();
			// GetMetaObjectController is dereferenced without a null check, so Init needs the
			// controller to be attached already.
			this.GetMetaObjectController.OnRemove += HandleOnRemove;
            PlayMoveSound(MoveSound);
            this.BlackMarketController.OnBlackMarketSpawn += this.HandleOnBlackMarketSpawn;
		}

        protected virtual void PlayMoveSound(string soundID)
        {
            // If the bank has no sound for soundID, nothing plays and mLoopSound stays null.
            mSoundInitParams_Loop = AudioEngine.Inst.GetSoundFromBankName(soundID);
            if (mSoundInitParams_Loop != null)
            {
                // The callbacks are added before Play, so the SoundObject can be captured once
                // playback starts.
                mSoundInitParams_Loop.OnPlay.Add(OnLoopSoundPlayed);
                mSoundInitParams_Loop.OnDispose.Add(OnLoopSoundDisposed);
                mSoundInitParams_Loop.SetPos(new Vector3(999, 999, 999));
                AudioEngine.Inst.Play(mSoundInitParams_Loop);
            }
        }

        private void HandleOnBlackMarketSpawn()
        {
            this.PlaySoundAtPosition(SoundPosition, ref mSoundInitParams_Spawn,SpawnSound);
        }

        private void HandleOnRemove(string reason)
        {
            // The removal reason is not used, so the despawn sound plays at SoundPosition whatever
            // the reason.
            this.PlaySoundAtPosition(SoundPosition, ref mSoundInitParams_Spawn, DespawnSound);
        }

        public override void AudioPositionUpdate(float x, float y)
        {
            if (mLoopSound != null)
            {
                mLoopSound.OnPosChanged(new Vector2(x,y));
            }
            base.AudioPositionUpdate(x, y);
        }

        private void OnLoopSoundDisposed(SoundObject so)
        {
            // The identity check stops a newer loop sound from being cleared when an older one is
            // disposed.
            if (mLoopSound == so)
                mLoopSound = null;
        }
        public void OnLoopSoundPlayed(SoundObject so)
        {
            // If Dispose already ran before playback began, nothing else would stop this sound, so
            // it is stopped here instead of being stored.
            if (IsDisposed)
                so.Stop();
            else
                mLoopSound = so;
        }
	}
}
