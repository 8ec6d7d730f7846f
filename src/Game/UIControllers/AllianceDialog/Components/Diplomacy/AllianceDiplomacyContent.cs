/*
 * Runs the diplomacy tab of an alliance dialog. It has one "active" view and four search views.
 * The active view lists the alliance's current relations in a dynamic table, with friendly
 * relations grouped first. The search views fetch paged results from the alliance search request
 * manager by planet, sector, name or tag. Choosing a filter tab runs OnTabSelected, which tears
 * down the old filter with DisableCurrentFilter and then applies the new one with EnableFilter.
 * Events from the alliance controller keep the two relation lists and the "relCount" value in
 * step. Row buttons read the target alliance from the row's context and send a numeric stance
 * command.
 */
namespace Game.UIControllers.AllianceDialog.Components.Diplomacy {
    using global::Game.Entity;
    using global::Game.Comms.Messages;
    using global::Game.Controllers;
    using global::Game.Controllers.Alliance;
    using global::Game.Controllers.Base;
    using global::Game.UIControllers.AllianceDialog.Components.Join;
    using global::Game.UIControllers.Common.MultiStateButton;
    using global::Game.UIControllers.Common.Tab;
    using Lib.Core.Process;
    using Lib.Core.Utils;
    using Lib.Engine.Components;
    using Lib.Engine.Components.GUI;
    using Lib.Engine.GameData;
    using System.Collections;
    using System.Collections.Generic;
    using UnityEngine;

    public class AllianceDiplomacyContent : TabContent {
        #region STATIC

        /// <summary>
        /// NONE is the resting value between DisableCurrentFilter and EnableFilter, and
        /// EnableFilter only switches filters while the value is NONE.
        /// </summary>
        private enum Filter { NONE, PLANET, SECTOR, NAME, TAG, ACTIVE };

        /// <summary>
        /// These ids are matched against Tab.mTabId in OnTabSelected and looked up with
        /// GetTabByString in Awake and OnTabSelectedHandleEvent.
        /// </summary>
        private const string SEARCH_ACTIVE_TAB_ID = "search_active";
        private const string SEARCH_PLANET_TAB_ID = "search_planet";
        private const string SEARCH_SECTOR_TAB_ID = "search_sector";
        private const string SEARCH_NAME_TAB_ID = "search_name";
        private const string SEARCH_TAG_TAB_ID = "search_tag";

        private const string FRIENDLY_NAME_PREFIX = "0_";
        private const string DIPLOMACY_NAME_PREFIX = "1_";

        private static Lib.Core.Logging.Logger log = Lib.Core.Logging.Log.GetLoggerForClass(typeof(AllianceDiplomacyContent));

        #endregion

        /// <summary>
        /// NewRow instantiates RowPrefab for every search row it builds.
        /// </summary>
        [SerializeField] private DiplomacyRowController RowPrefab = null;
        [SerializeField] private DiplomacyRowController RowMemberPrefab = null;

        [SerializeField] private AllianceDiplomacySearchController mSearchController = null;
        [SerializeField] private TabGroupManager mSearchFilters = null;
        [SerializeField] private UIInput mSearchField = null;
        [SerializeField] private MultiStateButton mSearchButton = null;
        /// <summary>
        /// Awake runs Init on the validator. EnableSearch then attaches its name or tag validate
        /// delegate to the search field, and DisableSearch removes it.
        /// </summary>
        [SerializeField] private AllianceInputValidator mInputValidator = null;

        [Tooltip("Table for displaying Active Diplomacy rows.")]
        [SerializeField] private DynamicTaldevexTableComponent m_DiplomacyTaldevexTable = null;

        [SerializeField] private UIScrollBar mScrollbar = null;
        [SerializeField] private UIWidget mRowDepth = null;
        [SerializeField] private UIWidget mInfoButton = null;
        [SerializeField] private GameObject m_NoDiplomacySetError = null;
        [SerializeField] private GameObject m_TopOfPageButton = null;
        [SerializeField] private GameObject m_SearchFiltersObject = null;

        /// <summary>
        /// With the default of 2, a one-character entry leaves the search button disabled, and
        /// SearchByNameOrTag ignores it.
        /// </summary>
        [SerializeField] private int mMinSearchLength = 2;

        /// <summary>
        /// AddRow sorts each relation into one of two lists: mFriendDiplomacy holds FRIENDLY
        /// relations and mDiplomacy holds every other stance. EnumerateDynamicData reads them
        /// friendly first.
        /// </summary>
        private List<DiplomacyRowData> mDiplomacy = new List<DiplomacyRowData>();
        private List<DiplomacyRowData> mFriendDiplomacy = new List<DiplomacyRowData>();
        /// <summary>
        /// Every row built by NewRow is appended here and kept. Relation updates refresh the radio
        /// buttons of these rows, and EnableSearchRows toggles them.
        /// </summary>
        private List<DiplomacyRowController> mSearchRows = new List<DiplomacyRowController>();
        /// <summary>
        /// These title rows are created lazily the first time EnumerateDynamicData runs, and the
        /// same instances are reused on every later table rebuild.
        /// </summary>
        private DiplomacyRowData mFriendTitle;
        private DiplomacyRowData mDiplomacyTitle;
        private AllianceLanguagePopup mLanguagePopup;
        
