/*
 * Instantiates one SlotGroup per controller under a grid and keeps the group centred by the group
 * selector as the single active, enabled group. SpawnSlotGroupList sets the draw depth, adds each
 * group through AddSlotGroup and centres the first one. When centring finishes, ActivateSlotGroup
 * swaps the active group, updates the cost panel and raises OnNewGroupSelected. Item drag, pickup
 * and drop events, subscribed in Awake and removed on destroy, are forwarded to whichever group is
 * active.
 */
using Game.Controllers.Base;
using Lib.Core.Components;
using Lib.Engine;
using UnityEngine;
using System.Collections.Generic;
using Lib.Core.Utils;
using Lib.Engine.UIManagement;

namespace Game.UIControllers.TBar.Components {
    public class SlotScrollerManager : TaldevexBehaviour {
        public UICenterOnChild mGroupSelector;
        public UIGrid mLayoutGrid;
        public DetailsPanel mCostPanel;

        /// <summary>
        /// When set, new groups take their depth from the dialog rather than from the layout grid.
        /// </summary>
        public DialogController mDialog = null;

        public event System.Action OnNewGroupSelected;

        protected List<SlotGroup> mSlotGroups;
        /// <summary>
        /// Depth applied to each new group. SpawnSlotGroupList sets it, and it is 0 if AddSlotGroup
        /// is called first.
        /// </summary>
        protected int mItemDepth;

        protected SlotGroup mActiveSlotGroup;
        /// <summary>
        /// True while a default centring request is pending, so SelectDefaultSlotGroup issues no
        /// second request until ActivateSlotGroup clears the flag.
        /// </summary>
        protected bool mSelectingDefaultGroup = false;

        string[] mItemContexts;

        public SlotGroup ActiveSlotGroup { get { return mActiveSlotGroup; } }

        private void Awake() {
            if (mSlotGroups == null) {
                mSlotGroups = new List<SlotGroup>();
            }

            // These are static events, so they must be unsubscribed in OnTaldevexDestroy, or
            // destroyed managers would keep receiving drags.
            Item.OnItemDragging += OnItemDragging;
            // mGroupSelector must be assigned before Awake runs, since it is used here without a
            // check.
            mGroupSelector.onFinished += ActivateSlotGroup;
            Item.OnItemDroppedOnSlot += OnItemDroppedOnSlot;
            Item.OnItemPickedUpFromSlot += OnItemPickedUpFromSlot;
        }

        protected override void OnTaldevexDestroy() {
            Item.OnItemDragging -= OnItemDragging;
            Item.OnItemDroppedOnSlot -= OnItemDroppedOnSlot;
            Item.OnItemPickedUpFromSlot -= OnItemPickedUpFromSlot;
            if (mGroupSelector != null) {
                mGroupSelector.onFinished -= ActivateSlotGroup;
            }

            base.OnTaldevexDestroy();
        }

        public void SpawnSlotGroupList(BaseObjectController[] items, GameObject prefab) {
            if (mSlotGroups == null) {
                mSlotGroups = new List<SlotGroup>();
            }

            if (mDialog != null) {
                mItemDepth = NGUITools.CalculateNextDepth(mDialog.gameObject);
            } else
            {
                mItemDepth = NGUITools.CalculateNextDepth(mLayoutGrid.gameObject);
            }

            for (int i = 0; i < items.Length; i++) {
                AddSlotGroup(items[i], prefab);
            }

            SelectDefaultSlotGroup();
        }

        public virtual void SelectDefaultSlotGroup() {
            // Centres the first group that was added to the list.
            if (mSlotGroups != null && mSlotGroups.Count > 0 && !mSelectingDefaultGroup) {
                mSelectingDefaultGroup = true;
                mGroupSelector.CenterOn(mSlotGroups[0].transform);
            }
        }

