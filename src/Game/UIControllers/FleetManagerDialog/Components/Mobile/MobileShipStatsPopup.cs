/*
 * A popup that shows a ship's hull layout as a paper doll, together with a scrap button. Init
 * binds the dialog context to the ship, asks DataManager for the hull layout prefab, stores the
 * parent dialog and trigger object, and disables scrap where the ship can't be scrapped. When the
 * prefab arrives, OnHullLoaded adds it under the container. Update then waits a few frames before
 * InitPaperDollSlots fills the slots. OnScrapClick sends a recycle request, flags the triggering
 * Hull when the popup came from the hull selector, and closes the popup.
 */
using Lib.Core.Data;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Components;
using Lib.Engine.UIManagement;
using Game.Controllers.Base;
using Game.Controllers.Fleet;
using Game.Controllers.Managers;
using Game.Entity;
using Game.UIControllers.Common.MultiStateButton;
using Game.UIControllers.HullSelector;
using Game.UIControllers.HullSelector.Components;
using Game.UIControllers.ShipFactory.Components;
using System;
using UnityEngine;

namespace Game.UIControllers.FleetManagerDialog.Components.Mobile
{
    public class MobileShipStatsPopup : DialogController
    {

        #region Object refs

        public MultiStateButton mScrapButton;  // Scrap ship button

        public GameObject mInfo;		// information box object

        public ContextPathComponent mFleetBind;  // Bound to the fleet in the ship's current context
        public ContextPathComponent mDialogContext; // Bound to the Ship's base object

        public UIWidget mPaperDollContainer; // Container for the paper doll
        public GameObject mEquipItemPrefab;

        #endregion

        #region Paper Doll Config
        /// <summary>
        /// Applied to the loaded doll's layout image so that the layout shows faintly behind the
        /// slots.
        /// </summary>
        public float mPaperDollLayoutImageAlpha = 0.45f;

        #endregion

        #region Private vars

        private string mCurrentBuildId;
        private ModuleController mShipFactoryController;
        private ModuleController mRepairYard;
        private BaseShipController mBaseShipController;
        
        // paper doll
        private GameObject mCurrentPaperDoll;
        private HullSlotGroup mLoadingGroup = null;
        /// <summary>
        /// Set by OnHullLoaded and cleared by OnHullInitComplete; while it is true, Update counts
        /// frames in mWaitCounter.
        /// </summary>
        private bool mLoadingDoll = false;
        private int mWaitCounter = 0;
                                     
        private DialogController mParentDialog;
        private GameObject mTriggerObject;
        
        #endregion
        #region Public methods

        public void Init(BaseShipController ship, DialogController parentDialog, GameObject triggerObject)
        {
            // For a null ship nothing is stored, including the parent and trigger, so scrap later
            // does nothing.
            if (ship == null)
            {
                return;
            }
           
            mBaseShipController = ship;
            mDialogContext.Path = mBaseShipController.FullContextStr;
            LoadPaperDoll();
            mParentDialog = parentDialog;
            mTriggerObject = triggerObject;
            UpdateState();
       }

        protected virtual void Update()
        {
            // The counter runs 0 to 1 to 2 on successive Updates, so the slots are filled on the
            // third Update after the doll is added.
            if (mLoadingDoll)
            {
                if (mWaitCounter == 2)
                {
                    OnHullInitComplete();
                }
                else
                {
                    mWaitCounter++;
                }
            }
        }

        #endregion

        #region  Paperdoll Methods
        private void LoadPaperDoll()
        {
            string type;
            mBaseShipController.CurrentContext.TryGetValue("type.type", out type);
            // The prefab path is built from the ship's "type.type"; a type of "Frigate" loads
            // ".../HullLayouts/Flipped/Frigate.prefab". The ship is also passed through to
            // OnHullLoaded.
            DataManager.Inst.Load<BaseShipController>("GameAssets/UI/Prefabs/Shared/HullLayouts/Flipped/" + type + ".prefab", OnHullLoaded, mBaseShipController);
        }

        private void OnHullLoaded(object obj, BaseShipController ship)
        {
            GameObject objectRef = obj as GameObject;
            DebugUtils.Assert(obj != null, "OnHullLoaded: obj is null");

            // The doll is added under the container, and its depth is adjusted from the container
            // widget's depth so that it draws with the popup.
            GameObject newDoll = NGUITools.AddChild(mPaperDollContainer.gameObject, objectRef);
            NGUITools.AdjustDepth(newDoll, mPaperDollContainer.GetComponent<UIWidget>().depth);
            mCurrentPaperDoll = newDoll;
            mLoadingGroup = mCurrentPaperDoll.GetComponent<HullSlotGroup>();
            if (mLoadingGroup != null)
            {
                mLoadingGroup.LayoutImage.alpha = mPaperDollLayoutImageAlpha;
                mLoadingGroup.PaperDoll = true;
            }
            // The counter is reset on each load, so a later load waits its frames again.
            mWaitCounter = 0;
            mLoadingDoll = true;
        }

        private void OnHullInitComplete()
        {
            // The flag is cleared first so that Update runs this method only once per load.
            mLoadingDoll = false;
            if (mLoadingGroup != null)
            {
                mLoadingGroup.InitPaperDollSlots(mBaseShipController, mEquipItemPrefab);
            }
        }
        #endregion

        #region Private utility methods
        /// <summary>
        /// This method only ever disables scrap and never enables it, so in every other case the
        /// button keeps its existing state.
        /// </summary>
        private void UpdateState()
        {
            if (mBaseShipController == null || mBaseShipController.CurrentContext == null)
            {
                return;
            }
            // Determine state of the hull area
            string fleet = mBaseShipController.CurrentContext.GetRawValue("Fleet") as string;
            // The fleet state check applies only to ships that belong to a fleet; the health check
            // applies to every ship.
            if (!string.IsNullOrEmpty(fleet))
            {
                // As in the details panel, the fleet id is the last dot-separated segment of the
                // Fleet path.
                string[] split = fleet.Split(new[] { '.' });
                var fleetId = split[split.Length - 1];
                var proxyFleet = FleetManager.Inst.GetFleetFromBaseId(fleetId);
                if (proxyFleet != null)
                {
                    string state = proxyFleet.GetSimpleState();
                    if (state == "battle" || state == "destroyed" || state == "normal" || state == "repairing")
                    {
                        mScrapButton.ButtonEnabled = false;
                        return;
                    }
                }
            }

            float health;
            // A ship below full health can't be scrapped, whether or not it is in a fleet.
            if (mBaseShipController.CurrentContext.TryGetValue("health", out health) && health < 1f)
            {
                mScrapButton.ButtonEnabled = false;
                return;
            }
        }
#endregion
       
#region Public Button Handlers

        public void OnScrapClick()
        {
            if (mBaseShipController != null)
            {
                RootView.Inst.BaseComms.RecycleRequest(mBaseShipController.Id);
                // Only a popup opened from a HullSelectorController with a trigger object marks
                // that Hull as queued for scrap.
                if (mParentDialog != null && (mParentDialog is HullSelectorController) == true && mTriggerObject != null)
                {
                    var hullRef = mTriggerObject.GetComponent<Hull>();
                    hullRef.QuedForScrap = true;
                }
                // The popup closes only when a ship was set; with no ship, clicking does nothing.
                Close();
            }
        }
    #endregion
}

}
