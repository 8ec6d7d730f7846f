/*
 * Represents one reward row in a reward toast, kept hidden from creation until Play is called.
 * SetRewardType fills the label and sprite from an inspector table of per-type templates, while
 * InitFormationMap and LoadComponentTexture switch the icon area between sprite, formation map and
 * texture. Play restarts the row's animation and a countdown in Update that raises OnFinished
 * once. FadeAndRemoveItem and MoveItemTo tween the row out or to a new slot.
 */
namespace Game.UIControllers.Toasts
{
  using System;

  using Lib.Core;
  using Lib.Core.Components;
  using Lib.Core.Utils;
  using Lib.Engine.Audio;
  using Lib.Engine.Components;
  using Lib.Engine.GameData;
  using global::Game.UIControllers.FleetFormation.Components;

  using UnityEngine;

  public class ToastReward : TaldevexBehaviour
  {
    [SerializeField]
    private ContextPathComponent m_Path;
    [SerializeField]
    private ContextPathComponent m_RarityPath;

    [Serializable]
    public enum RewardType
    {
      Medals,
      Blueprints,
      Blueprint_Complete,
      EventPoints,
      GenericTextureReward,
      TextReward
    }

    /// <summary>
    /// Table entry: the reward type it applies to, the sprite name to show and a label template
    /// processed against the scratch context.
    /// </summary>
    [Serializable]
    public struct Reward
    {
      public RewardType rewardType;
      public string rewardSprite;
      public string rewardString;
    }

    [SerializeField]
    private Reward[] mRewards;

    [SerializeField]
    private UILabel mLabel;

    [SerializeField]
    private UISprite mSprite;

    [SerializeField]
    private UITextureComponent mTexture;

    [SerializeField]
    private ContextPathComponent mTexturePath;

    [SerializeField]
    private FormationPositionMap mFormationMap;

    /// <summary>
    /// Seconds from Play until OnFinished is raised, counted separately from the Animator clip.
    /// </summary>
    [SerializeField]
    private float mAnimationTime = 1.0f;

    [SerializeField]
    private Animator mAnimation;

    [SerializeField]
    private TweenAlpha m_TweenAlpha = null;

    [SerializeField]
    private TweenPosition m_TweenPosition = null;

    private bool mAnimationDone = false;

    private float mAnimationCount = 0.0f;

    private RewardType mRewardType;

    public event Action<ToastReward> OnFinished;

    private UIWidget mWidget = null;
    public UIWidget Widget
    {
      get
      {
        if (this.mWidget == null)
        {
          this.mWidget = this.gameObject.GetComponent<UIWidget>();
        }

        return this.mWidget;
      }
    }

    /// <summary>
    /// Gets called when the object has started.
    /// </summary>
    protected virtual void Awake()
    {
      // Everything starts hidden and Update is off, so nothing shows or counts down before Play.
      this.gameObject.SetActive(false);
      this.enabled = false;
      this.mAnimation.enabled = false;
      this.mTexture.gameObject.SetActive(false);
    }

    /// <summary>
    /// Gets called every frame.
    /// </summary>
    protected virtual void Update()
    {
      // animation is finished.
      if (!this.mAnimationDone)
      {
        // The count is checked before subtracting, so OnFinished fires on the first frame after it
        // reaches zero, roughly one second after Play at the default, and mAnimationDone stops it
        // firing again.
        if (this.mAnimationCount <= 0)
        {
          this.mAnimationDone = true;
          this.OnPlayTweenFinished();
        }
        else
        {
          this.mAnimationCount -= Time.deltaTime;
        }
      }
    }

    private void OnPlayTweenFinished()
    {
      if (this.OnFinished != null)
      {
        this.OnFinished(this);
      }
    }

