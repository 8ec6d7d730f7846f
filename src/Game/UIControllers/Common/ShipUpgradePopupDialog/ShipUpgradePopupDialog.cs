/*
 * Shows a popup that lists a ship hull's marks as tabs and writes the keys that bound UI reads
 * into the shared context node "dialog.shipUpgrade". Each Init overload finds the hull's mark key
 * and builds the ordered mark list from it. It then disables the tabs for earlier marks and
 * selects the default tab. Selecting a tab updates the selected mark, the path and the paper doll,
 * and shows the upgrade button only for the ship's next upgrade. Upgrading queues a confirmation
 * dialog or opens crafting, and a finished upgrade re-initialises with the new ship or closes at
 * the last mark.
 */
using Game.Controllers.Base;
using Game.Entity;
using Game.UIControllers.Common.ContextTabComponents;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Components;
using Lib.Engine.GameData;
using Lib.Engine.UIManagement;
using System.Collections.Generic;
using UnityEngine;

namespace Game.UIControllers.Common.ShipUpgradePopupDialog
{
    public class ShipUpgradePopupDialog : DialogController
    {
        #region CONST
        /// <summary>
        /// Context node shared with the bound UI; OnTaldevexDestroy clears its data so the next
        /// popup starts empty.
        /// </summary>
        private const string CONTEXT_STR = "dialog.shipUpgrade";
        #endregion
        #region member var
        [SerializeField]
        private ContextTabManager m_TabManager = null;
        [SerializeField]
        private ContextPathComponent m_PathComponent = null;
        [SerializeField]
        private ContextStatsComparisonList m_StatList = null;
        [SerializeField]
        private GameObject m_ShipResistanceInfo = null;
        [SerializeField]
        private GameObject m_UpgradeButton = null;
        [SerializeField]
        private PaperDollComponent m_PaperDollComponent = null;
        #endregion

        /// <summary>
        /// Set only by the ship overload of Init; while it stays null, tab selection never toggles
        /// the upgrade button and OnUpgradeClick does nothing.
        /// </summary>
        protected BaseShipController mBaseShipController = null;
        /// <summary>
        /// Ordered marks: the base hull first, then upgrade targets that pass the tech check;
        /// OnShipUpgraded treats the last entry as the final mark.
        /// </summary>
        private List<string> mAvailableMarks = null;
        private Context mCurrentCon = null;

        /// <summary>
        /// Sets up the popup for an owned ship (isStatsPopup 0), writing the core and current ship
        /// keys as "&gt;!/objects." strings.
        /// </summary>
        public void Init(BaseShipController controller)
        {
            mBaseShipController = controller;
            gameObject.SetContext(controller.FullContextStr);

            string initType = controller.CurrentContext.GetValueOrElse("type.type", string.Empty);
            mCurrentCon = Context.Root.Get(CONTEXT_STR);
            mCurrentCon["isStatsPopup"] = 0;
            string markKey = MarkLookupKey(initType);
            mCurrentCon["coreShip"] = ">!/objects." + markKey;
            mCurrentCon["baseShip"] = ">!/objects." + initType;

            mAvailableMarks = AvailableMarkTypeList(initType);
            if (mAvailableMarks != null)
            {
                // OnShipUpgraded calls Init again with the upgraded ship, so the tabs are built
                // only the first time and keep the original mark list.
                if (!m_TabManager.HasBeenInit)
                {
                    m_TabManager.Init(mAvailableMarks);
                }

                // The current type is disabled along with every mark before it, so only later
                // marks stay selectable; for marks [A,B,C] with current B, A and B are disabled
                // and C stays enabled.
                m_TabManager.DisableTab(initType);
                foreach (var itr in mAvailableMarks)
                {
                    if (itr != initType)
                    {
                        m_TabManager.DisableTab(itr);
                    }
                    else
                    {
                        break;
                    }
                }

                // Registering unsubscribes first, so calling Init again does not add the tab
                // handler twice.
                RegisterControllerEvents();
                m_TabManager.SelectDefaultTab();
            }
        }

