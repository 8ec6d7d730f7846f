/*
 * Wraps one AudioSource that is reused across sounds: Start fetches the source and subscribes to
 * global volume changes, and each Init reconfigures it from a SoundInitParams and its event data.
 * Play starts the source, runs the play callbacks once and, unless looping, schedules OnFinish
 * after the clip length. Update drives fade-out, custom volume fades and custom pitch fades, and a
 * completed fade-out disposes the sound. OnDispose runs the dispose callbacks and clears the clip
 * and event, leaving the object for the next Init. The source volume is always the base volume
 * times the category volume times the global volume.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

using Lib.Core;
using Lib.Core.Utils;
using Lib.Core.Logging;
using Lib.Core.Data;
using Lib.Core.Process;
using Lib.Core.Components;
using Lib.Core.Math;

using Lib.Engine.Event;
using Lib.Engine.Params;

public class SoundObject : Lib.Core.Components.TaldevexBehaviour
{
    public delegate void SimpleDelayedCallback();

    private AudioSource mAudioSource;
    private AudioEventParams mAudioEventDescr;

    private float mDelay;
    private float mFadeIn;
    private float mFadeOut;
    private bool mLoop;
    /// <summary>
    /// Base volume before category and global scaling; fades change this, and UpdateVolume pushes
    /// the product to the source.
    /// </summary>
    private float mVolume;
    /// <summary>
    /// Distance to the listener, measured only when Position is set.
    /// </summary>
    private float mDistance;

    private bool mIsPlaying = false;

    private bool mDisposed = false;
    /// <summary>
    /// Blocks re-entry into OnDispose while its callbacks are running.
    /// </summary>
    private bool mDisposing = false;

    private bool mIsFadingOut = false;
    private float mFadeOutStartTime;
    private float mFadeOutEndTime;
    private float mFadeOutStartVol;
    private AudioCategoryParams mCategory;

    private bool mIsCustomVolFading = false;
    private bool mIsCustomPitchFading = false;
    /// <summary>
    /// The -1 values mark fades never started; Update runs a custom volume fade only when its start
    /// volume and length are zero or more.
    /// </summary>
    private float mFadeCustomVolStartTime = -1f;
    private float mFadeCustomVolStartVol = -1f;
    private float mFadeCustomVolFadeLength = -1f;
    private float mFadeCustomPitchStartTime = -1f;
    private float mFadeCustomPitchStartVol = -1f;
    private float mFadeCustomPitchFadeLength = -1f;

    /// <summary>
    /// "-1" marks an object that is not in use; OnDispose restores it.
    /// </summary>
    private string mId = "-1";
    /// <summary>
    /// Filled from the request on each Init; each callback runs once and is then removed.
    /// </summary>
    private List<Lib.Engine.Audio.SoundInitParams.SoundObjectCallback> mOnPlayCallbacks = new List<Lib.Engine.Audio.SoundInitParams.SoundObjectCallback>();
    private List<Lib.Engine.Audio.SoundInitParams.SoundObjectCallback> mOnDisposeCallbacks = new List<Lib.Engine.Audio.SoundInitParams.SoundObjectCallback>();

    private static Lib.Core.Logging.Logger log = Lib.Core.Logging.Log.GetLoggerForClass(typeof(SoundObject));

    //====================== Accessors ========================
    #region Accessors
    public bool IsFadingOut { get { return mIsFadingOut; } }
    public Lib.Engine.Params.AudioCategoryParams Category { get { return mCategory; } }
    public string Id { get {return mId ;} }
    /// <summary>
    /// True after OnDispose until the next Init clears mDisposed.
    /// </summary>
    public override bool IsDisposed { get {return mDisposed || base.IsDisposed;} }
    public bool IsPlaying { get { return mIsPlaying; } }
    public bool IsDisposing { get { return mDisposing; } }
    #endregion //Accessors

    private void Start()
    {
        // Init uses mAudioSource, so it relies on Start having already run on this object.
        mAudioSource = gameObject.GetComponent<AudioSource>();
        mAudioSource.playOnAwake = false;
        // A doppler level of zero stops movement from shifting the pitch.
        mAudioSource.dopplerLevel = 0;

        // The matching removal is in OnTaldevexDestroy, so the global volume handler lives as long
        // as the object, not as one pooled use.
        AudioSettings.Inst.onVolumeAdjust += OnExternalVolumeChanged;
    }

    protected override void OnTaldevexDestroy()
    {
        AudioSettings.Inst.onVolumeAdjust -= OnExternalVolumeChanged;

        base.OnTaldevexDestroy();
    }

    //======================= Init ===========================
    #region INIT
    public void Init(Lib.Engine.Audio.SoundInitParams sip, AudioClip clip)
    {        
        Clip = clip;
        mAudioEventDescr = sip.EventObject;

        // Only -1 means endless looping; any other count plays the clip once.
        Loop = (mAudioEventDescr.Loops == -1);

        if (mAudioSource.rolloffMode != mAudioEventDescr.RolloffMode)
        {
            mAudioSource.rolloffMode = mAudioEventDescr.RolloffMode;
        }

        // Set by MusicManager, which has already waited the delay.
        if (sip.IgnoreDelay == true)
        {
            SetDelay(0f, 0f);
        }
        else
        {
            SetDelay(mAudioEventDescr.Delay, mAudioEventDescr.DelayRandom);
        }

        RandomiseVolume(mAudioEventDescr.Volume, mAudioEventDescr.VolumeRandom);
        // Randomise first, then scale: Volume 0.8 with VolumeRandom 0.1 gives 0.7 to 0.9, and
        // VolumeModifier 0.5 turns that into 0.35 to 0.45.
        AdjustVolume(sip.VolumeModifier);

        // Needs the bank and its CategoryObject, which SoundLibrary.GetBank wires up; OnDispose
        // removes this subscription.
        mCategory = mAudioEventDescr.BankObject.CategoryObject;
        mCategory.onVolumeAdjust += OnExternalVolumeChanged;

        UpdateVolume();

        SetPan(mAudioEventDescr.Pan, mAudioEventDescr.PanRandom);

        SetPitch(mAudioEventDescr.Pitch, mAudioEventDescr.PitchRandom);

        Position = sip.Pos;

        // Clears fade state left from the previous use of this object.
        mIsFadingOut = false;
        mIsCustomVolFading = false;
        mIsCustomPitchFading = false;

        // Event fade times are in milliseconds and are stored as seconds, so FadeOut 500 gives
        // 0.5.
        SetFadeIn(mAudioEventDescr.FadeIn / 1000f);
        SetFadeOut(mAudioEventDescr.FadeOut / 1000f);

        DistanceMin = mAudioEventDescr.DistanceMin;
        DistanceMax = mAudioEventDescr.DistanceMax;

        mAudioSource.spatialBlend = mAudioEventDescr.SplatialBlend;
        
        // Cleared before copying so callbacks from the previous use do not carry over; copying
        // also keeps later edits to the request's lists away from this object.
        mOnPlayCallbacks.Clear();
        mOnDisposeCallbacks.Clear();
        for (int i = 0; i < sip.OnPlay.Count; ++i)
        {
            mOnPlayCallbacks.Add(sip.OnPlay[i]);
        }
        for (int i = 0; i < sip.OnDispose.Count; ++i)
        {
            mOnDisposeCallbacks.Add(sip.OnDispose[i]);
        }

        // Makes a disposed object usable again.
        mDisposed = false;
        mId = sip.Id;
    }
    #endregion //INIT

    /// <summary>
    /// Returns elapsed / length clamped to 0..1, for example 0.25 of 0.5 gives 0.5; a length near
    /// zero returns 1, so a zero-length fade finishes on its first frame.
    /// </summary>
    private float ComputePercent( float numerator, float denominator )   {
        float percent = 1.0f;
        if( denominator > 0.00001f || denominator < -0.00001f ) {
            percent = Mathf.Clamp01( numerator / denominator );
        }
        return percent;
    }

    //======================= Updates =========================
    #region Updates
    private void Update()
    {
        // Fade-out takes precedence, so a custom volume fade pauses while the sound fades out.
        if (mIsFadingOut == true)
        {
            float percent = ComputePercent( Time.time - mFadeOutStartTime, mFadeOutEndTime - mFadeOutStartTime );
            // Example: a start volume of 0.6 halfway through the fade gives 0.3.
            mVolume = Mathf.Lerp(mFadeOutStartVol, 0f, percent);
            UpdateVolume();
            // The test uses the scaled source volume, so it is met when the fade ends and also at
            // once if the category or global volume is zero.
            if (mAudioSource.volume < 0.0001f)
            {
                //no volume left, so it is inaudible - return it to the pool
                OnDispose();
            }
        }
        else if (mIsCustomVolFading == true && mFadeCustomVolStartVol >=0f && mFadeCustomVolFadeLength >=0f)
        {
            if (this.IsDisposed == true)
            {
                mIsCustomVolFading = false;
                return;
            }

            float percent = ComputePercent( Time.time - mFadeCustomVolStartTime, mFadeCustomVolFadeLength );
            // Lerps from the start volume to the event's VolCustomFadeTo.
            mVolume = Mathf.Lerp(mFadeCustomVolStartVol, mAudioEventDescr.VolCustomFadeTo, percent);
            UpdateVolume();

            // Finishing the custom fade starts an ordinary FadeOut from the volume it reached,
            // which takes over on the next frame.
            if (percent >= 1f)
            {
                //stop fading - reached the end
                mIsCustomVolFading = false;

                //if you're fading out you'll want to...obviously
                FadeOut();
            }
        }

        // This is a separate if, so the pitch fade keeps running during a fade-out; the return in
        // the volume branch above skips it for that frame.
        if (mIsCustomPitchFading == true)
        {
            if (this.IsDisposed == true)
            {
                mIsCustomPitchFading = false;
                return;
            }

            float percent = ComputePercent( Time.time - mFadeCustomPitchStartTime, mFadeCustomPitchFadeLength );
            float currPitch = Mathf.Lerp(mFadeCustomPitchStartVol, mAudioEventDescr.PitchCustomFadeTo, percent);
            // No random offset; SetPitch still clamps the value to -3..3.
            SetPitch(currPitch, 0f);

            if (percent >= 1f)
            {
                //stop fading - reached the end
                mIsCustomPitchFading = false;

                //if you're fading out you'll want to...obviously
                FadeOut();
            }
        }
    }
	#endregion //Updates

    //============================== Accessors ==============================
    #region Accessors

    public AudioEventParams AudioEvent
    {
        get { return mAudioEventDescr; }
        set { mAudioEventDescr = value; }
    }

	//volume, clip, source
	//*************************************
    public AudioClip Clip
    {
        get { return mAudioSource.clip; }
        set { mAudioSource.clip = value; }
    }

    public AudioSource Source
    {
        get { return mAudioSource; }
        set { mAudioSource = value; }
    }

	//*************************************
    public float Volume
    {
        get { return mAudioSource.volume; }
    }

	//*************************************
    public float CategoryVolume
    {
        get
        {
            if (mCategory != null)
            { 
                return mCategory.Volume;
            }
            
            return 1f;
        }
    }

	//*************************************
    public void UpdateVolume()
    {
        // Example: base 0.5, category 0.8 and global 1 give 0.4; with no category the factor is 1.
        mAudioSource.volume = mVolume * CategoryVolume * AudioSettings.Inst.GlobalVolume;
    }

	//*************************************
    public void RandomiseVolume(float vol, float volRand = 0f)
    {
        // The random offset is applied before clamping, so the result always stays in 0..1.
        mVolume = Mathf.Clamp(vol + UnityEngine.Random.Range(-volRand, volRand), 0f, 1f);
    }

	//*************************************
    public void AdjustVolume(float percent)
    {
        // Multiplies the current base volume without clamping.
        mVolume *= percent; //miss the RandomVolume stuff
    }

	//*************************************
    public void OnExternalVolumeChanged()
    {
        // Subscribed both to the global volume event in Start and to the category event in Init.
        UpdateVolume();
    }


	//position
	//*************************************
    public Vector3 Position
    {
        get
        {
            return mAudioSource.transform.position;
        }
        set
        {
            mAudioSource.transform.position = value;
            // Distance is taken against the listener position at this moment.
            SetDistance(value);
        }
    }

	//sent by 3D world
	//*************************************
    public void OnPosChanged(Vector2 pos)
    {
        // Routes through Position so the listener distance is refreshed as well.
        Position = MathUtils.ToVector3(pos);
    }

	//distance from listener
	//*************************************
    public float Distance
    {
        get
        {
            return mDistance;
        }
    }

	//*************************************
    public void SetDistance(Vector3 soundPosition)
    {
        mDistance = Vector3.Distance(soundPosition, Lib.Engine.Audio.AudioEngine.Inst.ListenerPosition);
    }


	//pan and pitch
	//*************************************
    public float Pan
    {
        get
        {
            return mAudioSource.panStereo;
        }
    }

	//*************************************
    public void SetPan(float pan, float panRand = 0f)
    {
        // Clamped to the stereo range: a pan of 0.9 with PanRandom 0.2 can give at most 1.
        mAudioSource.panStereo = Mathf.Clamp(pan + UnityEngine.Random.Range( -panRand, panRand),-1f, 1f);
    }

	//*************************************
    public float Pitch
    {
        get
        {
            return mAudioSource.pitch;
        }
    }

	//*************************************
    public void SetPitch(float pitch, float pitchRandom)
    {
        // Clamped to -3..3, the pitch range an AudioSource accepts.
        mAudioSource.pitch = Mathf.Clamp(pitch + UnityEngine.Random.Range( -pitchRandom, pitchRandom), -3f, 3f);
    }

	//delay, time to start playing
	//*************************************
    public float Delay
    {
        get
        {
            return mDelay;
        }
    }

	//*************************************
    public void SetDelay(float delay, float delayRand = 0f)
    {
        // Not clamped: a delay of 0 with a random range of 50 gives -50 to 50.
        mDelay = delay + UnityEngine.Random.Range( -delayRand, delayRand );
    }


	//Fading
	//*************************************
    public void SetFadeIn(float fade)
    {
        mFadeIn = fade;
    }
	//*************************************
    public void SetFadeOut(float fade)
    {
        mFadeOut = fade;
    }
	//*************************************
    public float GetFadeIn()
    {
        return mFadeIn;
    }
	//*************************************
    public float GetFadeOut()
    {
        return mFadeOut;
    }

	//*************************************
    public void FadeOut()
    {
        // The fade starts from the current base volume; calling FadeOut again restarts it from the
        // volume reached so far.
        mIsFadingOut = true;
        mFadeOutStartTime = Time.time;
        // mFadeOut is in seconds, as set by Init.
        mFadeOutEndTime = mFadeOutStartTime + mFadeOut;
        mFadeOutStartVol = mVolume;
    }

    //*************************************
    public void CustomFadeVolume(float fadeTime, float progress = 0f)
    {
        mIsCustomVolFading = true;
        mFadeCustomVolStartTime = Time.time;
        // The start point lies between the event's From and To values: progress 0.5 with From 0.2
        // and To 1 gives 0.6. The fade then takes the full fadeTime from there.
        mFadeCustomVolStartVol = (progress * (mAudioEventDescr.VolCustomFadeTo - mAudioEventDescr.VolCustomFadeFrom)) + mAudioEventDescr.VolCustomFadeFrom;
        mFadeCustomVolFadeLength = fadeTime;
    }

    //*************************************
    public void CustomFadePitch(float fadeTime, float progress = 0f)
    {
        mIsCustomPitchFading = true;
        mFadeCustomPitchStartTime = Time.time;
        // Same scheme as the volume fade; this field holds a pitch despite its name.
        mFadeCustomPitchStartVol = (progress * (mAudioEventDescr.PitchCustomFadeTo - mAudioEventDescr.PitchCustomFadeFrom)) + mAudioEventDescr.PitchCustomFadeFrom;
        mFadeCustomPitchFadeLength = fadeTime;
    }


	//distances
	//*************************************
    public float DistanceMin
    {
        get
        {
            return mAudioSource.minDistance;
        }
        set
        {
            mAudioSource.minDistance = value;
        }
    }

	//*************************************
    public float DistanceMax
    {
        get
        {
            return mAudioSource.maxDistance;
        }
        set
        {
            mAudioSource.maxDistance = value;
        }
    }


	//cache checks
	//*************************************
    public bool Loop
    {
        get { return mAudioSource.loop; }
        set { mAudioSource.loop = value; }
    }

	#endregion //Accessors

    //============================== Play Stop ==============================
    #region Play or Stop

    public void DebugError()
    {
        // Checks the same conditions as the guard in Play and logs the first one that fails.
        if (mAudioSource == null)
        {
            log.Warn("No audio source");
        }
        else if (mAudioSource.clip == null)
        {
            log.Warn("No audio source clip");
        }
        else if (mAudioSource.clip.loadState == AudioDataLoadState.Failed)
        {
            log.Warn("audio source clip failed to load - current state = ", mAudioSource.clip.loadState);
        }
    }

    public bool Play()
    {
        // Returns false without running any callbacks, so callers waiting on the play callback get
        // nothing.
        if ( mAudioSource == null || mAudioSource.clip == null || mAudioSource.clip.loadState == AudioDataLoadState.Failed)
        {
            return false;
        }

        try
        {
            mAudioSource.Play();
        }
        catch(System.Exception e)
        {
            // An exception from AudioSource.Play is logged, and the method still goes on to run
            // the play callbacks and return true.
            string eventName = mAudioEventDescr != null ? mAudioEventDescr.Name : "Event is Null";
            log.Info("Caught Exception on mAudioSource.Play() for ", eventName);
            log.Remote("Critical.Sound.Play", "Play threw exception: ", e);
        }

        OnPlay();

        if ( Loop == false && Clip != null )
        {
            // Looping clips get no finish call; they end only through Stop, fade-out or OnDispose.
            StartCoroutine( CallbackDelay( OnFinish, Clip.length ));
        }

        return true;
    }

    //leaving the object here (doesn't work as a hub to disconnect) because object is passed in and used as unique connection to the specific sound. We don't want to disrupt everythig in this method.
    //unless you've bound it to the object somehow. This method is useful if you've gotten the object back from checking events
    public bool Stop()
    {
        // Stop always disposes, even when there is no source or clip; it then returns false.
        mIsPlaying = false;

        if (mAudioSource == null || mAudioSource.clip == null)
        {
            OnDispose();
            return false;
        }

        mAudioSource.Stop();
        OnDispose();

        return true;
    }

	#endregion //Play or Stop

    //=========================== CALLBACKS ============================
    #region Callbacks
	//*************************************
    public void OnPlay()
    {
        mIsPlaying = true;
        // Runs front to back and removes each callback after it runs, so each fires once per Init.
        while (mOnPlayCallbacks.Count > 0)
        {
            mOnPlayCallbacks[0](this);
            mOnPlayCallbacks.RemoveAt(0);
        }
    }

	//*************************************
    public void OnDispose()
    {
        // A nested call, for example from a dispose callback, is logged and ignored.
        if (mDisposing == true)
        {
            log.Remote( "CRITICAL.SoundObject.OnDispose", "Trying to dispose sound that is currently disposing");
            return;
        }
        mDisposing = true;

        try
        {
            //make sure everything is stopped
            StopAllCoroutines();

            //remove category volume listener
            if (mCategory != null)
            {
                mCategory.onVolumeAdjust -= OnExternalVolumeChanged;
            }

            while (mOnDisposeCallbacks.Count > 0)
            {
                // Removed before it is invoked; if it throws, the finally block drops the
                // callbacks still waiting.
                Lib.Engine.Audio.SoundInitParams.SoundObjectCallback callBack = mOnDisposeCallbacks[0];
                mOnDisposeCallbacks.RemoveAt(0);
                if(callBack != null) {
                    callBack.Invoke(this);
                }
            }

            // Once mDisposed is set, the custom-fade branches in Update see IsDisposed and switch
            // off, so they never read the cleared AudioEvent.
            Clip = null;
            AudioEvent = null;
            mDisposed = true;

            mIsFadingOut = false;
            mId = "-1";
        }
        finally
        {
            // Runs even if a callback throws, so the object is not left stuck in the disposing
            // state.
            mDisposing = false;
            mOnDisposeCallbacks.Clear();
        }
    }

	//*************************************
    public void OnFinish()
    {
        //make sure everything is stopped
        Stop();
        //take it back home
        OnDispose();
    }

	//*************************************
    public void OnCancel()
    {
    }

	#endregion //Callbacks

    //================================== utils ===================================
    #region Utils
	//*************************************
    private IEnumerator CallbackDelay(SimpleDelayedCallback callback, float time)
    {
        // WaitForSeconds counts scaled game time, and OnDispose's StopAllCoroutines cancels the
        // wait.
        YieldInstruction timeDelay = new WaitForSeconds(time);
        yield return (timeDelay);
        callback();
    }
	#endregion //Utils

}
