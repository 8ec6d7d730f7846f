/*
 * Builds and manages a row of ContextSwitch children inside a UITable or TaldevexTableComponent
 * and tracks which one is selected. It also points a details-panel ContextPathComponent at the
 * selected switch's context. Switches come from several sources: children already present (Init,
 * run once from Start), controllers or context-path strings (InitSwitchesFrom… and AddSwitch), or
 * ReloadSwitches, which keeps matching switches and replaces the rest. Each build instantiates
 * mSwitchPrefab, shifts its NGUI depth to mNextAvailDepth, sets up the switch, repositions the
 * table, renumbers indices and selects a default. Clicks arrive through the static
 * ContextSwitch.OnSwitchClickedEvent, so SelectSwitch filters by level and category. When the
 * owning category is not selected, it raises OnSwitchClickedInCategory for SwitchCategoryManager
 * instead of selecting locally.
 */
using System.Collections.Generic;
using UnityEngine;
using Lib.Core.Components;
using Lib.Engine.Components;
using Lib.Engine.UIManagement;
using Game.Controllers.Base;
using Lib.Core.Logging;
using Lib.Engine.Components.GUI;
using System;

namespace Game.UIControllers.Common.ContextSwitch
{
    public class SwitchGroup : TaldevexBehaviour
    {
        /// <summary>
        /// Failures below are reported through log.Remote with a CRITICAL tag, and the method then
        /// returns early.
        /// </summary>
        private static Lib.Core.Logging.Logger log = Log.GetLoggerForClass(typeof(SwitchGroup));

        /// <summary>
        /// Positions in this list are the switch indices used by every SelectSwitch call. It is
        /// null until Init, InitSwitchList or ReloadSwitches creates it.
        /// </summary>
        protected List<ContextSwitch> mSwitches;

        [SerializeField]
        protected UITable mLayoutTable;
        [SerializeField]
        protected TaldevexTableComponent mTaldevexTable;

        /// <summary>
        /// Compared against the level passed to SelectSwitch, so a group only acts on clicks
        /// carrying its own level.
        /// </summary>
        [SerializeField]
        protected SWITCH_GROUP mLevel;
        [SerializeField]
        protected ContextPathComponent mDetailsPanelPath;
        [SerializeField]
        protected SwitchCategory mCategory;
        [SerializeField]
        protected UIScrollView mScrollView;
        [SerializeField]
        protected DialogController mDialog;
        [SerializeField]
        protected UIWidget mBackgroundWidget;
        [SerializeField]
        protected UIStretch mBackgroundWidgetStretch;
        [SerializeField]
        protected GameObject mSwitchPrefab;

        /// <summary>
        /// A value of 0 means not yet computed: the creation methods calculate it on first use, and
        /// Init and the DialogController setter recompute it.
        /// </summary>
        protected int mNextAvailDepth;
        /// <summary>
        /// Switch id to select once when mSelectDefaultTab is false; SelectSwitchByString clears it
        /// after use.
        /// </summary>
        protected string mStartTab;
        /// <summary>
        /// Not assigned in this class, so it stays 0 unless a subclass sets it.
        /// </summary>
        protected int mDefaultIndex;
        /// <summary>
        /// Keeps Start from running Init twice and tells OnEnable whether the table has been built.
        /// </summary>
        private bool mInitialised;

        #region Properties

        public string StartTab
        {
            set { mStartTab = value; }
        }

        public UITable LayoutTable
        {
            get { return mLayoutTable; }
        }

        public TaldevexTableComponent TaldevexTable
        {
            get { return mTaldevexTable; }
        }
        public SWITCH_GROUP Level
        {
            get { return mLevel; }
        }

        public SwitchCategory Category
        {
            get { return mCategory; }
        }

        public UIWidget BackgroundWidget
        {
            get { return mBackgroundWidget; }
        }

        public UIStretch BackgroundWidgetStretch
        {
            get { return mBackgroundWidgetStretch; }
        }

        public GameObject SwitchPrefab
        {
            get { return mSwitchPrefab; }
        }

