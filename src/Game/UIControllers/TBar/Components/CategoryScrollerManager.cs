/*
 * Builds and manages a scrolling list of Category entries under a UIGrid, tracks the selected
 * category by name, and hides or shows entries by tab filter and equip restrictions. Categories
 * are added as prefab instances, and selection is forwarded to each Category, which raises its
 * static click events; the stored name lets repeat selections be skipped. Placeholder objects are
 * toggled when the list turns empty or non-empty. SetCenteredObject and EnsureInView move the
 * highlight and scroll the panel so the highlighted entry is visible. Selection calls use the
 * scroll view that Init or EnsureInView fetches, so Init should run first.
 */
using System;
using System.Collections.Generic;
using Game.Controllers;
using Game.Controllers.Base;
using Game.Entity;
using Lib.Core;
using Lib.Core.Components;
using Lib.Core.Utils;
using Lib.Engine;
using Lib.Engine.GameData;
using UnityEngine;

namespace Game.UIControllers.TBar.Components
{
    public class CategoryScrollerManager : TaldevexBehaviour
    {
        public UIGrid mLayoutGrid;

        // This will determine which gameobject should be enabled when no items shown in list.
        public GameObject[] mEnableWhenNoItems;
        // This will determine which gameobject should be disabled when no items shown in list.
        public GameObject[] mDisableWhenNoItems;

        /// <summary>
        /// Raised from SetCenteredObject after the new item is highlighted.
        /// </summary>
        public event System.Action<SelectableMonoObject> OnCategorySelected;

        private GenericCategory[] mCategoryList;
        private System.Collections.Generic.List<Category> mCategories;
        /// <summary>
        /// Index of the first entry left visible by the last FilterCategories call, or -1 when none
        /// was.
        /// </summary>
        private int mFirstAvailCategoryIndex = 0;
        private UIScrollView mScroller;
        private SelectableMonoObject mCurrentSelectedItem;
        /// <summary>
        /// Name of the last selected category. Selections that match it are skipped unless forced.
        /// </summary>
        private string mSelectedCategory = String.Empty;
        /// <summary>
        /// Passed to Category.IsEquippable while filtering. A null or empty value lets every
        /// category through that check.
        /// </summary>
        private string mEquipCategory = null;
        /// <summary>
        /// When this is an EditHullController, filtering also applies hull restrictions.
        /// </summary>
        private BaseObjectController mInstanceController;
        /// <summary>
        /// Mirrors the last state given to NoItemsInList, so the placeholders are toggled only on a
        /// real change.
        /// </summary>
        private bool mNoItems = true;

        #region Properties

        public int FirstAvailiableCategoryIndex
        {
            get
            {
                return mFirstAvailCategoryIndex;
            }
        }
        
        public string SelectedCategory
        {
            set { mSelectedCategory = value; }
        }

        public string EquipCategory
        {
            set { mEquipCategory = value; }
        }

        public BaseObjectController InstanceController
        {
            set { mInstanceController = value; }
        }


        #endregion

        #region Functional Functions
        public void Init()
        {
            if (mScroller == null)
                mScroller = GetComponent<UIScrollView>();

            // Replaces any earlier list without destroying the GameObjects it held.
            mCategories = new List<Category>();
        }

        public void AddCategory(GameObject prefab, GenericCategory c)
        {
            // The prefab is instantiated as a child of the grid so the grid lays it out.
            GameObject obj = NGUITools.AddChild(mLayoutGrid.gameObject, prefab);
            Category cat = obj.GetComponent<Category>();

            UIWidget widget = GetComponent<UIWidget>();
            if (widget != null)
            {
                // Shifts the new entry's widget depths relative to this object's widget, so it
                // draws at this list's depth.
                NGUITools.AdjustDepth(obj, widget.depth);
            }

            if (cat != null)
            {
                // An entry shows its icon context, or the category name as text when it has none.
                if (c.IconContext != null && c.IconContext != String.Empty)
                {
                    cat.mContextPath.Path = c.IconContext;
                }
                else
                {
                    cat.mLabel.text = c.Category;
                }
                // Assigning GenericCategory subscribes the entry to that data's add events.
                cat.GenericCategory = c;
                if (cat.mButton != null)
                {
                    // Gives the button an id such as category.Guns, for lookup by script.
                    cat.mButton.gameObject.SetScriptId(StringUtil.EmptyStringBuilder.Append("category.").Append(c.Category).ToString());
                }
                if (mCategories == null)
                {
                    mCategories = new List<Category>();
                }
                mCategories.Add(cat);
            }
            
            // Runs only for the first entry after an empty state. The count is above zero here, so
            // this passes false and hides the placeholders.
            if (mCategories.Count > 0 && mNoItems)
            {
                NoItemsInList(mCategories.Count == 0);
            }
            // Asks the grid to lay out its children again.
            this.mLayoutGrid.repositionNow = true;
        }

