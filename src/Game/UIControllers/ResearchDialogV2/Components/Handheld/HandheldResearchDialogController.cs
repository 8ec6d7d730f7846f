/*
 * Drives a horizontally scrolling card dialog for one lab's research, which moves between three
 * levels: category cards grouped under tabs, the item cards inside one research group, and a flat
 * list of items counted as researchable. InitDialog has to run first. It finds the lab from the
 * init data, picks that lab's technology id list by tech type, filters the list into a
 * researchable list and per-tab lists, builds the tabs, registers events and shows the category
 * level. Tab selection, card selection, the researchable switch, research completion and the back
 * button each tear down the current cards and rebuild one level. Client settings carry the last
 * tab, the last category and the scroll position between visits.
 */
#region using

using System.Collections.Generic;
using Game.Controllers.Base;
using Game.Entity;
using Game.UIControllers.Common.MultiStateButton;
using Game.UIControllers.Common.ScrollingCardDialog;
using Game.UIControllers.Common.Tab;
using Game.UIControllers.ResearchDialogV2.InitData;
using Game.UIControllers.TBar.Components;
using Lib.Core;
using Lib.Core.Logging;
using Lib.Core.Utils;
using Lib.Engine.ClientSettings;
using Lib.Engine.Components;
using Lib.Engine.GameData;
using Lib.Engine.UIManagement;
using UnityEngine;

#endregion

namespace Game.UIControllers.ResearchDialogV2.Components.Handheld
{
	public class HandheldResearchDialogController : ScrollingCardDialogController, IResearchDialogPropertyInit
	{
		#region types

		/// <summary>
		/// Holds which of the three views is on screen. Card fade-in, card replacement, scroll
		/// restore, card teardown and the back button all branch on the current value.
		/// </summary>
		private enum Level
		{
			Category,
			Item,
			Researchable
		}

		#endregion

		#region consts

		private const int DEFAULT_CARD_HEIGHT = 544;

		private const int TABBED_CARD_HEIGHT = 468;

		private const float DEFAULT_ANCHOR_TOP = 0;
		/// <summary>
		/// Top offset for the scroll area while the tab strip is visible. It moves the area down
		/// below the tabs, and goes with the card table offset of -36.5 set in
		/// SetCategoryAnchorAndTabs.
		/// </summary>
		private const float TABBED_ANCHOR_TOP = -73;

		/// <summary>
		/// These three keys build the dialog key per level and tech type. For example, tech type
		/// "TAL" at category level gives "res.TAL.cat".
		/// </summary>
		private const string RESEARCH_KEY = "res";

		private const string CATEGORY_KEY = "cat";

		private const string ITEM_KEY = "item";

		#endregion

		#region logger

		private static readonly Logger log = Log.GetLoggerForClass(typeof (HandheldResearchDialogController));

		#endregion

		#region dependancies

		[SerializeField] private GameObject mResearchItemCardPrefab;

		[SerializeField] private UIPanel mScrollableArea;

		[SerializeField] private GameObject mTabs;

		[SerializeField] private ContextPathComponent mHeaderContext;

		[SerializeField] private LabTabList[] mLabTabs;

		[SerializeField] private TabGroupManager mTabManager;

		[SerializeField] private GameObject mTabPrefab;

		[SerializeField] private GameObject mBG;

		[SerializeField] private ContextLabelComponent mNoResearchableMessage;

		[SerializeField] private MultiStateButton mResearchableSwitch;

		#endregion

		#region variables

		/// <summary>
		/// Holds the "objects."-prefixed paths that passed the filters in FindResearchableItems.
		/// The list is cleared and refilled on init and after every research completion.
		/// </summary>
		private List<string> mResearchableTechnology = new List<string>();

		/// <summary>
		/// Holds the "type" value of the group opened at item level, or empty when the group has
		/// none. SetScrollPos and DestroyCardList compare it against the stored last category.
		/// </summary>
		private string mCurrentCategory;

		#endregion

		public ModuleController Lab
		{
			get { return mLabController; }
		}

		public string[] ResearchTechnology
		{
			get { return mResearchTechnology; }
		}

		public Dictionary<string, List<string>> ResearchList
		{
			get { return mResearchList; }
		}