        public DialogController Dialog
        {
            get { return mDialog; }
            set { mDialog = value; }
        }

        public UIScrollView ScrollView
        {
            get { return mScrollView; }
            set { mScrollView = value; }
        }

        public ContextPathComponent DetailsPanelPath
        {
            get { return mDetailsPanelPath; }
            set { mDetailsPanelPath = value; }
        }

        [SerializeField]
        protected bool mSelectDefaultTab = true;
        /// <summary>
        /// Setting true selects the default switch at once. Setting false only stops later default
        /// selection and leaves the current switch selected.
        /// </summary>
        public bool SelectDefaultTabBool
        {
            set
            {
                mSelectDefaultTab = value;
                if (value)
                {
                    SelectDefaultSwitch();
                }
            }
        }

        /// <summary>
        /// Unlike Dialog, this setter also recomputes mNextAvailDepth from the dialog. A null
        /// dialog leaves the depth as it was.
        /// </summary>
        public DialogController DialogController
        {
            set
            {
                mDialog = value;
                if (mDialog != null)
                {
                    mNextAvailDepth = NGUITools.CalculateNextDepth(mDialog.gameObject);
                }
            }
        }

        public List<ContextSwitch> Switches
        {
            get { return mSwitches; }
        }

        #endregion

        /// <summary>
        /// -1 means no switch is selected; any other value is an index into mSwitches.
        /// </summary>
        protected int mSelectedTabIndex = -1;

        public delegate void SwitchClicked(ContextSwitch cSwitch);
        /// <summary>
        /// Both events are static, so listeners hear clicks from every group.
        /// OnSwitchClickedInCategory carries the switch index and the category id.
        /// </summary>
        public static event SwitchClicked OnSwitchClicked;
        public delegate void SwitchClickedInCategory(int cSwitch, string catId);
        public static event SwitchClickedInCategory OnSwitchClickedInCategory;

        public enum SWITCH_GROUP : int
        {
            None = 0,
            First = 1,
            Second = 2,
            Third = 3,
            Fourth = 4,

            /// <summary>
            /// Follows Fourth, so its value is 5.
            /// </summary>
            _LastDoNotUse
        }

        /// <summary>
        /// Subscribes to the shared static click event; OnTaldevexDestroy removes both handlers.
        /// </summary>
        protected virtual void Awake()
        {
            if (mLayoutTable != null)
            {
                mLayoutTable.onReposition += OnSortComplete;
            }
            ContextSwitch.OnSwitchClickedEvent += SelectSwitch;
        }

        /// <summary>
        /// After first initialisation, re-enabling asks the table to lay out again on its next
        /// update.
        /// </summary>
        void OnEnable()
        {
            if (mInitialised)
            {
                if (LayoutTable != null)
                {
                    LayoutTable.repositionNow = true;
                }
            }
        }

        protected virtual void Start()
        {
            if (!mInitialised)
            {
                mInitialised = true;
                Init();
            }
        }

        /// <summary>
        /// Picks up ContextSwitch components already under this object, but only when the list is
        /// null or empty. A list filled some other way is left alone, though the depth is still
        /// recomputed.
        /// </summary>
        public void Init()
        {
            if (mDialog != null)
            {
                mNextAvailDepth = NGUITools.CalculateNextDepth(mDialog.gameObject);
            }
            else
            {
                mNextAvailDepth = NGUITools.CalculateNextDepth(this.gameObject);
            }

            if (mSwitches == null || mSwitches.Count == 0)
            {
                mSwitches = new List<ContextSwitch>(GetComponentsInChildren<ContextSwitch>());
                if (mSwitches != null && mSwitches.Count > 0)
                {
                    SortSwitch();
                    InitSwitches();
                    SelectDefaultSwitch();
                }
            }
        }

        /// <summary>
        /// Writes each switch's list position into its Index, so the index a switch reports matches
        /// the one SelectSwitch uses.
        /// </summary>
        public virtual void InitSwitches()
        {
            if (mSwitches != null && mSwitches.Count > 0)
            {
                for (int i = 0; i < mSwitches.Count; i++)
                {
                    mSwitches[i].Index = i;
                }
            }
        }

