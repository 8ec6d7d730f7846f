/*
 * A fleet slot for the handheld layout. Clicking an occupied slot opens a hull selector popup for
 * that ship instead of the ship details tab, and clicking an empty slot opens the hull selector
 * for the slot as the base class does. Setting Occupied points the fleet button's context path at
 * the ship, so the button follows that ship's data. OnFleetClick takes the occupied ship out of
 * the fleet named in its context; on an empty slot it falls back to the tab click. UpdateState
 * adds fleet button enabling on top of the base slot state.
 */
using Lib.Core.Process;
using Game.UIControllers.Common.MultiStateButton;
using Game.Controllers.Base;
using Game.Controllers.Fleet;
using Game.Controllers.Managers;
using Game.Utils;
using Lib.Core.Utils;
using Lib.Engine.ClientSettings;
using Game.Entity;
using Lib.Engine.Components;
using Lib.Engine.UIManagement;
using Game.UIControllers.Common.HullSelectorPopupDialog.Handheld;

using UnityEngine;

namespace Game.UIControllers.FleetManagerDialogV2.Components
{
    /// <summary>
    /// A slot that holds a reference to a ship.  This is the base component
    /// on a slot object in a fleet.
    /// 
    /// Should only be included by a fleet slot group.
    /// </summary>
    public class HandheldFleetSlot : FleetSlotV2
    {
        /// <summary>
        /// Gets "/" plus the ship's full context string while a ship with a controller occupies the
        /// slot, and an empty path otherwise.
        /// </summary>
        [SerializeField]
        private ContextPathComponent mFleetButtonPath;

        [SerializeField]
        private MultiStateButton mFleetButton;

        /// <summary>
        /// Held only while a popup is open; cleared when the popup closes, or when it loads after
        /// the slot was emptied.
        /// </summary>
        private HandheldHullSelectorPopupDialog mHullSelectorPopupDialog;

        /// <summary>
        /// Looked up once in Awake; its Id and mEmptyHullId are the arguments OnFleetClick passes
        /// to RemoveShipFromFleet.
        /// </summary>
        protected ModuleController mRepairYard;
        protected string mEmptyHullId;

        public override ShipItemV2 Occupied
        {
            get
            {
                return mOccupied;
            }
            set
            {
                mOccupied = value;
                // Slots without a path component only store the ship.
                if (mFleetButtonPath != null)
                {
                    if (mOccupied != null && mOccupied.Controller != null)
                    {
                        mFleetButtonPath.Path = "/" + mOccupied.Controller.FullContextStr;
                    }
                    else
                    {
                        // return to pre mod state
                        mFleetButtonPath.Path = string.Empty;
                    }
                }
            }
        }

        /// <summary>
        /// Base setup runs before the main base objects are looked up.
        /// </summary>
        protected override void Awake()
        {
            base.Awake();
            mRepairYard = Lib.Core.Utils.Singleton<RootView>.Inst.BaseControl.GetMainBaseObject("RepairYard") as ModuleController;
            mEmptyHullId = Lib.Core.Utils.Singleton<RootView>.Inst.BaseControl.GetMainBaseObject("EmptyHull").Id;
        }

        /// <summary>
        /// Unlike the base, this never touches the details tab manager; mClicked, set in
        /// OnTabClicked, makes sure only a real click opens a dialog.
        /// </summary>
        public override void SelectTab(bool selected)
        {
            mSelected.Selected = selected;

            //When there is an occupied ship in this slots, 
            // ... we enable the ship tab and update the details panel 
            //     and switch to the the currently selected tab
            if (selected)
            {
                if (mOccupied != null)
                {
                    if (mClicked)
                    {
                        SpawnPopup();
                        // Reset so that a later selection that is not a click does not open
                        // another popup.
                        mClicked = false;
                    }
                }
                else
                {
                    //When we don't have an occupied ship, ... disable the ship tab window
                    // ... and bring up the hull selector but don't change the selected Tab
                    if (mClicked)
                    {
						// Version 0 loads the hull selector prefab and calls the base
						// OnHullSelectorLoaded; any other version hands the fleet and the slot
						// index string from GetSlotId to GameEventManager.
						if (GameEventManager.FLEETMANAGER_VERSION == 0)
							Lib.Core.Utils.Singleton<UIManager>.Inst.QueueDialog("Hull Selector", "UIAssets/Prefabs/HullSelector/HullSelectorDialog.prefab",
							                                            Call<GameObject>.Make(OnHullSelectorLoaded), RootView.LAYER_PRIMARY_DIALOGS);
						else
							Lib.Core.Utils.Singleton<GameEventManager>.Inst.SpawnFleetManagerHullSelector(FleetController, GetSlotId());
                        mClicked = false;
                    }
                }
            }
        }

