/*
 * Shows a searchable list of alliances the player can join, in four filter modes chosen by tabs:
 * planet, sector, name and tag. Choosing a tab tears down the widgets of the old mode, shows those
 * of the new one and asks the search controller to refresh. The search controller calls back into
 * RequestResults with an index range, which turns the mode, search key, full toggle and chosen
 * language into a call on AllianceSearchRequestManager. Rows built by NewRow send join and info
 * clicks back here. Awake must run first: it wires the events, hides the inputs and calls
 * InitSearch, which seeds each row's context before the search controller is initialised.
 */
using Game.UIControllers.Common.MultiStateButton;
using Game.UIControllers.Common.Tab;
using System.Collections.Generic;
using UnityEngine;
using Lib.Core.Utils;
using Lib.Core.Logging;
using Game.Controllers;
using Game.Comms.Messages;
using Game.Entity;

namespace Game.UIControllers.AllianceDialog.Components.Join
{
    public class AllianceJoinContent : TabContent
    {
        /// <summary>
        /// NONE means no mode is active. EnableFilter only switches mode from NONE, so
        /// DisableCurrentFilter has to run before it.
        /// </summary>
        private enum Filter
        {
            NONE,
            PLANET,
            SECTOR,
            NAME,
            TAG
        }

        private static Lib.Core.Logging.Logger log = Log.GetLoggerForClass(typeof(AllianceJoinContent));

        /// <summary>
        /// Matched against Tab.mTabId in OnTabSelected; a tab with any other id leaves the mode
        /// unchanged.
        /// </summary>
        private const string SEARCH_PLANET_TAB_ID = "search_planet";
        private const string SEARCH_SECTOR_TAB_ID = "search_sector";
        private const string SEARCH_NAME_TAB_ID = "search_name";
        private const string SEARCH_TAG_TAB_ID = "search_tag";

        [SerializeField]
        private AllianceSearchRowController RowPrefab;

        [SerializeField]
        private AllianceSearchController mSearchController;
        [SerializeField]
        private TabGroupManager         mSearchFilters;
        [SerializeField]
        private UIInput                 mSearchField;
        [SerializeField]
        private MultiStateButton        mSearchButton;
        [SerializeField]
        private MultiStateButton        mFilterFull;
        [SerializeField]
        private UIWidget                mLanguage;
        [SerializeField]
        private UILabel                 mLanguageLabel;
        [SerializeField]
        private AllianceInputValidator  mInputValidator;

        /// <summary>
        /// Below this many characters the search button is disabled and SearchByNameOrTag does
        /// nothing.
        /// </summary>
        [SerializeField]
        private int                     mMinSearchLength = 2;
        
        private EventDelegate           mSearchChangedEvent;
        private Filter                  mSelectedFilter;
        /// <summary>
        /// Stays null until a name or tag search is submitted, and EnableFilter resets it. While it
        /// is null, RequestResults returns null for NAME and TAG, so those modes list nothing until
        /// the first search.
        /// </summary>
        private string                  mSearchKey;
        private Lib.Engine.Components.ContextPathComponent mRootPath;
        /// <summary>
        /// Starts as the not-set sentinel and changes only when the language popup closes while
        /// mLanguageLabel is assigned.
        /// </summary>
        private string                          mSelectedLanguage = AllianceSearchRequestManager.ALLIANCE_LANGUAGE_NOT_SET;

        private AllianceLanguagePopup           mLanguagePopup;

        [SerializeField]
        public bool DelayAllRequestUpdates;
        
        [SerializeField]
        public float DelayAllRequestTime;
        
        

        private void Awake()
        {
            mInputValidator.Init();
            mSearchButton.ButtonEnabled = false;

            //set the filters 
            if (mSearchFilters != null)
            {
                // Removing before adding means this handler is attached at most once from here.
                mSearchFilters.OnTabSelectedEvent -= OnTabSelected;
                mSearchFilters.OnTabSelectedEvent += OnTabSelected;                
            }

            // The placeholder text comes from the game data context, not from a literal.
            mSearchField.defaultText = Lib.Engine.GameData.Context.Root.Process("[/s.search:U]");

            // NGUI binds this delegate by method name, so renaming OnSearchChanged breaks the
            // binding without a compile error.
            mSearchChangedEvent = new EventDelegate(this, "OnSearchChanged");

            mSearchField.onChange.Add(mSearchChangedEvent);

            //hide all search and fulter stuff
            mSearchField.gameObject.SetActive(false);
            mSearchButton.gameObject.SetActive(false);

            if (mFilterFull != null)
            {
                // The full toggle starts selected, so planet and sector searches at first pass
                // MaxAllianceMembers() - 1 as the upper bound.
                mFilterFull.Selected = true;
                mFilterFull.gameObject.SetActive(false);
                mFilterFull.OnSelectedChanged += OnFilterFullChanged;
            }
            
            if (mLanguageLabel != null)
            {
                mLanguageLabel.text = AllianceSearchRequestManager.ALLIANCE_LANGUAGE_NOT_SET_STRING;
            }
            
            // Runs after all widgets are hidden, so every row context exists before the search
            // controller starts.
            InitSearch();
        }


