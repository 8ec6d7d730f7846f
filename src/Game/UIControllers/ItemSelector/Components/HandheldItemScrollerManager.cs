/*
 * Extends the item scroller with an info button that follows the selected entry, and with a
 * separately tracked equipped entry. Selecting or clicking an item, and each refresh, run
 * RefreshInfoButton. It shows the button beside the item only for context-driven slots that are
 * owned, persistent, or marked not researchable while research is available, and hides it
 * otherwise. Both the equipped entry and the selected entry are kept highlighted by deselecting
 * the previous one before selecting the next.
 */
using UnityEngine;
using Game.UIControllers.Common.MultiStateButton;
using Lib.Core.Logging;
using Lib.Engine.GameData;
using Lib.Core.Utils;

using Game.UIControllers.TBar.Components;

namespace Game.UIControllers.ItemSelector.Components
{
    public class HandheldItemScrollerManager : ItemScrollerManager
    {
       [SerializeField]
       private MultiStateButton mInfoButton;

        private Item mCurrentEquippedItem;
        /// <summary>
        /// Setting it removes the highlight from the previous entry and adds it to the new one;
        /// assigning null only clears the old highlight.
        /// </summary>
        public Item CurrentEquippedItem
        {
            get { return mCurrentEquippedItem; }
            set
            {
                if( mCurrentEquippedItem != null )
                {
                    mCurrentEquippedItem.Select( false );
                }
                mCurrentEquippedItem = value;
                
                if ( mCurrentEquippedItem != null )
                {
                    mCurrentEquippedItem.Select( true );
                }
            }
        }

        
        protected override void Awake()
        {
            base.Awake();
            if ( mInfoButton != null )
            {
                // The info button starts hidden until a selection or refresh shows it.
                NGUITools.SetActive( mInfoButton.gameObject , false );
            }
        }

        override public void SpawnItemList(string[] items, GameObject prefab, string currentCategory, bool selectdefault)
        {
            base.SpawnItemList(items, prefab, currentCategory, selectdefault);
        }

        protected override void OnItemRefresh()
        {
            base.OnItemRefresh();
            if (mItems != null)
            {
                // Every item refreshes its own state, and the button is placed for the selected
                // one; if several report Selected, the last one wins.
                for (int item = 0; item < mItems.Count; item++)
                {
                    mItems[item].RefreshItemState();
                    if (mItems[item].Selected)
                    {
                        RefreshInfoButton(mItems[item]);
                    }
                }
            }
        }
        /**
        * This is overriden to refresh the info button when item is clicked. 
        **/
        protected override void HandleOnItemClicked(Item item, ItemSlot slot)
        {
            base.HandleOnItemClicked(item, slot);
            RefreshInfoButton(item);
        }
        /**
        * This is overriden to refresh the info button when item is selected. 
        * Item when clicked always are sent to be selected
        **/
        override public void SelectItem(Item item)
        {
            base.SelectItem(item);
            RefreshInfoButton(item);
        }

        public void RefreshInfoButton(Item listItem)
        {
            if (mInfoButton == null)
            {
                return;
            }
            // Items that are not ItemSlotTypeByContext never get the button.
            ShipFactory.Components.ItemSlotTypeByContext listSlot = listItem as ShipFactory.Components.ItemSlotTypeByContext;
            if (listSlot == null)
            {
                NGUITools.SetActive(mInfoButton.gameObject, false);
                return;
            }
            // When none of these conditions holds, the button is hidden.
            if ((listSlot.ItemResearchState == ShipFactory.Components.ItemSlotTypeByContext.ResearchState.NotResearchable &&
                !listSlot.ResearchUnavailable())
                || listSlot.HasInstance() || listSlot.IsPersistentComponent())
            {
                // The button is placed by finding the item in this scroller by its full context
                // path; if there is no match, the button is hidden.
                Item item = FindItemInScroller(listItem.mContextPath.FullContextPath);
                if (item != null)
                {
                    Vector3 re = item.transform.localPosition;
                    // The offset from the item is half a cell plus 15 units to the right and a
                    // quarter cell up, e.g. cells 100 wide and 80 tall move it 65 right and 20 up.
                    re.x += mLayoutGrid.cellWidth / 2.0f + 15.0f;
                    re.y += mLayoutGrid.cellHeight / 4.0f;
                    mInfoButton.transform.localPosition = re;
                    NGUITools.SetActive(mInfoButton.gameObject, true);
                }
                else
                {
                    NGUITools.SetActive(mInfoButton.gameObject, false);
                }
            }
            else
            {
                NGUITools.SetActive(mInfoButton.gameObject, false);
            }
        }
        public void SetInfoButton(bool active)
        {
            if (mInfoButton != null)
            {
                NGUITools.SetActive(mInfoButton.gameObject, active);
            }
        }
        public void SetEquippedItem(Item item)
        {
            // The lookup uses the item's Path; if the scroller has no item there, the equipped
            // entry becomes null.
            Item sItem = FindItemInScroller(item.mContextPath.Path);
            CurrentEquippedItem = sItem;
        }
        public void SelectObject(GameObject obj)
        {
            // The old selection is unhighlighted even when obj is null, so passing null only
            // clears the highlight.
            if (mCurrentSelectedItem != null)
            {
                mCurrentSelectedItem.Select(false);
            }
            if (obj == null)
            {
                return;
            }
            // An object without a SelectableMonoObject leaves no tracked selection.
            mCurrentSelectedItem = obj.GetComponent<SelectableMonoObject>();
            if (mCurrentSelectedItem != null)
            {
                mCurrentSelectedItem.Select(true);
            }
        }
    }
}