        [SerializeField]
        public bool DelayAllRequestUpdates;
        [SerializeField]
        public float DelayAllRequestTime;

        private EventDelegate mSearchChangedEvent;
        /// <summary>
        /// Starts as NONE, so the first tab selection always differs from it and triggers
        /// EnableFilter.
        /// </summary>
        private Filter mSelectedFilter = Filter.NONE;
        /// <summary>
        /// Stays null until a name or tag search is submitted. RequestResults returns null for NAME
        /// or TAG while it is null, so selecting those tabs alone sends no query.
        /// </summary>
        private string mSearchKey;
        private ContextPathComponent mRootPath = null;
        private string mFullContextPath;
        private AllianceMemberController mUserMember = null;

        /// <summary>
        /// mFullContextPath must be read before InitSearch and UpdateRelationshipContext run,
        /// because both write under that path. InitSearch initializes the search controller before
        /// any pending name search can refresh it.
        /// </summary>
        private void Awake() {
            mRootPath = GetComponent<ContextPathComponent>();
            DebugUtils.Assert(mRootPath != null, "AllianceDiplomacyContent: Unable to find path component");
            mFullContextPath = mRootPath.FullContextPath;
            Context dialogContext = Context.Root.Get(mFullContextPath);
            dialogContext["currentTab"] = 0;

            mInputValidator.Init();
            // The button stays disabled until OnSearchChanged sees at least mMinSearchLength
            // characters.
            mSearchButton.ButtonEnabled = false;
            mSearchField.defaultText = Context.Root.Process("[/s.search:U]");
            mSearchChangedEvent = new EventDelegate(this, "OnSearchChanged");
            mSearchField.onChange.Add(mSearchChangedEvent);
            // The field and button stay hidden until EnableSearch shows them for the NAME or TAG
            // filter.
            mSearchField.gameObject.SetActive(false);
            mSearchButton.gameObject.SetActive(false);

            InitSearch();
            
            // The current user's member controller is kept so its rank changes can be observed.
            // OnPlayerDataSet replaces it later.
            mUserMember = Singleton<RootView>.Inst.AllianceControl.FindUserMember();

            RegisterControllerEvents();

            UpdateRelationshipContext(Singleton<RootView>.Inst.AllianceControl.GetDiplomacyRelationsCount());
            string tempSearch = string.Empty;
            // When a name search value is waiting at this context path, the name tab is selected
            // and default-tab selection is turned off. SearchByNameOrTag acts only when
            // mSelectedFilter is NAME or TAG, so it relies on that tab selection having switched
            // the filter. The value is cleared afterwards so the search runs once.
            if (Context.Root.TryGetValue("instances.base.BaseAlliance.current.ui.searchName", out tempSearch)) {
                mSearchFilters.SelectTabByString(SEARCH_NAME_TAB_ID);
                mSearchFilters.mSelectDefaultTab = false;
                mSearchField.value = tempSearch;
                SearchByNameOrTag();
                Context.Root.ClearData("instances.base.BaseAlliance.current.ui.searchName");
            }

            // Both lists start empty. The active view fills them when RequestResults calls
            // UpdateRows.
            mDiplomacy = new List<DiplomacyRowData>();
            mFriendDiplomacy = new List<DiplomacyRowData>();
        }

        /// <summary>
        /// Deregistering first means a repeated call never subscribes the same handler twice.
        /// </summary>
        private void RegisterControllerEvents() {
            DeregisterControllerEvents();

            RegisterToUserMember();

            // Two handlers listen for tab selection: OnTabSelected swaps the filter, and
            // OnTabSelectedHandleEvent hides the no-diplomacy message.
            if (mSearchFilters != null) {
                mSearchFilters.OnTabSelectedEvent += OnTabSelected;
            }

            if (Singleton<RootView>.Inst.AllianceControl != null) {
                Singleton<RootView>.Inst.AllianceControl.OnRelationCreated += OnAllianceRelationsCreated;
                Singleton<RootView>.Inst.AllianceControl.OnRelationUpdate += OnAllianceRelationsUpdated;
                Singleton<RootView>.Inst.AllianceControl.OnRelationRemoved += OnAllianceRelationsRemoved;
                Singleton<RootView>.Inst.AllianceControl.OnPlayerDataSet += OnPlayerDataSet;

                // The alliance-set handler is attached only if BaseAlliance already exists at
                // registration time.
                if (Singleton<RootView>.Inst.AllianceControl.BaseAlliance != null) {
                    Singleton<RootView>.Inst.AllianceControl.BaseAlliance.OnAllianceSet += OnAllianceStateSet;
                }
            }

            if (mSearchFilters != null) {
                mSearchFilters.OnTabSelectedEvent += OnTabSelectedHandleEvent;
            }

        }

