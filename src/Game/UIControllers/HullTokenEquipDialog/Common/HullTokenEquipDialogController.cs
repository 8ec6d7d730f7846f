/*
 * Shows a table of the player's available ships of one type, sorted by sort order and fleet index,
 * for spending an upgrade token on one. Init registers the handlers, sets the ship-type context
 * path and fills the table. The right panel's equip button opens a modal ship-upgrade dialog for
 * the chosen ship. After each upgrade, the old ship's entry is removed and the table is rebuilt,
 * or the dialog closes once no tokens are left.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Lib.Core;
using Lib.Core.Utils;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Engine.Audio;
using Lib.Engine.UIManagement;
using Lib.Engine.Components;
using Lib.Engine.Components.GUI;
using Lib.Engine.GameData;
using Game.Entity;
using Game.Controllers;
using Game.Controllers.Base;
using Game.UIControllers.ShipUpgrade;

namespace Game.UIControllers.HullTokenEquipDialog.Common
{
    public class HullTokenEquipDialogController : DialogController
    {
        [SerializeField]
        private DynamicTaldevexTableComponent m_Table = default;

        [SerializeField]
        private HullTokenEquipRightPanel m_RightPanel = default;

        [SerializeField]
        private ContextPathComponent m_ShipPath = default;

        private string mShipType;
        private List<string> mShips;
        /// <summary>
        /// Full context paths of the listed ships; the table is always rebuilt from this list.
        /// </summary>
        private List<string> mShipContexts;

        #region Public API

        /// <summary>
        /// Each handler is removed before it is added, so calling Init again leaves one
        /// subscription each. For shipType "frigate" the path becomes "/objects.frigate".
        /// </summary>
        public void Init(string shipType)
        {
            m_RightPanel.OnEquipButtonPressed -= HandleOnEquipButtonPressed;
            m_RightPanel.OnEquipButtonPressed += HandleOnEquipButtonPressed;
            Singleton<RootView>.Inst.BaseControl.OnShipUpgraded -= HandleOnShipUpgraded;
            Singleton<RootView>.Inst.BaseControl.OnShipUpgraded += HandleOnShipUpgraded;

            mShipType = shipType;
            m_ShipPath.Path = StringUtil.EmptyStringBuilder.Append("/objects.").Append(shipType).ToString();

            PopulateList();
        }

        protected override void OnTaldevexDestroy()
        {
            m_RightPanel.OnEquipButtonPressed -= HandleOnEquipButtonPressed;
            Singleton<RootView>.Inst.BaseControl.OnShipUpgraded -= HandleOnShipUpgraded;

            base.OnTaldevexDestroy();
        }

        /// <summary>
        /// Keeps only ships that are available and whose ShipType matches mShipType exactly.
        /// </summary>
        private void PopulateList()
        {
            mShipContexts = new List<string>();
		
			foreach (BaseShipController controller  in Singleton<RootView>.Inst.BaseControl.FindAllObjectsOf<BaseShipController>())
			{
				if(controller.IsAvailableShip && mShipType == controller.ShipType)
				{
                    mShipContexts.Add(controller.FullContextStr);
                }
			}

            mShipContexts = SortList(mShipContexts);
            m_Table.AddItems(mShipContexts, true);
        }

        /// <summary>
        /// Clears the table and re-adds every entry of mShipContexts in its stored order.
        /// </summary>
        private void UpdateList()
        {
            m_Table.Clear(true);
            m_Table.AddItems(mShipContexts, true);
        }

        /// <summary>
        /// Sorts in place and returns the same list. Higher sortOrder comes first, missing counts
        /// as 0; ties go by ascending Fleet.index, missing counts as -1. For example, orders 5 and
        /// 2 give 5 first; equal orders with indexes 3 and 0 give 0 first.
        /// </summary>
        private List<string> SortList(List<string> list)
        {
            list.Sort((x, y) =>
            {
                Context xCxt = Context.Root.Get(x);
                Context yCxt = Context.Root.Get(y);

                int xValue = xCxt.GetValueOrElse("type.sortOrder", 0);
                int yValue = yCxt.GetValueOrElse("type.sortOrder", 0);

                if (xValue != yValue)
                    return yValue.CompareTo(xValue);

                int xIndex = xCxt.GetValueOrElse("Fleet.index", -1);
                int yIndex = yCxt.GetValueOrElse("Fleet.index", -1);

                return xIndex.CompareTo(yIndex);
            });

            return list;
        }

        #endregion

        #region Event Handlers

        private void HandleOnShipUpgraded(global::Game.Controllers.Base.BaseShipController controller, string previousId)
        {
            // The upgrade ship command only lets the ship upgrade, but we don't actually update the player ship object until the server responds that the ship instance was successfully updated.
            // This is done to make sure we have everything in the packet to create the new instance. This ensures there is never a time when there is no object data for the ship.
            // When we receive the response, we actually delete the old instance and then fire the OnShipUpgraded event with the new controller we created.

            mShipContexts.Remove(StringUtil.EmptyStringBuilder.Append("instances.base.").Append(previousId).ToString());
            Singleton<AudioEngine>.Inst.Play(Singleton<AudioEngine>.Inst.GetSoundFromBankName("uishipupgrade", null));

            // Reads the token's display count under the ship-type path; 0 or a missing value
            // closes the dialog instead of refreshing it.
            int count = Context.Root.Get(m_ShipPath.FullContextPath).GetValueOrElse("consumableContext.displayCount", 0);

            if (count > 0)
            {
                UpdateList();
            }
            else
            {
                Close();
            }
        }

        /// <summary>
        /// The selected controller is carried through the load callback, so the popup is
        /// initialised for that ship once the prefab loads.
        /// </summary>
        public void HandleOnEquipButtonPressed(BaseShipController shipController)
        {
            Singleton<UIManager>.Inst.QueueDialog("Upgrade Ship", "GameAssets/UI/Prefabs/Desktop/FleetManager/ShipUpgradeDialog.prefab",
                Call<GameObject>.Make<BaseShipController>(OnUpgradeShipPopupLoaded, shipController),
                modal: UIManager.Modals.Modal);
        }

        /// <summary>
        /// The popup is left uninitialised if it has no ShipUpgradeDialog or the ship type names no
        /// token product.
        /// </summary>
        private void OnUpgradeShipPopupLoaded(GameObject dialog, BaseShipController shipController)
        {
            ShipUpgradeDialog dlg = dialog.GetComponent<ShipUpgradeDialog>();
            if (dlg != null)
            {
                string tokenUid = shipController.CurrentContext.GetValueOrElse<string>("type.consumableContext.type.product", string.Empty);

                if (!string.IsNullOrEmpty(tokenUid))
                {
                    dlg.Init(shipController, tokenUid);
                }
            }
        }

        #endregion
    }
}
