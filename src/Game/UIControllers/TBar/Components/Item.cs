/*
 * Implements a UI item that the player can select, pick up, drag over slots and drop into an
 * ItemSlot. Input reaches the item through OnInputChanged once SetManager has registered it with
 * the input manager. While idle, actions go to instant equip, pickup, double click or select; once
 * mState is DRAGGING, drag actions go to OnDragItem and a release goes to OnItemDrop. Picking up a
 * base item asks the manager to spawn a copy, and that copy is what gets dragged; any other item
 * is locked as the input owner, reparented and dragged itself. Results are reported through static
 * events, and one of the Init overloads must run first to set the manager, controller and context
 * path.
 */
using System.Linq;
using UnityEngine;
using Lib.Core.Logging;
using Lib.Core.Utils;
using Lib.Engine.Audio;
using Lib.Engine.Components;
using Lib.Engine.Event;
using Game.Entity;
using Game.Controllers.Base;

namespace Game.UIControllers.TBar.Components
{
    public class Item : SelectableMonoObject, IKeyboardEvent, IEvent
    {
        #region Log

        private static Logger log = Log.GetLoggerForClass(typeof(Item));

        #endregion

        #region Event Declarations

        public delegate void ItemDroppedOnSlot(Item item, ItemSlot slot);
        public delegate void ItemDroppedInvalid(Item item);
        public delegate void ItemClicked(Item item, ItemSlot slot);
        public delegate void ItemDoubleClicked(Item item, ItemSlot slot);       
        /// <summary>
        /// The slot this returns is taken as the one under the pointer; with several subscribers,
        /// only the last handler's return value reaches the caller.
        /// </summary>
        public delegate ItemSlot ItemDragging(Vector3 pos, Item c);
        public delegate void ItemStartDrag(Item item, Item owner);
        public delegate void ItemStopDrag(Item item);
        public delegate void ItemPickedUpFromSlot(Item item, ItemSlot slot, bool dropOnPickup);
        public delegate void InstantEquipItem(Item item);

        /// <summary>
        /// Static events are shared by every Item instance, so a single subscription hears about
        /// all items and handlers tell them apart by the item argument.
        /// </summary>
        public static event ItemStartDrag OnItemStartDrag;
        public static event ItemStopDrag OnItemStopDrag;
        public static event InstantEquipItem OnInstantEquipItem;
        public static event ItemClicked OnItemClicked;
        public static event ItemDoubleClicked OnItemDoubleClicked;
        public static event ItemDragging OnItemDragging;
        public static event ItemDroppedOnSlot OnItemDroppedOnSlot;
        public static event ItemDroppedInvalid OnItemDroppedInvalid;
        public static event ItemPickedUpFromSlot OnItemPickedUpFromSlot;

        /// <summary>
        /// Per-instance event that Dispose raises after deactivating the object but before clearing
        /// the slot and destroying it.
        /// </summary>
        public event System.Action<Item> OnDisposing;

        #endregion

        #region Draggin, Selected, Enabled etc. 

        /// <summary>
        /// Gates selection of non-base items, pickup, dragging, dropping and both tweens;
        /// SetEnabled writes it.
        /// </summary>
        protected bool mEnabled = true;
        public enum ITEM_STATE {NORMAL = 0, SELECTED = 1, DRAGGING = 2};
        #endregion
        
        #region Item new icon, new tab animation
        /// <summary>
        /// Raised only through TriggerRefresh.
        /// </summary>
        public event System.Action OnRefresh;
        #endregion
        
        #region Fields
        public ContextPathComponent mContextPath;
        /// <summary>
        /// Slot types this item may be dropped on. Both SlotCheck overloads read its Length, so it
        /// must be assigned.
        /// </summary>
        public TBarHelper.SLOT_TYPE[] mAcceptableDropSlots;
        public GameObject mItemPrefab;

        public UISprite mIcon;
        [SerializeField]
        private UISprite mDamageTypeIcon;
        public UIWidget mIconWidget;
        public UILabel mLabel;
        [SerializeField]
        private bool mCanToggleIconActive = true;
        #endregion

        #region Colour Fields
        /// <summary>
        /// While dragging over a slot, the icon is tinted with the acceptable colour when SlotCheck
        /// passes and with the negative colour when it fails.
        /// </summary>
        public UnityEngine.Color mAcceptableSlotColor;
        public UnityEngine.Color mNegativeSlotColor;
        public UnityEngine.Color mProcessingItemColor;

