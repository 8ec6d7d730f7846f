/*
 * Builds a horizontal row of cards inside an NGUI scroll view, from either context strings or
 * object controllers. When a loading-card prefab is set, placeholders are laid out first. Each
 * placeholder that reports ready is queued, and Update swaps one visible queued placeholder for a
 * real card every 0.05 s while the user isn't dragging. Without a loading prefab, real cards are
 * created and faded in at once. The scroll position is applied on the second Update after
 * initialisation, either snapped to a chosen card or restored from client settings, and it is
 * saved back when the card list is destroyed.
 */
using UnityEngine;
using Lib.Engine.ClientSettings;
using Lib.Engine.Components;
using Lib.Core.Process;
using Game.Controllers;
using System.Collections.Generic;
using Lib.Engine.UIManagement;
using Lib.Core.Utils;

namespace Game.UIControllers.Common.ScrollingCardDialog
{
	public class ScrollingCardDialogController : DialogController
	{
		/// <summary>
		/// Records which Initialise method filled the list, so that ReplaceLoadingCard and
		/// HandleOnCardFadedIn build the real card from the matching source.
		/// </summary>
		protected enum CardRequestType
		{
			Strings,
			Controllers,
			Dynamic,
			Unknown
		}

		/// <summary>
		/// Seconds that Update waits between two placeholder replacements while the pending queue
		/// is non-empty.
		/// </summary>
		private const float TIME_BETWEEN_SPAWN_CALLS = 0.05f;
		/// <summary>
		/// Gap between neighbouring cards, so card i sits at x = i * (width + 10); with a 200-wide
		/// card, index 3 lands at x = 630.
		/// </summary>
		private const float CARD_PADDING_OFFSET = 10f;
		/// <summary>
		/// Stagger unit for fades: a card faded at step k waits 0.05 * (k + 2) seconds, so the
		/// first waits 0.1 s and the fourth 0.25 s.
		/// </summary>
		private const float FADE_DELAY = 0.05f;

		[SerializeField]
		protected GameObject mScrollingCardPrefab;
		[SerializeField]
		protected GameObject mLoadingCardPrefab;
		/// <summary>
		/// When set, every card is shifted to this widget's depth; otherwise a depth is computed
		/// once from this object and cached in mCachedDepth.
		/// </summary>
		[SerializeField]
		protected UIWidget m_CardDepthProvider;

		[SerializeField]
		protected UITable mCardTable;
		[SerializeField]
		protected UIScrollView mScrollView;
		[SerializeField]
		protected UIAnchor mAnchor;
		[SerializeField]
		protected ContextLabelComponent mHeaderContextLabel;

		/// <summary>
		/// When true, DestroyCardList writes the scroll bar value to client settings, and the
		/// delayed scroll step restores it.
		/// </summary>
		[SerializeField]
		protected bool mRememberScrollPosition;

		/// <summary>
		/// Key that SetClientSettingsPaths turns into the three settings paths; while it is null or
		/// empty the paths stay unset.
		/// </summary>
		protected string mDialogKeyRef;

		protected string mClientSettingsScrollPositionPath;
		protected string mClientSettingsLastCategoryPath;
		protected string mClientSettingsLastTabPath;

		//Card lists
		protected List<ScrollingCardController> mCardList;
		protected List<LoadingCardController> mLoadingCardList;
		/// <summary>
		/// Stays Unknown until one of the Initialise methods runs.
		/// </summary>
		protected CardRequestType mInstanceType = CardRequestType.Unknown;

		/// <summary>
		/// Snap request consumed once by SetScrollPos, which then clears it; mSnapPosition holds
		/// the target card's local x.
		/// </summary>
		protected bool mSnapToCategory = false;
		protected float mSnapPosition;
		protected float mPrevScrollPos;

		/// <summary>
		/// -1 means the depth has not been computed yet; ResetCachedDepth restores it so the next
		/// card recomputes.
		/// </summary>
		private int mCachedDepth = -1;

		private bool mResetScrollViewOverTime = false;
		private bool mSetScrollViewOverTime = false;

		/// <summary>
		/// Counts Update calls after RequestNewScrollPosition; the scroll step runs only once this
		/// is above zero.
		/// </summary>
		private int mFrameCounter = 0;

