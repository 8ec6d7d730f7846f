/*
 * Lays out and pages a vertical list of reward rows inside a toast dialog, with up to three on
 * screen at once. Each Add method instantiates the reward prefab under RewardContainer, configures
 * it and hands it to SortReward, which records it in mRewards, hooks its OnFinished and parks it
 * in a slot. Rows then play one after another, each finished row starting the next. Once three are
 * visible, the next row waits m_WaitBetweenRewardPages seconds, and Update then pages the list by
 * fading the oldest row, sliding the rest up and showing the new one at the bottom.
 */
namespace Game.UIControllers.Toasts
{
  using System;
  using System.Collections.Generic;

  using Lib.Core;
  using Lib.Core.Utils;
  using Lib.Engine.GameData;

  using UnityEngine;

  public class RewardToastController : ToastDialog
  {
    #region Members
    [SerializeField]
    private float m_WaitBetweenRewardPages = 0.5f;

    #region Rewards
    [SerializeField]
    private GameObject RewardPrefab = null;

    [SerializeField]
    private UIWidget RewardContainer = null;

    private float mRewardWaitTimer = 0.0f;
    private int mMaxVisibleRewards = 3;
    private bool mRewardAnimating = false;
    /// <summary>
    /// Index in mRewards of the row now animating, or -1 when no chain is running.
    /// </summary>
    private int mCurrentRewardAnimation = -1;
    /// <summary>
    /// Index of the next row waiting for a page turn, or -1 when none is pending; Update only
    /// counts down while this is set.
    /// </summary>
    private int mNextRewardAnimation = -1;
    [SerializeField]
    private int RewardPadding = 10;
    private List<ToastReward> mRewards = null;
    private List<int> mRewardPositions = null;
    private Queue<ToastReward> mVisibleRewards = null;
    private bool mAnimationReady = false;
    #endregion
    #endregion


    #region Properties
    public bool AnimationReady
    {
      set
      {
        this.mAnimationReady = value;
        if (this.mAnimationReady)
        {
          this.PlayRewards();
        }
      }
    }
    #endregion

    protected override void Update()
    {
      base.Update();
      // Paging runs only in the Running state, so the wait timer is frozen during the start delay
      // and the removal fade.
      if (this.mState == ToastState.Running && this.mNextRewardAnimation != -1)
      {
        // We are waiting to add the next reward.
        this.mRewardWaitTimer -= Time.deltaTime;
        if (this.mRewardWaitTimer <= 0)
        {
          this.PlayNextPendingReward();
        }
      }
    }

    private void InitRewards()
    {
      if (this.mRewards == null)
      {
        this.mRewards = new List<ToastReward>();
      }

      if (this.mVisibleRewards == null)
      {
        this.mVisibleRewards = new Queue<ToastReward>();
      }
    }

    /// <summary>
    /// Plays the currently pending reward animations.
    /// </summary>
    protected void PlayRewards()
    {
      // Plays the row after mCurrentRewardAnimation, which is row 0 when no chain has started;
      // rows added before the dialog was ready were parked without playing, so this is what starts
      // them.
      if (this.mRewards != null && this.mRewards.Count > 0)
      {
        this.mCurrentRewardAnimation++;
        this.mRewardAnimating = true;
        this.mRewards[this.mCurrentRewardAnimation].Play();
        this.mVisibleRewards.Enqueue(this.mRewards[this.mCurrentRewardAnimation]);
      }
    }

    /// <summary>
    /// Adds the reward to the list and determines if it should be shown now.
    /// </summary>
    /// <param name="toastReward"></param>
    private void SortReward(ToastReward toastReward)
    {
      this.InitRewards();

      this.mRewards.Add(toastReward);
      toastReward.OnFinished += this.OnToastRewardFinished;
      // The slot is the row's position in the full list, so a fourth reward is first placed below
      // the three visible rows until paging moves it.
      this.SetRewardPosition(toastReward, this.mRewards.Count, false);

      // Determine if this animation should be seen now.
      if (this.mCurrentRewardAnimation == -1 && this.mAnimationReady && !mRewardAnimating)
      {
        // Only an idle, ready dialog decides here; a row added while a chain runs is left to that
        // chain, which reads mRewards.Count each time it advances.
        if (this.mVisibleRewards.Count < this.mMaxVisibleRewards)
        {
          this.mCurrentRewardAnimation = this.mRewards.Count - 1;
          this.mRewardAnimating = true;
          toastReward.Play();
          this.mVisibleRewards.Enqueue(toastReward);
        }
        else if (this.mNextRewardAnimation == -1)
        {
          this.mRewardWaitTimer = this.m_WaitBetweenRewardPages;
          this.mNextRewardAnimation = this.mRewards.Count - 1;
        }
      }
    }