        public void RemoveCategory(GenericCategory gc)
        {
            Category cat = this.GetCategoryByGenericCategory(gc);
            this.mCategories.Remove(cat);
            NGUITools.Destroy(cat.gameObject);
            
            // Shows the placeholders only when this removal emptied a list that was showing items.
            if (!mNoItems && mCategories.Count == 0)
            {
                NoItemsInList(mCategories.Count == 0);
            }

            this.mLayoutGrid.repositionNow = true;
        }

        public void RemoveCategory(Category c)
        {
            mCategories.Remove(c);
            NGUITools.Destroy(c.gameObject);

            if (!mNoItems && mCategories.Count == 0)
            {
                NoItemsInList(mCategories.Count == 0);
            }

            this.mLayoutGrid.repositionNow = true;
        }

        /// <summary>
        /// Refreshes the icon context path of every category.
        /// </summary>
        public void UpdateCategoryIconContexts()
        {
            if (mCategories == null)
            {
                return;
            }
            for (int i = 0; i < mCategories.Count; i++)
            {
                mCategories[i].updateContextPath();
            }            
        }
        
        public Category GetCategoryByString(string tag)
        {
            if (mCategories == null)
            {
                return null;
            }

            for (int i = 0; i < mCategories.Count; ++i)
            {
                // Returns the first entry whose category name matches, or null.
                if (mCategories[i].GenericCategory.Category == tag)
                    return mCategories[i];
            }
            return null;
        }

        public Category GetCategoryByGenericCategory(GenericCategory gc)
        {
            if (mCategories == null)
            {
                return null;
            }

            for (int i = 0; i < mCategories.Count; ++i)
            {
                if (mCategories[i].GenericCategory == gc)
                    return mCategories[i];
            }
            return null;
        }

        public void SelectCategory(string category, bool selectDefault)
        {
            if (mCategories != null)
            {
                // An unknown name leaves the current selection as it is.
                if (mSelectedCategory == category)
                    return;

                for (int i = 0; i < mCategories.Count; ++i)
                {
                    string cat = mCategories[i].GenericCategory.Category;
                    if (cat == category)
                    {
                        mCategories[i].SelectCategory(selectDefault);
                        mSelectedCategory = cat;
                        // The scroll position resets only when a new category is selected.
                        this.mScroller.ResetPosition();
                        break;
                    }
                }
            }
        }

        public Category SelectCategoryAndReturn(string category, bool selectDefault)
        {
            if (mCategories != null)
            {
                for (int i = 0; i < mCategories.Count; ++i)
                {
                    string cat = mCategories[i].GenericCategory.Category;
                    if (cat == category)
                    {
                        // Returns the entry even when it is already selected, without raising the
                        // click events again.
                        if (mSelectedCategory != category)
                        {
                            mCategories[i].SelectCategory(selectDefault);
                            mSelectedCategory = cat;
                            this.mScroller.ResetPosition();
                        }
                        return mCategories[i];
                    }
                }
            }
            return null;
        }

        public void SelectCategory(int index, bool selectDefault, bool forced = false)
        {
            if (mCategories != null && index < mCategories.Count && index >= 0)
            {
                // forced re-raises the events even for the current category.
                if (mSelectedCategory == mCategories[index].GenericCategory.Category && !forced)
                    return;

                mCategories[index].SelectCategory(selectDefault);
                mSelectedCategory = mCategories[index].GenericCategory.Category;
                mScroller.ResetPosition();
            }
            else if (mCategories == null || (mCategories != null && mCategories.Count == 0 && mEnableWhenNoItems.Length > 0 && !mEnableWhenNoItems[0].activeSelf))
            {
                this.NoItemsInList(true);
            }
        }

        public Category SelectCategoryAndReturn(int index, bool selectDefault)
        {
            if (mCategories != null && index < mCategories.Count && index >= 0)
            {
                string cat = mCategories[index].GenericCategory.Category;
                if (mSelectedCategory != cat)
                {
                    mCategories[index].SelectCategory(selectDefault);
                    mSelectedCategory = cat;
                }
                // Unlike the string overload, the scroll position resets even when this category
                // was already selected.
                this.mScroller.ResetPosition();
                return mCategories[index];
            }
            return null;
        }

