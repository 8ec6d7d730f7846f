/*
 * Shows a timed splash for one item described by a game-data context. Init resolves the context,
 * reads rarity and inventory category, sizes the item art, fills or hides the quantity row, binds
 * the dialog to the context and starts the bar effect. Update then counts down a timer: after the
 * bar delay it moves from Init to Display and plays the rarity animation, and after the splash
 * time it moves to Done and closes the dialog. Init resets both the state and the timer.
 * OnTaldevexDestroy releases the animation and the bar effect.
 */
using Game.UIControllers.Common.ContextComponents;
using Lib.Core;
using Lib.Engine.Graphics.Fx;
using Lib.Engine.UIManagement;
using UnityEngine;


namespace Game.UIControllers.ItemSplash
{
	public sealed class ItemSplashDialogController : DialogController
	{
        private static Lib.Core.Logging.Logger log = Lib.Core.Logging.Log.GetLoggerForClass(typeof(ItemSplashDialogController));

		/// <summary>
		/// If the path does not resolve to a Context, the dialog closes at once and none of the
		/// fields below are set.
		/// </summary>
		public void Init(string contextPath, int count, string categoryOverride)
		{
            Lib.Engine.GameData.Context context = Lib.Engine.GameData.Context.Root.Exists(contextPath) as Lib.Engine.GameData.Context;

            if (context == null)
            {
                log.Remote("ERROR.ItemSplashDialogController.Init", "Context does not exist: ", contextPath);
                Close();
                return;
            }

            // The top-level key wins over the completedItem one, and -1 is used when neither
            // exists; the category falls back the same way to an empty string.
            mRarity = context.GetValueOrElse("rarity", context.GetValueOrElse("completedItem.rarity", -1));
            mInvCategory = context.GetValueOrElse("invCategory", context.GetValueOrElse("completedItem.invCategory", string.Empty));

            AdjustSize(context.GetValueOrElse("tag", string.Empty), mInvCategory);

            // A count of zero or less hides the whole quantity row.
            if (count <= 0)
            {
                m_QuantityRoot.SetActive(false);
            }
            else
            {
				// The count must be written to the shared scratch slot before Process runs,
				// because the quantity template is expanded from scratch values.
				Lib.Engine.GameData.Context.Scratch["i0"] = count;
                m_QuantityLabel.text = Lib.Engine.GameData.Context.Scratch.Process("[/s.quantityDynamic] ");
                m_QuantityRoot.SetActive(true);
            }

			gameObject.SetContext(contextPath);

			mState = ItemSplashState.Init;
			// The countdown starts at the bar delay, so the item animation waits for the bar
			// effect.
			mNextUpdateTime = m_BarAnimationDelayTime;

			FxObject bgEffect = Lib.Core.Utils.Singleton<global::Game.Entity.RootView>.Inst.CurrentView.PlayUIEffect(m_BarAnimationUrl, m_BarAnimationAnchor);

			if (bgEffect != null)
			{
				mBarBGEffectObject = bgEffect;
			}

			if (!string.IsNullOrEmpty(categoryOverride))
			{
				ContextCategoryBindComponent categoryBind = m_QuantityRoot.GetComponentInChildren<ContextCategoryBindComponent>();

				if (categoryBind != null)
				{
					categoryBind.SetCategory(categoryOverride);
					// The bind component is disabled once the override is set, leaving the
					// overridden category on it.
					categoryBind.enabled = false;
				}
			}
		}

		public void OnBackgroundPressed()
		{
			Close();
		}

        protected override void OnTaldevexDestroy()
		{
			base.OnTaldevexDestroy();

			if (m_ItemAnimation != null)
			{
				m_ItemAnimation.Dispose();
				m_ItemAnimation = null;
			}

			if (mBarBGEffectObject != null)
			{
				// The effect's lifetime is set to zero and this dialog drops its reference to it.
				mBarBGEffectObject.TimeToLive = 0;
				mBarBGEffectObject = null;
			}
		}

