/*
 * Connects a dialog to one slot group, sets the group up, and turns drag-and-drop events on its
 * slots into equip requests to a ship controller. SetSlotGroup stores the group and links it to a
 * controller and a context path. It then fills the slots and raises OnSlotGroupSet, either at once
 * or after the group's OnInitComplete if initialisation is still pending. The item and slot-group
 * events are static, so every live manager receives them. A pick-up records the source slot in
 * mPickedUpSlot, and the next drop, invalid drop or denied equip clears it. The flip button
 * switches between the hull and internal slot views and reports the change through the layout
 * events.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

using Lib.Core;
using Lib.Core.Logging;
using Lib.Core.Utils;
using Lib.Engine.UIManagement;

using Lib.Core.Components;

using Game.Controllers;
using Game.Controllers.Base;
using Game.UIControllers.Common;
using Game.UIControllers.Common.MultiStateButton;
using Game.UIControllers.Common.TBar;
using Game.UIControllers.TBar.Components;
using Game.UIControllers.ShipFactory.Components;
using Game.UIControllers.ManageModuleDialog.Components;
using Game.UIControllers.TBar;
using Game.UIControllers;

public class SimpleSlotGroupManager : TaldevexBehaviour
{
    private static Logger log = Log.GetLoggerForClass(typeof(SimpleSlotGroupManager));

    /// <summary>
    /// Raised once the group's slots have been filled, either directly in the first SetSlotGroup
    /// overload or later from OnSlotInitComplete.
    /// </summary>
    public event Action OnSlotGroupSet;
    /// <summary>
    /// Raised by OnToggleView after the view switch starts, carrying whether the hull group reports
    /// itself as animated.
    /// </summary>
    public event Action<bool> OnPreLayoutViewChange;
    /// <summary>
    /// Raised from OnSlotAnimFinished, carrying whether the hull group has active slots when its
    /// animation ends.
    /// </summary>
    public event Action<bool> OnLayoutViewChanged;

    [SerializeField]
    private DetailsPanel mCostPanel;
    [SerializeField]
    private MultiStateButton mFlipButton;
    [SerializeField]
    private UIWidget mUpdateHullMessage;
    
    /// <summary>
    /// Used to compute the next free NGUI depth, so it must be set before a non-null group is
    /// passed to either SetSlotGroup overload.
    /// </summary>
    public DialogController mDialog;

    private DynamicSlotGroup mSlotGroup;
    /// <summary>
    /// Slot of the most recent equip request from AddItemToSlot; OnSlotEquipDenied empties this
    /// slot when that equip is refused.
    /// </summary>
    protected ItemSlot mLastEditedSlot;
    private ItemScrollerManager mItemScroller;
    private GameObject mItemPrefab;
    /// <summary>
    /// Source slot of the item being dragged. It is non-null between a pick-up and the next drop,
    /// so that a drop onto an occupied slot can send the displaced item back here.
    /// </summary>
    private ItemSlot mPickedUpSlot;
    public ItemSlot PickedUpSlot
    {
        get { return mPickedUpSlot; }
        set { mPickedUpSlot = value; }
    }
    public DynamicSlotGroup SlotGroup
    {
        get { return mSlotGroup; }
        set { mSlotGroup = value; }
    }

    /// <summary>
    /// These are static events, so each manager receives drops from every slot. They must be
    /// removed in OnTaldevexDestroy, or destroyed managers stay referenced.
    /// </summary>
    protected virtual void Awake()
    {
        Item.OnItemDroppedOnSlot += OnItemDroppedOnSlot;
        Item.OnItemPickedUpFromSlot += OnItemPickedUpFromSlot;
        Item.OnItemDragging += OnItemDragging;
        Item.OnItemDroppedInvalid += OnItemDroppedInvalid;

        HullSlotGroup.OnEquipItemDenied += OnSlotEquipDenied;
        ModuleSlotGroup.OnEquipItemDenied += OnSlotEquipDenied;

        if (mSlotGroup != null && mSlotGroup is HullSlotGroup)
        {
            HullSlotGroup.OnGroupAnimationFinished += OnSlotAnimFinished;
        }
    }

    protected override void OnTaldevexDestroy()
    {
        base.OnTaldevexDestroy();

        Item.OnItemDroppedOnSlot -= OnItemDroppedOnSlot;
        Item.OnItemPickedUpFromSlot -= OnItemPickedUpFromSlot;
        Item.OnItemDragging -= OnItemDragging;
        Item.OnItemDroppedInvalid -= OnItemDroppedInvalid;

        HullSlotGroup.OnEquipItemDenied -= OnSlotEquipDenied;
        ModuleSlotGroup.OnEquipItemDenied -= OnSlotEquipDenied;
        
        // Removed without checking the group type, because removing a handler that was never added
        // has no effect.
        HullSlotGroup.OnGroupAnimationFinished -= OnSlotAnimFinished;

        if (mSlotGroup != null)
        {
            // Covers a group that was set but never finished initialising, whose pending callback
            // would otherwise still reach this manager.
            mSlotGroup.OnInitComplete -= OnSlotInitComplete;
        }

        mPickedUpSlot = null;
    }

    /// <summary>
    /// Init receives the scroller and the next depth above the dialog. The prefab and scroller are
    /// stored so that OnSlotInitComplete can fill the slots later. A null group still overwrites
    /// the stored group, scroller and prefab, and nothing else happens.
    /// </summary>
    public virtual void SetSlotGroup(DynamicSlotGroup slotGroup, BaseObjectController baseController, ItemScrollerManager itemScroller, GameObject itemPrefab)
    {
        mSlotGroup = slotGroup;
        mItemScroller = itemScroller;
        mItemPrefab = itemPrefab;

        if (mSlotGroup != null)
        {
            mSlotGroup.Controller = baseController;
            AssignEditInstance(baseController);

            // The context path is the controller's full context string with a leading slash, so a
            // string X becomes "/X"; InitCostPanel falls back to this path when no controller is
            // set.
            mSlotGroup.mContextPath.Path = "/" + baseController.FullContextStr;
            mSlotGroup.Init(itemScroller, NGUITools.CalculateNextDepth(mDialog.gameObject));
            ListenForHullAnimation();
            mSlotGroup.ActiveGroup = true;
            mSlotGroup.EnableSlots(true);

            if (mUpdateHullMessage != null)
            {
                // Placed one above the next free depth so the message draws over the slot group,
                // which received that depth in Init.
                NGUITools.AdjustDepth(mUpdateHullMessage.gameObject, NGUITools.CalculateNextDepth(mDialog.gameObject) + 1);
            }

            // Every newly set group starts in the hull view with the update message hidden.
            ResetFlipperButton();

            if (mSlotGroup.Initialised)
            {
                mSlotGroup.SetSlotsContent(itemPrefab, itemScroller);

                if (OnSlotGroupSet != null)
                {
                    OnSlotGroupSet();
                }
            }
            else
            {
                // Deferred case: OnSlotInitComplete unsubscribes itself, fills the slots and
                // raises OnSlotGroupSet.
                mSlotGroup.OnInitComplete += OnSlotInitComplete;
            }

            InitCostPanel();
        }
    }

    /// <summary>
    /// The group's depth is set directly and InitSlots is called instead of Init. No slot content
    /// is filled here; if initialisation is pending, OnSlotInitComplete fills the slots with
    /// whatever scroller and prefab an earlier call stored.
    /// </summary>
    public virtual void SetSlotGroup(DynamicSlotGroup slotGroup, BaseObjectController baseController)
    {
        mSlotGroup = slotGroup;

        if (mSlotGroup != null)
        {
            mSlotGroup.Controller = baseController;
            AssignEditInstance(baseController);

            mSlotGroup.mContextPath.Path = "/" + baseController.FullContextStr;
            mSlotGroup.ActiveGroup = true;
            mSlotGroup.EnableSlots(true);

            mSlotGroup.NextAvailDepth = NGUITools.CalculateNextDepth(mDialog.gameObject);
            mSlotGroup.InitSlots();
            ListenForHullAnimation();

            if (mUpdateHullMessage != null)
            {
                NGUITools.AdjustDepth(mUpdateHullMessage.gameObject, NGUITools.CalculateNextDepth(mDialog.gameObject) + 1);
            }

            ResetFlipperButton();

            if (mSlotGroup.Initialised)
            {
                if (OnSlotGroupSet != null)
                {
                    OnSlotGroupSet();
                }
            }
            else
            {
                mSlotGroup.OnInitComplete += OnSlotInitComplete;
            }

            InitCostPanel();
        }
    }

    /// <summary>
    /// Requires the group to be a HullSlotGroup, and a controller that is not an EditHullController
    /// is stored as null. Being virtual, this can be replaced for other group types.
    /// </summary>
    protected virtual void AssignEditInstance(BaseObjectController baseController)
    {
        (mSlotGroup as HullSlotGroup).EditInstanceController = baseController as EditHullController;
    }

    protected void OnSlotInitComplete()
    {
        // Unsubscribes first so that a later OnInitComplete from the same group does not refill
        // the slots.
        mSlotGroup.OnInitComplete -= OnSlotInitComplete;

        mSlotGroup.SetSlotsContent(mItemPrefab, mItemScroller);
        if (OnSlotGroupSet != null)
        {
            OnSlotGroupSet();
        }
    }

    protected virtual void InitCostPanel()
    {
        if (mCostPanel != null)
        {
            // A controller context is preferred; the path string is used only when the group has
            // no controller.
            if (mSlotGroup.Controller != null)
            {
                mCostPanel.SetContext(mSlotGroup.Controller);
            }
            else
            {
                mCostPanel.SetContext(mSlotGroup.mContextPath.Path);
            }
        }
    }
    
    private void ResetFlipperButton()
    {
        if (mFlipButton != null)
        {
            mFlipButton.Selected = false;
            // "normal" is the hull-view state, and OnToggleView uses "alternate" for the internal
            // view.
            mFlipButton.SetState("normal");

            if (mUpdateHullMessage != null)
            {
                mUpdateHullMessage.alpha = 0f;
            }
        }
    }

    public void OnDisplayHullSlots()
    {
        (mSlotGroup as HullSlotGroup).OnDisplayHullSlots(false);
    }

    public void OnDisplayInternalSlots()
    {
        (mSlotGroup as HullSlotGroup).OnDisplayInternalSlots(false);
    }

    /// <summary>
    /// Reads the button's Selected flag as already toggled. Selected shows the internal slots and
    /// the update message; unselected shows the hull slots and hides the message. Nothing happens
    /// without a flip button.
    /// </summary>
    public void OnToggleView()
    {
        if (mFlipButton != null)
        {
            if (mFlipButton.Selected)
            {
                mFlipButton.SetState("alternate");
                OnDisplayInternalSlots();

                if (mUpdateHullMessage != null)
                {
                    mUpdateHullMessage.alpha = 1f;
                }
            }
            else
            {
                mFlipButton.SetState("normal");
                OnDisplayHullSlots();

                if (mUpdateHullMessage != null)
                {
                    mUpdateHullMessage.alpha = 0f;
                }
            }

            if (OnPreLayoutViewChange != null)
            {
                // The cast assumes a hull group; OnLayoutViewChanged follows separately from
                // OnSlotAnimFinished when the group animation finishes.
                OnPreLayoutViewChange(((HullSlotGroup)mSlotGroup).IsAnimated());
            }
        }
    }

    /// <summary>
    /// Listens for the group animation only while the current slot group is a hull group, and
    /// never twice.
    /// </summary>
    private void ListenForHullAnimation()
    {
        HullSlotGroup.OnGroupAnimationFinished -= OnSlotAnimFinished;
        if (mSlotGroup is HullSlotGroup)
        {
            HullSlotGroup.OnGroupAnimationFinished += OnSlotAnimFinished;
        }
    }

    private void OnSlotAnimFinished()
    {
        // Because the event is static, this runs in every manager, but it reports only when there
        // is a listener and a group is set.
        if (OnLayoutViewChanged != null && mSlotGroup != null)
        {
            if (mSlotGroup is HullSlotGroup)
            {
                OnLayoutViewChanged(((HullSlotGroup)mSlotGroup).HasActiveSlots());
            }
            else
            {
                if (mSlotGroup.gameObject != null)
                {
                    // Logs the type and hierarchy path locally, and a shorter remote report
                    // follows in both branches.
                    log.Error("mSlotGroup is not a HullSlotGroup. Type: ", mSlotGroup.GetType().Name, ", Path: ", StringUtil.EmptyStringBuilder.AppendHierarchy(mSlotGroup.gameObject, '/'));
                }
                else
                {
                    log.Error("mSlotGroup.gameObject is null");
                }
                log.Remote("ERROR.SimpleSlotGroupManager.OnSlotAnimFinished", "mSlotGroup is not a HullSlotGroup. Type: ", mSlotGroup.GetType().Name);
            }
        }
    }

    /// <summary>
    /// Returns false for a null group or any group that is not a hull group; ContainsInternal below
    /// follows the same rule.
    /// </summary>
    public bool IsInternalActive()
    {
        if (mSlotGroup is HullSlotGroup)
        {
            return ((HullSlotGroup)mSlotGroup).IsInternalActive();
        }

        return false;
    }

    public bool ContainsInternal()
    {
        if (mSlotGroup is HullSlotGroup)
        {
            return ((HullSlotGroup)mSlotGroup).ContainsInternal();
        }

        return false;
    }

    protected virtual void OnItemPickedUpFromSlot(Item it, ItemSlot slot, bool dropOnPickup)
    {
        // Empties the slot, then asks the ship to equip "EmptyHullComponent" into that slot id,
        // which clears it on the ship side. The slot and the group are assumed to be hull types.
        slot.Occupied = null;

        string slotid = ((HullSlot)slot).SlotId;
        HullSlotGroup group = (HullSlotGroup)mSlotGroup;

        BaseShipController ship_controller = group.ShipController;

        if (ship_controller != null)
        {
            ship_controller.EquipToHull(group.EditInstanceController.Id, slotid, "EmptyHullComponent");

            // Recorded only when a ship controller exists, so without one a later drop performs no
            // swap back.
            mPickedUpSlot = slot;
        }

        // When dropOnPickup is true, as it is from OnSlotEquipDenied, the item is destroyed
        // instead of staying in the drag.
        if (dropOnPickup)
        {
            NGUITools.Destroy(it.gameObject);
        }
    }

    protected virtual void OnItemDroppedInvalid(Item it)
    {
        mPickedUpSlot = null;
    }

    /// <summary>
    /// The item's Id is used as the module id. If EquipToHull returns false, the item is removed
    /// from the slot and destroyed, and the slot is left empty. mLastEditedSlot is set first so
    /// that a later OnEquipItemDenied can undo a request that EquipToHull accepted.
    /// </summary>
    protected virtual void AddItemToSlot(ItemSlot slot, Item it)
    {
        string slotid = ((HullSlot)slot).SlotId;
        string moduleid = ((ItemSlotTypeByContext)it).Id;
        HullSlotGroup group = (HullSlotGroup)mSlotGroup;
        
        BaseShipController ship_controller = group.ShipController;
        if (ship_controller != null)
        {
            mLastEditedSlot = slot;

            bool equipped = ship_controller.EquipToHull(group.EditInstanceController.Id, slotid, moduleid);
            if (!equipped)
            {
                slot.RemoveItemFromSlot();
                Destroy(it.gameObject);
                slot.Occupied = null;
            }
        }
    }

    /// <summary>
    /// Example: picking an item up from slot A sets mPickedUpSlot to A. Dropping it on slot B,
    /// which holds an item X of a different type, destroys X's object, places and equips the
    /// dragged item in B, then requests X's module for A.
    /// </summary>
    protected virtual void OnItemDroppedOnSlot(Item it, ItemSlot slot)
    {
        // Disable dropping same item back onto same slot
        if (slot.Occupied != null && slot.Occupied == it)
        {
            return;
        }

        //Save off the occupying item to swap out
        Item occupyingItem = null;

        if (slot.Occupied != null && mPickedUpSlot != null)
        {
            occupyingItem = slot.Occupied;
        }

        // Trying to swap with the same type
        if (slot.Occupied != null && slot.Occupied.ObjectType == it.ObjectType)
        {
            // Same-type case: the dragged item is discarded. If it came from a slot and the target
            // was occupied, its module id is re-requested for the source slot.
            NGUITools.Destroy(it.gameObject);

            if (mPickedUpSlot != null && occupyingItem != null)
            {
                AddItemToSlot(mPickedUpSlot, it);           
            }
            mPickedUpSlot = null;
            return;
        }
        else
        {
            // Remove the occupying item
            if (slot.Occupied != null)
            {
                NGUITools.Destroy(slot.Occupied.gameObject);
            }
            slot.Occupied = it;

            AddItemToSlot(slot, it);
        }

        if (slot.Occupied != null && mPickedUpSlot != null && occupyingItem != null)
        {
            AddItemToSlot(mPickedUpSlot, occupyingItem);
        }

        // Every completed drop ends the drag, whether or not a swap happened.
        mPickedUpSlot = null;
    }

    protected virtual void OnSlotEquipDenied()
    {
        // Rolls back the last equip by emptying that slot on the ship side and destroying its
        // item.
        if (mLastEditedSlot != null && mLastEditedSlot.Occupied != null)
        {
            OnItemPickedUpFromSlot(mLastEditedSlot.Occupied, mLastEditedSlot, true);
        }

        mPickedUpSlot = null;
    }

    /// <summary>
    /// Returns the slot that the group reports under the drag position, or null when no group is
    /// set.
    /// </summary>
    protected virtual ItemSlot OnItemDragging(Vector3 pos, Item c)
    {
        if (mSlotGroup != null)
        {
            return mSlotGroup.CollideWithSlot(pos, c);
        }
        return null;
    }

    /// <summary>
    /// Returns null rather than an empty list when no group is set.
    /// </summary>
    public List<string> GetStartingItems()
    {
        if (mSlotGroup != null)
        {
            return mSlotGroup.GetStartingItems();
        }
        else
        {
            return null;
        }
    }
}
