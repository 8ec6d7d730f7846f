/*
 * Keeps a keyed set of SwitchCategory objects, each created from a prefab under one UITable, and
 * coordinates which category is selected. Callers add switches through AddSwitch. The first switch
 * for a category creates that category, hooks it to the shared scroll view and dialog, and
 * forwards the switch to it. DataLoadComplete then notifies every category and can pick a default.
 * Selection arrives through the static SwitchGroup.OnSwitchClickedInCategory event, and
 * SelectCategory deselects the tracked category before selecting the new one. Subclasses can
 * override the SortCategories and OnCategoriesSorted hooks, which do nothing here.
 */
using System.Collections.Generic;
using UnityEngine;
using Lib.Core.Components;
using Lib.Engine.Components;
using Lib.Engine.UIManagement;
using Game.Controllers.Base;

namespace Game.UIControllers.Common.ContextSwitch
{
    /// <summary>
    /// mSwitchList is the table that new categories are parented to, so it must be set before the
    /// first category is created.
    /// </summary>
    public class SwitchCategoryManager : TaldevexBehaviour
    {
        public UITable mSwitchList;
        public ContextPathComponent mDetailsPanelPath;
        public GameObject mCategoryPrefab;
        public UIScrollView mScrollView;
        public DialogController mDialog;

        /// <summary>
        /// When true, DataLoadComplete ends by calling SelectDefault.
        /// </summary>
        public bool mSelectDefault = true;

        /// <summary>
        /// Keyed by category id and created by the first AddSwitch call, so it is null until then.
        /// </summary>
        protected Dictionary<string, SwitchCategory> mSwitchCategories;
        /// <summary>
        /// Stays -1 until CreateCategory first computes it, and is recomputed for every new
        /// category.
        /// </summary>
        protected int mNextAvailDepth = -1;
        /// <summary>
        /// Id of the category that SelectCategory last selected; it is null or empty when nothing
        /// is selected.
        /// </summary>
        private string mSelectedCategoryId;
		private bool mInitLoad;

		/// <summary>
		/// Changing the flag resets the scroll view once. While the flag is true, AddSwitch skips
		/// its reset after each add.
		/// </summary>
		public bool InitLoad{
			set{
				if (mInitLoad != value)
				{
					mInitLoad = value;
					mScrollView.ResetPosition();
				}
			}
		}

        /// <summary>
        /// Lets subclasses react after the table repositions its categories; OnTaldevexDestroy
        /// removes the handler again.
        /// </summary>
        protected virtual void Awake()
        {
            if (mSwitchList != null)
            {
                mSwitchList.onReposition += OnCategoriesSorted;
            }
        }
        protected virtual void Start()
        {
            // Static events are shared by every manager, so each instance must unsubscribe in
            // OnTaldevexDestroy or destroyed managers keep receiving clicks.
            SwitchGroup.OnSwitchClickedInCategory += SelectCategory;
            SwitchCategory.OnCategoryTweenFinished += HandleOnCategoryTweenFinished;
        }

        protected override void OnTaldevexDestroy()
        {
            base.OnTaldevexDestroy();

            if (mSwitchList != null)
            {
                mSwitchList.onReposition -= OnCategoriesSorted;
            }
            SwitchGroup.OnSwitchClickedInCategory -= SelectCategory;
            SwitchCategory.OnCategoryTweenFinished -= HandleOnCategoryTweenFinished;
        }
			
		protected virtual void OnCategoriesSorted()
        {
            //NOOP
        }

