/*
 * Creates category filter tabs in a table, shows only the tabs allowed by FilterTabs and keeps one
 * tab selected. Selecting a tab filters the CategoryScrollerManager to that category and can
 * select its first available category. Clicks arrive through the static
 * CategoryFilterTab.onTabClicked event subscribed in Start. FilterTabs must run before
 * SelectDefaultTab, since it sets the index that method reads.
 */
using Lib.Core.Components;
using UnityEngine;
using System.Collections.Generic;
using Lib.Core;
using Lib.Core.Utils;

namespace Game.UIControllers.TBar.Components {
    public class TabManager : TaldevexBehaviour {
        public UITable mTabLayoutTable;
        public CategoryScrollerManager mCategoryScroller;
        public Color[] mCategoryColors;

        List<CategoryFilterTab> mTabs;

        int mItemDepth;

        /// <summary>
        /// Starts as None, the enum's zero value, so SelectTab for None returns early unless
        /// forced.
        /// </summary>
        TBarHelper.CATEGORY_FILTERS mActiveCategory;

        /// <summary>
        /// Set by FilterTabs, and -1 when no allowed tab matched.
        /// </summary>
        int mFirstAvailCategoryIndex;

        /// <summary>
        /// When true, FilterTabs chooses the default tab by sorted tab name instead of by filter
        /// order.
        /// </summary>
        public bool mUseCustomSort = false;

        public TBarHelper.CATEGORY_FILTERS CurrentCategory {
            get {
                return mActiveCategory;
            }
        }

        void Start() {
            // This is a static event, so it is removed in OnTaldevexDestroy.
            CategoryFilterTab.onTabClicked += OnSelect;
        }

        protected override void OnTaldevexDestroy() {
            CategoryFilterTab.onTabClicked -= OnSelect;
            base.OnTaldevexDestroy();
        }

        public bool HasTabs() {
            return mTabs != null && mTabs.Count > 0;
        }

        public void AddTab(TBarHelper.CATEGORY_FILTERS cat, GameObject prefab, int indexModifier) {

            if (mTabLayoutTable != null && prefab != null) {

                if (mTabs == null) {
                    mTabs = new List<CategoryFilterTab>();
                }

                GameObject item = NGUITools.AddChild(mTabLayoutTable.gameObject, prefab);

                // The depth is taken from this object's widget only while mItemDepth is still 0.
                UIWidget widget = this.GetComponent<UIWidget>();
                if (widget != null && mItemDepth == 0) {
                    mItemDepth = widget.depth;
                }

                CategoryFilterTab tab = item.GetComponent<CategoryFilterTab>();
                if (tab != null) {
                    tab.Filter = cat;
                    tab.DefaultTabColour = Color.white;
                    if(tab.mButton != null) {
                        // Gives the tab's button a script id of "tab." followed by the filter
                        // name, e.g. tab.Armor.
                        tab.mButton.gameObject.SetScriptId(StringUtil.EmptyStringBuilder.Append("tab.").Append(cat).ToString());
                    }
                    mTabs.Add(tab);
                    NGUITools.AdjustDepth(item, mItemDepth);
                    // The tab object is named after its filter, and the custom sort in FilterTabs
                    // compares these names.
                    item.name = this.SetSlotSortingName(tab);
                }
                mTabLayoutTable.repositionNow = true;
            }
        }

        public void SelectTab(TBarHelper.CATEGORY_FILTERS tab, bool selectDefaultCategory, bool forced) {
            // Reselecting the active tab does nothing unless forced, and a filter with no tab
            // changes nothing.
            if (mActiveCategory == tab && !forced) {
                return;
            }
            if (mTabs != null && mCategoryScroller != null) {
                for (int i = 0; i < mTabs.Count; i++) {
                    if (mTabs[i].Filter == tab) {
                        // The scroller is filtered before the tab is marked selected and
                        // mActiveCategory is recorded.
                        mCategoryScroller.FilterCategories(tab);
                        this.DeselectTabs();
                        mTabs[i].Select = true;
                        mActiveCategory = tab;
                        if (selectDefaultCategory) {//select the 'first' category
                            mCategoryScroller.SelectCategory(mCategoryScroller.FirstAvailiableCategoryIndex, selectDefaultCategory, forced);
                        }
                        return;
                    }
                }
            }
        }

        protected virtual string SetSlotSortingName(CategoryFilterTab tab) {
            return tab.Filter.ToString();
        }

        public bool TabExists(TBarHelper.CATEGORY_FILTERS tab) {
            return this.TabExists(tab, false);
        }

        /// <summary>
        /// Inactive tabs, which FilterTabs hides, count only when includeInactive is set.
        /// </summary>
        public bool TabExists(TBarHelper.CATEGORY_FILTERS tab, bool includeInactive) {
            if (mTabs != null) {
                for (int i = 0; i < mTabs.Count; i++) {
                    if (mTabs[i].Filter == tab && (includeInactive || NGUITools.GetActive(mTabs[i].gameObject))) {
                        return true;
                    }
                }
            }
            return false;
        }

        public void OnSelect(CategoryFilterTab tab) {
            // Clicks are never forced, so clicking the tab that is already active is ignored.
            this.SelectTab(tab.Filter, true, false);
        }

        public void SelectDefaultTab() {
            // Needs FilterTabs to have matched at least one tab, since the index it stored is used
            // directly.
            this.SelectTab(mTabs[mFirstAvailCategoryIndex].Filter, true, false);
        }

        public void DeselectTabs() {
            if (mTabs != null) {
                for (int i = 0; i < mTabs.Count; i++) {
                    mTabs[i].Select = false;
                }
            }
        }

        /// <summary>
        /// Requires mTabs to exist, so AddTab must have run first.
        /// </summary>
        void DisableTabs() {
            for (int i = 0; i < mTabs.Count; i++) {
                mTabs[i].gameObject.SetActive(false);
            }
        }

        public void FilterTabs(TBarHelper.CATEGORY_FILTERS[] filters) {
            this.DisableTabs();

            mFirstAvailCategoryIndex = -1;

            List<string> validTabs = new List<string>();

            // Each filter activates its first matching tab. Without custom sort, the default index
            // is the tab matching the earliest filter: filters [Shields, Weapons] over tabs
            // [Weapons, Shields] give index 1.
            for (int i = 0; i < filters.Length; i++) {
                for (int j = 0; j < mTabs.Count; j++) {
                    if (filters[i] == mTabs[j].Filter) {
                        if (mUseCustomSort) {
                            validTabs.Add(mTabs[j].gameObject.name);
                        } else if(mFirstAvailCategoryIndex == -1) {
                            mFirstAvailCategoryIndex = j;
                        }
                        mTabs[j].gameObject.SetActive(true);
                        break;
                    }
                }
            }
            mTabLayoutTable.repositionNow = true;

            // Without custom sort, validTabs stays empty, so the method ends here with the index
            // already chosen.
            if (validTabs.Count == 0) {
                return;
            }

            if (mUseCustomSort) {
                // With custom sort, the default is the tab whose name sorts first, e.g. Armor
                // before Weapons.
                validTabs.Sort();
                for (int i = 0; i < mTabs.Count; i++) {
                    if (mTabs[i].gameObject.name == validTabs[0]) {
                        mFirstAvailCategoryIndex = i;
                        break;
                    }
                }
            } else {
                for (int i = 0; i < mTabs.Count; i++) {
                    if (mTabs[i].gameObject.activeSelf) {
                        mFirstAvailCategoryIndex = i;
                        break;
                    }
                }
            }
        }
    }
}