        /// <summary>
        /// SetEnabled(false) applies these three values; SetEnabled(true) restores the defaults
        /// captured in Awake.
        /// </summary>
        public UnityEngine.Color mDisabledItemColor;
        public UnityEngine.Color mDisabledLabelColor;
        public float mDisabledItemAlpha;
        #endregion

        public TweenScale mTween;
        public ContextAtlasAndSprite mContextIcon;
        public UIDragScrollView mDragScroller;

        /// <summary>
        /// World-space pointer position at the previous drag step. OnDragItem moves the item by the
        /// difference from this value, so the grab offset between pointer and item is kept.
        /// </summary>
        protected Vector3 mLastViewSpacePosition;
        /// <summary>
        /// Every child widget, inactive ones included, gathered in Awake; SortDepth renumbers them
        /// in this order.
        /// </summary>
        protected UIWidget[] mWidgets;
        protected Transform mTrans;
        /// <summary>
        /// NORMAL by default. A non-base pickup sets DRAGGING and a drop sets NORMAL again;
        /// OnInputChanged branches on it.
        /// </summary>
        protected ITEM_STATE mState;
        protected ItemScrollerManager mManager;
        /// <summary>
        /// Colours and alpha read in Awake, so that enabling and dropping can put the item back to
        /// how it looked before being tinted.
        /// </summary>
        protected UnityEngine.Color mDefaultColor;
        protected UnityEngine.Color mDefaultLabelColor;
        protected float mDefaultAlpha;

        private string mCurrentCategory = string.Empty;

        protected BaseObjectController mController;
        protected ItemSlot mSlot;
        /// <summary>
        /// True for a source item whose pickup spawns a copy instead of moving itself. Only the
        /// bool Init overloads set it; the ItemSlot overloads leave it false.
        /// </summary>
        protected bool mBaseItem;
        /// <summary>
        /// Slot under the pointer during a drag, as reported by OnItemDragging; it is null over
        /// empty space. OnItemDrop decides the outcome from it.
        /// </summary>
        private ItemSlot mCurrentCollision;
        /// <summary>
        /// Set on pickup and cleared once DropItemOnSlot plays the place sound, so that sound plays
        /// at most once per pickup.
        /// </summary>
        private bool mPickedUp = false;
        /// <summary>
        /// Makes the highlight sound play once on entering an acceptable slot rather than on every
        /// drag step. It is reset when the pointer leaves all slots and after a drop.
        /// </summary>
        private bool mHoverValid = false;
        private BoxCollider mCollider;
        /// <summary>
        /// Icon offset and collider size from Awake. Pickup shrinks the collider to the icon and
        /// zeroes the offset; an accepted drop restores the collider size and every drop restores
        /// the offset.
        /// </summary>
        private Vector3 mIconWidgetInitialPos;
        private Vector2 mColliderInitialSize;
        /// <summary>
        /// Context path of the item, also used as the GameObject name and returned by ObjectType.
        /// </summary>
        private string mType;

        public BaseObjectController Controller 
        { 
            get 
            { 
                return mController; 
            } 
            set 
            { 
                mController = value; 
            } 
        }
        public string CurrentCategory 
        { 
            get 
            { 
                return mCurrentCategory; 
            } 
            set 
            { 
                mCurrentCategory = value; 
            } 
        }
        public Transform CachedTrans { get { return mTrans; } }
        public ItemScrollerManager Manager { get { return mManager; } }
        public ItemSlot Slot { get { return mSlot; } set { mSlot = value; } }
        public ItemSlot CurrentCollision { get { return mCurrentCollision; } set { mCurrentCollision = value; } }
        public UISprite DamageTypeIcon { get { return mDamageTypeIcon; } }
        public string ObjectType { get { return mType; } }

        #region MonoBehaviours
        /// <summary>
        /// Caches the transform, widgets and default look before any Init runs, then hides the
        /// label and damage type icon unless mCanToggleIconActive is false.
        /// </summary>
        void Awake()
        {
            mTrans = this.gameObject.transform;
            mWidgets = GetComponentsInChildren<UIWidget>(true);
            if (mIcon != null)
            {
                mDefaultColor = mIcon.color;
            }
            if (mIconWidget != null)
            {
                mDefaultAlpha = mIconWidget.alpha;
                mIconWidgetInitialPos = mIconWidget.transform.localPosition;
            }
            if (mLabel != null)
            {
                mDefaultLabelColor = mLabel.color;
            }
            mCollider = GetComponent<BoxCollider>();
            if (mCollider != null)
            {
                mColliderInitialSize = mCollider.size;
            }
            SetAsEquipped(false);
        }
        #endregion

