/*
 * Decides which music bank and ambience sounds play from three pieces of state: a theme (peace,
 * combat, invasion), the current screen and a secondary integer. Each of the three setters flags
 * the music as dirty when its value changes. Once Init has run, Update polls ShouldRefreshMusic
 * every frame and calls PlayCurrentMusic, which runs FindDesiredMusicState and then
 * PlayDesiredMusicState to pick a bank for MusicManager. Setting CurrentView maps a view string to
 * a screen and restarts ambience through AudioEngine. FleetManager peace events adjust a combat
 * counter that RefreshPeaceState turns into a theme, and the mixer passes itself to audio calls
 * and answers their property queries through HasAudioProperty.
 */
using Game;
using Game.Controllers.Managers;
using Game.Entity;
using Lib.Core.Logging;
using Lib.Core.Utils;
using Lib.Engine.Audio;
using Lib.Engine.Params;
using System;
using UnityEngine;

public class AudioStateMixer : Singleton<AudioStateMixer>, IAudioPropertyProvider
{
    private static Lib.Core.Logging.Logger log = Log.GetLoggerForClass(typeof(AudioStateMixer));

    /// <summary>
    /// NONE is only the starting value, so it never equals a desired state and the first
    /// PlayCurrentMusic always starts a bank; STING holds PlayCurrentMusic off until MusicManager
    /// goes idle.
    /// </summary>
    public enum MusicState
    {
        NONE,
        DEFAULT,
        ALIEN_TENSION,
        TENSION,
        COMBAT_LOW,
        COMBAT_HIGH,
        COMBAT_END,
        STING
    }

    /// <summary>
    /// The integer value of a screen (0 to 4) is stored as SecondaryStateInfo in peace and is
    /// matched against the "screen" audio property.
    /// </summary>
    private enum GameScreen
    {
        BASE,
        PLANET,
        SECTOR,
        SPACE,
        ALIENSPACE
    }

    /// <summary>
    /// The integer value is matched against the "theme" audio property in HasAudioProperty.
    /// </summary>
    private enum GameTheme
    {
        PEACE,
        COMBAT,
        INVASION
    }

    private bool mDisposed;
    private bool mInitialized;

    private SoundInitParams mSoundInitParams_BattleJoinAppear;
    private SoundInitParams mSoundInitParams_AmbientOneShot;
    private SoundInitParams mSoundInitParams_Ambience;

    private SoundObject mAmbientOneShot;
    private SoundObject mAmbience;
    /// <summary>
    /// Set by StopAllAmbience when a one-shot existed, so that the next OnOneShotFinished call does
    /// not replay it; that call clears the flag again.
    /// </summary>
    private bool mDontRetriggerOneShot;

    private MusicState mMusicState = MusicState.NONE;
    private MusicState mDesiredMusicState = MusicState.DEFAULT;

    /// <summary>
    /// The setter raises mMusicStateDirty only on a real change, so assigning the same theme again
    /// does not force a music refresh.
    /// </summary>
    private GameTheme State
    {
        get
        {
            return mState;
        }
        set
        {
            if(mState != value)
            {
                mMusicStateDirty = true;
            }
            mState = value;
        }
    }

    private GameScreen CurrentScreen
    {
        get
        {
            return mScreen;
        }
        set
        {
            if (mScreen != value)
            {
                mMusicStateDirty = true;
            }
            mScreen = value;
        }
    }

    /// <summary>
    /// In peace this holds the screen's integer; in combat or invasion it holds a
    /// CombatView.MUSIC_STATE value set from outside, and 0 marks a reset.
    /// </summary>
    public int SecondaryStateInfo
    {
        get
        {
            return mSecondaryStateInfo;
        }
        set
        {
            if (mSecondaryStateInfo != value)
            {
                mMusicStateDirty = true;
            }
            mSecondaryStateInfo = value;
        }
    }

    private GameTheme mState;
    private GameScreen mScreen;

    private int mSecondaryStateInfo;
    //keep track of the last secondary play state so we can tell if we need to restart the track
    private int mLastPlayedSecondaryInfo;

