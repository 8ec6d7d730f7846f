/*
 * Holds the game's audio configuration as a scene component and mirrors the stored client settings
 * for music, sound and volume into it. Awake publishes the instance through the static Inst and
 * subscribes to the settings manager. Once settings have loaded, each of the three keys is read
 * once, and change events keep them in step after that. The mute setters fade out matching
 * channels held by the audio engine and pass the new flag to the state mixer, while the volume
 * setter raises onVolumeAdjust. The engine reads the channel count and mute flags through Inst.
 */
using UnityEngine;
using Lib.Engine.Audio;
using Lib.Core.Utils;
using System.Collections.Generic;
using Lib.Core.Components;
using Lib.Engine.ClientSettings;
using Lib.Engine.Params;

public class AudioSettings : TaldevexBehaviour
{
    /// <summary>
    /// Set in Awake, so the last instance to wake is the one everyone sees; AudioEngine.Init and
    /// MuteTest read it without a null check.
    /// </summary>
    public static AudioSettings Inst;

    [SerializeField]
    int mAudioChannels = 32;

    [SerializeField]
    float mGlobalVolume = 1.0f;

    [SerializeField]
    bool mMute = false;

    [SerializeField]
    bool mMuteMusic = false;

    [SerializeField]
    bool mMuteSound = false;


    public float CombatIntensityWarmupTime = 5.0f;
    public float ComabtIntensityCooldownTime = 25.0f;
    public int CombatIntensityThreshold = 10;

    [SerializeField]
    bool mShowPerChannelInfo;

    void Awake()
    {
        // Set before Init so that the settings handlers, and any object that wakes later, can
        // reach this component.
        Inst = this;

        Init();
    }

    public void Init()
    {
        // Disconnect any events that we had before
        DisconnectEvents();

        // The removal just before makes Init repeatable: calling it twice leaves one subscription
        // of each handler, because removing a handler that is not attached does nothing.
        ClientSettingsManager.Inst.OnAudioSettingChanged += OnAudioSettingsChanged;
        ClientSettingsManager.Inst.OnClientSettingsLoadedCallback += OnClientSettingsLoaded;
    }

    public void DisconnectEvents()
    {
        ClientSettingsManager.Inst.OnAudioSettingChanged -= OnAudioSettingsChanged;
        ClientSettingsManager.Inst.OnClientSettingsLoadedCallback -= OnClientSettingsLoaded;
    }

    void OnClientSettingsLoaded()
    {
        // Detaches itself so the initial pull of the three keys runs once per Init; later edits
        // arrive through OnAudioSettingChanged.
        ClientSettingsManager.Inst.OnClientSettingsLoadedCallback -= OnClientSettingsLoaded;

        // Reuses the change handler to apply loaded values; a key that TryGetSetting cannot read
        // leaves the serialized default in place.
        OnAudioSettingsChanged("interface.music");
        OnAudioSettingsChanged("interface.sound");
        OnAudioSettingsChanged("interface.volume");
    }


    /// <summary>
    /// Unknown keys fall through the switch and are ignored. Assigning through the properties
    /// rather than the fields is what lets a changed value reach the engine and mixer.
    /// </summary>
    void OnAudioSettingsChanged(string key)
    {
        switch(key)
        {
            case "interface.music":
                bool musicOn;
                if (ClientSettingsManager.Inst.TryGetSetting("interface.music", out musicOn))
                {
                    // The stored setting means music on, so the mute flag takes its opposite.
                    MuteMusic = !musicOn;
                }

                break;

            case "interface.sound":
                bool soundOn;
                if (ClientSettingsManager.Inst.TryGetSetting("interface.sound", out soundOn))
                {
                    MuteSound = !soundOn;
                }

                break;

            case "interface.volume":
                float volume;
                if(ClientSettingsManager.Inst.TryGetSetting("interface.volume", out volume))
                {
                    // Rounds up to two decimals, e.g. 0.333 gives CeilToInt(33.3) = 34, so 0.34.
                    GlobalVolume = Mathf.CeilToInt(volume * 100f) / 100f;
                }
                break;
        }
    }