        /// <summary>
        /// Releases any input lock and unregisters from action routing, so that the input manager
        /// no longer routes to this destroyed object; the base teardown runs last.
        /// </summary>
        protected override void OnTaldevexDestroy()
        {
            InputManager.Inst.UnlockMe(this);
            InputManager.Inst.UnregisterNGUIForActions(this);

            base.OnTaldevexDestroy();
        }

        #region Initialize from context
        /// <summary>
        /// Base items get the script id prefix "item." and others get "item.equip.", followed by
        /// the context's "type.type" value. The path is used as given, with no leading slash added.
        /// </summary>
        public virtual void Init(BaseObjectController item, ItemScrollerManager manager, bool bItem)
        {
            mController = item;
            SetManager(manager);

            mContextPath.Path = item.FullContextStr;

            mBaseItem = bItem;
            mType = item.FullContextStr;
            this.name = mType;

            this.gameObject.SetScriptId((mBaseItem ? "item." : "item.equip.") + item.CurrentContext["type.type"]);

            // A list item's drag scroller is attached to the manager's scroll view so that drags
            // can scroll the list; it is disabled when there is no view to attach to.
            if (mDragScroller != null && manager.mScroller != null)
            {
                mDragScroller.scrollView = manager.mScroller;
            }
            else if (mDragScroller != null)
            {
                mDragScroller.enabled = false;
            }
        }

        /// <summary>
        /// Sets up an item that already sits in fromSlot. The path is prefixed with "/", the equip
        /// prefix is always used, and list scrolling is disabled.
        /// </summary>
        public virtual void Init(BaseObjectController item, ItemScrollerManager manager, ItemSlot fromSlot)
        {
            mController = item;
            SetManager(manager);

            mSlot = fromSlot;

            mContextPath.Path = "/" + item.FullContextStr;
            mType = item.FullContextStr;
            this.name = mType;

            this.gameObject.SetScriptId("item.equip." + item.CurrentContext["type.type"]);

            if (mDragScroller != null)
            {
                mDragScroller.enabled = false;
            }
        }

        /// <summary>
        /// Builds the item from a bare context path. For example, "weapons/laser" becomes
        /// "/weapons/laser", and Substring(1) removes the slash again for the script id
        /// "item.weapons/laser" or "item.equip.weapons/laser".
        /// </summary>
        public virtual void Init(string item, ItemScrollerManager manager, bool bItem)
        {
            mController = null;
            SetManager(manager);

            mBaseItem = bItem;

            if (!item.StartsWith("/"))
            {
                item = "/" + item;
            }

            mContextPath.Path = item;
            mType = item;

            this.name = mType;

            this.gameObject.SetScriptId((mBaseItem ? "item." : "item.equip.") + item.Substring(1));

            // Only base items attach to the list's scroll view; every other case disables the drag
            // scroller.
            if (bItem && mDragScroller != null && manager.mScroller != null)
            {
                mDragScroller.scrollView = manager.mScroller;
            }
            else if (mDragScroller != null)
            {
                mDragScroller.enabled = false;
            }
        }

        /// <summary>
        /// String form of the slot overload: it normalises the leading slash the same way and
        /// always uses the "item.equip." prefix.
        /// </summary>
        public virtual void Init(string item, ItemScrollerManager manager, ItemSlot fromSlot)
        {
            mController = null;
            SetManager(manager);

            mSlot = fromSlot;

            if (!item.StartsWith("/"))
            {
                item = "/" + item;
            }

            mContextPath.Path = item;
            mType = item;

            this.name = mType;

            this.gameObject.SetScriptId("item.equip." + item.Substring(1));

            if (mDragScroller != null)
            {
                mDragScroller.enabled = false;
            }
        }
        #endregion

        #region Helpers for Initialize
        /// <summary>
        /// Each Init calls this method, so running two Init overloads on one item trips the
        /// assertion. Items given a null manager are never registered and receive no input actions.
        /// </summary>
        private void SetManager(ItemScrollerManager manager)
        {
            DebugUtils.Assert(mManager == null, "ItemScrollerManager should not be set more than once.");
            mManager = manager;

            if (mManager != null)
            {
                InputManager.Inst.RegisterNGUIForActions(this);
            }
        }
        #endregion