        /// <summary>
        /// Adds a controller switch to the category with this id. The category is created on first
        /// use, so one call can both build a category and fill it.
        /// </summary>
        public void AddSwitch(string category, BaseObjectController cont, string categoryName)
        {
            if (mSwitchCategories == null)
            {
                mSwitchCategories = new Dictionary<string, SwitchCategory>();
            }

            if (mSwitchCategories.ContainsKey(category))
            {
                mSwitchCategories[category].AddSwitch(cont);
            }
            else
            {
                SwitchCategory c = CreateCategory(category, categoryName);
                // New categories share this manager's scroll view, so dragging inside them scrolls
                // the whole list.
                if (mScrollView != null)
                {
                    if (c.mDragScroller != null)
                    {
                        c.mDragScroller.scrollView = mScrollView;
                    }
                    c.mSwitchGroup.ScrollView = mScrollView;
                }
                // The sort hook runs before the category is registered in the dictionary and
                // before it holds any switch.
                SortCategories(c, cont, category);
                mSwitchCategories.Add(category, c);
                c.AddSwitch(cont);
            }

			// While mInitLoad is false, every add resets the scroll position. Setting InitLoad
			// true during a bulk load avoids repeated resets.
			if(!mInitLoad)
			{
				mScrollView.ResetPosition();
			}
        }

        /// <summary>
        /// Same flow as the controller overload but for a context path. Here the new category's
        /// drag scroller is not pointed at the scroll view.
        /// </summary>
        public void AddSwitch(string category, string context, string categoryName)
        {
            if (mSwitchCategories == null)
            {
                mSwitchCategories = new Dictionary<string, SwitchCategory>();
            }

            if (mSwitchCategories.ContainsKey(category))
            {
                mSwitchCategories[category].AddSwitch(context);
            }
            else
            {
                SwitchCategory c = CreateCategory(category, categoryName);
                if (mScrollView != null)
                {
                    c.mSwitchGroup.ScrollView = mScrollView;
                }
                SortCategories(c, context, category);
                mSwitchCategories.Add(category, c);
                mSwitchCategories[category].AddSwitch(context);
            }

			if(!mInitLoad)
			{
				mScrollView.ResetPosition();
			}
        }

        public virtual void SortCategories(SwitchCategory s, string context, string cat)
        {
            //NOOP
        }

        public virtual void SortCategories(SwitchCategory s, BaseObjectController context, string cat)
        {
            //NOOP
        }

        /// <summary>
        /// Depth comes from the dialog when one is set, otherwise from this object. The prefab
        /// instance is shifted by that amount before its SwitchCategory is initialised.
        /// </summary>
        protected virtual SwitchCategory CreateCategory(string category, string categoryLabel)
        {
            if (mDialog != null)
            {
                mNextAvailDepth = NGUITools.CalculateNextDepth(mDialog.gameObject);
            }
            else
            {
                mNextAvailDepth = NGUITools.CalculateNextDepth(this.gameObject);
            }

            GameObject go = NGUITools.AddChild(mSwitchList.gameObject, mCategoryPrefab);
            // AdjustDepth adds the value as an offset, so a prefab root at depth 3 with a next
            // depth of 20 ends at 23.
            NGUITools.AdjustDepth(go, mNextAvailDepth);
            SwitchCategory newCat = go.GetComponent<SwitchCategory>();
            if (newCat != null)
            {
                // An empty label falls back to the id, so a category added with categoryName null
                // shows its id.
                if (string.IsNullOrEmpty(categoryLabel))
                {
                    categoryLabel = category;
                }

                newCat.Init(category, categoryLabel, mDetailsPanelPath);
                if (mDialog != null)
                {
                    newCat.mSwitchGroup.DialogController = mDialog;
                }
            }
            return newCat;
        }

        /// <summary>
        /// Only the tracked category is touched, and only if it still reports Selected. The tracked
        /// id is cleared either way.
        /// </summary>
        public virtual void DeselectAll()
        {
            if (!string.IsNullOrEmpty(mSelectedCategoryId))
            {
                if (mSwitchCategories[mSelectedCategoryId].Selected)
                {
                    mSwitchCategories[mSelectedCategoryId].SelectCategory(false, -1);
                }
            }

            mSelectedCategoryId = string.Empty;
        }

