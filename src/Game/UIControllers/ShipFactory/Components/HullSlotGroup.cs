/*
 * Drives a ship hull slot group that shows either external hull slots or internal slots, one
 * layout at a time, and fills its HullSlot children with item widgets. Items come from the
 * equipment of an EditHullController while editing, or from the BaseShipController when shown as a
 * paperdoll. The group subscribes to the edit controller's equip, deny and token events to keep
 * slot contents and token marks in step. Per-layout slot counts are computed by CountSlots and
 * written into a context value. Start runs InitSlots, then CountSlots, then switches to the hull
 * layout without animation.
 */
using System;
using System.Text;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using Game.UIControllers.Common.TBar;
using Game.UIControllers.TBar.Components;
using Lib.Core.Utils;
using Lib.Engine.Audio;
using Lib.Engine.GameData;
using Game.Controllers.Base;
using Game.Controllers.Interfaces;

namespace Game.UIControllers.ShipFactory.Components
{
    /// <summary>
    /// Every entry of mSlots is treated as a HullSlot, since the as casts below are dereferenced
    /// directly.
    /// </summary>
    public class HullSlotGroup : DynamicSlotGroup
    {
        #region Types
        /// <summary>
        /// Parameterless callback type for the static deny event; the denied slot id is not passed
        /// on.
        /// </summary>
        public delegate void EquipDenied();
        /// <summary>
        /// Parameterless callback type raised when a layout has been switched directly.
        /// </summary>
        public delegate void AnimationFinished();
        #endregion

        #region Events
        /// <summary>
        /// Raised at the end of SetPaperDollsSlotsContent, whether or not any slot was filled.
        /// </summary>
        public event Action OnPaperdollSlotsLoadedComplete;
        /// <summary>
        /// Static, so one subscriber hears denials from every HullSlotGroup instance.
        /// </summary>
        public static event EquipDenied OnEquipItemDenied;
        /// <summary>
        /// Static; raised by DisableInternalSlots and DisableHullSlots, so each direct layout
        /// switch raises it once.
        /// </summary>
        public static event AnimationFinished OnGroupAnimationFinished;
        #endregion

        #region Public members
        //Serialized members
        [SerializeField]
        private UILabel mLabel = null;

        /// <summary>
        /// Only read through the LayoutImage getter in this class.
        /// </summary>
        [SerializeField]
        private UITexture mLayoutImage = null;

        /// <summary>
        /// Parent of the external slots; when null, switching to the hull layout never counts as a
        /// transition.
        /// </summary>
        [SerializeField]
        private UIWidget mHullLayout = null;

        /// <summary>
        /// Parent of the internal slots; when null, OnDisplayInternalSlots never counts as a
        /// transition and ContainsInternal is false.
        /// </summary>
        [SerializeField]
        private UIWidget mInternalLayout = null;

        /// <summary>
        /// Taken from the same GameObject in Awake; when null, layouts are switched directly by
        /// activating objects.
        /// </summary>
        private Animator mAnimator = null;
        /// <summary>
        /// Filled from Controller in Awake, OnControllerSet, Init and SetPaperDollsSlotsContent;
        /// when set, CountSlots writes to its context instead of resolving a path.
        /// </summary>
        private BaseShipController mShipController = null;
        /// <summary>
        /// Source of equipment, tokens and equip events while editing; most editing paths do
        /// nothing while it is null.
        /// </summary>
        private EditHullController mEditInstanceController = null;
        /// <summary>
        /// Set by CountSlots to the number of non-internal slots.
        /// </summary>
        private int mHullSlotsCount = 0;
        /// <summary>
        /// Set by CountSlots to the number of slots flagged IsInternal.
        /// </summary>
        private int mInternalSlotsCount = 0;
        /// <summary>
        /// True while the hull layout is the current mode; set before any animation runs and
        /// replayed into the animator by OnEnable.
        /// </summary>
        private bool mIsHullOn = false;
        /// <summary>
        /// Every item widget this group has created, kept so DisableColliders can reach them.
        /// </summary>
        private List<ItemSlotTypeByContext> mItems = new List<ItemSlotTypeByContext>();