        /// <summary>
        /// Occupied slots need both a ship and its controller; otherwise the slot acts as empty and
        /// the tab click opens the hull selector.
        /// </summary>
        public void OnFleetClick()
        {
            if (mOccupied != null && mOccupied.Controller != null)
            {
                if (mOccupied.Controller.IsInFleet &&
                    mOccupied.Controller.CurrentContext != null)
                {
                    // The Fleet value is a dot-separated path whose last segment is used as the
                    // object id, so "a.b.7" looks up "7".
                    string fleet = mOccupied.Controller.CurrentContext.GetRawValue("Fleet") as string;
                    if (!string.IsNullOrEmpty(fleet))
                    {
                        string[] paths = fleet.Split('.');
                        BaseFleetController ctrl = Lib.Core.Utils.Singleton<RootView>.Inst.BaseControl.FindObj(paths[paths.Length - 1]) as BaseFleetController;
                        if (ctrl != null)
                        {
                            // Ships are keyed by slot number; the matching key becomes the slot
                            // string for the removal call.
                            var ships = ctrl.getFleetShips();
                            foreach (var ship in ships)
                            {
                                if (ship.Value.Id == mOccupied.Controller.Id)
                                {
                                    ctrl.RemoveShipFromFleet(mRepairYard.Id, ctrl.Id, ship.Key.ToString(), mEmptyHullId);
                                    // The ship is marked as out of any fleet and its id is added
                                    // back to the client settings hull list.
                                    mOccupied.Controller.SetInFleet(BaseShipController.NO_FLEET);
                                    //Add to starship list since it was removed from a fleet
                                    Lib.Core.Utils.Singleton<ClientSettingsManager>.Inst.AddHull(mOccupied.Controller.Id);
                                    // Stops at the first match; when no slot holds this ship,
                                    // nothing changes.
                                    return;
                                }
                            }
                        }
                    }
                }
            }
            else //if it doesn't have an occupied ship, it's in the empty slot state
            {
                //open up hull selector
                OnTabClicked();
            }
            
        }

        /// <summary>
        /// The fleet button is disabled in the same four states that disable an empty slot's button
        /// in the base class.
        /// </summary>
        public override void UpdateState()
        {
            base.UpdateState();
            if (mFleetController == null)
                return;
            //Check the base for the state.
            ProxyFleet proxy = Lib.Core.Utils.Singleton<FleetManager>.Inst.GetFleetFromBaseId(mFleetController.Id);
            string fleetState = proxy.GetSimpleState();
            if (fleetState == "battle" || fleetState == "destroyed" || fleetState == "normal" || fleetState == "repairing")
            {
                mFleetButton.ButtonEnabled = false;
            }
            else
            {
                mFleetButton.ButtonEnabled = true;
            }
        }

        public void SpawnPopup()
        {
            if (mOccupied != null)
            {
                    // The popup is queued only when a ship occupies the slot.
                    Lib.Core.Utils.Singleton<UIManager>.Inst.QueueDialog("HullSelectorPopup", "UIAssets/Prefabs/Platforms/HandheldDevice/HullSelector/Handheld-HullSelectorPopupDialog.prefab",
                                                                Call<GameObject>.Make(OnHullSelectorPopupDialogLoaded), RootView.LAYER_PRIMARY_DIALOGS, 6);
            }
        }

        private void OnHullSelectorPopupDialogLoaded(GameObject obj)
        {
            mHullSelectorPopupDialog = obj.GetComponent<HandheldHullSelectorPopupDialog>();
            if (mHullSelectorPopupDialog != null)
            {
                // The slot may have been emptied before the dialog finished loading, so the popup
                // is closed at once.
                if (mOccupied != null)
                {
                    // The close handler is subscribed before Init.
                    mHullSelectorPopupDialog.OnDialogClosed += HandleOnPopupDialogClosed;
                    mHullSelectorPopupDialog.Init(mOccupied.Controller, false);
                }
                else
                {
                    mHullSelectorPopupDialog.Close();
                    mHullSelectorPopupDialog = null;
                }
            }
        }

        private void HandleOnPopupDialogClosed()
        {
            if (mHullSelectorPopupDialog != null)
            {
                // Unsubscribing lets each popup fire this handler only once and drops the
                // reference to it.
                mHullSelectorPopupDialog.OnDialogClosed -= HandleOnPopupDialogClosed;
                mHullSelectorPopupDialog = null;
            }
        }
    }
}