        #region Dispose
        /// <summary>
        /// Deactivates the item first, then tells listeners while the object still exists. It
        /// clears the slot's Occupied only if that slot still points here, so a slot that has since
        /// been given another item is left alone, and destroys the object last.
        /// </summary>
        public virtual void Dispose()
        {
            this.gameObject.SetActive(false); // Sets the gui item to inactive

            if (OnDisposing != null)
            {
                OnDisposing(this);
            }

            if (mSlot != null && mSlot.Occupied == this)
            {
                mSlot.Occupied = null;
            }

            NGUITools.Destroy(gameObject);
        }
        #endregion

        #region Refresh State
        /// <summary>
        /// Lets subclasses raise OnRefresh without checking for subscribers themselves.
        /// </summary>
        protected void TriggerRefresh()
        {
            if (OnRefresh != null)
                OnRefresh();
        }

        public virtual void RefreshItemState()
        {
        }

public virtual void UpdateState(bool forceState)
{
}
        /// <summary>
        /// Switching the item off tints the icon, lowers the icon alpha and greys the label.
        /// Switching it back on restores the values from Awake; the flag also blocks pickup, drag,
        /// drop and tweens.
        /// </summary>
        public virtual void SetEnabled(bool enabled)
        {
            mEnabled = enabled;

            if (!enabled)
            {
                SetColour(mDisabledItemColor);
                SetAlpha(mDisabledItemAlpha);
                SetLabelColour(mDisabledLabelColor);

            }
            else
            {
                SetColour(mDefaultColor);
                SetAlpha(mDefaultAlpha);
                SetLabelColour(mDefaultLabelColor);
            }
        }

        #endregion

        #region Item select/pickup/dragging
        /// <summary>
        /// Base items raise OnItemClicked unconditionally. Other items raise it only when enabled
        /// and either slotless or in an enabled slot.
        /// </summary>
        public virtual void OnSelectItemSelected()
        {
            if (mBaseItem || (mEnabled && (mSlot == null || (mSlot != null && mSlot.enabled))))
            {
                if (OnItemClicked != null)
                    OnItemClicked(this, mSlot);
            }
        }

        /// <summary>
        /// A base item spawns a copy at its own local position through the manager, pauses list
        /// scrolling, calls OnPickupItem on the copy and announces OnItemStartDrag with the copy
        /// and itself. It never enters DRAGGING itself. Any other item detaches from its slot and
        /// follows the pointer.
        /// </summary>
        public virtual void OnPickupItem()
        {
            if (mEnabled)
            {
                if (mSlot == null || (mSlot != null && mSlot.enabled))
                {
                    AudioEngine.Inst.Play(AudioEngine.Inst.GetSoundFromBankName("uiitempickup", null));
                    mPickedUp = true;
                    if (mBaseItem)
                    {
                        Vector3 lastPosition = this.transform.localPosition;
                        Item item;
                        if (mController != null)
                        {
                            item = mManager.AddItemAndReturn(mController, mItemPrefab, lastPosition, false);
                        }
                        else
                        {
                            item = mManager.AddItemAndReturn(mContextPath.Path, mItemPrefab, lastPosition, false);
                        }
                        if (item != null)
                        {
                            if (mDragScroller != null && mDragScroller.scrollView != null)
                            {
                                mDragScroller.scrollView.enabled = false;
                            }
                            if (mTrans != null)
                            {
                                // The copy's OnPickupItem takes whichever branch that copy's own
                                // mBaseItem selects.
                                item.OnPickupItem();

                            }
                            if (OnItemStartDrag != null) OnItemStartDrag(item, this);
                        }
                    }
                    else // item from tray - just pick it up
                    {
                        // Runs the subclass hook before the input lock is taken and before slot
                        // listeners are told.
                        OnItemPickedUp();

                        // Locking makes later input go to this item until OnItemDrop unlocks it.
                        InputManager.Inst.SetLocked(this);

                        if (mSlot != null && OnItemPickedUpFromSlot != null)
                            OnItemPickedUpFromSlot(this, mSlot, false);

                        // start dragging the already spawned item
                        mState = ITEM_STATE.DRAGGING;
                        Vector2 imagePos = InputManager.Inst.AbsoluteCurrentPosition;
                        // Places the item at the pointer's world position and records that point
                        // as the starting value for the drag delta.
                        mLastViewSpacePosition = UICamera.mainCamera.ScreenToWorldPoint(new Vector3(imagePos.x, imagePos.y, 0.0f));
                        // Reparenting under the drag root, when one exists, takes the item out of
                        // its slot or list hierarchy during the drag.
                        if (UIDragDropRoot.root != null)
                            this.mTrans.parent = UIDragDropRoot.root;
                        this.transform.position = mLastViewSpacePosition;
                        mIconWidget.transform.localPosition = Vector3.zero;
                        NGUITools.MarkParentAsChanged(this.gameObject);
                        PickUpTween();
                    }

                    // Hides the label and damage type icon for the drag; in both branches this
                    // applies to the item on which OnPickupItem was called.
                    SetAsEquipped(false);

                    if (mCollider != null && mIconWidget != null)
                    {
                        // The collider is shrunk to the icon's size while the item is held.
                        mCollider.size = mIconWidget.localSize;
                    }
                }
            }
        }

