/*
 * Shows a module's equipped components as items in the hull slots of one slot-group layout, and
 * keeps those items in step with an edit session. Init caches the group's ModuleController, and
 * SetSlotsContent fills the slots from that module's equipment. Assigning EditInstanceController
 * subscribes the group to that controller's equip, denial and token events. Equips that arrive
 * later go through OnNewComponentEquiped into SetSlotContent, which fills a slot only while it is
 * unoccupied, and OnTokensChanged re-marks items as tokens. Denials are forwarded to the static
 * OnEquipItemDenied event, so every subscriber hears the denials of every group.
 */
using Game.Controllers;
using Game.Controllers.Base;
using Game.Controllers.Interfaces;
using Game.Entity;
using Game.UIControllers.Common.TBar;
using Game.UIControllers.TBar.Components;
using Game.Utils;
using Lib.Core.Data;
using Lib.Core.Utils;
using Lib.Engine.GameData;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Game.UIControllers.ShipFactory.Components;
using UnityEngine;

namespace Game.UIControllers.ManageModuleDialog.Components
{
	public class ModuleSlotGroup : DynamicSlotGroup
	{
		public delegate void EquipDenied();

		/// <summary>
		/// The event is static and shared by all instances, so subscribers can't tell which group
		/// raised it.
		/// </summary>
		public static event ModuleSlotGroup.EquipDenied OnEquipItemDenied;

		private ModuleController mModuleController;
		/// <summary>
		/// This is the edit session whose events the group listens to. It is null until assigned,
		/// and while it is null SetSlotContent and OnTokensChanged do nothing and GetStartingItems
		/// returns null.
		/// </summary>
		private EditModuleController mEditInstanceController;
		
		public ModuleController ModController
		{
			get
			{
				return this.mModuleController;
			}
		}

        public EditModuleController EditInstanceController
        {
            get
            {
                return this.mEditInstanceController;
            }
            set
            {
                // The old controller is unhooked before the swap so it can no longer place items
                // into this group. Assigning null only unhooks.
                this.UnregisterEditModule();
                this.mEditInstanceController = value;
                this.RegisterEditModule();
            }
        }

        protected override void OnTaldevexDestroy()
        {
            // Unhooks the handlers so the edit controller no longer calls into a destroyed group.
            this.UnregisterEditModule();
            base.OnTaldevexDestroy();
        }

        /// <summary>
        /// The slot id is dropped, so listeners only learn that some equip was refused.
        /// </summary>
        private void OnSlotEquipDenied(string id)
        {
            if (ModuleSlotGroup.OnEquipItemDenied != null)
            {
                ModuleSlotGroup.OnEquipItemDenied();
            }
        }

        private void RegisterEditModule()
        {
            // Unregistering first keeps each handler attached once; without it, a second Register
            // call would add every handler twice.
            this.UnregisterEditModule();
            if (this.mEditInstanceController != null)
            {
                this.mEditInstanceController.OnEquip += this.OnNewComponentEquiped;
                this.mEditInstanceController.OnEquipDenied += this.OnSlotEquipDenied;
                this.mEditInstanceController.OnTokensChanged += this.OnTokensChanged;
            }
        }

        private void UnregisterEditModule()
        {
            if (this.mEditInstanceController != null)
            {
                this.mEditInstanceController.OnEquip -= this.OnNewComponentEquiped;
                this.mEditInstanceController.OnEquipDenied -= this.OnSlotEquipDenied;
                this.mEditInstanceController.OnTokensChanged -= this.OnTokensChanged;
            }
        }
		
		public override void Init(ItemScrollerManager itS, int nextDepth)
		{
			// Only the first Init caches the controller. The cast throws InvalidCastException if
			// Controller is not a ModuleController.
			if(mModuleController == null)
			{
				mModuleController = (ModuleController)Controller;
			}
			base.Init(itS, nextDepth);
		}
		
		public void OnNewComponentEquiped(EquipedComponent comp)
		{
			// The raw value carries two leading characters before the object path, e.g.
			// ">/objects.EmptyModuleComponent". Both empty-component forms are skipped, and for
			// any other value those two characters are cut off before the item is placed.
			string type = (string)comp.Component.CurrentContext.GetRawValue("type");
			if(type != ">/objects.EmptyModuleComponent" && type != ">!/objects.EmptyModuleComponent")
			{
				// The drop handler marks a slot occupied before equipping into it, so this echo of
				// a user's own drop doesn't add a second item.
				SetSlotContent(mItemPrefab, mItemScroller, comp.SlotId, type.Substring(2));
			}
		}
	