    private AudioEventParams mLastEventPlayed;
    /// <summary>
    /// Bank last handed to MusicManager.Play; it is compared with the loading or playing bank to
    /// detect when the music no longer matches what this class asked for.
    /// </summary>
    private string mLastBankName = string.Empty;

    private bool mMusicStateDirty;
    /// <summary>
    /// Goes up by one for each non-peace notification and down by one for each peace notification;
    /// RefreshPeaceState treats 0 as the end of combat and exactly 1 as its start.
    /// </summary>
    private int mCombatCount;
    private string mCurrentViewString = string.Empty;

    private bool mMuteGlobal;
    private bool mMuteMusic;
    private bool mMuteSound;

    /// <summary>
    /// While set, PlayDesiredMusicState plays "musicevent" whatever the theme or screen.
    /// </summary>
    private bool mEventStoreMusic;

    /// <summary>
    /// Removing the handler before adding it keeps a second Init from registering it twice, because
    /// removing a delegate that is not subscribed does nothing. mInitialized is set last, so Update
    /// starts no music before the handler is in place.
    /// </summary>
    public void Init()
    {
        this.mDisposed = false;

        if (AudioSettings.Inst != null)
        {
            this.mMuteMusic = AudioSettings.Inst.MuteMusic;
            this.mMuteSound = AudioSettings.Inst.MuteSound;
        }

        FleetManager.Inst.OnPeaceStateChanged -= new Action<bool>(this.OnPeaceStateChanged);
        FleetManager.Inst.OnPeaceStateChanged += new Action<bool>(this.OnPeaceStateChanged);
        mInitialized = true;
    }

    /// <summary>
    /// mDisposed is set before StopAllAmbience so that OnOneShotFinished, which fires when the
    /// one-shot is disposed, will not replay it.
    /// </summary>
    public override void Dispose()
    {
        base.Dispose();

        mDisposed = true;
        mInitialized = false;

        this.StopAllAmbience(true);
        FleetManager.Inst.OnPeaceStateChanged -= new Action<bool>(this.OnPeaceStateChanged);
    }

    /// <summary>
    /// The setter fades out ambience first and then reclassifies the view. A string matching none
    /// of the five names leaves CurrentScreen unchanged. Example: in peace, switching "base" to
    /// "sector" moves the screen from BASE to SECTOR and SecondaryStateInfo from 0 to 2, which
    /// marks the music dirty.
    /// </summary>
    public string CurrentView
    {
        get
        {
            return mCurrentViewString;
        }
        set
        {
            log.Info("CurrentView ", mCurrentViewString, " -> ", value);

            // Stop any playing ambient sounds.
            this.StopAllAmbience(false);

            mCurrentViewString = value;

            GameScreen prevScreen = CurrentScreen;

            if (mCurrentViewString == "base")
            {
                this.CurrentScreen = GameScreen.BASE;
            }
            else if (mCurrentViewString == "planet")
            {
                this.CurrentScreen = GameScreen.PLANET;
            }
            else if (mCurrentViewString == "sector")
            {
                this.CurrentScreen = GameScreen.SECTOR;
            }
            else if (mCurrentViewString == "space")
            {
                this.CurrentScreen = GameScreen.SPACE;
            }
            else if (mCurrentViewString == "alienspace")
            {
                this.CurrentScreen = GameScreen.ALIENSPACE;
            }

            if (this.State == GameTheme.PEACE)
            {
                this.SecondaryStateInfo = (int)this.CurrentScreen;

                // Stopping on a screen change lets the next Update find MusicManager idle and
                // start the new screen's bank; the stop is skipped during a sting so the stinger
                // can finish.
                if(this.CurrentScreen != prevScreen && mMusicState != MusicState.STING)
                {
                    MusicManager.Inst.StopAll();
                }
            }
            else if (this.State == GameTheme.COMBAT || this.State == GameTheme.INVASION)
            {
                //check to see if we have to reset typing info for E. Strat AI
                if (this.CurrentScreen != GameScreen.SPACE && this.CurrentScreen != GameScreen.ALIENSPACE)
                {
                    // Off the space screens, combat music does not use the combat sub-state, so it
                    // is reset to 0.
                    this.SecondaryStateInfo = 0;
                }
            }

            // Ambience restarts only when neither the global nor the sound mute is set.
            if (!mMuteGlobal && !mMuteSound)
            {
                this.PlayAmbience();
            }
        }
    }