        private void DeregisterControllerEvents() {
            UnregisterFromUserMember();

            if (mSearchFilters != null) {
                mSearchFilters.OnTabSelectedEvent -= OnTabSelected;
            }

            if (Singleton<RootView>.Inst.AllianceControl != null) {
                Singleton<RootView>.Inst.AllianceControl.OnRelationCreated -= OnAllianceRelationsCreated;
                Singleton<RootView>.Inst.AllianceControl.OnRelationUpdate -= OnAllianceRelationsUpdated;
                Singleton<RootView>.Inst.AllianceControl.OnRelationRemoved -= OnAllianceRelationsRemoved;
                Singleton<RootView>.Inst.AllianceControl.OnPlayerDataSet -= OnPlayerDataSet;

                if (Singleton<RootView>.Inst.AllianceControl.BaseAlliance != null) {
                    Singleton<RootView>.Inst.AllianceControl.BaseAlliance.OnAllianceSet -= OnAllianceStateSet;
                }

                if (mSearchFilters != null) {
                    mSearchFilters.OnTabSelectedEvent -= OnTabSelectedHandleEvent;
                }
            }

        }

        /// <summary>
        /// Unsubscribes from the current member before subscribing, so a member never gets the rank
        /// handler twice.
        /// </summary>
        private void RegisterToUserMember() {
            UnregisterFromUserMember();

            if (mUserMember != null) {
                mUserMember.OnRankChanged += OnPermissionsChanged;
            }
        }

        private void UnregisterFromUserMember() {
            if (mUserMember != null) {
                mUserMember.OnRankChanged -= OnPermissionsChanged;
            }
        }

        /// <summary>
        /// Removes the search field's change delegate and every controller subscription before the
        /// base teardown runs.
        /// </summary>
        protected override void OnTaldevexDestroy() {
            if (mSearchFilters != null) {
                mSearchFilters.OnTabSelectedEvent -= OnTabSelected;
            }

            mSearchField.onChange.Remove(mSearchChangedEvent);

            DeregisterControllerEvents();

            base.OnTaldevexDestroy();
        }

        /// <summary>
        /// Relations whose target is INVALID_TARGET are skipped. In the active view, a relation
        /// found in neither list is added as a new row. In the search views, search rows with a
        /// matching alliance id refresh their radio buttons instead. The relation count is always
        /// updated, but the table is rebuilt only in the active view.
        /// </summary>
        public void OnAllianceRelationsUpdated(AllianceRelationsController rel) {
            // ignore invalid relations
            if (rel.Target != AllianceRelationsController.INVALID_TARGET && mSelectedFilter == Filter.ACTIVE) {
                // Check for duplicates if it wasn't added
                if (!mDiplomacy.Exists(relation => relation.Controller == rel) && !mFriendDiplomacy.Exists(relation => relation.Controller == rel)) {
                    AddRow(rel);
                }
            } else if (rel.Target != AllianceRelationsController.INVALID_TARGET) {
                foreach (DiplomacyRowController row in mSearchRows) {
                    if (row.AllianceId == rel.Target) {
                        row.UpdateRadioButtons(rel);
                    }
                }
            }

            UpdateRelationshipContext(Singleton<RootView>.Inst.AllianceControl.GetDiplomacyRelationsCount());

            if (mSelectedFilter == Filter.ACTIVE) {
                UpdateDiplomacyTaldevexTable();
            }
        }
        
        /// <summary>
        /// Only the count and the no-diplomacy message change here. The row itself is added later
        /// by OnAllianceRelationsUpdated or UpdateRows.
        /// </summary>
        public void OnAllianceRelationsCreated(AllianceRelationsController rel) {
            UpdateRelationshipContext(Singleton<RootView>.Inst.AllianceControl.GetDiplomacyRelationsCount());

            if (m_NoDiplomacySetError != null) {
                m_NoDiplomacySetError.SetActive(false);
            }
        }

        /// <summary>
        /// The removed id is not looked up. Instead, both lists are pruned of any row whose
        /// controller is null or disposed, and the table is rebuilt. The empty message appears only
        /// when the table is active and both lists are empty.
        /// </summary>
        private void OnAllianceRelationsRemoved(string allianceId) {
            UpdateRelationshipContext(Singleton<RootView>.Inst.AllianceControl.GetDiplomacyRelationsCount());

            PruneDiplomacyList(mDiplomacy);
            PruneDiplomacyList(mFriendDiplomacy);

            UpdateDiplomacyTaldevexTable();

            if (m_NoDiplomacySetError != null && m_DiplomacyTaldevexTable != null && m_DiplomacyTaldevexTable.isActiveAndEnabled && mDiplomacy.Count == 0 && mFriendDiplomacy.Count == 0) {
                m_NoDiplomacySetError.SetActive(true);
            }
        }

        /// <summary>
        /// A change of alliance throws away every relation row and all search results.
        /// </summary>
        private void OnAllianceStateSet(string allianceId) {
            ResetAllianceStanceRows();
        }

