/*
 * The mobile ship details panel. It opens a stats popup and, on each UpdatePanel, sets the stats,
 * fleet and refit buttons from the ship's fleet membership, health and the ship factory. While the
 * factory is building this ship, the buttons are swapped for a refitting display bound to the
 * factory. A ship in a fleet whose simple state is battle, destroyed, normal or repairing keeps
 * only the stats button. Otherwise refit is shown unless the ship is damaged or the factory is
 * busy. With no ship controller, or a ship with no fleet value, every button is disabled.
 */
using Lib.Core.Data;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Components;
using Lib.Engine.UIManagement;
using Game.Controllers.Base;
using Game.Controllers.Fleet;
using Game.Controllers.Managers;
using Game.Entity;
using Game.UIControllers.HullSelector;
using Game.UIControllers.HullSelector.Components;
using Game.UIControllers.ShipFactory.Components;
using Game.UIControllers.FleetManagerDialogV2.Components;
using System;
using UnityEngine;
using Game.UIControllers.Common.MultiStateButton;

namespace Game.UIControllers.FleetManagerDialog.Components.Mobile
{
    public class MobileShipDetailsPanel : ShipDetailsPanel
    {
        #region Object Refs

        public MultiStateButton mStatsButton;

        #endregion

        private static Lib.Core.Logging.Logger log = Lib.Core.Logging.Log.GetLoggerForClass(typeof(MobileShipDetailsPanel));

        public void OnStatsClicked()
        {
            // The popup is queued on the warning-dialog layer, and OnStatsPopupLoaded receives the
            // loaded object.
            UIManager.Inst.QueueDialog("Ship Stats Popup", "UIAssets/Prefabs/Platforms/Mobile/FleetManager/Mobile-ShipStatsPopup.prefab", Call<GameObject>.Make(OnStatsPopupLoaded), RootView.LAYER_WARNING_DIALOGS, 0);
        }
        private void OnStatsPopupLoaded(object obj)
        {
            GameObject popup = obj as GameObject;
            MobileShipStatsPopup mobileShipStatsPopup = popup.GetComponent<MobileShipStatsPopup>();
            // The ship, parent dialog and trigger object are passed on so that the popup's scrap
            // action can close and flag the right hull.
            mobileShipStatsPopup.Init(mBaseShipController, mParentDialog, mTriggerObject);
        }

        #region Private Methods

        protected override void UpdatePanel()
        {
            if (mDisposing)
            {
                return;
            }

            // While waiting to set the Hull id we try every Update until we can set it 
            if (string.IsNullOrEmpty(mEmptyHullId))
            {
                // The empty-hull id is compared against fleet ids below, so that ships held in the
                // empty hull are not handled as fleet members.
                mEmptyHullId = RootView.Inst.BaseControl.GetMainBaseObject("EmptyHull").Id;
            }

            string fleet = string.Empty;
            string fleetId = string.Empty;
            ProxyFleet proxyFleet = null;

            if (mBaseShipController != null && mBaseShipController.CurrentContext != null)
            {
                
                // While the factory builds this ship, the refitting view replaces the buttons and
                // the method returns before any button states are set.
                if (mShipFactoryBusy && mCurrentBuildShipId == mBaseShipController.Id && mButtonGroup != null)
                {
                    mButtonGroup.SetActive(false);
                    mRefitting.Path = "/" + mShipFactoryController.FullContextStr;
                    mRefitting.gameObject.SetActive(true);
                    return;
                }
                else if (mButtonGroup != null && mButtonGroup.activeSelf == false)
                {
                    mRefitting.gameObject.SetActive(false);
                    mButtonGroup.SetActive(true);
                }

                fleet = mBaseShipController.CurrentContext.GetRawValue("Fleet") as string;
                if (!string.IsNullOrEmpty(fleet))
                {
                    // The fleet id is the last dot-separated segment of the path, so
                    // "instances.base.Fleet3" gives "Fleet3".
                    string[] split = fleet.Split(new[]{'.'});
                    fleetId = split[split.Length - 1];
                    if (!string.IsNullOrEmpty(fleetId) && !string.IsNullOrEmpty(mEmptyHullId) && fleetId != mEmptyHullId)
                    {
                        proxyFleet = FleetManager.Inst.GetFleetFromBaseId(fleetId);
                        if (proxyFleet != null)
                        {
                            string state = proxyFleet.GetSimpleState();
                            // In these four fleet states, stats stays available but changing fleet
                            // and refitting are blocked.
                            if (state == "battle" || state == "destroyed" || state == "normal" || state == "repairing")
                            {
                                mStatsButton.ButtonEnabled = true;
                                mFleetButton.ButtonEnabled = false; 
                                ShowRefitButton(false);
                                return;
                            }
                        }
                    }
                    
                    // update refit button and health button state
                    float health;
                    // Health below 1 counts as damaged and hides refit; a missing health value
                    // takes the else branch.
                    if (mBaseShipController.CurrentContext.TryGetValue("health", out health) && health < 1f)
                    {
                        mStatsButton.ButtonEnabled = true;
                        mFleetButton.ButtonEnabled = true;
                        ShowRefitButton(false);
                    }
                    else
                    {
                        mStatsButton.ButtonEnabled = true;
                        mFleetButton.ButtonEnabled = true;
                        // Refit is hidden while the factory is busy and either the ship's mass is
                        // fine or the factory is in its "repair" state; otherwise it is shown.
                        if (mShipFactoryBusy && (mBaseShipController.IsMassOk || mShipFactoryController.GetCurrentStateTag() == "repair"))
                        {
                            ShowRefitButton(false);
                        }
                        else
                        {
                            ShowRefitButton(true);
                        }
                    }
                
                    return;
                }
            }
            else
            {
                // With no ship controller or context, all three buttons are turned off.
                mStatsButton.ButtonEnabled = false;
                mFleetButton.ButtonEnabled = false;
                ShowRefitButton(false);
                return;
            }
            
            // Only reached when a ship controller exists but its Fleet value is empty; the values
            // involved are logged and all buttons are disabled.
            log.Info("Hull.cs state not set issue with - BaseShipController:", (mBaseShipController == null), " fleet:", string.IsNullOrEmpty(fleet) ? "true" : fleet, " Fleet Id:", string.IsNullOrEmpty(fleetId) ? "true" : fleetId, " EmptyHullId", string.IsNullOrEmpty(mEmptyHullId) ? "true" : mEmptyHullId, " proxyFleet:", (proxyFleet == null));
            
            mStatsButton.ButtonEnabled = false;
            mFleetButton.ButtonEnabled = false;
            ShowRefitButton(false);
        }
        #endregion
    }
}