    #region IAudioPropertyProvider implementation

    /// <summary>
    /// "type" matches the view string, and "alienspace" also matches "space". "index" holds only
    /// when the current view is a SectorView whose sector index, as a string, equals value. "theme"
    /// and "screen" parse value with int.Parse, so text that is not a number throws
    /// FormatException.
    /// </summary>
    public bool HasAudioProperty(string key, string value)
    {
        int theme = (int)this.State;
        int screen = (int)this.CurrentScreen;

        switch (key)
        {
            case "type":
                if(mCurrentViewString == "alienspace" && value == "space")
                {
                    return true;
                }

                return value == mCurrentViewString;
            case "index":
                var sv = RootView.Inst.CurrentView as SectorView;
                return sv != null && RootView.Inst.CurrentView.GetSectorIndex().ToString() == value;
            case "theme":
                return int.Parse(value) == theme;
            case "screen":
                return int.Parse(value) == screen;
            default:
                return false;
        }
    }

    /// <summary>
    /// Global and music mutes mark the music dirty so that Update restarts it after unmuting. The
    /// sound mute affects only ambience, and an unknown type changes nothing.
    /// </summary>
    public void UpdateMuteSetting(string type, bool mute)
    {
        if (type == "global")
        {
            this.mMuteGlobal = mute;
            mMusicStateDirty = true;

            if (mute == false)
            {
                if (!mMuteSound)
                {
                    this.PlayAmbience();
                }
            }
            else
            {
                this.StopAllAmbience(false);
                MusicManager.Inst.StopAll();
            }
        }
        else if (type == "music")
        {
            this.mMuteMusic = mute;
            mMusicStateDirty = true;

            if (mute == true)
            {
                MusicManager.Inst.StopAll();
            }
        }
        else if (type == "sound")
        {
            this.mMuteSound = mute;

            if (mute == false)
            {
                if (!mMuteGlobal)
                {
                    this.PlayAmbience();
                }
            }
            else
            {
                this.StopAllAmbience(false);
            }
        }
    }

    #endregion

    /// <summary>
    /// The dirty flag is cleared only after PlayCurrentMusic has run, so a refresh that is blocked
    /// by a mute stays pending.
    /// </summary>
    public void Update(float dt)
    {
        //keeps music playing...just in case. If the bank ends before our music state changes, we can restart it on the next UI frame
        if (this.mInitialized == true)
        {
            if (ShouldRefreshMusic())
            {
                PlayCurrentMusic();
                mMusicStateDirty = false;
            }
        }
    }

    /// <summary>
    /// The checks run in priority order: mutes block everything, then dirty state or idle music
    /// forces a refresh. Example: with mLastBankName set to "musicsector" while "musiccombatlow" is
    /// playing, the playing-bank check returns true.
    /// </summary>
    private bool ShouldRefreshMusic()
    {
        if (mMuteGlobal || mMuteMusic)
        {
            return false;
        }

        if (mMusicStateDirty)
        {
            return true;
        }

        if(MusicManager.Inst.IsIdle)
        {
            return true;
        }

        if(MusicManager.Inst.IsCurrentlyLoading)
        {
            //this means there's an event that was issued to trigger that hasn't processed internally
            //we don't know which bank (state, nation, node type) it is, so we'll shortcut this
            //a.k.a. we can't trust m.CurrentlyPlayingBank, so we can't know if it's set because the new event is loading, or just new

            if(mLastBankName == MusicManager.Inst.CurrentlyLoadingEvent.BankObject.Bank)
            {
                //this is the event that's currently loading. Don't attempt to play it the moment after it's issued
                //not in currently playing because this is only set when the sound event actually starts, which can
                //be slightly lag behind the this method being called

                return false;
            }

            // The bank now loading is not the one last requested, so the music is out of step and
            // is refreshed.
            return true;
        }
        else if(MusicManager.Inst.CurrentlyPlayingEvent != null)
        {
            if(mLastBankName != MusicManager.Inst.CurrentlyPlayingEvent.BankObject.Bank)
            {
                return true;
            }
        }

        // Tension or combat music still playing in peace triggers a refresh so that
        // PlayDesiredMusicState can stop it.
        if(State == GameTheme.PEACE && MusicManager.Inst.CurrentlyPlayingEvent != null)
        {
            if(MusicManager.Inst.CurrentlyPlayingEvent.BankObject.Bank.Contains("musictension") || MusicManager.Inst.CurrentlyPlayingEvent.BankObject.Bank.Contains("musiccombat"))
            {
                return true;
            }
        }
        
        return false;
    }