        //Getters
        public int HullSlotSCount { get { return mHullSlotsCount; } }
        public int InternalSlotSCount { get { return mInternalSlotsCount; } }
        public bool IsAnimated() { return (mAnimator != null); }
        /// <summary>
        /// True only when an internal layout exists and its GameObject is itself active, regardless
        /// of its parents.
        /// </summary>
        public bool IsInternalActive() { return (mInternalLayout != null && mInternalLayout.gameObject.activeSelf); }
        public bool ContainsInternal() { return (mInternalLayout != null); }
        public BaseShipController ShipController { get { return mShipController; } }
        public UITexture LayoutImage { get { return mLayoutImage; } }

        public EditHullController EditInstanceController
        {
            get
            {
                return mEditInstanceController;
            }
            set
            {
                // Events are detached from the old controller before the field is replaced, so no
                // handler stays attached to a controller this group no longer uses.
                UnregisterEditHull();
                mEditInstanceController = value;
                RegisterEditHull();
                // Rebuilds the mass bar path and token marks for the new controller; a null
                // controller leaves the mass bar's path as it was.
                InitShipMass();
                // Token marks are refreshed right away, as the new controller's token list may
                // differ from the old one.
                OnTokensChanged();
            }
        }

        /// <summary>
        /// Removes the three handlers added by RegisterEditHull; does nothing while no controller
        /// is set.
        /// </summary>
        private void UnregisterEditHull()
        {
            if(mEditInstanceController != null)
            {
                mEditInstanceController.OnEquipDenied -= OnSlotEquipDenied;
                mEditInstanceController.OnNewComponentEquiped -= OnNewComponentEquiped;
                mEditInstanceController.OnTokensChanged -= OnTokensChanged;
            }
        }

        private void RegisterEditHull()
        {
            // Removing first means assigning the same controller twice still leaves each handler
            // attached once.
            UnregisterEditHull();
            if(mEditInstanceController != null)
            {
                mEditInstanceController.OnNewComponentEquiped += OnNewComponentEquiped;
                mEditInstanceController.OnEquipDenied += OnSlotEquipDenied;
                mEditInstanceController.OnTokensChanged += OnTokensChanged;
            }
        }

        public bool PaperDoll
        {
            get
            {
                return mPaperdoll;
            }
            set
            {
                mPaperdoll = value;
                // Only hides the mass bar (where the group has one) and label; setting the property
                // back to false does not show them again.
                if(mPaperdoll)
                {
                    if (mMassBar != null)
                    {
                        mMassBar.gameObject.SetActive(false);
                    }
                    mLabel.gameObject.SetActive(false);
                }
            }
        }
        #endregion

        #region Monobehaviour functions
        /// <summary>
        /// InitPlaceholders runs before the controller is read; the explicit cast throws if
        /// Controller is a non-ship controller and yields null when it is null.
        /// </summary>
        protected override void Awake()
        {
            InitPlaceholders();
            mShipController = (BaseShipController)Controller;
            mAnimator = GetComponent<Animator>();
            if (mAnimator != null)
            {
                // An animator starts on the external layout, shown immediately since the initial
                // value is 1, matching mIsHullOn being true.
                mAnimator.SetBool("ShowExternal", true);
                mAnimator.SetFloat("ShowExternalInitial", 1.0f);
                mIsHullOn = true;
            }
        }


        protected override void OnControllerSet()
        {
            base.OnControllerSet();
            // Uses as, so a controller of another type leaves mShipController null rather than
            // throwing.
            mShipController = Controller as BaseShipController;
        }

        protected override void Start()
        {
            // InitSlots has to run first because CountSlots walks mSlots.
            InitSlots();
            CountSlots();
            OnDisplayHullSlots(true);
        }

