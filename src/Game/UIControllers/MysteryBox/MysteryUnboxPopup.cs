/*
 * Runs the dialog that reveals a box's contents one item at a time. Init hooks the controller
 * events and requests box data, and Update leaves the Wait state after m_WaitTime. The bar effect
 * then plays, and once box data is present the box appears in UnboxReady. A tap or back press
 * starts Unboxing, where OnNextItem steps through the items, moved on by a timeout or a
 * fade-complete event. After the last item the box is either claimed automatically or a sorted
 * readout table fades in; combat or disposal of the controller closes the dialog.
 */
using Game.Controllers.Base;
using Game.Entity;
using Game.UIController.MysteryBox;
using Game.UIControllers.Common.MultiStateButton;
using Game.UIControllers.Toasts;
using Game.Utils;

using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Analytics;
using Lib.Engine.Audio;
using Lib.Engine.Components;
using Lib.Engine.Components.GUI;
using Lib.Engine.Event;
using Lib.Engine.Graphics.Fx;
using Lib.Engine.UIManagement;

using System.Collections.Generic;

using UnityEngine;

namespace Game.UIControllers.MysteryBox
{
	public class MysteryUnboxPopup : DialogController
	{
		/// <summary>
		/// Inspector-set slot; when the box opens, the first NumItems entries are made visible.
		/// </summary>
		[System.Serializable]
		public struct DisplayItem
		{
			public int Id;
			public UITexture TexturePath;
		}

		/// <summary>
		/// Size rule that AdjustItemSize matches against an item's inventory category or type tag.
		/// OptionalBacking is an index into m_AnimatedItemBackings, and an index outside that array
		/// shows no backing.
		/// </summary>
		[System.Serializable]
		public struct CustomItemSize
		{
			public string Tag;
			public int ItemSize;
			public bool Outline;
			public int OptionalBacking;
		}

		// Types

		private enum UnboxState
		{
			/// <summary>
			/// The update loop, the input handlers and the open-event handler all branch on these
			/// states.
			/// </summary>
			Init,
			Wait,
			WaitComplete,
			UnboxReady,
			Unboxing,
			UnboxOver,
			Readout,
		}

		// Fields

		[SerializeField]
		private float m_WaitTime = 1f;
		[SerializeField]
		private string m_BarAnimationUrl = "fxsystem/hud/toast_levelup_01";
		[SerializeField]
		private GameObject m_BarAnimationAnchor;
		[SerializeField]
		private UIWidget m_DialogContents;
		[SerializeField]
		private TweenAlpha m_ContentsAlphaTween;
		[SerializeField]
		private GameObject m_BoxContainer;
		[SerializeField]
		private GameObject m_BoxOutlineContainer;
		[SerializeField]
		private MysteryUnboxPopup.DisplayItem[] m_Items;
		[SerializeField]
		private Animator m_BoxAnimation;
		[SerializeField]
		private RarityAnimation m_ItemAnimation;
		/// <summary>
		/// Seconds before an item advances by itself when nothing else has moved it on.
		/// </summary>
		[SerializeField]
		private float m_AnimationTimeout = 5f;
		[SerializeField]
		private CustomItemSize[] m_CustomItemSizes;
		/// <summary>
		/// Width and height used when no custom rule matches; the outline is shown and no backing
		/// is shown.
		/// </summary>
		[SerializeField]
		private int m_DefaultSize = 150;
		[SerializeField]
		private ContextPathComponent m_AnimatedItemPath;
		[SerializeField]
		private UITexture m_AnimatedItem;
		[SerializeField]
		private UITexture[] m_AnimatedItemOutline;
		[SerializeField]
		private UISprite[] m_AnimatedItemBackings;
		[SerializeField]
		private DynamicTaldevexTableComponent m_TaldevexTableComponent;
		private MysteryBoxController mController;
		private bool mBoxOpen;
		private List<int> mItemPositions;
		private float mTimeOpen;
		private string mOpenFromLocation = string.Empty;
		/// <summary>
		/// Index of the item being revealed; it starts at -1 so that the first OnNextItem call
		/// moves it to 0.
		/// </summary>
		private int mCurrentItem;
		/// <summary>
		/// Item count captured when the box is pressed; both the reveal loop and the readout list
		/// use it.
		/// </summary>
		private int mNumItems;
		private float mCurrentWaitTime;
		private FxObject mBarBGEffectObject;
		/// <summary>
		/// Intensity of the bar effect, lowered by 0.1 each frame in UnboxOver; from 1 it reaches
		/// zero after roughly ten frames, and then the state becomes Readout.
		/// </summary>
		private float mEffectAlpha = 1f;
		private UnboxState mUnboxState;
		/// <summary>
		/// Pending auto-advance for the current item; it is cancelled before every new
		/// registration, so at most one is pending at a time.
		/// </summary>
		private ScheduledCall mNextItemWaitSchedule;

