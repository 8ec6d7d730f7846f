/*
 * Shows a popup where the player picks one sort category from a radio list and toggles a set of
 * filters, then reports the choice back through OnFilterChanged. Init stores the caller's category
 * and filter lists and calls DrawUI. DrawUI builds one radio button per category, identified by
 * its index as a string, and one filter button per filter from a prefab, then sizes the popup with
 * Reposition. On close, OnClosed copies each filter button's selected state back into the shared
 * filter objects. It then parses the selected radio identifier back to an index and raises the
 * event once, guarded by mEventFired.
 */
using System;
using System.Collections.Generic;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Audio;
using Lib.Engine.Components;
using Lib.Engine.Components.GUI;
using Lib.Engine.GameData;
using Lib.Engine.UIManagement;
using Game.Descriptor;
using Game.Entity;
using Game.UIControllers.Common;
using Game.UIControllers.Common.MultiStateButton;
using UnityEngine;

namespace Game.UIControllers.TableSort
{
    public class TableSortPopup : DialogController
    {
        /// <summary>
        /// Raised at most once per popup, from OnClosed, with the chosen category and the same
        /// filter list given to Init after its Selected flags have been updated.
        /// </summary>
        public event Action<TableSortComponent.Category, List<TableSortComponent.FilterState>> OnFilterChanged;

        [SerializeField]
        private GameObject m_SortButtonPrefab;
        [SerializeField]
        private GameObject m_FilterButtonPrefab;
        [SerializeField]
        private RadioButtonList m_SortButtonList;
        [SerializeField]
        private TaldevexTableComponent m_FilterTable;
        [SerializeField]
        private GameObject m_FilterContainer;
        [SerializeField]
        private GameObject m_TableContainer;
        [SerializeField]
        private UISprite m_ShowHeaderSprite;

        /// <summary>
        /// Upper bound for the background height computed in Reposition.
        /// </summary>
        [SerializeField]
        private int m_MaxHeight = 1000;

        [SerializeField]
        private GameObject m_SortTabButton;

        private List<TableSortComponent.Category> mCategoryOptions;
        private List<TableSortComponent.FilterState> mFilterOptions;
        private MultiStateButton mSelectedSortButton;
        /// <summary>
        /// Holds the filter buttons in the same order as mFilterOptions; OnClosed relies on index i
        /// meaning the same filter in both lists.
        /// </summary>
        private List<MultiStateButton> mFilterButtons;

        /// <summary>
        /// Set once the event has been raised, so OnClosed reports only once whether it is called
        /// directly, through Close, or both.
        /// </summary>
        private bool mEventFired;

        public List<TableSortComponent.FilterState> Filters { get { return mFilterOptions; } }

        /// <summary>
        /// Write-only: assigning a button first clears the Selected flag of the previously tracked
        /// one, so at most one tracked button stays selected.
        /// </summary>
        public MultiStateButton SelectedSortButton
        {
            set
            {
                if (mSelectedSortButton != null)
                {
                    mSelectedSortButton.Selected = false;
                    mSelectedSortButton = null;
                }

                mSelectedSortButton = value;
            }
        }

        /// <summary>
        /// Both lists are kept by reference, so the Selected flags written in OnClosed are visible
        /// to the caller. With a single category the sort tab is hidden, since there is nothing to
        /// choose.
        /// </summary>
        public void Init(List<TableSortComponent.Category> categoryOptions, List<TableSortComponent.FilterState> filterOptions)
        {
            mCategoryOptions = categoryOptions;
            mFilterOptions = filterOptions;

            if (mCategoryOptions.Count == 1)
            {
                m_SortTabButton.SetActive(false);
            }

            DrawUI();
        }

        /// <summary>
        /// Raises the filter event before the base close; mEventFired keeps a repeated Close from
        /// raising it again.
        /// </summary>
        public override void Close()
        {
            OnClosed();
            base.Close();
        }

