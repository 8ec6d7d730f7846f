/*
 * Plays sounds from a sound library on a fixed pool of channel objects created under the audio
 * settings component. A request goes from Play to an asset load, then to OnSoundLoaded, which may
 * postpone it by the event's delay. ManageChannels then checks category volume and repeat time,
 * may stop a lower-ranked sound when all channels are busy, and hands the clip to
 * PlaySoundInternal. Channels move between the free and used lists, and each bank's pool tracks
 * its live sounds through OnPlay and OnDispose handlers attached to the request. Init must run
 * after AudioSettings.Inst exists; Dispose destroys the channels and resets state so Init can run
 * again.
 */
using Lib.Core.Data;
using Lib.Core.Logging;
using Lib.Core.Utils;
using Lib.Engine.Audio;
using Lib.Engine.Params;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Lib.Engine.Audio
{
    public class AudioEngine : Singleton<AudioEngine>
    {
        #region Members
        static readonly Lib.Core.Logging.Logger log = Log.GetLoggerForClass(typeof(AudioEngine));

        #region Events Trackered
        /// <summary>
        /// Per-event counters for the debug display; only names added with AddSoundEventTracking
        /// are counted.
        /// </summary>
        class TrackedSoundInfo
        {
            public string EventName;
            public int TimesPlayed;
            public bool CurrentlyPlaying;
        };
        List<TrackedSoundInfo> mTrackedSoundInfos;
        /// <summary>
        /// Holds one entry per live playback of a tracked event, so duplicates are expected; an
        /// event counts as playing while any entry remains.
        /// </summary>
        List<string> mPlayingSOEvents;
        #endregion

        #region Audio Objects And Lists
        bool mInited;
        SoundLibrary mSoundLibrary;
        GameObject mAudioRootGameObject;
        AudioEngineGameObject mAudioEngineGO;
        /// <summary>
        /// Every channel created by Init, in creation order; the free and used lists hold
        /// references into this array.
        /// </summary>
        SoundObject[] mChannels;
        List<SoundObject> mFreeChannels;
        List<SoundObject> mUsedChannels;
        #endregion

        /// <summary>
        /// AudioSettings walks this list backwards when fading on mute, since fading can remove
        /// entries.
        /// </summary>
        public List<SoundObject> UsedChannels { get { return mUsedChannels; } }

        //sound source position vars 
        public Vector3 ListenerPosition;

        //channel full detector
        bool mChannelsFullNoNewClips;
        /// <summary>
        /// Time the last free channel was taken; Update reports when channels stay full for 30
        /// seconds past it.
        /// </summary>
        float mChannelFullTime;
        /// <summary>
        /// Set once the 30-second report has fired, so the next channel that is freed logs that
        /// channels came back.
        /// </summary>
        bool mChannelFullTriggered;

        #endregion Members


        #region Init & Dispose
        public void Init()
        {
            // Guard so a second call neither rebuilds the channels nor subscribes LibraryLoaded
            // again.
            if (mInited == true)
                return;

            log.Trace("AudioEngine.Init");

            MusicManager.Inst.Init();

            //------------------------------ 
            //create the sound library (libraries, events, categories)
            //------------------------------ 
            SoundLibrary.libLoadedCallback += LibraryLoaded;

            //init the sound library
            mSoundLibrary = new SoundLibrary();
            // The library is assigned before its Init, so LibraryLoaded can already reach it
            // through mSoundLibrary if loading finishes inside this call.
            mSoundLibrary.Init();
            //------------------------------ 


            //------------------------------ 
            //init channels
            mAudioRootGameObject = AudioSettings.Inst.gameObject;
            mAudioEngineGO = mAudioRootGameObject.GetComponent<AudioEngineGameObject>();
            // The channel count is read only here; later changes to AudioChannels do not add or
            // remove channels.
            mChannels = mAudioEngineGO.CreateChannels(AudioSettings.Inst.AudioChannels);

            //push all channels on to the free list
            mFreeChannels = new List<SoundObject>();
            mUsedChannels = new List<SoundObject>();

            mTrackedSoundInfos = new List<TrackedSoundInfo>();
            mPlayingSOEvents = new List<string>();

            // All channels start free and in order, so GetFreeChannel hands out channel 1 first.
            for (int a = 0; a < mChannels.Length; a++)
            {
                mFreeChannels.Add(mChannels[a]);
            }
            //------------------------------ 

            mInited = true;
        }

        public override void Dispose()
        {
            log.Trace("AudioEngine.Dispose");

            base.Dispose();

            //remove SoundLibrary
            if (mSoundLibrary != null)
            {
                // Detaching from the static event stops a disposed engine from handling a later
                // library load.
                SoundLibrary.libLoadedCallback -= LibraryLoaded;
                mSoundLibrary.Dispose();
                mSoundLibrary = null;
            }

            if (mChannels != null)
            {
                for (int a = 0; a < mChannels.Length; a++)
                {
                    // Unity's overloaded null check skips channels whose objects were already
                    // destroyed, e.g. together with their scene.
                    if (mChannels[a] != null && mChannels[a].gameObject != null)
                        GameObject.Destroy(mChannels[a].gameObject);
                }
            }

            // With mInited cleared below, ReturnUsedChannel ignores late returns and Init can
            // build everything anew.
            mChannels = null;
            mFreeChannels = null;
            mUsedChannels = null;
            mTrackedSoundInfos = null;
            mPlayingSOEvents = null;
            mAudioEngineGO = null;
            mAudioRootGameObject = null;

            mInited = false;
        }
        #endregion Init & Dispose


        #region SoundLibrary Related objects: SoundInitParams, SoundObject
        public void LibraryLoaded(SoundLibrary sl)
        {
            log.Trace("AudioEngine.LibraryLoaded");
            // UI-category events must be at least 0.05 seconds apart unless the request sets
            // CanRepeat; ManageChannels enforces this.
            AudioCategoryParams cc = mSoundLibrary.GetCategory("UI");
            cc.MinimumEventRepeatTime = 0.05f;
        }

        /// <summary>
        /// Shorthand for the overload with no property provider.
        /// </summary>
        public SoundInitParams GetSoundFromBankName(string bankName)
        {
            return GetSoundFromBankName(bankName, (IAudioPropertyProvider)null);
        }

        /// <summary>
        /// Always returns an object; IsValid says whether it can be played. IsValid stays false
        /// when the library is not loaded, the bank is unknown, no event is picked, or the picked
        /// event is named SILENT, which lets a bank choose to play nothing.
        /// </summary>
        public SoundInitParams GetSoundFromBankName(string bankName, IAudioPropertyProvider iapp)
        {
            SoundInitParams sip = new SoundInitParams();

            if (mSoundLibrary != null && mSoundLibrary.IsLoaded == true)
            {
                AudioBankParams bank = mSoundLibrary.GetBank(bankName);
                if (bank != null)
                {
                    sip.BankName = bankName;
                    sip.BankObject = bank;

                    // PickEvent is given 0 and the optional provider; how it chooses among the
                    // bank's events is up to the bank.
                    sip.EventObject = bank.PickEvent(0.0f, iapp);
                    if (sip.EventObject != null)
                    {
                        sip.EventName = sip.EventObject.Name;

                        //this is used to .. nothing!
                        if (sip.EventObject.Name == "SILENT")
                        {
                            return sip;
                        }

                        sip.IsValid = true;
                    }
                    else
                    {
                        log.Remote("Error.Data.AudioEngine.GetSoundFromBankName Could not find event object",
                            "Could not find event object ", bankName);

                    }
                }
                else
                {
                    log.Remote("Error.Data.AudioEngine.GetSoundFromBankName Could not find audio bank description",
                        "Could not find audio bank description ", bankName);
                }
            }
            else
            {
                log.Warn("mSoundLibrary is null ", bankName);
            }

            return sip;
        }

        /// <summary>
        /// Same result rules as the provider overload, but the event is chosen by a key and value,
        /// and a failed pick is not logged here.
        /// </summary>
        public SoundInitParams GetSoundFromBankName(string bankName, string key, string value)
        {
            SoundInitParams sip = new SoundInitParams();

            if (mSoundLibrary != null && mSoundLibrary.IsLoaded == true)
            {
                AudioBankParams bank = mSoundLibrary.GetBank(bankName);
                if (bank != null)
                {
                    sip.BankName = bankName;
                    sip.BankObject = bank;

                    sip.EventObject = bank.PickEventByKeyAndValue(key, value);
                    if (sip.EventObject != null)
                    {
                        sip.EventName = sip.EventObject.Name;

                        //this is used to .. nothing!
                        if (sip.EventObject.Name == "SILENT")
                        {
                            return sip;
                        }

                        sip.IsValid = true;
                    }

                }
                else
                {
                    log.Remote("Error.Data.AudioEngine.GetSoundFromBankName Could not find audio bank description",
                        "Could not find audio bank description ", bankName);
                }
            }
            else
            {
                log.Warn("mSoundLibrary is null ", bankName);
            }

            return sip;
        }

        /// <summary>
        /// Looks the event up by name and fills in its bank on first use. Unlike the bank lookups,
        /// a SILENT event is still marked valid here.
        /// </summary>
        public SoundInitParams GetSoundFromEventName(string eventName)
        {
            SoundInitParams sip = new SoundInitParams();

            //----------
            AudioEventParams eventObj = mSoundLibrary.GetEvent(eventName);
            if (eventObj != null)
            {
                sip.EventName = eventName;
                sip.EventObject = eventObj;

                if (eventObj.BankObject == null)
                {
                    //if the event has no bank yet, find it and
                    //set it on the event
                    eventObj.BankObject = mSoundLibrary.GetBank(eventObj.BankName);
                }

                // BankObject is still null if the bank name is unknown; MuteTest then rejects the
                // sound in Play.
                sip.BankObject = eventObj.BankObject;
                sip.BankName = eventObj.BankName;

                sip.IsValid = true;
            }
            else
            {
                log.Remote("Error.Data.AudioEngine.GetSoundFromEventName Could not find event object",
                    "Could not find event object ", eventName);
            }

            return sip;
        }
        #endregion SoundLibrary Related objects                

        #region Sound -

        #region Loading delay
        /*
         * If we are going to see loaded items a lot, then we could
        * cache the item to be loaded again. We dont do this at the moment
        * Loader class should do its job?
        */
        public void OnSoundLoaded(object obj, SoundInitParams sip, float time)
        {
            // obj comes from the data loader; anything that is not an AudioClip ends the request
            // here.
            AudioClip clip = obj as AudioClip;
            if (clip == null)
            {
                log.Error("Error.Data.AudioEngine.OnSoundLoaded - Invalid AudioClip");
                return;
            }
            clip.LoadAudioData();

            // The delay is in milliseconds: base, plus a random offset, plus DelayIncrease. The
            // int Random.Range excludes its upper bound, so 200 with DelayRandom 50 gives 150 to
            // 249. IgnoreDelay skips all of it.
            int delay = (sip.IgnoreDelay == true) ? 0 :
                sip.EventObject.Delay + UnityEngine.Random.Range(-sip.EventObject.DelayRandom, sip.EventObject.DelayRandom) + sip.DelayIncrease;

            // Loading time already spent counts against the delay, measured from the time Play
            // passed in. E.g. a 200 ms delay and 0.05 s of loading leaves 0.15 s to wait.
            float elapsedTime = TimeManager.GetRealTimeSinceStartup() - time;
            float delayInSeconds = (float)delay / 1000.0f;
            delayInSeconds -= elapsedTime;

            // Under about a millisecond left, including loads that took longer than the delay, the
            // sound plays at once instead of starting a coroutine.
            if (delayInSeconds > 0.001f)
            {
                mAudioEngineGO.DelaySoundInitParam(sip, clip, new AudioEngineGameObject.SoundInitParamsDelayCallback(ManageChannels), delayInSeconds);
            }
            else
            {
                ManageChannels(sip, clip);
            }
        }
        #endregion Loading delay

        #region Play Sound
        /// <summary>
        /// Null, invalid or muted requests stop before any loading. The clip path is the event's
        /// URL under GameAssets with the loader's audio extension, and the request time is passed
        /// on for OnSoundLoaded to subtract.
        /// </summary>
        public void Play(SoundInitParams sip)
        {
            if (sip == null || sip.IsValid == false || MuteTest(sip) == false)
                return;

            sip.URL = sip.EventObject.URL;
            var url = "GameAssets/" + sip.URL + DataManager.AUDIO_FILE_EXTENSION;
            DataManager.Inst.Load(url, OnSoundLoaded, sip, TimeManager.GetRealTimeSinceStartup());
        }

        /* 
         * manage channels and play sound, this poorly named function, 
         * is actually poorly named!
         */
        private void ManageChannels(SoundInitParams sip, AudioClip clip)
        {
            // Any exception from the checks, the replacement or playback is reported remotely
            // instead of escaping into the loader or coroutine that called this.
            try
            {
                if (sip == null || sip.BankObject == null ||
                    clip == null || mUsedChannels == null)
                {
                    log.Error("Error.Data.AudioEngine.ManageChannels failed");
                    return;
                }

                // Each bank needs a pool; its SoundObjects list holds the bank's live sounds and
                // Channels32 caps how many there can be.
                AudioPoolParams poolObj = sip.BankObject.PoolObject;
                if (poolObj == null)
                {
                    log.Error("No Pool for Bank: " + sip.BankName + " for sound " + sip.EventName);
                    return;
                }

                //get category volume early, to see if we are going to play it 
                //at all
                float volume = 1.0f;
                AudioCategoryParams category = sip.BankObject.CategoryObject;
                if (category != null)
                {
                    volume = category.Volume;

                    //fastest exit on zero volume
                    if (volume <= 0.001f)
                        return;

                    //fastest exit on event repetition within the category
                    if (category.MinimumEventRepeatTime > 0.0f)
                    {
                        //only repeat when called specifcally (footsteps)                       
                        if (sip.CanRepeat == false)
                        {
                            // Compares the current time with the event's LastTimePlayed, which
                            // OnPlay sets. With the UI limit of 0.05 s, a second click 0.03 s
                            // after the first is dropped.
                            if ((TimeManager.GetRealTimeSinceStartup() - sip.EventObject.LastTimePlayed) <
                                category.MinimumEventRepeatTime)
                            {
                                return;
                            }
                        }
                    }
                }

                //table whose values describe which list to check through
                //for replacement
                int tblColumn = 0;
                // tblColumn is a sum of flags: 1 if the bank pool has reached its cap, plus 2 if
                // the used channels have reached AudioChannels.
                List<SoundObject> replacement = null;
                // 1. too many events in the bank pool (max 32)
                // 2. too many channels in use
                if (poolObj.SoundObjects != null && poolObj.SoundObjects.Count >= poolObj.Channels32)
                    tblColumn = 1;

                if (mUsedChannels != null && mUsedChannels.Count >= AudioSettings.Inst.AudioChannels)
                    tblColumn += 2;

                if (tblColumn == 3 || tblColumn == 1) // both too many events in bank and too many events overall, use bank
                    replacement = poolObj.SoundObjects;
                else
                    replacement = mUsedChannels; //2 too many events overall, check everything
                                                 //0 no one is full, use all sounds

                if (tblColumn > 1)// 1 if the Bank is full, 2 if the Events are full, and 3 if both are full.
                {
                    if (replacement == null)
                    {
                        log.Error("No list to replace sound " + sip.EventName);
                        return;
                    }
                    // Replacement runs only when all channels are used (2 or 3); a full bank pool
                    // alone (1) skips it, and the sound takes a free channel. With 3, the search
                    // covers the bank's own sounds and distance joins the score; with 2, every
                    // used channel is searched and distance counts as zero.
                    float distanceBonus = (tblColumn == 2) ? 0.0f : Vector3.Distance(sip.Pos, ListenerPosition);
                    // A playing sound with priority -1 counts as 0 below, but the new sound's own
                    // priority is used as given.
                    int priority = sip.EventObject.Priority;

                    for (int a = 0; a < replacement.Count; a++)
                    {
                        SoundObject soundToReplace = replacement[a];
                        if (soundToReplace == null || soundToReplace.IsDisposing)
                            continue;                       


                        float distanceToReplace = (tblColumn == 2) ? 0.0f : soundToReplace.Distance;
                        int priorityToReplace = 0;

                        if (soundToReplace.AudioEvent == null)
                        {
                            log.Warn("soundToReplace.AudioEvent is null" + soundToReplace.ToString());
                        }                        
                        else if (soundToReplace.AudioEvent.BankObject == null)
                        {
                            log.Warn("soundToReplace.AudioEvent.BankObject is null" + soundToReplace.AudioEvent.Name);
                        }

                        if (soundToReplace != null && soundToReplace.AudioEvent != null)
                        {
                            int eventPriority = soundToReplace.AudioEvent.Priority;
                            if (eventPriority != -1)
                            {
                                priorityToReplace = eventPriority;
                            }
                        }

                        // Stops the first sound whose score is higher. E.g. a new sound with
                        // priority 2 at distance 5 (score 7) replaces a priority 3 sound at
                        // distance 10 (score 13), but not a priority 1 sound at distance 4 (score
                        // 5). At most one sound is stopped per request.
                        if ((priorityToReplace + distanceToReplace) > (priority + distanceBonus))
                        {
                            soundToReplace.Stop();

                            break;
                        }
                    }
                }

                // try again to get a free channel
                SoundObject so = GetFreeChannel();
                // When no channel is free at this point, the request is dropped without a log.
                if (so != null)
                {
                    PlaySoundInternal(sip, clip, so);
                }
            }
            catch (Exception e)
            {
                log.Remote("CRITICAL.AudioEngine.ManageChannels",
                    "Exception while managing channels: ", e);
            }
        }
        #endregion Play sound - Called after sound has finished loading


        #region Sound Utility 
        /*
       * once sound info is loaded and has a SoundObject, this is called
       * the sound has set all the fields it needs to set
       */

        private void PlaySoundInternal(SoundInitParams sip, AudioClip clip, SoundObject so)
        {
            // Sounds that were given no position are placed at the listener position.
            if (sip.HasPositionBeenSet == false)
            {
                sip.SetPos(ListenerPosition);
            }

            // The handlers sit on the request only while so.Init runs and are removed right after,
            // so they reach the channel only through what Init takes from the request.
            sip.OnPlay.Add(OnPlay);
            sip.OnDispose.Add(OnDispose);

            so.Init(sip, clip);
            sip.OnPlay.Remove(OnPlay);
            sip.OnDispose.Remove(OnDispose);

            // attempt to play
            if (so.Play() == false)
            {
                log.Warn("play failed: " + sip.EventName);
                //free it on failuare - really done in OnDispose
                so.DebugError();
            }
        }

        /// <summary>
        /// Registers the sound in its bank pool, which ManageChannels uses for the cap and for
        /// replacement, and stamps the time used by the repeat check.
        /// </summary>
        void OnPlay(SoundObject so)
        {

            if (so.AudioEvent != null)
            {
                so.AudioEvent.BankObject.PoolObject.SoundObjects.Add(so);
                so.AudioEvent.LastTimePlayed = TimeManager.GetRealTimeSinceStartup();
                SetAudioTrackingPlaying(so.AudioEvent.Name, true);
            }
        }

        /// <summary>
        /// Returns the channel to the free list first, so this happens even for sounds that have no
        /// event.
        /// </summary>
        void OnDispose(SoundObject so)
        {
            ReturnUsedChannel(so);

            if (so.AudioEvent != null)
            {
                so.AudioEvent.BankObject.PoolObject.SoundObjects.Remove(so);
                SetAudioTrackingPlaying(so.AudioEvent.Name, false);
            }
        }

        public void Update()
        {
            // Runs only while channels are full, nothing has been freed, and neither music nor
            // sound is muted.
            if (mChannelsFullNoNewClips == true && AudioSettings.Inst.MuteMusic == false
                && AudioSettings.Inst.MuteSound == false)
            {
                // After 30 seconds full, logs each channel's clip, reports remotely and restarts
                // the timer, so the report repeats every 30 seconds until a channel is freed.
                if ((TimeManager.GetRealTimeSinceStartup() - mChannelFullTime) > 30.0f)
                {
                    string used = string.Empty;
                    for (int i = 0; i < mChannels.Length; i++)
                    {
                        used += StringUtil.EmptyStringBuilder.Append("Channel ").Append((i + 1).ToString()).Append(": ").Append(mChannels[i].Clip.name).Append(" | ").ToString();
                    }
                    log.Info(used);
                    log.Remote("ERROR.AudioEngine", "Channels have been full and no new clips scheduled for 30 seconds");
                    mChannelFullTime = TimeManager.GetRealTimeSinceStartup();
                    mChannelFullTriggered = true;
                }
            }
        }

        void ReturnUsedChannel(SoundObject so)
        {
            // After Dispose the lists are null, so channels that end late are ignored.
            if (mInited == false)
                return; //redicuous 

            // The free list is taken from the front, so a returned channel joins the back of the
            // queue.
            mUsedChannels.Remove(so);
            mFreeChannels.Add(so);

            mChannelsFullNoNewClips = false; //if something is freed we can play something new

            if (mChannelFullTriggered == true)
            {
                if (so != null && so.AudioEvent != null)
                {
                    if (!string.IsNullOrEmpty(so.AudioEvent.BankName))
                        log.Info("INFO.AudioEngine", "Channels had been full for 30 seconds and now freed from: ", so.AudioEvent.BankName);
                    else
                        log.Info("INFO.AudioEngine", "Channels had been full for 30 seconds and now freed from null object.");
                }

                mChannelFullTriggered = false;
            }
        }

        /// <summary>
        /// Takes the oldest free channel and marks it used. When this empties the free list, the
        /// full-channel watch starts from now. Returns null and changes nothing when no channel is
        /// free.
        /// </summary>
        SoundObject GetFreeChannel()
        {
            if (mFreeChannels.Count > 0)
            {
                SoundObject soundobject = mFreeChannels[0];
                mFreeChannels.RemoveAt(0);
                mUsedChannels.Add(soundobject);

                if (mFreeChannels.Count == 0)
                {
                    mChannelsFullNoNewClips = true;
                    mChannelFullTime = TimeManager.GetRealTimeSinceStartup();
                }

                return soundobject;
            }

            return null;
        }
        #endregion Sound Utility

        #endregion Sound - Play Sound

        #region Debug Helpers

        public int NumFreeChannels()
        {
            return (mFreeChannels != null) ? mFreeChannels.Count : 0;
        }

        /*
        * use 1 to get the first half of the channels
        * use 2 to get the second half of the channels
        */
        public string GetChannelInfo(int column = 1)
        {
            // column 1 adds a header and lists channels 1 to Length/2; column 2 lists the rest;
            // any other value gives an empty string. With 32 channels these are 1–16 and 17–32;
            // with 5, column 1 shows 2 channels and column 2 shows 3.
            if (mInited == false)
                return "\nChannel info: not initialised";

            string s = string.Empty;

            if (column == 1)
            {
                s = string.Concat("\nChannel info: free ", mFreeChannels.Count, "/", mChannels.Length, "\n");
                for (int a = 0; a < mChannels.Length / 2; a++)
                {
                    s += string.Concat(a + 1, ": ",
                        (mChannels[a].AudioEvent == null) ? "empty" : (mChannels[a].AudioEvent.BankName + " | " + mChannels[a].AudioEvent.Name));
                    if (mChannels[a].Clip != null)
                        s += " | " + mChannels[a].Clip.name;

                    s += "\n";
                }
            }
            else if (column == 2)
            {
                for (int a = mChannels.Length / 2; a < mChannels.Length; a++)
                {
                    s += string.Concat(a + 1, ": ",
                        (mChannels[a].AudioEvent == null) ? "empty" : (mChannels[a].AudioEvent.BankName + " | " + mChannels[a].AudioEvent.Name));
                    if (mChannels[a].Clip != null)
                        s += " | " + mChannels[a].Clip.name;

                    s += "\n";
                }
            }

            return s;
        }
        #endregion

        #region Mute Test
        /// <summary>
        /// Returns false when the sound must not play: global mute, or the mute flag of its
        /// category's group. A sound without a bank never plays; one without a category obeys
        /// only the global mute.
        /// </summary>
        public bool MuteTest(SoundInitParams sip)
        {
            if (AudioSettings.Inst.Mute == true)
                return false;

            if (sip.BankObject == null)
                return false;

            if (sip.BankObject.CategoryObject == null)
                return true;

            // Categories in groups other than Music and Sound answer only to the global mute.
            if (sip.BankObject.CategoryObject.MuteGroup == CategoryMuteGroup.Music)
            {
                if (AudioSettings.Inst.MuteMusic == true)
                    return false;
            }
            else if (sip.BankObject.CategoryObject.MuteGroup == CategoryMuteGroup.Sound)
            {
                if (AudioSettings.Inst.MuteSound == true)
                    return false;
            }

            return true;
        }
        #endregion Mute Test

        #region Helpers
        public bool BankDescrExist(string bankName)
        {
            AudioBankParams bank = mSoundLibrary.GetBank(bankName);
            if (bank != null)
            {
                return true;
            }
            return false;
        }

        public bool EventDescrExist(string eventName)
        {
            return mSoundLibrary.HasEvent(eventName);
        }

        /// <summary>
        /// Adding the same name twice makes two entries, and SetAudioTrackingPlaying updates both.
        /// </summary>
        public void AddSoundEventTracking(string eventName)
        {
            TrackedSoundInfo tsi = new TrackedSoundInfo();
            tsi.EventName = eventName;
            mTrackedSoundInfos.Add(tsi);
        }

        public int NumEventsTracked { get { return mTrackedSoundInfos.Count; } }

        /// <summary>
        /// Called on each play and disposal. A play adds an entry to mPlayingSOEvents; a stop
        /// removes one and clears CurrentlyPlaying only when none are left. Two overlapping plays
        /// of one event therefore stay marked as playing until both end.
        /// </summary>
        public void SetAudioTrackingPlaying(string eventName, bool playing)
        {
            if (mTrackedSoundInfos == null)
                return;

            for (int a = 0; a < mTrackedSoundInfos.Count; a++)
            {
                if (mTrackedSoundInfos[a].EventName == eventName)
                {
                    if (playing == true)
                    {
                        mTrackedSoundInfos[a].TimesPlayed++;
                        mPlayingSOEvents.Add(eventName);
                        mTrackedSoundInfos[a].CurrentlyPlaying = true;
                    }
                    else
                    {
                        mPlayingSOEvents.Remove(eventName);
                        if (mPlayingSOEvents.Contains(eventName) == false)
                        {
                            mTrackedSoundInfos[a].CurrentlyPlaying = playing;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// One line per tracked event with its play count; playing events are wrapped in a
        /// rich-text color tag for the debug display.
        /// </summary>
        public string GetSoundEventTrackingInfo()
        {
            string info = "\nSound event info tracking:\n";
            for (int a = 0; a < mTrackedSoundInfos.Count; a++)
            {
                if (mTrackedSoundInfos[a].CurrentlyPlaying == true)
                {
                    info += string.Concat(a + 1, ": <color=#00FFFFFF>", mTrackedSoundInfos[a].EventName, "</color>");
                }
                else
                {
                    info += string.Concat(a + 1, ": ", mTrackedSoundInfos[a].EventName);
                }

                info += " | " + mTrackedSoundInfos[a].TimesPlayed.ToString();
                info += "\n";
            }
            return info;
        }
        #endregion Helpers
    }
}
