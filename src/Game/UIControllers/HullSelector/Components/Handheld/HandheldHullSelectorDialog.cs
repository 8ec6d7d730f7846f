/*
 * Runs a handheld dialog where the player moves from hull types down to single hulls, shown as
 * scrolling cards and filtered by a Recent, Assigned or Unassigned tab. On Awake it hooks tab,
 * settings and ship-factory events, then scans the base for ship controllers and fills several
 * lists: available hulls, a non-blueprint subset of them, recently used hulls, and Rebel hulls
 * that are not available and whose blueprint is not undiscovered. The selected tab decides which
 * list and which fleet filter feed the card builders, and also the count helpers that cards call
 * back into. Card selection, tab changes, the back button and finished construction all clear the
 * cards and rebuild either the type or the hull section, which is tracked in mCurrentSection.
 */
using UnityEngine;
using Game.Controllers.Base;
using Lib.Core.Utils;
using Game.Controllers;
using Game.Entity;
using Lib.Engine.GameData;
using System.Collections.Generic;
using Game.UIControllers.Common.Tab;
using Lib.Engine.ClientSettings;
using Game.Utils;
using Lib.Engine.Components;

namespace Game.UIControllers.HullSelector.Components.Handheld
{
	public class HandheldHullSelectorDialog : global::Game.UIControllers.Common.ScrollingCardDialog.ScrollingCardDialogController
	{
        /// <summary>
        /// These tab ids are compared against the selected tab's mTabId. Any other id falls through
        /// to the unfiltered branches of the section builders and counters.
        /// </summary>
        public const string TAB_RECENT = "recent";
        public const string TAB_ASSIGNED = "assigned";
        public const string TAB_UNASSIGNED = "unassigned";
        private const int DEFAULT_CARD_HEIGHT = 544;
        private const int TABBED_CARD_HEIGHT = 468;
        private const float DEFAULT_ANCHOR_TOP = 0;
        /// <summary>
        /// These are top-anchor offsets for the scroll area. -73 leaves room for the tab strip in
        /// the type section, and 0 fills that space once the tabs are hidden in the hull section.
        /// </summary>
        private const float TABBED_ANCHOR_TOP = -73;
        [SerializeField]
		private GameObject mTypeCardPrefab;
		[SerializeField]
		private GameObject mHullCardPrefab;
        [SerializeField]
        private HULL_CATEGORIES[] mCategories;
        [SerializeField]
        private GameObject mTabs;
        [SerializeField]
        private UIPanel mScrollableArea;
        [SerializeField]
        private GameObject mNoAvailShips;
        [SerializeField]
        private GameObject mBG;

        /// <summary>
        /// Holds Rebel hull entries that are not available, have a nonzero type.max and have a
        /// blueprint state other than undiscovered. SetupCardData reads them through
        /// SFHullControllers.
        /// </summary>
        private List<BaseShipController> mSFHullControllers = new List<BaseShipController>();
        /// <summary>
        /// Holds every available ship controller in the base. The Assigned, Unassigned and fallback
        /// branches all filter this list by IsInFleet.
        /// </summary>
        private List<BaseShipController> mHullControllers = new List<BaseShipController>();
        /// <summary>
        /// Holds the available hulls whose type.dependsOn names no Blueprint-tagged entry.
        /// ReplaceInHullList keeps it in step with the main list.
        /// </summary>
        private List<BaseShipController> mRebelHullControllers = new List<BaseShipController>();
        /// <summary>
        /// Holds controllers for recently used hulls that were not in a fleet when loaded. It feeds
        /// the Recent tab and decides whether that tab is shown.
        /// </summary>
        private List<BaseShipController> mRecentHullControllers = new List<BaseShipController>();
        /// <summary>
        /// Holds ids of recent hulls already tracked, so OnRecentHullAdded ignores repeats.
        /// </summary>
        private List<string> mRecentHulls = new List<string>();

        /// <summary>
        /// Starts as category, the enum's first member, until a section builder sets it to type or
        /// hull. While it is category, HandleOnCardFadedIn and ReplaceLoadingCard defer to the base
        /// class.
        /// </summary>
        private HULL_SELECTOR_SECTION mCurrentSection;
        private string mCurrentType;
		protected ModuleController mShipFactoryController;
        /// <summary>
        /// True whenever the factory's state tag is anything other than "idle". It is refreshed on
        /// every context-menu state change of the factory.
        /// </summary>
        protected bool mShipFactoryBusy = false;

        private BaseFleetController mSelectedFleet;
        private string mSelectedSlot;