        /// <summary>
        /// Replays the last chosen mode into the animator when the object is enabled again, with
        /// the initial value set so the layout appears without a transition.
        /// </summary>
        protected virtual void OnEnable()
        {
            if (mAnimator != null)
            {
                mAnimator.SetBool("ShowExternal", mIsHullOn);
                mAnimator.SetFloat("ShowExternalInitial", mIsHullOn ? 1.0f : 0.0f);
            }
        }

        protected override void OnTaldevexDestroy()
        {
            base.OnTaldevexDestroy();
            // Detaches from the edit controller's events so it does not keep calling into this
            // destroyed group.
            UnregisterEditHull();
        }
        #endregion

        #region Equiping functions
        /// <summary>
        /// Reacts to an equip reported by the edit controller; the raw type value carries a
        /// two-character prefix before the type path.
        /// </summary>
        private void OnNewComponentEquiped(EquipedComponent comp)
        {
            string type = (string)comp.Component.CurrentContext.GetRawValue("type");
            // Both prefixed spellings of the empty component mean the slot is to be emptied rather
            // than filled.
            if (type == ">/objects.EmptyHullComponent" || type == ">!/objects.EmptyHullComponent")
            {
                GetSlotFromId(comp.SlotId).RemoveItemFromSlot();
            }
            else
            {
                // Substring(2) drops the prefix, e.g. ">/objects.X" becomes "objects.X";
                // SetSlotContent leaves an already occupied slot unchanged.
                SetSlotContent(mItemPrefab, mItemScroller, comp.SlotId, type.Substring(2));
            }

            // The newly equipped component may be a token, so marks are recomputed for all
            // equipment.
            OnTokensChanged();
        }
        #endregion

        #region HullSlotGroup functions
        public override void Init(ItemScrollerManager itS, int nextDepth)
        {
            // Covers Init being called before Awake has cached the ship controller.
            if (mShipController == null)
            {
                mShipController = (BaseShipController)Controller;
            }
            base.Init(itS, nextDepth);
        }

        /// <summary>
        /// Points the mass bar at the edit controller's context, e.g. a FullContextStr of "a.b"
        /// gives the path "/a.b"; with no mass bar or controller nothing changes.
        /// </summary>
        private void InitShipMass()
        {
            if (mMassBar != null && mEditInstanceController != null)
            {
                StringBuilder sb = StringUtil.EmptyStringBuilder;
                sb.Append("/");
                sb.Append(mEditInstanceController.FullContextStr);
                mMassBar.Path = sb.ToString();
            }
        }
        private string mPaperDollPath = string.Empty;
        /// <summary>
        /// Counts are only redone when slots already exist; otherwise the CountSlots call in Start
        /// picks up the new path.
        /// </summary>
        public void SetPaperDollPath(string paperDollPath)
        {
            mPaperDollPath = paperDollPath;
            if (mSlots != null)
            {
                CountSlots();
            }
        }

        /// <summary>
        /// Forwards a denial to the static event; the slot id is not used.
        /// </summary>
        private void OnSlotEquipDenied(string id)
        {
            if (OnEquipItemDenied != null)
            {
                OnEquipItemDenied();
            }
        }

        /// <summary>
        /// Switches to the hull layout and returns true only when that is a real change, i.e. a
        /// hull layout exists and internal mode was current.
        /// </summary>
        public bool OnDisplayHullSlots(bool noAnimation = false)
        {
            // Read before mIsHullOn is overwritten, since it compares against the previous mode.
            bool shouldAnimate = (mHullLayout != null && !mIsHullOn); //Entering mode
            mIsHullOn = true;

            // With an animator the switch is left to the animation, with a sound; calling again
            // while already on hull returns false and does nothing.
            if (mAnimator != null && !noAnimation && shouldAnimate)
            {
                mAnimator.SetBool("ShowExternal", mIsHullOn);
                AudioEngine.Inst.Play(AudioEngine.Inst.GetSoundFromBankName("uicraftlayer"));
            }

            // Layouts are switched directly when asked for no animation or when there is no
            // animator to do it; an animator is then set to that layout, as OnEnable sets it, with
            // no sound.
            if (noAnimation || (mAnimator == null && shouldAnimate))
            {
                if (mAnimator != null)
                {
                    mAnimator.SetBool("ShowExternal", mIsHullOn);
                    mAnimator.SetFloat("ShowExternalInitial", 1.0f);
                }
                EnableHullSlots();
                DisableInternalSlots();
            }

            return shouldAnimate;
        }