		/// <summary>
		/// Ready placeholders waiting to be replaced. OnLoadingCardReady keeps duplicates out of
		/// it.
		/// </summary>
		private Queue<LoadingCardController> mPendingLoads = new Queue<LoadingCardController>();
		private float mTimeBeforeSpawn = TIME_BETWEEN_SPAWN_CALLS;

		private float mCardWidth;

		private bool mIsScrolling = false;
		public bool IsScrolling
		{
			get
			{
				return mIsScrolling;
			}
			set
			{
				mIsScrolling = value;
			}
		}

		public float CardWidth
		{
			get
			{
				return mCardWidth;
			}
		}

		/// <summary>
		/// Counts real cards and placeholders together, treating a null list as empty;
		/// GetTotalListWidth relies on this total.
		/// </summary>
		protected int NumCards
		{
			get
			{
				if (mCardList == null && mLoadingCardList == null)
					return 0;
				else if (mCardList == null)
					return mLoadingCardList.Count;
				else if (mLoadingCardList == null)
					return mCardList.Count;
				else
					return mCardList.Count + mLoadingCardList.Count;
			}
		}

		private GameObject mCustomPrefab;
		private bool mScrollToCard = false;

		/// <summary>
		/// Starts disabled so that Update only runs after a request turns it on. The card width
		/// comes from the loading prefab when one exists, so placeholder and real-card layout both
		/// use that width.
		/// </summary>
		protected override void Awake()
		{
			enabled = false;

			UIWidget widget;
			if (mLoadingCardPrefab == null)
				widget = mScrollingCardPrefab.GetComponent<UIWidget>();
			else
				widget = mLoadingCardPrefab.GetComponent<UIWidget>();

			if (widget != null)
				mCardWidth = widget.width;
			else
				DebugUtils.Break("Unable to get widget width");

			mCardTable.transform.localPosition = Vector3.zero;

			mScrollView.onDragStarted += HandleOnDragStarted;
			mScrollView.onDragFinished += HandleonDragFinished;

		}

		protected override void OnTaldevexDestroy()
		{
			// The queue is cleared and events are dropped before the cards are disposed, so no
			// handler on this controller stays subscribed to a disposed card.
			mPendingLoads.Clear();

			UnregisterControllerEvents();

			DestroyCardList();

			mScrollView.onDragStarted -= HandleOnDragStarted;
			mScrollView.onDragFinished -= HandleonDragFinished;

			base.OnTaldevexDestroy();
		}

		/// <summary>
		/// Must follow an Initialise call, and index must be valid for the loading list when it has
		/// entries, otherwise for the card list. If both lists are empty, the old mSnapPosition is
		/// kept.
		/// </summary>
		protected void SetSnapToScrollPosByIndex(int index)
		{
			mScrollToCard = true;
			mSnapToCategory = true;

			if (mLoadingCardList.Count > 0)
				mSnapPosition = mLoadingCardList[index].transform.localPosition.x;
			else if (mCardList.Count > 0)
				mSnapPosition = mCardList[index].transform.localPosition.x;
		}

		protected virtual void Update()
		{
			if (mSetScrollViewOverTime)
			{
				// On the first Update after a request the counter only goes from 0 to 1, so the
				// reset, scroll and fade happen one frame later.
				if (mFrameCounter > 0)
				{
					ResetScrollViewPosition();

					if (mRememberScrollPosition || mScrollToCard)
					{
						SetScrollPos();
						mScrollToCard = false;
					}

					FadeItemsIn();
					mSetScrollViewOverTime = false;
				}
				else
					mFrameCounter++;
			}

			// Replacement pauses while the scroll view is being dragged and resumes at the same
			// countdown once the drag finishes.
			if (mPendingLoads.Count > 0 && !mIsScrolling)
			{
				mTimeBeforeSpawn -= Time.deltaTime;
				if (mTimeBeforeSpawn <= 0)
				{
					mTimeBeforeSpawn = TIME_BETWEEN_SPAWN_CALLS;

					LoadingCardController c = FindNextValidLoadObject();
					if (c != null)
					{
						ReplaceLoadingCard(c);
					}
				}
			}

			// Turns the component off once no scroll step or pending load is left;
			// OnLoadingCardReady and RequestNewScrollPosition turn it back on.
			if (!NeedsUpdate())
				enabled = false;
		}

