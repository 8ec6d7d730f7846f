using System;
using Lib.Core.Utils;
using Lib.Engine.GameData;
using Lib.Engine.UIManagement;
using Game.Controllers.Base;
using Game.Entity;
using Game.UIControllers.Common.ContextSwitch;
using Game.UIControllers.ResearchDialogV2.InitData;
using Game.UIControllers.TBar.Components;
using UIControllers.Breadcrumb;
using UnityEngine;
using LibMain = Lib.Engine;
using Game.UIControllers.TBar;

namespace Game.UIControllers.ResearchDialogV2.Components
{
    /// <summary>
    /// Research Item Group
    /// </summary>
    public class ResearchItemGroup : SwitchGroup
    {
        #region properties
        /// <summary>
        /// The details panel that SetDetailsContext feeds with the selected row's context.
        /// </summary>
        [SerializeField]
        private ResearchCostPanelV2 mCostPanel;

        [SerializeField]
        private ResearchControllerV2 mResDialog;

        /// <summary>
        /// Shown when no rows are visible and the lab can still level up; mNoAvailMax is for the
        /// same case at max level.
        /// </summary>
        [SerializeField]
        private GameObject mNoAvail;

        [SerializeField]
        private GameObject mNoAvailMax;

        private ModuleController mLab;

        /// <summary>
        /// Rebuilt by each Filter call; counts the rows left active for the chosen tab.
        /// </summary>
        private int mVisibleCount = 0;

        #endregion
        #region Event Handling
        /// <summary>
        /// On dialog/panel close be sure to remove our event
        /// </summary>
        protected override void OnTaldevexDestroy()
        {
            if (mLab != null)
            {
                // mLab is set and subscribed only in the first SetUpSwitch, so a group with no
                // rows has nothing to remove.
                mLab.OnResearchComplete -= OnReseachComplete;
            }
            base.OnTaldevexDestroy();
        }
        #endregion

        protected override ContextSwitch SetUpSwitch(ContextSwitch s, BaseObjectController controller)
        {
            if (mCategory != null)
            {
                s.Init(controller, mDetailsPanelPath, mCategory.CategoryId);
            }
            else
            {
                s.Init(controller, mDetailsPanelPath, string.Empty);
            }
            return s;
        }

        /// <summary>
        /// Show only one item
        /// </summary>
        /// <param name="itemId"></param>
        public void FilterOneItem(string itemId)
        {
            // The scroll position resets before rows are hidden so the single item left isn't
            // scrolled out of view.
            mScrollView.ResetPosition();
            if (this.mSwitches != null && mSwitches.Count > 0)
            {
                for (int i = 0; i < mSwitches.Count; i++)
                {
                    mSwitches[i].gameObject.SetActive(mSwitches[i].SwitchId == itemId);
                }
            }

            // The table is laid out before selecting so the selection sees the final row
            // positions.
            mLayoutTable.UpdateNow();

            SelectSwitchByString(itemId);
        }

        /// <summary>
        /// Filter the items so we only see the ones we want. Resets back to the show all filter
        /// if the given filter has no items.
        /// </summary>
        /// <param name="tab">The filter category</param>
        /// <param name="show">If true show, false hide</param>
        /// <returns></returns>
        public bool Filter(TBarHelper.CATEGORY_FILTERS tab, bool show)
        {
            int filtered = 0;
            this.mVisibleCount = 0;
            if (mSwitches != null && mSwitches.Count > 0)
            {
                for (int i = 0; i < mSwitches.Count; i++)
                {
                    // All rows are hidden first; only rows whose tab matches are turned back on.
                    mSwitches[i].gameObject.SetActive(false);
                }
                mScrollView.ResetPosition();
                for (int i = 0; i < mSwitches.Count; i++)
                {
                    ResearchItemV2 tData = mSwitches[i] as ResearchItemV2;

                    if (tData.IsMatch(tab))
                    {
                        tData.UpdateState();
                        string state = tData.GetState();
                        // Rows in "avail" or "inprogress" always show; others follow show.
                        // filtered counts only those others.
                        if (state != "avail" && state != "inprogress")
                        {
                            mSwitches[i].gameObject.SetActive(show);
                            filtered++;
                            if (show)
                            {
                                this.mVisibleCount++;
                            }
                        }
                        else
                        {
                            mSwitches[i].gameObject.SetActive(true);
                            this.mVisibleCount++;
                        }
                    }
                }
            }

            mLayoutTable.UpdateNow();
            // Only the others are counted, so this fails when every row is hidden-able and none is
            // shown; rows from other tabs make the count never match.
            if (show == false && this.mSwitches.Count == filtered)
            {//Didn't find anything
                return false;
            }

            this.SelectDefaultSwitch();

            ModuleController lab = this.mLab != null ? this.mLab : this.mResDialog.Lab;
            if (this.mNoAvail != null)
            {
                // mLab is set only once a row has been created through SetUpSwitch; otherwise the
                // dialog's lab is read directly.
                this.mNoAvail.SetActive((mVisibleCount == 0) && (lab.IsMaxLevel == false));
            }

            if (this.mNoAvailMax != null)
            {
                this.mNoAvailMax.SetActive((mVisibleCount == 0) && (lab.IsMaxLevel == true));
            }

            return true;
        }