        /// <summary>
        /// Mirror of OnDisplayHullSlots for the internal layout; returns true only when an internal
        /// layout exists and hull mode was current.
        /// </summary>
        public bool OnDisplayInternalSlots(bool noAnimation = false)
        {
            // Read before mIsHullOn is cleared, since it compares against the previous mode.
            bool shouldAnimate = (mInternalLayout != null && mIsHullOn); //Leaving mode
            mIsHullOn = false;

            if (mAnimator != null && !noAnimation && shouldAnimate)
            {
                mAnimator.SetBool("ShowExternal", mIsHullOn);
                AudioEngine.Inst.Play(AudioEngine.Inst.GetSoundFromBankName("uicraftlayer"));
            }
            // Same direct-switch rule as in OnDisplayHullSlots, with the initial value 0 so the
            // internal layout is shown at once.
            if (noAnimation || (mAnimator == null && shouldAnimate))
            {
                if (mAnimator != null)
                {
                    mAnimator.SetBool("ShowExternal", mIsHullOn);
                    mAnimator.SetFloat("ShowExternalInitial", 0.0f);
                }
                EnableInternalSlots();
                DisableHullSlots();
            }

            return shouldAnimate;
        }

        /// <summary>
        /// Shows the internal layout object, if any, then enables the internal slots through the
        /// inherited overload.
        /// </summary>
        private void EnableInternalSlots()
        {
            if (mInternalLayout != null)
            {
                mInternalLayout.gameObject.SetActive(true);
            }
            EnableInternalSlots(true);
        }

        private void EnableHullSlots()
        {
            if (mHullLayout != null)
            {
                mHullLayout.gameObject.SetActive(true);
            }
            EnableHullSlots(true);
        }

        /// <summary>
        /// Hides the internal layout and its slots, then reports the finished switch through the
        /// static event.
        /// </summary>
        private void DisableInternalSlots()
        {
            if (mInternalLayout != null)
            {
                mInternalLayout.gameObject.SetActive(false);
            }
            EnableInternalSlots(false);

            if (OnGroupAnimationFinished != null)
            {
                OnGroupAnimationFinished();
            }
        }

        /// <summary>
        /// Hides the hull layout and its slots, then reports the finished switch through the static
        /// event.
        /// </summary>
        private void DisableHullSlots()
        { 
            { 
                if (mHullLayout != null)
                {
                    mHullLayout.gameObject.SetActive(false);
                }
                EnableHullSlots(false);

                if (OnGroupAnimationFinished != null)
                {
                    OnGroupAnimationFinished();
                }
            }
        }

        /// <summary>
        /// True when the active layout has at least one slot, e.g. an active hull layout with zero
        /// hull slots and an inactive internal layout gives false.
        /// </summary>
        public bool HasActiveSlots()
        {
            return ((mHullLayout != null && mHullLayout.gameObject.activeSelf && mHullSlotsCount != 0) || (mInternalLayout != null && mInternalLayout.gameObject.activeSelf && mInternalSlotsCount != 0)); 
        }

