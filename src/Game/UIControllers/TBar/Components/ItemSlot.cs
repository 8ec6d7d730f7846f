/*
 * Runs one equip slot on a bar. The slot holds at most one Item, and assigning Occupied drives the
 * button state, the rarity tint and the boost highlight. Weapon slots and SP slots share lists on
 * their SlotGroup. Equipping adds the item's boost category and weapon type to those lists,
 * unequipping removes them, and each change raises the static OnItemBoostChange. Every slot
 * subscribed in Awake then rechecks whether its own item is boosted by an item of the other kind.
 * PlaceItemInSlot reparents an Item under the slot, and the static and instance events report
 * occupancy changes and clicks to listeners.
 */
using System.Collections.Generic;
using UnityEngine;
using System;
using Lib.Core.Components;
using Lib.Core.Logging;
using Lib.Core.Math;
using Lib.Core.Utils;
using Lib.Engine.GameData;
using Game.UIControllers.Common;
using Game.UIControllers.TBar.Components;
using Game.UIControllers.Common.MultiStateButton;
using Game.Controllers.Base;

namespace Game.UIControllers.TBar.Components
{
    public class ItemSlot : TaldevexBehaviour
    {
        public delegate void ItemAddedToSlot(ItemSlot slot);

        public delegate void ItemSlotClicked(ItemSlot slot);

        /// <summary>
        /// Colour string handed to Color32Utils.ToColor32 for boost categories containing
        /// "strikers" or "drones".
        /// </summary>
        private const string M_GENERIC_COLOUR = "0xFFFFFFF";

        /// <summary>
        /// Optional; shown only when the occupying item's context gives a rarity colour other than
        /// the "#FFFFFF" fallback, otherwise hidden.
        /// </summary>
        [SerializeField]
        private UISprite mRaritySprite;
        
        /// <summary>
        /// Optional; EnableBoostSprite keeps it visible exactly when the boost sprite is off, so
        /// the two swap.
        /// </summary>
        [SerializeField]
        private UISprite mOutlineSprite;
        
        /// <summary>
        /// Optional; its TweenAlpha is looked up once and cached in mBoostTween the first time
        /// EnableBoostSprite runs.
        /// </summary>
        [SerializeField]
        private UISprite mBoostSprite;
        
        [SerializeField]
        public bool mSlotInternal;

        /// <summary>
        /// Chooses the boost path: SP slots compare against equipped weapons, HI and AM slots take
        /// no part, and every other type counts as a weapon slot.
        /// </summary>
        public TBarHelper.SLOT_TYPE mType;
        /// <summary>
        /// Played forward by startHovering and reversed by stopHovering, both only while the
        /// component is enabled.
        /// </summary>
        public TweenScale mTween;

        /// <summary>
        /// Raised for this slot only, after every assignment to Occupied, including assignment of
        /// null.
        /// </summary>
        public event ItemAddedToSlot OnItemSlotOccupied;

        /// <summary>
        /// Static counterpart raised right after OnItemSlotOccupied, so one listener can watch
        /// every slot.
        /// </summary>
        public static event ItemAddedToSlot OnItemSlotChanged;

        public static event ItemSlotClicked OnItemSlotClicked;

        public delegate void ItemBoostChange();
        /// <summary>
        /// Static, so a weapon or SP change in any slot reaches every subscribed slot, each of
        /// which re-evaluates its own highlight.
        /// </summary>
        public static event ItemBoostChange OnItemBoostChange;

        protected MultiStateButton mMultiStateButton;

        private static Lib.Core.Logging.Logger log = Lib.Core.Logging.Log.GetLoggerForClass(typeof(ItemSlot));

        /// <summary>
        /// When null, BoostChange hides the boost sprite and leaves all shared category lists
        /// untouched.
        /// </summary>
        private SlotGroup mAssignedSlotGroup;
        private Item mOccupied;
        private Context mCurrentItemContext;
        private TweenAlpha mBoostTween;

        private bool mCanClick = true;

        public bool IsInternal
        {
            get { return mSlotInternal; }
        }

        public bool CanClick
        {
            // Disabling the component through EnableSlot blocks clicks even while mCanClick is
            // true.
            get { return this.enabled && mCanClick; }
            set { mCanClick = value; }
        }

        public SlotGroup AssignedSlotGroup
        {
            get
            {
                return mAssignedSlotGroup;
            }

            set
            {
                mAssignedSlotGroup = value;
            }
        }