        /// <summary>
        /// Sector, tag and name tabs hide the message. For the planet tab, RequestResults decides
        /// visibility from the requested count.
        /// </summary>
        private void OnTabSelectedHandleEvent(Tab tab) {
            if (tab == mSearchFilters.GetTabByString(SEARCH_SECTOR_TAB_ID) ||
                tab == mSearchFilters.GetTabByString(SEARCH_TAG_TAB_ID) ||
                tab == mSearchFilters.GetTabByString(SEARCH_NAME_TAB_ID)) {
                m_NoDiplomacySetError.SetActive(false);
            }
        }

        /// <summary>
        /// Moves the rank subscription to the new member, then rebuilds rows from scratch. It also
        /// resets the scrollbar size to full and forces the search filters' context component to
        /// rebind.
        /// </summary>
        private void OnPlayerDataSet(AllianceMemberController controller) {
            UnregisterFromUserMember();

            mUserMember = controller;

            RegisterToUserMember();

            ResetAllianceStanceRows();

            if (mScrollbar != null) {
                mScrollbar.barSize = 1f;
            }

            if (m_SearchFiltersObject != null) {
                ContextConditionalEnabledComponent searchFiltersContextComponent = m_SearchFiltersObject.GetComponent<ContextConditionalEnabledComponent>();

                if (searchFiltersContextComponent != null) {
                    searchFiltersContextComponent.ForceFullRebind();
                }
            }
        }

        /// <summary>
        /// Assigns new empty lists rather than clearing the old ones, then rebuilds the now empty
        /// table.
        /// </summary>
        private void ResetAllianceStanceRows() {
            mDiplomacy = new List<DiplomacyRowData>();
            mFriendDiplomacy = new List<DiplomacyRowData>();

            UpdateDiplomacyTaldevexTable();

            if (mSearchController != null) {
                mSearchController.ClearResults();
            }
        }

        /// <summary>
        /// When the user's rank changes, any selected tab other than the first is deselected and
        /// the default tab is reselected. OnTabSelected is then called directly so the matching
        /// filter is reapplied.
        /// </summary>
        private void OnPermissionsChanged() {
            if (mSearchFilters != null && mSearchFilters.mTabs != null && mSearchFilters.mTabs[0] != null) {
                if (mSearchFilters.GetSelectedTab() != null && mSearchFilters.mTabs[0] != mSearchFilters.GetSelectedTab()) {
                    mSearchFilters.GetSelectedTab().mSelected.Selected = false;
                }
                mSearchFilters.SelectDefaultTab();
                OnTabSelected(mSearchFilters.GetSelectedTab());
            }

            UpdateDiplomacyTaldevexTable();
        }

        /// <summary>
        /// Steps the index back after each removal so the element that shifts into that slot is
        /// still checked. For [a(disposed), b]: a is removed, the index goes to -1, and the loop
        /// increment returns it to 0, which now checks b.
        /// </summary>
        private void PruneDiplomacyList(List<DiplomacyRowData> list) {
            for (int index = 0; index < list.Count; index++) {
                if (Disposable.IsNullOrDisposed(list[index].Controller)) {
                    list.RemoveAt(index);
                    index--;
                }
            }
        }

        /// <summary>
        /// Writes the count as "relCount" in the dialog context under mFullContextPath.
        /// </summary>
        public void UpdateRelationshipContext(int count) {
            Context dialogContext = Context.Root.Get(mFullContextPath);
            dialogContext["relCount"] = count;
        }

        public void EnableSearchRows(bool enable) {
            foreach (DiplomacyRowController row in mSearchRows) {
                row.SetRadioButtonsEnable(enable);
            }
        }
        
        /// <summary>
        /// Acts only for the NAME and TAG filters and only when the field length reaches
        /// mMinSearchLength. For example, with a minimum of 2, "ab" is stored as the search key and
        /// the results are refreshed.
        /// </summary>
        public void SearchByNameOrTag() {
            if (mSearchField.value.Length >= mMinSearchLength) {
                switch (mSelectedFilter) {
                    case Filter.NAME:
                        mSearchKey = mSearchField.value;
                        mSearchController.RefreshResults();
                    break;
                    case Filter.TAG:
                        mSearchKey = mSearchField.value;
                        mSearchController.RefreshResults();
                    break;
                }
            }
        }

        /// <summary>
        /// Runs on each edit of the field, keeping the button state in step with the length rule
        /// SearchByNameOrTag applies.
        /// </summary>
        private void OnSearchChanged() {
            mSearchButton.ButtonEnabled = mSearchField.value.Length >= mMinSearchLength;
        }