		/// <summary>
		/// Set when the default tab differs from the stored last tab. The next DestroyCardList then
		/// drops the scroll-position path and clears this flag again.
		/// </summary>
		bool mInit = false;

		string mLastTab = null;
		/// <summary>
		/// Becomes true once a stored scroll position has been applied at category level, so it is
		/// not applied again on that tab. Leaving for the item or researchable level resets it.
		/// </summary>
		bool mLastTabSelected = false;

		/// <summary>
		/// Tab handlers are added only when a tab manager is assigned. The switch and the lab are
		/// used without a check, so mLabController must already be set by InitDialog.
		/// </summary>
		protected override void RegisterControllerEvents()
		{
			base.RegisterControllerEvents();
			if (mTabManager != null)
			{
				mTabManager.OnTabSelectedEvent += HandleOnSelectTab;
				mTabManager.OnDefaultTabSelectedEvent += HandleOnDefaultTabSelectedEvent;
			}
			mResearchableSwitch.OnSelectedChanged += ToggleResearchableMode;
			mLabController.OnResearchComplete += HandleOnResearchComplete;
		}

		protected override void UnregisterControllerEvents()
		{
			base.UnregisterControllerEvents();
			if (mTabManager != null)
			{
				mTabManager.OnTabSelectedEvent -= HandleOnSelectTab;
				mTabManager.OnDefaultTabSelectedEvent -= HandleOnDefaultTabSelectedEvent;
			}
			mResearchableSwitch.OnSelectedChanged -= ToggleResearchableMode;
			mLabController.OnResearchComplete -= HandleOnResearchComplete;
		}

		/// <summary>
		/// The researchable list is refreshed on every completion so it is current whenever it is
		/// next shown. Cards are rebuilt at once only when the researchable level is the one on
		/// screen.
		/// </summary>
		private void HandleOnResearchComplete(string id)
		{
			FindResearchableItems();
			if (mCurrentLevel == Level.Researchable)
			{
				DestroyCardList();
				mScrollView.ResetPosition();
				InitialiseResearchableSection();
			}
		}

		private ModuleController mLabController = null;
		private string[] mResearchTechnology = null;
		private string mTechType;
		private string mLabId;
		/// <summary>
		/// Maps a tab id (a filter enum name) to "/objects."-prefixed item paths across the whole
		/// lab.
		/// </summary>
		private Dictionary<string, List<string>> mResearchCategoryList = null;
		private bool mIsCategorySection = false;
		private Level mCurrentLevel = Level.Category;
		/// <summary>
		/// Maps "/researchCategories.&lt;group&gt;" section paths to item paths for the selected
		/// tab only. It is rebuilt each time the category level is shown.
		/// </summary>
		private Dictionary<string, List<string>> mResearchList = null;

		public void InitDialog(ResearchDialogInitData data)
		{
			mLabController =
				RootView.Inst.BaseControl.FindObj(data.LabId) as ModuleController;
			mHeaderContext.Path = mLabController.FullContextStr;

			mLabController.CurrentContext.TryGetValue("type.techType", out mTechType);

			mResearchTechnology = null;
			// Only these three tech types select a list, and FindResearchableItems and
			// CategoriseResearch both read its length, so the lab's tech type needs to be one of
			// them.
			if (mTechType == "NAL")
			{
				mResearchTechnology = Singleton<RootView>.Inst.NALResearchItems();
			}
			else if (mTechType == "TAL")
			{
				mResearchTechnology = Singleton<RootView>.Inst.TALResearchItems();
			}
			else if (mTechType == "WEL")
			{
				mResearchTechnology = Singleton<RootView>.Inst.WELResearchItems();
			}

			FindResearchableItems();
			CategoriseResearch();

			LabTabList actualList = null;
			// The first tab definition list whose lab string equals the tech type decides which
			// tabs may appear.
			for (int i = 0; i < mLabTabs.Length; ++i)
			{
				if (mLabTabs[i].lab == mTechType)
				{
					actualList = mLabTabs[i];
					break;
				}
			}

			if (actualList != null)
			{
				List<Tab> tabList = new List<Tab>(mResearchCategoryList.Keys.Count);
				int count = 0;

				// A tab is built only if at least one categorised item maps to it. For example, if
				// Hull, Cargo and Mega are defined but items fall only under Hull and Mega, two
				// tabs are built.
				for (int i = 0; i < actualList.Tabs.Length; ++i)
				{
					if (mResearchCategoryList.ContainsKey(actualList.Tabs[i].Tab.ToString()))
					{
						tabList.Add(AddTab(actualList.Tabs[i]));
						++count;
					}
				}

				// A tab must be selected before InitialiseCategorySection runs, because that
				// method reads the selected tab's id.
				mTabManager.mTabs = tabList.ToArray();
				mTabManager.SortTabs();
				mTabManager.InitTabs();
				mTabManager.SelectDefaultTab();
			}
			RegisterControllerEvents();
			InitialiseCategorySection();
		}