        /// <summary>
        /// Has three outcomes. If the hovered slot already holds an item with the same full context
        /// path, this dragged object is destroyed and OnItemDroppedOnSlot reports the occupant. If
        /// SlotCheck accepts the slot, the item is parented into it. Otherwise, including when the
        /// pointer is over no slot, DropItemInvalid runs and the object is destroyed.
        /// OnItemStopDrag follows in every case.
        /// </summary>
        public virtual void OnItemDrop()
        {
            // Unity's overloaded equality makes a destroyed object compare equal to null, so a
            // drop arriving after destruction is ignored.
            if( this == null ) { return; }

            if (mEnabled)
            {
                if (mSlot == null || (mSlot != null && mSlot.enabled))
                {
                    if (mCurrentCollision != null)
                        mCurrentCollision.stopHovering();

                    SetColour(mDefaultColor);
                    SetLabelColour(mDefaultLabelColor);

                    mState = ITEM_STATE.NORMAL;
                    // Releases the lock taken in OnPickupItem.
                    InputManager.Inst.UnlockMe(this);
                    
                    log.ErrorIfNull(mIconWidget, "mIcon", this.gameObject);
                    log.ErrorIfNull(mIconWidget.transform, "mIconWidget.transform", this.gameObject);
                    mIconWidget.transform.localPosition = mIconWidgetInitialPos;

                    log.ErrorIfNull(mManager, "mManager", this.gameObject);
                    mManager.RemoveItemFromItemList(this);
                    if (mDragScroller != null && mDragScroller.scrollView != null)
                    {
                        mDragScroller.scrollView.enabled = true;
                    }

                    if (mCurrentCollision != null)
                    {
                        // Dropping onto a slot that already holds the same context path keeps the
                        // occupant and discards this dragged copy.
                        if (mCurrentCollision.Occupied != null && mCurrentCollision.Occupied.mContextPath.FullContextPath == mContextPath.FullContextPath)
                        {
                            mSlot = null;
                            NGUITools.Destroy(this.gameObject);

                            if (OnItemDroppedOnSlot != null)
                                OnItemDroppedOnSlot(mCurrentCollision.Occupied, mCurrentCollision); // just a swap						
                        }
                        else if (SlotCheck())
                        {

                            // set this object as a child of the object we're being dropped on
                            log.ErrorIfNull(mTween, "mTween", this.gameObject);
                            // A pickup tween still running is reversed so that the item settles at
                            // its normal scale.
                            if (mTween.enabled)
                            {
                                mTween.PlayReverse();
                            }

                            log.ErrorIfNull(mTrans, "mTrans", this.gameObject);
                            // Parents the item to the slot and zeroes its local position and
                            // scale, so it sits exactly in the slot.
                            mTrans.parent = mCurrentCollision.transform;
                            log.ErrorIfNull(this.transform, "transform", this.gameObject);
                            this.transform.localPosition = new Vector3(0.0f, 0.0f, 0.0f);
                            this.transform.localScale = Vector3.one;

                            UIWidget w = GetComponent<UIWidget>();
                            log.ErrorIfNull(mCurrentCollision, "mCurrentCollision", this.gameObject);
                            UIWidget w2 = mCurrentCollision.GetComponent<UIWidget>();

                            // The item is raised only when it would draw beneath the slot. For
                            // example, item depth 3 against slot depth 8 passes 8 to AdjustDepth,
                            // while item depth 9 is left as it is. CalculateNextDepth stands in
                            // when either object has no widget.
                            if (w2 != null && w != null)
                            {
                                if (w.depth < w2.depth)
                                {
                                    NGUITools.AdjustDepth(this.gameObject, w2.depth);
                                }

                            }
                            else
                            {
                                if (NGUITools.CalculateNextDepth(this.gameObject) < NGUITools.CalculateNextDepth(mCurrentCollision.gameObject))
                                {
                                    NGUITools.AdjustDepth(this.gameObject, NGUITools.CalculateNextDepth(mCurrentCollision.gameObject));
                                }
                            }
                            // Raised before mSlot is updated, so listeners still read the previous
                            // slot through Slot.
                            DropItemOnSlot();

                            mSlot = mCurrentCollision;

                            if (mCollider != null && mIconWidget != null)
                            {
                                mCollider.size = mColliderInitialSize;
                            }

                            // An item placed in a slot no longer drives the list's scroll view.
                            if (mDragScroller != null)
                            {
                                mDragScroller.scrollView = null;
                            }

                        }
                        else
                        {
                            DropItemInvalid();

                            mSlot = null;
                            NGUITools.Destroy(this.gameObject);
                        }
                    }
                    else
                    {
                        DropItemInvalid();

                        mSlot = null;
                        NGUITools.Destroy(this.gameObject);
                    }

                    // Tells NGUI that the item's parent changed, whichever outcome was taken.
                    NGUITools.MarkParentAsChanged(this.gameObject);

                    if (OnItemStopDrag != null)
                        OnItemStopDrag(this);

                    mHoverValid = false;
                }
            }
        }