		/// <summary>
		/// Dequeues until it finds a placeholder visible in the panel. Skipped ones are dropped
		/// from the queue and get LoadRequested reset. Returns null if none qualifies.
		/// </summary>
		private LoadingCardController FindNextValidLoadObject()
		{
			while (mPendingLoads.Count > 0)
			{
				LoadingCardController c = mPendingLoads.Dequeue();
				if (c.IsVisibleInPanel())
					return c;
				else
					c.LoadRequested = false;
			}

			return null;
		}

		protected virtual bool NeedsUpdate()
		{
			return mSetScrollViewOverTime || mResetScrollViewOverTime || mPendingLoads.Count > 0;
		}

		/// <summary>
		/// The base version only clears existing subscriptions, so repeated calls never stack
		/// handlers.
		/// </summary>
		protected virtual void RegisterControllerEvents()
		{
			UnregisterControllerEvents();
		}

		protected virtual void UnregisterControllerEvents()
		{
			if (mCardList != null)
			{
				for (int i = 0; i < mCardList.Count; i++)
				{
					mCardList[i].OnCardSelected -= HandleOnCardSelected;
					mCardList[i].OnCardFadedIn -= HandleOnCardFadedIn;
				}
			}

			if (mLoadingCardList != null)
			{
				for (int i = 0; i < mLoadingCardList.Count; i++)
				{
					mLoadingCardList[i].OnLoadReady -= OnLoadingCardReady;
				}
			}
		}

		///
		/// From Card Functions
		///

		protected void InitialiseCardsFromStrings(IEnumerable<string> instances, GameObject customPrefab = null, int cardIndexToShow = -1)
		{
			if (mCardList == null)
				mCardList = new List<ScrollingCardController>();

			if (mLoadingCardList == null)
				mLoadingCardList = new List<LoadingCardController>();

			mInstanceType = CardRequestType.Strings;
			mCustomPrefab = customPrefab;

			// Numbering continues after existing cards: with 4 cards present, the first new
			// instance gets index 4 and x = 4 * (width + 10).
			int count = NumCards;
			foreach (string inst in instances)
			{
				AddLoadingCard(inst, count++);
			}
			SetClientSettingsPaths(mDialogKeyRef);
			RequestNewScrollPosition();

			// -1 means no card is chosen, and the position then comes from client settings; a
			// chosen index sets up the snap before the delayed scroll step reads it.
			if (cardIndexToShow != -1)
			{
				SetSnapToScrollPosByIndex(cardIndexToShow);
			}
		}

		protected void InitialiseCardsFromControllers<T>(IEnumerable<T> controllers, GameObject customPrefab = null) where T : global::Game.Controllers.ObjectController
		{
			if (mCardList == null)
				mCardList = new List<ScrollingCardController>();

			if (mLoadingCardList == null)
				mLoadingCardList = new List<LoadingCardController>();

			mInstanceType = CardRequestType.Controllers;
			mCustomPrefab = customPrefab;

			// Same flow as the string version, minus the card-to-show option.
			int count = NumCards;
			foreach (T controller in controllers)
			{
				AddLoadingCard(controller, count++);
			}
			SetClientSettingsPaths(mDialogKeyRef);
			RequestNewScrollPosition();
		}

		//Card Functions

		protected virtual GameObject GetScrollingCardPrefabFromController(ObjectController controller)
		{
			return mScrollingCardPrefab;
		}

		protected virtual GameObject GetScrollingCardPrefabFromContextStr(string contextStr)
		{
			return mScrollingCardPrefab;
		}