        /// <summary>
        /// Set at the end of InitialiseHullList. Tab events that arrive earlier are ignored, so
        /// they cannot build cards from lists that are still empty.
        /// </summary>
        private bool mListInitted;

        [SerializeField]
        private TabGroupManager mTabManager;

        public BaseFleetController SelectedFleet
        {
            get { return mSelectedFleet; }
        }
        public string SelectedSlot
        {
            get { return mSelectedSlot; }
        }

        private enum HULL_CATEGORIES
        {
            corvette,
            frigate,
            cruiser,
            artillery,
            battleship,
            destroyer,
            cutter,
            carrier,
            defender
        }

        private enum HULL_SELECTOR_SECTION
        {
            category,
            type,
            hull
        }

        /// <summary>
        /// Events are hooked before the hull scan, so a tab event raised in between is dropped by
        /// the mListInitted guard. RegisterShipFactory also runs before the scan and expects the
        /// base to hold a "ShipFactory" object that is a ModuleController.
        /// </summary>
        protected override void Awake()
        {
            base.Awake();
            RegisterControllerEvents();
            RegisterShipFactory();
            InitialiseHullList();
        }

        /// <summary>
        /// Stores the fleet and slot this selection is for. In this class they are only exposed
        /// through SelectedFleet and SelectedSlot.
        /// </summary>
        public virtual void Init(BaseFleetController SelectedFleet, string slotId)
        {
            mSelectedFleet = SelectedFleet;
            mSelectedSlot = slotId;
        }

        protected override bool NeedsUpdate()
        {
            return base.NeedsUpdate();
        }

        protected override void RegisterControllerEvents()
        {
            base.RegisterControllerEvents();
            // Without a tab manager no tab event reaches this dialog, so tab switches never
            // rebuild the cards.
            if (mTabManager != null)
            {
                mTabManager.OnTabSelectedEvent += HandleOnTabSelectedEvent;
                mTabManager.OnDefaultTabSelectedEvent += HandleOnDefaultTabSelectedEvent;
            }
            // Keeps mRecentHulls in step with ids that the client settings add after the scan.
            Singleton<ClientSettingsManager>.Inst.OnRecentHullAdded += OnRecentHullAdded;
        }
        protected override void UnregisterControllerEvents()
        {
            // Unhooks the factory, the tabs and the settings, and calls the base class last, the
            // reverse of the order in RegisterControllerEvents.
            if (mShipFactoryController != null)
            {
                mShipFactoryController.OnContextMenuStateChange -= OnShipFactoryStateChange;
                mShipFactoryController.OnConstructionComplete -= OnConstructionComplete;
            }
            if (mTabManager != null)
            {
                mTabManager.OnTabSelectedEvent -= HandleOnTabSelectedEvent;
                mTabManager.OnDefaultTabSelectedEvent -= HandleOnDefaultTabSelectedEvent;
            }
            Singleton<ClientSettingsManager>.Inst.OnRecentHullAdded -= OnRecentHullAdded;
            base.UnregisterControllerEvents();
        }

        /// <summary>
        /// Builds the lists in three passes: over the base's ship controllers, over the stored
        /// recent ids, and over the ship controllers again.
        /// </summary>
        public void InitialiseHullList()
        {
            mSFHullControllers.Clear();
            mHullControllers.Clear();
            mRebelHullControllers.Clear();
            BaseController c = Singleton<RootView>.Inst.BaseControl;
            var controllers = c.FindAllObjectsOf<BaseShipController>();
            foreach (BaseShipController controller in controllers)
            {
                // Available hulls go into the main list. Those not gated on a Blueprint-tagged
                // dependency also go into the non-blueprint list.
                if (controller.IsAvailableShip)
                {
                    mHullControllers.Add(controller);
                    if (!IsBlueprintItem(controller.CurrentContext))
                    {
                        mRebelHullControllers.Add(controller);
                    }
                }
            }
            // Recent ids are resolved in the current controller, and an id that finds nothing is
            // skipped. An id whose hull now sits in a fleet is dropped from the settings, so it
            // stops counting as recent.
            string[] recentHulls = Singleton<ClientSettingsManager>.Inst.GetRecentHulls();
            if (recentHulls.Length > 0)
            {
                for (int i = 0; i < recentHulls.Length; i++)
                {
                    BaseShipController recentCont = Singleton<RootView>.Inst.CurrentController.FindObj<BaseShipController>(recentHulls[i]);
                    if (recentCont != null)
                    {
                        if (recentCont.IsInFleet)
                        {
                            Singleton<ClientSettingsManager>.Inst.RemoveHull(recentCont.Id);
                        }
                        else
                        {
                            mRecentHullControllers.Add(recentCont);
                            mRecentHulls.Add(recentCont.Id);
                        }
                    }
                }
            }
            // This second pass over the same controllers keeps hulls that are not available, not
            // empty and not an EditHullController, with race "Rebel" and a nonzero type.max. Both
            // context reads must succeed for a hull to be kept.
            foreach (BaseShipController contr in c.FindAllObjectsOf<BaseShipController>())
            {
                string race;
                int maxAmount;
                if (!contr.IsAvailableShip && contr.HullCategory != BaseShipController.HULL_CATEGORIES.EmptyHull && !(contr is EditHullController) && contr.CurrentContext.TryGetValue("type.race", out race) && contr.CurrentContext.TryGetValue("type.max", out maxAmount) && maxAmount != 0 && race == "Rebel")
                {
                    // Only hulls whose blueprint state is anything but UndiscoveredBlueprint are
                    // listed.
                    DependencyObjectState state = DependencyUtils.GetBlueprintStateFromInstance(contr.CurrentContext);
                    if (state != DependencyObjectState.UndiscoveredBlueprint)
                    {
                        mSFHullControllers.Add(contr);
                    }
                }
            }
            mListInitted = true;
        }

