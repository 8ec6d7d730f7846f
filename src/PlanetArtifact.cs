/*
 * A map object for an alien artifact that supplies its own selection effect and starts a looping
 * sound in Init. The playing SoundObject arrives through the OnPlay callback: OnLoopSoundPlayed
 * stores it, or stops it if the artifact is already disposed. OnLoopSoundDisposed drops the stored
 * reference, AudioPositionUpdate moves the sound, and Dispose fades it out.
 */
using UnityEngine;
using Game.Utils;
using Lib.Core.Utils;
using Game.Entity.Meta;
using Lib.Core.Math;
using Lib.Core.Components;
using Lib.Engine.Audio;
using Lib.Engine.Entity;

public class PlanetArtifact : MetaObject
{
	private static string ARTIFACT_SELECTION_EFFECT = "fxsystem/hud/meta_asteroid_01";
	protected override string SelectedEffectUrl { get {return ARTIFACT_SELECTION_EFFECT;}}

	private SoundObject mLoopSound;
	private SoundInitParams mSoundInitParams_Loop;

	override public void Init()
	{
		base.Init();
		DontWaitForVisualLoading = true;
		// The sound parameters and their callbacks are created only once, so calling Init again
		// replays the sound without registering the callbacks a second time.
		if (mSoundInitParams_Loop == null)
		{
			mSoundInitParams_Loop = AudioEngine.Inst.GetSoundFromBankName("objectloop", this);
			mSoundInitParams_Loop.OnPlay.Add(new SoundInitParams.SoundObjectCallback(OnLoopSoundPlayed));
			mSoundInitParams_Loop.OnDispose.Add(new SoundInitParams.SoundObjectCallback(OnLoopSoundDisposed));
			mSoundInitParams_Loop.SetPos(new Vector3(999, 999, 999));
		}
		AudioEngine.Inst.Play(mSoundInitParams_Loop);

	}

	override public void Dispose()
	{
		if (mLoopSound != null)
		{
			// The reference is cleared right away, so later position updates skip the fading
			// sound.
			mLoopSound.FadeOut();
			mLoopSound = null;
		}

		base.Dispose();
	}

	override public void AudioPositionUpdate(float x, float y)
	{
		if (mLoopSound != null)
		{
			mLoopSound.OnPosChanged(new Vector2(x, y));
		}

		base.AudioPositionUpdate(x, y);
	}

	private void OnLoopSoundDisposed(SoundObject so)
	{
		// Clears the reference only when the disposed sound is the one currently stored.
		if (mLoopSound == so)
		{
			mLoopSound = null;
		}
	}

	public void OnLoopSoundPlayed(SoundObject so)
	{
		// Covers a sound that starts after Dispose, so it does not keep playing for a removed
		// object.
		if (IsDisposed)
		{
			so.Stop();
		}
		else
		{
			mLoopSound = so;
		}
	}

	override public bool HasAudioProperty(string key, string value)
	{
		switch (key)
		{
			// The "name" key matches only "alien artifact". Every other key is left to the base
			// class.
			case "name":
				return value == "alien artifact";
		}

		return base.HasAudioProperty(key, value);
	}
}
