/*
 * Drives the slot groups of the module dialog. It creates a ModuleSlotGroup for each module, turns
 * item drops and pickups into EquipToModule calls on the active group's module, and rolls back the
 * last drop when an equip is refused. When the base view reports a new EditModuleController, the
 * manager hands it to the active group and points the cost panel and mass bar at it. Once the
 * module type is ready, it also sets the dialog's tabs. The handlers that reach the module cast
 * the active group to ModuleSlotGroup without checking it, and the mass bar fades out while the
 * scroll view is dragged.
 */
using Game.Controllers;
using Game.Controllers.Base;
using Game.Entity;
using Game.UIControllers.ShipFactory.Components;
using Game.UIControllers.TBar.Components;
using Game.Utils;
using Lib.Core.Utils;
using Lib.Engine.Components;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace Game.UIControllers.ManageModuleDialog.Components
{
	public class ModuleSlotGroupScrollerManager : SlotScrollerManager
	{
		public ItemScrollerManager mItemScroller;
		public ContextPathComponent mMassBar;
		public UIScrollView mScrollView;
		public UICenterOnChild mCenterOnChild;
		
		/// <summary>
		/// This is the tween on the mass bar object; when it is absent, FadeInMassBar does nothing.
		/// </summary>
		private TweenAlpha mMassBarAlpha;
		
		[SerializeField] private ManageModuleController mManageModuleController;
		/// <summary>
		/// Holds the slot of the most recent drop that reached a module; OnSlotEquipDenied undoes
		/// that drop.
		/// </summary>
		private ItemSlot mLastEditedSlot;
		// The item that the last drop replaced, or null; the module keeps it until the equip is confirmed.
		private string mReplacedItemType;

		private void Awake()
		{
			if(mSlotGroups == null)
			{
				mSlotGroups = new List<SlotGroup>();
			}
			// Every subscription made here is removed in OnTaldevexDestroy; add and remove them in
			// pairs.
			Singleton<RootView>.Inst.BaseControl.OnNewBaseObject += OnNewBaseObject;
			Item.OnItemDroppedOnSlot += OnItemDroppedOnSlot;
			Item.OnItemPickedUpFromSlot += OnItemPickedUpFromSlot;
			Item.OnItemDragging += OnItemDragging;
            ModuleSlotGroup.OnEquipItemDenied += OnSlotEquipDenied;

			
			mGroupSelector.onFinished += ActivateSlotGroup;
			mScrollView.onDragStarted += OnDragStart;
			mCenterOnChild.onFinished += OnCenterFinish;
			
			mMassBarAlpha = mMassBar.GetComponent<TweenAlpha>();
		}

		protected override void OnTaldevexDestroy()
		{
			Singleton<RootView>.Inst.BaseControl.OnNewBaseObject -= OnNewBaseObject;
			Item.OnItemDragging -= OnItemDragging;
			Item.OnItemDroppedOnSlot -= OnItemDroppedOnSlot;
			Item.OnItemPickedUpFromSlot -= OnItemPickedUpFromSlot;
            ModuleSlotGroup.OnEquipItemDenied -= OnSlotEquipDenied;

			
			mGroupSelector.onFinished -= ActivateSlotGroup;
			mScrollView.onDragStarted -= OnDragStart;
			mCenterOnChild.onFinished -= OnCenterFinish;
			
			// Removes a handler still waiting on OnTypeReady, so the edit controller doesn't call
			// InitMass on a destroyed manager.
			if(mActiveSlotGroup != null && ((ModuleSlotGroup)mActiveSlotGroup).EditInstanceController != null)
			{
				((ModuleSlotGroup)mActiveSlotGroup).EditInstanceController.OnTypeReady -= InitMass;
			}
			
			base.OnTaldevexDestroy();
		}
		
		private void OnNewBaseObject(BaseObjectController controller)
		{
			// Base objects of any other kind are ignored.
			if(controller is EditModuleController)
			{
				((ModuleSlotGroup)mActiveSlotGroup).EditInstanceController = (EditModuleController)controller;
				mCostPanel.SetContext(controller);

				EditModuleController mod = controller as EditModuleController;
				// Assigning the controller to the group first hooks up its equip events. The mass
				// bar and tabs need the module type, so they wait on OnTypeReady when it isn't
				// ready yet.
				if(mod.IsTypeReady)
				{
					mMassBar.Path = controller.FullContextStr;
					FadeInMassBar(true);
					if(mManageModuleController != null)
					{
						mManageModuleController.SetTabs(mod);
					}
				}
				else
				{
					mod.OnTypeReady += InitMass;
				}
			}
		}
		
		private void InitMass()
		{
			// Reads the controller back from the active group and unsubscribes itself, so it runs
			// once for each controller that was waiting.
			FadeInMassBar(true);
			mMassBar.Path = ((ModuleSlotGroup)mActiveSlotGroup).EditInstanceController.FullContextStr;
			((ModuleSlotGroup)mActiveSlotGroup).EditInstanceController.OnTypeReady -= InitMass;
			if(mManageModuleController != null)
			{
				mManageModuleController.SetTabs(((ModuleSlotGroup)mActiveSlotGroup).EditInstanceController);
			}
		}
		

		public override void AddSlotGroup(BaseObjectController controller, GameObject prefab)
		{
			if(mSlotGroups == null)
			{
				mSlotGroups = new List<SlotGroup>();
			}
			
			GameObject newObj = NGUITools.AddChild(mLayoutGrid.gameObject, prefab);
			ModuleSlotGroup slot = newObj.GetComponent<ModuleSlotGroup>();
			if(slot != null)
			{
				slot.Controller = controller;
				slot.mContextPath.Path = controller.FullContextStr;
				// The group gets the shared item scroller and depth before it is listed. A prefab
				// without a ModuleSlotGroup adds nothing, but the grid still repositions.
				slot.Init(mItemScroller, mItemDepth);
				mSlotGroups.Add(slot);
				NGUITools.AdjustDepth(newObj, mItemDepth);
			}
			mLayoutGrid.repositionNow = true;
		}
		
		public override void OnItemPickedUpFromSlot(Item it, ItemSlot slot, bool dropOnPickup)
		{
			// Clearing Occupied first lets a later SetSlotContent call refill this slot.
			slot.Occupied = null;
			string sl = ((HullSlot)slot).SlotId;
			
			ModuleController module = ((ModuleSlotGroup)mActiveSlotGroup).ModController;
			if(module != null)
			{
				// A pickup equips "EmptyModuleComponent" into the slot id, and with dropOnPickup
				// the item object is destroyed as well.
				module.EquipToModule(((ModuleSlotGroup)mActiveSlotGroup).EditInstanceController.Id, sl, "EmptyModuleComponent");
			}
			
			if(dropOnPickup)
			{
				NGUITools.Destroy(it.gameObject);
			}
		}
		
		public override void OnItemDroppedOnSlot(Item it, ItemSlot slot)
		{
			// Dropping an item back onto its own slot changes nothing.
			if(slot.Occupied != null && slot.Occupied == it)
			{
				return;
			}
			
			mReplacedItemType = slot.Occupied != null ? slot.Occupied.ObjectType : null;
			if(slot.Occupied != null)
			{
				// An item that was already in the slot is destroyed; the new equip replaces it, and
				// a refused equip shows it again.
				NGUITools.Destroy(slot.Occupied.gameObject);
			}
			
			// The slot is marked occupied before the equip, so the group's OnEquip handler won't
			// place a second item here.
			slot.Occupied = it;
			string sl = ((HullSlot)slot).SlotId;
			string item = ((ItemSlotTypeByContext)it).Id;
			ModuleController module = ((ModuleSlotGroup)mActiveSlotGroup).ModController;
			
			if(module != null)
			{
				// The slot is recorded only when a module exists, so a drop with no module can't
				// be rolled back by a later denial.
				mLastEditedSlot = slot;
				module.EquipToModule(((ModuleSlotGroup)mActiveSlotGroup).EditInstanceController.Id, sl, item);
			}
		}

		public override void SlotGroupSelected()
		{
			if(mCostPanel != null && mActiveSlotGroup != null)
			{
				((ModuleController)mActiveSlotGroup.Controller).EditModule();
			}
		}

		
		protected override string SetSlotSortingName(BaseObjectController controller)
		{
			string type;

			if(controller.CurrentContext.TryGetValue("type.type", out type))
			{
				// Uses the shared builder after resetting it. For example, type "X" and id "7"
				// give "X-7"; without a "type.type" value, the base naming applies.
				StringBuilder strBuilder = StringUtil.EmptyStringBuilder;
				strBuilder.Length = 0;
				return strBuilder.Append(type).Append("-").Append(controller.Id).ToString();
			}
			return base.SetSlotSortingName(controller);
		}
												  
		public void OnDragStart()
		{
			// Only fades out here; the bar fades back in when an edit controller's mass path is
			// set.
			FadeInMassBar(false);
		}
		
		public void OnCenterFinish()
		{
			
		}
		
		private void FadeInMassBar(bool fadeIn)
		{
			if(mMassBarAlpha != null)
			{
				if(fadeIn)
				{
					mMassBarAlpha.PlayForward();
				}
				else
				{
					mMassBarAlpha.PlayReverse();
				}
			}
		}

        /// <summary>
        /// Undoes the last drop, destroying its item. A slot that was empty is set back to empty;
        /// one whose item the drop replaced shows that item again, which the module still holds.
        /// </summary>
        private void OnSlotEquipDenied()
        {
            // There is nothing to undo without a recorded slot, or when that slot is already
            // empty.
            if (mLastEditedSlot != null && mLastEditedSlot.Occupied != null)
            {
                if (mReplacedItemType == null)
                {
                    // For a slot that was empty, the pickup path equips EmptyModuleComponent into
                    // the module and destroys the dropped item.
                    OnItemPickedUpFromSlot(mLastEditedSlot.Occupied, mLastEditedSlot, true);
                    return;
                }
                ModuleSlotGroup group = (ModuleSlotGroup)mActiveSlotGroup;
                NGUITools.Destroy(mLastEditedSlot.Occupied.gameObject);
                // Occupied must be cleared because SetSlotContent skips occupied slots. The
                // restore also needs the group's EditInstanceController to be set.
                mLastEditedSlot.Occupied = null;
                group.SetSlotContent(group.mItemPrefab, mItemScroller, ((HullSlot)mLastEditedSlot).SlotId, mReplacedItemType);
            }
        }
	}
}