    /// <summary>
    /// Setting STING before Play keeps PlayCurrentMusic from replacing the stinger until
    /// MusicManager reports idle.
    /// </summary>
    public void PlayMusicStinger(string bankName)
    {
        mMusicState = MusicState.STING;
        MusicManager.Inst.Play(bankName, true, this);
    }

    /// <summary>
    /// A bank is (re)started when the desired state changed, the secondary info changed since the
    /// last play, nothing is playing, or the playing bank differs from mLastBankName. Both records
    /// are then updated so later calls compare against this play.
    /// </summary>
    public void PlayCurrentMusic()
    {
        //auto-nudge us out of the stinger state
        if(mMusicState == MusicState.STING && MusicManager.Inst.IsIdle == false)
        {
            return;
        }

        this.FindDesiredMusicState();

        if (mMusicState != mDesiredMusicState || mLastPlayedSecondaryInfo != SecondaryStateInfo || MusicManager.Inst.IsPlaying == false ||
            (MusicManager.Inst.CurrentlyPlayingEvent != null && MusicManager.Inst.CurrentlyPlayingEvent.BankObject.Bank != mLastBankName))
        {
            this.PlayDesiredMusicState();
            mMusicState = mDesiredMusicState;
            this.mLastPlayedSecondaryInfo = this.SecondaryStateInfo;
        }
    }

    /// <summary>
    /// A combat sub-state matching none of the four CombatView values leaves mDesiredMusicState as
    /// it was; off the space screens the choice depends on whether aliens are being attacked.
    /// </summary>
    private void FindDesiredMusicState()
    {
        if (State == GameTheme.PEACE)
        {
            mDesiredMusicState = MusicState.DEFAULT;
        }
        else if (State == GameTheme.COMBAT || State == GameTheme.INVASION)
        {
            if (CurrentScreen == GameScreen.SPACE || CurrentScreen == GameScreen.ALIENSPACE)
            {
                if (SecondaryStateInfo == (int)CombatView.MUSIC_STATE.Tension)
                {
                    mDesiredMusicState = (CurrentScreen == GameScreen.ALIENSPACE) ? MusicState.ALIEN_TENSION : MusicState.TENSION;
                }
                else if (SecondaryStateInfo == (int)CombatView.MUSIC_STATE.Low)
                {
                    mDesiredMusicState = MusicState.COMBAT_LOW;
                }
                else if (SecondaryStateInfo == (int)CombatView.MUSIC_STATE.High)
                {
                    mDesiredMusicState = MusicState.COMBAT_HIGH;
                }
                else if (SecondaryStateInfo == (int)CombatView.MUSIC_STATE.End)
                {
                    mDesiredMusicState = MusicState.COMBAT_END;
                }
            }
            else
            {
                if (RootView.Inst.IsAttackingAliens())
                {
                    mDesiredMusicState = MusicState.ALIEN_TENSION;
                }
                else
                {
                    mDesiredMusicState = MusicState.TENSION;
                }
            }
        }
    }