        /// <summary>
        /// Gives the widgets consecutive depths. For example, nextDepth 20 with three widgets
        /// yields 20, 21 and 22.
        /// </summary>
        public void SortDepth(int nextDepth)
        {
            for (int i = 0; i < mWidgets.Length; i++)
            {
                mWidgets[i].depth = nextDepth + i;
            }
        }

        /// <summary>
        /// The place sound plays only after a pickup in this drag, and the event is raised only
        /// while a slot is being hovered.
        /// </summary>
        public void DropItemOnSlot()
        {
            if (mPickedUp)
            {
                AudioEngine.Inst.Play(AudioEngine.Inst.GetSoundFromBankName("uiitemplace", null));
                mPickedUp = false;
            }

            if (OnItemDroppedOnSlot != null && mCurrentCollision != null)
                OnItemDroppedOnSlot(this, mCurrentCollision);
        }

        /// <summary>
        /// Plays the drop sound and reports the rejected drop; the caller destroys the item
        /// afterwards.
        /// </summary>
        public void DropItemInvalid()
        {
            AudioEngine.Inst.Play(AudioEngine.Inst.GetSoundFromBankName("uiitemdrop", null));
            if (OnItemDroppedInvalid != null)
                OnItemDroppedInvalid(this);
        }

        /// <summary>
        /// Both slot notifications are no-ops without a slot. This one passes dropOnPickup as true,
        /// while PickUpItemFromSlot below passes false.
        /// </summary>
        public void RemoveItemFromSlot()
        {
            if (this.mSlot != null && OnItemPickedUpFromSlot != null)
                OnItemPickedUpFromSlot(this, mSlot, true);
        }

        public void PickUpItemFromSlot()
        {
            if (this.mSlot != null && OnItemPickedUpFromSlot != null)
                OnItemPickedUpFromSlot(this, mSlot, false);
        }