		// Properties

		private UnboxState CurrentUnboxState
		{
			// Write-only; reads go through mUnboxState directly.
			set
			{
				mUnboxState = value;
			}
		}

		// Methods

		protected override void Awake()
		{
			// Opening during combat closes at once and skips both the setup below and base.Awake.
			if (Singleton<RootView>.Inst.BaseInCombat)
			{
				Close();
				return;
			}
			CurrentUnboxState = UnboxState.Init;
			mTimeOpen = Time.time;
			m_DialogContents.alpha = 0f;
			m_DialogContents.gameObject.SetActive(false);
			m_AnimatedItemPath.gameObject.SetActive(false);
			m_BoxContainer.SetActive(false);
			m_BoxOutlineContainer.SetActive(false);
			// -1 means every slot in m_Items.
			SetItemVisibility(-1, false);
			base.Awake();
		}

		protected override void OnTaldevexDestroy()
		{
			// Cancel the timeout first so that it cannot call OnNextItem after the controller
			// reference is cleared below.
			Singleton<Scheduler>.Inst.SafeUnregisterAndDispose(ref mNextItemWaitSchedule);
			// This must run before mController is set to null, because deregistration returns
			// early when the controller is null.
			DeregisterControllerEvents();
			mController = null;
			if (m_ItemAnimation != null)
			{
				m_ItemAnimation.Dispose();
				m_ItemAnimation = null;
			}
			DisposeEffect();
			base.OnTaldevexDestroy();
		}

		protected virtual void Update()
		{
			if (mUnboxState == UnboxState.UnboxOver)
			{
				mEffectAlpha -= 0.1f;
				SetEffectAlpha(mEffectAlpha);
				if (mEffectAlpha <= 0)
				{
					CurrentUnboxState = UnboxState.Readout;
				}
			}
			else if (mUnboxState == UnboxState.Wait)
			{
				// Frame time accumulates here; with the default 1-second wait, WaitTimeComplete
				// runs on the first frame the total passes 1.
				mCurrentWaitTime += Time.deltaTime;
				if (mCurrentWaitTime > m_WaitTime)
				{
					WaitTimeComplete();
				}
			}
		}

		public override void OnGainFocus()
		{
			// Only in UnboxReady is the box effect hidden on focus loss and restored on focus
			// gain.
			if (mUnboxState == UnboxState.UnboxReady)
			{
				var effectAnimation = m_BoxAnimation.GetComponent<EffectAnimation>();
				if (effectAnimation != null)
				{
					effectAnimation.SetAlpha(1f);
				}
			}
			base.OnGainFocus();
		}

		public override void OnLoseFocus()
		{
			if (mUnboxState == UnboxState.UnboxReady)
			{
				var effectAnimation = m_BoxAnimation.GetComponent<EffectAnimation>();
				if (effectAnimation != null)
				{
					effectAnimation.SetAlpha(0f);
				}
			}
			base.OnLoseFocus();
		}