        public TBarHelper.SLOT_TYPE Type
        {
            get { return mType; }
        }

        public Item Occupied
        {
            get
            {
                return mOccupied;
            }
            
            set
            {
                // The outgoing item's category and type are taken out of the group lists first;
                // assigning the same item again removes them and then adds them back.
                if (mOccupied != null)
                {
                    Context itemContext = Context.Root.Get(mOccupied.mContextPath.FullContextPath);
                    // A missing key yields a non-empty fallback string, so BoostChange still runs
                    // and stores that fallback in the lists.
                    string boostCategory = itemContext.GetValueOrElse("boostCategory", "NoBoostCategory");
                    string weaponType = itemContext.GetValueOrElse("weaponType", "NoWeaponType");
                    BoostChange(boostCategory, weaponType, false);
                }
                
                mOccupied = value;
                
                if (mOccupied != null)
                {
                    Context itemContext = Context.Root.Get(mOccupied.mContextPath.FullContextPath);
                    string boostCategory = itemContext.GetValueOrElse("boostCategory", "NoBoostCategory");
                    string weaponType = itemContext.GetValueOrElse("weaponType", "NoWeaponType");
                    mOccupied.SetAsEquipped(true);

                    // The "equipped" state is set only if the button defines it, while the
                    // "normal" state below is set without a check; mMultiStateButton comes from
                    // Awake, so this setter relies on Awake having run.
                    if (mMultiStateButton.HasState("equipped"))
                    {
                        mMultiStateButton.SetState("equipped");
                    }

                    if (mRaritySprite != null)
                    {
                        var colorString = itemContext.GetValueOrElse("rarityType.color", "#FFFFFF");
                        // Converts "#RRGGBB" to the "0x" form Color32Utils expects, so "#3366CC"
                        // becomes "0x3366CC".
                        if (colorString != "#FFFFFF")
                        {
                            NGUITools.SetActive(mRaritySprite.gameObject, true); 
                            mRaritySprite.color = (Color)Color32Utils.ToColor32(StringUtil.EmptyStringBuilder
                                                                                          .Append("0x")
                                                                                          .Append(colorString.Replace("#", string.Empty))
                                                                                          .ToString());
                        }
                        else
                        {
                            NGUITools.SetActive(mRaritySprite.gameObject, false); 
                        }
                    }
                    
                    // Runs after the rarity update, and its highlight check happens before this
                    // item's own category is added to the lists.
                    BoostChange(boostCategory, weaponType, true);
                }
                else
                {
                    // An empty slot always drops back to the normal state with the boost sprite
                    // off and the outline on.
                    mMultiStateButton.SetState("normal");
                    EnableBoostSprite(false);
                }

                if (OnItemSlotOccupied != null)
                {
                    OnItemSlotOccupied(this);
                }

                if (OnItemSlotChanged != null)
                {
                    OnItemSlotChanged(this);
                }
            }
        }

        public virtual bool Selected
        {
            // Base slots are never selected and ignore writes; subclasses override both accessors.
            get { return false; }
            set { }
        }

        protected virtual void Awake()
        {
            // Removing before adding keeps the handler from being subscribed twice if Awake runs
            // again on the same instance.
            OnItemBoostChange -= HandleOnItemBoostChanged;
            OnItemBoostChange += HandleOnItemBoostChanged;
            mMultiStateButton = GetComponentInChildren<MultiStateButton>();
            EnableBoostSprite(false);
        }

        protected override void OnTaldevexDestroy()
        {
            // The event is static, so without this the destroyed slot would stay subscribed and
            // keep receiving boost changes.
            OnItemBoostChange -= HandleOnItemBoostChanged;
            base.OnTaldevexDestroy();
        }

        public virtual void OnClick()
        {
            if(CanClick && OnItemSlotClicked != null)
                OnItemSlotClicked(this);
        }

        public void PlaceItemInSlot(Item item)
        {
            // The item is snapped to the slot's origin at unit scale, then its NGUI depth follows
            // the slot widget's depth, or the next free depth when the slot has no widget.
            item.transform.parent = transform;
            item.transform.localPosition = new Vector3(0, 0, 0);
            item.transform.localScale = Vector3.one;
            UIWidget widget = GetComponent<UIWidget>();

            if (widget != null)
            {
                NGUITools.AdjustDepth(item.gameObject, widget.depth);
            }
            else
            {
                NGUITools.AdjustDepth(item.gameObject, NGUITools.CalculateNextDepth(gameObject));
            }

            // Taking the item out of its manager's list stops later list refreshes and
            // RemoveAllItems from touching it.
            item.Manager.RemoveItemFromItemList(item);

            // CurrentCollision is set to this slot before DropItemOnSlot is called, and only then
            // is Slot recorded.
            item.CurrentCollision = this;
            item.DropItemOnSlot();
            item.Slot = this;
            // Tells NGUI the item's parent changed so its widgets rebind to the new hierarchy.
            NGUITools.MarkParentAsChanged(item.gameObject);
        }

