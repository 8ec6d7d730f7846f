/*
 * A handheld ship details panel that decides whether the fleet button is enabled for the ship on
 * show and can open a hull selector popup dialog. Awake caches the repair yard module and the
 * empty-hull base object id, calls RegisterShipFactory and runs UpdatePanel once. Unless the panel
 * is disposing, UpdatePanel does one of two things. If the ship factory is busy building this
 * ship, it hides the button group and shows a construction or refit indicator. Otherwise it reads
 * the ship's "Fleet" context value and sets the fleet button from the state of that fleet.
 * SpawnPopup queues the popup prefab, the load callback subscribes to its close event, and both
 * closing and destroying remove that subscription.
 */
using Game.Controllers.Base;
using Game.UIControllers;
using Game.UIControllers.Common;
using Game.UIControllers.Common.HullSelectorPopupDialog.Handheld;
using Game.UIControllers.FleetManagerDialogV2.Components;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.UIManagement;
using UnityEngine;

namespace Game.UIControllers.HullSelector.Components.Handheld
{
    public class HandheldRevisedShipDetails : ShipDetailsPanel
    {
        /// <summary>
        /// The popup this panel has subscribed to, set when the prefab loads and cleared by
        /// HandleOnPopupDialogClosed. A non-null value means an OnDialogClosed handler is attached.
        /// </summary>
        private HandheldHullSelectorPopupDialog mHullSelectorPopupDialog;

        private static Lib.Core.Logging.Logger log = Lib.Core.Logging.Log.GetLoggerForClass(typeof(HandheldRevisedShipDetails));

        protected override void Awake()
        {
            // The cast uses "as", so this is null if the "RepairYard" base object is not a
            // ModuleController.
            mRepairYard = Singleton<Entity.RootView>.Inst.BaseControl.GetMainBaseObject("RepairYard")
                as ModuleController;

            // Cached so UpdatePanel can tell a ship parked under the empty-hull object from one in
            // a real fleet. UpdatePanel reloads it if it is still empty.
            mEmptyHullId = Singleton<Entity.RootView>.Inst.BaseControl.GetMainBaseObject("EmptyHull").Id;

            // Starts disabled. UpdatePanel enables it only once a fleet value is found and that
            // fleet is not in a blocking state.
            mFleetButton.ButtonEnabled = false;

            RegisterShipFactory();

            UpdatePanel();
        }

        protected override void OnTaldevexDestroy()
        {
            base.OnTaldevexDestroy();
            // The base teardown runs first, then the popup's close handler is removed so the
            // dialog keeps no delegate pointing at this destroyed panel.
            HandleOnPopupDialogClosed();
        }

