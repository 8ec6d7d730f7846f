/*
 * Loading the stored server settings as JSON, after the audio engine is initialised, sets
 * AudioSettings' mute flags. A music switch of 1 leaves music on, and a sound switch of 0 mutes
 * sound. The finally block disposes the engine, destroys the object and resets AudioSettings.Inst
 * and the singletons, so the next test starts fresh.
 */
using Lib.Core.Utils;
using Lib.Engine.Audio;
using Lib.Engine.ClientSettings;
using UnityEngine;

namespace Game.Tests.UI;

/// <summary>The player's music and sound switches, as the server's stored client settings bring them.</summary>
public class AudioSettingsTests
{
    [Fact]
    public void StoredSwitchesTurnMusicOnAndSoundOff()
    {
        Singleton<ClientSettingsManager>.RecreateSingleton();
        GameObject go = new GameObject("AudioSettings");
        try
        {
            go.AddComponent<AudioEngineGameObject>();
            AudioSettings audio = go.AddComponent<AudioSettings>();
            UIScene.Child(go, "MusicGameObject").AddComponent<AudioEngineGameObject>();
            Singleton<AudioEngine>.RecreateSingleton();
            AudioEngine.Inst.Init(); // as the start does once AudioSettings is awake

            // Music 1 and sound 0 here are what the assertions below read as music not muted and
            // sound muted.
            ClientSettingsManager.Inst.LoadServerSettingsFromJSON("{\"interface.music\":1,\"interface.sound\":0}");

            Assert.False(audio.MuteMusic);
            Assert.True(audio.MuteSound);
        }
        finally
        {
            AudioEngine.Inst.Dispose();
            UnityEngine.Object.Destroy(go);
            AudioSettings.Inst = null;
            Singleton<AudioStateMixer>.RecreateSingleton();
            Singleton<ClientSettingsManager>.RecreateSingleton();
        }
    }
}