        /// <summary>
        /// Stats-only view of an item type: hides resistance info and the upgrade button and sets
        /// isStatsPopup to 1. Tabs are always initialised here, and the current type stays enabled;
        /// for [A,B,C] with B, only A is disabled.
        /// </summary>
        public void Init(string itemType)
        {
            gameObject.SetContext("/objects." + itemType);
            m_ShipResistanceInfo.SetActive(false);
            m_UpgradeButton.SetActive(false);
            mCurrentCon = Context.Root.Get(CONTEXT_STR);
            mCurrentCon["isStatsPopup"] = 1;
            string markKey = MarkLookupKey(itemType);
            mCurrentCon["coreShip"] = ">!/objects." + markKey;
            mCurrentCon["baseShip"] = ">!/objects." + itemType;

            mAvailableMarks = AvailableMarkTypeList(itemType);
            if (mAvailableMarks != null)
            {
                m_TabManager.Init(mAvailableMarks);
                foreach (var itr in mAvailableMarks)
                {
                    if (itr != itemType)
                    {
                        m_TabManager.DisableTab(itr);
                    }
                    else
                    {
                        break;
                    }
                }

                RegisterControllerEvents();
                m_TabManager.SelectDefaultTab();
            }
        }

        protected override void OnTaldevexDestroy()
        {
            UnregisterControllerEvents();
            // Root is checked before clearing, because teardown can run when no root context
            // exists.
            if (Context.Root != null)
            {
                Context.Root.ClearData(CONTEXT_STR);
            }

            base.OnTaldevexDestroy();
        }

        protected virtual void RegisterControllerEvents()
        {
            UnregisterControllerEvents();
            if (m_TabManager != null)
            {
                m_TabManager.OnNewTabSelected += HandleOnNewTabSelected;
            }
        }

        /// <summary>
        /// Also drops the OnShipUpgraded subscription that OnUpgradeShipPopupLoaded may have added.
        /// </summary>
        protected virtual void UnregisterControllerEvents()
        {
            if (m_TabManager != null)
            {
                m_TabManager.OnNewTabSelected -= HandleOnNewTabSelected;
            }
            if (Singleton<RootView>.Inst.BaseControl != null)
            {
                Singleton<RootView>.Inst.BaseControl.OnShipUpgraded -= OnShipUpgraded;
            }
        }

        private void HandleOnNewTabSelected(string id)
        {
            mCurrentCon["selectedMark"] = ">!/objects." + id;
            if (m_UpgradeButton != null && mBaseShipController != null)
            {
                // The button shows only when the selected tab matches the ship's first upgradeInfo
                // target; an empty value matches no tab id.
                string upgradeTypeStr = mBaseShipController.CurrentContext.GetValueOrElse("type.upgradeInfo.0.upgradesTo.type", string.Empty);
                m_UpgradeButton.SetActive(upgradeTypeStr == id);
            }
            if (m_PathComponent != null)
            {
                m_PathComponent.Path = "/objects." + id;
            }
            if (m_PaperDollComponent != null)
            {
                m_PaperDollComponent.UpdateBind();
                m_PaperDollComponent.ResetFlipButtonState();
            }
        }

        /// <summary>
        /// Returns null when no mark key is found, and the callers then skip tab setup; it returns
        /// an empty list when the hull lookup misses. The first hull key is added first. Each key
        /// with an upgradesTo target adds that target if the player's tech is at least the
        /// requirement. For example, requirement 3 with tech 2 is skipped. A missing requirement
        /// defaults to -1 and passes any tech of -1 or more.
        /// </summary>
        private List<string> AvailableMarkTypeList(string itemType)
        {
            string markKey = MarkLookupKey(itemType);
            if (string.IsNullOrEmpty(markKey)) { return null; }

            List<string> outKeys = new List<string>();
            List<string> outList = new List<string>();
            if (Singleton<RootView>.Inst.HullMarkLookupDictionary().TryGetValue(markKey, out outKeys))
            {
                if (outKeys != null)
                {
                    outList.Add(outKeys[0]);

                    //Check for higer tier upgrades
                    foreach (string key in outKeys)
                    {
                        Context upgradeDataContext = Context.Root.Get("/objects." + key);
                        string upgradeToType = upgradeDataContext.GetValueOrElse<string>("upgradeInfo.0.upgradesTo.type", string.Empty);
                        if (!string.IsNullOrEmpty(upgradeToType))
                        {
                            int techVersionRequirement = upgradeDataContext.GetValueOrElse<int>("upgradeInfo.0.upgradeResearchType.techVersion", -1);
                            int userTechVersion = Context.Root.GetValueOrElse<int>("instances.base.GameFeatures.tech", -1);
                            if (userTechVersion >= techVersionRequirement)
                            {
                                outList.Add(upgradeToType);
                            }
                        }
                    }
                }
            }

            return outList;
        }

