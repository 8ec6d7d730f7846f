using Game.UIControllers.Common.Tab;
using Game.Controllers.Base;
using Lib.Core.Components;
using Game.UIControllers.TBar.Components;
using Game.UIControllers.HullSelector;
using Game.Controllers.Fleet;
using Game.Utils;
using Lib.Engine.Components;
using Lib.Engine.UIManagement;
using Lib.Core.Process;
using UnityEngine;
using Lib.Core.Utils;
using Game.Controllers.Managers;
using Game.UIControllers.HullSelector.Components.Handheld;
using Game.UIControllers.Common.HullSelectorPopupDialog.Handheld;
using Lib.Engine.ClientSettings;
using Game.Entity;

namespace Game.UIControllers.FleetManagerDialogV2.Components
{
	/// <summary>
	/// A slot that holds a reference to a ship.  This is the base component
	/// on a slot object in a fleet.
	/// 
	/// Should only be included by a fleet slot group.
	/// </summary>
	public class FleetSlotV2 : Tab
	{
		public TabGroupManager mShipFleetDetailsTabManger;
		public ShipDetailsPanel mShipDetails;
		public FleetManagerControllerV2 mDialog;
		[SerializeField]
		private GameObject mSlotNum;
		
		protected ShipItemV2 mOccupied;
		protected bool mClicked;
		/// <summary>
		/// Set per slot object; None, or any value outside First to Fifth, maps to slot "5" in
		/// GetSlotId.
		/// </summary>
		public TBarHelper.FLEET_SLOTS mSlotId = TBarHelper.FLEET_SLOTS.None;
		protected BaseFleetController mFleetController;
		
		public virtual ShipItemV2 Occupied
		{
			get 
			{ 
				return mOccupied; 
			}
			set
			{
				mOccupied = value;				
			}
		} 

		public TBarHelper.FLEET_SLOTS SlotId
		{
			get 
			{ 
				return mSlotId; 
			}
			set
			{
				mSlotId = value;
			}
		}

		public BaseFleetController FleetController
		{
			get { return mFleetController; }
			set { mFleetController = value; }
		}
		
		/// <summary>
		/// Switches to whatever ship is contained in this slot inside of the preview window.
		/// </summary>
		public override void SelectTab(bool selected)
		{
			// The clicked flag separates a real click, which may open the ship tab or the hull
			// selector, from selection set in code, which only refreshes the panels.
			mSelected.Selected = selected;	
			
			//When there is an occupied ship in this slots, 
			// ... we enable the ship tab and update the details panel 
			//     and switch to the the currently selected tab
			if (selected)
			{
				if (mOccupied != null)
				{
					mShipFleetDetailsTabManger.EnableTab("ship",true);
					if (mShipDetails != null)
					{
						mShipDetails.TriggerObject = gameObject;
						mShipDetails.SetContext(mOccupied.Controller);
					}
					if (mClicked)
					{
						mShipFleetDetailsTabManger.SelectTabByString("ship");
						mClicked = false;
					}
				}
				else
				{
					Tab currentTab = mShipFleetDetailsTabManger.GetSelectedTab();
					// On an empty slot the ship tab is about to be disabled, so the view is moved
					// to the fleet tab first rather than leaving the ship tab selected.
					if (currentTab != null && currentTab.mTabId != "fleet")
					{
						mShipFleetDetailsTabManger.SelectTabByString("fleet");
					}
					mShipFleetDetailsTabManger.EnableTab("ship", false);
				    //When we don't have an occupied ship, ... disable the ship tab window
					// ... and bring up the hull selector but don't change the selected Tab
					if (mClicked)
					{
						// Version 0 loads the hull selector prefab by path; every other version
						// hands the fleet and slot to GameEventManager.
						if (GameEventManager.FLEETMANAGER_VERSION == 0)
						    Lib.Core.Utils.Singleton<UIManager>.Inst.QueueDialog("Hull Selector", "UIAssets/Prefabs/HullSelector/HullSelectorDialog.prefab",
						                                                Call<GameObject>.Make(OnHullSelectorLoaded), RootView.LAYER_PRIMARY_DIALOGS);
                        else
                            Lib.Core.Utils.Singleton<GameEventManager>.Inst.SpawnFleetManagerHullSelector(FleetController, GetSlotId());
					    // Cleared so the next programmatic SelectTab does not reopen the selector.
					    mClicked = false;
					}	
				} 
			} 
		}
		
