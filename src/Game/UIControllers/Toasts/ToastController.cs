namespace Game.UIControllers.Toasts
{
  using System;
  using System.Collections.Generic;
  using global::Game.Entity;
  using Lib.Core;
  using Lib.Core.Components;
  using Lib.Core.Utils;
  using Lib.Engine.Audio;
  using Lib.Engine.Graphics;
  using Lib.Engine.Graphics.Fx;
  using UnityEngine;

  /// <summary>
  /// Wraps the animated toast prefab: holds playback until started, owns its UI effects, and
  /// destroys itself when the animation ends.
  /// </summary>
  public class ToastController : TaldevexBehaviour
  {
    [SerializeField]
    private GameObject[] mEffectTargets;

    /// <summary>
    /// The animation to play for this control.
    /// </summary>
    private Animator mToastAnimation;

    private bool mFinished;

    /// <summary>
    /// Gets called when this toast is completely gone.
    /// </summary>
    public event Action<ToastController> OnDispose;

    /// <summary>
    /// Determines if the toasts animation has finished.
    /// </summary>
    public bool Finished { get { return this.mFinished; } }

    private List<FxObject> mToastEffects;

    /// <summary>
    /// Unity Awake function
    /// </summary>
    private void Awake()
    {
      this.mToastAnimation = base.GetComponent<Animator>();
      // Speed 0 freezes the Animator on its first frame until StartToast. This line uses
      // mToastAnimation before the assert checks it.
      this.mToastAnimation.speed = 0; // We will start playback after init.
      DebugUtils.Assert(this.mToastAnimation != null, "Toast missing Animator!");
    }

    protected override void OnTaldevexDestroy()
    {
      if (this.mToastAnimation != null)
      {
        this.mToastAnimation = null;
      }

      // Listeners hear about the destruction after the Animator reference is dropped and before
      // base cleanup.
      if (this.OnDispose != null)
      {
        this.OnDispose(this);
      }

      base.OnTaldevexDestroy();
    }

    /// <summary>
    /// Dispose this toast and clean up any remaining effects.
    /// </summary>
    public void Dispose()
    {
      // Subclasses run their hook before playback and effects are torn down.
      this.PerformActionOnDispose();

      if (this.mToastAnimation != null)
      {
        this.mToastAnimation.StopPlayback();
      }

      if (this.mToastEffects != null)
      {
        for (int cnt = 0; cnt < this.mToastEffects.Count; cnt++)
        {
          // A zero TTL lets the effect manager dispose the effects on its next update.
          this.mToastEffects[cnt].TimeToLive = 0;
        }

        this.mToastEffects.Clear();
      }
    }

    protected virtual void PerformActionOnDispose()
    {
    }

    public void StartToast()
    {
      this.mToastAnimation.speed = 1;
    }
    
    /// <summary>
    /// Gets called at the end of an animation.
    /// </summary>
    public void OnAnimationFinished()
    {
      // Intended as an animation event at the end of the clip; destruction then raises OnDispose.
      GameObject.Destroy(this.gameObject);
    }

    /// <summary>
    /// Looks up and attaches the effect.
    /// </summary>
    /// <param name="effectData">The effect to apply.</param>
    public void PlayEffect(string effectData)
    {
      // Expects "effectName,targetName", the same format as EffectAnimation.
      string[] entries = effectData.Split(',');
      if (entries.Length == 2)
      {
        GameObject effectTarget = this.FindEffectTarget(entries[1]);
        if (effectTarget != null)
        {
          FxObject obj = Singleton<RootView>.Inst.CurrentView.PlayUIEffect(entries[0], effectTarget);
          if (obj != null)
          {
            if (this.mToastEffects == null)
            {
              this.mToastEffects = new List<FxObject>();
            }

            this.mToastEffects.Add(obj);
          }
        }
      }
    }

    public void PlaySound(string soundURL)
    {
      Singleton<AudioEngine>.Inst.Play(Singleton<AudioEngine>.Inst.GetSoundFromBankName(soundURL, null));
    }

    public void PlayBattleOutcomeStinger(string outcome)
    {
      Singleton<AudioStateMixer>.Inst.PlayMusicStinger(outcome);
    }

    private GameObject FindEffectTarget(string name)
    {
      if (this.mEffectTargets == null)
      {
        return null;
      }

      for (int i = 0; i < this.mEffectTargets.Length; i++)
      {
        // Matches the raw GameObject name, unlike EffectAnimation's non-editor name.
        if (this.mEffectTargets[i] != null && this.mEffectTargets[i].name == name)
        {
          return this.mEffectTargets[i];
        }
      }

      return null;
    }

    public void SetAlpha(float alpha)
    {
      if (this.mToastEffects != null)
      {
        for (int i = 0; i < this.mToastEffects.Count; i++)
        {
          this.mToastEffects[i].Intensity = alpha;
        }
      }
    }

    /// <summary>
    /// URL and object name pair for one effect position on a toast.
    /// </summary>
    [Serializable]
    // Effect location on a toast we want to remember.
    public class EffectLocation : SyviTia
    {
      public string URL;

      public string ObjectName;
    }
  }
}