        public void RemoveItemFromSlot()
        {
            if (Occupied != null)
            {
                // Removal is handed to the item itself; an empty slot does nothing.
                Occupied.RemoveItemFromSlot();
            }
        }

        public void startHovering()
        {
            if (enabled)
            {
                mTween.PlayForward();
            }
        }

        public void stopHovering()
        {
            if (enabled)
            {
                mTween.PlayReverse();
            }
        }

        public void EnableSlot(bool e)
        {
            // Disabling also stops hover tweens and makes CanClick false.
            enabled = e;
        }

        public void DisableCollider()
        {
            // Expects a BoxCollider on the same GameObject.
            gameObject.GetComponent<BoxCollider>().enabled = false;
        }
        
        /// <summary>
        /// Turns the boost highlight on or off and swaps the outline to match. A colour is chosen
        /// only when a category is passed, so calls without one keep the last colour; the alpha
        /// tween restarts on every call.
        /// </summary>
        private void EnableBoostSprite (bool enabled, string boostCategory = null)
        {
            if (mOutlineSprite != null)
            {
                NGUITools.SetActive(mOutlineSprite.gameObject, !enabled);                
            }
            
            if (mBoostSprite != null)
            {
                if(!string.IsNullOrEmpty(boostCategory))
                {
                    // Check to see if the boost category contains "strikers" as a sub-string.
                    // If not, we can assume it should be a drone/pet boost. 
                    if (boostCategory.Contains("strikers"))
                    {
                        mBoostSprite.color = (Color)Color32Utils.ToColor32(M_GENERIC_COLOUR);
                    }
                    else if(boostCategory.Contains("drones"))
                    {
                        mBoostSprite.color = (Color)Color32Utils.ToColor32(M_GENERIC_COLOUR);
                    }
                    else
                    {
                        // Select the relevant colour from the boost category list from it's correspondant damage type list
                        var dTypes = Context.Root.Exists("damageTypes") as ContextMap;
        
                        // No entry ends the loop early, so when several dataName values occur in
                        // the category the last matching entry's colour wins; for example
                        // "boost_fire" takes the colour of an entry whose dataName is "fire".
                        if(dTypes != null)
                        {
                            foreach (var key in dTypes.Keys)
                            {                        
                                var damageType = dTypes.Get(key);
        
                                var dataName = damageType.GetValueOrElse("dataName", string.Empty);
                                var damageTypeColour = damageType.GetValueOrElse("damageTypeColour", "0x000000");
        
                                if (boostCategory.Contains(dataName))
                                {
                                    mBoostSprite.color = (Color)Color32Utils.ToColor32(damageTypeColour);
                                }
                            }
                        }
                    }
                    
                }
                
                // Reset the tween
                if (mBoostTween == null)
                {
                    mBoostTween = mBoostSprite.GetComponent<TweenAlpha>();
                }
                
                // PlayForward followed by ResetToBeginning restarts the fade from its first frame
                // on each call.
                mBoostTween.PlayForward();
                mBoostTween.ResetToBeginning();
                    
                // Flip the sprite boost on
                NGUITools.SetActive(mBoostSprite.gameObject, enabled);
            }
        }
        
