/*
 * Runs the handheld hull selector as two sections in one scrolling card list: categories, then the
 * hulls of a chosen category. Unless the selector is standalone, Init gathers eligible Rebel hulls
 * into mHullContext and then builds category cards from them, with timed-sale cards first. Cards
 * start as loading placeholders, and mIsCategorySection decides what replaces each one. Selecting
 * a category card opens its hull section, and the back button returns to the categories or closes.
 * The section flag, mCurrentCategory and mDialogKeyRef also choose the saved scroll position. New
 * blueprints can add hulls and rebuild the open hull section.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Game.Controllers.Base;
using Game.Entity;
using Game.UIControllers.Common.ScrollingCardDialog;
using Lib.Core.Utils;
using Lib.Engine.ClientSettings;
using Lib.Engine.GameData;
using UnityEngine;

namespace Game.UIControllers.ShipFactoryHullSelectorDialog.Components.Handheld
{
	public class HandheldSFHullSelectorDialogController : global::Game.UIControllers.Common.ScrollingCardDialog.ScrollingCardDialogController
	{
		/// <summary>
		/// mDialogKeyRef takes this value in the category section and HULL_KEY in the hull section.
		/// </summary>
		private const string CATEGORY_KEY = "sfhullselec.cat";

		private const string HULL_KEY = "sfhullselec.hull";

		[SerializeField]
		private GameObject mHullCardPrefab;

		[SerializeField]
		private GameObject mSaleItemPrefab;

		/// <summary>
		/// Set in the inspector. Its order is the order of the category cards, and names are
		/// matched to the data's hullCategory strings through ToString.
		/// </summary>
		[SerializeField]
		private HULL_CATEGORIES[] mCategories;

		/// <summary>
		/// Holds Rebel hulls with a nonzero max, no Unobtainium dependency, and a state other than
		/// undiscovered blueprint. It feeds categories, hull cards, unlock counts and fire arcs,
		/// and HandleOnNewBlueprint can add to it later.
		/// </summary>
		private List<HullContext> mHullContext = new List<HullContext>();

		/// <summary>
		/// Uses the same base filter as mHullContext but drops hulls that depend on a
		/// Blueprint-tagged item and does not test the undiscovered state, so a hull can be in both
		/// lists.
		/// </summary>
		private List<HullContext> mRebelHullContext = new List<HullContext>();

		/// <summary>
		/// True while category cards are shown. It selects the card replacement, fade-in,
		/// back-button, scroll-restore and blueprint-refresh behaviour.
		/// </summary>
		private bool mIsCategorySection;

		/// <summary>
		/// The category whose hulls were last shown; it is kept after returning to the category
		/// section.
		/// </summary>
		private string mCurrentCategory;

		private bool mIsStandalone;

		/// <summary>
		/// Takes effect only if set before Init. In standalone mode no hulls are gathered, no
		/// blueprint event is subscribed, and category cards are never added beside timed-sale
		/// cards.
		/// </summary>
		public bool IsStandalone
		{
			get
			{
				return mIsStandalone;
			}
			set
			{
				mIsStandalone = value;
			}
		}

		protected override void Awake()
		{
			base.Awake();
		}

		public void Init()
		{
			if (!mIsStandalone)
			{
				RegisterControllerEvents();
				InitialiseHullList();
			}
			// Runs after the hull list is built, because the categories are derived from
			// mHullContext.
			InitialiseCategorySection();
		}

		protected override void RegisterControllerEvents()
		{
			base.RegisterControllerEvents();
			// Without a base controller, no blueprint updates reach this dialog.
			if (Singleton<RootView>.Inst.BaseControl != null)
			{
				Singleton<RootView>.Inst.BaseControl.OnNewBlueprint += HandleOnNewBlueprint;
			}
		}

		protected override void UnregisterControllerEvents()
		{
			base.UnregisterControllerEvents();
			if (Singleton<RootView>.Inst.BaseControl != null)
			{
				Singleton<RootView>.Inst.BaseControl.OnNewBlueprint -= HandleOnNewBlueprint;
			}
		}

		private void InitialiseHullList()
		{
			// Clearing first keeps a repeated call from listing hulls twice.
			mHullContext.Clear();
			mRebelHullContext.Clear();
			int featureVersion = Singleton<RootView>.Inst.GetFeatureVersion("tech");
			string platformType = Singleton<RootView>.Inst.PlatformComms.PlatformType.ToString();
			Context objects = Context.Root.Get("objects");
			// Every hull path shares the "objects." prefix; startIndex records its length, 8,
			// which AppendAndReset receives with each hull type.
			StringBuilder stringBuilder = new StringBuilder("objects.");
			int startIndex = stringBuilder.Length;
			string[] hullTypes = Singleton<RootView>.Inst.HullList();
			foreach (string hullType in hullTypes)
			{
				Context hullObject = objects.Get(hullType);
				global::Game.Controllers.Base.BaseShipController.HULL_CATEGORIES hullCategory = global::Game.Controllers.Base.BaseShipController.GetHullCategory(hullObject);
				if (hullCategory == global::Game.Controllers.Base.BaseShipController.HULL_CATEGORIES.EmptyHull)
				{
					continue;
				}
				// Without a research context, both the platform check and the tech-version check
				// are skipped.
				Context researchContext = Context.Root.Exists(Singleton<ResearchHelper>.Inst.GetResearchContext(hullType)) as Context;
				if (researchContext != null)
				{
					string platforms = researchContext.GetValueOrElse("platforms", string.Empty);
					// The platforms value is tested by substring. A hull is hidden when that list
					// is non-empty and lacks the current platform type, unless its "cb" is 1, so
					// an available hull shows on any platform.
					if (!string.IsNullOrEmpty(platforms) && !platforms.Contains(platformType) && hullObject.GetValueOrElse("cb", 0) != 1)
					{
						continue;
					}
					int techVersion;
					// The tech feature version must reach techVersion: feature 3 against
					// techVersion 4 hides the hull, while 4 against 4 shows it.
					if (researchContext.TryGetValue("techVersion", out techVersion) && featureVersion < techVersion)
					{
						continue;
					}
				}
				string race = hullObject.GetValueOrElse("race", string.Empty);
				int max = hullObject.GetValueOrElse("max", 0);
				// Only Rebel hulls with a nonzero max and no Unobtainium dependency reach either
				// list.
				if (max != 0 && race == "Rebel" && !RequiresUnobtainium(hullObject))
				{
					if (IsNotUndiscoveredBlueprint(hullObject))
					{
						mHullContext.Add(new HullContext
						{
							ContextPath = stringBuilder.AppendAndReset(hullType, startIndex),
							TypeName = hullType,
							ObjectContext = hullObject
						});
					}
					if (!IsBlueprintItem(hullObject))
					{
						mRebelHullContext.Add(new HullContext
						{
							ContextPath = stringBuilder.AppendAndReset(hullType, startIndex),
							TypeName = hullType,
							ObjectContext = hullObject
						});
					}
				}
			}
		}

		private void InitialiseCategorySection()
		{
			// The key and flag are switched first so the cards built below, and the later scroll
			// restore, use the category settings.
			mDialogKeyRef = CATEGORY_KEY;
			mIsCategorySection = true;
			if (mHeaderContextLabel != null)
			{
				mHeaderContextLabel.SetText("[/s.modules_MOD_REB_FAC_01_name:U]");
			}
			List<HullSelectorItem> list = new List<HullSelectorItem>();
			// Timed sales are listed only when a base controller and a trigger system exist and no
			// scripted trigger is running.
			if (Singleton<RootView>.Inst.BaseControl != null && Singleton<RootView>.Inst.BaseControl.ScriptTriggerSystem != null && !Singleton<RootView>.Inst.BaseControl.ScriptTriggerSystem.IsTriggerRunning)
			{
				List<TimedSaleController> timedSales = Singleton<RootView>.Inst.BaseControl.FindAllObjectsOfAsList<TimedSaleController>(null);
				// Sorts ascending by remaining time, so the sale ending soonest comes first; a
				// missing "timer.rem" counts as 0 and sorts to the front.
				timedSales.Sort(delegate(TimedSaleController p1, TimedSaleController p2)
				{
					float timeLeft1 = p1.CurrentContext.GetValueOrElse("timer.rem", 0f);
					float timeLeft2 = p2.CurrentContext.GetValueOrElse("timer.rem", 0f);
					return timeLeft1.CompareTo(timeLeft2);
				});
				foreach (TimedSaleController item in timedSales)
				{
					// Sale items carry their controller and the sale prefab, which
					// ReplaceLoadingCard uses in place of a category card.
					list.Add(new HullSelectorItem(item.FullContextStr, item, mSaleItemPrefab));
				}
			}
			List<string> categories = new List<string>();
			List<string> orderedCategories = new List<string>();
			foreach (HullContext hull in mHullContext)
			{
				string hullCategory;
				// Each category is added once, from the first hull that qualifies; hulls without
				// hullCategory are ignored.
				if (!hull.ObjectContext.TryGetValue("hullCategory", out hullCategory) || categories.Contains(hullCategory))
				{
					continue;
				}
				string hullType;
				if (hull.ObjectContext.TryGetValue("type", out hullType))
				{
					Context researchContext = Context.Root.Exists(StringUtil.EmptyStringBuilder.Append("objects.RES_").Append(hullType).ToString()) as Context;
					int cur;
					int cb;
					// A hull whose research has both "cur" and "cb" below 1 does not count, but
					// another hull of the same category can still add it.
					if (researchContext != null && researchContext.TryGetValue("cur", out cur) && cur < 1 && researchContext.TryGetValue("cb", out cb) && cb < 1)
					{
						continue;
					}
				}
				categories.Add(hullCategory);
			}
			// Iterating mCategories, not categories, means cards follow the order set in the inspector,
			// and categories absent from mCategories are dropped.
			for (int i = 0; i < mCategories.Length; i++)
			{
				if (categories.Contains(mCategories[i].ToString()))
				{
					orderedCategories.Add(mCategories[i].ToString());
				}
			}
			// With no sales, the plain string path builds the category cards. Otherwise sales come
			// first and the categories follow in one mixed list.
			if (list.Count == 0)
			{
				InitialiseCardsFromStrings(orderedCategories);
				return;
			}
			if (!mIsStandalone)
			{
				foreach (string category in orderedCategories)
				{
					list.Add(new HullSelectorItem(category));
				}
			}
			InitialiseCardsFromStringsAndControllers(list);
		}

		public void InitialiseCardsFromStringsAndControllers(List<HullSelectorItem> items)
		{
			// Lists are created only if absent, sized for these items; existing lists are appended
			// to.
			if (mCardList == null)
			{
				mCardList = new List<ScrollingCardController>(items.Count);
			}
			if (mLoadingCardList == null)
			{
				mLoadingCardList = new List<LoadingCardController>(items.Count);
			}
			for (int i = 0; i < items.Count; i++)
			{
				AddHullSelectorItemLoadingCard(items[i], i);
			}
			// Settings paths and the scroll request follow once every loading card is in place.
			SetClientSettingsPaths(mDialogKeyRef);
			RequestNewScrollPosition();
		}

		private void AddHullSelectorItemLoadingCard(HullSelectorItem instance, int index)
		{
			LoadingCardController component = NGUITools.AddChild(mCardTable.gameObject, mLoadingCardPrefab).GetComponent<LoadingCardController>();
			mLoadingCardList.Add(component);
			// ReplaceLoadingCard removes this handler when it swaps in the real card.
			component.OnLoadReady += OnLoadingCardReady;
			component.IsLoading = true;
			component.InstanceString = instance.ContextStr;
			// Marking the request Dynamic routes these cards through the category branch of
			// ReplaceLoadingCard, which reads InstanceTypeOverride.
			mInstanceType = ScrollingCardDialogController.CardRequestType.Dynamic;
			// Sale items are replaced from their controller and category items from their context
			// string; InstanceString holds the path in both cases.
			if (instance.ObjectController != null)
			{
				component.InstanceTypeOverride = LoadingCardController.INSTANCE_TYPE_OBJECT_CONTROLLER;
				component.ObjectController = instance.ObjectController;
			}
			else
			{
				component.InstanceTypeOverride = LoadingCardController.INSTANCE_TYPE_STRING;
				component.InstanceString = instance.ContextStr;
			}
			component.LoadingCardIndex = index;
			UIDragScrollView dragScrollView = component.gameObject.GetOrCreateComponent<UIDragScrollView>();
			if (dragScrollView != null)
			{
				dragScrollView.scrollView = mScrollView;
			}
			AddCardAtPosition(component, index);
		}

		protected override void RegisterNewCardEvents(ScrollingCardController c)
		{
			base.RegisterNewCardEvents(c);
		}

		protected override void SetupCardData(ScrollingCardController c, string contextStr = null)
		{
			HandheldSFHullCategoryCard handheldSFHullCategoryCard = c as HandheldSFHullCategoryCard;
			// Only category cards get data here; any other card is left as it is.
			if (handheldSFHullCategoryCard != null && handheldSFHullCategoryCard.CategoryPath != null)
			{
				// The first entry is the hull with the lowest sortOrder. Its path becomes the
				// card's CategoryPath with a leading slash, giving "/objects.<type>".
				List<HullContext> hullContexts = GetHullContexts(handheldSFHullCategoryCard.CardId);
				if (hullContexts.Count > 0)
				{
					string contextPath = hullContexts[0].ContextPath;
					// For frigate with two or more hulls, the first hull whose type is not
					// HUL_REB_FLA_MET_01 is used instead.
					if (contextStr == "frigate" && hullContexts.Count > 1)
					{
						foreach (HullContext item in hullContexts)
						{
							if (item.ObjectContext.GetValueOrElse("type", string.Empty) != "HUL_REB_FLA_MET_01")
							{
								contextPath = item.ContextPath;
								break;
							}
						}
					}
					handheldSFHullCategoryCard.CategoryPath.Path = "/" + contextPath;
				}
			}
		}

		private void InitialiseHullSection(string category)
		{
			mDialogKeyRef = HULL_KEY;
			mIsCategorySection = false;
			mCurrentCategory = category;
			if (mHeaderContextLabel != null)
			{
				// For the category "frigate" this yields "[/s.hull_category_frigate:U]".
				string text = StringUtil.EmptyStringBuilder.Append("[/s.hull_category_").Append(category)
					.Append(":U]")
					.ToString();
				mHeaderContextLabel.SetText(text);
			}
			List<HullContext> hullContexts = GetHullContexts(category);
			int count = hullContexts.Count;
			string[] contextPaths = new string[count];
			// Paths keep the sortOrder order from GetHullContexts, which sets the card order.
			for (int i = 0; i < count; i++)
			{
				contextPaths[i] = hullContexts[i].ContextPath;
			}
			InitialiseCardsFromStrings(contextPaths);
		}

		/// <summary>
		/// Builds the hulls of one category, ordered by sortOrder through an insertion sort; with
		/// noCategory set to true, it takes hulls of every category. Hulls lacking hullCategory are
		/// never included.
		/// </summary>
		private List<HullContext> GetHullContexts(string category, bool noCategory = false)
		{
			int featureVersion = Singleton<RootView>.Inst.GetFeatureVersion("tech");
			List<HullContext> list = new List<HullContext>();
			foreach (HullContext hull in mHullContext)
			{
				string hullCategory;
				bool notInserted = true;
				if (hull.ObjectContext.TryGetValue("hullCategory", out hullCategory))
				{
					if (!noCategory && hullCategory != category)
					{
						continue;
					}
					// A hull goes before the first listed hull with a larger sortOrder; pairs
					// where either lacks sortOrder are not compared. Arrivals 5, 2, 7 give [5],
					// then [2, 5], then [2, 5, 7], and equal values keep arrival order.
					for (int i = 0; i < list.Count; i++)
					{
						int sortOrder;
						int listedSortOrder;
						if (list[i].ObjectContext.TryGetValue("sortOrder", out listedSortOrder) && hull.ObjectContext.TryGetValue("sortOrder", out sortOrder) && sortOrder < listedSortOrder)
						{
							list.Insert(i, hull);
							notInserted = false;
							break;
						}
					}
					string hullType;
					// A hull not inserted above is appended only if it has a type and passes the
					// same platform and tech-version checks as InitialiseHullList.
					if (notInserted && hull.ObjectContext.TryGetValue("type", out hullType))
					{
						Context researchContext = Context.Root.Get(StringUtil.EmptyStringBuilder.Append("objects.RES_").Append(hullType).ToString());
						string platformType = Singleton<RootView>.Inst.PlatformComms.PlatformType.ToString();
						string platforms;
						if (researchContext.TryGetValue("platforms", out platforms) && !string.IsNullOrEmpty(platforms) && !platforms.Contains(platformType) && hull.ObjectContext.GetValueOrElse("cb", 0) != 1)
						{
							continue;
						}
						int techVersion;
						if (researchContext.TryGetValue("techVersion", out techVersion) && featureVersion < techVersion)
						{
							continue;
						}
						list.Add(hull);
					}
				}
			}
			return list;
		}

		protected override void HandleOnCardFadedIn(ScrollingCardController obj)
		{
			// Category cards follow the base behaviour. In the hull section, a loading card that
			// fades in is replaced by a hull card built from its controller, at the same position
			// and index.
			if (mIsCategorySection)
			{
				base.HandleOnCardFadedIn(obj);
			}
			else if (obj.IsLoading)
			{
				ScrollingCardController scrollingCardController = AddCard(obj.ObjectController, mHullCardPrefab);
				scrollingCardController.transform.localPosition = obj.gameObject.transform.localPosition;
				scrollingCardController.LoadingCardIndex = obj.LoadingCardIndex;
				scrollingCardController.FadeIn(0f);
			}
			else
			{
				DestroyLoadingCard(obj);
			}
		}

		protected override void ReplaceLoadingCard(LoadingCardController loadingCard)
		{
			if (mIsCategorySection)
			{
				// Dynamic requests come from AddHullSelectorItemLoadingCard; any other request
				// uses the base replacement.
				if (mInstanceType == ScrollingCardDialogController.CardRequestType.Dynamic)
				{
					loadingCard.OnLoadReady -= OnLoadingCardReady;
					ScrollingCardController scrollingCardController = null;
					// Object-controller cards use the sale prefab; string cards are built from
					// InstanceString without an explicit prefab.
					scrollingCardController = ((!(loadingCard.InstanceTypeOverride == LoadingCardController.INSTANCE_TYPE_OBJECT_CONTROLLER)) ? AddCard(loadingCard.InstanceString) : AddCard(loadingCard.ObjectController, mSaleItemPrefab));
					scrollingCardController.transform.localPosition = loadingCard.gameObject.transform.localPosition;
					scrollingCardController.LoadingCardIndex = loadingCard.LoadingCardIndex;
					scrollingCardController.FadeIn(0f);
				}
				else
				{
					base.ReplaceLoadingCard(loadingCard);
				}
			}
			else
			{
				loadingCard.OnLoadReady -= OnLoadingCardReady;
				// In the hull section, every placeholder becomes a hull card from its context
				// string, whatever its request type.
				ScrollingCardController hullCard = AddCard(loadingCard.InstanceString, mHullCardPrefab);
				hullCard.transform.localPosition = loadingCard.transform.localPosition;
				hullCard.LoadingCardIndex = loadingCard.LoadingCardIndex;
				hullCard.FadeIn(0f);
			}
		}

		protected override void HandleOnCardSelected(ScrollingCardController obj)
		{
			base.HandleOnCardSelected(obj);
			HandheldSFHullCategoryCard handheldSFHullCategoryCard = obj as HandheldSFHullCategoryCard;
			// Only a HandheldSFHullCategoryCard opens a hull section.
			if (handheldSFHullCategoryCard != null)
			{
				mScrollView.ResetPosition();
				InitialiseHullSection(handheldSFHullCategoryCard.CardId);
			}
		}

		private void HandleOnNewBlueprint(string name)
		{
			// While categories are shown, completed blueprints neither add hulls nor rebuild
			// anything.
			if (!mIsCategorySection)
			{
				global::Game.Controllers.Base.BlueprintController blueprintController = FindBlueprintController(name);
				// Reads the completed item of the blueprint whose TypeId equals name; if there is
				// no completed item, nothing changes.
				Context context = blueprintController.CurrentContext.Exists("type.completedItem") as Context;
				if (context == null)
				{
					return;
				}
				string completedTypeName = context.GetValueOrElse("type", string.Empty);
				if (!string.IsNullOrEmpty(completedTypeName))
				{
					int hullIndex = Array.IndexOf(Singleton<RootView>.Inst.HullList(), completedTypeName);
					bool inHullList = hullIndex >= 0;
					bool alreadyListed = mHullContext.Exists((HullContext h) => h.TypeName == completedTypeName);
					// Only the HullList membership and duplicate checks apply here, not the Rebel
					// and research filters of InitialiseHullList; the path uses the same
					// "objects.<type>" form.
					if (inHullList && !alreadyListed)
					{
						string contextPath = "objects." + completedTypeName;
						Context hullObject = Context.Root.Exists(contextPath) as Context;
						if (hullObject != null)
						{
							mHullContext.Add(new HullContext
							{
								TypeName = completedTypeName,
								ContextPath = contextPath,
								ObjectContext = hullObject
							});
						}
					}
					// The open hull section is rebuilt only when the completed item is a Hull of
					// the current category. DestroyCardList saves mCurrentCategory first, so
					// SetScrollPos then finds the same category and can restore the saved
					// position.
					if (context.TryGetValue("filter", out string filter) && filter == "Hull" && context.TryGetValue("hullCategory", out string hullCategory) && hullCategory == mCurrentCategory)
					{
						DestroyCardList();
						mScrollView.ResetPosition();
						InitialiseHullSection(mCurrentCategory);
					}
				}
			}
		}

		private bool IsBlueprintItem(Context c)
		{
			string dependsOn;
			if (c.TryGetValue("dependsOn", out dependsOn) && !string.IsNullOrEmpty(dependsOn))
			{
				// dependsOn is a comma-separated list of context paths, and the first dependency
				// tagged "Blueprint" returns true; "a,b" checks a and then b.
				string[] dependencies = dependsOn.Split(',');
				for (int i = 0; i < dependencies.Length; i++)
				{
					Context context = Context.Root.Get(dependencies[i]);
					string tag;
					if (context.TryGetValue("tag", out tag) && tag == "Blueprint")
					{
						return true;
					}
				}
			}
			return false;
		}

		private bool IsNotUndiscoveredBlueprint(Context c)
		{
			// Every state except UndiscoveredBlueprint passes. The state is looked up by the
			// hull's "type", or by an empty string when the key is missing.
			global::Game.Utils.DependencyObjectState blueprintState = global::Game.Utils.DependencyUtils.GetBlueprintState(c.GetValueOrElse("type", string.Empty));
			return blueprintState != global::Game.Utils.DependencyObjectState.UndiscoveredBlueprint;
		}

		private bool RequiresUnobtainium(Context c)
		{
			string dependsOn;
			// This is a substring test on the whole dependsOn string, so any dependency containing
			// "Unobtainium" counts; a missing key gives false.
			return c.TryGetValue("dependsOn", out dependsOn) && dependsOn.Contains("Unobtainium");
		}

		public int GetNumberUnlocked(string category)
		{
			int unlocked = 0;
			foreach (HullContext hull in mHullContext)
			{
				string hullCategory;
				int cb;
				// Counts hulls of the category whose "cb" is exactly 1, including hulls added by
				// HandleOnNewBlueprint.
				if (hull.ObjectContext.TryGetValue("hullCategory", out hullCategory) && hullCategory == category && hull.ObjectContext.TryGetValue("cb", out cb) && cb == 1)
				{
					unlocked++;
				}
			}
			return unlocked;
		}

		public string GetFireArc(string category)
		{
			// The first matching hull with an arc decides. A corvette gives "360", "90+90" becomes
			// "side", and other arcs are returned as written. Hulls without turretArc are passed
			// over, and no match gives null.
			foreach (HullContext hull in mHullContext)
			{
				string hullCategory;
				if (!hull.ObjectContext.TryGetValue("hullCategory", out hullCategory) || hullCategory != category)
				{
					continue;
				}
				if (category == "corvette")
				{
					return "360";
				}
				string turretArc;
				if (hull.ObjectContext.TryGetValue("turretArc", out turretArc))
				{
					if (turretArc == "90+90")
					{
						return "side";
					}
					return turretArc;
				}
			}
			return null;
		}

		private global::Game.Controllers.Base.BlueprintController FindBlueprintController(string id)
		{
			foreach (global::Game.Controllers.Base.BlueprintController item in Singleton<RootView>.Inst.BaseControl.FindAllObjectsOf<global::Game.Controllers.Base.BlueprintController>())
			{
				if (item.TypeId == id)
				{
					return item;
				}
			}
			return null;
		}

		protected override GameObject GetScrollingCardPrefabFromContextStr(string contextStr)
		{
			// Contexts tagged "TimedSale" under type.tag get the sale prefab; every other context
			// gets the default card prefab.
			string tag = Context.Root.Get(contextStr).GetValueOrElse("type.tag", string.Empty);
			if (tag == "TimedSale")
			{
				return mSaleItemPrefab;
			}
			return mScrollingCardPrefab;
		}

		protected override void SetScrollPos()
		{
			// Without a settings path, a scroll view or a saved value, the scroll bar is left
			// unchanged.
			if (string.IsNullOrEmpty(mClientSettingsScrollPositionPath) || mScrollView == null)
			{
				return;
			}
			UIPanel component = mScrollView.GetComponent<UIPanel>();
			float x = component.GetViewSize().x;
			float totalListWidth = GetTotalListWidth();
			if (!Singleton<ClientSettingsManager>.Inst.TryGetSetting<float>(mClientSettingsScrollPositionPath, out var savedScrollPosition))
			{
				return;
			}
			// The saved position is reused in the category section, or in a hull section that
			// reopens the last saved category; otherwise the list starts at 0.
			if (mIsCategorySection || (!string.IsNullOrEmpty(mClientSettingsLastCategoryPath) && !string.IsNullOrEmpty(mCurrentCategory) && Singleton<ClientSettingsManager>.Inst.TryGetSetting<string>(mClientSettingsLastCategoryPath, out var savedCategory) && savedCategory == mCurrentCategory))
			{
				// A list no wider than the view has nothing to scroll: a 600-wide list in an
				// 800-wide view is set to 0, whatever was saved.
				if (totalListWidth > x)
				{
					mScrollView.horizontalScrollBar.value = savedScrollPosition;
				}
				else
				{
					mScrollView.horizontalScrollBar.value = 0f;
				}
			}
			else
			{
				mScrollView.horizontalScrollBar.value = 0f;
			}
		}

		protected override void DestroyCardList()
		{
			base.DestroyCardList();
			// Leaving a hull section records its category, which SetScrollPos compares to decide
			// whether to restore the scroll position.
			if (!mIsCategorySection && !string.IsNullOrEmpty(mClientSettingsLastCategoryPath) && !string.IsNullOrEmpty(mCurrentCategory))
			{
				Singleton<ClientSettingsManager>.Inst.SetSetting(mClientSettingsLastCategoryPath, mCurrentCategory);
			}
		}

		public override void BackButtonClose()
		{
			if (mIsCategorySection)
			{
				Close();
			}
			else
			{
				// Runs while the hull-section flag is still set, so the category is saved; the
				// categories are then rebuilt from the current mHullContext without gathering
				// hulls again.
				DestroyCardList();
				InitialiseCategorySection();
			}
		}

		/// <summary>
		/// Names are matched to the data's hullCategory strings, so they must equal them exactly,
		/// including case.
		/// </summary>
		private enum HULL_CATEGORIES
		{
			corvette = 0,
			frigate = 1,
			cruiser = 2,
			artillery = 3,
			battleship = 4,
			destroyer = 5,
			cutter = 6,
			carrier = 7,
			flagship = 8,
			defender = 9
		}

		/// <summary>
		/// One listed hull: its "objects.&lt;type&gt;" context path, its type name and its object
		/// context.
		/// </summary>
		private struct HullContext
		{
			internal string ContextPath;

			internal string TypeName;

			internal Context ObjectContext;
		}
	}
}
