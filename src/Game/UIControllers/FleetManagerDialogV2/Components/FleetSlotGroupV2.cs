using System.Collections.Generic;
using System;
using System.Text;
using Lib.Core.Components;
using Lib.Core.Process;
using Lib.Core.Utils;
using Game.Controllers;
using Game.Controllers.Base;
using Game.Controllers.Interfaces;
using Game.Controllers.Managers;
using Game.Utils;
using Lib.Engine.Components;
using Game.Entity;

namespace Game.UIControllers.FleetManagerDialogV2.Components
{
	/// <summary>
	/// Allows swapping of ships between slots and displays slot information.  This
	/// does not have the complete group information for the fleet.  It only focuses on
	/// a single group that can be shifted to either side.  This group must be
	/// specified by being within the attached scroll view.
	/// </summary>
	public class FleetSlotGroupV2 : TaldevexBehaviour
	{
		public UIInput mFleetNameInput;
		public ContextPathComponent mContextPath;
		public float mActiveAlpha = 1.0f;
		public float mDisabledAlpha = 0.5f;
		public FleetSlotV2[] mSlots;
		
		private BaseObjectController mController;
		protected bool mActiveGroup;
		protected UIWidget mWidget;
		private BaseFleetController mFleetController;
		/// <summary>
		/// Looked up once in Awake from the main base, so the repair, remove and purchase calls
		/// below reuse it instead of looking it up each time.
		/// </summary>
		private string mRepairYardId; //Find this id ourself when awake to prevent extra find object lookups.
		/// <summary>
		/// Id sent to the fleet controller as the replacement when a ship is taken out of a slot.
		/// </summary>
		private string mEmptyHullId;
		private UnityEngine.GameObject mItemPrefab;
		private ItemScrollerManager mItemManager;
		/// <summary>
		/// Id of a ship that SetSlotsContent leaves unplaced; null or empty means every ship in the
		/// fleet is placed.
		/// </summary>
		private string mEditingHullOnOpen = null;

		public bool ActiveGroup
		{
			set
			{
				mActiveGroup = value;
			}
		}

		public string EditingHullOnOpen
		{
			set
			{
				mEditingHullOnOpen = value;
			}
		}

		public BaseObjectController Controller
		{
			get
			{
				return mController;
			}
			set
			{
				mController = value;
				OnControllerSet();	
			}
		}

		private void Awake()
		{
			// Both lookups dereference the result, so the main base must already hold a
			// "RepairYard" and an "EmptyHull" object when this component wakes.
			mRepairYardId = Lib.Core.Utils.Singleton<RootView>.Inst.BaseControl.GetMainBaseObject("RepairYard").Id;
			mEmptyHullId = Lib.Core.Utils.Singleton<RootView>.Inst.BaseControl.GetMainBaseObject("EmptyHull").Id;
			mFleetNameInput.onValidate += FleetNameValidate;
		}

		protected override void OnTaldevexDestroy()
		{
			base.OnTaldevexDestroy();
			// The fleet controller handlers are removed only when SetSlotsContent has run, since
			// that is the only place they are added.
			mFleetNameInput.onValidate -= FleetNameValidate;
			if (mFleetController != null)
			{
				mFleetController.OnBaseProperty -= OnBaseProperty;
				mFleetController.OnEquip -= OnEquipedComponent;
			}
		}

		protected virtual void OnControllerSet()
		{
			
		}
		
		/// Watch for the base controller to change status based on
		/// a repairyard.
		private void OnBaseProperty(string name, object value)
		{
			// Only the "state" property matters here; a repairing or deployed fleet locks its
			// slots and every other state unlocks them.
			if (name == "state")
			{
				if ((string) value == BaseFleetController.STATE_REPAIRING || (string) value == BaseFleetController.STATE_DEPLOYED)
				{
					EnableInteraction(false);
				}
				else //Available ship
				{
					EnableInteraction(true);
				}
			}
		}

		private void OnEquipedComponent(EquipedComponent obj)
		{
			// SlotId comes as an object and is turned into the int key used by getSlotById, so it
			// must convert cleanly to an int.
			int slot = Convert.ToInt32(obj.SlotId);
			BaseShipController ship = (BaseShipController)obj.Component;

			// Equip events that arrive before SetSlotsContent has given a prefab and manager are
			// dropped.
			if (mItemPrefab != null && mItemManager != null)
			{
				InitSlotContent(slot, ship, mItemPrefab, mItemManager);
			}
		}

		public void SetSlotsContent(UnityEngine.GameObject itemPrefab, ItemScrollerManager manager)
		{
			//Lots of accessing the player context, but we can't get around this.
			mItemPrefab = itemPrefab;
			mItemManager = manager;
			// Controller must be a BaseFleetController here, or the cast throws before any handler
			// is added.
			mFleetController = (BaseFleetController)Controller;
			// Handlers are added each time this is called, so calling it twice on one group
			// doubles every later event.
			mFleetController.OnBaseProperty += OnBaseProperty;
			mFleetController.OnEquip += OnEquipedComponent;
			Dictionary<int, BaseShipController> ships = mFleetController.getFleetShips();
			//Assign all of the ships.
			foreach (var ship in ships)
			{
				// The hull being edited when the dialog opens is left out, so its slot shows as
				// empty.
				if (string.IsNullOrEmpty(mEditingHullOnOpen) || ship.Value.Id != mEditingHullOnOpen)
					InitSlotContent(ship.Key, ship.Value, itemPrefab, manager);
			}

			if (mFleetController.GetState() == BaseFleetController.STATE_REPAIRING || mFleetController.GetState() == BaseFleetController.STATE_DEPLOYED)
				EnableInteraction(false);
			else //Available ship
				EnableInteraction(true);
		}