        protected override void OnTaldevexDestroy()
        {
            base.OnTaldevexDestroy();

            if (mLayoutTable != null)
            {
                mLayoutTable.onReposition -= OnSortComplete;
            }
            ContextSwitch.OnSwitchClickedEvent -= SelectSwitch;
        }

        protected virtual void OnSortComplete()
        {
            //NOOP
        }

        /// <summary>
        /// Clearing only empties the list and forgets the selection; the switch GameObjects are not
        /// destroyed here.
        /// </summary>
        protected void InitSwitchList(bool shouldClear)
        {
            if (mSwitches == null)
            {
                mSwitches = new List<ContextSwitch>();
            }
            else
            {
                if (shouldClear)
                {
                    mSwitches.Clear();
                    mSelectedTabIndex = -1;
                }
            }
        }

        /// <summary>
        /// Rebuilds the list from controllers. The list is cleared first, so DoesSwitchExist only
        /// skips controllers repeated within the array, and each controller gets at most one
        /// switch.
        /// </summary>
        public virtual void InitSwitchesFromControllers(BaseObjectController[] controllers)
        {
            if (mNextAvailDepth == 0)
            {
                mNextAvailDepth = NGUITools.CalculateNextDepth(this.gameObject);
            }

            InitSwitchList(true);

            for (int i = 0; i < controllers.Length; i++)
            {
                if (DoesSwitchExist(controllers[i]))
                {
                    continue;
                }
                GameObject go;
                // The UITable is used when set; the TaldevexTableComponent is used only when there
                // is no UITable.
                if (mLayoutTable != null)
                {
                    go = NGUITools.AddChild(mLayoutTable.gameObject, mSwitchPrefab);
                }
                else if (mTaldevexTable != null)
                {
                    go = mTaldevexTable.AddChildFromPrefab(mSwitchPrefab);
                }
                else
                {
                    // With neither table the build stops. Switches added so far get no sort, no
                    // indices and no default selection.
                    log.Remote("CRITICAL.SwitchGroup.InitSwitchesFromControllers", "No table provided");
                    return;
                }
                if (go == null)
                {
                    log.Remote("CRITICAL.SwitchGroup.InitSwitchesFromControllers", "Prefab failed to instansiate");
                    return;
                }
                ContextSwitch s = go.GetComponent<ContextSwitch>();
                // Shifts the instance so its root widget lands on mNextAvailDepth. For example, a
                // next depth of 12 and a prefab root at 2 give an offset of 10, so the root ends
                // at 12.
                NGUITools.AdjustDepth(go, mNextAvailDepth - go.GetComponent<UIWidget>().depth);
                if (s != null)
                {
                    // Instances without a ContextSwitch stay in the table but are not tracked in
                    // mSwitches.
                    mSwitches.Add(SetUpSwitch(s, controllers[i]));
                }
            }
            SortSwitch();
            if (mSwitches != null && mSwitches.Count > 0)
            {
                InitSwitches();
                SelectDefaultSwitch();
            }
        }

        /// <summary>
        /// Adds one switch without clearing the list. It returns null for a duplicate controller, a
        /// missing table or a failed instantiation. It does not sort, index or select;
        /// AllSwitchesAdded does the first two after a batch.
        /// </summary>
        public virtual ContextSwitch AddSwitch(BaseObjectController controllers)
        {
            if (DoesSwitchExist(controllers))
            {
                return null;
            }

            if (mNextAvailDepth == 0)
            {
                mNextAvailDepth = NGUITools.CalculateNextDepth(this.gameObject);
            }

            InitSwitchList(false);

            GameObject go;
            if (mLayoutTable != null)
            {
                go = NGUITools.AddChild(mLayoutTable.gameObject, mSwitchPrefab);
            }
            else if (mTaldevexTable != null)
            {
                go = mTaldevexTable.AddChildFromPrefab(mSwitchPrefab);
            }
            else
            {
                log.Remote("CRITICAL.SwitchGroup.AddSwitch", "No table provided");
                return null;
            }
            if (go == null)
            {
                log.Remote("CRITICAL.SwitchGroup.AddSwitch", "Prefab failed to instansiate");
                return null;
            }

            
            ContextSwitch result = null;
            ContextSwitch s = go.GetComponent<ContextSwitch>();
            NGUITools.AdjustDepth(go, mNextAvailDepth - go.GetComponent<UIWidget>().depth);
            if (s != null)
            {
                mSwitches.Add(SetUpSwitch(s, controllers));
                result = mSwitches[mSwitches.Count - 1];
            }

            return result;
        }