    /// <summary>
    /// In the DEFAULT state only BASE, PLANET and SECTOR have a bank, so on a space screen the name
    /// stays empty and nothing is played. transition is true when the target bank differs from the
    /// one playing, or when tension switches between its normal and alien variant inside the same
    /// bank.
    /// </summary>
    private void PlayDesiredMusicState()
    {
        string bankName = string.Empty;
        bool transition = false;

        //we can't play a tension/combat bank while peaceful - so we need to hard stop it
        if(State == GameTheme.PEACE && MusicManager.Inst.CurrentlyPlayingEvent != null)
        {
            if(MusicManager.Inst.CurrentlyPlayingEvent.BankObject.Bank == "musictension" || MusicManager.Inst.CurrentlyPlayingEvent.BankObject.Bank.Contains("musiccombat"))
            {
                MusicManager.Inst.StopAll();
            }
        }

        if(mEventStoreMusic)
        {
            bankName = "musicevent";
        }
        else if (mDesiredMusicState == MusicState.DEFAULT)
        {
            if (this.CurrentScreen == GameScreen.BASE)
            {
                bankName = "musicbase";
            }
            else if (this.CurrentScreen == GameScreen.PLANET)
            {
                bankName = "musicplanet";
            }
            else if (this.CurrentScreen == GameScreen.SECTOR)
            {
                bankName = "musicsector";
            }
        }
        // do battle music stuff
        else
        {
            // The playing event may be null, in which case currentBankName stays empty and any
            // chosen bank counts as new.
            AudioEventParams m = MusicManager.Inst.CurrentlyPlayingEvent;

            string currentBankName = string.Empty;

            if(m != null)
            {
                currentBankName = m.BankObject.Bank;
            }

            //do we want to queue for seamless transition?
            if(mDesiredMusicState == MusicState.TENSION || mDesiredMusicState == MusicState.ALIEN_TENSION)
            {
                bankName = "musictension";

                if(bankName != currentBankName)
                {
                    //totally new bank type
                    transition = true;
                }
                else if(mMusicState == MusicState.TENSION && mDesiredMusicState == MusicState.ALIEN_TENSION)
                {
                    //music bank's staying the same, but sub type is changing
                    transition = true;
                }
                else if(mMusicState == MusicState.ALIEN_TENSION && mDesiredMusicState == MusicState.TENSION)
                {
                    //music bank's staying the same, but sub type is changing
                    transition = true;
                }
            }
            else if (mDesiredMusicState == MusicState.COMBAT_LOW)
            {
                bankName = "musiccombatlow";

                if(bankName != currentBankName)
                {
                    //totally new bank type
                    transition = true;
                }
            }
            else if (mDesiredMusicState == MusicState.COMBAT_HIGH)
            {
                bankName = "musiccombathigh";

                if (bankName != currentBankName)
                {
                    //totally new bank type
                    transition = true;
                }
            }
            else if (mDesiredMusicState == MusicState.COMBAT_END)
            {
                bankName = "musiccombatend";

                if (bankName != currentBankName)
                {
                    //totally new bank type
                    transition = true;
                }
            }
        }

        // mLastBankName is updated only when a bank is actually played, so an empty choice keeps
        // the previous record.
        if(string.IsNullOrEmpty(bankName) == false)
        {
            MusicManager.Inst.Play(bankName, transition, this);

            mLastBankName = bankName;
        }
    }