        /// <summary>
        /// The first drag step calls OnPickupItem when the item is not yet dragging. Only an item
        /// that entered DRAGGING moves; a base item hands the drag to its spawned copy. Each step
        /// asks OnItemDragging which slot lies under the pointer, updates the hover state and tint,
        /// and then moves the item by the pointer delta.
        /// </summary>
        public virtual void OnDragItem()
        {
            if (mEnabled)
            {
                if (mSlot == null || (mSlot != null && mSlot.enabled))
                {
                    if (mState != ITEM_STATE.DRAGGING)
                    {
                        OnPickupItem();
                    }

                    // If we're dragging the item and it has been spawned.
                    if (mState == ITEM_STATE.DRAGGING)
                    {
                        Vector2 imagePos = InputManager.Inst.AbsoluteCurrentPosition;
                        Vector3 viewspacePos = UICamera.mainCamera.ScreenToWorldPoint(new Vector3(imagePos.x, imagePos.y, 0.0f));
                        Vector3 offset = viewspacePos - mLastViewSpacePosition;

                        ItemSlot returnedItemSlot = null;
                        if (OnItemDragging != null)
                            returnedItemSlot = OnItemDragging(viewspacePos, this);
                        // if we are hovering on top of a slot
                        if (returnedItemSlot != null)
                        {

                            // stop hovering on the current colliding slot
                            if (mCurrentCollision != null && mCurrentCollision != returnedItemSlot && SlotCheck())
                                mCurrentCollision.stopHovering();

                            // update the current colliding slot
                            mCurrentCollision = returnedItemSlot;

                            // start hovering over the current colliding slot
                            if (SlotCheck())
                                mCurrentCollision.startHovering();

                            // if this slot is acceptable for this item
                            if (SlotCheck())
                            {
                                // if we havent already done a hover effect for this slot
                                if (!mHoverValid)
                                {
                                    AudioEngine.Inst.Play(AudioEngine.Inst.GetSoundFromBankName("uihighlight", null));
                                    mHoverValid = true;
                                }

                                SetColour(mAcceptableSlotColor);
                            }
                            else
                            {
                                SetColour(mNegativeSlotColor);
                            }
                        }
                        else // not hovering on a slot
                        {
                            if (mCurrentCollision != null)
                                mCurrentCollision.stopHovering();

                            mCurrentCollision = null;
                            SetColour(mDefaultColor);
                            SetLabelColour(mDefaultLabelColor);

                            mHoverValid = false;
                        }

                        // Moving by the delta keeps the grab offset. For example, a pointer that
                        // moves from (1,2,0) to (1.5,2,0) shifts the item by (0.5,0,0).
                        this.transform.position += offset;
                        mLastViewSpacePosition = viewspacePos;

                        // check to make sure the object icon is still correct
                        if (mIconWidget.transform.localPosition != Vector3.zero)
                            mIconWidget.transform.localPosition = Vector3.zero;

                    }
                }
            }
        }

        /// <summary>
        /// Each setter skips a missing widget, so items built without an icon, icon widget or label
        /// still work.
        /// </summary>
        protected void SetColour(UnityEngine.Color c)
        {
            if (mIcon != null)
            {
                mIcon.color = c;
            }
        }

        protected void SetAlpha(float a)
        {
            if (mIconWidget != null)
            {
                mIconWidget.alpha = a;
            }
        }

        protected void SetLabelColour(UnityEngine.Color c)
        {
            if (mLabel != null)
            {
                mLabel.color = c;
            }
        }

        /// <summary>
        /// Shows or hides the label and damage type icon; when mCanToggleIconActive is false, both
        /// stay as they are.
        /// </summary>
        public void SetAsEquipped(bool equipped)
        {
            // This is so we can override the need to disable the label and icon
            if (!mCanToggleIconActive)
            {
                return;
            }

            if (mLabel != null)
                NGUITools.SetActive(mLabel.gameObject, equipped);

            if (mDamageTypeIcon != null)
                NGUITools.SetActive(mDamageTypeIcon.gameObject, equipped);
        }