    private void SetRewardPosition(ToastReward toastReward, int order, bool tween)
    {
      Vector3 hiddenPosition = toastReward.transform.localPosition;
      // Example: a container 400 wide and a row 200 wide give x = 200 - 100 = 100. The z
      // coordinate is kept from the current local position.
      hiddenPosition.x = 0 + this.RewardContainer.width / 2 - toastReward.Widget.width / 2;
      // Slots grow downwards: with rows 60 high and padding 10, slot 1 is at y = -60, slot 2 at
      // -120 - 10 = -130 and slot 3 at -180 - 20 = -200.
      hiddenPosition.y = 0 - (toastReward.Widget.height * order) - (this.RewardPadding * (order - 1));
      if (tween)
      {
        toastReward.MoveItemTo(hiddenPosition);
      }
      else
      {
        toastReward.transform.localPosition = hiddenPosition;
      }
    }

    /// <summary>
    /// Gets called when a reward has finished its animation.
    /// </summary>
    /// <param name="reward"></param>
    private void OnToastRewardFinished(ToastReward reward)
    {
      reward.OnFinished -= this.OnToastRewardFinished;

      // Only the reward currently animating advances the chain.
      if (this.mCurrentRewardAnimation < 0 || this.mRewards[this.mCurrentRewardAnimation] != reward)
      {
        return;
      }

      this.mCurrentRewardAnimation++;
      if (this.mCurrentRewardAnimation < this.mRewards.Count)
      {
        if (this.mVisibleRewards.Count < this.mMaxVisibleRewards)
        {
          this.mRewardAnimating = true;
          this.mRewards[this.mCurrentRewardAnimation].Play();
          this.mVisibleRewards.Enqueue(this.mRewards[this.mCurrentRewardAnimation]);
        }
        else
        {
          // The screen is full, so this row waits for the timer in Update and a page turn instead
          // of playing now.
          this.mRewardWaitTimer = this.m_WaitBetweenRewardPages;
          this.mNextRewardAnimation = this.mCurrentRewardAnimation;
        }
      }
      else
      {
        // Past the last row the chain ends, and the index returns to -1 so the next SortReward can
        // start a row directly.
        this.mCurrentRewardAnimation = -1;
        this.mRewardAnimating = false;
      }
    }

    private void PlayNextPendingReward()
    {
      if (this.mVisibleRewards == null)
      {
        return;
      }

      if (this.mVisibleRewards.Count > 0)
      {
        // Slide off this one.
        ToastReward tr = this.mVisibleRewards.Dequeue();
        // The oldest row fades out and destroys itself when its alpha tween finishes.
        tr.FadeAndRemoveItem();
      }

      // Move them up
      int i = 1;
      // Remaining rows tween up to slots 1, 2 and so on; with three visible, the two survivors
      // move to slots 1 and 2 and i ends at 3 for the new row.
      foreach (ToastReward reward in this.mVisibleRewards)
      {
        this.SetRewardPosition(reward, i++, true);
      }

      // Show new one
      mRewardAnimating = true;
      this.mCurrentRewardAnimation = this.mNextRewardAnimation;
      this.SetRewardPosition(this.mRewards[this.mNextRewardAnimation], i, false);
      this.mRewards[this.mNextRewardAnimation].Play();
      this.mVisibleRewards.Enqueue(this.mRewards[this.mNextRewardAnimation]);

      // Further rows keep paging one per wait interval; after the last one the pending index
      // returns to -1 and Update stops counting.
      this.mNextRewardAnimation++;
      if (this.mNextRewardAnimation < this.mRewards.Count)
      {
        this.mRewardWaitTimer = this.m_WaitBetweenRewardPages;
      }
      else
      {
        this.mNextRewardAnimation = -1;
      }
    }

    public void AddMedalsReward(int numMedals)
    {
      // Zero changes are not shown; the sign picks the positive flag and prefix, and the count is
      // shown unsigned, so -5 becomes "-" and "5".
      if (numMedals == 0)
      {
        return;
      }

      ToastReward tr = NGUITools.AddChild(this.RewardContainer.gameObject, this.RewardPrefab).GetComponent<ToastReward>();

      if (tr != null)
      {
        tr.SetRewardType(ToastReward.RewardType.Medals, numMedals > 0, numMedals > 0 ? "+" : "-", Math.Abs(numMedals).ToString());
        this.SortReward(tr);
      }
    }