        /// <summary>
        /// Undoes each subscription made in Awake. The stored mSearchChangedEvent instance is what
        /// allows the onChange entry to be removed.
        /// </summary>
        protected override void OnTaldevexDestroy()
        {
            if (mSearchFilters != null)
            {
                mSearchFilters.OnTabSelectedEvent -= OnTabSelected;
            }

            mSearchField.onChange.Remove(mSearchChangedEvent);

            if (mFilterFull != null)
            {
                mFilterFull.OnSelectedChanged -= OnFilterFullChanged;
            }

            base.OnTaldevexDestroy();
        }


        /// <summary>
        /// Only NAME and TAG modes with input at least mMinSearchLength long store the key and
        /// refresh. With the default of 2, "a" is ignored and "ab" is searched. In planet or sector
        /// mode this does nothing.
        /// </summary>
        public void SearchByNameOrTag()
        {
            if (mSearchField.value.Length >= mMinSearchLength)
            {
                switch (mSelectedFilter)
                {
                    case Filter.NAME:
                        mSearchKey = mSearchField.value;
                        mSearchController.RefreshResults();
                        break;
                    case Filter.TAG:
                        mSearchKey = mSearchField.value;
                        mSearchController.RefreshResults();
                          break;
                    default:
                        break;
                }
            }
        }


        private void OnSearchChanged()
        {
            // With the default minimum of 2, empty or one-character input disables the button.
            mSearchButton.ButtonEnabled = (mSearchField.value.Length >= mMinSearchLength);
        }


        private void OnTabSelected(Tab tab)
        {
            // Ignores tab events coming from a tab group at a different level.
            if (tab.mLevel == mSearchFilters.mLevel)            
            {
                // Starting from the current mode means an unknown tab id, or the tab already in
                // use, causes no teardown and no refresh.
                Filter newFilter = mSelectedFilter;

                switch (tab.mTabId)
                {
                    case SEARCH_PLANET_TAB_ID:
                        newFilter = Filter.PLANET;
                        break;
                    case SEARCH_SECTOR_TAB_ID:
                        newFilter = Filter.SECTOR;
                        break;
                    case SEARCH_NAME_TAB_ID:
                        newFilter = Filter.NAME;
                        break;
                    case SEARCH_TAG_TAB_ID:
                        newFilter = Filter.TAG;
                        break;
                }

                if (newFilter != mSelectedFilter)
                {
                    // DisableCurrentFilter resets the mode to NONE and clears results; only then
                    // will EnableFilter accept the new mode.
                    DisableCurrentFilter();
                    EnableFilter(newFilter);
                }
            }
        }

        private void EnableSearch()
        {
            mSearchField.gameObject.SetActive(true);
            mSearchButton.gameObject.SetActive(true);
            int maxInputLength = 0; 
            
            switch (mSelectedFilter)
            {
            case Filter.NAME:
                maxInputLength = mInputValidator.NameLengthMax;
                // Each validator added here is removed in DisableSearch, which picks it by
                // mSelectedFilter. The mode must therefore still be NAME or TAG when DisableSearch
                // runs.
                mSearchField.onValidate += mInputValidator.AllianceNameValidate;
                break;
            case Filter.TAG:
                maxInputLength = mInputValidator.TagLengthMax;
                mSearchField.onValidate += mInputValidator.AllianceTagValidate;
                break;
            default:
                break;
            }
            
            // maxInputLength stays 0 for modes other than NAME and TAG; only those two modes call
            // this method.
            mSearchField.characterLimit = maxInputLength;
            
        }

        private void DisableSearch()
        {
            switch (mSelectedFilter)
            {
            case Filter.NAME:
                mSearchField.onValidate -= mInputValidator.AllianceNameValidate;
                break;
            case Filter.TAG:
                mSearchField.onValidate -= mInputValidator.AllianceTagValidate;
                break;
            default:
                break;
            }
            
            // Clearing the text means the next name or tag mode starts with an empty field.
            mSearchField.value = string.Empty;
            mSearchField.gameObject.SetActive(false);
            mSearchButton.gameObject.SetActive(false);
        }