        /// <summary>
        /// Tests mCurrentCollision, which callers check for null beforehand. Unlike the public
        /// overload, this one also requires that UICamera can interact with the slot. For example,
        /// with acceptable types [A, B], an enabled and reachable slot of type B passes.
        /// </summary>
        private bool SlotCheck()
        {
            for (int i = 0; i < mAcceptableDropSlots.Length; i++)
            {
                if (mAcceptableDropSlots[i] == mCurrentCollision.Type && mCurrentCollision.enabled && UICamera.CanInteractWith(mCurrentCollision.gameObject))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Same type and enabled test as the private overload, applied to a given slot and without
        /// the interaction check.
        /// </summary>
        public bool SlotCheck(ItemSlot slot)
        {
            for (int i = 0; i < mAcceptableDropSlots.Length; i++)
            {
                if (mAcceptableDropSlots[i] == slot.Type && slot.enabled)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Both tweens are skipped while the item is disabled; OnItemDrop reverses the tween
        /// directly, based on whether the tween is enabled.
        /// </summary>
        public void PickUpTween()
        {
            if (mEnabled)
            {
                mTween.PlayForward();
            }
        }

        public void DropTween()
        {
            if (mEnabled)
            {
                mTween.PlayReverse();
            }
        }

        /// <summary>
        /// Hook run when a non-base item is picked up, before input is locked.
        /// </summary>
        protected virtual void OnItemPickedUp()
        {

        }
        #endregion

        #region Input Actions
        /// <summary>
        /// The input actions an item tests for, as the control schemes raise them.
        /// </summary>
        public enum Action
        {
            SelectItem = (int)InputManager.GameInputAction.Select,
            DoubleClick = (int)InputManager.GameInputAction.DoubleTapFleetTab,
            PickUpItem = (int)InputManager.GameInputAction.PickUpModule,
            ItemDrag = (int)InputManager.GameInputAction.DragModule,
            InstantEquipItem = (int)InputManager.GameInputAction.InstantEquipItem,
            CancelShowInfo = (int)InputManager.GameInputAction.CancelShowInfo,
            CancelInstantEquip = (int)InputManager.GameInputAction.CancelInstantEquip
        }
        #endregion

        #region Input Helpers
        private bool IsInstantEquip(int action)
        {
            return (action == (int)Action.InstantEquipItem);
        }

        private bool IsDoubleClick(int action)
        {
            return (action == (int)Action.DoubleClick);
        }

        private bool IsSelect(int action)
        {
            return (action == (int)Action.SelectItem);
        }

        /// <summary>
        /// A pickup action counts only while the pointer is still closer than VALID_DRAG_DISTANCE
        /// to where it went down; beyond that it does not count as a pickup. The two cancel actions
        /// always count.
        /// </summary>
        private bool IsPickUpItem(int action)
        {
            return ((action == (int)Action.PickUpItem && 
                InputManager.Inst.GetDistanceFromDownPoint() < InputManager.Inst.VALID_DRAG_DISTANCE) ||
                (action == (int)Action.CancelInstantEquip) || 
                (action == (int)Action.CancelShowInfo));
        }

        private bool IsDragging(int action)
        {
            return (action == (int)Action.ItemDrag);
        }
        #endregion

        #region IEvent Interface Implementation

        /// <summary>
        /// The remaining IEvent and IKeyboardEvent callbacks do nothing, and those returning bool
        /// return false, as OnInputChanged does for actions it ignores.
        /// </summary>
        public bool OnResize()
        {
            return false;
        }

        public bool OnDelay()
        {
            return false;
        }

        public bool OnEnter()
        {
            return false;
        }

        void IEvent.OnNGUIPress(Collider collider)
        {
        }

        void IEvent.OnNGUIEnd()
        {
        }
        public bool OnLeave()
        {
            return false;
        }

        public void OnLockedUpdate()
        {
        }

        /// <summary>
        /// During a drag, drag or pickup actions continue the drag and a release drops the item.
        /// When idle, the first match wins in this order: instant equip, pickup, double click,
        /// select, each logging an analytics click. A double click on an item in an enabled slot
        /// raises OnItemDoubleClicked; any other item is instantly equipped. Unmatched input
        /// returns false.
        /// </summary>
        public bool OnInputChanged(int action)
        {
            if (mState == ITEM_STATE.DRAGGING)
            {
                if (IsDragging(action) || IsPickUpItem(action))
                {
                    OnDragItem();
                    return true;
                }
                else if (InputManager.Inst.IsReleaseAction()) // item dropped!
                {
                    OnItemDrop();
                    return true;
                }
            }
            else
            {
                if (IsInstantEquip(action))
                {
                    RootView.Inst.LogUIElementClickAnalyticsEvent(this.gameObject);
                    if (OnInstantEquipItem != null)
                        OnInstantEquipItem(this);

                    return true;
                }
                else if (IsPickUpItem(action))
                {
                    RootView.Inst.LogUIElementClickAnalyticsEvent(this.gameObject);
                    OnPickupItem();
                    return true;
                }
                else if (IsDoubleClick(action))
                {
                    RootView.Inst.LogUIElementClickAnalyticsEvent(this.gameObject);
                    if (mSlot != null && mSlot.enabled)
                    {
                        if (OnItemDoubleClicked != null)
                            OnItemDoubleClicked(this, mSlot);
                    }
                    else
                    {
                        if (OnInstantEquipItem != null)
                            OnInstantEquipItem(this);
                    }
                    return true;
                }
                else if (IsSelect(action))
                {
                    RootView.Inst.LogUIElementClickAnalyticsEvent(this.gameObject);
                    OnSelectItemSelected();
                    return true;
                }
            }
            return false;
        }

        public bool OnLockRemoved()
        {
            return false;
        }


        public void OnDown()
        {
        }

        public void OnMove()
        {
        }

        public void OnUp()
        {
        }

        #endregion

        #region IKeyboardEvent Members
        /// <summary>
        /// Keyboard input is not handled by items.
        /// </summary>
        public bool OnKeyDown(KeyboardEvent k)
        {
            return false;
        }

        public bool OnKeyUp(KeyboardEvent k)
        {
            return false;
        }

        #endregion
    }
}