		public void Init(MysteryBoxController controller, string sourceDialog)
		{
			if (Singleton<RootView>.Inst.BaseInCombat)
			{
				Close();
				return;
			}
			mOpenFromLocation = sourceDialog;
			mController = controller;

			// A missing or already disposed controller closes the dialog through the same path as
			// a later disposal.
			if (mController == null || mController.IsDisposed)
			{
				HandleOnMysteryBoxDisposed();
				return;
			}
			RegisterControllerEvents();
			// Data is requested only if it is not already held; either way, the open event or
			// WaitTimeComplete picks it up.
			if (!mController.HaveBoxData)
			{
				mController.RequestOpen();
			}
			// Entering Wait starts the timer in Update, and open events arriving during Wait are
			// ignored until the timer ends.
			CurrentUnboxState = UnboxState.Wait;
			Singleton<AnalyticsService>.Inst.LogUI("strongbox_unbox_display", new Dictionary<string, object>() { {"id", mController.Id }, {"type", mController.CurrentContext.GetValueOrElse("type", string.Empty) }, {"opened_from", mOpenFromLocation } });
		}

		private void WaitTimeComplete()
		{
			// The state leaves Wait before the check so that HandleOnMysteryBoxOpened is not
			// rejected; if data is still pending, the later open event shows the box.
			CurrentUnboxState = UnboxState.WaitComplete;
			PlayBarEffect();

			if (mController.HaveBoxData)
			{
				HandleOnMysteryBoxOpened();
			}
		}

		private void RegisterControllerEvents()
		{
			// Removing the handlers first keeps them from being attached twice if registration
			// repeats.
			DeregisterControllerEvents();
			mController.OnMysteryBoxOpened += HandleOnMysteryBoxOpened;
			mController.OnDisposed += HandleOnMysteryBoxDisposed;
			m_ItemAnimation.OnFadeComplete += OnAnimationFadeoutComplete;
			Singleton<RootView>.Inst.OnBaseCombatStateChanged += ResolveOnBaseCombatStateChanged;
			gameObject.SetContext(mController.FullContextStr);
		}

		private void DeregisterControllerEvents()
		{
			if (mController == null)
			{
				return;
			}
			mController.OnMysteryBoxOpened -= HandleOnMysteryBoxOpened;
			mController.OnDisposed -= HandleOnMysteryBoxDisposed;
			m_ItemAnimation.OnFadeComplete -= OnAnimationFadeoutComplete;
			Singleton<RootView>.Inst.OnBaseCombatStateChanged -= ResolveOnBaseCombatStateChanged;
		}

		private void ResolveOnBaseCombatStateChanged(bool baseInCombat)
		{
			if (baseInCombat)
			{
				Close();
			}
		}

		private void SetItemVisibility(int numItems, bool visibility)
		{
			// -1 or a count above the slot count clamps to all slots; for example, 7 items with 5
			// slots shows 5, and 0 shows none.
			if (numItems == -1 || numItems > m_Items.Length)
			{
				numItems = m_Items.Length;
			}
			for (int i = 0; i < numItems; i++)
			{
				m_Items[i].TexturePath.gameObject.SetActive(visibility);
			}
		}

		private void HandleOnMysteryBoxOpened()
		{
			// Ignored during Wait because WaitTimeComplete calls this again once the timer ends.
			if (mUnboxState == UnboxState.Wait)
			{
				return;
			}
			// mBoxOpen makes the box setup run only once, even if the open event repeats.
			if (!mBoxOpen)
			{
				CurrentUnboxState = UnboxState.UnboxReady;
				mBoxOpen = true;
				m_BoxContainer.SetActive(true);
				m_BoxOutlineContainer.SetActive(true);
				// An empty category skips the overrides, so the box effect depends only on the
				// box's rarity; a missing rarity (-1) selects the default effect.
				m_BoxAnimation.GetComponent<RarityAnimation>().SetEffect(string.Empty, mController.CurrentContext.GetValueOrElse("type.rarity", -1));
				m_BoxAnimation.SetTrigger("MysteryBoxSpawn");
				// The contents are activated at zero alpha; they stay invisible until the readout
				// tween fades them in.
				m_DialogContents.alpha = 0f;
				m_DialogContents.gameObject.SetActive(true);
				SetItemVisibility(mController.NumItems, true);
				mController.UpdateItemQuantities();
			}
		}