    /// <summary>
    /// Does nothing until a view has been set. Each call builds new init params and registers
    /// callbacks, so the sound objects arrive later through OnAmbiencePlayed and OnOneShotPlayed.
    /// </summary>
    public void PlayAmbience()
    {
        if (string.IsNullOrEmpty(mCurrentViewString))
        {
            return;
        }

        // Play ambience loop.
        this.mSoundInitParams_Ambience = AudioEngine.Inst.GetSoundFromBankName("ambienceloop", this);
        this.mSoundInitParams_Ambience.OnPlay.Add(new SoundInitParams.SoundObjectCallback(this.OnAmbiencePlayed));
        this.mSoundInitParams_Ambience.OnDispose.Add(new SoundInitParams.SoundObjectCallback(this.OnAmbienceDisposed));
        AudioEngine.Inst.Play(this.mSoundInitParams_Ambience);

        // Play oneshot ambience.
        this.mSoundInitParams_AmbientOneShot = AudioEngine.Inst.GetSoundFromBankName("ambienceoneshot", this);
        this.mSoundInitParams_AmbientOneShot.OnPlay.Add(new SoundInitParams.SoundObjectCallback(this.OnOneShotPlayed));
        this.mSoundInitParams_AmbientOneShot.OnDispose.Add(new SoundInitParams.SoundObjectCallback(this.OnOneShotDisposed));
        // Hooking OnOneShotFinished to dispose makes the one-shot replay itself each time it ends,
        // unless StopAllAmbience has suppressed it.
        this.mSoundInitParams_AmbientOneShot.OnDispose.Add(new SoundInitParams.SoundObjectCallback(this.OnOneShotFinished));
        AudioEngine.Inst.Play(this.mSoundInitParams_AmbientOneShot);
    }

    /// <summary>
    /// immediate chooses Stop over FadeOut. mAmbience is not cleared here; OnAmbienceDisposed
    /// clears it when the sound is disposed.
    /// </summary>
    public void StopAllAmbience(bool immediate)
    {
        if (this.mAmbience != null)
        {
            if (immediate)
            {
                this.mAmbience.Stop();
            }
            else
            {
                this.mAmbience.FadeOut();
            }
        }
        this.mSoundInitParams_Ambience = null;

        // This is taken before either one-shot field is cleared, so the retrigger flag still gets
        // set below.
        bool hadOneShot = this.mAmbientOneShot != null || this.mSoundInitParams_AmbientOneShot != null;

        if (this.mAmbientOneShot != null)
        {
            if (immediate)
            {
                this.mAmbientOneShot.Stop();
            }
            else
            {
                this.mAmbientOneShot.FadeOut();
            }
            this.mAmbientOneShot = null;
        }

        if (this.mSoundInitParams_AmbientOneShot != null)
        {
            // Let the audio engine know to dispose this sound when appropriate.
            AudioEngineGameObject aego = AudioSettings.Inst.gameObject.GetComponent<AudioEngineGameObject>();
            if (aego != null)
            {
                aego.CancelledSound = this.mSoundInitParams_AmbientOneShot;
            }
            this.mSoundInitParams_AmbientOneShot = null;
        }

        if (hadOneShot)
        {
            this.mDontRetriggerOneShot = true;
        }
    }

    public void OnAmbiencePlayed(SoundObject so)
    {
        this.mAmbience = so;
    }

    /// <summary>
    /// The object is compared first, so a late dispose of an old loop cannot clear a newer one that
    /// was stored by OnAmbiencePlayed.
    /// </summary>
    private void OnAmbienceDisposed(SoundObject so)
    {
        if (this.mAmbience == so)
        {
            this.mAmbience = null;
        }
    }

    public void OnOneShotPlayed(SoundObject so)
    {
        this.mAmbientOneShot = so;
    }

    /// <summary>
    /// Same guard as for the loop: only the sound currently stored is forgotten.
    /// </summary>
    private void OnOneShotDisposed(SoundObject so)
    {
        if (this.mAmbientOneShot == so)
        {
            this.mAmbientOneShot = null;
        }
    }

    /// <summary>
    /// The same params are replayed to loop the one-shot. Any early-return path also consumes the
    /// suppression flag, so it blocks only one replay.
    /// </summary>
    public void OnOneShotFinished(SoundObject so)
    {
        if (mDisposed || mSoundInitParams_AmbientOneShot == null || mDontRetriggerOneShot == true)
        {
            mDontRetriggerOneShot = false;
            return;
        }

        AudioEngine.Inst.Play(mSoundInitParams_AmbientOneShot);
    }