		protected virtual ScrollingCardController AddCard(string contextStr, GameObject customPrefab = null)
		{
			ScrollingCardController card;
			if (customPrefab == null)
				card = NGUITools.AddChild(mCardTable.gameObject, GetScrollingCardPrefabFromContextStr(contextStr)).GetComponent<ScrollingCardController>();
			else
				card = NGUITools.AddChild(mCardTable.gameObject, customPrefab).GetComponent<ScrollingCardController>();

			RegisterNewCardEvents(card);
			card.SetParentController(this);

			// This overload passes the count before the card is added to mCardList, whereas the
			// controller overload adds first and passes the count after.
			card.Init(mCardList.Count, contextStr);

			SetupCardData(card, contextStr);

			mCardList.Add(card);

			// Lets drags that start on the card move the scroll view.
			UIDragScrollView d = card.gameObject.AddComponent<UIDragScrollView>();
			if (d != null)
				d.scrollView = mScrollView;

			AdjustCardDepth(card.gameObject);
			return card;
		}

		protected virtual ScrollingCardController AddCard(ObjectController controller, GameObject customPrefab = null)
		{
			ScrollingCardController card;
			if (customPrefab == null)
				card = NGUITools.AddChild(mCardTable.gameObject, GetScrollingCardPrefabFromController(controller)).GetComponent<ScrollingCardController>();
			else
				card = NGUITools.AddChild(mCardTable.gameObject, customPrefab).GetComponent<ScrollingCardController>();

			mCardList.Add(card);

			RegisterNewCardEvents(card);
			card.SetParentController(this);

			card.Init(mCardList.Count, controller);
			SetupCardData(card, controller.FullContextStr);

			UIDragScrollView d = card.gameObject.AddComponent<UIDragScrollView>();
			if (d != null)
				d.scrollView = mScrollView;

			AdjustCardDepth(card.gameObject);
			return card;
		}

		protected virtual void RegisterNewCardEvents(ScrollingCardController c)
		{
			// Removing first means that registering the same card twice still leaves a single
			// subscription per handler.
			DeregisterNewCardEvents(c);
			c.OnCardSelected += HandleOnCardSelected;
			c.OnCardFadedIn += HandleOnCardFadedIn;
		}

		protected virtual void DeregisterNewCardEvents(ScrollingCardController c)
		{
			c.OnCardSelected -= HandleOnCardSelected;
			c.OnCardFadedIn -= HandleOnCardFadedIn;
		}

		/// <summary>
		/// Hook for subclasses to fill card contents; the base does nothing.
		/// </summary>
		protected virtual void SetupCardData(ScrollingCardController c, string contextStr)
		{
		}

		//Loading Card functions
		protected virtual void AddLoadingCard(ObjectController controller, int index)
		{
			ScrollingCardController card;
			// With a loading prefab, a placeholder is added and the real card is built later
			// through OnLoadingCardReady. Without one, the real card is created now and faded in
			// with a stagger based on its index.
			if (mLoadingCardPrefab != null) //If the Prefab has been overridden by a child, then we should use loading cards
			{
				LoadingCardController lcard = NGUITools.AddChild(mCardTable.gameObject, mLoadingCardPrefab).GetComponent<LoadingCardController>();
				card = lcard;
				mLoadingCardList.Add(lcard);
				lcard.OnLoadReady += OnLoadingCardReady;
				lcard.IsLoading = true;
			}
			else //if not just add card immediately
			{
				card = AddCard(controller, mCustomPrefab);
				card.FadeIn(FADE_DELAY * (index + 2));
			}

			// Stored on the card so a later replacement can build the real card from the same
			// controller.
			card.ObjectController = controller;
			card.LoadingCardIndex = index;

			UIDragScrollView d = card.gameObject.GetOrCreateComponent<UIDragScrollView>();
			if (d != null)
				d.scrollView = mScrollView;

			AddCardAtPosition(card, index);
		}

		protected virtual void AddLoadingCard(string instance, int index)
		{
			ScrollingCardController card;
			if (mLoadingCardPrefab != null) //If the Prefab has been overridden by a child, then we should use loading cards
			{
				LoadingCardController lcard = NGUITools.AddChild(mCardTable.gameObject, mLoadingCardPrefab).GetComponent<LoadingCardController>();
				card = lcard;
				mLoadingCardList.Add(lcard);
				lcard.OnLoadReady += OnLoadingCardReady;
				lcard.IsLoading = true;
			}
			else //if not just add card immediately
			{
				card = AddCard(instance, mCustomPrefab);
				card.FadeIn(FADE_DELAY * (index + 2));
			}

			card.InstanceString = instance;
			card.LoadingCardIndex = index;

			UIDragScrollView d = card.gameObject.GetOrCreateComponent<UIDragScrollView>();
			if (d != null)
				d.scrollView = mScrollView;

			AddCardAtPosition(card, index);
		}