		private void Update()
		{
			if (mState == ItemSplashState.Done)
			{
				return;
			}

			// Each handler sets a new state and, for Display, a fresh timer, so any time left
			// below zero is discarded and at most one transition happens per frame.
			mNextUpdateTime -= Time.deltaTime;
			if (mNextUpdateTime <= 0)
			{
                log.Info("Update animation state: ", mState);

				switch (mState)
				{
					case ItemSplashState.Init:
						OnStateComplete_Init();
						break;
					case ItemSplashState.Display:
						OnStateComplete_Display();
						break;
					default:
                        log.Warn("Unknown state: ", mState);
						break;
				}
			}
		}

		private void OnStateComplete_Init()
		{
			mState = ItemSplashState.Display;

			mNextUpdateTime = m_ItemSplashTime;

			m_ItemAnimation.SetEffect(mInvCategory, mRarity);
			m_ItemAnimation.PlayAnimation();
		}

		private void OnStateComplete_Display()
		{
			mState = ItemSplashState.Done;
			Close();
		}

		/// <summary>
		/// Entries are checked in array order, and for each entry a match on the non-empty
		/// inventory category comes before a match on the tag. For example, with entries "hat" then
		/// "weapon", category "hat" and tag "weapon", the first entry wins. With no match, the
		/// default size is used with the outline shown and backing -1.
		/// </summary>
		private void AdjustSize(string itemTag, string itemInvCategory)
		{
			if (m_CustomItemSizes != null)
			{
				for (int i = 0; i < m_CustomItemSizes.Length; i++)
				{
					if (!string.IsNullOrEmpty(itemInvCategory) && m_CustomItemSizes[i].Tag == itemInvCategory)
					{
						SetItemSize(m_CustomItemSizes[i].ItemSize, m_CustomItemSizes[i].Outline, m_CustomItemSizes[i].OptionalBacking);
						return;
					}
					else if (m_CustomItemSizes[i].Tag == itemTag)
					{
						SetItemSize(m_CustomItemSizes[i].ItemSize, m_CustomItemSizes[i].Outline, m_CustomItemSizes[i].OptionalBacking);
						return;
					}
				}
			}
			SetItemSize(m_DefaultSize, true, -1);
		}

		/// <summary>
		/// backingItem is an index into the backings array, and only that backing is shown; -1, or
		/// any index out of range, hides them all.
		/// </summary>
		private void SetItemSize(int size, bool outlineVisible, int backingItem)
		{
			m_AnimatedItem.width = size;
			m_AnimatedItem.height = size;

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

		[SerializeField]
		private GameObject m_BarAnimationAnchor;

		[SerializeField]
		private string m_BarAnimationUrl = "fxsystem/hud/toast_levelup_01";

		[SerializeField]
		private float m_BarAnimationDelayTime;

		[SerializeField]
		private float m_ItemSplashTime;

		[SerializeField]
		private CustomItemSize[] m_CustomItemSizes;
		[SerializeField]
		private int m_DefaultSize = 150;
		[SerializeField]
		private UITexture m_AnimatedItem;
		[SerializeField]
		private UITexture[] m_AnimatedItemOutline;
		[SerializeField]
		private UISprite[] m_AnimatedItemBackings;

		[SerializeField]
		private global::Game.UIController.MysteryBox.RarityAnimation m_ItemAnimation;

		[SerializeField]
		private GameObject m_QuantityRoot;
		[SerializeField]
		private UILabel m_QuantityLabel;

		private ItemSplashState mState = ItemSplashState.Init;

		private FxObject mBarBGEffectObject;

		private float mNextUpdateTime;

		private int mRarity = -1;
		private string mInvCategory = string.Empty;

		/// <summary>
		/// The states run in a fixed order: Init waits for the bar delay, Display waits for the
		/// splash time, and Done stops Update.
		/// </summary>
		public enum ItemSplashState
		{
			Init,
			Display,
			Done
		}

		/// <summary>
		/// Tag is matched against both the inventory category and the item tag, and OptionalBacking
		/// is an index into m_AnimatedItemBackings.
		/// </summary>
		[System.Serializable]
		public struct CustomItemSize
		{
			public string Tag;
			public int ItemSize;
			public bool Outline;
			public int OptionalBacking;
		}
	}
}