        public virtual void AddSlotGroup(BaseObjectController controller, GameObject prefab) {
            if (mSlotGroups == null)
            {
                mSlotGroups = new List<SlotGroup>();
            }

            // A prefab without a SlotGroup component is still added under the grid, but it is not
            // tracked or given a depth.
            GameObject item = NGUITools.AddChild(mLayoutGrid.gameObject, prefab);
            // The child is named by SetSlotSortingName, which returns the controller's Id unless
            // overridden.
            item.name = this.SetSlotSortingName(controller);
            SlotGroup group = item.GetComponent<SlotGroup>();

            if (group != null) {
                group.Controller = controller;
                group.mContextPath.Path = controller.FullContextStr;
                mSlotGroups.Add(group);
                NGUITools.AdjustDepth(item, mItemDepth);
            }
            mLayoutGrid.repositionNow = true;
        }
        
        protected virtual string SetSlotSortingName(BaseObjectController controller) {
            return controller.Id;
        }

        protected virtual void ActivateSlotGroup() {
            var activeGroup = mGroupSelector.centeredObject.GetComponent<SlotGroup>();
            // On the first activation no group is active yet, so every group is disabled; after
            // that, only the previous group is switched off. The cost panel is updated before the
            // new group's slots are enabled.
            if (mActiveSlotGroup != activeGroup) {
                if (mActiveSlotGroup == null) {
                    this.DisableAllSlotGroups();
                } else {
                    mActiveSlotGroup.ActiveGroup = false;
                    mActiveSlotGroup.EnableSlots(false);
                }

                mActiveSlotGroup = activeGroup;

                mActiveSlotGroup.ActiveGroup = true;
                this.SlotGroupSelected();
                mActiveSlotGroup.EnableSlots(true);

            }

            // The pending flag is cleared and OnNewGroupSelected raised on every finished
            // centring, even when the centred group did not change.
            if (mSelectingDefaultGroup) {
                mSelectingDefaultGroup = false;
            }
            if (this.OnNewGroupSelected != null) {
                this.OnNewGroupSelected();
            }
            
        }

        public virtual void SlotGroupSelected() {
            if (mCostPanel != null) {
                // Uses the controller as the panel context when there is one, and otherwise the
                // group's context path string.
                if (mActiveSlotGroup.Controller != null) {
                    mCostPanel.SetContext(mActiveSlotGroup.Controller);
                } else {
                    mCostPanel.SetContext(mActiveSlotGroup.mContextPath.Path);
                }
            }
        }

        /// <summary>
        /// Returns the slot under the dragged item, or null when no group is active yet.
        /// </summary>
        public ItemSlot OnItemDragging(Vector3 pos, Item c) {
            if (mActiveSlotGroup != null) {
                return mActiveSlotGroup.CollideWithSlot(pos, c);
            }
            return null;
        }

        /// <summary>
        /// Requires an active group, which ActivateSlotGroup sets.
        /// </summary>
        public virtual void OnItemPickedUpFromSlot(Item it, ItemSlot slot, bool dropOnPickup) {
            mActiveSlotGroup.OnItemPickedUpFromSlot(it, slot, dropOnPickup);
        }

        public virtual void OnItemDroppedOnSlot(Item it, ItemSlot slot) {
            // Dropping an item back onto the slot that already holds it is ignored, so the group
            // only sees real moves.
            if (slot.Occupied != null && slot.Occupied == it) {
                return;
            }
            mActiveSlotGroup.OnItemDroppedOnSlot(it, slot);
        }

        public SlotGroup GetSlotGroupByControllerId(string id) {
            // Searches linearly and returns the first group whose controller has the given Id, or
            // null.
            for (int i = 0; i < mSlotGroups.Count; i++) {
                if (mSlotGroups[i].Controller.Id == id) {
                    return mSlotGroups[i];
                }
            }
            return null;
        }

        public virtual void SetSlotsContent(GameObject itemPrefab, ItemScrollerManager manager) {
            for (int i = 0; i < mSlotGroups.Count; i++) {
                mSlotGroups[i].SetSlotsContent(itemPrefab, manager);
            }
        }

        public void DisableAllSlotGroups() {
            for (int i = 0; i < mSlotGroups.Count; i++) {
                mSlotGroups[i].EnableSlots(false);
            }
        }
    }
}
