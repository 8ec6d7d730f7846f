/*
 * Holds the item slots of one controller's group and answers slot queries during drag and drop.
 * Start collects child ItemSlot components when none were assigned. CollideWithSlot maps a drag
 * position to a slot, and ReturnFirstAvailableSlot and GetNextAvailableSlot choose a target slot
 * by category priority, internal flag, type and occupancy. EnableSlots and its hull and internal
 * variants switch slots on or off, and only EnableSlots also fades the group's widget.
 * SlotScrollerManager assigns Controller, which fires OnControllerSet, and forwards content setup,
 * pickups and drops to the virtual hooks, which are empty here.
 */
using Game.Controllers.Base;
using Lib.Core;
using Lib.Core.Components;
using Lib.Core.Logging;
using Lib.Engine;
using Lib.Engine.Components;
using Lib.Engine.GameData;
using System.Collections.Generic;
using UnityEngine;

namespace Game.UIControllers.TBar.Components {
    public class SlotGroup : TaldevexBehaviour {
        private static Logger log = Log.GetLoggerForClass(typeof(SlotGroup));
        /// <summary>
        /// Widget alpha that EnableSlots applies: mActiveAlpha when enabling, mDisabledAlpha (0.5
        /// by default) when disabling.
        /// </summary>
        public float mActiveAlpha = 1.0f;
        public float mDisabledAlpha = 0.5f;
        public ContextPathComponent mContextPath;
        public ItemSlot[] mSlots;
        private BaseObjectController mController;
        /// <summary>
        /// The three list getters return these live lists, so changes made by a caller are seen by
        /// this group.
        /// </summary>
        protected List<string> mEquippedWeaponCategories = new List<string>();
        protected List<string> mEquippedBoostCategories = new List<string>();
        protected List<string> mEquippedWeaponTypes = new List<string>();
        protected bool mActiveGroup = false;
        protected UIWidget mWidget;
        private bool mIsDisposed = false;
        protected bool mPaperdoll = false;

        public bool ActiveGroup {
            set {
                mActiveGroup = value;
            }
        }

        /// <summary>
        /// Reports disposed once OnTaldevexDestroy has run, even if the base flag is not yet set.
        /// </summary>
        public override bool IsDisposed {
            get {
                return base.IsDisposed || mIsDisposed;
            }
        }

        public BaseObjectController Controller {
            get {
                return mController;
            }
            // Stores the controller before calling OnControllerSet, so overrides can already read
            // Controller.
            set {
                mController = value;
                OnControllerSet();
            }
        }

        public List<string> EquippedWeaponCategories {
            get {
                return mEquippedWeaponCategories;
            }
        }

        public List<string> EquippedBoostCategories {
            get {
                return mEquippedBoostCategories;
            }
        }

        public List<string> EquippedWeaponTypes {
            get {
                return mEquippedWeaponTypes;
            }
        }
        
        /// <summary>
        /// A lower number means a preferred category in ReturnFirstAvailableSlot. Every value
        /// TabGroupFromSlotType can return (Weapons, Armor, Shields, Special, Hanger, Resistance,
        /// Mega) has an entry.
        /// </summary>
        static readonly Dictionary<TBarHelper.CATEGORY_FILTERS, int> CATEGORY_PRIORITY_ORDER = new Dictionary<TBarHelper.CATEGORY_FILTERS, int> {
            { TBarHelper.CATEGORY_FILTERS.Weapons, 0 },
            { TBarHelper.CATEGORY_FILTERS.Hanger, 1 },
            { TBarHelper.CATEGORY_FILTERS.Armor, 2 },
            { TBarHelper.CATEGORY_FILTERS.Shields, 3 },
            { TBarHelper.CATEGORY_FILTERS.Special, 4 },
            { TBarHelper.CATEGORY_FILTERS.Resistance, 5 },
            { TBarHelper.CATEGORY_FILTERS.Mega, 6 }
        };

        protected virtual void Awake() {
        }

        protected virtual void Start() {
            mWidget = this.GetComponent<UIWidget>();

            // Children are collected only when no slots were assigned, and only those collected
            // slots get AssignedSlotGroup set here.
            if (mSlots.Length < 1) {
                mSlots = GetComponentsInChildren<ItemSlot>();
                foreach (var slot in mSlots) {
                    slot.AssignedSlotGroup = this;
                }
            }

        }

