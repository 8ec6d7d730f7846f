/*
 * Drives the research dialog for one lab. InitDialog finds the lab module, picks that lab's
 * research item list by its tech type, sorts the items into tab categories, and builds one tab for
 * each configured category that has items. Tab clicks and the availability switch both lead into
 * Filter, which refilters the list and schedules a scroll reset for a later frame in Update.
 * Update also runs the first filter after setup and, when the dialog was opened with a research
 * type, selects that item's tab and narrows the list to it. Update and both handlers do nothing
 * until InitDialog sets mInitalised.
 */
using System;
using System.Collections.Generic;
using Game.Entity;
using Game.UIControllers.Common.MultiStateButton;
using Game.UIControllers.Common.Tab;
using Game.UIControllers.ResearchDialogV2.Components;
using Game.UIControllers.ResearchDialogV2.InitData;
using Game.UIControllers.TBar.Components;
using Lib.Core;
using Lib.Core.Components;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine;
using Lib.Engine.Components;
using Lib.Engine.GameData;
using Lib.Engine.UIManagement;
using Game.Controllers.Base;
using UnityEngine;

namespace Game.UIControllers.ResearchDialogV2
{
    public class ResearchControllerV2 : DialogController, InitData.IResearchDialogPropertyInit
    {
        /// <summary>
        /// Tab set configured in the inspector for one lab. InitDialog compares lab with the lab's
        /// tech type, and Tabs gives the candidate tabs in their configured order.
        /// </summary>
        [Serializable]
        public class LabTabList : SyviTia
        {
            public string lab;

            public LabTab[] Tabs;
        }

        /// <summary>
        /// One candidate tab: the category it filters on and the sprite name passed to
        /// ResearchTab.InitTab.
        /// </summary>
        [Serializable]
        public class LabTab : SyviTia
        {
            public TBarHelper.CATEGORY_FILTERS Tab;
            public string SpriteName;
        }

        public ResearchItemGroup mResearchItemList;
        public MultiStateButton mShowAvailSwitch;
        public ContextPathComponent mHeaderContext;
        public LabTabList[] mLabTabs;
        public TabGroupManager mTabManager;
        public GameObject mTabPrefab;

        public UIAnchor mGridAnchor;

        /// <summary>
        /// Resolved from data.LabId in InitDialog. Lab and Controller both return it.
        /// </summary>
        private ModuleController mLabController;
        /// <summary>
        /// mInitalised gates Update and the handlers until InitDialog finishes. mInitToggle makes
        /// the first initialised Update call Filter once.
        /// </summary>
        private bool mInitToggle = true, mInitalised = false, mSwitching = false;
        private string[] mResearchTechnology;
        private string mTechType;
        /// <summary>
        /// Research id requested when the dialog opened. Update consumes it once and clears it.
        /// </summary>
        private string mFilterItem = string.Empty;
        /// <summary>
        /// mReposition and mWait form a frame countdown for the scroll reset; Reposition arms it.
        /// </summary>
        private bool mReposition = false;
        private int mWait = 0;
        /// <summary>
        /// Maps a CATEGORY_FILTERS name to the "/objects.&lt;id&gt;" paths of items that passed the
        /// version check. InitDialog reads only its keys, to decide which tabs exist.
        /// </summary>
        private Dictionary<string, List<string>> mResearchCategoryList;

        public ModuleController Lab
        {
            get { return mLabController; }
        }

        public string LabTechType
        {
            get { return mTechType; }
        }

        void Start()
        {
            if (mTabManager != null)
            {
                // Removing before adding leaves exactly one SelectTab subscription, even if one
                // was already attached.
                mTabManager.OnTabSelectedEvent -= SelectTab;
                mTabManager.OnTabSelectedEvent += SelectTab;
            }
        }

        protected override void OnTaldevexDestroy()
        {
            if (mTabManager != null)
            {
                // Unhooks so the manager stops calling into this dialog once it is destroyed.
                mTabManager.OnTabSelectedEvent -= SelectTab;
            }
            base.OnTaldevexDestroy();
        }