        /// <summary>
        /// 1. If we are told to select any default on our behalf, then we select the first
        /// visible switch.
        /// 2. If the above condition is not met then try to select any name that we may have
        /// as our preference.
        /// If no selections could be made then we fail silently.
        /// </summary>
        public override void SelectDefaultSwitch()
        {
            if (mSwitches != null && mSwitches.Count > 0 && mSelectDefaultTab)
            {
                string category = string.Empty;
                if (this.mCategory != null)
                {
                    category = this.mCategory.CategoryId;
                }
                // Picks the first active row; if none are active it falls back to index 0, which
                // may be hidden.
                mDefaultIndex = GetFirstVisible();
                SelectSwitch(mDefaultIndex, mLevel, category);
            }
            else if (!string.IsNullOrEmpty(this.mStartTab))
            {
                SelectSwitchByString(this.mStartTab);
            }
        }

		private int GetFirstVisible()
        {
            int len = this.mSwitches.Count;
            for(int i = 0; i < len; i++)
            {
                if(this.mSwitches[i].gameObject.activeSelf)
                {
                   return i;
                }
            }
            // 0 is returned even when no row is visible, so callers can select a hidden row.
            return 0;
        }

        /// <summary>
        /// set up our rows
        /// </summary>
        /// <param name="contexts">set of tab Ids</param>
        public override void InitSwitchesFromData(string[] contexts)
        {
            // 0 means not yet worked out; the depth is computed once and reused for every row.
            if (this.mNextAvailDepth == 0)
            {
                this.mNextAvailDepth = NGUITools.CalculateNextDepth(gameObject);
            }
            this.InitSwitchList(true);

            // A missing tech feature value counts as version 0, which hides every item whose
            // techVersion is above 0.
            int techVersion = 0;
            if (!LibMain.GameData.Context.Root.TryGetValue("instances.base.GameFeatures.tech", out techVersion))
            {
                techVersion = 0;
            }

            for (int i = 0; i < contexts.Length; i++)
            {
                Lib.Engine.GameData.Context objectCtx = Lib.Engine.GameData.Context.Root.Get(Lib.Core.Utils.StringUtil.EmptyStringBuilder.Append("objects.").Append(contexts[i]).ToString());
            	
            	// Platforms may disallow specfic research items
            	string platforms;
            	if(objectCtx.TryGetValue("platforms", out platforms) && !string.IsNullOrEmpty(platforms))
            	{
        			string curPlatform = Singleton<RootView>.Inst.PlatformComms.PlatformType.ToString();
        	    	// A plain substring match on the platform list; an empty list lets every
        	    	// platform through.
        	    	if(!platforms.Contains(curPlatform)) 
            		{
            		    continue;
            		}
            	}
            	
                // Check whether to display a Research Item based on Tech Tree Version.
                int researchTechVersion;
                if (objectCtx.TryGetValue("techVersion", out researchTechVersion))
		        	{
		        		if(techVersion < researchTechVersion)
		        		{
		        			continue;
		        		}
		        	}
				string researchDependsOn;
				if(objectCtx.TryGetValue("dependsOn", out researchDependsOn))
		        	{
						// Items depending on "Unobtainium" are never listed.
						if(researchDependsOn.Contains("Unobtainium"))
						{
							continue;
						}
		        	}
                GameObject newObj = NGUITools.AddChild(this.mLayoutTable.gameObject, this.mSwitchPrefab);
                ContextSwitch cs = newObj.GetComponent<ContextSwitch>();
                // Shifts each row by the gap between its prefab depth and mNextAvailDepth so rows
                // draw above the group's other widgets.
                NGUITools.AdjustDepth(newObj, (mNextAvailDepth - newObj.GetComponent<UIWidget>().depth)); //Keep depth so panels work
                if (cs != null)
                {
                	mSwitches.Add(SetUpSwitch(cs, contexts[i]));
                }
            }
            // Rows are sorted before selection; the default pick relies on that order.
            SortSwitch();
            if (mSwitches != null && mSwitches.Count > 0)
            {
                // Initialize ResearchSwitches before setting default switch
                this.InitSwitches();
                SelectDefaultSwitch();
            }
        }