        /// <summary>
        /// Prefers the object's coreHullRef, falls back to its type, and otherwise returns an empty
        /// string, which AvailableMarkTypeList reads as no marks.
        /// </summary>
        private string MarkLookupKey(string itemType)
        {
            Context data = Context.Root.Get("/objects." + itemType);
            string markKey = data.GetValueOrElse("coreHullRef", string.Empty);
            if (!string.IsNullOrEmpty(markKey))
            {
                return markKey;
            }

            string typeValue = data.GetValueOrElse("type", string.Empty);
            if (!string.IsNullOrEmpty(typeValue))
            {
                return typeValue;
            }

            return string.Empty;
        }

        #region Buttons
        public void OnUpgradeClick()
        {
            if (mBaseShipController == null) { return; }

            // With a positive consumable display count, a confirmation dialog is queued on the
            // warning layer; otherwise crafting opens to the upgrade recipe if one is defined.
            if (mBaseShipController.CurrentContext.GetValueOrElse("type.consumableContext.displayCount", 0) > 0)
            {
                Singleton<UIManager>.Inst.QueueDialog(
                    "Upgrade Ship",
                    "GameAssets/UI/Prefabs/Desktop/FleetManager/ShipUpgradeDialog.prefab",
                    Call<GameObject>.Make(OnUpgradeShipPopupLoaded), RootView.LAYER_WARNING_DIALOGS, 0);
            }
            else
            {
                string upgradeRecipeType = mBaseShipController.CurrentContext.GetValueOrElse("type.upgradeInfo.0.recipeType.type", string.Empty);
                if (!string.IsNullOrEmpty(upgradeRecipeType))
                {
                    Singleton<GameEventManager>.Inst.SpawnCraftingDialog(
                        global::Game.UIControllers.Crafting.Web.CraftingDialog.OPEN_TO_TAB.DONT_CARE, upgradeRecipeType);
                }
            }
        }

        /// <summary>
        /// Runs when the queued dialog has loaded, and hands it the ship and the consumable's
        /// product type.
        /// </summary>
        private void OnUpgradeShipPopupLoaded(GameObject dialog)
        {
            ShipUpgrade.ShipUpgradeDialog shipUpgradeDialog = dialog.GetComponent<ShipUpgrade.ShipUpgradeDialog>();
            if (shipUpgradeDialog != null)
            {
                string upgradeTargetType = mBaseShipController.CurrentContext.GetValueOrElse("type.consumableContext.type.product", string.Empty);
                if (!string.IsNullOrEmpty(upgradeTargetType))
                {
                    if (Singleton<RootView>.Inst.BaseControl != null)
                    {
                        // Remove-then-add keeps a single OnShipUpgraded subscription even if the
                        // dialog is loaded more than once.
                        Singleton<RootView>.Inst.BaseControl.OnShipUpgraded -= OnShipUpgraded;
                        Singleton<RootView>.Inst.BaseControl.OnShipUpgraded += OnShipUpgraded;
                    }
                    
                    shipUpgradeDialog.Init(mBaseShipController, upgradeTargetType);
                }
            }
        }

        /// <summary>
        /// One-shot handler: it unsubscribes first, then closes when the ship reached the final
        /// mark, or re-runs Init with the upgraded ship so tabs up to its new type become disabled.
        /// </summary>
        private void OnShipUpgraded(BaseShipController ship, string upgradedFromId)
        {
            if (Singleton<RootView>.Inst.BaseControl != null)
            {
                Singleton<RootView>.Inst.BaseControl.OnShipUpgraded -= OnShipUpgraded;
            }

            // With marks [A,B,C], upgrading to C closes the popup; upgrading to B re-initialises
            // it.
            if (ship.ShipType == mAvailableMarks[mAvailableMarks.Count - 1])
            {
                Close();
            }
            else
            {
                Init(ship);
            }
        }
        #endregion
    }
}