        private void EnableFilterFull() 
        {
            if (mFilterFull != null)
            {
                mFilterFull.gameObject.SetActive(true);
            }
            if (mLanguage != null)
            {
                mLanguage.gameObject.SetActive(true);
            }
        }
        
        private void DisableFilterFull()
        {
            if (mFilterFull != null)
            {
                mFilterFull.gameObject.SetActive(false);
            }
            
            if (mLanguage != null)
            {
                mLanguage.gameObject.SetActive(false);
            }
        }
        
        /// <summary>
        /// Toggling the full filter re-requests results with the new bounds.
        /// </summary>
        public void OnFilterFullChanged()
        {
            mSearchController.RefreshResults();
        }

        private void DisableCurrentFilter()
        {
            switch (mSelectedFilter)
            {
                case Filter.NAME:
                    DisableSearch();
                    break;
                case Filter.TAG:
                    DisableSearch();
                    break;
                case Filter.PLANET:
                    DisableFilterFull();    
                    break;
                case Filter.SECTOR:
                    DisableFilterFull();
                    break;
                default:
                    break;
            }

            // Reset only after the per-mode teardown, because DisableSearch reads mSelectedFilter
            // to choose which validator to unsubscribe.
            mSelectedFilter = Filter.NONE; 
            mSearchController.ClearResults();
        }

        private void EnableFilter(Filter filter)
        {
            // If a mode is still active, the requested filter is ignored, but the refresh below
            // still runs.
            if (mSelectedFilter == Filter.NONE)
            {
                mSelectedFilter = filter;

                // Clears any earlier term so a new name or tag mode does not reuse it.
                mSearchKey = null; 
                switch (mSelectedFilter)
                {
                    
                    case Filter.PLANET:
                        //Want results by just the planet 
                        mSearchController.MaxSearchResults = int.MaxValue;
                        EnableFilterFull();
                        break;
                    case Filter.SECTOR:
                        mSearchController.MaxSearchResults = int.MaxValue;
                        EnableFilterFull();
                        break;
                    case Filter.NAME:
                        mSearchController.MaxSearchResults = 200;
                        EnableSearch();
                        break;
                    case Filter.TAG:
                        mSearchController.MaxSearchResults = 200;
                        EnableSearch();
                        break; 
                    default:
                        break;
                }
            }

            mSearchController.RefreshResults();
        }

        /// <summary>
        /// Returns 0 when the context has no value. The full toggle then passes -1 as the upper
        /// bound, the same as when the toggle is off.
        /// </summary>
        private int MaxAllianceMembers()
        {
            int val; 
            if (Lib.Engine.GameData.Context.Root.TryGetValue("objects.AllianceMember.max", out val))
            {
                return val;
            }
            return 0;
        }

        /// <summary>
        /// rankEnd is a count, not an end index: from 10 to 19 gives rankStart 10 and rankEnd 10.
        /// The next pair is 0 and, with the full toggle on in planet or sector mode,
        /// MaxAllianceMembers() - 1 (a max of 50 gives 49); otherwise it is -1. Returns null for
        /// NONE, or for NAME and TAG with no submitted key.
        /// </summary>
        public AllianceSearchRequest RequestResults(int fromIndex, int toIndex, Lib.Core.Process.Call<AllianceSearchResponse> callback) 
        {
            int rankStart = fromIndex;
            int rankEnd = toIndex - fromIndex + 1;
            bool filterFull = mFilterFull != null && mFilterFull.Selected; 

            string lang = mSelectedLanguage;
            switch (mSelectedFilter)
            {
                case Filter.PLANET:
                    if (filterFull)
                    {
                        return AllianceSearchRequestManager.Inst.RequestByPlanet(rankStart, rankEnd, 0, MaxAllianceMembers() - 1, lang, callback);
                    }
                    return AllianceSearchRequestManager.Inst.RequestByPlanet(rankStart, rankEnd, 0, -1,  lang,callback);
                case Filter.SECTOR: 
                    
                    if (filterFull)
                    {
                        return AllianceSearchRequestManager.Inst.RequestBySector(rankStart, rankEnd, 0, MaxAllianceMembers() -1, lang,  callback);
                    }
                    return AllianceSearchRequestManager.Inst.RequestBySector(rankStart, rankEnd, 0, -1,  lang, callback);

                case Filter.NAME:
                    return mSearchKey != null ? AllianceSearchRequestManager.Inst.RequestByName(mSearchKey, rankStart, rankEnd, 0, -1,  lang, callback) : null;
                         
                case Filter.TAG: 
                    return mSearchKey != null ? AllianceSearchRequestManager.Inst.RequestByTag(mSearchKey, rankStart, rankEnd, 0, -1,  lang, callback) : null;
                default:
                    break;
            }
            return null; 
        }