        /// <summary>
        /// Keeps the group lists in step with this slot's item and raises OnItemBoostChange. Weapon
        /// slots add or remove both a category and a type; SP slots add or remove only a category;
        /// HI and AM slots do nothing. A null group or an empty category only hides the highlight.
        /// </summary>
        private void BoostChange(string boostCategory, string weaponType, bool equip)
        {
            if (AssignedSlotGroup == null || string.IsNullOrEmpty(boostCategory))
            {
                EnableBoostSprite(false);
                return;
            }
            
            if (IsWeaponSlot())
            {
                if (equip)
                {
                    // A weapon lights up when an SP slot in the group has already equipped a
                    // matching boost.
                    EnableBoostSprite(EquippedBoostCategoriesContainsBoostCategory(boostCategory, weaponType), boostCategory);

                    // Category and type are always added and removed together, keeping both lists
                    // the same length, which EquippedWeaponCategoriesContainsBoostCategory checks
                    // for.
                    AssignedSlotGroup.EquippedWeaponCategories.Add(boostCategory);
                    AssignedSlotGroup.EquippedWeaponTypes.Add(weaponType);
                }
                else
                {
                    AssignedSlotGroup.EquippedWeaponCategories.Remove(boostCategory);
                    AssignedSlotGroup.EquippedWeaponTypes.Remove(weaponType);
                }

                // Raised on both equip and unequip, so highlights elsewhere turn off when their
                // partner leaves.
                if (OnItemBoostChange != null)
                {
                    OnItemBoostChange();
                }
            }
            
            else if (Type == TBarHelper.SLOT_TYPE.SP)
            {
                if (equip)
                {
                    // An SP boost lights up when a matching weapon is already equipped in the
                    // group.
                    EnableBoostSprite(EquippedWeaponCategoriesContainsBoostCategory(boostCategory), boostCategory);
                    AssignedSlotGroup.EquippedBoostCategories.Add(boostCategory);
                }
                else
                {
                    AssignedSlotGroup.EquippedBoostCategories.Remove(boostCategory);
                }
                
                if (OnItemBoostChange != null)                
                {
                    OnItemBoostChange();
                }
            }
        }

        /// <summary>
        /// Re-evaluates this slot's highlight after any slot's boost change, using the same checks
        /// as BoostChange but without changing any list; empty slots and HI or AM slots are left
        /// alone.
        /// </summary>
        private void HandleOnItemBoostChanged()
        {
            if (mOccupied != null)
            {
                Context itemContext = Context.Root.Get(mOccupied.mContextPath.FullContextPath);
                string boostCategory = itemContext.GetValueOrElse("boostCategory", "NoBoostCategory");
                string weaponType = itemContext.GetValueOrElse("weaponType", "NoWeaponType");
                if (Type == TBarHelper.SLOT_TYPE.SP)
                {
                    EnableBoostSprite(EquippedWeaponCategoriesContainsBoostCategory(boostCategory), boostCategory);
                }
                else if (IsWeaponSlot())
                {
                    EnableBoostSprite(EquippedBoostCategoriesContainsBoostCategory(boostCategory, weaponType), boostCategory);                    
                }
            }
        }

        /// <summary>
        /// True if any equipped SP boost category equals the weapon's category or contains its
        /// weapon type; for example weapon type "laser" matches the boost "laser_dmg".
        /// </summary>
        private bool EquippedBoostCategoriesContainsBoostCategory(string boostCategory, string weaponType)
        {
            for (int i = 0; i < AssignedSlotGroup.EquippedBoostCategories.Count; i++)
            {
                if (AssignedSlotGroup.EquippedBoostCategories[i] == boostCategory || AssignedSlotGroup.EquippedBoostCategories[i].Contains(weaponType))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// True if any equipped weapon category equals the boost category, or the boost category
        /// contains any equipped weapon type; for example "laser_dmg" matches an equipped weapon of
        /// type "laser". Entries are paired by index, hence the length check.
        /// </summary>
        private bool EquippedWeaponCategoriesContainsBoostCategory(string boostCategory)
        {
            if (AssignedSlotGroup.EquippedWeaponCategories.Count != AssignedSlotGroup.EquippedWeaponTypes.Count)
            {
                log.Error("Weapon Boost Category and Weapon Type lists do not contain the same number of elements. Something has gone wrong.");
                log.Remote("ERROR.ItemSlot.EquippedWeaponCategoriesContainsBoostCategory", "Weapon Boost Category and Weapon Type lists do not contain the same number of elements. Something has gone wrong.");
                return false;
            }
            for (int i = 0; i < AssignedSlotGroup.EquippedWeaponCategories.Count; i++)
            {
                if (AssignedSlotGroup.EquippedWeaponCategories[i] == boostCategory || boostCategory.Contains(AssignedSlotGroup.EquippedWeaponTypes[i]))
                {
                    return true;
                }
            }
            return false;
        }

        private bool IsWeaponSlot()
        {
            // Every slot type other than SP, HI and AM is treated as a weapon slot.
            return Type != TBarHelper.SLOT_TYPE.SP && Type != TBarHelper.SLOT_TYPE.HI && Type != TBarHelper.SLOT_TYPE.AM;
        }
    }
}