        protected override void UpdatePanel()
        {
            // Once disposing, the button and indicators are left as they are.
            if (!mDisposing)
            {
                if (string.IsNullOrEmpty(mEmptyHullId))
                {
                    mEmptyHullId = Singleton<Entity.RootView>.Inst.BaseControl.GetMainBaseObject("EmptyHull").Id;
                }
                string fleet = string.Empty;
                string fleetId = string.Empty;
                global::Game.Controllers.Fleet.ProxyFleet proxyFleet = null;

                // Controller exists
                if (mBaseShipController != null && mBaseShipController.CurrentContext != null)
                {
                    // If this hull is refitting then don't allow pulling it out of refit
                    if (mShipFactoryBusy &&
                        (mCurrentBuildShipId == mBaseShipController.Id) &&
                        mButtonGroup != null)
                    {
                        // Hiding the button group is what lets the later branch detect, on a
                        // following update, that the factory has finished. Returning here leaves
                        // the fleet button unchanged.
                        mButtonGroup.SetActive(false);

                        if (mBaseShipController.IsConstructing)
                        {
                            if (mConstructing != null)
                            {
                                // Both indicators are bound to the factory's context path,
                                // prefixed with "/". mConstructing is optional, so a panel without
                                // it shows nothing while a ship is being built.
                                mConstructing.Path = "/" + mShipFactoryController.FullContextStr;
                                mConstructing.gameObject.SetActive(true);
                            }
                        }
                        else
                        {
                            mRefitting.Path = "/" + mShipFactoryController.FullContextStr;
                            mRefitting.gameObject.SetActive(true);
                        }
                        return;
                    }
                    if (mButtonGroup != null && !mButtonGroup.activeSelf)
                    {
                        if (mConstructing != null)
                        {
                            mConstructing.gameObject.SetActive(false);
                        }

                        mRefitting.gameObject.SetActive(false);
                        mButtonGroup.SetActive(true);
                    }

                    // Make buttons disabled when ship it out in combat action
                    fleet = mBaseShipController.CurrentContext.GetRawValue("Fleet") as string;
                    if (!string.IsNullOrEmpty(fleet))
                    {
                        // The fleet value is a dot-separated path whose last segment is the fleet
                        // id, so "a.b.123" gives "123".
                        string[] split = fleet.Split('.');
                        fleetId = split[split.Length - 1];

                        // Only a real fleet id, one that differs from the empty-hull id, is looked
                        // up in the FleetManager.
                        if (!string.IsNullOrEmpty(fleetId) && !string.IsNullOrEmpty(mEmptyHullId) && fleetId != mEmptyHullId)
                        {
                            proxyFleet = Singleton<global::Game.Controllers.Managers.FleetManager>.Inst.GetFleetFromBaseId(fleetId);
                            if (proxyFleet != null)
                            {
                                string simpleState = proxyFleet.GetSimpleState();
                                // In these four states the fleet button stays disabled. Any other
                                // state, or a fleet the manager cannot find, falls through and
                                // enables the button.
                                if (simpleState == "battle" || simpleState == "destroyed" || simpleState == "normal" || simpleState == "repairing")
                                {
                                    mFleetButton.ButtonEnabled = false;
                                    return;
                                }
                            }
                        }
                        float health;
                        // Both health outcomes enable the button. Any non-empty fleet value whose
                        // fleet is not in a blocking state therefore ends with the button enabled.
                        if (mBaseShipController.CurrentContext.TryGetValue("health", out health)
                            && health < 1f)
                        {
                            mFleetButton.ButtonEnabled = true;
                            return;
                        }
                        mFleetButton.ButtonEnabled = true;
                        return;
                    }
                }
                else
                {
                    // With no controller, or with no context yet, the button is disabled without
                    // logging.
                    mFleetButton.ButtonEnabled = false;
                    return;
                }
                // The first time this will get an error as it takes a moment to set the the state of the hull
                // if we get stuck on something not being set properly poke to see if we can outline that edge case
                log.Info("Hull.cs state not set issue with - BaseShipController:", mBaseShipController == null, " fleet:", string.IsNullOrEmpty(fleet) ? "true" : fleet,
                    " Fleet Id:", string.IsNullOrEmpty(fleetId) ? "true" : fleetId, " EmptyHullId", string.IsNullOrEmpty(mEmptyHullId) ? "true" : mEmptyHullId, " proxyFleet:", proxyFleet == null);
                // Reached only when the fleet value is null or empty. After logging, the button is
                // disabled.
                mFleetButton.ButtonEnabled = false;
            }
        }

        public void SpawnPopup()
        {
            // The dialog is queued under the name "HullSelectorPopup" on the primary dialog layer.
            // The popup is wired up later in OnHullSelectorPopupDialogLoaded, once the prefab has
            // loaded.
            Singleton<UIManager>.Inst.QueueDialog(
                        "HullSelectorPopup",
                        "UIAssets/Prefabs/Platforms/HandheldDevice/HullSelector/Handheld-HullSelectorPopupDialog.prefab",
                        Call<GameObject>.Make(OnHullSelectorPopupDialogLoaded),
                        Entity.RootView.LAYER_PRIMARY_DIALOGS,
                        6);
        }

        private void OnHullSelectorPopupDialogLoaded(GameObject obj)
        {
            // If the loaded object has no HandheldHullSelectorPopupDialog component, nothing is
            // wired and the field stays null.
            mHullSelectorPopupDialog = obj.GetComponent<HandheldHullSelectorPopupDialog>();

            if (mHullSelectorPopupDialog != null)
            {
                // The close handler is attached before Init. The popup then gets the ship
                // controller currently shown and this panel's TriggerObject.
                mHullSelectorPopupDialog.OnDialogClosed += HandleOnPopupDialogClosed;
                mHullSelectorPopupDialog.Init(mBaseShipController, false);
                mHullSelectorPopupDialog.TriggerObject = TriggerObject;
            }
        }

        private void HandleOnPopupDialogClosed()
        {
            if (mHullSelectorPopupDialog != null)
            {
                // Removing the handler and clearing the field means a second close, or a later
                // destroy, does nothing.
                mHullSelectorPopupDialog.OnDialogClosed -= HandleOnPopupDialogClosed;
                mHullSelectorPopupDialog = null;
            }
        }
    }
}
