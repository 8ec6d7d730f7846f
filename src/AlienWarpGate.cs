/*
 * Sector-map warp gate that plays a looping sound, draws its label text every graphics frame and
 * answers audio property queries. The sound object arrives only through the OnPlay callback and is
 * dropped by the OnDispose callback, so Dispose and AudioPositionUpdate act only on a sound that
 * is currently held.
 */
using Game.Entity.Meta;
using UnityEngine;
using Lib.Engine.Audio;

public class AlienWarpGate : MetaCelestial
{
	private static string GATE_SELECTION_EFFECT = "fxsystem/alien/alien_meta_wormhole_selection_01";

	private SoundObject mLoopSound;
	private SoundInitParams mSoundInitParams_Loop;

	protected Game.Controllers.Meta.Sector.SectorWarpGateController WarpGateController { get { return mController as Game.Controllers.Meta.Sector.SectorWarpGateController; } }
	protected override string SelectedEffectUrl { get { return GATE_SELECTION_EFFECT; } }

	public override void Init()
	{
		base.Init();
		DontWaitForVisualLoading = true;

		// The init params are built once and reused if Init runs again, so the play and dispose
		// handlers are not added twice.
		if(mSoundInitParams_Loop == null)
		{
			mSoundInitParams_Loop = Lib.Core.Utils.Singleton<AudioEngine>.Inst.GetSoundFromBankName("objectloop", this);
			mSoundInitParams_Loop.OnPlay.Add(OnLoopSoundPlayed);
			mSoundInitParams_Loop.OnDispose.Add(OnLoopSoundDisposed);
			mSoundInitParams_Loop.SetPos(new Vector3(999, 999, 999));
		}
		Lib.Core.Utils.Singleton<AudioEngine>.Inst.Play(mSoundInitParams_Loop);

		mMeshScale = 95;
		ViewFrustumRadiusScale = 2.5f;
		SetupLocalEffectsInSectorView();
	}

	public override void Dispose()
	{
		if (mLoopSound != null)
		{
			mLoopSound.FadeOut();
			mLoopSound = null;
		}

		base.Dispose();
	}

	public override void GfxUpdate (float posX, float posY)
	{
		base.GfxUpdate (posX, posY);

		float text_x;
		float text_y;
		// Converts the gate position, offset by the given origin, into display coordinates for the
		// text.
		Lib.Core.Utils.Singleton<Game.Entity.RootView>.Inst.CurrentView.ToDisplayPos(posX + this.Pos.x, posY + this.Pos.y, out text_x, out text_y);
		RenderText(text_x, text_y);
	}

	public override void AudioPositionUpdate(float x, float y)
	{
		if (mLoopSound != null)
		{
			mLoopSound.OnPosChanged(new Vector2(x, y));
		}

		base.AudioPositionUpdate(x, y);
	}
	
	void OnLoopSoundDisposed(SoundObject so)
	{
		if (mLoopSound == so)
		{
			mLoopSound = null;
		}
	}

	public void OnLoopSoundPlayed(SoundObject so)
	{
		// A play callback arriving after Dispose would leave a sound that nothing fades out, so it
		// is stopped at once.
		if (IsDisposed)
		{
			so.Stop();
			return;
		}

		mLoopSound = so;
	}

	public override bool HasAudioProperty(string key, string value)
	{
		switch(key)
		{
		// Only the "name" key is answered here; other keys go to the base class.
		case "name" : return value == "warpgate";
		}
		return base.HasAudioProperty(key, value);
	}
}