        /// <summary>
        /// Handler for SwitchGroup.OnSwitchClickedInCategory: deselects the previous category, then
        /// selects the new one with switch index s. A category id this manager does not hold is
        /// ignored.
        /// </summary>
        public virtual void SelectCategory(int s, string selectedCategory)
        {
            if (!HoldsCategory(selectedCategory))
            {
                return;
            }

            if (!string.IsNullOrEmpty(mSelectedCategoryId))
            {
                if (mSwitchCategories[mSelectedCategoryId].Selected)
                {
                    mSwitchCategories[mSelectedCategoryId].SelectCategory(false, -1);
                }
            }

            // A repeat click on the same category first deselects it and then reselects it with
            // the new switch index.
            mSelectedCategoryId = selectedCategory;
            mSwitchCategories[mSelectedCategoryId].SelectCategory(true, s);
        }

        /// <summary>
        /// True when categoryId is not null and this manager already holds a category by that id.
        /// </summary>
        protected bool HoldsCategory(string categoryId)
        {
            return mSwitchCategories != null && categoryId != null && mSwitchCategories.ContainsKey(categoryId);
        }

        /// <summary>
        /// The key is the category id passed to AddSwitch. A null, empty or unknown id returns
        /// null.
        /// </summary>
        public virtual SwitchCategory GetCategory(string categoryName)
        {
            if (!string.IsNullOrEmpty(categoryName))
            {
                if (mSwitchCategories.ContainsKey(categoryName))
                {
                    return mSwitchCategories[categoryName];
                }
            }

            return null;
        }

        /// <summary>
        /// UITable lays its children out on its next update once repositionNow is set.
        /// </summary>
        public void ExecuteReposition()
        {
            mSwitchList.repositionNow = true;
        }

        /// <summary>
        /// Every category is told the load is done before a default is picked, so SelectDefault
        /// sees fully loaded categories.
        /// </summary>
        public virtual void DataLoadComplete()
        {
            foreach (KeyValuePair<string, SwitchCategory> pair in mSwitchCategories)
            {
                pair.Value.DataLoadComplete();
            }

            if (mSelectDefault)
            {
                SelectDefault();
            }
        }

        /// <summary>
        /// Finds a switch by its SwitchId inside the given category's switch group, or returns null
        /// when the category id is empty or unknown.
        /// </summary>
        public ContextSwitch GetSwitch(string category, string contId)
        {
            if (!string.IsNullOrEmpty(category))
            {
                if (mSwitchCategories.ContainsKey(category))
                {
                    return mSwitchCategories[category].mSwitchGroup.GetSwitchByString(contId);
                }
            }
            return null;
        }

        /// <summary>
        /// Picks the category whose GameObject name sorts lowest. Note that lowestName holds the
        /// category id and lowestCat holds the GameObject name.
        /// </summary>
        public virtual void SelectDefault()
        {
            SwitchCategory[] categories = mSwitchList.GetComponentsInChildren<SwitchCategory>();

            string lowestName = string.Empty;
            string lowestCat = string.Empty;

            for (int i = 0; i < categories.Length; i++)
            {
                string name = categories[i].gameObject.name;
                if (string.IsNullOrEmpty(lowestName))
                {
                    lowestName = categories[i].CategoryId;
                    lowestCat = name;
                }
                else
                {

                    // CompareTo is culture-sensitive. For names B_Weapons then A_Armor, the second
                    // sorts lower, so the A_Armor category's id wins.
                    if (lowestCat.CompareTo(name) > 0)
                    {
                        lowestName = categories[i].CategoryId;
                        lowestCat = name;
                    }
                }
            }
            // The chosen category's own SelectDefault picks the switch inside it.
            mSwitchCategories[lowestName].SelectDefault();
        }

        /// <summary>
        /// Runs after any category tween finishes. It recalculates scrollbar bounds and snaps the
        /// content back inside the panel, since the list size may have changed.
        /// </summary>
        private void HandleOnCategoryTweenFinished()
        {
            mScrollView.UpdateScrollbars(true);
            mScrollView.RestrictWithinBounds(true);
        }
    }
}