        /// <summary>
        /// Rebuilds whichever section is showing after the lists change. It first refreshes tab
        /// visibility and clears the cards.
        /// </summary>
        public void ReinitSection()
        {
            RefreshTabs();
            DestroyCardList();
            // The hull section is rebuilt only while mHullControllers still holds a hull of
            // mCurrentType. Otherwise control falls through to the type section.
            if (mCurrentSection == HULL_SELECTOR_SECTION.hull)
            {
                foreach (BaseShipController cont in mHullControllers)
                {
                    if (cont.ShipType == mCurrentType)
                    {
                        InitialiseHullSection(mCurrentType);
                        return;
                    }
                }
            }
            // RefreshTabs hides an Assigned tab when no hull is in any fleet, so the selection
            // moves to Unassigned before the type cards are built.
            if (mTabManager.GetSelectedTab().mTabId == TAB_ASSIGNED && !HaveAssignedShips())
            {
                mTabManager.SelectTabByString(TAB_UNASSIGNED);
            }
            InitialiseTypeSection();
        }

        /// <summary>
        /// In each list, an entry with the same Id is swapped for the new controller, which moves
        /// to the end of the list, and a new Id is appended instead. Example: main list [A,B,C]
        /// with a new controller for B becomes [A,C,B'].
        /// </summary>
        public void ReplaceInHullList(BaseShipController bc)
        {
            string newId = bc.Id;
            bool found = false;
            foreach(BaseShipController contr in mHullControllers)
            {
                if (contr.Id == newId)
                {
                    // The removal inside the foreach is followed straight away by break, so the
                    // enumerator is never advanced after the list changes.
                    mHullControllers.Remove(contr);
                    mHullControllers.Add(bc);
                    found = true;
                    break;
                }
            }
            if (!found)
            {
                mHullControllers.Add(bc);
            }
            found = false;
            foreach (BaseShipController contr in mRebelHullControllers)
            {
                if (contr.Id == newId)
                {
                    mRebelHullControllers.Remove(contr);
                    mRebelHullControllers.Add(bc);
                    found = true;
                    break;
                }
            }
            // A new id joins the non-blueprint list only when IsBlueprintItem is false for its
            // context, matching the rule used in the scan.
            if (!found && !IsBlueprintItem(bc.CurrentContext))
            {
                mRebelHullControllers.Add(bc);
            }
            found = false;
            foreach (BaseShipController contr in mRecentHullControllers)
            {
                if (contr.Id == newId)
                {
                    mRecentHullControllers.Remove(contr);
                    mRecentHullControllers.Add(bc);
                    found = true;
                    break;
                }
            }
            // Unlike the other lists, the recent list takes any new id, so every hull passed in
            // here also appears under the Recent tab.
            if (!found)
            {
                mRecentHullControllers.Add(bc);
            }
        }

