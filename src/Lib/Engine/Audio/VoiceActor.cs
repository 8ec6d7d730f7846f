using System.Collections.Generic;
using Lib.Core.Utils;
using UnityEngine;

namespace Lib.Engine.Audio
{
	/// <summary>
	/// Plays the voice-overs of the units, one at a time for each voice actor: a new line replaces
	/// the one the actor is speaking, unless that one was locked with LockVO, which lets it finish.
	/// A bank picks the actor's line by the "voiceActor" property, or else by the unit's own audio
	/// properties.
	/// </summary>
	public class VoiceActor : Singleton<VoiceActor>
	{
		private const string VOICE_ACTOR_PROPERTY = "voiceActor";

		private class Voice
		{
			public SoundObject Sound;
			public bool Loading;
			public bool Locked;
		}

		private readonly Dictionary<int, Voice> mVoices = new Dictionary<int, Voice>();

		public void Play(int voiceActor, string voFile, IAudioPropertyProvider provider)
		{
			Play(voiceActor, voFile, provider, null, null, null);
		}

		public void Play(int voiceActor, string voFile, IAudioPropertyProvider provider, Vector3 pos, SoundInitParams.SoundObjectCallback onPlay = null, SoundInitParams.SoundObjectCallback onDispose = null)
		{
			Play(voiceActor, voFile, provider, (Vector3?)pos, onPlay, onDispose);
		}

		/// <summary>
		/// Keeps the actor's current line from being cut off by the next one.
		/// </summary>
		public void LockVO(int voiceActor)
		{
			Voice voice = GetVoice(voiceActor);
			voice.Locked = voice.Loading || voice.Sound != null;
		}

		public override void Dispose()
		{
			mVoices.Clear();
			base.Dispose();
		}

		private void Play(int voiceActor, string voFile, IAudioPropertyProvider provider, Vector3? pos, SoundInitParams.SoundObjectCallback onPlay, SoundInitParams.SoundObjectCallback onDispose)
		{
			Voice voice = GetVoice(voiceActor);
			if (voice.Locked)
			{
				return;
			}
			SoundInitParams sip = AudioEngine.Inst.GetSoundFromBankName(voFile, VOICE_ACTOR_PROPERTY, voiceActor.ToString());
			if (!sip.IsValid)
			{
				sip = AudioEngine.Inst.GetSoundFromBankName(voFile, provider);
			}
			if (!sip.IsValid)
			{
				return;
			}
			if (voice.Sound != null)
			{
				voice.Sound.FadeOut();
				voice.Sound = null;
			}
			if (pos.HasValue)
			{
				sip.SetPos(pos.Value);
			}
			sip.OnPlay.Add(so => OnVoicePlayed(voice, so));
			sip.OnDispose.Add(so => OnVoiceDisposed(voice, so));
			if (onPlay != null)
			{
				sip.OnPlay.Add(onPlay);
			}
			if (onDispose != null)
			{
				sip.OnDispose.Add(onDispose);
			}
			voice.Loading = true;
			AudioEngine.Inst.Play(sip);
		}

		private Voice GetVoice(int voiceActor)
		{
			Voice voice;
			if (!mVoices.TryGetValue(voiceActor, out voice))
			{
				voice = new Voice();
				mVoices[voiceActor] = voice;
			}
			return voice;
		}

		private void OnVoicePlayed(Voice voice, SoundObject so)
		{
			voice.Loading = false;
			voice.Sound = so;
		}

		private void OnVoiceDisposed(Voice voice, SoundObject so)
		{
			voice.Loading = false;
			if (voice.Sound == so || voice.Sound == null)
			{
				voice.Sound = null;
				voice.Locked = false;
			}
		}
	}
}