		protected virtual void AddCardAtPosition(ScrollingCardController card, int index)
		{
			// Only x depends on the index; y is fixed at 4 and z keeps the prefab's value.
			Vector3 localPos = card.transform.localPosition;
			localPos.x = (mCardWidth + CARD_PADDING_OFFSET) * index;
			localPos.y = 4.0f;
			card.transform.localPosition = localPos;
		}

		/// <summary>
		/// Removes the first placeholder whose LoadingCardIndex matches the given card, which is
		/// how a real card finds the placeholder it replaced.
		/// </summary>
		protected virtual void DestroyLoadingCard(ScrollingCardController parentCard)
		{
			for (int i = 0; i < mLoadingCardList.Count; i++)
			{
				if (mLoadingCardList[i].LoadingCardIndex == parentCard.LoadingCardIndex)
				{
					mLoadingCardList[i].OnLoadReady -= OnLoadingCardReady;
					NGUITools.Destroy(mLoadingCardList[i].gameObject);
					mLoadingCardList.RemoveAt(i);
					break;
				}
			}
		}

		protected virtual void OnLoadingCardReady(LoadingCardController loadingCard)
		{
			// The Contains check keeps a placeholder from being queued twice; enabling lets Update
			// start counting down.
			if (!mPendingLoads.Contains(loadingCard))
			{
				mPendingLoads.Enqueue(loadingCard);
				enabled = true;
			}
		}

		protected virtual void ReplaceLoadingCard(LoadingCardController loadingCard)
		{
			// Unsubscribing stops the placeholder from requeueing itself. The placeholder itself
			// remains until the real card's fade-in triggers DestroyLoadingCard.
			loadingCard.OnLoadReady -= OnLoadingCardReady;

			ScrollingCardController c;
			if (mInstanceType == CardRequestType.Controllers)
			{
				if (mCustomPrefab != null)
				{
					c = AddCard(loadingCard.ObjectController, mCustomPrefab);
				}
				else
					c = AddCard(loadingCard.ObjectController);
			}
			else
			{
				DebugUtils.Assert(mInstanceType == CardRequestType.Strings, "Unknown Instance Type.  Expected String, Got ", mInstanceType);
				if (mCustomPrefab != null)
					c = AddCard(loadingCard.InstanceString, mCustomPrefab);
				else
					c = AddCard(loadingCard.InstanceString);
			}

			// The real card takes the placeholder's position and index, and that index is the key
			// DestroyLoadingCard later matches on.
			c.transform.localPosition = loadingCard.gameObject.transform.localPosition;
			c.LoadingCardIndex = loadingCard.LoadingCardIndex;
			c.FadeIn(0);
		}

		///
		/// Internal Update Logic
		/// 
		protected virtual void AdjustCardDepth(GameObject go)
		{
			if (m_CardDepthProvider != null)
				NGUITools.AdjustDepth(go, m_CardDepthProvider.depth);
			else
			{
				// The cached depth is computed once per card list; each card is shifted by the
				// difference from its own root widget depth.
				if (mCachedDepth == -1)
					mCachedDepth = NGUITools.CalculateNextDepth(gameObject);

				UIWidget widget = go.GetComponent<UIWidget>();
				if (widget != null)
					NGUITools.AdjustDepth(go, mCachedDepth - widget.depth);
			}
		}

		protected void RequestNewScrollPosition()
		{
			mSetScrollViewOverTime = true;
			// Resetting the counter restarts the one-frame delay even if a request is already
			// pending.
			mFrameCounter = 0;
			enabled = true;
		}

		private void ResetScrollViewPosition()
		{
			if (mScrollView != null)
				mScrollView.ResetPosition();
		}