        private void OnTabSelected(Tab tab) {
            // Only tabs on the filter group's own level are handled. Each search tab hides the
            // scrollbar and info button and shows the top-of-page button, and the ACTIVE case
            // reverses that.
            if (tab.mLevel == mSearchFilters.mLevel) {
                NGUITools.SetActive(mScrollbar.gameObject, false);
                if (mInfoButton != null) {
                    NGUITools.SetActive(mInfoButton.gameObject, false);
                }
                if (m_TopOfPageButton != null) {
                    m_TopOfPageButton.gameObject.SetActive(true);
                }
                // This context path is fixed, unlike the mFullContextPath used elsewhere.
                // "currentTab" is set to 0 for active, 1 for planet or sector, 2 for name and 3
                // for tag.
                Context dialogContext = Context.Root.Get("dialog.alliance.diplomacy");
                Filter newFilter = mSelectedFilter;

                switch (tab.mTabId) {
                    case SEARCH_PLANET_TAB_ID: {
                        RemoveRows();
                        newFilter = Filter.PLANET;
                        dialogContext["currentTab"] = 1;
                    }
                    break;
                    case SEARCH_SECTOR_TAB_ID: {
                        RemoveRows();
                        newFilter = Filter.SECTOR;
                        dialogContext["currentTab"] = 1;
                    }
                    break;
                    case SEARCH_NAME_TAB_ID: {
                        RemoveRows();
                        newFilter = Filter.NAME;
                        dialogContext["currentTab"] = 2;
                    }
                    break;
                    case SEARCH_TAG_TAB_ID: {
                        RemoveRows();
                        newFilter = Filter.TAG;
                        dialogContext["currentTab"] = 3;
                    }
                    break;
                    case SEARCH_ACTIVE_TAB_ID: {
                        NGUITools.SetActive(mScrollbar.gameObject, true);
                        if (mInfoButton != null) {
                            NGUITools.SetActive(mInfoButton.gameObject, true);
                        }
                        newFilter = Filter.ACTIVE;
                        dialogContext["currentTab"] = 0;
                        if (m_DiplomacyTaldevexTable != null) {
                            m_DiplomacyTaldevexTable.gameObject.SetActive(true);
                            // The empty message is shown at once when both lists are empty.
                            // UpdateRows sets it again later from the actual relations.
                            if (m_NoDiplomacySetError != null && mDiplomacy.Count == 0 && mFriendDiplomacy.Count == 0) {
                                m_NoDiplomacySetError.SetActive(true);
                            }
                        }
                        if (m_TopOfPageButton != null) {
                            m_TopOfPageButton.gameObject.SetActive(false);
                        }
                    }
                    break;
                }

                // Selecting the tab that is already current still runs the case body but leaves
                // the filter and its results as they are.
                if (newFilter != mSelectedFilter) {
                    DisableCurrentFilter();
                    EnableFilter(newFilter);
                }
            }
        }

        /// <summary>
        /// Reads mSelectedFilter, so EnableFilter must set the filter before calling this. For
        /// filters other than NAME or TAG, no validator is attached and the character limit is set
        /// to 0.
        /// </summary>
        private void EnableSearch() {
            mSearchField.gameObject.SetActive(true);
            mSearchButton.gameObject.SetActive(true);

            int maxFieldLength = 0;
            switch (mSelectedFilter) {
                case Filter.NAME: {
                    maxFieldLength = mInputValidator.NameLengthMax;
                    mSearchField.onValidate += mInputValidator.AllianceNameValidate;
                }
                break;
                case Filter.TAG: {
                    maxFieldLength = mInputValidator.TagLengthMax;
                    mSearchField.onValidate += mInputValidator.AllianceTagValidate;
                }
                break;
            }
            mSearchField.characterLimit = maxFieldLength;
        }

        /// <summary>
        /// Decides which validator to detach from mSelectedFilter, so it must run before the filter
        /// is reset to NONE. DisableCurrentFilter keeps that order.
        /// </summary>
        private void DisableSearch() {
            switch (mSelectedFilter) {
                case Filter.NAME: {
                    mSearchField.onValidate -= mInputValidator.AllianceNameValidate;
                }
                break;
                case Filter.TAG: {
                    mSearchField.onValidate -= mInputValidator.AllianceTagValidate;
                }
                break;
            }


            mSearchField.value = string.Empty;
            mSearchField.gameObject.SetActive(false);
            mSearchButton.gameObject.SetActive(false);
        }

        public void OnFilterFullChanged() {
            mSearchController.RefreshResults();
        }

        /// <summary>
        /// PLANET, SECTOR and ACTIVE need no teardown. Every path ends with the filter at NONE and
        /// the search results cleared.
        /// </summary>
        private void DisableCurrentFilter() {
            switch (mSelectedFilter) {
                case Filter.NAME: {
                    DisableSearch();
                } break;
                case Filter.TAG: {
                    DisableSearch();
                } break;
                case Filter.PLANET: {
                } break;
                case Filter.SECTOR: {
                } break;
            }
            mSelectedFilter = Filter.NONE;
            mSearchController.ClearResults();
        }

        /// <summary>
        /// Applies the filter only when the current one is NONE, so it must follow
        /// DisableCurrentFilter. Clearing mSearchKey keeps a previous name or tag search from being
        /// reused. Name and tag results are capped at 200, while planet and sector results are
        /// unlimited. A refresh runs in every case.
        /// </summary>
        private void EnableFilter(Filter filter) {
            if (mSelectedFilter == Filter.NONE) {
                mSelectedFilter = filter;
                mSearchKey = null;

                switch (mSelectedFilter) {
                    case Filter.PLANET: {
                        mSearchController.MaxSearchResults = int.MaxValue;
                    } break;
                    case Filter.SECTOR: {
                        mSearchController.MaxSearchResults = int.MaxValue;
                    } break;
                    case Filter.NAME: {
                        mSearchController.MaxSearchResults = 200;
                        EnableSearch();
                    } break;
                    case Filter.TAG: {
                        mSearchController.MaxSearchResults = 200;
                        EnableSearch();
                    } break;
                    case Filter.ACTIVE: {
                    } break;
                }
            }
            mSearchController.RefreshResults();
        }