        private void RegisterShipFactory()
        {
            // The as cast yields null for an object that is not a module, and the next line
            // dereferences the result. The base must therefore hold a ModuleController under
            // "ShipFactory".
            mShipFactoryController = Singleton<RootView>.Inst.BaseControl.GetMainBaseObject("ShipFactory") as ModuleController;
            mShipFactoryController.OnContextMenuStateChange += OnShipFactoryStateChange;
            mShipFactoryController.OnConstructionComplete += OnConstructionComplete;
            UpdateShipFactoryState();
        }
        private void OnShipFactoryStateChange()
        {
            UpdateShipFactoryState();
        }
        /// <summary>
        /// Receives the id of a finished construction. The new controller is merged into the lists
        /// and the section is rebuilt, then every card in the new card list refreshes its content,
        /// such as ship counts.
        /// </summary>
        protected void OnConstructionComplete(string id)
        {
            BaseShipController cont = Singleton<RootView>.Inst.BaseControl.FindObj(id) as BaseShipController;
            ReplaceInHullList(cont);
            ReinitSection();
            foreach(global::Game.UIControllers.Common.ScrollingCardDialog.ScrollingCardController card in mCardList)
            {
                card.UpdateContent();
            }
        }
        private void UpdateShipFactoryState()
        {
            // Any state tag other than "idle", including null, counts as busy.
            string s = mShipFactoryController.GetCurrentStateTag();
            if (s == "idle")
            {
                mShipFactoryBusy = false;
            }
            else
            {
                mShipFactoryBusy = true;
            }
        }

        protected override void RegisterNewCardEvents(global::Game.UIControllers.Common.ScrollingCardDialog.ScrollingCardController c)
        {
            base.RegisterNewCardEvents(c);
        }

        /// <summary>
        /// A category card gets a path made of "/" followed by the full context string of the
        /// lowest-ordered entry in its category, found through SFHullControllers with the card id
        /// as the category. The lookup reads index 0, so every category card needs at least one
        /// matching entry.
        /// </summary>
        protected override void SetupCardData(global::Game.UIControllers.Common.ScrollingCardDialog.ScrollingCardController c, string contextStr)
        {
            base.SetupCardData(c, contextStr);
            HandheldHullCategoryCard hullCat = c as HandheldHullCategoryCard;
            if (hullCat != null)
            {
                hullCat.CategoryPath.Path = StringUtil.EmptyStringBuilder.Append("/").Append(SFHullControllers(hullCat.CardId, false)[0].FullContextStr).ToString();
            }
        }

