/*
 * Timed visual effect on the meta map. SetTime anchors start and end to real time so an effect can
 * resume partway, Render maps the elapsed fraction onto FX sequencer time, and GfxUpdate calls
 * RemoveFromView once the end time passes. SetState reads the animation length and follow-up state
 * from status FX params. RemoveFromView either chains into that follow-up state untimed or hands
 * the effect to the view through OnMetaEffectDone. Position follows controller OnPosChanged
 * events.
 */
namespace Game.Entity.Meta {
using System.Collections.Generic;
using global::Game.Controllers.Meta;
using Lib.Core;
using Lib.Core.Utils;
using Lib.Engine.Entity;
using Lib.Engine.Graphics;
using Lib.Engine.Graphics.Fx;
using UnityEngine;

public class MetaEffect: MetaObject {
    private bool mRemoving = false;
    private float mStartTime;
    private float mEndTime;
    private float mDuration;
    /// <summary>
    /// Stays -1 until SetState reads a length for a non-normal state.
    /// </summary>
    private float mAnimationDuration = -1;
    private string mOnCompleteState = string.Empty;
    private bool mIsPerspective = false;

    public MetaEffect() : base() {}

    public string OwnerInstanceId { get; set; }

    public override void Init() {
        base.Init();
    }

    public override void SetState(string label) {
        base.SetState(label);
        if (label != STATE_NORMAL) {
            var metaFx = ((MetaObjectParams)mVisualParams).MetaStatusFXParams;
            if (metaFx != null) {
                this.mAnimationDuration = metaFx.GetAnimationTime(label);
                this.mOnCompleteState = metaFx.GetOnComplete(label);
                // In timed mode each FX is ticked once, switched to externally driven sequencer
                // time and moved to a large coordinate.
                if (this.mDuration != -1) {
                    var fxCtrl = Singleton<Gfx>.Inst.FxManager;
                    for (int i = 0; i < mEffects.Count; ++i) {
                        FxObject f = fxCtrl.GetFxObjectInternalId(mEffects[i].Id);
                        if (f != null) {
                            f.Update(0.0001f, fxCtrl);
                            f.Flags |= FxObject.Flag.UserSequencerTime;
                            f.Flags |= FxObject.Flag.SpriteUseObjectTime;
                            f.PosX = 999999;
                            f.PosY = 999999;
                        }
                    }
                }
            }
        }
    }

    public void SetTime(float progress, float duration) {
        this.mDuration = duration;
        // Elapsed time. Example: progress 0.25 and duration 8 mean the effect started 2 s ago and
        // ends 6 s from now.
        float lifeTimeLeft = duration * progress;
        this.mStartTime = TimeManager.GetRealTimeSinceStartup() - lifeTimeLeft;
        this.mEndTime = this.mStartTime + duration;
    }

    public void SetPerspective(bool isPerspective) {
        // Passing false does nothing; perspective mode can't be turned off.
        if (isPerspective) {
            SetupLocalEffectsInSectorView();
            mIsPerspective = true;
        }
    }

    public override bool OnInputChanged(int action) {
        return false;
    }

    public override void Dispose() {
        base.Dispose();
    }

    protected override void RegisterForControllerEvents() {
        base.RegisterForControllerEvents();
        // Must stay paired with the unsubscribe in ClearControllerEvents.
        GetMetaObjectController.OnPosChanged += OnPosChanged;
    }

    protected override void ClearControllerEvents() {
        base.ClearControllerEvents();
        GetMetaObjectController.OnPosChanged -= OnPosChanged;
    }

    private void OnPosChanged(Vector2 obj) {
        this.Pos = obj;
    }

    public void RemoveFromView() {
        // Without a view, nothing happens.
        if (mView != null) {
            if (!string.IsNullOrEmpty(mOnCompleteState)) {
                // Setting -1 before SetState skips the sequencer setup, so the follow-up state
                // runs untimed. Clearing the state afterward makes the next call really remove.
                this.mDuration = -1;
                SetState(mOnCompleteState);
                mOnCompleteState = string.Empty;
            } else {
                this.mRemoving = true;
                mView.OnMetaEffectDone(this);
            }
        }
    }

    public void KillEffect() {
        // Skips any follow-up state and the null-view check.
        this.mRemoving = true;
        mView.OnMetaEffectDone(this);
    }

    protected override void HideEffects(List<MetaFxInstance> collection) {
        var fxCtrl = Singleton<Gfx>.Inst.FxManager;
        for (int i = 0, n = collection.Count; i < n; ++i) {
            FxObject f = fxCtrl.GetFxObjectInternalId(collection[i].Id);
            if (f != null) {
                // Hides each FX by marking it out of frustum, zeroing intensity and moving it far
                // off.
                f.InViewFrustum = false;
                f.Intensity = 0.0f;
                f.PosX = 9999999;
                f.PosY = 9999999;
            }
        }
    }

    public override void GfxUpdate(float posX, float posY) {
        if (mDuration != -1) {
            // Only timed effects expire; mRemoving stops the removal from repeating.
            if (TimeManager.GetRealTimeSinceStartup() > mEndTime && !mRemoving) {
                RemoveFromView();
            }
        }

        base.GfxUpdate(posX, posY);
    }

    public override void Render(float posX, float posY) {
        if (mInViewFrustum) {
            if (mDuration != -1) {
                // Example: 3 s into a 6 s duration gives 0.5; with a 2 s animation the sequencer
                // time is 1 s.
                float diff = (TimeManager.GetRealTimeSinceStartup() - mStartTime) / mDuration;
                var fxCtrl = Singleton<Gfx>.Inst.FxManager;
                for (int i = 0; i < mEffects.Count; ++i) {
                    FxObject f = fxCtrl.GetFxObjectInternalId(mEffects[i].Id);
                    if (f != null) {
                        var seqTime = diff * mAnimationDuration;
                        f.SequencerTime = seqTime;
                    }
                }
            }

            // A visible effect that has no FX instances removes itself.
            if (mEffects.Count == 0 && !mRemoving) {
                RemoveFromView();
            }
        }

        // Perspective effects render at their local sector-view position instead of the one passed
        // in.
        if (mIsPerspective) {
            base.Render(mLocalPosX, mLocalPosY);
        } else {
            base.Render(posX, posY);
        }
    }
}
}