		private void HandleOnMysteryBoxDisposed()
		{
			Close();
		}

		public override void BackButtonClose()
		{
			// Back behaves like a tap in UnboxReady and Unboxing, closes only in Readout, and does
			// nothing in every other state.
			switch (mUnboxState)
			{
				case UnboxState.Readout:
				{
					if (mController != null)
					{
						// Marking the box as displayed and raising the store popup happen before
						// the dialog closes.
						mController.Displayed = true;
					}
					SpawnStorePopup();
					base.BackButtonClose();
					break;
				}

				case UnboxState.UnboxReady:
				{
					OnMysteryBoxPressed();
					break;
				}

				case UnboxState.Unboxing:
				{
					OnNextItem();
					break;
				}
			}
		}

		/// <summary>
		/// Same advance behaviour as the back button, except that a background tap never closes the
		/// dialog.
		/// </summary>
		public void OnBackgroundPressed()
		{
			switch (mUnboxState)
			{
				case UnboxState.UnboxReady:
				{
					OnMysteryBoxPressed();
					break;
				}

				case UnboxState.Unboxing:
				{
					OnNextItem();
					break;
				}
			}
		}

		public void OnMysteryBoxPressed()
		{
			m_BoxContainer.SetActive(false);
			m_BoxOutlineContainer.SetActive(false);
			mCurrentItem = -1;
			// The count is fixed here, so the reveal loop does not follow later changes on the
			// controller.
			mNumItems = mController.NumItems;
			CurrentUnboxState = UnboxState.Unboxing;
			OnNextItem();
		}

		public void OnMysteryBoxRefund()
		{
			Singleton<GameEventManager>.Inst.AddPopupDialog("MysteryRefundConfirm", "/dialog.messagebox.mysteryBoxRefund", Call<GameObject>.Make(OnMysteryRefundConfirm), mController.FullContextStr, string.Empty, "UIAssets/Prefabs/UI/Popups/GenericPopupDialog.prefab", RootView.LAYER_WARNING_DIALOGS, 0);
		}

		private void OnMysteryRefundConfirm(GameObject obj)
		{
			// The popup reports the pressed button's object; only the one named "yes" confirms the
			// refund.
			if (obj.name == "yes")
			{
				mController.RequestRefund();
				SoundInitParams init = Singleton<AudioEngine>.Inst.GetSoundFromBankName("strongboxrefund");
				if (init != null)
				{
					Singleton<AudioEngine>.Inst.Play(init);
				}
			}
		}

		public void OnMysteryBoxClaim()
		{
			Singleton<AnalyticsService>.Inst.LogUI("strongbox_claim", new Dictionary<string, object>()
			{
				{"id", mController.Id},
				{"type", mController.CurrentContext.GetValueOrElse("type", string.Empty)},
				{"opened_from", mOpenFromLocation},
				{"time_open", Time.time - mTimeOpen }
			});
			mController.RequestClaim(null);
			SoundInitParams init = Singleton<AudioEngine>.Inst.GetSoundFromBankName("strongboxclaim");
			if (init != null)
			{
				Singleton<AudioEngine>.Inst.Play(init);
			}
		}

		public void OnNextItem()
		{
			// Every advance, whether from a tap or a timeout, cancels the pending timeout first.
			// With 3 items, successive calls reveal indexes 0, 1 and 2, and the fourth call
			// finishes.
			Singleton<Scheduler>.Inst.SafeUnregisterAndDispose(ref mNextItemWaitSchedule);
			mCurrentItem++;
			if (mCurrentItem >= mNumItems)
			{
				OnAllItemsAnimated();
				return;
			}

			// Item 0 has no earlier effects to clear.
			if (mCurrentItem != 0)
			{
				m_ItemAnimation.ClearEffects(true);
			}
			PlayNextAnimation();
		}

		private void OnAnimationFadeoutComplete()
		{
			// Plays the current index again and rearms its timeout; mCurrentItem is not advanced
			// here.
			PlayNextAnimation();
		}