    /// <summary>
    /// Example: two fleets entering combat bring the count to 2, and one returning to peace brings
    /// it back to 1.
    /// </summary>
    public void OnPeaceStateChanged(bool peace)
    {
        if (peace == false)
        {
            this.mCombatCount++;
        }
        else
        {
            this.mCombatCount--;
        }

        log.Info("OnPeaceStateChanged: ", peace, " | count now: ", mCombatCount, "\n");

        RefreshPeaceState();
    }

    /// <summary>
    /// The init params are built on the first call and reused afterwards; unlike ambience, no
    /// property provider is passed.
    /// </summary>
    public void TriggerCombatAlertSound()
    {
        if (this.mSoundInitParams_BattleJoinAppear == null)
        {
            this.mSoundInitParams_BattleJoinAppear = AudioEngine.Inst.GetSoundFromBankName("uibattlejoinappear");
        }
        AudioEngine.Inst.Play(this.mSoundInitParams_BattleJoinAppear);
    }

    /// <summary>
    /// The branches are tried in order: invasion drops to combat when aliens are no longer
    /// attacked, combat rises to invasion when they are, and peace enters combat or invasion only
    /// when the count is exactly 1. Example: in peace with a count of 1 and aliens attacked, State
    /// becomes INVASION and SecondaryStateInfo becomes 0.
    /// </summary>
    public void RefreshPeaceState()
    {
        // Logic for state changes
        bool combat = RootView.Inst.IsAttackingAliens();

        if (!combat && this.State == GameTheme.INVASION && this.mCombatCount > 0)
        {
            // Peaceful combat

            if(mMusicState != MusicState.STING)
            {
                MusicManager.Inst.StopAll();
            }

            this.State = GameTheme.COMBAT;
            this.SecondaryStateInfo = 0;
        }
        else if (combat && this.State == GameTheme.COMBAT && this.mCombatCount > 0)
        {
            // Invaded

            if (mMusicState != MusicState.STING)
            {
                MusicManager.Inst.StopAll();
            }

            this.State = GameTheme.INVASION;
            this.SecondaryStateInfo = 0;
        }
        else if (this.mCombatCount == 1 && this.State == GameTheme.PEACE)
        {
            // Combat start
            if (combat == true)
            {
                this.State = GameTheme.INVASION;
            }
            else
            {
                this.State = GameTheme.COMBAT;
            }

            this.SecondaryStateInfo = 0;
        }
        else if (this.mCombatCount == 0 && this.State != GameTheme.PEACE)
        {
            // Combat end
            if (mMusicState != MusicState.STING)
            {
                MusicManager.Inst.StopAll();
            }

            this.State = GameTheme.PEACE;
            // Back in peace, the secondary info returns to the screen's integer, matching what the
            // CurrentView setter stores in peace.
            this.SecondaryStateInfo = (int)this.CurrentScreen;
        }
    }

    /// <summary>
    /// Builds a one-line text of theme, secondary info and screen for display or logging.
    /// </summary>
    public string GetAudioStateInfo()
    {
        return string.Concat("\nMusic State:  | ", State, " | ", SecondaryStateInfo, " | ", CurrentScreen);
    }

    /// <summary>
    /// 0 plays the loss stinger, 1 plays the win stinger, and any other value is treated as a draw.
    /// </summary>
    public void PlayBattleOutcomeStinger(int outcome)
    {
        if(outcome == 0)
        {
            PlayMusicStinger("musiclose");
        }
        else if(outcome == 1)
        {
            PlayMusicStinger("musicwin");
        }
        else
        {
            //must be a draw
            PlayMusicStinger("musicdraw");
        }
    }

    /// <summary>
    /// Does nothing when the mode is unchanged. Otherwise it stops all music and replays at once if
    /// not muted, then clears the dirty flag so Update does not start the same music again on the
    /// next frame.
    /// </summary>
    public void ToggleEventStoreMusic(bool playMusic)
    {
        if(mEventStoreMusic == playMusic)
        {
            return;
        }

        mEventStoreMusic = playMusic;

        MusicManager.Inst.StopAll();
        if (!mMuteGlobal && !mMuteMusic)
        {
            PlayCurrentMusic();
        }
        mMusicStateDirty = false;
    }
}