        /// <summary>
        /// Same build as InitSwitchesFromControllers, but each switch is keyed by a context-path
        /// string.
        /// </summary>
        public virtual void InitSwitchesFromData(string[] contexts)
        {
            if (mNextAvailDepth == 0)
            {
                mNextAvailDepth = NGUITools.CalculateNextDepth(this.gameObject);
            }

            InitSwitchList(true);

            for (int i = 0; i < contexts.Length; i++)
            {
                if (DoesSwitchExist(contexts[i]))
                {
                    continue;
                }

                GameObject go;
                if (mLayoutTable != null)
                {
                    go = NGUITools.AddChild(mLayoutTable.gameObject, mSwitchPrefab);
                }
                else if (mTaldevexTable != null)
                {
                    go = mTaldevexTable.AddChildFromPrefab(mSwitchPrefab);
                }
                else
                {
                    log.Remote("CRITICAL.SwitchGroup.InitSwitchesFromData", "No table provided");
                    return;
                }
                if (go == null)
                {
                    log.Remote("CRITICAL.SwitchGroup.InitSwitchesFromData", "Prefab failed to instansiate");
                    return;
                }
                ContextSwitch s = go.GetComponent<ContextSwitch>();
                NGUITools.AdjustDepth(go, mNextAvailDepth - go.GetComponent<UIWidget>().depth);
                if (s != null)
                {
                    mSwitches.Add(SetUpSwitch(s, contexts[i]));
                }
            }
            SortSwitch();
            if (mSwitches != null && mSwitches.Count > 0)
            {
                InitSwitches();
                SelectDefaultSwitch();
            }
        }

        /// <summary>
        /// String counterpart of AddSwitch(BaseObjectController), with the same null returns and
        /// the same need for AllSwitchesAdded afterwards.
        /// </summary>
        public ContextSwitch AddSwitch(string contexts)
        {
            if (DoesSwitchExist(contexts))
            {
                return null;
            }

            if (mNextAvailDepth == 0)
            {
                mNextAvailDepth = NGUITools.CalculateNextDepth(this.gameObject);
            }

            InitSwitchList(false);

            GameObject go;
            if (mLayoutTable != null)
            {
                go = NGUITools.AddChild(mLayoutTable.gameObject, mSwitchPrefab);
            }
            else if (mTaldevexTable != null)
            {
                go = mTaldevexTable.AddChildFromPrefab(mSwitchPrefab);
            }
            else
            {
                log.Remote("CRITICAL.SwitchGroup.AddSwitch", "No table provided");
                return null;
            }
            if (go == null)
            {
                log.Remote("CRITICAL.SwitchGroup.AddSwitch", "Prefab failed to instansiate");
                return null;
            }

            ContextSwitch result = null;
            ContextSwitch s = go.GetComponent<ContextSwitch>();
            NGUITools.AdjustDepth(go, mNextAvailDepth - go.GetComponent<UIWidget>().depth);
            if (s != null)
            {
                mSwitches.Add(SetUpSwitch(s, contexts));
                result = mSwitches[mSwitches.Count - 1];
            }

            return result;
        }