        public void CancelRequest(AllianceSearchRequest request)
        {
            AllianceSearchRequestManager.Inst.CancelRequest(request);
        }
        
        /// <summary>
        /// Opens the info popup only when the row context has valid == 1 and a non-empty
        /// allianceId. RemoveInvite is passed as the callback, which receives an invite id.
        /// </summary>
        private void OnInfoClick(AllianceSearchRowController row)
        {
            Lib.Engine.GameData.Context ctx = row.CurrentContext;
            
            int valid;
            string allianceId;

            if (ctx.TryGetValue("valid", out valid) && ctx.TryGetValue("allianceId" , out allianceId) && valid == 1 && !string.IsNullOrEmpty(allianceId) )
            {
                GameEventManager.Inst.AddAllianceInfoPopup(allianceId, Lib.Core.Process.Call<string>.Make(RemoveInvite)); 
            }
        }
        
        /// <summary>
        /// Looks up the invite controller by id and disposes it; an id with no controller is a
        /// no-op.
        /// </summary>
        private void RemoveInvite(string inviteId) 
        {
            var allianceInviteController = RootView.Inst.BaseControl.FindObj<global::Game.Controllers.Base.BaseAllianceInviteController>(inviteId);
            if (allianceInviteController != null)
            {
                allianceInviteController.Dispose();
            }
        }

        /// <summary>
        /// Reads allianceId and public straight from the row context with casts. A pending invite
        /// for this alliance takes priority: it is accepted and its controller removed. Otherwise
        /// an id of "0" does nothing.
        /// </summary>
        public void OnJoinClick(AllianceSearchRowController row)
        {
            Lib.Engine.GameData.Context ctx = row.CurrentContext;

            string id = (string)ctx["allianceId"];
            bool publicJoin = ((int)ctx["public"] == 0) ? false : true;
            string inviteId = null;

            // The first invite controller whose AllianceId matches wins; any later ones are not
            // checked.
            foreach (var allianceInvite in RootView.Inst.BaseControl.FindAllObjectsOf<global::Game.Controllers.Base.BaseAllianceInviteController>()) 
            {
                if (allianceInvite.AllianceId == id) 
                {
                    inviteId = allianceInvite.Id;            
                    break;
                }
            }

            if (inviteId != null) 
            {
                RootView.Inst.BaseComms.AcceptAllianceInvite(inviteId);
                RemoveInvite(inviteId);
            }
            else if (id != "0")
            {
                if (publicJoin) 
                {
                    RootView.Inst.BaseComms.SendAllianceCommand(AllianceMessage.AllianceClient2BaseJoin(id));
                }
                else 
                {
                    // Marks the row as requested in its context before the request is sent, then
                    // tells the alliance controller about the pending request.
                    ctx["requested"] = 1;
                    RootView.Inst.AllianceControl.OnRequestedInvite(id);
                    RootView.Inst.BaseComms.SendAllianceCommand(AllianceMessage.AllianceClient2BaseRequestInvite(id));
                }
            }
        }

        /// <summary>
        /// Instantiates the prefab under parent and hooks its join and info events to this class.
        /// It stretches the row to stretchContainer at once, then sets its context path.
        /// </summary>
        public AllianceSearchRowController NewRow(GameObject parent, GameObject stretchContainer, string name, string context)
        {
            GameObject resultRow = NGUITools.AddChild(parent, RowPrefab.gameObject);
            var searchResult = resultRow.GetComponent<AllianceSearchRowController>();
            searchResult.OnJoin += OnJoinClick;
            searchResult.OnInfo += OnInfoClick;
            resultRow.name = name;
            UIStretch stretch = resultRow.GetComponent<UIStretch>();
            stretch.container = stretchContainer;
            stretch.UpdateNow();

            resultRow.SetContext(context);
            return resultRow.GetComponent<AllianceSearchRowController>();
        }