        /// <summary>
        /// The index range is inclusive, so count = toIndex - fromIndex + 1. For example, 0 to 19
        /// gives 20, and 0 to -1 gives 0, which shows the empty message for planet or sector. The
        /// ACTIVE filter builds rows locally and returns null, and so does NONE.
        /// </summary>
        public AllianceSearchRequest RequestResults(int fromIndex, int toIndex, Call<AllianceSearchResponse> callback) {
            int from = fromIndex;
            int count = toIndex - from + 1;
            switch (mSelectedFilter) {
                case Filter.PLANET: {
                    if (m_NoDiplomacySetError != null) {
                        m_NoDiplomacySetError.SetActive(count <= 0);
                    }
                    return Singleton<AllianceSearchRequestManager>.Inst.RequestByPlanet(from, count, 0, -1, AllianceSearchRequestManager.ALLIANCE_LANGUAGE_NOT_SET, callback);
                }
                case Filter.SECTOR: {
                    if (m_NoDiplomacySetError != null) {
                        m_NoDiplomacySetError.SetActive(count <= 0);
                    }
                    return Singleton<AllianceSearchRequestManager>.Inst.RequestBySector(from, count, 0, -1, AllianceSearchRequestManager.ALLIANCE_LANGUAGE_NOT_SET, callback);
                }
                case Filter.NAME: {
                    return (mSearchKey != null) ? Singleton<AllianceSearchRequestManager>.Inst.RequestByName(mSearchKey, from, count, 0, -1, AllianceSearchRequestManager.ALLIANCE_LANGUAGE_NOT_SET, callback) : null;
                }
                case Filter.TAG: {
                    return (mSearchKey != null) ? Singleton<AllianceSearchRequestManager>.Inst.RequestByTag(mSearchKey, from, count, 0, -1, AllianceSearchRequestManager.ALLIANCE_LANGUAGE_NOT_SET, callback) : null;
                }
                case Filter.ACTIVE: {
                    UpdateRows();
                    return null;
                }
            }
            return null;
        }

        /// <summary>
        /// Resets the scroll position to the top, then adds every relation controller not already
        /// listed. hasPlayers becomes true for any relation found, even one already in a list, so
        /// the empty message shows only when no relations exist at all.
        /// </summary>
        private void UpdateRows() {
            mScrollbar.ForceUpdate();
            mScrollbar.value = 0f;

            bool hasPlayers = false;
            IEnumerable<AllianceRelationsController> alliances = Singleton<RootView>.Inst.AllianceControl.FindAllObjectsOf<AllianceRelationsController>();
            foreach (AllianceRelationsController rel in alliances) {
                if (!mDiplomacy.Exists(relation => relation.Controller == rel) && !mFriendDiplomacy.Exists(relation => relation.Controller == rel)) {
                    AddRow(rel);
                }
                hasPlayers = true;
            }

            UpdateDiplomacyTaldevexTable();

            if (m_NoDiplomacySetError != null) {
                m_NoDiplomacySetError.SetActive(!hasPlayers);
            }
        }

        /// <summary>
        /// Rebuilds in full each time: the table is cleared and refilled from EnumerateDynamicData.
        /// </summary>
        private void UpdateDiplomacyTaldevexTable() {
            if (m_DiplomacyTaldevexTable != null) {
                m_DiplomacyTaldevexTable.Clear(true);
                m_DiplomacyTaldevexTable.AddItems(EnumerateDynamicData(), true);
            }
        }

        /// <summary>
        /// A lazy iterator. Each title is yielded only when its group has rows. With 2 friendly
        /// relations and no others, it yields 3 items: the friendly title and two rows.
        /// </summary>
        private IEnumerable EnumerateDynamicData() {
            if (mFriendTitle == null || mDiplomacyTitle == null) {
                mFriendTitle = new DiplomacyRowData() { TitleRowTitle = "[/s.alliance_diplomacy_friendly_count]" };
                mDiplomacyTitle = new DiplomacyRowData() { TitleRowTitle = "[/s.alliance_diplomacy_active_count]" };
            }

            if (mFriendDiplomacy.Count > 0) {
                yield return mFriendTitle;
            }

            foreach (DiplomacyRowData row in mFriendDiplomacy) {
                yield return row;
            }

            if (mDiplomacy.Count > 0) {
                yield return mDiplomacyTitle;
            }

            foreach (DiplomacyRowData row in mDiplomacy) {
                yield return row;
            }
        }