    public void AddBlueprintReward(string item, int number, global::Game.Controllers.Base.BlueprintController controller)
    {
      // Without a live blueprint controller the item is shown as a generic object reward, and only
      // for a non-empty item and a positive count.
      if (controller == null || controller.IsDisposed)
      {
        if (!string.IsNullOrEmpty(item) && number > 0)
        {
          this.AddGenericTypeReward(item, number);
        }

        return;
      }

      string officerName;
      int officerLevel;
      // A row is only added when the context has a non-empty "type.name" and a "type.level";
      // otherwise the method adds nothing.
      if (controller.CurrentContext.TryGetValue("type.name", out officerName)
        && !string.IsNullOrEmpty(officerName)
        && controller.CurrentContext.TryGetValue("type.level", out officerLevel))
      {
        string blueprintPath = StringUtil.EmptyStringBuilder.Append("/")
          .Append(controller.FullContextStr)
          .Append(".type")
          .ToString();

        string rarity = controller.CurrentContext.GetValueOrElse("type.rarityType.color", "#FFFFFF");
        string officerLevelStr = StringUtil.AddFontColour(StringUtil.FormatRomanNumeralStr(officerLevel.ToString()), rarity);

        ToastReward tr = NGUITools.AddChild(this.RewardContainer.gameObject, this.RewardPrefab).GetComponent<ToastReward>();
        tr.SetPath(blueprintPath);

        string itemType = controller.CurrentContext.GetValueOrElse("type.completedItem.type", string.Empty);
        string itemTag = controller.CurrentContext.GetValueOrElse("type.completedItem.tag", string.Empty);
        bool isFormation = itemTag == "Formation";

        // The completed variant is chosen when NumberOfPieces reaches Pieces.Length - 1, so with 5
        // pieces a count of 4 already qualifies.
        if (controller.NumberOfPieces >= controller.Pieces.Length - 1)
        {
          // Formation items show a formation map in its "equipped" style instead of an icon; the
          // partial branch below uses the "blueprint" style or "iconbp.png".
          if (isFormation)
          {
            tr.InitFormationMap(itemType, "equipped");
          }
          else
          {
            tr.LoadComponentTexture(blueprintPath, "icon.png");
          }

          tr.SetRewardType(ToastReward.RewardType.Blueprint_Complete, true, officerName, officerLevelStr);
          this.SortReward(tr);
        }
        else
        {
          if (isFormation)
          {
            tr.InitFormationMap(itemType, "blueprint");
          }
          else
          {
            tr.LoadComponentTexture(blueprintPath, "iconbp.png");
          }

          tr.SetRewardType(ToastReward.RewardType.Blueprints, true, officerName, officerLevelStr);
          this.SortReward(tr);
        }
      }
    }

    public void AddEventPointsReward(int number, string eventId)
    {
      if (number == 0 || string.IsNullOrEmpty(eventId))
      {
        return;
      }

      ToastReward tr = NGUITools.AddChild(this.RewardContainer.gameObject, this.RewardPrefab).GetComponent<ToastReward>();

      if (tr != null)
      {
        global::Game.Controllers.Base.DestroyCargoEventController controller = global::Game.Controllers.Base.DestroyCargoEventController.GetControllerForId(eventId);

        // The icon location and points name come from the event's currency data; with no
        // controller for the id, the row is never added to the list, so it never plays.
        if (controller != null)
        {
          string pointsIconPath = controller.CurrentContext.Process("[currencyData.pointsIconRootPath]");
          string pointsIcon = controller.CurrentContext.Process("[currencyData.pointsIcon]");

          tr.LoadComponentTexture(pointsIconPath, pointsIcon, true);
          tr.SetRewardType(ToastReward.RewardType.EventPoints, true, StringUtil.FormatNumberPlacesStr(number.ToString()), controller.CurrentContext.Process("[currencyData.pointsName]"));
          this.SortReward(tr);
        }
      }
    }

    public void AddGenericTypeReward(string type, int quantity)
    {
      string path = "/objects." + type;

      // Extra casting needed to handle case of channels not existing in the context.
      Context ctxt = Context.Root.Exists(path) as Context;

      if (ctxt != null)
      {
        string descriptionPath = ctxt.GetValueOrElse("nameAndLevel", string.Empty);
        string descriptionIcon = ctxt.GetValueOrElse("invCategoryData.instanceIconFile", "icon.png");

        // Types with no "nameAndLevel" entry are skipped; the entry is itself processed as a
        // template against the object's context.
        if (!string.IsNullOrEmpty(descriptionPath))
        {
          ToastReward reward = this.AddGenericReward("+", quantity, ctxt.Process(descriptionPath), descriptionIcon, ctxt.GetValueOrElse("finalItemType.rootPath", string.Empty));
          if (reward != null)
          {
            // These paths are set after SortReward has already placed the row, and point the row
            // and its rarity display at the object's context.
            reward.SetPath(path);
            reward.SetRarityPath(path + ".finalItemType");
          }
        }
      }
    }

    public ToastReward AddGenericReward(string sign, int num, string name, string icon, string imageRootPath = "", string contextPath = "")
    {
      ToastReward tr = NGUITools.AddChild(this.RewardContainer.gameObject, this.RewardPrefab).GetComponent<ToastReward>();
      if (tr != null)
      {
        if (!string.IsNullOrEmpty(contextPath))
        {
          tr.SetPath(contextPath);
        }

        tr.LoadComponentTexture(imageRootPath, icon, true);
        // The arguments land in the scratch context as s0 = sign, s1 = formatted number and s2 =
        // name for the row's text template.
        tr.SetRewardType(ToastReward.RewardType.GenericTextureReward, true, sign, StringUtil.FormatNumberPlacesStr(num.ToString()), name);
        this.SortReward(tr);

        return tr;
      }

      return null;
    }

    public ToastReward AddTextReward(string text, string icon, string path = "")
    {
      ToastReward tr = NGUITools.AddChild(this.RewardContainer.gameObject, this.RewardPrefab).GetComponent<ToastReward>();
      if (tr != null)
      {
        tr.SetRewardType(ToastReward.RewardType.TextReward, true, text);

        this.SortReward(tr);

        return tr;
      }

      return null;
    }
  }
}