		private void InitSlotContent(int slot, BaseShipController ship, UnityEngine.GameObject itemPrefab, ItemScrollerManager manager)
		{
			 // Ships that are not available are skipped, and so is a slot id with no matching slot
			 // or a slot already holding an item, so a repeated equip event never stacks two
			 // items.
			 if (ship.IsAvailableShip)
			 {
			 	FleetSlotV2 slotController = getSlotById(slot);
			 	if (slotController != null && slotController.Occupied == null)
			 	{
			 		UnityEngine.GameObject obj = NGUITools.AddChild(slotController.gameObject, itemPrefab);
			 		ShipItemV2 shipItem = obj.GetComponent<ShipItemV2>();
			 		if (shipItem != null)
			 		{
			 			shipItem.Init(ship, slotController);
			 			// The new item is drawn above everything already under this group, so it
			 			// is not hidden behind the slot graphics.
			 			NGUITools.AdjustDepth(obj, NGUITools.CalculateNextDepth(gameObject));
			 			slotController.Occupied = shipItem;
			 		}
			 	}
			 }
		}

		/// <summary>
		/// Enables the interaction property on all slot and occupied ship within this group.
		/// This allows the group to be seen, yet let the user know that the
		/// slots can't be interacted with.
		/// </summary>
		public void EnableInteraction(bool value)
		{
			// Slots stay visible but stop responding; occupied ships are switched along with their
			// slots.
			int slotCount = mSlots.Length;		
			for (int i = 0; i < slotCount; i++)
			{
				mSlots[i].enabled = value;
				if (mSlots[i].Occupied != null)
				{
					mSlots[i].Occupied.SetEnabled(value);
				}
			}
		}
		
		public FleetSlotV2 getSlotById(int id)
		{
			for (int i = 0; i < mSlots.Length; i++)
			{
				// Compares the slot enum's integer value with the fleet's ship key, so the enum
				// values must match the server's slot numbers.
				if ((int)mSlots[i].SlotId == id)
					return mSlots[i];
			}
			return null;
		}	

		/// <summary>
		/// Handles removing an item from a slot and setting up base API calls.
		/// </summary>
		public void RemoveItemFromSlot(ShipItemV2 it, FleetSlotV2 slot, bool dropOnPickup)
		{
			// The slot is cleared before the server call, so the UI shows it empty whether or not
			// the call succeeds.
			slot.Occupied = null;
			BaseShipController ctrl = it.Controller;
			int slotID = (int)slot.SlotId;
			mFleetController.RemoveShipFromFleet(mRepairYardId, mFleetController.Id, slotID.ToString(), mEmptyHullId);
			ctrl.SetInFleet(BaseShipController.NO_FLEET);
			// When dropOnPickup is false the caller keeps the item object and is responsible for
			// it.
			if (dropOnPickup)
				NGUITools.Destroy(it.gameObject);
		}

		/// <summary>
		/// Handles the basic setup for placing an item into a slot and base API
		/// calls.
		/// </summary>
		public void AddItemToSlot(ShipItemV2 it, FleetSlotV2 slot)
		{
			slot.Occupied = it;
			BaseShipController ctrl = it.Controller;
			int slotID = (int) slot.SlotId;
			// The fleet id must be a numeric string, or Convert.ToInt32 throws before the server
			// is told.
			ctrl.SetInFleet(Convert.ToInt32(mFleetController.Id));
			mFleetController.AddShipToFleet(mRepairYardId, mFleetController.Id, slotID.ToString(), it.Controller.Id);
		}

		private char FleetNameValidate(StringBuilder text, int charIndex, char addedChar)
		{
			return Lib.Core.Utils.Singleton<ProfanityFilter>.Inst.ValidateFleetNameCharacter(text,charIndex,addedChar);
		}

		public virtual void EnableSlots(bool enable)
		{
			for (int i = 0; i < mSlots.Length; i++)
			{
				mSlots[i].EnableSlot(enable);
			
			}
			// A group with no UIWidget still enables or disables its slots; only the alpha change
			// is skipped.
			if (mWidget == null)
			{
				mWidget = GetComponent<UIWidget>();
				if(mWidget == null)
					return;
			}
			if (enable)
			{
				if (mWidget != null)
				{
				    mWidget.alpha = mActiveAlpha;
				}
			}
			else
			{
				if (mWidget != null)
				{
				    mWidget.alpha = mDisabledAlpha;
				}
			}
		}


		public void ChangeFleetName()
		{
			// Filtered text is written back into the input before it is sent, so the player sees
			// exactly the name that was stored.
			string newname = Lib.Core.Utils.Singleton<ProfanityFilter>.Inst.FilterMessage(mFleetNameInput.value, ' ');
			mFleetNameInput.value = newname;
			Lib.Core.Utils.Singleton<RootView>.Inst.BaseComms.Property(mFleetController.Id, "name", newname);
		}

		public void LaunchFleet()
		{
			mFleetController.LaunchFleet(mFleetController.Id);
			// The launched fleet becomes the selected one right after the launch request.
			Lib.Core.Utils.Singleton<FleetManager>.Inst.SelectFleet(mFleetController.Id);
		}

		public void RepairFleet(int instant)
		{
			mFleetController.RepairFleet(mRepairYardId, mFleetController.Id, instant);
		}

		public void RecallFleet()
		{
			mFleetController.RecallFleet(mFleetController.Id);
		}
	

		public void BuyResourcesForRepair(BaseController baseControl)
		{
			baseControl.BaseComms.PurchaseRepairResources(mRepairYardId, mFleetController.Id);
		}

	}
}