        private void DrawUI()
        {
            // Defaults to the first category when none is flagged Selected; if several are
            // flagged, the last one wins. Example: flags false, true, true select index 2.
            int selectedIndex = 0;
            for (int i = 0; i < mCategoryOptions.Count; i++)
            {
                // The index string is the button identifier, which OnClosed turns back into a
                // category index with int.Parse.
                m_SortButtonList.AddButton(mCategoryOptions[i].DisplayName, i.ToString());

                if (mCategoryOptions[i].Selected)
                {
                    selectedIndex = i;
                }
            }

            m_SortButtonList.SelectButtonByIdentifier(selectedIndex.ToString());

            mFilterButtons = new List<MultiStateButton>();

            for(int i = 0; i < mFilterOptions.Count; i++)
            {
                // A button whose prefab has no MultiStateButton is still shown but is not added to
                // mFilterButtons, so the two lists then differ in count.
                GameObject button = m_FilterTable.AddChildFromPrefab(m_FilterButtonPrefab);

                if(button != null)
                {
                    MultiStateButton buttonState = button.GetComponent<MultiStateButton>();
                    
                    if(buttonState != null)
                    {
                        buttonState.Selected = mFilterOptions[i].Selected;
                        buttonState.name = i.ToString();
                        mFilterButtons.Add(buttonState);
                    }

                    Common.ContextComponents.ContextCategoryBindComponent categoryComp = button.GetComponent<Common.ContextComponents.ContextCategoryBindComponent>();
                           
                    if(categoryComp != null)
                    {
                        // Plain filters get their icon and label from the category binding. Custom
                        // filters disable that binding and set the label text and override the
                        // image directly.
                        if(mFilterOptions[i].CustomFilter == null)
                        {
                            categoryComp.SetCategory(mFilterOptions[i].Filter);
                            categoryComp.enabled = true;
                        }
                        else
                        {
                            categoryComp.enabled = false;

                            // Takes the first ContextLabelComponent under the button, inactive
                            // children included.
                            ContextLabelComponent label = buttonState.GetComponentsInChildren<ContextLabelComponent>(true)[0];
                            label.SetText(mFilterOptions[i].DisplayName);
                            
                            categoryComp.OverrideImage(mFilterOptions[i].CustomFilter.FilterImage);
                        }
                    }
                    else
                    {
                        ContextLabelComponent contextLabelComponent = buttonState.GetComponentsInChildren<ContextLabelComponent>(true)[0];
                        contextLabelComponent.SetText(mFilterOptions[i].DisplayName);
                    }
                }
            }

            // Lays out the filter table first so its widget height is current when Reposition
            // measures it.
            m_FilterTable.FullReposition();

            Reposition();
        }
        

        [ContextMenu("Reposition")]
        public void Reposition()
        {
            UIWidget radioWidget = m_SortButtonList.gameObject.GetComponent<UIWidget>();
            UIWidget tableWidget = m_FilterTable.gameObject.GetComponent<UIWidget>();

            int heightBuffer = (int)Math.Abs(m_TableContainer.transform.localPosition.y) +
                (int)Math.Abs(radioWidget.transform.localPosition.y) + Math.Max(radioWidget.height, tableWidget.height);
            
            UIWidget background = gameObject.GetComponent<UIWidget>();
            background.height = Mathf.Min(Mathf.Abs(heightBuffer) + 30, m_MaxHeight);
            Vector3 startPos = gameObject.transform.localPosition;
            startPos.y = 0 + background.height / 2;
            gameObject.transform.localPosition = startPos;
        }

        public void OnClosed()
        {
            if(mEventFired)
            {
                return;
            }

            // Flags are copied back only when every filter got a button; otherwise the filter list
            // keeps the states it came in with.
            if (mFilterButtons.Count == mFilterOptions.Count)
            {
                for (int i = 0; i < mFilterOptions.Count; i++)
                {
                    mFilterOptions[i].Selected = mFilterButtons[i].Selected;
                }
            }

            // The radio identifier is the category index written in DrawUI.
            var selectedCategory = int.Parse(m_SortButtonList.SelectedItem);

            if (OnFilterChanged != null)
            {
                OnFilterChanged(mCategoryOptions[selectedCategory], Filters);
            }

            mEventFired = true;
        }
    }
}