        /// <summary>
        /// Empties both relation lists and hides the table. Rows built by NewRow in mSearchRows are
        /// left alone.
        /// </summary>
        private void RemoveRows() {
            while (mDiplomacy.Count > 0) {
                RemoveRow(mDiplomacy, mDiplomacy[0]);
            }
            mDiplomacy.Clear();

            while (mFriendDiplomacy.Count > 0) {
                RemoveRow(mFriendDiplomacy, mFriendDiplomacy[0]);
            }
            mFriendDiplomacy.Clear();

            if (m_DiplomacyTaldevexTable != null) {
                m_DiplomacyTaldevexTable.gameObject.SetActive(false);
            }
        }

        private void RemoveRow(List<DiplomacyRowData> list, DiplomacyRowData relController) {
            list.Remove(relController);
        }

        /// <summary>
        /// Writes default alliance info into the context at the root path plus "." plus the
        /// controller's context string, so bound widgets start from default values. A FRIENDLY
        /// stance goes into the friend list and every other stance into mDiplomacy.
        /// </summary>
        private void AddRow(AllianceRelationsController inviteController) {
            Context context = Context.Root.Get(StringUtil.EmptyStringBuilder.Append(mRootPath.FullContextPath).Append('.').Append(inviteController.FullContextStr).ToString());
            AllianceInfoBasic.WriteDefaultsToContext(context);

            if (inviteController.Stance == AllianceRelationsController.Stances.FRIENDLY) {
                mFriendDiplomacy.Add(new DiplomacyRowData() { Controller = inviteController });
            } else {
                mDiplomacy.Add(new DiplomacyRowData() { Controller = inviteController });
            }
        }

        /// <summary>
        /// Instantiates RowPrefab under parent and wires its stance and info buttons to this
        /// component's handlers. It then sets depth, name and context and records the row in
        /// mSearchRows.
        /// </summary>
        public DiplomacyRowController NewRow(GameObject parent, GameObject stretchContainer, string name, string context) {
            GameObject child = NGUITools.AddChild(parent, RowPrefab.gameObject);
            DiplomacyRowController row = child.GetComponent<DiplomacyRowController>();
            row.OnAlert += OnAlertClick;
            row.OnWar += OnWarClick;
            row.OnNeutral += OnNeutralClick;
            row.OnFriendly += OnFriendlyClick;
            row.OnInfo += OnInfoClick;
            row.RowDepth = mRowDepth;
            child.name = name;
            child.SetContext(context);

            mSearchRows.Add(row);

            return child.GetComponent<DiplomacyRowController>();
        }

        /// <summary>
        /// Passes the cancellation straight to the shared search request manager.
        /// </summary>
        public void CancelRequest(AllianceSearchRequest request) {
            Singleton<AllianceSearchRequestManager>.Inst.CancelRequest(request);
        }

        /// <summary>
        /// Opens the info popup only when the row's context has valid == 1 and a non-empty
        /// allianceId. RemoveInvite is passed as the callback, and the last argument is false.
        /// </summary>
        private void OnInfoClick(AllianceSearchRowController row) {
            Context rowContext = row.CurrentContext;
            int valid;
            string id;
            
            if (rowContext.TryGetValue("valid", out valid) && rowContext.TryGetValue("allianceId", out id)) {
                if (valid == 1 && !string.IsNullOrEmpty(id)) {
                    Singleton<GameEventManager>.Inst.AddAllianceInfoPopup(id, Call<string>.Make(RemoveInvite), null, false);
                }
            }
        }
        
        /// <summary>
        /// Disposes the base invite controller with the given id. An id with no matching controller
        /// does nothing.
        /// </summary>
        private void RemoveInvite(string inviteId) {
            BaseAllianceInviteController inviteController = Singleton<RootView>.Inst.BaseControl.FindObj<BaseAllianceInviteController>(inviteId);
            if (inviteController != null) {
                inviteController.Dispose();
            }
        }

        /// <summary>
        /// All four stance handlers follow the same pattern. They need valid, allianceId, tag and
        /// name in the row context, plus valid == 1 and a non-empty id, otherwise nothing is sent.
        /// This one sends stance code 2.
        /// </summary>
        public void OnAlertClick(DiplomacyRowController row) {
            Context rowContext = row.CurrentContext;
            int valid;
            string id;
            string tag;
            string name;
            
            if (rowContext.TryGetValue("valid", out valid) && rowContext.TryGetValue("allianceId", out id) && rowContext.TryGetValue("tag", out tag) && rowContext.TryGetValue("name", out name)) {
                if (valid == 1 && !string.IsNullOrEmpty(id)) {
                    Singleton<RootView>.Inst.BaseComms.SendAllianceCommand(AllianceMessage.AllianceClient2BaseStance(id, 2, tag, name));
                }
            }
        }

        /// <summary>
        /// Same checks as OnAlertClick, but sends stance code 1.
        /// </summary>
        public void OnWarClick(DiplomacyRowController row) {
            Context rowContext = row.CurrentContext;
            int valid;
            string id;
            string tag;
            string name;
            
            if (rowContext.TryGetValue("valid", out valid) && rowContext.TryGetValue("allianceId", out id) && rowContext.TryGetValue("tag", out tag) && rowContext.TryGetValue("name", out name)) {
                if (valid == 1 && !string.IsNullOrEmpty(id)) {
                    Singleton<RootView>.Inst.BaseComms.SendAllianceCommand(AllianceMessage.AllianceClient2BaseStance(id, 1, tag, name));
                }
            }
        }

