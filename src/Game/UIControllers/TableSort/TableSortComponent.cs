/*
 * Filters and orders a table's rows, given as context paths or as object controllers, by the
 * categories found in each row's filter string, the selected sort category and any added custom
 * filters and sorts. ScrapeFilters collects the filter states from the rows and restores any saved
 * selection once; SortList then drops rows whose filters are not selected and orders the rest by
 * the rules of the current category. The sort popup edits the category and filter lists in place
 * and reports back through OnSortFilterChanged, which raises OnFiltersChanged. SaveSettings writes
 * the sort index to client settings and the filter selection to a session value, in the form
 * LoadSettings reads back.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using Game.Controllers.Base;
using Game.UIControllers.Common.MultiStateButton;
using Lib.Core;
using Lib.Core.Components;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine;
using Lib.Engine.ClientSettings;
using Lib.Engine.GameData;
using Lib.Engine.UIManagement;
using UnityEngine;

namespace Game.UIControllers.TableSort
{
    public class TableSortComponent : TaldevexBehaviour
    {
        /// <summary>
        /// One comparison step of a category. The string-path SortList tries rules in order and
        /// stops at the first rule whose two values differ.
        /// </summary>
        [Serializable]
        public struct SortRule
        {
            public string DataName;
            public bool Descending;
            public SortRuleComparisonType ComparisonType;
            /// <summary>
            /// Read only by the controller overload of SortList, which then reads the
            /// "type."-prefixed key and nothing else.
            /// </summary>
            public bool StaticTypeOnly;
            /// <summary>
            /// Applies only to String comparisons in the string-path SortList, where values are
            /// ranked by their listed Position instead of by text.
            /// </summary>
            public bool UseSpecificOrdering;
            public CustomSortOrderItem[] SpecificOrdering;

            private Dictionary<string, int> mSpecificOrderingDict;
            /// <summary>
            /// Built on first read from SpecificOrdering. Values must be unique, since
            /// Dictionary.Add throws on a repeated key. A value that is not listed ranks as
            /// position 0 in the comparison.
            /// </summary>
            public Dictionary<string, int> SpecificOrderingDict
            {
                get
                {
                    if (mSpecificOrderingDict == null)
                    {
                        mSpecificOrderingDict = new Dictionary<string, int>();
                        foreach (CustomSortOrderItem x in this.SpecificOrdering)
                            mSpecificOrderingDict.Add(x.Value, x.Position);
                    }
                    return mSpecificOrderingDict;
                }
            }
        }

        public enum SortRuleComparisonType
        {
            Float,
            String,
            Int
        }

        [Serializable]
        public class Category
        {
            public string DisplayName;
            public bool Selected;
            public SortRule[] SortRules;
            public ITableSort CustomSort;
        }

        [Serializable]
        public struct CustomSortOrderItem
        {
            public string Value;
            public int Position;
        }

        /// <summary>
        /// One filter option, keyed by Filter and labelled by DisplayName.
        /// </summary>
        public class FilterState
        {
            public ITableFilter CustomFilter;
            public string Filter;
            public string DisplayName;
            private bool selected;

            /// <summary>
            /// When a custom filter is attached, the selection lives on that filter object and the
            /// private field is not used.
            /// </summary>
            public bool Selected
            {
                get
                {
                    if (CustomFilter != null)
                        return CustomFilter.Selected;

                    return selected;
                }
                set
                {
                    if (CustomFilter != null)
                        CustomFilter.Selected = value;
                    else
                        selected = value;
                }
            }
        }

        private static Lib.Core.Logging.Logger log = Lib.Core.Logging.Log.GetLoggerForClass(typeof(TableSortComponent));

        private const int SAVED_SETTING_LENGTH = 3;
        private const string SAVED_SETTINGS_SORT_KEY = ".sort";
        private const string SAVED_SETTINGS_FILTER_KEY = ".filter";
        private const string ALL_ITEMS_FILTERED = "[/s.sort_all_items_filtered]";

        [SerializeField]
        private string m_FilterContextPath = "filters";
        [SerializeField]
        private string m_ClientSettingsIdentifier;

        [Tooltip("If multiple filter settings need to be saved for this table sort component, enter the additional filter categories here")]
        [SerializeField]
        private List<string> m_MultipleSavedFilterSettings;

        [SerializeField]
        private List<Category> m_SortFields;
        [SerializeField]
        private List<string> m_IgnoredFilters;

        [SerializeField]
        private string m_CustomPopupPrefab = "UIAssets/Prefabs/UI/Dialogs/Sorting/SortingPopupDialog.prefab";

        [SerializeField]
        private UILabel m_SortedByLabel;
        [SerializeField]
        private UILabel m_FilterLabel;
        [SerializeField]
        private MultiStateButton m_SortButton;
        [SerializeField]
        private bool m_WarnOnMissingSortContext;

        /// <summary>
        /// Raised with true after a popup change, or with the caller's flag from
        /// TriggerFiltersChanged.
        /// </summary>
        public event Action<bool> OnFiltersChanged;
        /// <summary>
        /// Must be set before SortList runs, because both overloads read it without a null check.
        /// </summary>
        private Category mSortCategory;
        /// <summary>
        /// Live filter list used by sorting, labels and saving. After ScrapeFilters it is the same
        /// list object as mCompleteFilterList.
        /// </summary>
        private List<FilterState> mFilterStates;
        private TableSortPopup mSortPopup;
        private List<string> mFilterStringList;
        private List<FilterState> mCompleteFilterList;
        /// <summary>
        /// Raw filter strings already split, so rows that share a string are parsed only once per
        /// scrape.
        /// </summary>
        private List<string> mScrapedFilters;
        /// <summary>
        /// Filter selection taken when the popup loaded, used to tell whether the popup changed
        /// anything.
        /// </summary>
        private Dictionary<string, bool> mPreviousFilters;
        private string mCurrentSelectedFilters;
        private string mAdditionalFilterString;
        private bool mInitialised;
        /// <summary>
        /// Cleared when a new saved-filter slot is chosen, so the next ScrapeFilters reads the
        /// saved settings again.
        /// </summary>
        private bool mLoaded;
        private List<FilterState> mCustomFilterRules;

        public string CurrentSelectedFilters
        {
            // Only names listed in m_MultipleSavedFilterSettings are accepted. Any other value
            // leaves the current slot unchanged.
            set
            {
                if (!m_MultipleSavedFilterSettings.Contains(value))
                    return;

                mCurrentSelectedFilters = value;
                mLoaded = false;
                mAdditionalFilterString = "." + mCurrentSelectedFilters;
            }
        }

        /// <summary>
        /// Session key for the filter selection. For example, identifier "inv" with slot "weapons"
        /// gives "inv.weapons.filter". With no slot chosen, the suffix is null, StringBuilder
        /// appends nothing for it, and the key is "inv.filter".
        /// </summary>
        public string CurrentClientFilterPath
        {
            get { return StringUtil.EmptyStringBuilder.Append(m_ClientSettingsIdentifier).Append(mAdditionalFilterString).Append(SAVED_SETTINGS_FILTER_KEY).ToString(); }
        }

        public void Awake()
        {
            Init();
        }

        /// <summary>
        /// Runs once, from Awake or from the first ScrapeFilters, whichever comes first.
        /// </summary>
        private void Init()
        {
            if (!mInitialised)
            {
                InitValues();
                SortFilters();
                UpdateLabels();
                mInitialised = true;
            }
        }

        /// <summary>
        /// Adopts the last category flagged Selected. If none is flagged, mSortCategory stays null
        /// until AddCustomSort or LoadSettings sets it.
        /// </summary>
        private void InitValues()
        {
            for (int i = 0; i < m_SortFields.Count; i++)
            {
                if (m_SortFields[i].Selected)
                {
                    mSortCategory = m_SortFields[i];
                }
            }
        }

        public void SpawnSortDialog()
        {
            UIManager.Inst.QueueDialog("SortPopup", m_CustomPopupPrefab, Call<GameObject>.Make(OnSortPopupLoaded));
        }

        /// <summary>
        /// Moves the change handler from any earlier popup to the new one, so events from one popup
        /// are not handled twice. It also snapshots the current selection before handing the shared
        /// lists to the popup. The snapshot uses Dictionary.Add, so two states with the same Filter
        /// would throw here.
        /// </summary>
        private void OnSortPopupLoaded(GameObject obj)
        {
            if (obj != null)
            {
                if (mSortPopup != null)
                {
                    mSortPopup.OnFilterChanged -= OnSortFilterChanged;
                }

                mSortPopup = obj.GetComponent<TableSortPopup>();

                if (mSortPopup != null)
                {
                    mSortPopup.OnFilterChanged += OnSortFilterChanged;
                }

                mPreviousFilters = new Dictionary<string, bool>();

                if (mFilterStates != null)
                {
                    for (int i = 0; i < mFilterStates.Count; i++)
                    {
                        mPreviousFilters.Add(mFilterStates[i].Filter, mFilterStates[i].Selected);
                    }
                }

                mSortPopup.Init(m_SortFields, mFilterStates);
            }
        }

        /// <summary>
        /// Returns early only when the category is unchanged and no filter differs from the
        /// snapshot. Otherwise it clears the old category's flag, adopts the popup's lists,
        /// notifies listeners and redraws the labels. The snapshot is not refreshed here, so later
        /// calls still compare against the state from when the popup opened.
        /// </summary>
        public void OnSortFilterChanged(Category selectedCategory, List<FilterState> filterStates)
        {
            if (selectedCategory == mSortCategory && !NewFilterStates(filterStates))
                return;

            if (mSortCategory != null)
                mSortCategory.Selected = false;

            mSortCategory = selectedCategory;
            mFilterStates = filterStates;
            selectedCategory.Selected = true;
            TriggerFiltersChanged(true);
            UpdateLabels();
        }

        public void TriggerFiltersChanged(bool isManualTrigger)
        {
            if (OnFiltersChanged != null)
                OnFiltersChanged(isManualTrigger);
        }

        /// <summary>
        /// True when there is no snapshot, when a filter is missing from the snapshot, or when a
        /// filter's selection differs from it. A filter that is in the snapshot but absent from the
        /// new list does not count as a change.
        /// </summary>
        private bool NewFilterStates(List<FilterState> filterStates)
        {
            if (mPreviousFilters == null)
            {
                return true;
            }

            for (int i = 0; i < filterStates.Count; i++)
            {
                bool previouslySelected;

                if (mPreviousFilters.TryGetValue(filterStates[i].Filter, out previouslySelected))
                {
                    if (previouslySelected != filterStates[i].Selected)
                    {
                        return true;
                    }
                }
                else
                {
                    return true;
                }
            }

            return false;
        }

        private string GenerateChosenFilters()
        {
            StringBuilder sb = StringUtil.EmptyStringBuilder;

            for (int i = 0; i < mFilterStates.Count; i++)
            {
                if (mFilterStates[i].Selected)
                {
                    sb.Append(mFilterStates[i].Filter).Append(',');
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// True when any selected non-custom filter occurs in the row's raw filter string. Because
        /// this is a substring test, a selected "gun" also admits a row whose string is "shotgun".
        /// Custom filters are skipped here and are handled in the second pass of SortList.
        /// </summary>
        private bool ValidFilters(string filters)
        {
            for (int i = 0; i < mFilterStates.Count; i++)
            {
                if (mFilterStates[i].Selected && mFilterStates[i].CustomFilter == null && filters.Contains(mFilterStates[i].Filter))
                {
                    return true;
                }
            }
            return false;
        }

        private bool FilterExists(string filter)
        {
            if (mFilterStates == null)
                return false;

            for (int i = 0; i < mFilterStates.Count; i++)
            {
                if (mFilterStates[i].Filter == filter)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Works in three passes: keep rows whose filter string holds a selected filter, remove
        /// rows rejected by custom filters, then order the survivors. The input list is not
        /// modified, and a new list is returned.
        /// </summary>
        public List<string> SortList(List<string> list)
        {
            Stopwatch sw = new Stopwatch();
            sw.Start();

            // Disables the sort button when the input has no rows, even if filtering would leave
            // rows anyway.
            if (m_SortButton != null)
                m_SortButton.ButtonEnabled = list.Count > 0;

            List<string> copy = new List<string>();

            for (int i = 0; i < list.Count; i++)
            {
                Context ctx = Context.Root.Get(list[i]);
                string filtersString;

                // Reads the row's own filter string first. The "type." key is tried only when the
                // own value is missing or empty. A non-empty own value that fails ValidFilters
                // does not fall back to the type value.
                if (ctx.TryGetValue(m_FilterContextPath, out filtersString) && !string.IsNullOrEmpty(filtersString))
                {
                    if (ValidFilters(filtersString))
                    {
                        copy.Add(list[i]);
                    }
                }
                else if (ctx.TryGetValue("type." + m_FilterContextPath, out filtersString) && !string.IsNullOrEmpty(filtersString) && ValidFilters(filtersString))
                {
                    copy.Add(list[i]);
                }
            }

            // Runs backwards so that RemoveAt never shifts a row that has not been visited yet.
            for (int i = copy.Count - 1; i >= 0; i--)
            {
                for (int j = 0; j < mFilterStates.Count; j++)
                {
                    if (mFilterStates[j].CustomFilter != null)
                    {
                        // Three ways a custom filter can remove a row when its Filter returns
                        // true. With CustomCheck it applies whatever its selection. A shown filter
                        // applies while it is unselected. A hidden filter applies while it is
                        // selected.
                        if (mFilterStates[j].CustomFilter.CustomCheck)
                        {
                            Context objectCtx = Context.Root.Get(copy[i]);

                            if (mFilterStates[j].CustomFilter.Filter(objectCtx))
                            {
                                copy.RemoveAt(i);
                                // The break stops testing this index, because after RemoveAt,
                                // copy[i] holds a different row.
                                break;
                            }
                        }
                        else if (mFilterStates[j].CustomFilter.ShowCustomFilter && !mFilterStates[j].Selected)
                        {
                            Context objectCtx = Context.Root.Get(copy[i]);

                            if (mFilterStates[j].CustomFilter.Filter(objectCtx))
                            {
                                copy.RemoveAt(i);
                                break;
                            }
                        }
                        else if (!mFilterStates[j].CustomFilter.ShowCustomFilter && mFilterStates[j].Selected)
                        {
                            Context objectCtx = Context.Root.Get(copy[i]);

                            if (mFilterStates[j].CustomFilter.Filter(objectCtx))
                            {
                                copy.RemoveAt(i);
                                break;
                            }
                        }
                    }
                }
            }

            if (mSortCategory.CustomSort == null)
            {
                // List.Sort is not stable, so rows that tie on every rule may come out in any
                // order.
                copy.Sort((x, y) =>
                {
                    Context ctx1 = Context.Root.Get(x);
                    Context ctx2 = Context.Root.Get(y);

                    // Rules are tried in order, and the first rule whose values differ decides.
                    // For example, with rules rarity then name, two rows of equal rarity are
                    // ordered by name.
                    foreach (SortRule rule in mSortCategory.SortRules)
                    {
                        switch (rule.ComparisonType)
                        {
                            case SortRuleComparisonType.String:
                                string xString = ctx1.GetValueOrElse(rule.DataName, string.Empty);
                                string yString = ctx2.GetValueOrElse(rule.DataName, string.Empty);

                                // Handles missing non static data
                                if (string.IsNullOrEmpty(xString))
                                {
                                    xString = ctx1.GetValueOrElse("type." + rule.DataName, string.Empty);
                                }

                                // Handles missing non static data
                                if (string.IsNullOrEmpty(yString))
                                {
                                    yString = ctx2.GetValueOrElse("type." + rule.DataName, string.Empty);
                                }

                                if (m_WarnOnMissingSortContext)
                                {
                                    if (string.IsNullOrEmpty(xString) || string.IsNullOrEmpty(yString))
                                    {
                                        log.Warn("Trying to sort on ", rule.DataName, ".  Context is missing value. x:", x, ". y:", y);
                                    }
                                }

                                if (rule.UseSpecificOrdering)
                                {
                                    // With SpecificOrdering {common:1, rare:2}, ascending puts
                                    // "common" before "rare". An unlisted "epic" maps to 0 and
                                    // sorts first. If both positions are equal, control falls to
                                    // the next rule.
                                    if (rule.SpecificOrderingDict.GetValueOrElse(xString, 0) != rule.SpecificOrderingDict.GetValueOrElse(yString, 0))
                                    {
                                        return rule.Descending ?
                                            rule.SpecificOrderingDict.GetValueOrElse(yString, 0).CompareTo(rule.SpecificOrderingDict.GetValueOrElse(xString, 0)) :
                                            rule.SpecificOrderingDict.GetValueOrElse(xString, 0).CompareTo(rule.SpecificOrderingDict.GetValueOrElse(yString, 0));
                                    }
                                }
                                else if (xString != yString)
                                {
                                    // string.CompareTo is culture-sensitive, so the order can
                                    // differ from a plain ordinal comparison.
                                    return rule.Descending ? yString.CompareTo(xString) : xString.CompareTo(yString);
                                }
                                break;
                            case SortRuleComparisonType.Float:
                                float x_float;

                                // Falls back to the "type." key when the row has no value of its
                                // own. A warning is logged only when both keys are missing and
                                // warnings are enabled.
                                if (!ctx1.TryGetValue(rule.DataName, out x_float))
                                {
                                    if (!ctx1.TryGetValue("type." + rule.DataName, out x_float))
                                    {
                                        if (m_WarnOnMissingSortContext)
                                        {
                                            log.Warn("Trying to sort on ", rule.DataName, ".  Context is missing value. x:", x);
                                        }
                                    }
                                }

                                float y_float;

                                if (!ctx2.TryGetValue(rule.DataName, out y_float))
                                {
                                    if (!ctx2.TryGetValue("type." + rule.DataName, out y_float))
                                    {
                                        if (m_WarnOnMissingSortContext)
                                        {
                                            log.Warn("Trying to sort on ", rule.DataName, ".  Context is missing value. y:", y);
                                        }
                                    }
                                }

                                if (x_float != y_float)
                                {
                                    return rule.Descending ? y_float.CompareTo(x_float) : x_float.CompareTo(y_float);
                                }
                                break;
                            case SortRuleComparisonType.Int:
                                int x_int;

                                if (!ctx1.TryGetValue(rule.DataName, out x_int))
                                {
                                    if (!ctx1.TryGetValue("type." + rule.DataName, out x_int))
                                    {
                                        if (m_WarnOnMissingSortContext)
                                        {
                                            log.Warn("Trying to sort on ", rule.DataName, ".  Context is missing value. x:", x);
                                        }
                                    }
                                }

                                int y_int;

                                if (!ctx2.TryGetValue(rule.DataName, out y_int))
                                {
                                    if (!ctx2.TryGetValue("type." + rule.DataName, out y_int))
                                    {
                                        if (m_WarnOnMissingSortContext)
                                        {
                                            log.Warn("Trying to sort on ", rule.DataName, ".  Context is missing value. y:", y);
                                        }
                                    }
                                }

                                if (x_int != y_int)
                                {
                                    return rule.Descending ? y_int.CompareTo(x_int) : x_int.CompareTo(y_int);
                                }
                                break;
                        }
                    }
                    return 0;

                });
            }
            else
            {
                // A custom sort replaces the list with whatever list it returns.
                copy = mSortCategory.CustomSort.Sort(copy);
            }

            sw.Stop();
            StringBuilder sb = new StringBuilder();
            log.Trace(sb.Append("Sort of ").AppendHierarchy(gameObject).Append(" took ").Append(sw.ElapsedMilliseconds).Append("ms").ToString());
            return copy;
        }

        public bool IsInList(string item)
        {
            return false;
        }



        /// <summary>
        /// Unlike the string-path overload, this one has no "type." fallback when filtering, no
        /// custom-filter pass and no specific ordering. StaticTypeOnly switches every rule to the
        /// "type." key instead of using it as a fallback.
        /// </summary>
        public List<BaseObjectController> SortList(List<BaseObjectController> list)
        {
            if (m_SortButton != null)
                m_SortButton.ButtonEnabled = list.Count > 0;

            List<BaseObjectController> copy = new List<BaseObjectController>();

            for (int i = 0; i < list.Count; i++)
            {
                string filtersString;

                if (list[i].CurrentContext.TryGetValue(m_FilterContextPath, out filtersString) && !string.IsNullOrEmpty(filtersString))
                {
                    if (ValidFilters(filtersString))
                    {
                        copy.Add(list[i]);
                    }
                }
            }

            // Only the sort depends on this check. When a custom sort is set, the filtered list is
            // returned in input order without calling the custom sort.
            if (mSortCategory.CustomSort == null)
            copy.Sort((x, y) =>
            {
                foreach (SortRule rule in mSortCategory.SortRules)
                {
                    string dataString = rule.DataName;

                    if (rule.StaticTypeOnly)
                    {
                        dataString = "type." + dataString;
                    }

                    switch (rule.ComparisonType)
                    {
                        case SortRuleComparisonType.String:
                            string x_string = x.CurrentContext.GetValueOrElse(dataString, string.Empty);
                            string y_string = y.CurrentContext.GetValueOrElse(dataString, string.Empty);

                            if (m_WarnOnMissingSortContext)
                            {
                                if (string.IsNullOrEmpty(x_string) || string.IsNullOrEmpty(y_string))
                                {
                                    log.Warn("Trying to sort on ", dataString, ".  Context is missing value. x:", x, ". y:", y);
                                }
                            }

                            if (x_string != y_string)
                            {
                                return rule.Descending ? y_string.CompareTo(x_string) : x_string.CompareTo(y_string);
                            }
                            break;
                        case SortRuleComparisonType.Float:
                            float x_float;

                            if (!x.CurrentContext.TryGetValue(dataString, out x_float))
                            {
                                if (m_WarnOnMissingSortContext)
                                {
                                    log.Warn("Trying to sort on ", dataString, ".  Context is missing value. x:", x);
                                }
                            }

                            float y_float;

                            if (!y.CurrentContext.TryGetValue(dataString, out y_float))
                            {
                                if (m_WarnOnMissingSortContext)
                                {
                                    log.Warn("Trying to sort on ", dataString, ".  Context is missing value. x:", x);
                                }
                            }

                            if (x_float != y_float)
                            {
                                return rule.Descending ? y_float.CompareTo(x_float) : x_float.CompareTo(y_float);
                            }
                            break;
                        case SortRuleComparisonType.Int:
                            int x_int;

                            if (!x.CurrentContext.TryGetValue(dataString, out x_int))
                            {
                                if (m_WarnOnMissingSortContext)
                                {
                                    log.Warn("Trying to sort on ", dataString, ".  Context is missing value. x:", x);
                                }
                            }

                            int y_int;

                            if (!y.CurrentContext.TryGetValue(dataString, out y_int))
                            {
                                if (m_WarnOnMissingSortContext)
                                {
                                    log.Warn("Trying to sort on ", dataString, ".  Context is missing value. x:", x);
                                }
                            }

                            if (x_int != y_int)
                            {
                                return rule.Descending ? y_int.CompareTo(x_int) : x_int.CompareTo(y_int);
                            }
                            break;
                    }
                }
                return 0;

            });

            return copy;
        }

        public bool IsInList(BaseObjectController item)
        {
            return false;
        }

        /// <summary>
        /// Writes the category name into scratch slot "s0" so the localised "sort by" template can
        /// show it. It then lists the selected filter names after the "showing" prefix.
        /// </summary>
        private void UpdateLabels()
        {
            if (mSortCategory != null)
            {
                Context.Scratch["s0"] = mSortCategory.DisplayName;

                if (m_SortedByLabel != null)
                {
                    m_SortedByLabel.text = Context.Scratch.Process("[/s.sort_by]");
                }
            }

            if (mFilterStates == null || mFilterStates.Count == 0)
            {
                if (mCompleteFilterList == null)
                    return;

                // Adopts the complete list by reference. AddRange therefore also appends the
                // custom rules to mCompleteFilterList itself.
                mFilterStates = mCompleteFilterList;

                if (mCustomFilterRules != null)
                    mFilterStates.AddRange(mCustomFilterRules);
            }

            if (m_FilterLabel != null)
            {
                StringBuilder sb = StringUtil.EmptyStringBuilder;

                // The prefix is processed once and then cached. After the first pass it no longer
                // contains "[", so it is not processed again.
                if (mShowingString.Contains("["))
                    mShowingString = Context.Root.Process(mShowingString);

                sb.Append(mShowingString);

                for (int i = 0; i < mFilterStates.Count; i++)
                {
                    if (mFilterStates[i].Selected)
                    {
                        sb.Append(mFilterStates[i].DisplayName);

                        if (i < mFilterStates.Count - 1)
                            sb.Append(", ");
                    }
                }

                m_FilterLabel.text = sb.ToString();
            }
        }

        /// <summary>
        /// Holds the "showing" prefix template until UpdateLabels first processes it, and the
        /// processed text after that.
        /// </summary>
        private string mShowingString = "[/s.sort_showing]";

        public void DisableSort()
        {
            if (m_SortButton != null)
                m_SortButton.gameObject.SetActive(false);
        }

        public void ToggleSort(bool isVisible)
        {
            if (m_SortButton != null)
                m_SortButton.gameObject.SetActive(isVisible);
        }

        /// <summary>
        /// Appends the custom sort as a new category. When it is selected by default it becomes the
        /// current category, but the Selected flags of the other categories are left as they are.
        /// </summary>
        public void AddCustomSort(ITableSort sort)
        {
            Category category = new Category()
            {
                DisplayName = sort.DisplayName,
                CustomSort = sort,
                Selected = sort.DefaultSelectedState
            };

            m_SortFields.Add(category);

            if (sort.DefaultSelectedState)
                mSortCategory = category;
        }

        public bool IsFilterSelected(string filterName)
        {
            if (mFilterStates == null)
                return false;

            foreach (FilterState filter in mFilterStates)
            {
                if (filter.Filter == filterName)
                    return filter.Selected;
            }

            return false;
        }

        /// <summary>
        /// The initializer sets CustomFilter before Selected, so the default state is written to
        /// the custom filter object itself. The new state is queued for the next UpdateLabels, and
        /// it is also added to the live list when that list exists, so it takes effect without a
        /// rescrape.
        /// </summary>
        public void AddCustomFilter(ITableFilter filter)
        {
            if (mCustomFilterRules == null)
                mCustomFilterRules = new List<FilterState>();

            FilterState state = new FilterState()
            {
                CustomFilter = filter,
                Filter = filter.Identifier,
                DisplayName = filter.DisplayName,
                Selected = filter.DefaultSelectedState
            };

            mCustomFilterRules.Add(state);

            if (mFilterStates != null && !mFilterStates.Contains(state))
            {
                mFilterStates.Add(state);
            }
        }

        /// <summary>
        /// Clears only the pending list. States already copied into mFilterStates stay in place.
        /// </summary>
        public void ClearCustomFilters()
        {
            if (mCustomFilterRules != null)
                mCustomFilterRules.Clear();
        }

        /// <summary>
        /// Filters without a "categories.&lt;filter&gt;" context come first. The rest follow in
        /// ascending sortOrder, with 0 when that value is missing. For example, a with no context,
        /// b with sortOrder 2 and c with sortOrder 1 give the order a, c, b.
        /// </summary>
        private void SortFilters()
        {
            if (mCompleteFilterList == null)
            {
                return;
            }

            mCompleteFilterList.Sort(delegate(FilterState obj1, FilterState obj2)
            {
                Context ctx1 = Context.Root.Exists("categories." + obj1.Filter) as Context;
                Context ctx2 = Context.Root.Exists("categories." + obj2.Filter) as Context;

                if (ctx1 == null)
                {
                    return ctx2 == null ? 0 : -1;
                }
                else if (ctx2 == null)
                {
                    return 1;
                }
                else
                {
                    int ctx1Order = ctx1.GetValueOrElse("sortOrder", 0);
                    int ctx2Order = ctx2.GetValueOrElse("sortOrder", 0);
                    return ctx1Order.CompareTo(ctx2Order);
                }
            });
        }

        /// <summary>
        /// Rebuilds the filter options from the rows. mFilterStates still holds the previous
        /// options while AddToFilters runs, which lets existing selections carry over. It is then
        /// emptied so that UpdateLabels adopts the new complete list. Saved settings are applied
        /// after that, once per slot, because LoadSettings compares counts against the populated
        /// list.
        /// </summary>
        public void ScrapeFilters(List<string> list)
        {
            Init();

            mCompleteFilterList = new List<FilterState>();
            mScrapedFilters = new List<string>();
            mFilterStringList = new List<string>();

            for (int i = 0; i < list.Count; i++)
            {
                Context c = Context.Root.Get(list[i]);
                AddToFilters(c);
            }

            mFilterStates = new List<FilterState>();
            SortFilters();
            UpdateLabels();

            if (!mLoaded)
            {
                LoadSettings();
            }
        }

        public void ScrapeFilters(List<BaseObjectController> list)
        {
            Init();

            mCompleteFilterList = new List<FilterState>();
            mScrapedFilters = new List<string>();
            mFilterStringList = new List<string>();

            for (int i = 0; i < list.Count; i++)
            {
                AddToFilters(list[i].CurrentContext);
            }

            mFilterStates = new List<FilterState>();
            SortFilters();
            UpdateLabels();

            if (!mLoaded)
            {
                LoadSettings();
            }
        }

        /// <summary>
        /// Splits one row's filter string, own value first and then the "type." value, into filter
        /// options. For example, "weapon, rare" becomes "weapon" and "rare". Repeated names and
        /// names in m_IgnoredFilters are skipped.
        /// </summary>
        private void AddToFilters(Context c)
        {

            string filtersString = c.GetValueOrElse(m_FilterContextPath, string.Empty);

            if (string.IsNullOrEmpty(filtersString))
            {
                filtersString = c.GetValueOrElse("type." + m_FilterContextPath, string.Empty);
            }

            if (string.IsNullOrEmpty(filtersString) == false && !mScrapedFilters.Contains(filtersString))
            {
                // Break the string up into filter strings and remove all whitespaces
                filtersString = filtersString.Replace(" ", string.Empty);
                string[] s = filtersString.Split(',');

                foreach (string filter in s)
                {
                    if (!mFilterStringList.Contains(filter) && !m_IgnoredFilters.Contains(filter))
                    {
                        string displayString;
                        Context categoryContext = Context.Root.Exists("/categories." + filter) as Context;

                        if (categoryContext != null)
                            displayString = Context.Root.Process(categoryContext.GetValueOrElse("name", filter));
                        else
                        {
                            log.Warn("Missing categories context for " + filter);
                            displayString = filter;
                        }

                        // A new filter starts selected. A filter already in the previous list
                        // keeps its selection, judged by ValidFilters on its own name.
                        bool defaultState = true;

                        if (FilterExists(filter))
                            defaultState = ValidFilters(filter);

                        FilterState filterState = new FilterState()
                        {
                            Filter = filter,
                            DisplayName = displayString,
                            Selected = defaultState
                        };

                        mCompleteFilterList.Add(filterState);
                        mFilterStringList.Add(filter);
                    }
                }

                mScrapedFilters.Add(filtersString);
            }
        }

        /// <summary>
        /// The sort index goes to client settings. The filter selection goes to a session value in
        /// the form "&lt;count&gt;:&lt;payload&gt;". The payload is "*" when all are selected and
        /// "/" when none are. Otherwise it is "+" followed by the selected names when they are no
        /// more than half, or "-" followed by the unselected names. For example, with 5 filters: a
        /// and b selected gives "5:+a,b", and only e unselected gives "5:-e".
        /// </summary>
        public void SaveSettings()
        {
            if (string.IsNullOrEmpty(m_ClientSettingsIdentifier))
                return;

            for (int i = 0; i < m_SortFields.Count; i++)
            {
                // Matches the category by DisplayName, and the first match wins. If no category
                // matches, no sort index is written.
                if (m_SortFields[i].DisplayName == mSortCategory.DisplayName)
                {
                    ClientSettingsManager.Inst.SetSetting(m_ClientSettingsIdentifier + SAVED_SETTINGS_SORT_KEY, i);
                    break;
                }
            }
            List<string> selected = new List<string>();
            List<string> unselected = new List<string>();

            if (mFilterStates == null)
            {
                return;
            }
            for (int i = 0; i < mFilterStates.Count; i++)
            {
                if (mFilterStates[i].Selected)
                {
                    selected.Add(mFilterStates[i].Filter);
                }
                else
                {
                    unselected.Add(mFilterStates[i].Filter);
                }
            }

            if (selected.Count == mFilterStates.Count)
            {
                ClientSettingsManager.Inst.SetSessionValue(CurrentClientFilterPath, mFilterStates.Count + ":*");
            }
            else if (selected.Count == 0)
            {
                ClientSettingsManager.Inst.SetSessionValue(CurrentClientFilterPath, mFilterStates.Count + ":/");
            }
            else
            {
                StringBuilder sb = StringUtil.EmptyStringBuilder;
                sb.Append(mFilterStates.Count).Append(":");

                if (selected.Count == unselected.Count || selected.Count < unselected.Count)
                {
                    sb.Append('+');

                    for (int i = 0; i < selected.Count; i++)
                    {
                        sb.Append(selected[i]).Append(',');
                    }
                }
                else
                {
                    sb.Append('-');

                    for (int i = 0; i < unselected.Count; i++)
                    {
                        sb.Append(unselected[i]).Append(',');
                    }
                }

                // Drops the trailing comma left by the name loop. That loop always adds at least
                // one name, because this branch runs only when both lists are non-empty.
                sb.Length -= 1;

                string s = sb.ToString();
                ClientSettingsManager.Inst.SetSessionValue(CurrentClientFilterPath, s);
            }
        }

        /// <summary>
        /// Restores the sort category and filter selection written by SaveSettings. A sort index
        /// that is negative, missing or out of range falls back to category 0. Exactly one category
        /// is then flagged Selected.
        /// </summary>
        private void LoadSettings()
        {
            if (string.IsNullOrEmpty(m_ClientSettingsIdentifier))
            {
                mLoaded = true;
                return;
            }

            int savedSort;

            if (!ClientSettingsManager.Inst.TryGetSetting(m_ClientSettingsIdentifier + SAVED_SETTINGS_SORT_KEY, out savedSort) || savedSort < 0)
            {
                savedSort = 0;
            }

            if (savedSort < m_SortFields.Count)
            {
                mSortCategory = m_SortFields[savedSort];
            }
            else
            {
                savedSort = 0;
                mSortCategory = m_SortFields[0];
            }

            for (int i = 0; i < m_SortFields.Count; i++)
            {
                m_SortFields[i].Selected = i == savedSort;
            }

            string s;

            if (!ClientSettingsManager.Inst.TryGetSessionValue(CurrentClientFilterPath, out s) || string.IsNullOrEmpty(s))
            {
                // With nothing saved, the "!" payload keeps the selection as it is.
                s = mFilterStates.Count + ":!";
            }

            string[] split = s.Split(':');
            int savedFilterStates;

            // A value with no colon is taken as the payload alone, with no count check.
            if (split.Length == 1)
            {
                s = split[0];
                savedFilterStates = mFilterStates.Count;
            }
            else
            {
                s = split[1];

                // A saved count that differs from the current number of filters means the list has
                // changed. The saved selection is then ignored, and the current one is kept.
                if (int.TryParse(split[0], out savedFilterStates) && savedFilterStates != mFilterStates.Count)
                {
                    mLoaded = true;
                    return;
                }
            }

            if (s == "!")
            {
                mLoaded = true;
                return;
            }

            if (s == "/")
            {
                for (int i = 0; i < mFilterStates.Count; i++)
                {
                    mFilterStates[i].Selected = false;
                }
            }
            else if (s.StartsWith("*"))
            {
                for (int i = 0; i < mFilterStates.Count; i++)
                {
                    mFilterStates[i].Selected = true;
                }
            }
            else
            {
                // For "+", listed filters are selected and all others unselected. For "-", the
                // reverse applies. For example, "5:-e" leaves only e unselected.
                bool b = s[0] == '+';
                List<string> list = new List<string>(s.Substring(1).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries));

                if (mFilterStates != null)
                {
                    for (int i = 0; i < mFilterStates.Count; i++)
                    {
                        if (list.Contains(mFilterStates[i].Filter))
                        {
                            mFilterStates[i].Selected = b;
                        }
                        else
                        {
                            mFilterStates[i].Selected = !b;
                        }
                    }
                }
            }

            mLoaded = true;
        }
    }
}