        /// <summary>
        /// Builds one card per ShipType, using the first controller of each type found in the tab's
        /// list under its fleet filter. The cards are ordered by type.objectorder through TypeList.
        /// </summary>
        private void InitialiseTypeSection()
        {
            SetCategoryAnchorAndTabs();
            NGUITools.SetActive(mBG, true);
            mCurrentSection = HULL_SELECTOR_SECTION.type;
            if (mHeaderContextLabel != null)
            {
                mHeaderContextLabel.SetText("[/s.hull_selector:U]");
            }
            // The empty-state object shows only on the Unassigned tab, and only when no available
            // hull is outside a fleet.
            NGUITools.SetActive(mNoAvailShips, !HaveUnassignedShips() && mTabManager.GetSelectedTab().mTabId == TAB_UNASSIGNED);
            List<BaseShipController> HullControllers = new List<BaseShipController>();
            List<string> Types = new List<string>();
            if (mTabManager.GetSelectedTab().mTabId == TAB_RECENT)
            {
                foreach (BaseShipController shipcont in mRecentHullControllers)
                {
                    if (!Types.Contains(shipcont.ShipType))
                    {
                        Types.Add(shipcont.ShipType);
                        HullControllers = TypeList(shipcont, HullControllers);
                    }
                }
            }
            else if (mTabManager.GetSelectedTab().mTabId == TAB_ASSIGNED)
            {
                foreach (BaseShipController shipcont in mHullControllers)
                {
                    if (!Types.Contains(shipcont.ShipType) && shipcont.IsInFleet)
                    {
                        Types.Add(shipcont.ShipType);
                        HullControllers = TypeList(shipcont, HullControllers);
                    }
                }
            }
            else if (mTabManager.GetSelectedTab().mTabId == TAB_UNASSIGNED)
            {
                foreach (BaseShipController shipcont in mHullControllers)
                {
                    if (!Types.Contains(shipcont.ShipType) && !shipcont.IsInFleet)
                    {
                        Types.Add(shipcont.ShipType);
                        HullControllers = TypeList(shipcont, HullControllers);
                    }
                }
            }
            else
            {
                // Any other tab id lists every type from the main list without a fleet filter.
                foreach (BaseShipController shipcont in mHullControllers)
                {
                    if (!Types.Contains(shipcont.ShipType))
                    {
                        Types.Add(shipcont.ShipType);
                        HullControllers = TypeList(shipcont, HullControllers);
                    }
                }
            }
            InitialiseCardsFromControllers(HullControllers);
        }
        /// <summary>
        /// Inserts shipcont before the first entry with a larger type.objectorder, or appends it if
        /// there is none. Entries where either side lacks the key are skipped in the comparison.
        /// Example: orders [1,3,5] plus a new 4 gives [1,3,4,5], and a new 3 lands after the
        /// existing 3. The method returns the same list it was given.
        /// </summary>
        private List<BaseShipController> TypeList(BaseShipController shipcont, List<BaseShipController> hullControllers)
        {
            bool appended = true;
            int my;
            int other;
            for (int i = 0; i < hullControllers.Count; i++)
            {
                // The Contains test applies only on the insert path, where it stops a controller
                // already in the list from being inserted a second time.
                if (hullControllers[i].CurrentContext.TryGetValue("type.objectorder", out other) && shipcont.CurrentContext.TryGetValue("type.objectorder", out my) && my < other && !hullControllers.Contains(shipcont))
                {
                    hullControllers.Insert(i, shipcont);
                    appended = false;
                    break;
                }
            }
            if (appended)
            {
                hullControllers.Add(shipcont);
            }
            return hullControllers;
        }
        /// <summary>
        /// Filters the list to one type.hullCategory, or, when noCategory is true, to every entry
        /// that has any hullCategory. The result stays sorted by type.objectorder, with ties kept
        /// in list order. Example: orders 4, 2, 4 arriving in that sequence come out as 2, 4, 4,
        /// with the first 4 ahead of the second.
        /// </summary>
        private List<BaseShipController> SFHullControllers(string category, bool noCategory = false)
        {
            List<BaseShipController> hullControllers = new List<BaseShipController>();
            foreach (BaseShipController shipcont in mSFHullControllers)
            {
                string hullCategory;
                bool appended = true;
                if (shipcont.CurrentContext.TryGetValue("type.hullCategory", out hullCategory) && (noCategory || hullCategory == category))
                {
                    for (int i = 0; i < hullControllers.Count; i++)
                    {
                        int my, other;
                        if (hullControllers[i].CurrentContext.TryGetValue("type.objectorder", out other) && shipcont.CurrentContext.TryGetValue("type.objectorder", out my) && my < other)
                        {
                            hullControllers.Insert(i, shipcont);
                            appended = false;
                            break;
                        }
                    }
                    if (appended)
                    {
                        hullControllers.Add(shipcont);
                    }
                }
            }
            return hullControllers;
        }

        /// <summary>
        /// Hides the background and tabs and records the type for ReinitSection. It then lists
        /// every controller of that type from the tab's list in list order, since HullList only
        /// appends.
        /// </summary>
        private void InitialiseHullSection(string type)
        {
            NGUITools.SetActive(mBG, false);
            SetItemAnchorAndTabs();
            mCurrentSection = HULL_SELECTOR_SECTION.hull;
            mCurrentType = type;
            if (mHeaderContextLabel != null)
            {
                // The header key is built from the type, so type "X" reads "[/s.hulls_X_name:U]".
                string labelComp = StringUtil.EmptyStringBuilder.Append("[/s.hulls_").Append(type).Append("_name:U]").ToString();
                mHeaderContextLabel.SetText(labelComp);
            }
            List<BaseShipController> HullControllers = new List<BaseShipController>();
            if (mTabManager.GetSelectedTab().mTabId == TAB_RECENT)
            {
                foreach (BaseShipController shipcont in mRecentHullControllers)
                {
                    if (shipcont.ShipType == type)
                    {
                        HullControllers = HullList(shipcont, HullControllers);
                    }
                }
            }
            else if (mTabManager.GetSelectedTab().mTabId == TAB_ASSIGNED)
            {
                foreach (BaseShipController shipcont in mHullControllers)
                {
                    if (shipcont.ShipType == type && shipcont.IsInFleet)
                    {
                        HullControllers = HullList(shipcont, HullControllers);
                    }
                }
            }
            else if (mTabManager.GetSelectedTab().mTabId == TAB_UNASSIGNED)
            {
                foreach (BaseShipController shipcont in mHullControllers)
                {
                    if (shipcont.ShipType == type && !shipcont.IsInFleet)
                    {
                        HullControllers = HullList(shipcont, HullControllers);
                    }
                }
            }
            else
            {
                foreach (BaseShipController shipcont in mHullControllers)
                {
                    if (shipcont.ShipType == type)
                    {
                        HullControllers = HullList(shipcont, HullControllers);
                    }
                }
            }
            InitialiseCardsFromControllers(HullControllers);
        }
        private List<BaseShipController> HullList(BaseShipController shipcont, List<BaseShipController> hullControllers)
        {
            hullControllers.Add(shipcont);
            return hullControllers;
        }