         /// <summary>
        /// Override this in derived classes as needed. Note that this is NOT generic, and should be invoked/called
        /// instead if you are looking for a way in the derived class to set up the currently added prefab based 
        /// switch instance from the 'contextPath'.
        /// Create and init a switch
        /// </summary>
        /// <param name="s">The switch</param>
        /// <param name="contextPath">context_path</param>
        /// <returns>The switch</returns>
        protected override ContextSwitch SetUpSwitch(ContextSwitch s, string contextPath)
        {
            ResearchItemV2 rs = s as ResearchItemV2;
            // The lab event is wired only once, by the first row set up; OnTaldevexDestroy removes
            // it.
            if (mLab == null)
            {
                mLab = mResDialog.Lab;
                mLab.OnResearchComplete += OnReseachComplete;
            }
            rs.Lab = mLab;
            rs .RIGroup = this;
            if (mCategory != null)
            {
                rs.Init(contextPath, mDetailsPanelPath, mCategory.CategoryId);
            }
            else
            {
                rs.Init(contextPath, mDetailsPanelPath, string.Empty);
            }
            rs.Scroller.scrollView = this.mScrollView;
            
            LibMain.GameData.Context ctx = LibMain.GameData.Context.Root.Get(string.Concat("objects.", contextPath));
            string filterType;
            ctx.TryGetValue("filter",out filterType);
            // The row's tab comes from its object data; Filter and the breadcrumb counts both use
            // it.
            rs.SetFilterCategories(ResearchControllerV2.DetermineTabGroup(ctx));
            
            return rs;
        }

        protected override void SetDetailsContext()
        {
            if (mCostPanel != null)
            {
                // Sends the selected row's full path ("objects.<id>") to the cost panel, which
                // splits it on '.'.
                mCostPanel.SetContext(mSwitches[mSelectedTabIndex].ContextPath);
            }
        }

        #region event handlers

        /// <summary>
        /// On OnReseachComplete event
        /// </summary>
        private void OnReseachComplete(string id)
        {
            for (int i = 0; i < mSwitches.Count; i++)
            {
                if (mSwitches[i].gameObject.activeSelf)
                {
                    ResearchItemV2 s = mSwitches[i] as ResearchItemV2;
                    // Compares all but the last three characters, so ids that differ only in the
                    // trailing three-digit suffix count as related. An id shorter than three
                    // characters throws in Substring.
                    int length = id.Length - 3;
                    if (s.Type == id)
                    {
                        s.OnReseachCompleteRefreshState(true);
                    }
                    else if (s.GetState() != "normal" && s.Type.Length == id.Length && s.Type.Substring(0, length) == id.Substring(0, length))
                    {
                        // Since the ids are serial numbers, this is a way of checking to see if the revisions of the 
                        // research item are similar if there are a similar amount of digits, these digits will go from 000 - 999
                        s.OnReseachCompleteRefreshState(false);
                    }
                }
            }
            // The cost panel and the filter refresh after every row has updated its state.
            this.mCostPanel.OnResComplete();
            this.mResDialog.OnFilterAToggle();
        }
        #endregion

        public void InitBreadcrumb()
        {
            // Counts are zeroed before recounting, or each call would add to the totals again.
            ResetAvailableResearch();
            for (int i = 0; i < mSwitches.Count; i++)
            {
                ResearchItemV2 s = mSwitches[i] as ResearchItemV2;
                if (s.GetState() == "avail" || s.GetState() == "inprogress")
                {
                    AddAvailableResearch(s.TabName);
                }
            }
        }

        public void ResetAvailableResearch()
        {
            ResearchTab rt = null;

            for (int i = 0; i < mResDialog.mTabManager.mTabs.Length; i++)
            {
                rt = mResDialog.mTabManager.mTabs[i] as ResearchTab;
                if (rt != null && rt.ResearchBreadcrumb != null)
                {
                    rt.ResearchBreadcrumb.CurrentCount = 0;
                }
            }
        }

        public void AddAvailableResearch(string tabName)
        {
            ResearchTab rt = mResDialog.mTabManager.GetTabByString(tabName) as ResearchTab;

            if (rt != null && rt.ResearchBreadcrumb != null)
            {
                rt.ResearchBreadcrumb.CurrentCount++;
            }
        }

        public void SubtractAvailableResearch(string tabName)
        {
            ResearchTab rt = mResDialog.mTabManager.GetTabByString(tabName) as ResearchTab;

            if (rt != null && rt.ResearchBreadcrumb != null)
            {
                // Nothing here stops the count from dropping below zero.
                rt.ResearchBreadcrumb.CurrentCount--;
            }
        }
    }
}