        /// <summary>
        /// Counts internal and external slots, then stores the internal count under
        /// "intenalSlotsCount" in a context.
        /// </summary>
        private void CountSlots()
        {
            mHullSlotsCount = 0;
            mInternalSlotsCount = 0;

            for (int i = 0; i < mSlots.Length; ++i)
            {
                HullSlot slot = mSlots[i] as HullSlot;
                if (slot.IsInternal)
                    ++mInternalSlotsCount;
                else
                    ++mHullSlotsCount;

            }

            if (mShipController != null)
            {
                // With a ship controller the count goes into its "type" subcontext.
                Context typeCtx = mShipController.CurrentContext.Get("type");
                typeCtx["intenalSlotsCount"] = mInternalSlotsCount;
            }
            else
            {
                // Without one, a paperdoll path may redirect the target: for a context path "a"
                // and paperdoll path "p", the string at "a.p", say "h", selects "objects.h".
                string path = mContextPath.FullContextPath;
                if (!string.IsNullOrEmpty(mPaperDollPath))
                {
                    var inPath = Context.Root.GetValueOrElse(path + '.' + mPaperDollPath, string.Empty);
                    if (!string.IsNullOrEmpty(inPath))
                    {
                        path = "objects." + inPath;
                    }
                }

                Context c = Context.Root.Exists(path) as Context;
                // If the redirected context does not exist, the group's own context path is tried
                // instead; with no context found the count is not stored.
                if (c == null && path != mContextPath.FullContextPath)
                {
                    c = Context.Root.Exists(mContextPath.FullContextPath) as Context;
                }
                if (c != null)
                {
                    c["intenalSlotsCount"] = mInternalSlotsCount;
                }
            }
        }

        /// <summary>
        /// Fills slots from the edit controller's equipment, then shows the hull layout without
        /// animation even when no controller is set.
        /// </summary>
        public override void SetSlotsContent(GameObject itemPrefab, ItemScrollerManager manager)
        {
            if (mEditInstanceController != null)
            {
                if (mPlaceholder == null && mSlots.Length < 1)//in editor placeholder is null but mslot is initalized
                {
                    mSlots = GetComponentsInChildren<ItemSlot>();
                    foreach (ItemSlot slot in mSlots)
                    {
                        slot.AssignedSlotGroup = this;
                    }
                }
                // Counts are refreshed here because mSlots may have just been rebuilt from the
                // children.
                CountSlots();

                foreach (EquipedComponent comp in mEditInstanceController.Equipment)
                {
                    Context type = comp.Component.CurrentContext.Get("type");
                    string typeStr;
                    type.TryGetValue("type", out typeStr);
                    // The "type" subcontext's own "type" entry is compared without a prefix,
                    // unlike the raw value in OnNewComponentEquiped.
                    if (!string.IsNullOrEmpty(typeStr) && typeStr != "EmptyHullComponent")
                    {
                        for (int i = 0; i < mSlots.Length; ++i)
                        {
                            HullSlot slot = mSlots[i] as HullSlot;

                            // Only an empty slot with the same id is filled, so calling this again
                            // does not stack duplicate items.
                            if (slot.SlotId == comp.SlotId && slot.Occupied == null)
                            {
                                GameObject go = NGUITools.AddChild(slot.gameObject, itemPrefab);
                                ItemSlotTypeByContext item = go.GetComponent<ItemSlotTypeByContext>();
                                if (item != null)
                                {
                                    mItems.Add(item);
                                    // Drops the two-character prefix of the raw type value to get
                                    // the type path passed to the item.
                                    string itemType = (comp.Component.CurrentContext.GetRawValue("type") as string).Substring(2);
                                    item.Init(itemType, manager, slot);
                                    // The item is placed at the slot widget's depth, or at the
                                    // group's next free depth when the slot has no widget.
                                    UIWidget widget = slot.GetComponent<UIWidget>();
                                    if (widget != null)
                                    {
                                        NGUITools.AdjustDepth(go, widget.depth);
                                    }
                                    else
                                    {
                                        NGUITools.AdjustDepth(go, NGUITools.CalculateNextDepth(gameObject));
                                    }
                                    // Alert icons start hidden on every item created here.
                                    NGUITools.SetActive(item.AlertIcon.gameObject, false);
                                    slot.Occupied = item;
                                }
                            }
                        }
                    }
                }
                OnTokensChanged();
            }
            OnDisplayHullSlots(true);
        }