		private void ToggleResearchableMode()
		{
			// Teardown runs while mCurrentLevel still holds the old level, so DestroyCardList
			// saves the last tab or category of the view being left.
			DestroyCardList();
			mScrollView.ResetPosition();

			if (mResearchableSwitch.Selected)
			{
				InitialiseResearchableSection();
			}
			else
			{
				InitialiseCategorySection();
			}
		}

		private void InitialiseCategorySection()
		{
			// With tech type "WEL" this gives "res.WEL.cat". The key is handed to
			// SetClientSettingsPaths before the last-tab setting is read from
			// mClientSettingsLastTabPath.
			mDialogKeyRef = StringUtil.EmptyStringBuilder.Append(RESEARCH_KEY).Append(".").Append(
				mTechType).Append(".").Append(CATEGORY_KEY).ToString();
			SetClientSettingsPaths(mDialogKeyRef);

			NGUITools.SetActive(mBG, true);

			SetCategoryAnchorAndTabs();

			string lastTab;

			if (Singleton<ClientSettingsManager>.Inst.TryGetSetting(mClientSettingsLastTabPath, out lastTab))
			{
				mLastTab = lastTab;
			}


			// The game's tech version falls back to 0 when the feature value is missing. It is
			// compared per item by ValidTechVersion below.
			int techVersion = 0;
			if (!Context.Root.TryGetValue("instances.base.GameFeatures.tech", out techVersion))
			{
				techVersion = 0;
			}

			var platformID = RootView.Inst.PlatformComms.PlatformType.ToString();


			// The dictionary is reused and emptied, so only the selected tab's groups remain in
			// it.
			if (mResearchList == null)
			{
				mResearchList = new Dictionary<string, List<string>>();
			}
			else
			{
				mResearchList.Clear();
			}

			List<string> researchtabGroup;
			// If the selected tab has no categorised items, the method logs and returns, and no
			// cards are shown.
			if (!mResearchCategoryList.TryGetValue(mTabManager.GetSelectedTab().mTabId, out researchtabGroup))
			{
				log.Info("HandleResearchDialogController.InitialiseCategorySection : Trying to load a tab (",
					mTabManager
						.GetSelectedTab().mTabId, ") for which there is no research data");
				log.Remote("ERROR.HandleResearchDialogController.InitialiseCategorySection",
					"Trying to load a tab for which there is no research data");
				return;
			}

			var tempHeaderPaths = new List<string>();
			// An item is kept when its computed tab matches the selected tab, it has a non-empty
			// researchGroup and it passes ValidTechVersion. For example, groups "A", "A", "B" give
			// two sections, so two category cards.
			for (int i = 0; i < researchtabGroup.Count; ++i)
			{
				var context = Context.Root.Get(researchtabGroup[i]);
				string group;
				if (DetermineTabGroup(context).ToString() == mTabManager.GetSelectedTab().mTabId &&
				    context.TryGetValue("researchGroup", out group) && !string.IsNullOrEmpty(group))
				{
					string sectionPath = StringUtil.EmptyStringBuilder.Append("/researchCategories.").Append(group).ToString();

					if (Singleton<ResearchHelper>.Inst.ValidTechVersion(context, platformID, techVersion))
					{
						List<string> catList;

						if (!mResearchList.TryGetValue(sectionPath, out catList))
						{
							catList = new List<string>();
							mResearchList.Add(sectionPath, catList);
						}

						catList.Add(researchtabGroup[i]);

						// This list keeps sections in first-seen order, which avoids relying on
						// the dictionary's key order.
						if (!tempHeaderPaths.Contains(sectionPath))
						{
							tempHeaderPaths.Add(sectionPath);
						}
					}
				}
			}

			InitialiseCardsFromStrings(tempHeaderPaths);
		}