		protected void OnHullSelectorLoaded(GameObject g)
		{
         
            // The loaded prefab may carry either the desktop or the handheld selector, so each is
            // set up if present.
            HullSelectorController hscontroller = g.GetComponent<HullSelectorController>();
			if (hscontroller != null)
			{
				hscontroller.Init(mDialog, mFleetController, GetSlotId());
			}
			
			HandheldHullSelectorDialog hhsdController = g.GetComponent<HandheldHullSelectorDialog>();
			if (hhsdController != null)
			{
				hhsdController.Init(mFleetController, GetSlotId());
			}
		}

		protected string GetSlotId()
		{
			switch (mSlotId)
			{
				case TBarHelper.FLEET_SLOTS.First:
				  return "0";
				case TBarHelper.FLEET_SLOTS.Second:
					return "1";
				case TBarHelper.FLEET_SLOTS.Third:
					return "2";
				case TBarHelper.FLEET_SLOTS.Forth:
					return "3";
				case TBarHelper.FLEET_SLOTS.Fifth:
					return "4";
				default:
					return "5";
			}
		}

		public virtual void UpdateState()
		{
			if (mFleetController == null)
			    return;
			// The proxy is used without a null check, so every fleet controller reaching here must
			// have a matching proxy.
			ProxyFleet proxy = Lib.Core.Utils.Singleton<FleetManager>.Inst.GetFleetFromBaseId(mFleetController.Id);
			string fleetState = proxy.GetSimpleState();
			//Check the base for the state.
			if (mOccupied != null)
			{
				BaseShipController ship = mOccupied.Controller;
				if (ship != null && mSlotNum != null)
				{
					// A missing flagship value counts as 0, not flagship, which keeps the slot
					// number visible; flagships hide it.
					int isFlagship = ship.CurrentContext.GetValueOrElse("type.flagship", 0);
					// Raises the slot number to the next depth above the occupying ship, so it is
					// drawn over the ship item.
					NGUITools.AdjustDepth(mSlotNum.gameObject,
					                      NGUITools.CalculateNextDepth(mOccupied.gameObject) -
					                      mSlotNum.GetComponent<UIWidget>().depth);
					NGUITools.SetActive(mSlotNum, isFlagship == 0);	    
				}
				if (fleetState == "battle" || fleetState == "destroyed" || fleetState == "normal")
				{
					mSelected.ButtonEnabled = false;
					mOccupied.mHealthBar.SetActive(false);
				}
				else
				{
					mSelected.ButtonEnabled = true;
					mOccupied.mHealthBar.SetActive(true);
					// A docked fleet with destroyed ships is shown per slot: only ships with
					// health under 1.0 get the destroyed look, and a ship with no health value
					// keeps its state.
					if (fleetState == "dockedanddestroyed")
					{
						float health;
						if (ship != null && ship.CurrentContext.TryGetValue("health", out health))
						{
							if (health < 1.0f)
								mSelected.SetState("dockedanddestroyed");
							else
								mSelected.SetState("docked");	
						}
						
					}
					else if (mSelected.HasState(fleetState))
					{
						mSelected.SetState(fleetState);	
					}
					else
					{
						// States this button has no look for fall back to "docked".
						mSelected.SetState("docked");	
					}
				}
			} else //Empty slot we want to see if we are repairing. Turn off scrolling if we are.
			{
				mSelected.SetState("empty");
				if (mSlotNum != null)
				{
					NGUITools.SetActive(mSlotNum, true);
				}
				// Empty slots are also locked while repairing, unlike occupied ones, so no hull
				// can be added mid-repair.
				if (fleetState == "battle" || fleetState == "destroyed" || fleetState == "normal" || fleetState == "repairing")
				{
					mSelected.ButtonEnabled = false;					
				}
				else
				{
					mSelected.ButtonEnabled = true;
				}
			}
		}
		
		/// <summary>
		/// Handle the double click method to put the ship back in the list they came from.
		///  or open up a ship selector for the slot.
		/// </summary>
     	public override void OnTabClicked()
        {
        	mClicked = true;
        	if (mSelected.Selected)
        	{
        		// Two clicks within 0.4 seconds on a slot that is already selected count as a
        		// double click; the first click on an unselected slot only selects it.
        		if (Time.time - mLastClickTime < 0.4f)
        		{        			
        			OnTabDoubleClick();
        		}
        		else
        		{
        			SelectTab(true);
        		}
        		mLastClickTime = Time.time;
        	}
        	else
        	{
        		base.OnTabClicked();
        	}
        }
		
		public void EnableSlot(bool e)
		{
			enabled = e;
		}
	}
}