        private void Update()
        {
            if (mInitalised)
            {
                if (mInitToggle)
                {
                    Filter();
                    mInitToggle = false;
                }
                
                // Reposition sets mWait to 0, so the first frame only raises it to 1 and the next
                // frame resets the scroll view. The reset therefore lands at least one frame after
                // Filter, after the table's delayed reorder.
                if (mReposition)
                {
                    //The dumbest/simplest way to fix ordering/repositioning
                    if (mWait >= 1)
                    {
                        mResearchItemList.ScrollView.ResetPosition();
                        mReposition = false;
                    }
                    else
                    {
                        mWait++;
                    }
                }

                // Runs after the initial Filter in the same frame, so the requested item's tab and
                // single-item filter replace the default tab's filtering.
                if (!string.IsNullOrEmpty(mFilterItem))
                {
                    SelectResearchItem(mFilterItem);
                    mFilterItem = string.Empty;
                }
            }
        }

        public ModuleController Controller
        {
            get { return mLabController; }
        }

        public void InitDialog(ResearchDialogInitData data)
        {
            // data.LabId must name a ModuleController; the explicit cast throws on any other type.
            mLabController = (ModuleController)RootView.Inst.BaseControl.FindObj(data.LabId);

            mHeaderContext.Path = mLabController.FullContextStr;

            // If the context has no techType, mTechType stays null and matches neither a list nor
            // a lab tab set.
            mLabController.CurrentContext.TryGetValue("type.techType", out mTechType);

            // Only the tech types "NAL", "TAL" and "WEL" get an item list; any other value leaves
            // mResearchTechnology null.
            mResearchTechnology = null;
            if (mTechType == "NAL")
            {
                mResearchTechnology = RootView.Inst.NALResearchItems();
            }
            else if(mTechType == "TAL")
            {
                mResearchTechnology = RootView.Inst.TALResearchItems();
            }
            else if (mTechType == "WEL")
            {
                mResearchTechnology = RootView.Inst.WELResearchItems();
            }
            // Must run before the tab loop below, which decides which tabs to build from
            // mResearchCategoryList.
            CategoriseResearch(); //pull down the items and categorise them

            mResearchItemList.InitSwitchesFromData(mResearchTechnology);
            
            LabTabList selectedTabSet = null;
            // The first entry whose lab equals the tech type wins. With no match, no tabs are
            // built and data.ResearchType is ignored.
            for (var i = 0; i < mLabTabs.Length; i++)
            {
                if(mLabTabs[i].lab == mTechType)
                {
                    selectedTabSet = mLabTabs[i];
                    break;
                }
            }

            if(selectedTabSet != null)
            {
                // Keeps config order but drops empty categories. For example, configured tabs
                // Hull, Ship_Weapon and Cargo, with items only in Hull and Cargo, give two tabs.
                var newTabList = new List<Tab>(mResearchCategoryList.Keys.Count);
                var newTabCounter = 0;
                for (var i = 0; i < selectedTabSet.Tabs.Length; i++)
                {
                    // Category keys are enum names from DetermineTabGroup(...).ToString(), so the
                    // tab's enum is compared by name.
                    if (mResearchCategoryList.ContainsKey(selectedTabSet.Tabs[i].Tab.ToString()))
                    {
                        newTabList.Add(AddTab(selectedTabSet.Tabs[i]));
                        newTabCounter++;
                    }
                }

                // The new array replaces the manager's tabs, and is then sorted, initialised and
                // given a default selection, in that order. Any SelectTab callback raised here is
                // ignored because mInitalised is still false; Update's first pass runs the filter
                // instead.
                mTabManager.mTabs = newTabList.ToArray();
                mTabManager.SortTabs();
                mTabManager.InitTabs();
                mTabManager.SelectDefaultTab();

                // Only stored here, so it is applied in Update after the initial filter.
                if (!string.IsNullOrEmpty(data.ResearchType))
                {
                    mFilterItem = data.ResearchType;
                }
            }
            
            mInitalised = true;
        }