        protected override void OnTaldevexDestroy() {
            mIsDisposed = true;
            base.OnTaldevexDestroy();
        }

        protected virtual void OnControllerSet() {
        }

        public virtual void SetSlotsContent(GameObject itemPrefab, ItemScrollerManager manager) {
        }

        public virtual void SetSlotContent(GameObject itemPrefab, ItemScrollerManager manager, string slot, string item) {
        }

        public virtual void OnItemPickedUpFromSlot(Item it, ItemSlot slot, bool dropOnPickup) {
        }

        public virtual void OnItemDroppedOnSlot(Item it, ItemSlot slot) {
        }

        /// <summary>
        /// Returns null when the group has no slots, when the first slot is null, or when no slot
        /// both overlaps and passes the item's SlotCheck.
        /// </summary>
        public ItemSlot CollideWithSlot(Vector3 pos, Item c) {
            if (mSlots.Length > 0 && mSlots[0] != null) {

                List<ItemSlot> slots = new List<ItemSlot>();

                // Both rectangles use the item's collider size but start at their own positions.
                // They therefore overlap when the distance is under the item's width on x and its
                // height on y. For example, an item 40 wide at x 100 hits slots with x strictly
                // between 60 and 140.
                Vector3 size = c.GetComponent<Collider>().bounds.size;
                Rect bounds = new Rect(pos.x, pos.y, size.x, size.y);

                for (int i = 0; i < mSlots.Length; i++) {
                    Vector3 slotPos = mSlots[i].transform.position;
                    Rect slotBounds = new Rect(slotPos.x, slotPos.y, size.x, size.y);
                    if (bounds.Overlaps(slotBounds) && c.SlotCheck(mSlots[i])) {
                        slots.Add(mSlots[i]);
                    }
                }

                if (slots.Count > 0) {
                    if (slots.Count == 1) {
                        return slots[0];
                    }

                    Vector2 distance = new Vector2(0.0f, 0.0f);
                    ItemSlot its = null;

                    // With several hits, distances are compared in screen pixels from the UI
                    // camera rather than in world units.
                    Vector3 vec = UICamera.mainCamera.WorldToScreenPoint(pos);
                    for (int i = 0; i < slots.Count; i++) {
                        Vector3 slotPos = UICamera.mainCamera.WorldToScreenPoint(slots[i].transform.position);
                        float xDist = slotPos.x - vec.x;
                        float yDist = slotPos.y - vec.y;

                        if (xDist < 0.0f) {
                            xDist = xDist * -1;
                        }
                        if (yDist < 0.0f) {
                            yDist = yDist * -1;
                        }
                        Vector2 dist = new Vector2(xDist, yDist);
                        // A slot replaces the current pick when it is nearer on either axis alone,
                        // so the result depends on slot order. With a current distance of (10,
                        // 50), a slot at (30, 20) still replaces it because 20 < 50.
                        if (its == null) {
                            its = slots[i];
                            distance = dist;
                        } else if (dist.x < distance.x || dist.y < distance.y) {
                            its = slots[i];
                            distance = dist;
                        }
                    }
                    return its;
                }
            }

            return null;
        }

        /// <summary>
        /// Hull slots here are those not flagged IsInternal, and EnableInternalSlots handles the
        /// rest. Neither method changes the widget alpha.
        /// </summary>
        public virtual void EnableHullSlots(bool enable) {
            for (int i = 0; i < mSlots.Length; i++) {
                if (!mSlots[i].IsInternal)
                    mSlots[i].EnableSlot(enable);
            }
        }

        public virtual void EnableInternalSlots(bool enable) {
            for (int i = 0; i < mSlots.Length; i++) {
                if (mSlots[i].IsInternal)
                    mSlots[i].EnableSlot(enable);
            }
        }

