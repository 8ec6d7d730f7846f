/*
 * A map object for a complex that supplies its own selection effect and starts a looping sound in
 * Init. OnLoopSoundPlayed stores the SoundObject delivered through OnPlay, or stops it if the
 * complex is already disposed. OnLoopSoundDisposed clears the reference, AudioPositionUpdate moves
 * the sound, and Dispose fades it out.
 */
using UnityEngine;
using Lib.Core.Utils;
using Game.Entity;
using Game.Utils;
using Lib.Engine.Entity;
using Game.Entity.Meta;
using Lib.Core.Math;
using Lib.Engine.Graphics;
using Lib.Engine.Audio;

public class PlanetComplex : MetaObject {

	private static string GATE_SELECTION_EFFECT = "fxsystem/hud/meta_complex_01";
	protected override string SelectedEffectUrl { get {return GATE_SELECTION_EFFECT;}}
	private SoundObject mLoopSound;
	private SoundInitParams mSoundInitParams_Loop;

	override public void Init()
	{
		base.Init();

		// The sound parameters and callbacks are built only once, so calling Init again plays the
		// sound without duplicate callbacks.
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
		// A sound that starts after Dispose is stopped instead of being stored.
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
			// The "name" key matches only "vega processing". Other keys go to the base class.
			case "name":
				return value == "vega processing";
		}

		return base.HasAudioProperty(key, value);
	}
    
}