		public override void SetSlotsContent(GameObject itemPrefab, ItemScrollerManager manager)
		{
			// Init must have run first; without a cached module, nothing is placed.
			if(mModuleController != null)
			{
				// Slots are gathered once, only when no placeholder is set and the array is still
				// empty, and each slot is told that this group owns it.
				if(mPlaceholder == null)
				{
					// Get all the slots on this layout.
					if(mSlots.Length < 1)
					{
						mSlots = GetComponentsInChildren<ItemSlot>();
						foreach(ItemSlot it in mSlots)
						{
							it.AssignedSlotGroup = this;
						}
					}
				}
				
				// Keys are slot ids, and each value's "type" entry decides whether that slot shows
				// an item.
				Dictionary<string, IComponentController> components = mModuleController.GetModuleEquipment();
				foreach(KeyValuePair<string,IComponentController> comp in components)
				{
					Context ctx = comp.Value.CurrentContext.Get("type");
					string type = "";
					
					if(ctx.TryGetValue("type", out type))
					{ 
						// Here the type is compared without a prefix, unlike the raw value that is
						// cut below.
						if(!string.IsNullOrEmpty(type) && type != "EmptyModuleComponent")
						{
							// Add an item for every active slot on this group.
							for(int i = 0; i < mSlots.Length; ++i)
							{
                                // Every collected slot is cast to HullSlot, so a child ItemSlot of
                                // another kind throws InvalidCastException.
                                HullSlot slotObj = (HullSlot)mSlots[i];
                                // Only the matching slot that is still empty gets an item, so
                                // calling this again doesn't stack items.
                                if(slotObj.SlotId == comp.Key && slotObj.Occupied == null)
                                {
    								GameObject newObj = NGUITools.AddChild(slotObj.gameObject, itemPrefab);
    							
    								ItemSlotTypeByContext it = newObj.GetComponent<ItemSlotTypeByContext>();
    								if(it != null)
    								{
    									string s = ((string)comp.Value.CurrentContext.GetRawValue("type")).Substring(2);
    									it.Init(s, manager, slotObj);
    									// The item is drawn at the slot widget's depth when the
    									// slot has a widget, and otherwise at the group's next
    									// free depth.
    									UIWidget widget = slotObj.GetComponent<UIWidget>();
    									if(widget != null)
    									{
    										NGUITools.AdjustDepth(newObj, widget.depth);
    									}
    									else
    									{
    										NGUITools.AdjustDepth(newObj, NGUITools.CalculateNextDepth(gameObject));
    									}
    									// Items are placed with their alert icon hidden.
    									NGUITools.SetActive(it.AlertIcon.gameObject, false);
    									slotObj.Occupied = it;
    								}
                                }
							}
						}
					}
				}
			}
		}
		
		public override void SetSlotContent(GameObject itemPrefab, ItemScrollerManager manager, string slot, string item)
		{
			if(mEditInstanceController != null)
			{
				// Collects the slots on first use when SetSlotsContent hasn't filled the array.
				if(mSlots.Length < 1)
				{
					mSlots = GetComponentsInChildren<ItemSlot>();
				}
				
				HullSlot itSlot = null;
				// The loop doesn't stop at a match, so if slot ids are duplicated the last
				// matching slot wins.
				for(int i = 0; i < mSlots.Length; ++i)
				{
					if(((HullSlot)mSlots[i]).SlotId == slot)
					{
						itSlot = (HullSlot)mSlots[i];
					}
				}

				// An unknown slot id or an occupied slot leaves everything unchanged. A caller
				// that wants to refill a slot must set Occupied to null first.
				if(itSlot != null && itSlot.Occupied == null)
				{
					GameObject newObj = NGUITools.AddChild(itSlot.gameObject, itemPrefab);
				
					ItemSlotTypeByContext it = newObj.GetComponent<ItemSlotTypeByContext>();
					if(it != null)
					{
						it.Init(item, manager, itSlot);
						UIWidget widget = itSlot.GetComponent<UIWidget>();
						if(widget != null)
						{
							NGUITools.AdjustDepth(newObj, widget.depth);
						}
						else
						{
							NGUITools.AdjustDepth(newObj, NGUITools.CalculateNextDepth(gameObject));
						}
						NGUITools.SetActive(it.AlertIcon.gameObject, false);
						itSlot.Occupied = it;
					}
				}
			}
		}

        public void OnTokensChanged()
        {
            if (mEditInstanceController != null)
            {
                // The tokens are component ids. Every non-empty component's item is set to token
                // or not token, so an item whose id leaves the list is cleared as well.
                string[] tokens = mEditInstanceController.EquipmentTokens;
                foreach (EquipedComponent comp in mEditInstanceController.EquipedComponents)
                {
                    bool isToken = false;
                    Context ctx = comp.Component.CurrentContext.Get("type");
                    string type;
                    if (ctx.TryGetValue("type", out type))
                    {
                        if (!string.IsNullOrEmpty(type) && type != "EmptyModuleComponent")
                        {
                            isToken = tokens.Contains(comp.Component.Id);
                            // Components with no slot in this layout, or whose slot holds no item
                            // of this kind, are skipped.
                            HullSlot slot = GetSlotById(comp.SlotId);
                            if (slot != null)
                            {
                                ItemSlotTypeByContext it = slot.Occupied as ItemSlotTypeByContext;
                                if (it != null)
                                {
                                    it.IsToken(isToken);
                                }
                            }

                        }
                    }
                }
            }
        }


        public override List<string> GetStartingItems()
        {
            // Returns null when there is no edit session, which differs from the empty list
            // returned for a session holding only empty components.
            if (mEditInstanceController != null)
            {
                List<string> types = new List<string>();
                foreach (EquipedComponent comp in mEditInstanceController.EquipedComponents)
                {
                    Context ctx = comp.Component.CurrentContext.Get("type");
                    string type;
                    if (ctx.TryGetValue("type", out type))
                    {
                        if (!string.IsNullOrEmpty(type) && type != "EmptyModuleComponent")
                        {
                            // Duplicates are kept: there is one entry per equipped component, in
                            // EquipedComponents order.
                            types.Add(type);
                        }
                    }
                }
                return types;
            }
            return null;
        }
	}
}