        /// <summary>
        /// Same checks as OnAlertClick, but sends stance code 3.
        /// </summary>
        public void OnFriendlyClick(DiplomacyRowController row) {
            Context rowContext = row.CurrentContext;
            int valid;
            string id;
            string tag;
            string name;
            
            if (rowContext.TryGetValue("valid", out valid) && rowContext.TryGetValue("allianceId", out id) && rowContext.TryGetValue("tag", out tag) && rowContext.TryGetValue("name", out name)) {
                if (valid == 1 && !string.IsNullOrEmpty(id)) {
                    Singleton<RootView>.Inst.BaseComms.SendAllianceCommand(AllianceMessage.AllianceClient2BaseStance(id, 3, tag, name));
                }
            }
        }

        /// <summary>
        /// Sends the stance-0 command through OnNeutralClick, then tells the table its data
        /// changed.
        /// </summary>
        public void OnAllianceDoesntExists(DiplomacyRowController row) {
            OnNeutralClick(row);

            if (m_DiplomacyTaldevexTable != null) {
                m_DiplomacyTaldevexTable.OnDataUpdated(true);
            }
        }

        /// <summary>
        /// Same checks as OnAlertClick, but sends stance code 0.
        /// </summary>
        public void OnNeutralClick(DiplomacyRowController row) {
            Context rowContext = row.CurrentContext;
            int valid;
            string id;
            string tag;
            string name;
            
            if (rowContext.TryGetValue("valid", out valid) && rowContext.TryGetValue("allianceId", out id) && rowContext.TryGetValue("tag", out tag) && rowContext.TryGetValue("name", out name)) {
                if (valid == 1 && !string.IsNullOrEmpty(id)) {
                    Singleton<RootView>.Inst.BaseComms.SendAllianceCommand(AllianceMessage.AllianceClient2BaseStance(id, 0, tag, name));
                }
            }
        }

        /// <summary>
        /// Writes the dialog flags, then default values for each of the controller's maximum rows.
        /// "borderAlt" alternates 1, 0, 1… starting at row 0, and "lbRoot" is "&gt;/" plus the
        /// context path. The context update is pushed before the search controller's Init.
        /// </summary>
        public void InitSearch() {
            Context dialogContext = Context.Root.Get(mFullContextPath);
            dialogContext["enableBrag"] = Singleton<RootView>.Inst.PlatformComms.CanBrag ? 1 : 0;
            dialogContext["isAtBottom"] = 1;
            dialogContext["isAtTop"] = 1;
            dialogContext["loading"] = 1;
            dialogContext["refineSearch"] = 0;
            string rootPath = ">/" + mFullContextPath;

            int rowCount = mSearchController.GetMaxRows();
            Context rows = dialogContext.Get("rows");
            for (int i = 0; i < rowCount; i++) {
                Context row = rows.Get(i.ToString());
                AllianceSearchResult.WriteDefaultsToContext(row);
                row["lbRoot"] = rootPath;
                row["borderAlt"] = i % 2 == 0 ? 1 : 0;
                row["invited"] = 0;
                row["requested"] = 0;
            }
            gameObject.ForceUpdateContext();

            mSearchController.Init();
        }

        /// <summary>
        /// Each paging button passes straight to the search controller when one is assigned. Page
        /// down passes true and page up passes false.
        /// </summary>
        public void OnTopOfPageClick() {
            if (mSearchController != null) {
                mSearchController.MoveToTop();
            }
        }

        public void OnPageDownClick() {
            if (mSearchController != null) {
                mSearchController.FlipPageNow(true);
            }
        }

        public void OnPageUpClick() {
            if (mSearchController != null) {
                mSearchController.FlipPageNow(false);
            }
        }

        /// <summary>
        /// Shows a generic popup with a single OK button, loaded from the given prefab path.
        /// </summary>
        public void OnDiplomacyInfoClick() {
            Singleton<GameEventManager>.Inst.AddPopupDialog(
                "diplomacy_info",
                "[/s.alliance_tab_diplomacy:U]",
                string.Empty,
                GenericPopupDialogController.OkButtonSetup(GenericPopupDialogController.ButtonType.GenBlue),
                null,
                true,
                false,
                "GameAssets/UI/Prefabs/Desktop/Alliance/DiplomacyInfoPopupDialog.prefab");
        }

        /// <summary>
        /// Same checks as the other OnInfoClick overload, but passes true as the last popup
        /// argument.
        /// </summary>
        private void OnInfoClick(DiplomacyRowController row) {
            Context rowContext = row.CurrentContext;
            int valid;
            string id;
            
            if (rowContext.TryGetValue("valid", out valid) && rowContext.TryGetValue("allianceId", out id)) {
                if (valid == 1 && !string.IsNullOrEmpty(id)) {
                    Singleton<GameEventManager>.Inst.AddAllianceInfoPopup(id, Call<string>.Make(RemoveInvite), null, true);
                }
            }
        }
    }
}
