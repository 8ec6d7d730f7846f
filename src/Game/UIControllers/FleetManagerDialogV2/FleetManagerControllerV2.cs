/*
 * Drives the fleet manager dialog. Init resets the dialog's summary values in the
 * "dialog.fleetmanager" context and gathers every BaseFleetController from the base. It orders
 * them by their "index" context value and hands them to the fleet tab group. When a start fleet id
 * is given, the tab group's default selection is turned off and Update selects that fleet a few
 * frames later instead. Handlers for ship-slot double clicks, game feature flag changes and the
 * ship factory's context-menu changes are attached in Awake and Init, and OnTaldevexDestroy
 * detaches them.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Lib.Core;
using Lib.Core.Utils;
using Lib.Engine;
using Lib.Engine.GameData;
using Lib.Engine.UIManagement;
using Lib.Core.Logging;
using Lib.Engine.Event;
using Lib.Engine.Graphics;
using Game.Entity;
using Game.Controllers;
using Game.Controllers.Base;
using Game.Controllers.Fleet;
using Game.Controllers.Managers;
using Game.UIControllers.Common;
using Game.UIControllers.Common.Tab;
using Game.UIControllers.FleetManagerDialog.Components;
using Game.UIControllers.FleetManagerDialogV2.Components;

namespace Game.UIControllers.FleetManagerDialogV2
{
    public class FleetManagerControllerV2 : DialogController
    {
        private const string FLEET_MANAGER_DIALOG = "dialog.fleetmanager";

        public FleetManagerTabGroup mFleetTabGroupManager;
        public FleetDetails mFleetDetailsPanel;
        public GameObject mItemPrefab;
        [SerializeField] private TabGroupManager mShipSlotsGroupManager;

        private BaseController mController;
        private bool mInitialised;
        /// <summary>
        /// Set only when a non-empty start fleet id arrives; mSet then records that the one-time
        /// delayed selection has happened.
        /// </summary>
        private bool mSetFleet;
        private bool mSet;
        private ModuleController mShipFactoryCont;
        private string mStartFleetId = string.Empty;
        /// <summary>
        /// Counts Update calls made after Init; the start fleet is selected only once this reaches
        /// 2.
        /// </summary>
        private int mWait;

        protected override void Awake()
        {
            if (mShipSlotsGroupManager != null)
            {
                // Removing before adding keeps a single subscription even if Awake runs more than
                // once on this object.
                mShipSlotsGroupManager.OnTabDoubleClicked -= HandleOnTabDoubleClicked;
                mShipSlotsGroupManager.OnTabDoubleClicked += HandleOnTabDoubleClicked;
            }

            GameFeatureController inst = Singleton<RootView>.Inst.GameFeatures;

            if (inst != null)
            {
                inst.OnFlagChanged += HandleOnFlagChanged;
            }
        }

        public string StartFleetId
        {
            set
            {
                mStartFleetId = value;

                if (!string.IsNullOrEmpty(value))
                {
                    mSetFleet = true;
                }
            }
        }

        public BaseController Controller
        {
            get { return mController; }
        }

        void Update()
        {
            // Trace: after Init, the first two Update calls raise mWait from 0 to 2, and the third
            // selects the tab matching mStartFleetId; mSet stops any repeat. Before Init nothing
            // is counted.
            if (mSetFleet && !mSet)
            {
                if (mInitialised && mWait >= 2)
                {
                    mFleetTabGroupManager.SelectTabByString(mStartFleetId);
                    mSet = true;
                }
                else if (mInitialised && mWait < 2)
                {
                    mWait++;
                }
            }
        }

        public void Init(string id)
        {
            // Set first, because mSetFleet decides below whether the tab group picks its own
            // default tab.
            StartFleetId = id;
            Context ctx = Context.Root.Get(FLEET_MANAGER_DIALOG);
            // Resets the summary values shared through this context to 0 each time the dialog is
            // initialised.
            ctx["fleet.dps"] = 0;
            ctx["fleet.repair"] = 0;
            ctx["fleet.health"] = 0;
            ctx["fleet.shield"] = 0;
            ctx["ship.health"] = 0;
            mController = Singleton<RootView>.Inst.BaseControl;
            mShipFactoryCont = Singleton<RootView>.Inst.BaseControl.GetMainBaseObject("ShipFactory") as ModuleController;
            List<BaseFleetController> fleetControllers = Controller.FindAllObjectsOfAsList<BaseFleetController>();
            // Fleets lacking an "index" value count as 0; List.Sort is not stable, so fleets with
            // equal indices may come out in any order.
            fleetControllers.Sort(delegate(BaseFleetController a, BaseFleetController b) {
                int aIndex = a.CurrentContext.GetValueOrElse("index", 0);
                int bIndex = b.CurrentContext.GetValueOrElse("index", 0);
                return aIndex.CompareTo(bIndex);
            });
            // With a start fleet pending, the tab group skips its default so Update's delayed
            // selection is the only one.
            mFleetTabGroupManager.mSelectDefaultTab = !mSetFleet;
            mFleetTabGroupManager.InitTabsFromControllers(fleetControllers.ToArray());
            RegisterShipFactory();
            mInitialised = true;
            IsDismissable = true;
        }

        private void HandleOnTabDoubleClicked(global::Game.UIControllers.Common.Tab.Tab selectedTab)
        {
            // Only occupied FleetSlotV2 tabs react; other tab types and empty slots are ignored.
            if (selectedTab is FleetSlotV2)
            {
                FleetSlotV2 fleetSlot = (FleetSlotV2)selectedTab;

                if (fleetSlot.Occupied)
                {
                    mFleetDetailsPanel.mShipStatus.OnFleetClick();
                }
            } 
        }

        private void RegisterShipFactory()
        {
            // Init already looked the module up; the lookup is repeated here in case that returned
            // null.
            if (mShipFactoryCont == null)
            {
                mShipFactoryCont = Singleton<RootView>.Inst.BaseControl.GetMainBaseObject("ShipFactory") as ModuleController;
            }

            // Skipped if there is still no ShipFactory module after the second lookup.
            if (mShipFactoryCont != null)
            {
                mShipFactoryCont.OnContextMenuStateChange += OnShipFactoryStateChange;
            }
        }

        private void OnShipFactoryStateChange()
        {
        }

        protected override void OnTaldevexDestroy()
        {
            base.OnTaldevexDestroy();
            // Detaches the handlers added in Awake and RegisterShipFactory, with the same null
            // checks used when adding them.
            if (mShipFactoryCont != null)
            {
                mShipFactoryCont.OnContextMenuStateChange -= OnShipFactoryStateChange;
            }

            GameFeatureController inst = Singleton<RootView>.Inst.GameFeatures;

            if (inst != null)
            {
                inst.OnFlagChanged -= HandleOnFlagChanged;
            }

            if (mShipSlotsGroupManager != null)
            {
                mShipSlotsGroupManager.OnTabDoubleClicked -= HandleOnTabDoubleClicked;
            }
        }

        private void HandleOnFlagChanged(string name, object value)
        {
            // The value is unboxed as int, so this flag must be raised with an int; any other
            // boxed type throws here.
            if (name == "ignore_ry_damage" && (int)value == 0)
            {
                CloseAll();
            }
        }

        public void RefreshDialogStates()
        {
            mFleetTabGroupManager.Refesh();
        }
    }
}