		private void PlayNextAnimation()
		{
			// Points the animated item at this entry of the box context, for example "contents.2".
			m_AnimatedItemPath.Path = "contents." + mCurrentItem;
			m_AnimatedItemPath.gameObject.SetActive(true);
			AdjustItemSize();

			// For item 2 this reads "contents.2.completedItem.rarity"; the defaults -1 and empty
			// make SetEffect fall back to its default choices.
			int rarity = mController.CurrentContext.GetValueOrElse(StringUtil.EmptyStringBuilder.Append("contents.").Append(mCurrentItem).Append(".completedItem.rarity").ToString(), -1);
			string resultId = mController.CurrentContext.GetValueOrElse(StringUtil.EmptyStringBuilder.Append("contents.").Append(mCurrentItem).Append(".completedItem.invCategory").ToString(), string.Empty);
			m_ItemAnimation.SetEffect(resultId, rarity);
			m_ItemAnimation.PlayAnimation();

			// Rearm the auto-advance so the reveal continues even if nothing else moves it on.
			Singleton<Scheduler>.Inst.SafeUnregisterAndDispose(ref mNextItemWaitSchedule);
			mNextItemWaitSchedule = new ScheduledCall(Call.Make(OnNextItemTimeout), m_AnimationTimeout);
			Singleton<Scheduler>.Inst.Register(mNextItemWaitSchedule);
		}

		private void AdjustItemSize()
		{
			// Rules are checked in array order, and within each rule the category is tried before
			// the tag. So the first rule matching either value wins, and an earlier tag match
			// beats a later category match.
			string type = mController.CurrentContext.GetValueOrElse(StringUtil.EmptyStringBuilder.Append("contents.").Append(mCurrentItem).Append(".type.tag").ToString(), string.Empty);
			string invCategory = mController.CurrentContext.GetValueOrElse(StringUtil.EmptyStringBuilder.Append("contents.").Append(mCurrentItem).Append(".type.invCategory").ToString(), string.Empty);
			if (m_CustomItemSizes != null)
			{
				for (int i = 0; i < m_CustomItemSizes.Length; i++)
				{
					if (!string.IsNullOrEmpty(invCategory) && m_CustomItemSizes[i].Tag == invCategory)
					{
						SetItemSize(m_CustomItemSizes[i].ItemSize, m_CustomItemSizes[i].Outline, m_CustomItemSizes[i].OptionalBacking);
						return;
					}
					else if (m_CustomItemSizes[i].Tag == type)
					{
						SetItemSize(m_CustomItemSizes[i].ItemSize, m_CustomItemSizes[i].Outline, m_CustomItemSizes[i].OptionalBacking);
						return;
					}
				}
			}
			SetItemSize(m_DefaultSize, true, -1);
		}

		private void SetItemSize(int size, bool outlineVisible, int backingItem)
		{
			m_AnimatedItem.width = size;
			m_AnimatedItem.height = size;
			// Only the backing at index backingItem is active; -1 hides every backing.
			for (int i = 0; i < m_AnimatedItemBackings.Length; i++)
			{
				if (i == backingItem)
				{
					m_AnimatedItemBackings[i].gameObject.SetActive(true);
				}
				else
				{
					m_AnimatedItemBackings[i].gameObject.SetActive(false);
				}
			}
			if (m_AnimatedItemOutline != null)
			{
				for (int i = 0; i < m_AnimatedItemOutline.Length; i++)
				{
					m_AnimatedItemOutline[i].width = size;
					m_AnimatedItemOutline[i].height = size;
					m_AnimatedItemOutline[i].gameObject.SetActive(outlineVisible);
				}
			}
		}

		private void OnNextItemTimeout()
		{
			OnNextItem();
		}