        /// <summary>
        /// The base class handles the selection first, and this dialog then moves one level deeper.
        /// </summary>
        protected override void HandleOnCardSelected(global::Game.UIControllers.Common.ScrollingCardDialog.ScrollingCardController obj)
        {
            base.HandleOnCardSelected(obj);
            InitialiseNewSection(obj);
        }

        /// <summary>
        /// In the type and hull sections, a loading placeholder that fades in is swapped for a real
        /// card from the section's prefab, at the same position and loading index. A real card that
        /// finishes fading in is passed to DestroyLoadingCard. In the category section the base
        /// class handles it.
        /// </summary>
        protected override void HandleOnCardFadedIn(global::Game.UIControllers.Common.ScrollingCardDialog.ScrollingCardController obj)
        {
            if (mCurrentSection == HULL_SELECTOR_SECTION.category)
            {
                base.HandleOnCardFadedIn(obj);
            }
            if (mCurrentSection == HULL_SELECTOR_SECTION.type)
            {
                if (obj.IsLoading)
                {
                    global::Game.UIControllers.Common.ScrollingCardDialog.ScrollingCardController c = AddCard(obj.ObjectController, mTypeCardPrefab);
                    c.transform.localPosition = obj.gameObject.transform.localPosition;
                    c.LoadingCardIndex = obj.LoadingCardIndex;
                    c.FadeIn();
                }
                else
                {
                    DestroyLoadingCard(obj);
                }
            }
            else if (mCurrentSection == HULL_SELECTOR_SECTION.hull)
            {
                if (obj.IsLoading)
                {
                    global::Game.UIControllers.Common.ScrollingCardDialog.ScrollingCardController c = AddCard(obj.ObjectController, mHullCardPrefab);
                    c.transform.localPosition = obj.gameObject.transform.localPosition;
                    c.LoadingCardIndex = obj.LoadingCardIndex;
                    c.FadeIn();
                }
                else
                {
                    DestroyLoadingCard(obj);
                }
            }
        }

        /// <summary>
        /// Does the same swap as the fade-in path, but is triggered by a placeholder reporting
        /// ready. Its OnLoadReady handler is detached first so it no longer reports to this dialog.
        /// Any section other than category or type uses the hull prefab.
        /// </summary>
        protected override void ReplaceLoadingCard(global::Game.UIControllers.Common.ScrollingCardDialog.LoadingCardController loadingCard)
        {
            if (mCurrentSection == HULL_SELECTOR_SECTION.category)
            {
                base.ReplaceLoadingCard(loadingCard);
            }
            else if (mCurrentSection == HULL_SELECTOR_SECTION.type)
            {
                loadingCard.OnLoadReady -= OnLoadingCardReady;
                global::Game.UIControllers.Common.ScrollingCardDialog.ScrollingCardController c = AddCard(loadingCard.ObjectController, mTypeCardPrefab);
                c.transform.localPosition = loadingCard.gameObject.transform.localPosition;
                c.LoadingCardIndex = loadingCard.LoadingCardIndex;
                c.FadeIn();
            }
            else
            {
                loadingCard.OnLoadReady -= OnLoadingCardReady;
                global::Game.UIControllers.Common.ScrollingCardDialog.ScrollingCardController c = AddCard(loadingCard.ObjectController, mHullCardPrefab);
                c.transform.localPosition = loadingCard.gameObject.transform.localPosition;
                c.LoadingCardIndex = loadingCard.LoadingCardIndex;
                c.FadeIn();
            }
        }

        /// <summary>
        /// The category section leads to the type section, and the type section leads to the hull
        /// section for the chosen card's HullType. Selecting a card in the hull section changes
        /// nothing here. The type branch expects the selected card to be a HandheldHullTypeCard.
        /// </summary>
        protected void InitialiseNewSection(global::Game.UIControllers.Common.ScrollingCardDialog.ScrollingCardController obj)
        {
            if (mCurrentSection == HULL_SELECTOR_SECTION.category)
            {
                InitialiseTypeSection();
            }
            else if (mCurrentSection == HULL_SELECTOR_SECTION.type)
            {
                HandheldHullTypeCard hullCategory = obj as HandheldHullTypeCard;
                InitialiseHullSection(hullCategory.HullType);
            }
        }
        