        /// <summary>
        /// Linear search returning the first HullSlot with that id, or null when none matches.
        /// </summary>
        private HullSlot GetSlotFromId(string slot)
        {
            for(int it = 0; it < mSlots.Length; it++)
            {
                if ((mSlots[it] as HullSlot).SlotId == slot)
                {
                    return mSlots[it] as HullSlot; 
                }
            }

            return null;
        }

        /// <summary>
        /// Clears only the slot's Occupied reference; this method creates or destroys no object.
        /// </summary>
        public void ClearSlot(string slot)
        {
            HullSlot hullslot = GetSlotById(slot);
            hullslot.Occupied = null;

        }

        /// <summary>
        /// Places one item in the slot with the given id; nothing happens without an edit
        /// controller, for an unknown id or for an occupied slot.
        /// </summary>
        public override void SetSlotContent(GameObject itemPrefab, ItemScrollerManager manager, string slot, string item)
        {
            if(mEditInstanceController != null)
            { 
                // Rebuilds the slot list from the children when it is empty, linking each slot to
                // this group.
                if(mSlots.Length < 1)//in editor placeholder is null but mslot is initalized
                {
                    mSlots = GetComponentsInChildren<ItemSlot>();
                    foreach(ItemSlot itSlot in mSlots)
                    {
                        itSlot.AssignedSlotGroup = this;
                    }
                }
                HullSlot hullSlot = GetSlotFromId(slot);
                if(hullSlot != null && hullSlot.Occupied == null)
                {
                    GameObject go = NGUITools.AddChild(hullSlot.gameObject, itemPrefab);
                    ItemSlotTypeByContext itemInst = go.GetComponent<ItemSlotTypeByContext>();
                    if (itemInst != null)
                    {
                        mItems.Add(itemInst);
                        itemInst.Init(item, manager, hullSlot);
                        UIWidget widget = hullSlot.GetComponent<UIWidget>();
                        if (widget != null)
                        {
                            NGUITools.AdjustDepth(go, widget.depth);
                        }
                        else
                        {
                            NGUITools.AdjustDepth(go, NGUITools.CalculateNextDepth(gameObject));
                        }
                        NGUITools.SetActive(itemInst.AlertIcon.gameObject, false);
                        hullSlot.Occupied = itemInst;
                    }
                }
            }
        }

        /// <summary>
        /// In paperdoll mode each slot is toggled directly instead of going through the inherited
        /// behaviour.
        /// </summary>
        public override void EnableSlots(bool enable)
        {
            if(!mPaperdoll)
            {
                base.EnableSlots(enable);
            }
            else
            {
                for(int i = 0; i < mSlots.Length; ++i)
                {
                    mSlots[i].EnableSlot(enable);
                }
            }
        }

        /// <summary>
        /// Empty slots are set up before the controller is assigned, and content is filled only
        /// after both.
        /// </summary>
        public void InitPaperDollSlots(BaseShipController b, GameObject itemprefab)
        {
            InitPaperDollWithEmptySlots();
            Controller = b;
            SetPaperDollsSlotsContent(itemprefab);
        }