		/// <summary>
		/// Opens one research group. The path is a section key from mResearchList, taken from the
		/// id of the selected category card.
		/// </summary>
		private void InitialiseItemSection(string contextPath)
		{
			mDialogKeyRef = StringUtil.EmptyStringBuilder.Append(RESEARCH_KEY).Append(".").Append(mTechType).Append(
				".").Append(ITEM_KEY).ToString();

			NGUITools.SetActive(mBG, false);

			SetItemAnchorAndTabs();

			mLastTabSelected = false;

			// An empty category turns off both saving and restoring of the last category.
			if (!Context.Root.Get(contextPath).TryGetValue("type", out mCurrentCategory))
			{
				mCurrentCategory = string.Empty;
			}

			List<string> techList;
			// A path that is not a known section shows no cards.
			if (mResearchList.TryGetValue(contextPath, out techList))
			{
				InitialiseCardsFromStrings(techList);
			}
		}

		private void InitialiseResearchableSection()
		{
			NGUITools.SetActive(mBG, false);

			if (mTabs != null)
			{
				mTabs.SetActive(false);
			}

			SetAnchorAndTabs(DEFAULT_ANCHOR_TOP, Vector3.zero);

			mLastTabSelected = false;
			// The level is set before cards are built, so HandleOnCardFadedIn and
			// ReplaceLoadingCard use the research item card prefab.
			mCurrentLevel = Level.Researchable;

			// With nothing researchable the message is shown instead. Its text is replaced only
			// when the lab is at max level; otherwise its current text stays.
			if (mResearchableTechnology.Count > 0)
			{
				InitialiseCardsFromStrings(mResearchableTechnology);
			}
			else if (mNoResearchableMessage != null)
			{
				NGUITools.SetActive(mNoResearchableMessage.gameObject, true);

				if (mLabController.IsMaxLevel)
				{
					mNoResearchableMessage.SetText("[/s.research_no_avail_max]");
				}
			}
		}

		/// <summary>
		/// Rebuilds mResearchableTechnology from mResearchTechnology. The paths made here have no
		/// leading "/", unlike those made in CategoriseResearch.
		/// </summary>
		private void FindResearchableItems()
		{
			mResearchableTechnology.Clear();

			int techVersion = 0;
			if (!Context.Root.TryGetValue("instances.base.GameFeatures.tech", out techVersion))
			{
				techVersion = 0;
			}

			var platformID = RootView.Inst.PlatformComms.PlatformType.ToString();

			for (int i = 0; i < mResearchTechnology.Length; ++i)
			{
				string path = StringUtil.EmptyStringBuilder.Append("objects.").Append(mResearchTechnology[i]).ToString();
				Context c = Context.Root.Get(path);

				string platform;
				// Skipped when a non-empty platforms value exists and does not contain this
				// platform's name.
				if (c.TryGetValue("platforms", out platform) &&
				    !string.IsNullOrEmpty(platform) && !platform.Contains(platformID))
				{
					continue;
				}

				int ctechVersion;
				// Skipped when the item needs a higher tech version than the game has. For
				// example, game 2 and item 3 is skipped; a missing techVersion passes.
				if (c.TryGetValue("techVersion", out ctechVersion) && techVersion < ctechVersion)
				{
					continue;
				}

				string depends;
				// Skipped when dependsOn contains "Unobtainium".
				if (c.TryGetValue("dependsOn", out depends) && depends.Contains("Unobtainium"))
				{
					continue;
				}

				// Only entries with a positive "cb" value count as researchable now. Entries
				// filtered out above by platform, tech version or dependency never reach this check.
				int cb;
				if (c.TryGetValue("cb", out cb) && cb > 0)
				{
					mResearchableTechnology.Add(path);
				}
			}
		}