    public int AudioChannels
    {
        get { return mAudioChannels; }
        set
        {
            if (mAudioChannels == value)
                return;

            mAudioChannels = value;
        }
    }


    public delegate void OnVolumeAdjust();
    public event OnVolumeAdjust onVolumeAdjust;

    /// <summary>
    /// Listeners run only when the value actually changes, and after the field is written, so they
    /// read the new volume.
    /// </summary>
    public float GlobalVolume { get { return mGlobalVolume; } set 
    { 
        if (mGlobalVolume == value) 
            return;

        mGlobalVolume = value;
        if (onVolumeAdjust != null)
        {
            onVolumeAdjust();
        }
    } }

    public bool Mute
    {
        get { return mMute; }

        set
        {
            if (mMute == value)
                return;

            mMute = value;

            // In edit mode only the field changes; the engine and mixer are touched only while
            // playing.
            if (Application.isPlaying == true)
            {
                var audioEngine = Lib.Core.Utils.Singleton<AudioEngine>.Inst;
                if (audioEngine != null)
                {
                    List<SoundObject> list = audioEngine.UsedChannels;
                    // going downwards as FadeOut() can remove it from the list
                    for (int a = list.Count - 1; a >= 0; a--)
                    {
                        // Every used channel fades, whether mute is being switched on or off.
                        list[a].FadeOut();
                    }
                }

                var audioStateMixer = Lib.Core.Utils.Singleton<AudioStateMixer>.Inst;
                if (audioStateMixer != null)
                {
                    // The mixer keeps this flag under "global"; music and sound use their own
                    // names below.
                    audioStateMixer.UpdateMuteSetting("global", mMute);
                }
            }
        }
    }

    public bool MuteMusic
    {
        get { return mMuteMusic; }

        set
        {
            if (mMuteMusic == value)
                return;

            mMuteMusic = value;

            if (Application.isPlaying == true)
            {
                var audioEngine = Lib.Core.Utils.Singleton<AudioEngine>.Inst;
                if (audioEngine != null)
                {
                    List<SoundObject> list = audioEngine.UsedChannels;
                    // going downwards as FadeOut() can remove it from the list
                    for (int a = list.Count - 1; a >= 0; a--)
                    {
                        // Only channels whose category is in the Music group fade; sound channels
                        // keep playing.
                        if (list[a].Category.MuteGroup == CategoryMuteGroup.Music)
                        {
                            list[a].FadeOut();
                        }
                    }
                }

                var audioStateMixer = Lib.Core.Utils.Singleton<AudioStateMixer>.Inst;
                if (audioStateMixer != null)
                {
                    audioStateMixer.UpdateMuteSetting("music", mMuteMusic);
                }
            }
        }
    }

    public bool MuteSound
    {
        get { return mMuteSound; }

        set
        {
            if (mMuteSound == value)
                return;

            mMuteSound = value;

            if (Application.isPlaying == true)
            {
                var audioEngine = Lib.Core.Utils.Singleton<AudioEngine>.Inst;
                if (audioEngine != null)
                {
                    List<SoundObject> list = audioEngine.UsedChannels;
                    // going downwards as FadeOut() can remove it from the list
                    for (int a = list.Count - 1; a >= 0; a--)
                    {
                        if (list[a].Category.MuteGroup == CategoryMuteGroup.Sound)
                        {
                            list[a].FadeOut();
                        }
                    }
                }

                var audioStateMixer = Lib.Core.Utils.Singleton<AudioStateMixer>.Inst;
                if (audioStateMixer != null)
                {
                    // Plays the uiselect bank through the engine. MuteTest inside Play already
                    // sees the updated flag, so whether it is heard depends on the new value and
                    // on that bank's category.
                    audioEngine.Play(audioEngine.GetSoundFromBankName("uiselect", (IAudioPropertyProvider)null));

                    audioStateMixer.UpdateMuteSetting("sound", mMuteSound);
                }
            }
        }
    }

    public bool ShowPerChannelInfo
    {
        get { return mShowPerChannelInfo; }

        set
        {
            if (mShowPerChannelInfo == value)
                return;

            mShowPerChannelInfo = value;
        }
    }
}
