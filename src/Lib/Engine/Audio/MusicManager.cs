/*
 * Keeps one music track going: Play resolves a bank name, may wait a randomised delay on the music
 * game object, then fades out everything playing and starts the new sound. mCurrentlyLoadingEvent
 * marks the latest request, and OnPlay stops any sound whose event no longer matches it, so only
 * the newest request survives. mMusicPlaying holds every started track, including ones still
 * fading, until their dispose callback removes them. Init must run before Play, which uses the
 * music game object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

using Lib.Core;
using Lib.Core.Utils;
using Lib.Core.Logging;
using Lib.Core.Data;
using Lib.Core.Process;
using Lib.Core.Components;

using Lib.Engine.Params;

namespace Lib.Engine.Audio
{
    public class MusicManager : Singleton<MusicManager>
    {
        // ------------ Variables -----------
        #region Variables
        private static Lib.Core.Logging.Logger log = Log.GetLoggerForClass(typeof(MusicManager));

        private bool mIsPlaying = false;
        private AudioEngineGameObject mMusicGO;
        List<SoundObject> mMusicPlaying = new List<SoundObject>();

        private AudioEventParams mCurrentlyPlayingEvent = null;
        private AudioEventParams mCurrentlyLoadingEvent = null;

        /// <summary>
        /// Set when a bank name fails to resolve and cleared by the next valid Play; while set,
        /// IsIdle reports false.
        /// </summary>
        public bool mPrevSipNull = false;
        #endregion //Variables

        // ------------ Accessors -----------
        #region Accessors
        public bool IsPlaying
        {
            get { return mIsPlaying; }
        }

        public AudioEventParams CurrentlyPlayingEvent
        {
            get { return mCurrentlyPlayingEvent; }
        }

        public AudioEventParams CurrentlyLoadingEvent
        {
            get { return mCurrentlyLoadingEvent; }
        }

        public bool IsCurrentlyLoading
        {
            get { return mCurrentlyLoadingEvent != null; }
        }

        public bool IsIdle
        {
            // Example: nothing playing and nothing loading, but the last bank name was bad, gives
            // false.
            get { return ( IsPlaying == false && IsCurrentlyLoading == false && mPrevSipNull == false); }

        }
        #endregion //Accessors

        // ------------ Functions -----------
        #region Functions
        public void Init()
        {
            // Looks up the child named "MusicGameObject" under AudioSettings and takes its
            // AudioEngineGameObject.
            GameObject go = AudioSettings.Inst.transform.FindChild("MusicGameObject").gameObject;
            mMusicGO = go.GetComponentInChildren<AudioEngineGameObject>();
        }

        public void Play(string bankName, bool ignoreDelay = false, IAudioPropertyProvider propertyProvider = null)
        {
            SoundInitParams sip = AudioEngine.Inst.GetSoundFromBankName( bankName, propertyProvider );

            //invalid sip bad music bank name
            if ( sip.IsValid == false )
            {
                // A bad name silences the current music instead of leaving it running.
                mPrevSipNull = true;
                StopAll();

                log.Warn( "Unable to load sound from Bank name " + bankName );
                return;
            }
            mPrevSipNull = false;
            // Only a repeat of the event still loading is ignored; once it plays the loading field
            // is null, so asking again starts it afresh.
            if ( mCurrentlyLoadingEvent == sip.EventObject )
            {
                return;
            }

            // Cancels any delayed start still waiting, so a newer request replaces an older one
            // that is still in its delay.
            mMusicGO.StopAllCoroutines();

            int delay = 0;
            if ( ignoreDelay == false )
            {
                // Values are in milliseconds: Delay 500, DelayRandom 200 and DelayIncrease 100
                // give 300 to 699 from the integer Random.Range, plus 100, so 400 to 799 ms.
                delay = sip.EventObject.Delay + UnityEngine.Random.Range( -sip.EventObject.DelayRandom, sip.EventObject.DelayRandom );
                delay += sip.DelayIncrease;
            }
            float seconds = (float)delay / 1000f;
            // The delay has already been applied here, so SoundObject.Init must not apply the
            // event delay again.
            sip.IgnoreDelay = true;

            mCurrentlyLoadingEvent = sip.EventObject;

            //the bit that actually matters - need to wait. Play won't happen til the delay.
            if( seconds > 0.001f)
            {
                mMusicGO.DelaySoundInitParam(sip, PlayInternal, seconds );
            }
            else
            {
                PlayInternal( sip );
            }
        }

        private void PlayInternal( SoundInitParams sip)
        {
            if ( mIsPlaying == true )
            {
                // Tracks being faded stay in the list until their dispose callback removes them.
                for ( int i = mMusicPlaying.Count-1; i >= 0; --i )
                {
                    mMusicPlaying[i].FadeOut();
                }
            }

            sip.OnPlay.Add( OnPlay );
            sip.OnDispose.Add( OnDispose );
            AudioEngine.Inst.Play( sip );
        }

        private void OnPlay( SoundObject so )
        {
            // A sound whose request was replaced while it loaded is stopped; the resulting
            // OnDispose does nothing harmful because the sound was never added.
            if ( mCurrentlyLoadingEvent != so.AudioEvent )
            {
                so.Stop();
                return;
            }
            
            mIsPlaying = true;
            mMusicPlaying.Add( so );

            mCurrentlyLoadingEvent = null;
            mCurrentlyPlayingEvent = so.AudioEvent;
        }

        private void OnDispose( SoundObject so )
        {
            // A fading old track that is disposed later leaves the newer track's event in place.
            if ( so.AudioEvent == CurrentlyPlayingEvent )
            {
                mCurrentlyPlayingEvent = null;
            }

            mMusicPlaying.Remove( so );
            if ( mMusicPlaying.Count == 0 )
            {
                mIsPlaying = false;
            }
        }

        public void StopAll()
        {
            // Guards a call made before Init, which Play itself can cause through an invalid bank
            // name.
            if ( mMusicGO != null )
            {
                mMusicGO.StopAllCoroutines();
            }

            for ( int i = mMusicPlaying.Count-1; i >=0; --i )
            {
                mMusicPlaying[i].FadeOut();
            }

            // With the loading field cleared, any start still in flight is stopped by OnPlay when
            // it arrives.
            mCurrentlyLoadingEvent = null;
            mCurrentlyPlayingEvent = null;
        }
        #endregion //Functions
    }
}