		/// <summary>
		/// Groups every technology id by tab for InitDialog and InitialiseCategorySection. Validity
		/// is left to ResearchHelper.ValidTechVersion instead of the inline checks in
		/// FindResearchableItems.
		/// </summary>
		private void CategoriseResearch()
		{
			mResearchCategoryList = new Dictionary<string, List<string>>();
			int techVersion = Context.Root.GetValueOrElse("instances.base.GameFeatures.tech", 0);
			var platformID = RootView.Inst.PlatformComms.PlatformType.ToString();

			for (int i = 0; i < mResearchTechnology.Length; ++i)
			{
				// This single id is left out of the tabs but can still appear in the researchable
				// list.
				if (mResearchTechnology[i] == "RES_HUL_REB_LBR_MET_02")
				{
					continue;
				}

				string path = StringUtil.EmptyStringBuilder.Append("/objects.").Append(mResearchTechnology[i]).ToString();
				Context entry = Context.Root.Get(path);

				string categoryTab = DetermineTabGroup(entry).ToString();

				if (Singleton<ResearchHelper>.Inst.ValidTechVersion(entry, platformID, techVersion))
				{
					List<string> itemList;
					if (!mResearchCategoryList.TryGetValue(categoryTab, out itemList))
					{
						itemList = new List<string>();
						mResearchCategoryList.Add(categoryTab, itemList);
					}

					itemList.Add(path);
				}
			}
		}


		/// <summary>
		/// At category level the base class handles fade-in. Otherwise a loading card that has
		/// faded in is replaced by a research item card at the same position and loading index, and
		/// any other card is passed to DestroyLoadingCard.
		/// </summary>
		protected override void HandleOnCardFadedIn(ScrollingCardController obj)
		{
			if (mCurrentLevel == Level.Category)
			{
				base.HandleOnCardFadedIn(obj);
			}
			else
			{
				if (obj.IsLoading)
				{
					var card = AddCard(obj.InstanceString, mResearchItemCardPrefab);
					card.transform.localPosition = obj.gameObject.transform.localPosition;
					card.LoadingCardIndex = obj.LoadingCardIndex;
					card.FadeIn();
				}
				else
				{
					DestroyLoadingCard(obj);
				}
			}
		}

		protected override void ReplaceLoadingCard(LoadingCardController loadingCard)
		{
			if (mCurrentLevel == Level.Category)
			{
				base.ReplaceLoadingCard(loadingCard);
			}
			else
			{
				// Unsubscribing stops this placeholder from asking for a second replacement once
				// loading is ready.
				loadingCard.OnLoadReady -= OnLoadingCardReady;

				var card = AddCard(loadingCard.InstanceString, mResearchItemCardPrefab);
				card.transform.localPosition = loadingCard.gameObject.transform.localPosition;
				card.LoadingCardIndex = loadingCard.LoadingCardIndex;
				card.FadeIn();
			}
		}

		private void SetCategoryAnchorAndTabs()
		{
			mCurrentLevel = Level.Category;
			if (mTabs != null)
			{
				mTabs.SetActive(true);
			}

			SetAnchorAndTabs(TABBED_ANCHOR_TOP, new Vector3(0, -36.5f, 0));
		}

		private void SetItemAnchorAndTabs()
		{
			mCurrentLevel = Level.Item;

			if (mTabs != null)
			{
				mTabs.SetActive(false);
			}

			SetAnchorAndTabs(0.0f, Vector3.zero);
		}

		/// <summary>
		/// The scroll area's top is anchored to its parent's top plus the given offset.
		/// UpdateAnchors applies this at once, before the card table moves and the scroll resets.
		/// </summary>
		private void SetAnchorAndTabs(float anchorTop, Vector3 tablePos)
		{
			if (mScrollableArea != null)
			{
				mScrollableArea.topAnchor.Set(1f, anchorTop);
				mScrollableArea.UpdateAnchors();
			}

			mCardTable.transform.localPosition = tablePos;
			mScrollView.ResetPosition();
		}

		/// <summary>
		/// The selected card's id is used as the section key for the item level.
		/// </summary>
		protected override void HandleOnCardSelected(ScrollingCardController obj)
		{
			base.HandleOnCardSelected(obj);
			mScrollView.ResetPosition();
			InitialiseItemSection(obj.CardId);
		}

		/// <summary>
		/// An inspector-set tab definition: the filter it shows and the sprite for its tab button.
		/// </summary>
		[System.Serializable]
		public class LabTab : SyviTia
		{
			public TBarHelper.CATEGORY_FILTERS Tab;
			public string SpriteName;
		}