    /// <summary>
    /// Begins the animation sequence.
    /// </summary>
    [ContextMenu("Play")]
    public void Play()
    {
      // Reset Tween
      this.mAnimationDone = false;

      this.gameObject.SetActive(true);
      this.mAnimationCount = this.mAnimationTime;
      this.mAnimation.enabled = true;
      this.enabled = true;
      // Restarts the "RewardAnimation" state on layer 0 from its start, so replaying a row begins
      // again from the first frame.
      this.mAnimation.Play("RewardAnimation", 0, 0);

      Singleton<AudioEngine>.Inst.Play(Singleton<AudioEngine>.Inst.GetSoundFromBankName("uibattleresultreward", null));
    }

    /// <summary>
    /// Tells the toast what type of reward to display.
    /// </summary>
    /// <param name="type"></param>
    /// <param name="args"></param>
    public void SetRewardType(RewardType type, bool positive, params string[] args)
    {
      this.mRewardType = type;

      for (int i = 0; i < args.Length; ++i)
      {
        // Arguments are stored as s0, s1 and so on in the shared scratch context; keys beyond
        // args.Length keep whatever an earlier call wrote.
        Context.Scratch["s" + i] = args[i];
      }

      // The first table entry with the matching type wins; with no match, the label and sprite
      // keep their previous values.
      for (int i = 0; i < this.mRewards.Length; ++i)
      {
        if (this.mRewards[i].rewardType == this.mRewardType)
        {
          this.mLabel.text = Context.Scratch.Process(this.mRewards[i].rewardString);
          this.mSprite.spriteName = this.mRewards[i].rewardSprite;
          break;
        }
      }
    }

    public void InitFormationMap(string formationType, string iconType)
    {
      if (this.mFormationMap != null)
      {
        this.mSprite.gameObject.SetActive(false);
        this.mFormationMap.gameObject.SetActive(true);
        this.mFormationMap.Init(formationType, iconType, false);
      }
    }

    public void SetPath(string path)
    {
      this.m_Path.Path = path;
    }

    public void SetRarityPath(string path)
    {
      this.m_RarityPath.Path = path;
    }

    public void LoadComponentTexture(string path, string name, bool isAbsolutePath = false)
    {
      if (this.mFormationMap != null)
      {
        this.mFormationMap.gameObject.SetActive(false);
      }
      this.mSprite.gameObject.SetActive(false);
      this.mTexture.gameObject.SetActive(true);

      // Absolute paths set the texture's root path directly; otherwise the path goes through the
      // texture path component.
      if (isAbsolutePath)
      {
        this.mTexture.SetRootPath(path);
      }
      else
      {
        this.mTexturePath.Path = path;
      }

      this.mTexture.SetImageName(name);
    }

    /// <summary>
    /// Fade this reward item away and destroy
    /// </summary>
    public void FadeAndRemoveItem()
    {
      if (this.m_TweenAlpha != null)
      {
        this.m_TweenAlpha.SetStartToCurrentValue();
        this.m_TweenAlpha.to = 0;
        this.m_TweenAlpha.enabled = true;
        // The callback is found by method name, so renaming OnFadeRemove stops the removal;
        // without a TweenAlpha the row is neither faded nor destroyed.
        m_TweenAlpha.onFinished.Add(new EventDelegate(this, "OnFadeRemove"));
      }
    }

    private void OnFadeRemove()
    {
      GameObject.Destroy(this.gameObject);
    }

    /// <summary>
    /// Moves the item to a new position in the multi page list.
    /// </summary>
    /// <param name="pos"></param>
    public void MoveItemTo(Vector3 pos)
    {
      if (this.m_TweenPosition != null)
      {
        this.m_TweenPosition.SetStartToCurrentValue();
        this.m_TweenPosition.to = pos;
        // Resetting after moving the start point lets a tween that is mid-play restart from the
        // row's current position.
        this.m_TweenPosition.ResetToBeginning();
        this.m_TweenPosition.enabled = true;
        this.m_TweenPosition.PlayForward();
      }
      else
      {
        this.transform.localPosition = pos;
      }
    }
  }
}
