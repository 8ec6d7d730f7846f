/*
 * Drives an Animator trigger and a set of UI effects spawned on named targets, and fades those
 * effects out on request. PlayEffect parses "effect,target" strings, spawns each effect through
 * the current view and keeps it in mEffects, and SetAlpha writes one intensity to every tracked
 * effect. FadeEffects starts a per-frame decay in Update that ends in FadeComplete, which disposes
 * the effects and raises OnFadeComplete. Enabling, disabling and destroying the component restore,
 * zero or dispose the effects.
 */
namespace Game.UIControllers.Toasts
{
  using System;
  using System.Collections.Generic;

  using global::Game.Entity;
  using Lib.Core;
  using Lib.Core.Components;
  using Lib.Core.Utils;
  using Lib.Engine.Audio;
  using Lib.Engine.Components;
  using Lib.Engine.Graphics;
  using Lib.Engine.Graphics.Fx;
  using UnityEngine;

  public class EffectAnimation : TaldevexBehaviour
  {
    [SerializeField]
    private GameObject[] mEffectTargets;

    /// <summary>
    /// The animation to play for this control.
    /// </summary>
    private Animator mAnimation;

    private bool mFading;

    private float mAlpha = 1;

    protected List<FxObject> mEffects;

    /// <summary>
    /// Gets called when the effects are completely faded out.
    /// </summary>
    public event Action OnFadeComplete;

    /// <summary>
    /// Unity Awake function
    /// </summary>
    protected virtual void Awake()
    {
      this.mAnimation = base.GetComponent<Animator>();
      DebugUtils.Assert(this.mAnimation != null, "EffectAnimation Missing Animator!");
    }

    /// <summary>
    /// Unity Update function.
    /// </summary>
    protected virtual void Update()
    {
      // The alpha is applied before it is checked, so the frame that reaches zero still writes it;
      // from 1 at 0.1 per frame the fade lasts about ten frames, whatever the frame time.
      if (this.mFading)
      {
        // Decay alpha
        this.SetAlpha(this.mAlpha);
        if (this.mAlpha <= 0)
        {
          this.FadeComplete();
        }
        else
        {
          this.mAlpha -= 0.1f;
        }
      }
    }

    protected override void OnTaldevexDestroy()
    {
      // Stops playback and disposes every tracked effect immediately before the base teardown
      // runs.
      this.Dispose();

      base.OnTaldevexDestroy();
    }

    protected virtual void OnDisable()
    {
      // Hides the tracked effects while the component is off.
      this.SetAlpha(0.0f);
    }

    protected virtual void OnEnable()
    {
      // Restores full intensity and leaves mAlpha as it is, so any fade in progress is not
      // reflected here.
      this.SetAlpha(1.0f);
    }

    /// <summary>
    /// Dispose this EffectAnimation.
    /// </summary>
    public void Dispose()
    {
      if (this.mAnimation != null)
      {
        this.mAnimation.StopPlayback();
      }

      this.ClearEffects(true);
    }

    public void ClearEffects(bool immediate)
    {
      if (this.mEffects != null)
      {
        var fxMgr = Singleton<Gfx>.Inst.FxManager;
        for (int cnt = 0; cnt < this.mEffects.Count; cnt++)
        {
          // Instead of immediately killing the effect, set its TTL to zero, 
          //  the fx manager will clean them up next update.
          if (immediate)
          {
            // Immediate clears dispose each effect through the fx manager by its internal id.
            fxMgr.DisposeFxObjectInternalId(this.mEffects[cnt].InternalId);
          }
          else
          {
            this.mEffects[cnt].TimeToLive = 0;
          }
        }

        // Emptying the list keeps SetAlpha and later clears from touching effects that are already
        // disposed or expiring.
        this.mEffects.Clear();
      }
    }

    [ContextMenu("Play")]
    public void PlayAnimation()
    {
      // Resets the fade level so a new play starts at full intensity; mFading is left unchanged.
      mAlpha = 1;
      // Covers calls made before Awake has fetched the Animator, such as from the editor context
      // menu.
      if (this.mAnimation == null)
      {
        this.mAnimation = base.GetComponent<Animator>();
      }

      this.mAnimation.SetTrigger("Trigger");
    }

    /// <summary>
    /// Looks up and attaches the effect.
    /// </summary>
    /// <param name="effectData">The effect to apply.</param>
    public virtual void PlayEffect(string effectData)
    {
      // Expects exactly "effectName,targetName"; input such as "spark" or "a,b,c" splits into one
      // or three parts and is ignored.
      string[] entries = effectData.Split(',');
      if (entries.Length == 2)
      {
        GameObject effectTarget = this.FindEffectTarget(entries[1]);
        if (effectTarget != null)
        {
          FxObject obj = Singleton<RootView>.Inst.CurrentView.PlayUIEffect(entries[0], effectTarget);
          if (obj != null)
          {
            if (this.mEffects == null)
            {
              this.mEffects = new List<FxObject>();
            }

            this.mEffects.Add(obj);
          }
        }
      }
    }

    public void PlaySound(string soundURL)
    {
      Singleton<AudioEngine>.Inst.Play(Singleton<AudioEngine>.Inst.GetSoundFromBankName(soundURL, null));
    }

    protected virtual GameObject FindEffectTarget(string name)
    {
      if (this.mEffectTargets == null)
      {
        return null;
      }

      // The first match wins when several targets share a name, and null slots are skipped.
      for (int i = 0; i < this.mEffectTargets.Length; i++)
      {
        if (this.mEffectTargets[i] != null && this.mEffectTargets[i].GetNonEditorName() == name)
        {
          return this.mEffectTargets[i];
        }
      }

      return null;
    }

    public void FadeEffects()
    {
      this.mFading = true;
    }

    private void FadeComplete()
    {
      // Resetting alpha and the flag before clearing lets the next FadeEffects start again from
      // full intensity; listeners are told only after the effects are gone.
      this.mAlpha = 1;
      this.mFading = false;
      this.ClearEffects(true);
      if (OnFadeComplete != null)
      {
        OnFadeComplete();
      }
    }

    public void SetAlpha(float alpha)
    {
      if (this.mEffects != null)
      {
        for (int i = 0; i < this.mEffects.Count; i++)
        {
          this.mEffects[i].Intensity = alpha;
        }
      }
    }
  }
}