        /// <summary>
        /// Fills slots from the ship controller's equipment for a read-only paperdoll view.
        /// </summary>
        public void SetPaperDollsSlotsContent(GameObject itemPrefab)
        {
            if(mShipController == null)
            {
                mShipController = (BaseShipController)Controller;
            }

            if(mSlots == null || mSlots.Length == 0)
            {
                InitSlots();
            }
            // Items are placed only once the group is initialised and has a ship controller; the
            // completion event is raised either way.
            if(mShipController != null && Initialised)
            {
                if (mPlaceholder == null && mSlots.Length < 1)//in editor placeholder is null but mslot is initalized
                {
                    // The true argument includes inactive children, so slots of a hidden layout
                    // are found too.
                    mSlots = GetComponentsInChildren<ItemSlot>(true);
                    foreach (ItemSlot itSlot in mSlots)
                    {
                        itSlot.AssignedSlotGroup = this;
                    }
                }
                CountSlots();
                foreach (EquipedComponent comp in mShipController.Equipment)
                {
                    Context type = comp.Component.CurrentContext.Get("type");
                    string typeStr;
                    if (type.TryGetValue("type", out typeStr) && !string.IsNullOrEmpty(typeStr) && typeStr != "EmptyHullComponent")
                    {
                        for (int i = 0; i < mSlots.Length; ++i)
                        {
                            HullSlot slot = mSlots[i] as HullSlot;

                            if (slot.SlotId == comp.SlotId && slot.Occupied == null)
                            {
                                GameObject go = NGUITools.AddChild(slot.gameObject, itemPrefab);
                                ItemSlotTypeByContext item = go.GetComponent<ItemSlotTypeByContext>();
                                if (item != null)
                                {
                                    mItems.Add(item);
                                    string itemType = (comp.Component.CurrentContext.GetRawValue("type") as string).Substring(2);
                                    // No scroller manager is passed, so paperdoll items are not
                                    // tied to one.
                                    item.Init(itemType, null, slot);
                                    // Depth comes from the whole group, inactive children
                                    // included, rather than from the slot widget as in
                                    // SetSlotsContent.
                                    NGUITools.AdjustDepth(go, NGUITools.CalculateNextDepthIncludeInactive(gameObject));

                                    NGUITools.SetActive(item.AlertIcon.gameObject, false);
                                    slot.Occupied = item;
                                }
                            }
                        }
                    }
                }
            }
            if(OnPaperdollSlotsLoadedComplete != null)
            {
                OnPaperdollSlotsLoadedComplete();
            }
          }

        /// <summary>
        /// Turns off colliders on every slot and every item this group created, so none of them
        /// receives input.
        /// </summary>
        public void DisableColliders()
        {
            for (int i = 0; i < mSlots.Length; ++i)
            {
                mSlots[i].DisableCollider();
            }
            for (int i = 0; i < mItems.Count; ++i)
            {
                mItems[i].DisableCollider();
            }
        }

        /// <summary>
        /// Marks each equipped item as a token when its component Id appears in the controller's
        /// EquipmentTokens; empty components are skipped.
        /// </summary>
        private void OnTokensChanged()
        {
            if(mEditInstanceController != null)
            {
                string[] tokens = mEditInstanceController.EquipmentTokens;
                foreach(EquipedComponent comp in mEditInstanceController.Equipment)
                {
                    bool isToken = false;
                    Context type = comp.Component.CurrentContext.Get("type");
                    string typeStr;
                    if (type.TryGetValue("type", out typeStr) && !string.IsNullOrEmpty(typeStr) && typeStr != "EmptyHullComponent")
                    {
                        isToken = tokens.Contains(comp.Component.Id);
                        HullSlot slot = GetSlotById(comp.SlotId);
                        if(slot != null)
                        {
                            ItemSlotTypeByContext item = slot.Occupied as ItemSlotTypeByContext;
                            if (item != null)
                            {
                                item.IsToken(isToken);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Lists the unprefixed type names of the non-empty equipment; returns null, not an empty
        /// list, when no edit controller is set.
        /// </summary>
        public override List<string> GetStartingItems()
        {
            if(mEditInstanceController != null)
            {
                List<string> items = new List<string>();
                foreach(EquipedComponent comp in mEditInstanceController.Equipment)
                {
                    Context type = comp.Component.CurrentContext.Get("type");
                    string typeStr;
                    if (type.TryGetValue("type", out typeStr) && !string.IsNullOrEmpty(typeStr) && typeStr != "EmptyHullComponent")
                    {
                        items.Add(typeStr);
                    }
                }
                return items;
            }
            return null;
        }
        #endregion
    }
}