		/// <summary>
		/// The tab definitions for one lab, matched by comparing lab with the tech type.
		/// </summary>
		[System.Serializable]
		public class LabTabList : SyviTia
		{
			public string lab;
			public LabTab[] Tabs;
		}

		/// <summary>
		/// Adds the tab prefab under the manager's layout grid. Returns null when the prefab has no
		/// ResearchTab component, and that null is still added to the array in InitDialog.
		/// </summary>
		public Tab AddTab(HandheldResearchDialogController.LabTab tab)
		{
			GameObject g = NGUITools.AddChild(mTabManager.mLayouGrid.gameObject, mTabPrefab);
			ResearchTab rt = g.GetComponent<ResearchTab>();
			if (rt != null)
			{
				// Add the tab with the details of our new object and the tab groupManager
				rt.InitTab(tab.Tab, tab.SpriteName, mTabManager, this);

				return rt;
			}

			return null;
		}

		private void HandleOnSelectTab(Tab tab)
		{
			IsScrolling = false;
			DestroyCardList();
			mScrollView.ResetPosition();
			InitialiseCategorySection();
		}

		/// <summary>
		/// After the default selection, this switches to the stored last tab. If the two differ,
		/// mInit makes the next teardown drop the stored scroll position.
		/// </summary>
		private void HandleOnDefaultTabSelectedEvent()
		{
			if (mLastTab != mTabManager.GetSelectedTab().mTabId)
			{
				mInit = true;
			}

			mTabManager.SelectTabByString(mLastTab);
		}

		/// <summary>
		/// An explicit researchTabCategory wins. Otherwise the tab comes from researchItem.filter
		/// and the slot restriction, with "Equipment" in the filter choosing the Ship variant over
		/// the Base one.
		/// </summary>
		public static TBarHelper.CATEGORY_FILTERS DetermineTabGroup(Context c)
		{
			string tabType;
			if (c.TryGetValue("researchTabCategory", out tabType))
			{
				TBarHelper.CATEGORY_FILTERS category;
				// IsDefined is needed because Enum.TryParse also accepts numeric strings such as
				// "999", which parse but name no member.
				if (System.Enum.TryParse(tabType, out category) && System.Enum.IsDefined(typeof (TBarHelper.CATEGORY_FILTERS), category))
				{
					return category;
				}
			}

			string type;
			c.TryGetValue("researchItem.filter", out type);
			type = type ?? string.Empty;
			if (type.Contains("Hull"))
			{
				return TBarHelper.CATEGORY_FILTERS.Hull;
			}

			bool hasEquip = type.Contains("Equipment");

			string equipSlot;
			c.TryGetValue("researchItem.equipSlotRestriction", out equipSlot);
			// Slot checks run in the order AM, SP, HI, MG. For example, "Equipment" with "SP"
			// gives Ship_Special, an empty filter with "HI" gives Base_Shield, and an unmatched
			// slot gives a weapon tab.
			if (equipSlot != string.Empty && equipSlot != null)
			{
				if (equipSlot.Contains("AM"))
				{
					if (hasEquip)
					{
						return TBarHelper.CATEGORY_FILTERS.Ship_Armor;
					}
					else
					{
						return TBarHelper.CATEGORY_FILTERS.Base_Armor;
					}
				}
				if (equipSlot.Contains("SP"))
				{
					if (type.Contains("Resource"))
					{
						return TBarHelper.CATEGORY_FILTERS.Cargo;
					}
					else
					{
						if (hasEquip)
						{
							return TBarHelper.CATEGORY_FILTERS.Ship_Special;
						}
						else
						{
							return TBarHelper.CATEGORY_FILTERS.Base_Special;
						}
					}
				}
				if (equipSlot.Contains("HI"))
				{
					if (hasEquip)
					{
						return TBarHelper.CATEGORY_FILTERS.Ship_Shield;
					}
					else
					{
						return TBarHelper.CATEGORY_FILTERS.Base_Shield;
					}
				}
				if (equipSlot.Contains("MG"))
				{
					return TBarHelper.CATEGORY_FILTERS.Mega;
				}

				if (hasEquip)
				{
					return TBarHelper.CATEGORY_FILTERS.Ship_Weapon;
				}
				else
				{
					return TBarHelper.CATEGORY_FILTERS.Base_Weapon;
				}
			}

			// No Hull filter and no slot restriction results in None.
			return TBarHelper.CATEGORY_FILTERS.None;
		}