        public virtual void EnableSlots(bool enable) {
            for (int i = 0; i < mSlots.Length; i++) {
                mSlots[i].EnableSlot(enable);
            }

            // The widget is fetched again when EnableSlots runs before Start has set it. Without a
            // UIWidget, only the slots change.
            if (mWidget == null) {
                mWidget = this.GetComponent<UIWidget>();
                if (mWidget == null) {
                    return;
                }
            }

            if (enable) {
                mWidget.alpha = mActiveAlpha;
            } else {
                mWidget.alpha = mDisabledAlpha;
            }
        }

        /// <summary>
        /// Returns the first slot in array order whose IsInternal flag equals the argument, or null
        /// if there is none.
        /// </summary>
        ItemSlot FindLastValid(bool internalSlot) {
            for (int i = 0; i < mSlots.Length; i++) {
                if (mSlots[i].IsInternal == internalSlot)
                    return mSlots[i];
            }
            return null;
        }

        /// <summary>
        /// Picks the slot to fill next on the requested side. An empty slot beats an occupied one,
        /// and between slots of equal occupancy the lower CATEGORY_PRIORITY_ORDER value wins, with
        /// the earlier slot kept on ties. For example, an occupied Armor start (2) is replaced by
        /// an empty Special slot (4), which an empty Weapons slot (0) would then replace.
        /// </summary>
        public ItemSlot ReturnFirstAvailableSlot(bool internalOnly = false) {
            if (mSlots == null || mSlots.Length == 0) {
                log.Warn("No slots exist.");
                return null;
            }

            ItemSlot firstSlot = FindLastValid(internalOnly);
            if (firstSlot == null) {
                log.Warn("Could not find internal slot while it was resuested.");
                return null;
            }
            // The starting category is read from mSlots[0], and after each replacement firstGroup
            // follows the chosen slot. The loop starts at index 1, so mSlots[0] is never a
            // candidate itself.
            TBarHelper.CATEGORY_FILTERS firstGroup = TBarHelper.TabGroupFromSlotType(mSlots[0].mType);
            for (int i = 1; i < mSlots.Length; i++) {
                // The component's enabled flag is checked, so a disabled slot is skipped with a
                // warning. It can only be returned if it was the starting slot.
                if (!mSlots[i].enabled) {
                    log.Warn("A slot is disabled with this type: ", mSlots[i].Type);
                    continue;
                }

                if ((internalOnly && !mSlots[i].IsInternal) || (!internalOnly && mSlots[i].IsInternal)) {
                    continue;
                }

                if (!firstSlot.Occupied && mSlots[i].Occupied) {
                    continue;
                }

                var filter = TBarHelper.TabGroupFromSlotType(mSlots[i].mType);

                // An unknown current category is replaced outright, while an unknown candidate
                // category is ignored.
                if (!CATEGORY_PRIORITY_ORDER.ContainsKey(firstGroup)) {
                    log.Warn("Slot filter not found in priority dictionary: ", firstGroup);
                    firstSlot = mSlots[i];
                    firstGroup = filter;
                } else if (!CATEGORY_PRIORITY_ORDER.ContainsKey(filter)) {
                    log.Warn("Slot filter not found in priority dictionary: ", filter);
                } else if ((firstSlot.Occupied && !mSlots[i].Occupied) || CATEGORY_PRIORITY_ORDER[filter] < CATEGORY_PRIORITY_ORDER[firstGroup]) {
                    firstSlot = mSlots[i];
                    firstGroup = filter;
                }
            }

            return firstSlot;
        }

        /// <summary>
        /// Returns the first active, enabled, empty slot whose type is in slotTypes. If every match
        /// is occupied, it returns the last occupied match seen, and it returns null when nothing
        /// matches.
        /// </summary>
        public ItemSlot GetNextAvailableSlot(TBarHelper.SLOT_TYPE[] slotTypes) {
            ItemSlot emptyMatch = null;
            for (int i = 0; i < mSlots.Length; i++) {
                for (int j = 0; j < slotTypes.Length; j++) {
                    if (mSlots[i].Type == slotTypes[j] && mSlots[i].isActiveAndEnabled) {
                        if (mSlots[i].Occupied) {
                            emptyMatch = mSlots[i];
                        } else {
                            return mSlots[i];
                        }
                    }
                }
            }
            return emptyMatch;
        }
    }
}
