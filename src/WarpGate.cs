/*
 * Shows a warp gate on the sector map with a looping ambient sound and a label drawn at its
 * projected screen position each frame. Init builds the loop parameters once and starts playback.
 * OnLoopSoundPlayed keeps the live sound object, and Dispose fades it out. Audio position updates
 * reach the loop only while that object exists.
 */
using UnityEngine;


using Game.Entity;
using Game.Entity.Meta;
using Game.Controllers.Meta.Sector;

using Lib.Engine.Audio;

public class WarpGate : MetaCelestial
{
    protected SectorWarpGateController WarpGateController { get { return mController as SectorWarpGateController; } }

    protected override string SelectedEffectUrl { get { return GATE_SELECTION_EFFECT; } }

    private static string GATE_SELECTION_EFFECT = "fxsystem/hud/meta_wormhole_01";

    private SoundObject mLoopSound = null;
    private SoundInitParams mSoundInitParams_Loop = null;
    public override void Init()
    {
        base.Init();

        DontWaitForVisualLoading = true;

        // The parameters are built only once, so calling Init again replays the same loop without
        // adding the callbacks twice.
        if (mSoundInitParams_Loop == null)
        {
            mSoundInitParams_Loop = AudioEngine.Inst.GetSoundFromBankName("objectloop", this);
            mSoundInitParams_Loop.OnPlay.Add(OnLoopSoundPlayed);
            mSoundInitParams_Loop.OnDispose.Add(OnLoopSoundDisposed);
            mSoundInitParams_Loop.SetPos(new Vector3(999, 999, 999));            
        }
        AudioEngine.Inst.Play(mSoundInitParams_Loop);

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

    public override void GfxUpdate(float posX, float posY)
    {
        base.GfxUpdate(posX, posY);

        float screenX, screenY;
        RootView.Inst.CurrentView.ToDisplayPos(posX + Pos.x, posY + Pos.y, out screenX, out screenY);

        RenderText(screenX, screenY);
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
        // The field is cleared only when the disposed object is the one held, so a late callback
        // for an older sound can't drop a newer one.
        if (mLoopSound == so)
        {
            mLoopSound = null;
        }
    }
    public void OnLoopSoundPlayed(SoundObject so)
    {
        // If playback starts after Dispose, the sound is stopped at once because nothing else
        // would fade it out.
        if (IsDisposed)
        {
            so.Stop();
            return;
        }
        mLoopSound = so;
    }

    public override bool HasAudioProperty(string key, string value)
    {
        switch (key)
        {
            case "name":
                // For "name", only "warpgate" matches; any other key goes to the base check.
                return value == "warpgate";				
        }
        return base.HasAudioProperty(key, value);    
    }
}
