/*
 * Plays at most one character voice at a time through the audio engine, dropping any new request
 * while a voice is loading or audible. A request registers play and dispose callbacks on its
 * SoundInitParams, raises the loading flag and starts a timeout, then hands the params to
 * AudioEngine. The play callback either adopts the sound as current or stops it at once if a fade
 * was asked for while it was still loading. The dispose callback and the timeout clear the loading
 * state so that later requests can play.
 */
using UnityEngine;

using Lib.Core;
using Lib.Core.Utils;
using Lib.Core.Logging;
using Lib.Core.Data;
using Lib.Core.Process;
using Lib.Core.Components;

using Lib.Engine.Params;
using Lib.Engine.Event;

namespace Lib.Engine.Audio
{
    public class CharacterVoiceManager : Singleton<CharacterVoiceManager>
    {
        // ------------ Variables -----------
        #region Variables
        private static Lib.Core.Logging.Logger log = Log.GetLoggerForClass(typeof(CharacterVoiceManager));

        /// <summary>
        /// True from the hand-off to AudioEngine until the play callback, an unmatched dispose
        /// callback or the timeout clears it; IsVoicePlaying counts it as playing.
        /// </summary>
        private bool mLoadingSound = false;
        /// <summary>
        /// Raised only when a fade is requested before any SoundObject exists; OnVoiceSoundPlayed
        /// consumes it.
        /// </summary>
        private bool mRemovePendingSound = false;

        private SoundObject mCurrentSoundObject = null;
        /// <summary>
        /// Written only by the bank-name overload of Play; only the timeout's log message reads it.
        /// </summary>
        private SoundInitParams m_VoiceSoundInitParams = null;
        /// <summary>
        /// Pending give-up call for the current load; every callback, a new request and Dispose
        /// cancel it.
        /// </summary>
        private ScheduledCall mSoundLoadTimeout = null;
        #endregion //Variables

        // ------------ Terminators -------------
        #region Terminators
        public override void Dispose()
        {
            mCurrentSoundObject = null;
            // Cancels the timeout so it cannot fire into a disposed manager.
            Scheduler.Inst.SafeUnregisterAndDispose(ref mSoundLoadTimeout);
            base.Dispose();
        }
        #endregion //Terminators

        public void Play(string bankName)
        {
            m_VoiceSoundInitParams = AudioEngine.Inst.GetSoundFromBankName(bankName);
            // A bank name that yields null or invalid params ends here as a no-op, because
            // PlayCharacterVoice checks both.
            Play( m_VoiceSoundInitParams);
        }

        // ------------ Functions -----------
        #region Functions
        public void Play(SoundInitParams sip)
        {
            // Requests made while busy are dropped, not queued.
            if( IsVoicePlaying() == false)
            {
                PlayCharacterVoice(sip);
            }
        }

        public void FadeOutCurrentVoice()
        {
            if ( mCurrentSoundObject != null)
            {
                mCurrentSoundObject.FadeOut();
            }
            else if( mLoadingSound)
            {
                // There is no sound to fade yet, so the request is recorded and the play callback
                // stops the sound as soon as it arrives.
                mRemovePendingSound = true;
            }
        }

        private void PlayCharacterVoice(SoundInitParams sip )
        {
            if (sip != null && sip.IsValid)
            {
                sip.OnPlay.Add(OnVoiceSoundPlayed);
                sip.OnDispose.Add(OnVoiceSoundDisposed);
                // Raised before AudioEngine.Play so that a play callback raised during that call
                // still finds the flag set and clears it.
                mLoadingSound = true;

                StartSoundTimeoutProcess();

                AudioEngine.Inst.Play(sip);
            }
        }

        private void OnVoiceSoundPlayed(SoundObject so)
        {
            // Any arrival cancels the timeout, even on a disposed manager.
            Scheduler.Inst.SafeUnregisterAndDispose(ref mSoundLoadTimeout);
            if (IsDisposed == true)
            {
                return;
            }

            if (mRemovePendingSound == true)
            {
                // Stop raises the dispose callback; because mCurrentSoundObject is not this sound,
                // OnVoiceSoundDisposed takes its else branch and clears both flags.
                so.Stop();
                mRemovePendingSound = false;
            }
            else
            {
                mCurrentSoundObject = so;
            }

            mLoadingSound = false;
        }

        private void OnVoiceSoundDisposed(SoundObject so)
        {
            Scheduler.Inst.SafeUnregisterAndDispose(ref mSoundLoadTimeout);
            if (IsDisposed == true)
            {
                return;
            }

            // Disposal of a sound never adopted as current, for example one stopped because of a
            // pending fade, clears the loading state instead.
            if (mCurrentSoundObject == so)
            {
                mCurrentSoundObject = null;
            }
            else
            {
                mLoadingSound = false;
                mRemovePendingSound = false;
            }
        }

        public bool IsVoicePlaying()
        {
            if (mLoadingSound == true)
            {
                return true;
            }

            // Once a SoundObject is stopped its IsPlaying is false, so a stopped sound that has
            // not yet been disposed no longer blocks new voices.
            if (mCurrentSoundObject != null && mCurrentSoundObject.IsPlaying == true)
            {
                return true;
            }

            return false;
        }

        private void StartSoundTimeoutProcess()
        {
            if(mSoundLoadTimeout != null)
            {
                mSoundLoadTimeout.Dispose();
            }

            // Replaces any earlier timeout, then registers a fresh call with a delay of 120.0.
            Scheduler.Inst.SafeUnregisterAndDispose(ref mSoundLoadTimeout);
            mSoundLoadTimeout = new ScheduledCall(Call.Make(OnSoundLoadTimeout), 120.0f);
            Scheduler.Inst.Register(mSoundLoadTimeout);
        }

        private void OnSoundLoadTimeout()
        {
            // The scheduler has already run this call, so the reference is dropped rather than
            // disposed again.
            mSoundLoadTimeout = null;

            // Gives up on the load so new voices can play; if the sound arrives later,
            // OnVoiceSoundPlayed still adopts it.
            mLoadingSound = false;
            if(m_VoiceSoundInitParams != null)
            {
                log.Info("Requested sound never loaded ", m_VoiceSoundInitParams.BankName);
            }
            else
            {
                log.Info("Requested sound never loaded and voice init params is null");
            }
        }

        #endregion //Functions

    }
}