		protected virtual void SetScrollPos()
		{
			if (mScrollView == null)
				return;
			UIPanel panel = mScrollView.GetComponent<UIPanel>();
			float panelSize = panel.GetViewSize().x;

			float totalWidth = GetTotalListWidth();

			// Snap maps the card's x to a scroll bar fraction. With 10 cards of width 200 the list
			// is 2100 wide; in an 800 panel, x = 630 gives 630 / 1300, about 0.48. A position of 0
			// or -1 (not found) goes to the start.
			if (mSnapToCategory)
			{
				if (mSnapPosition > 0)
				{
					float dist = mSnapPosition / (totalWidth - panelSize);
					dist = Mathf.Clamp(dist, 0f, 1f);
					mScrollView.horizontalScrollBar.value = dist;
				}
				else
					mScrollView.horizontalScrollBar.value = 0f;

				mSnapToCategory = false;
			}
			else
			{
				float storedScrollPosition;
				if (Singleton<ClientSettingsManager>.Inst.TryGetSetting(mClientSettingsScrollPositionPath, out storedScrollPosition))
				{
					// A stored value is only applied when the list is wider than the panel;
					// otherwise the bar goes to 0.
					if (totalWidth > panelSize)
						mScrollView.horizontalScrollBar.value = storedScrollPosition;
					else
						mScrollView.horizontalScrollBar.value = 0f;
				}
				else
				{
					mScrollView.horizontalScrollBar.value = 0f;
				}
			}
		}

		///
		/// Events
		///

		protected virtual void HandleOnCardSelected(ScrollingCardController obj)
		{
			// Any card selection tears down the whole list, which also stores the scroll position
			// when that is enabled.
			DestroyCardList();
		}

		protected virtual void HandleOnCardFadedIn(ScrollingCardController obj)
		{
			// When the faded-in card is still loading, a real card is built in its place. When a
			// real card has finished fading in, the placeholder sharing its index is removed.
			if (obj.IsLoading)
			{
				ScrollingCardController c;

				if (mInstanceType == CardRequestType.Controllers)
				{
					c = AddCard(obj.ObjectController);
				}
				else
				{
					DebugUtils.Assert(mInstanceType == CardRequestType.Strings, "Unknown Instance Type.  Expected String, Got ", mInstanceType);
					c = AddCard(obj.InstanceString);
				}

				c.transform.localPosition = obj.gameObject.transform.localPosition;
				c.LoadingCardIndex = obj.LoadingCardIndex;
				c.FadeIn(0);
			}
			else
				DestroyLoadingCard(obj);
		}

		///
		/// UIScrollView Delegates
		///

		private void HandleOnDragStarted()
		{
			mIsScrolling = true;
		}

		private void HandleonDragFinished()
		{
			mIsScrolling = false;
		}

		///
		/// Public API
		///

		public void FadeItemsIn()
		{
			// Finds the first still-loading placeholder visible in the panel. Earlier ones fade
			// instantly and later ones are staggered from it. If none is visible, firstVisible
			// stays 0 and all are staggered.
			int firstVisible = 0;
			for (int i = 0; i < mLoadingCardList.Count; i++)
			{
				if (mLoadingCardList[i].IsLoading && mLoadingCardList[i].IsVisibleInPanel())
				{
					firstVisible = i;
					break;
				}
			}

			// Example: placeholders 0 to 2 offscreen and 3 visible give fades of 0, 0, 0, then 0.1
			// s for 3 and 0.15 s for 4.
			int fadeIndex = 0;
			for (int i = 0; i < firstVisible; i++)
			{
				if (mLoadingCardList[i].IsLoading)
					mLoadingCardList[i].FadeIn(0);
			}

			for (int i = firstVisible; i < mLoadingCardList.Count; i++)
			{
				if (mLoadingCardList[i].IsLoading)
				{
					mLoadingCardList[i].FadeIn(FADE_DELAY * (fadeIndex + 2));
					fadeIndex++;
				}
			}
		}

		public void ResetCachedDepth()
		{
			mCachedDepth = -1;
		}