        /// <summary>
        /// String == compares by value, and a null path matches a switch whose ContextPath is null.
        /// </summary>
        protected bool DoesSwitchExist(string contextPath)
        {
            if (mSwitches == null)
            {
                return false;
            }
            for (int i = 0; i < mSwitches.Count; i++)
            {
                if (mSwitches[i].ContextPath == contextPath)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Matches with the == operator on each switch's Controller.
        /// </summary>
        protected bool DoesSwitchExist(BaseObjectController controller)
        {
            if (mSwitches == null)
            {
                return false;
            }
            for (int i = 0; i < mSwitches.Count; i++)
            {
                if (mSwitches[i].Controller == controller)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Call after a batch of AddSwitch calls to relayout and renumber. Unlike the Init methods,
        /// it does not select a default.
        /// </summary>
        public virtual void AllSwitchesAdded()
        {
            SortSwitch();
            if (mSwitches != null && mSwitches.Count > 0)
            {
                InitSwitches();
            }
        }

        /// <summary>
        /// Deselects the current switch, then keeps old switches whose details path is still in
        /// contexts. It destroys the others and creates switches only for the new paths, so
        /// matching switches keep their objects.
        /// </summary>
        public void ReloadSwitches(string[] contexts)
        {
            if (mSwitches != null && mSelectedTabIndex >= 0 && mSelectedTabIndex < mSwitches.Count)
            {
                mSwitches[mSelectedTabIndex].SelectSwitch(false);
            }
            mSelectedTabIndex = -1;

            //remove any switch with an invalid context
            //add in new contexts and do not touch ones that are the same
            List<ContextSwitch> s = mSwitches == null ? new List<ContextSwitch>() : mSwitches;
            mSwitches = new List<ContextSwitch>();

            List<string> previousContexts = new List<string>();

            //iterate through current switches
            for (int i = s.Count - 1; i >= 0; i--)
            {
                bool noMatch = true;
                for (int j = 0; j < contexts.Length; j++)
                {
                    // previousContexts keeps one switch per path. For old paths A, B, A and
                    // contexts A, C: index 2 (A) is kept, B is destroyed, index 0 (A) is
                    // destroyed, and then C is created.
                    if (s[i].DetailsPanelContextPath.Path == contexts[j] && !previousContexts.Contains(contexts[j]))
                    {
                        previousContexts.Add(s[i].DetailsPanelContextPath.Path);
                        mSwitches.Add(s[i]);
                        noMatch = false;
                    }
                }
                if (noMatch) //then switch does not match
                {
                    ContextSwitch cSwitch = s[i];
                    s.Remove(cSwitch);
                    // The Taldevex table keeps its own widget list, so the widget is unregistered
                    // before its GameObject is destroyed.
                    if (mTaldevexTable != null)
                    {
                        mTaldevexTable.RemoveChildWidget(cSwitch.gameObject.GetComponent<UIWidget>());
                    }
                    NGUITools.Destroy(cSwitch.gameObject);

                }
            }
            s.Clear();
            s = null;
            //iterate through contexts
            for (int i = 0; i < contexts.Length; i++)
            {
                // Only paths without a kept switch get a new instance. previousContexts is not
                // updated here, so a path repeated in contexts gets one new switch per repeat.
                if (!previousContexts.Contains(contexts[i])) //if context is in switches we are good
                {
                    GameObject go;
                    if (mLayoutTable != null)
                    {
                        go = NGUITools.AddChild(mLayoutTable.gameObject, mSwitchPrefab);
                    }
                    else if (mTaldevexTable != null)
                    {
                        go = mTaldevexTable.AddChildFromPrefab(mSwitchPrefab);
                    }
                    else
                    {
                        log.Remote("CRITICAL.SwitchGroup.ReloadSwitches", "No table provided");
                        // Returning here skips sorting, renumbering and default selection, and
                        // mSelectedTabIndex stays -1.
                        return;
                    }
                    if (go == null)
                    {
                        log.Remote("CRITICAL.SwitchGroup.ReloadSwitches", "Prefab failed to instansiate");
                        return;
                    }
                    ContextSwitch newS = go.GetComponent<ContextSwitch>();
                    NGUITools.AdjustDepth(go, mNextAvailDepth - go.GetComponent<UIWidget>().depth);
                    if (newS != null)
                    {
                        mSwitches.Add(SetUpSwitch(newS, contexts[i]));
                    }
                }
            }
            SortSwitch();
            if (mSwitches != null && mSwitches.Count > 0)
            {
                InitSwitches();
                SelectDefaultSwitch();
            }
        }
			
		/// <summary>
		/// Passes the owning category's id, or an empty id when the group has no category. It also
		/// points the switch's drag scroller at the shared scroll view when both are set.
		/// </summary>
		protected virtual ContextSwitch SetUpSwitch(ContextSwitch s, BaseObjectController controller)
        {
            if (mCategory != null)
            {
                s.Init(controller, mDetailsPanelPath, mCategory.CategoryId);
            }
            else
            {
                s.Init(controller, mDetailsPanelPath, string.Empty);
            }

            if (s.Scroller != null)
            {
                if (mScrollView != null)
                {
                    s.Scroller.scrollView = mScrollView;
                }
            }
            return s;
        }

        /// <summary>
        /// Unlike the controller overload, this one leaves the switch's scroller untouched.
        /// </summary>
        protected virtual ContextSwitch SetUpSwitch(ContextSwitch s, string contextPath)
        {
            if (mCategory != null)
            {
                s.Init(contextPath, mDetailsPanelPath, mCategory.CategoryId);
            }
            else
            {
                s.Init(contextPath, mDetailsPanelPath, string.Empty);
            }
            return s;
        }

        /// <summary>
        /// With mSelectDefaultTab on, selects mDefaultIndex. Otherwise, if a start tab is set,
        /// selects by id. With neither, nothing is selected.
        /// </summary>
        public virtual void SelectDefaultSwitch()
        {
            if (mSwitches != null && mSwitches.Count > 0 && mSelectDefaultTab)
            {
                string c = string.Empty;

                if (mCategory != null)
                {
                    c = mCategory.CategoryId;
                }
                SelectSwitch(mDefaultIndex, mLevel, c);
            }
            else if (mSwitches != null && !string.IsNullOrEmpty(mStartTab))
            {
                SelectSwitchByString(mStartTab);
            }
        }

        /// <summary>
        /// Selects the first switch whose SwitchId equals name, or else mDefaultIndex. Either way
        /// mStartTab is cleared and mSelectDefaultTab is turned back on, so the start tab applies
        /// only once.
        /// </summary>
        public void SelectSwitchByString(string name)
        {
            string c = string.Empty;

            if (mCategory != null)
            {
                c = mCategory.CategoryId;
            }
            for (int i = 0; i < mSwitches.Count; i++)
            {
                if (mSwitches[i].SwitchId == name)
                {
                    SelectSwitch(i, mLevel, c);
                    mSelectDefaultTab = true;
                    mStartTab = string.Empty;
                    return;
                }
            }
            mSelectDefaultTab = true;
            mStartTab = string.Empty;
            SelectSwitch(mDefaultIndex, mLevel, c);
        }

        /// <summary>
        /// Linear search by SwitchId; the first match wins, and null is returned if none matches.
        /// </summary>
        public ContextSwitch GetSwitchByString(string name)
        {
            for (int i = 0; i < mSwitches.Count; i++)
            {
                if (mSwitches[i].SwitchId == name)
                {
                    return mSwitches[i];
                }
            }
            return null;
        }

        public void EnableSwitch(string id, bool enableTab)
        {
            ContextSwitch c = GetSwitchByString(id);
            if (c != null)
            {
                // Changes only the button's enabled state; the current selection is kept.
                c.Selected.ButtonEnabled = enableTab;
            }
        }

        /// <summary>
        /// Requires a current selection, because mSelectedTabIndex is -1 otherwise.
        /// </summary>
        public ContextSwitch GetSelectedSwitch()
        {
            return mSwitches[mSelectedTabIndex];
        }

        public List<ContextSwitch> GetTabs()
        {
            return mSwitches;
        }

        /// <summary>
        /// Public toggle that skips the level and category filter and raises no events. Deselecting
        /// requires a current selection. An out-of-range index deselects the old switch and leaves
        /// mSelectedTabIndex unchanged.
        /// </summary>
        public void SelectSwitch(bool select, int index)
        {
            if (!select)
            {
                mSwitches[mSelectedTabIndex].SelectSwitch(false);
                mSelectedTabIndex = -1;
            }
            else
            {
                if (mSelectedTabIndex >= 0)
                {
                    if (mSwitches.Count > 0)
                    {
                        mSwitches[mSelectedTabIndex].SelectSwitch(false);
                    }
                }
                if (index >= 0 && index < mSwitches.Count)
                {
                    mSelectedTabIndex = index;
                    mSwitches[mSelectedTabIndex].SelectSwitch(true);
                }
            }
        }

        /// <summary>
        /// If both tables are set, both are asked to lay out. UITable does so on its next update.
        /// </summary>
        public virtual void SortSwitch()
        {
            if (mLayoutTable != null)
            {
                mLayoutTable.repositionNow = true;
            }
            if (mTaldevexTable != null)
            {
                mTaldevexTable.FullReposition();
            }
        }

        /// <summary>
        /// Handles clicks from every group and default selections from this one. It filters by
        /// level and category, then either hands the click to the category layer or selects
        /// locally.
        /// </summary>
        protected virtual void SelectSwitch(int switchIndex, SWITCH_GROUP level, string category)
        {
            if (mSwitches == null || mSwitches.Count == 0)
            {
                // A click that arrives before Start has run builds the list from existing children
                // first.
                Init();
                if (mSwitches.Count == 0)
                {
                    return;
                }
            }

            // Make sure we're getting the click for this collection, not some other group
            if (level == mLevel)
            {
                if (mCategory == null || mCategory.CategoryId == category)
                {
                    // The details panel is shown only while the clicked switch is active in the
                    // hierarchy.
                    if (mDetailsPanelPath != null && mSwitches.Count > 0 && mSwitches[switchIndex] != null)
                    {
                        mDetailsPanelPath.gameObject.SetActive(mSwitches[switchIndex].gameObject.activeInHierarchy);
                    }

                    // When the owning category is not selected and something listens, the click is
                    // passed on as OnSwitchClickedInCategory, for example to
                    // SwitchCategoryManager.SelectCategory, and nothing is selected here.
                    if (OnSwitchClickedInCategory != null && mCategory != null && !mCategory.Selected)
                    {
                        OnSwitchClickedInCategory(switchIndex, mCategory.CategoryId);
                    }
                    else
                    {
                        if (mSelectedTabIndex >= 0)
                        {
                            if (mSwitches.Count > 0)
                            {
                                mSwitches[mSelectedTabIndex].SelectSwitch(false);
                            }
                        }
                        // Order of steps: the old switch goes off, the new one goes on, the index
                        // is stored, the details path is updated, and then OnSwitchClicked reports
                        // the new switch.
                        mSwitches[switchIndex].SelectSwitch(true);
                        mSelectedTabIndex = switchIndex;
                        SetDetailsContext();

                        if (OnSwitchClicked != null)
                        {
                            OnSwitchClicked(mSwitches[mSelectedTabIndex]);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// A controller's FullContextStr takes precedence over the switch's ContextPath. With
        /// neither, the path is left unchanged.
        /// </summary>
        protected virtual void SetDetailsContext()
        {
            if (mDetailsPanelPath != null)
            {
                if (mSwitches[mSelectedTabIndex].Controller != null)
                {
                    mDetailsPanelPath.Path = mSwitches[mSelectedTabIndex].Controller.FullContextStr;
                }
                else if (mSwitches[mSelectedTabIndex].ContextPath != null)
                {
                    mDetailsPanelPath.Path = mSwitches[mSelectedTabIndex].ContextPath;
                }
            }
        }
    }
}