        /// <summary>
        /// Only the id list is updated, so the recent controller list and the Recent tab cards stay
        /// as they are. A hull that is in a fleet is dropped from the settings instead of being
        /// tracked.
        /// </summary>
        private void OnRecentHullAdded(string objectId)
        {
            if (!mRecentHulls.Contains(objectId))
            {
                BaseShipController recentCont = Singleton<RootView>.Inst.CurrentController.FindObj<BaseShipController>(objectId);
                if (recentCont != null)
                {
                    if (recentCont.IsInFleet)
                    {
                        Singleton<ClientSettingsManager>.Inst.RemoveHull(recentCont.Id);
                    }
                    else
                    {
                        mRecentHulls.Add(recentCont.Id);
                    }
                }
            }
        }
        /// <summary>
        /// Once the lists exist, any tab change returns to the type section for the new tab, even
        /// from the hull section.
        /// </summary>
        private void HandleOnTabSelectedEvent(global::Game.UIControllers.Common.Tab.Tab tab)
        {
            if (mListInitted)
            {
                DestroyCardList();
                InitialiseTypeSection();
            }
        }
        /// <summary>
        /// With no recent hulls the Recent tab would be empty, so the default selection moves to
        /// Unassigned before tab visibility is refreshed.
        /// </summary>
        private void HandleOnDefaultTabSelectedEvent()
        {
            if (mListInitted)
            {
                if (mRecentHullControllers.Count == 0)
                {
                    mTabManager.SelectTabByString(TAB_UNASSIGNED);
                }
                RefreshTabs();
            }
        }
        /// <summary>
        /// Recent shows only when there are recent controllers, and Assigned only when some
        /// available hull is in a fleet. SortTabs then orders the tabs.
        /// </summary>
        private void RefreshTabs()
        {
            NGUITools.SetActive(mTabManager.GetTabByString(TAB_RECENT).gameObject, mRecentHullControllers.Count != 0);
            NGUITools.SetActive(mTabManager.GetTabByString(TAB_ASSIGNED).gameObject, HaveAssignedShips());
            mTabManager.SortTabs();
        }

        /// <summary>
        /// Counts hulls of one type.hullCategory in the selected tab's list, under the same fleet
        /// filter the section builders use. Hulls without the key are not counted.
        /// </summary>
        public int ShipsAvailableCategory(string category)
        {
            int count = 0;
            string shipCategory;
            if (mTabManager.GetSelectedTab().mTabId == TAB_RECENT)
            {
                foreach (BaseShipController shipCont in mRecentHullControllers)
                {
                    if (shipCont.CurrentContext.TryGetValue("type.hullCategory", out shipCategory) && shipCategory == category)
                    {
                        count++;
                    }
                }
            }
            else if (mTabManager.GetSelectedTab().mTabId == TAB_ASSIGNED)
            {
                foreach (BaseShipController shipCont in mHullControllers)
                {
                    if (shipCont.CurrentContext.TryGetValue("type.hullCategory", out shipCategory) && shipCategory == category && shipCont.IsInFleet)
                    {
                        count++;
                    }
                }
            }
            else if (mTabManager.GetSelectedTab().mTabId == TAB_UNASSIGNED)
            {
                foreach (BaseShipController shipCont in mHullControllers)
                {
                    if (shipCont.CurrentContext.TryGetValue("type.hullCategory", out shipCategory) && shipCategory == category && !shipCont.IsInFleet)
                    {
                        count++;
                    }
                }
            }
            else
            {
                foreach (BaseShipController shipCont in mHullControllers)
                {
                    if (shipCont.CurrentContext.TryGetValue("type.hullCategory", out shipCategory) && shipCategory == category)
                    {
                        count++;
                    }
                }
            }
            return count;
        }
        /// <summary>
        /// Counts hulls the same way but keyed by ShipType. HandheldHullTypeCard shows this number
        /// on each type card.
        /// </summary>
        public int ShipsAvailableType(string type)
        {
            int count = 0;
            if (mTabManager.GetSelectedTab().mTabId == TAB_RECENT)
            {
                foreach (BaseShipController shipCont in mRecentHullControllers)
                {
                    if (shipCont.ShipType == type)
                    {
                        count++;
                    }
                }
            }
            else if (mTabManager.GetSelectedTab().mTabId == TAB_ASSIGNED)
            {
                foreach (BaseShipController shipCont in mHullControllers)
                {
                    if (shipCont.ShipType == type && shipCont.IsInFleet)
                    {
                        count++;
                    }
                }
            }
            else if (mTabManager.GetSelectedTab().mTabId == TAB_UNASSIGNED)
            {
                foreach (BaseShipController shipCont in mHullControllers)
                {
                    if (shipCont.ShipType == type && !shipCont.IsInFleet)
                    {
                        count++;
                    }
                }
            }
            else
            {
                foreach (BaseShipController shipCont in mHullControllers)
                {
                    if (shipCont.ShipType == type)
                    {
                        count++;
                    }
                }
            }
            return count;
        }