        /// <summary>
        /// Needs a ContextPathComponent on the same object. Seeds the list flags and, for each row
        /// index up to GetMaxRows, default values under rows/"0", rows/"1" and so on.
        /// </summary>
        public void InitSearch()
        {
            mRootPath = GetComponent<Lib.Engine.Components.ContextPathComponent>();
            Lib.Core.Utils.DebugUtils.Assert(mRootPath != null, "AllianceJoinContent: Unable to find path component");

            string contextPath = mRootPath.FullContextPath;
            Lib.Engine.GameData.Context contextRoot = Lib.Engine.GameData.Context.Root.Get(contextPath);

            contextRoot["enableBrag"] = RootView.Inst.PlatformComms.CanBrag ? 1 : 0;

            contextRoot["isAtBottom"] = 1;
            contextRoot["isAtTop"]  = 1;
            contextRoot["loading"]  = 1;
            contextRoot["refineSearch"]  = 0;
            
            // Each row stores this path in lbRoot so its bindings can reach the list's root
            // context.
            string contextPathWithSlash = ">/" + contextPath;
            int maxRows = mSearchController.GetMaxRows();

            Lib.Engine.GameData.Context contextRows = contextRoot.Get("rows");
            for (int i = 0; i < maxRows; ++i)
            {
                Lib.Engine.GameData.Context row = contextRows.Get(i.ToString());
                AllianceSearchResult.WriteDefaultsToContext(row);

                row["lbRoot"] = contextPathWithSlash;
                // Even rows get 1 and odd rows 0, which alternates the row border.
                row["borderAlt"] = i % 2 == 0 ? 1 : 0;
                row["invited"] = 0;
                row["requested"] = 0;
            }
            
            // The context is pushed to the UI before mSearchController.Init, so the controller
            // starts against seeded rows.
            this.gameObject.ForceUpdateContext();
            mSearchController.Init();
        }

        
        public void OnTopOfPageClick()
        {
            if (mSearchController != null)
            {
                mSearchController.MoveToTop();
            }
        }
        public void OnPageDownClick()
        {
            if (mSearchController != null)
            {
                // true pages down and false pages up.
                mSearchController.FlipPageNow(true);
            }
        }
        public void OnPageUpClick()
        {
            if (mSearchController != null)
            {
                mSearchController.FlipPageNow(false);
            }
        }
        

        public void OnLanguage()
        {
            SpawnLanguageSelectPopup();
        }
        
        private void SpawnLanguageSelectPopup() 
        {
            // The popup is loaded by prefab path onto the warning dialog layer;
            // OnSelectLanguagePopupLoaded runs once it exists.
            Lib.Engine.UIManagement.UIManager.Inst.QueueDialog("Language Settings Popup", "GameAssets/UI/Prefabs/Desktop/Alliance/AllianceLanguagePopup.prefab", 
                Lib.Core.Process.Call<GameObject>.Make(OnSelectLanguagePopupLoaded), RootView.LAYER_WARNING_DIALOGS, 0);
        }

        private void OnSelectLanguagePopupLoaded(object obj) 
        {
            GameObject languagePopupGo = obj as GameObject;
            // Adds a button for the unset choice, preselects the current language and waits for
            // the dialog to close.
            mLanguagePopup = languagePopupGo.GetComponent<AllianceLanguagePopup>();
            if (mLanguagePopup != null)
            {
                mLanguagePopup.AddUnsetButton();
                mLanguagePopup.SetSelectButtonByIdentifier(mSelectedLanguage);
                mLanguagePopup.OnDialogClosed += OnLanguagePopupClosed;
            }
        }
        
        private void OnLanguagePopupClosed()
        {
            // The label and mSelectedLanguage change only when mLanguageLabel is assigned. The
            // unsubscribe, release and refresh below always run.
            if (mLanguageLabel != null)
            {
                string selectedLang = mLanguagePopup.GetSelectedItem();
                // The not-set sentinel shows the not-set string; any other choice shows the
                // language name from the popup.
                if (selectedLang == AllianceSearchRequestManager.ALLIANCE_LANGUAGE_NOT_SET)
                {
                    mLanguageLabel.text = AllianceSearchRequestManager.ALLIANCE_LANGUAGE_NOT_SET_STRING;
                }
                else
                {
                    mLanguageLabel.text = mLanguagePopup.GetSelectedLanguage();
                }
                mSelectedLanguage = selectedLang;
            }
            
            mLanguagePopup.OnDialogClosed -= OnLanguagePopupClosed;
            mLanguagePopup = null;
            mSearchController.RefreshResults();
        }
    }
}