        /// <summary>
        /// Picks a research item's tab category. A researchTabCategory that names a defined value
        /// wins. Otherwise a filter containing "Hull" gives Hull. Otherwise the slot restriction is
        /// tested for "AM", "SP", "HI" and "MG" in that order, and ship or base variants are chosen
        /// by whether the filter contains "Equipment". For example, filter "Equipment" with
        /// restriction "HI" gives Ship_Shield, and the same restriction without "Equipment" gives
        /// Base_Shield.
        /// </summary>
        public static TBarHelper.CATEGORY_FILTERS DetermineTabGroup(Context c)
        {
            string tabCategoryOverride;
            if (c.TryGetValue("researchTabCategory", out tabCategoryOverride))
            {
                // TryParse fails on a name that is not in CATEGORY_FILTERS and IsDefined on a
                // number outside it, so an unknown override is skipped and the rules below decide.
                TBarHelper.CATEGORY_FILTERS tabFilter;
                if (Enum.TryParse(tabCategoryOverride, out tabFilter)
                    && Enum.IsDefined(typeof(TBarHelper.CATEGORY_FILTERS), tabFilter))
                {
                    return tabFilter;
                }
            }

            string category;
            c.TryGetValue("researchItem.filter", out category);
            // A missing key leaves category null; the empty string keeps the Contains calls below
            // from throwing.
            category = category ?? string.Empty;
            if(category.Contains("Hull"))
            {
                return TBarHelper.CATEGORY_FILTERS.Hull;
            }
            
            bool isShip = category.Contains("Equipment");

            string slotRestriction;
            c.TryGetValue("researchItem.equipSlotRestriction", out slotRestriction);
            // The first matching substring decides, so a restriction containing both "AM" and "SP"
            // resolves to armor.
            if (slotRestriction != string.Empty && slotRestriction != null)
            {
                if (slotRestriction.Contains("AM"))
                {
                    return isShip ? TBarHelper.CATEGORY_FILTERS.Ship_Armor : TBarHelper.CATEGORY_FILTERS.Base_Armor;
                }
                if (slotRestriction.Contains("SP"))
                {
                    // Within "SP", a filter containing "Resource" overrides the ship/base split.
                    if (category.Contains("Resource"))
                    {
                        return TBarHelper.CATEGORY_FILTERS.Cargo;
                    }

                    return isShip ? TBarHelper.CATEGORY_FILTERS.Ship_Special : TBarHelper.CATEGORY_FILTERS.Base_Special;
                }
                if (slotRestriction.Contains("HI"))
                {
                    return isShip ? TBarHelper.CATEGORY_FILTERS.Ship_Shield : TBarHelper.CATEGORY_FILTERS.Base_Shield;
                }
                if (slotRestriction.Contains("MG"))
                {
                    return TBarHelper.CATEGORY_FILTERS.Mega;
                }
                // Any non-empty restriction that matches none of the tested substrings counts as a
                // weapon.
                return isShip ? TBarHelper.CATEGORY_FILTERS.Ship_Weapon : TBarHelper.CATEGORY_FILTERS.Base_Weapon;
            }

            // An item with neither "Hull" in its filter nor a restriction is filed under "None".
            // That category only gets a tab if a lab config lists it.
            return TBarHelper.CATEGORY_FILTERS.None;
        }

        /// <summary>
        /// Instantiates mTabPrefab under the manager's layout grid and initialises its ResearchTab
        /// with the category, the sprite, the manager and this controller. Returns null if the
        /// prefab has no ResearchTab.
        /// </summary>
        public Tab AddTab(LabTab tab)
        {
            var tabObj = NGUITools.AddChild(mTabManager.mLayouGrid.gameObject, mTabPrefab);
            var researchTab = tabObj.GetComponent<ResearchTab>();
            if (researchTab != null)
            {
                researchTab.InitTab(tab.Tab, tab.SpriteName, mTabManager, this);
                return researchTab;
            }
            return null;
        }