        /// <summary>
        /// Method that handles category filtering (tabs) done on the UI
        /// </summary>
        /// <param name="filter">Filter that was applied to the display</param>
        public void FilterCategories(TBarHelper.CATEGORY_FILTERS filter)
        {
            if(mCategories == null)
                return;
            
            // Starts at -1 so the first visible entry in the loop sets it.
            mFirstAvailCategoryIndex = -1;
            bool needToEnsureSelectedCategoryVisible = false;
            for (int i = 0; i < mCategories.Count; i++)
            {
                // Only entries in the chosen tab group can show. E.g. with A and C in Weapons, B
                // in Armor and filter Weapons, B is hidden; if A is not equippable, C is the first
                // visible entry and the index becomes 2.
                if(mCategories[i].TabGroup == filter)
                {
                    bool IsEquippable = mCategories[i].IsEquippable(mEquipCategory);
                    if (mInstanceController != null && mInstanceController is Controllers.Base.EditHullController)
                    {
                        // Hull restrictions narrow the result only when editing a hull. If this
                        // hides the selected category, a reselection happens below.
                        IsEquippable = IsEquippable && mCategories[i].CanEquipToHull(mInstanceController as Controllers.Base.EditHullController);
                        if (this.mSelectedCategory == mCategories[i].GenericCategory.Category && !IsEquippable)
                            needToEnsureSelectedCategoryVisible = true;
                    }
                    mCategories[i].gameObject.SetActive(IsEquippable);

                    if (IsEquippable && mFirstAvailCategoryIndex == -1)
                    {
                        mFirstAvailCategoryIndex = i;
                    }
                }
                else
                {
                    mCategories[i].gameObject.SetActive(false);
                }
            }
            if (needToEnsureSelectedCategoryVisible && mFirstAvailCategoryIndex != -1)
            {
                // Selects the first visible entry with its default item, so the selection does not
                // stay on a hidden entry. If nothing is visible, the selection is left as it is.
                mCategories[mFirstAvailCategoryIndex].SelectCategory(true);
            }
            mLayoutGrid.repositionNow = true;
        }

        public void NoItemsInList(bool noItems)
        {
            // Both arrays must be assigned, even if they are empty.
            mNoItems = noItems;
            for (int i = 0; i < mEnableWhenNoItems.Length; ++i)
            {
                mEnableWhenNoItems[i].SetActive(noItems);
            }
            for (int i = 0; i < mDisableWhenNoItems.Length; ++i)
            {
                mDisableWhenNoItems[i].SetActive(!noItems);
            }
        }

        public void SetCenteredObject(GameObject obj)
        {
            // The previous item is unhighlighted even when obj is null, so passing null clears the
            // highlight.
            if (mCurrentSelectedItem != null)
                mCurrentSelectedItem.Select(false);

            if (obj == null)
                return;

            // An object without a SelectableMonoObject leaves nothing highlighted and raises no
            // event.
            mCurrentSelectedItem = obj.GetComponent<SelectableMonoObject>();

            if (mCurrentSelectedItem != null)
            {
                mCurrentSelectedItem.Select(true);
                if (OnCategorySelected != null)
                {
                    OnCategorySelected(mCurrentSelectedItem);
                }
                EnsureInView(mCurrentSelectedItem.gameObject);
            }
        }

        public void EnsureInView(GameObject item)
        {
            if (mScroller == null)
                mScroller = GetComponent<UIScrollView>();

            Bounds itemBounds = NGUIMath.CalculateRelativeWidgetBounds(item.transform);
            // The visible area is the scroll view's local position combined with the panel's size.
            UnityEngine.Rect scrollerBounds = new UnityEngine.Rect(mScroller.gameObject.transform.localPosition.x, mScroller.gameObject.transform.localPosition.y, mScroller.panel.width, mScroller.panel.height);

            // y is negated, so an item placed below the origin gives a positive y to compare with
            // the rectangle.
            UnityEngine.Vector3 pos = new UnityEngine.Vector3(item.transform.localPosition.x, -item.transform.localPosition.y);

            // When the item is above the visible top, the panel springs straight to the item's
            // position with strength 8.
            if (pos.y < scrollerBounds.y)
            {
                SpringPanel.Begin(mScroller.gameObject, pos, 8f);
            }
            else if (pos.y + itemBounds.size.y > scrollerBounds.y + scrollerBounds.height)
            {
                // When the item is below the visible bottom, the target becomes item y minus panel
                // height plus item height. E.g. panel y 0, height 400, item y 500, item height 80:
                // 580 exceeds 400, so the target y is 180.
                pos.y -= scrollerBounds.y + scrollerBounds.height;
                pos.y += scrollerBounds.y;
                pos.y += itemBounds.size.y;
                SpringPanel.Begin(mScroller.gameObject, pos, 8f);
            }
        }

        #endregion
    }
}