		//This is called in the Destroy function, but it's here for cleanliness
		protected virtual void DestroyCardList()
		{
			bool performStorageAction = false;
			ResetCachedDepth();

			if (mCardList != null)
			{
				// The position is only saved for lists of three or more cards; smaller lists, or
				// an unset path, store 0.
				performStorageAction = mCardList.Count > 2;
				while (mCardList.Count > 0)
				{
					if (mCardList[0] != null)
					{
						DeregisterNewCardEvents(mCardList[0]);
						Singleton<DisposeDelayedManager>.Inst.DisposeObject(mCardList[0].gameObject);
					}
					mCardList.RemoveAt(0);
				}
			}

			if (mLoadingCardList != null)
			{
				while (mLoadingCardList.Count > 0)
				{
					if (mLoadingCardList[0] != null)
					{
						DeregisterNewCardEvents(mLoadingCardList[0]);
						Singleton<DisposeDelayedManager>.Inst.DisposeObject(mLoadingCardList[0].gameObject);
					}
					mLoadingCardList.RemoveAt(0);
				}
			}

			mPendingLoads.Clear();

			if (mRememberScrollPosition)
			{
				float scrollPos = 0;

				if (!string.IsNullOrEmpty(mClientSettingsScrollPositionPath) && performStorageAction)
					scrollPos = Mathf.Round(mScrollView.horizontalScrollBar.value * 100.0f) / 100.0f;

				Singleton<ClientSettingsManager>.Inst.SetSetting(mClientSettingsScrollPositionPath, scrollPos);
			}
		}

		public virtual void SnapToCategory(string itemCategory)
		{
			mSnapToCategory = true;
			mSnapPosition = FindCardPositionFromItemName(itemCategory);
		}

		protected virtual float FindCardPositionFromItemName(string name)
		{
			// Only placeholders are searched, so without a loading prefab no match is found. Names
			// are normalised by removing "objects." and every "/", then dropping the last three
			// characters before comparing.
			for (int i = 0; i < mLoadingCardList.Count; i++)
			{
				string cardName;
				if (mLoadingCardList[i].InstanceString != null)
				{
					cardName = mLoadingCardList[i].InstanceString.Replace("objects.", string.Empty);
					cardName = cardName.Replace("/", string.Empty);
					cardName = cardName.Substring(0, cardName.Length - 3);
				}
				else if (mLoadingCardList[i].ObjectController != null)
				{
					cardName = mLoadingCardList[i].ObjectController.FullContextStr.Replace("objects.", string.Empty);
					cardName = cardName.Replace("/", string.Empty);
					cardName = cardName.Substring(0, cardName.Length - 3);
				}
				else
					continue;				

				if (name == cardName)
					return mLoadingCardList[i].transform.localPosition.x;
			}

			// Not found clears the snap request and returns -1.
			mSnapToCategory = false;
			return -1;
		}

		protected float GetTotalListWidth()
		{
			// Example: 10 cards of width 200 give 10 * 210 = 2100.
			return NumCards * (CardWidth + CARD_PADDING_OFFSET);
		}

		public virtual void Back()
		{

		}

		protected virtual void SetClientSettingsPaths(string dialogKey)
		{
			// The argument is only checked for emptiness; the paths are built from mDialogKeyRef,
			// giving "dialog." + key + "ScrPos", "LastCat" or "LastTab".
			if (string.IsNullOrEmpty(dialogKey))
				return;

			mClientSettingsScrollPositionPath = StringUtil.EmptyStringBuilder.Append("dialog.").Append(mDialogKeyRef).Append("ScrPos").ToString();
			mClientSettingsLastCategoryPath = StringUtil.EmptyStringBuilder.Append("dialog.").Append(mDialogKeyRef).Append("LastCat").ToString();
			mClientSettingsLastTabPath = StringUtil.EmptyStringBuilder.Append("dialog.").Append(mDialogKeyRef).Append("LastTab").ToString();
		}

		[ContextMenu("Force Load All Pending Cards")]
		protected void DEBUG_ForceLoadAllPendingCards()
		{
			// Replaces every placeholder at once, ignoring visibility, dragging and the spawn
			// interval. It works on a copy of the list.
			LoadingCardController[] cards = mLoadingCardList.ToArray();
			foreach (var c in cards)
			{
				ReplaceLoadingCard(c);
			}
		}
	}
}