		private void OnAllItemsAnimated()
		{
			// The box is claimed without a readout only when no refund is flagged and the
			// controller reports that all items can be claimed.
			if (mController.CurrentContext.GetValueOrElse("refund", 0) == 0 && mController.CanClaimAllItems())
			{
				CurrentUnboxState = UnboxState.UnboxOver;
				OnMysteryBoxClaim();
			}
			else
			{
				CurrentUnboxState = UnboxState.UnboxOver;
				// The table rows are item indexes as strings, which the sort below turns into
				// context keys.
				var list = new List<string>(m_Items.Length);
				for (int i = 0; i < mNumItems; i++)
				{
					list.Add(i.ToString());
				}
				// Rows are sorted descending by GameUtils.IsItemAtMax and then descending by
				// type.rarity, because each comparison puts the second context before the first.
				list.Sort((string s1, string s2) =>
					{
					var context1 = mController.CurrentContext.Get("contents." + s1);
					var context2 = mController.CurrentContext.Get("contents." + s2);
					int maxCompare = GameUtils.IsItemAtMax(context2).CompareTo(GameUtils.IsItemAtMax(context1));
					if (maxCompare == 0)
					{
						return context2.GetValueOrElse("type.rarity", 0).CompareTo(context1.GetValueOrElse("type.rarity", 1));
					}
					return maxCompare;
				});
				m_TaldevexTableComponent.AddItems(list, false);
				m_TaldevexTableComponent.OnDataUpdated(false);
				m_AnimatedItemPath.gameObject.SetActive(false);
				m_BoxContainer.SetActive(false);
				m_BoxOutlineContainer.SetActive(false);
				m_DialogContents.gameObject.SetActive(true);
				// This tween fades in the contents that were activated at zero alpha when the box
				// opened.
				m_ContentsAlphaTween.PlayForward();
				m_ItemAnimation.Dispose();
			}
		}

		private void PlayBarEffect()
		{
			var item = Singleton<RootView>.Inst.CurrentView.PlayUIEffect(m_BarAnimationUrl, m_BarAnimationAnchor);
			if (item != null)
			{
				// Only a spawned effect is kept, so SetEffectAlpha and DisposeEffect do nothing
				// when none was created.
				mBarBGEffectObject = item;
			}
			// Audio
			SoundInitParams init = Singleton<AudioEngine>.Inst.GetSoundFromBankName("strongboxappears");
			if (init != null)
			{
				Singleton<AudioEngine>.Inst.Play(init);
			}
		}

		public void SetEffectAlpha(float alpha)
		{
			if (mBarBGEffectObject != null)
			{
				mBarBGEffectObject.Intensity = alpha;
			}
		}

		private void DisposeEffect()
		{
			if (mBarBGEffectObject != null)
			{
				// A zero lifetime ends the bar effect, and dropping the reference makes later
				// alpha changes do nothing.
				mBarBGEffectObject.TimeToLive = 0f;
				mBarBGEffectObject = null;
			}
		}
		
		private void SpawnStorePopup()
		{
			// Without a base control, nothing is logged and no popup appears.
			if (Singleton<RootView>.Inst.BaseControl == null)
			{
				return;
			}
			Singleton<AnalyticsService>.Inst.LogUI("strongbox_no_claim", new Dictionary<string, object>()
			{
				{"id", mController.Id},
				{"type", mController.CurrentContext.GetValueOrElse("type", string.Empty)},
				{"opened_from", mOpenFromLocation},
				{"time_open", Time.time - mTimeOpen }
			});
			string messageDialog = "mbcd";
			// "mbcid" is chosen when crafting is enabled and a Workshop exists; the key also forms
			// the message path, for example "/dialog.messagebox.mbcid".
			if (Singleton<RootView>.Inst.IsFeatureEnabled("crafting") && Singleton<RootView>.Inst.BaseControl.GetMainBaseObject("Workshop") != null)
			{
				messageDialog = "mbcid";
			}
			Singleton<GameEventManager>.Inst.AddPopupDialog(messageDialog, StringUtil.FormatInvariant("/dialog.messagebox.{0}", messageDialog), null, string.Empty, string.Empty, "UIAssets/Prefabs/UI/Popups/GenericPopupDialog.prefab", RootView.LAYER_UNBOX_DIALOGS, 0);
		}
	}
}