        /// <summary>
        /// Uses the first available hull of the category that gives an answer. A corvette always
        /// gives "360" without reading the context, a turretArc of "90+90" becomes "side", and any
        /// other arc is returned unchanged. A matching hull without turretArc is passed over, and
        /// null means no hull answered.
        /// </summary>
        public string GetFireArc(string category)
        {
            foreach (BaseShipController shipCont in mHullControllers)
            {
                string shipCategory;
                if (shipCont.CurrentContext.TryGetValue("type.hullCategory", out shipCategory) && shipCategory == category)
                {
                    if (category == "corvette")
                    {
                        return "360";
                    }
                    else
                    {
                        string fireArc;
                        if (shipCont.CurrentContext.TryGetValue("type.turretArc", out fireArc))
                        {
                            if (fireArc == "90+90")
                            {
                                return "side";
                            }
                            else
                            {
                                return fireArc;
                            }
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Returns true when any comma-separated id in type.dependsOn resolves in the root context
        /// to an entry tagged "Blueprint". Example: "a,b" checks a and then b, stopping at the
        /// first match. A missing dependsOn key gives false, and pieces are not trimmed, so "a, b"
        /// looks up " b".
        /// </summary>
        private bool IsBlueprintItem(Context c)
        {
            string dependsOn;
            if (c.TryGetValue("type.dependsOn", out dependsOn))
            {
                string[] states = dependsOn.Split(',');
                for (int i = 0; i < states.Length; i++)
                {
                    Context fetch = Context.Root.Get(states[i]);
                    string tag;
                    if (fetch.TryGetValue("tag", out tag))
                    {
                        if (tag == "Blueprint")
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Reports whether any available hull sits outside a fleet. It drives the empty-state
        /// object on the Unassigned tab.
        /// </summary>
        private bool HaveUnassignedShips()
        {
            if (mHullControllers.Count == 0)
            {
                return false;
            }
            foreach (BaseShipController shipCont in mHullControllers)
            {
                if (!shipCont.IsInFleet)
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Reports whether any available hull is in a fleet. It decides Assigned tab visibility and
        /// the fallback in ReinitSection.
        /// </summary>
        private bool HaveAssignedShips()
        {
            if (mHullControllers.Count == 0)
            {
                return false;
            }
            foreach (BaseShipController shipCont in mHullControllers)
            {
                if (shipCont.IsInFleet)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Sets the type-section layout: tabs on, scroll area top anchored 73 units below the top
        /// edge, and card table shifted down 36.5 units, half that offset.
        /// </summary>
        private void SetCategoryAnchorAndTabs()
        {
            if (mTabs != null)
            {
                mTabs.SetActive(true);
            }
            if (mScrollableArea != null)
            {
                mScrollableArea.topAnchor.Set(1f, TABBED_ANCHOR_TOP);
                mScrollableArea.UpdateAnchors();
            }
            mCardTable.transform.localPosition = new Vector3(0f, -36.5f, 0f);
        }

        /// <summary>
        /// Sets the hull-section layout: tabs off, scroll area anchored at the top edge, and card
        /// table back at the origin.
        /// </summary>
        private void SetItemAnchorAndTabs()
        {
            if (mTabs != null)
            {
                mTabs.SetActive(false);
            }
            if (mScrollableArea != null)
            {
                mScrollableArea.topAnchor.Set(1f, DEFAULT_ANCHOR_TOP);
                mScrollableArea.UpdateAnchors();
            }
            mCardTable.transform.localPosition = Vector3.zero;
        }

        /// <summary>
        /// Back from the type section closes the dialog. From the hull section, or before any
        /// section is built, it rebuilds the type section for the current tab.
        /// </summary>
        public override void BackButtonClose()
        {
            if (mCurrentSection == HULL_SELECTOR_SECTION.type)
            {
                Close();
            }
            else
            {
                DestroyCardList();
                InitialiseTypeSection();
            }
        }
    }
}