		/// <summary>
		/// Only HandheldResearchItemCard instances are set up. Each receives the current card count
		/// as its index, plus the context path and the lab.
		/// </summary>
		protected override void SetupCardData(ScrollingCardController c, string contextStr)
		{
			var card = c as HandheldResearchItemCard;
			if (card != null)
			{
				card.Init(mCardList.Count, contextStr, mLabController);
			}
		}

		/// <summary>
		/// The stored position is restored only at category level on the unrestored last tab, or at
		/// item level when the category matches the stored one. A list narrower than the panel
		/// scrolls to 0, and with no stored value nothing changes.
		/// </summary>
		protected override void SetScrollPos()
		{
			if (string.IsNullOrEmpty(mClientSettingsScrollPositionPath) || mScrollView == null)
			{
				return;
			}

			var panel = mScrollView.GetComponent<UIPanel>();

			float panelWidth = panel.GetViewSize().x;
			float listWidth = GetTotalListWidth();

			string lastCategory;
			float scrollPos;

			if (Singleton<ClientSettingsManager>.Inst.TryGetSetting(mClientSettingsScrollPositionPath, out scrollPos))
			{
				// Tab/Research Loaded - or an item has been loaded that is in the same category as was previously open
				if ((mCurrentLevel == Level.Category && !mLastTabSelected && mLastTab == mTabManager.GetSelectedTab().mTabId)
					||
				    (mCurrentLevel == Level.Item && !string.IsNullOrEmpty(mClientSettingsLastCategoryPath) &&
				     !string.IsNullOrEmpty(mCurrentCategory) &&
				     Singleton<ClientSettingsManager>.Inst.TryGetSetting(mClientSettingsLastCategoryPath,
					     out lastCategory) && lastCategory == mCurrentCategory))
				{
					// For example, with a panel 1000 wide and a list 800 wide, the bar goes to 0
					// even when 0.6 is stored.
					if (listWidth > panelWidth)
					{
						mScrollView.horizontalScrollBar.value = scrollPos;
					}
					else
					{
						mScrollView.horizontalScrollBar.value = 0;
					}

					if (mCurrentLevel == Level.Category)
					{
						mLastTabSelected = true;
					}
				}
				else
				{
					mScrollView.horizontalScrollBar.value = 0;
				}
			}
		}

		protected override void DestroyCardList()
		{
			// An empty path makes SetScrollPos return early. InitialiseCategorySection calls
			// SetClientSettingsPaths again later.
			if (mInit || mCurrentLevel == Level.Researchable)
			{
				mClientSettingsScrollPositionPath = string.Empty;
				mInit = false;
			}

			base.DestroyCardList();

			if (mCurrentLevel == Level.Item)
			{
				// Set the previous category if there is one selected
				if (!string.IsNullOrEmpty(mClientSettingsLastCategoryPath) && !string.IsNullOrEmpty(mCurrentCategory))
				{
					Singleton<ClientSettingsManager>.Inst.SetSetting(mClientSettingsLastCategoryPath, mCurrentCategory);
				}
			}
			else if (mCurrentLevel == Level.Category)
			{
				// Last tab which we looked at
				if (!string.IsNullOrEmpty(mClientSettingsLastTabPath))
				{
					Singleton<ClientSettingsManager>.Inst.SetSetting(mClientSettingsLastTabPath,
						mTabManager.GetSelectedTab().
							mTabId);
				}
			}

			if (mNoResearchableMessage != null)
			{
				NGUITools.SetActive(mNoResearchableMessage.gameObject, false);
			}
		}

		/// <summary>
		/// At the researchable level only the switch is turned off here. At item level the cards
		/// are rebuilt as the category level of the current tab.
		/// </summary>
		public override void BackButtonClose()
		{
			if (mCurrentLevel == Level.Category)
			{
				Close();
			}
			else if (mCurrentLevel == Level.Researchable)
			{
				mResearchableSwitch.Selected = false;
			}
			else
			{
				DestroyCardList();
				mScrollView.ResetPosition();
				InitialiseCategorySection();
			}
		}
	}
}