        private void SelectTab(Tab tab)
        {
            if (mInitalised && !mSwitching)
            {
                // The event passes the base Tab type; only ResearchTab selections trigger a
                // refilter.
                var clickedTab = tab as ResearchTab;
                if (clickedTab != null)
                {
                    Filter();
                    mGridAnchor.enabled = true;
                }
            }
        }

        /// <summary>
        /// Refilters when the switch toggles. It is ignored until InitDialog completes.
        /// </summary>
        public void OnFilterAToggle()
        {
            if (mInitalised && !mSwitching)
            {
                Filter();
            }
        }

        /// <summary>
        /// Needs a selected ResearchTab. A selected switch passes false as the second argument, and
        /// an unselected one passes true. The grid anchor is re-enabled so the layout is
        /// recomputed.
        /// </summary>
        private void Filter()
        {
            var tab = mTabManager.GetSelectedTab() as ResearchTab;
            mResearchItemList.Filter(tab.Tab, !mShowAvailSwitch.Selected);
            mGridAnchor.enabled = true;
            
            //The ordering occurs in a delayedChange call in UITable Reposition.  Waiting one frame should 
            //cause the ordering to occur before we re-adjust the scroll bounds. 
            mSwitching = false;
            Reposition();
        }

        private void Reposition()
        {
            // Calling this again before the reset fires restarts the one-frame wait.
            mReposition = true;
            mWait = 0;
        }

        /// <summary>
        /// Reads the item's researchTabCategory from "objects.&lt;id&gt;". Without that value, or
        /// with an empty id, an empty string is passed to SelectTabByString.
        /// </summary>
        private void SelectResearchItem(String itemId)
        {
            string tabType = string.Empty;
            if (!string.IsNullOrEmpty(itemId))
            {
                Context baseContext = Context.Root.Get("objects." + itemId);
                string categoryValue;
                if (baseContext.TryGetValue("researchTabCategory", out categoryValue))
                {
                    tabType = categoryValue;
                }
            }
            
            mTabManager.SelectTabByString(tabType);
            mResearchItemList.FilterOneItem(itemId);
        }

        public void InitBreadcrumb()
        {
            mResearchItemList.InitBreadcrumb();
        }

        public enum RESEARCH_EQUIP
        {
            None,
            module,
            ship
        }

        /// <summary>
        /// Rebuilds the category map from mResearchTechnology. A category is computed for every
        /// item, but only items that pass ValidTechVersion for the platform name and the tech
        /// feature level are stored. The feature level defaults to 0 when the context key is
        /// missing.
        /// </summary>
        void CategoriseResearch()
        {
            mResearchCategoryList = new Dictionary<string, List<string>>();

            int gameVersion = Context.Root.GetValueOrElse("instances.base.GameFeatures.tech", 0);
            var platformType = RootView.Inst.PlatformComms.PlatformType.ToString();

            for (int i = 0; i < mResearchTechnology.Length; i++)
            {
                // The "/objects.<id>" path is used both to look up the item and as the stored list
                // entry.
                string contextStr = StringUtil.EmptyStringBuilder.Append('/')
                    .Append("objects.")
                    .Append(mResearchTechnology[i])
                    .ToString();

                Context itemContext = Context.Root.Get(contextStr);
                string tabCategory = DetermineTabGroup(itemContext).ToString();

                if (ResearchHelper.Inst.ValidTechVersion(itemContext, platformType, gameVersion))
                {
                    List<string> tabEntry;
                    // The first valid item of a category creates that category's list.
                    if (!mResearchCategoryList.TryGetValue(tabCategory, out tabEntry))
                    {
                        tabEntry = new List<string>();
                        mResearchCategoryList.Add(tabCategory, tabEntry);
                    }

                    tabEntry.Add(contextStr);
                }
            }
        }
    }
}
