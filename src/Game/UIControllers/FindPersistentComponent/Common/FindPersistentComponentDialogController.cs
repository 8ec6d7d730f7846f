/*
 * Lists the equipped persistent components of one item type in a table, sorted by type data, and
 * lets the player go on to refit a ship. Init subscribes to the right panel's refit event, looks
 * up the main ShipFactory module and fills the table. A refit press closes every dialog, then
 * queues a refit dialog when the factory is powered or spawns the unpowered-module dialog when it
 * is not. The subscription is removed on destroy.
 */
using Game.Controllers.Base;
using Game.Entity;
using Game.UIControllers.Common;
using Game.UIControllers.ShipFactoryDialog.InitData;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Components.GUI;
using Lib.Engine.GameData;
using Lib.Engine.UIManagement;
using System;
using System.Collections.Generic;

namespace Game.UIControllers.FindPersistentComponent.Common
{
    public class FindPersistentComponentDialogController : DialogController
    {
        [UnityEngine.SerializeField] private DynamicTaldevexTableComponent m_Table;
        [UnityEngine.SerializeField] private FindPersistentComponentRightPanel m_RightPanel;

        protected ModuleController mShipFactoryController; // Ship factory controller.

        private static readonly Logger log = Log.GetLoggerForClass(typeof(FindPersistentComponentDialogController));

        public void Init(string itemType)
        {
            // Removing before adding keeps a repeated Init from subscribing the handler twice.
            m_RightPanel.OnRefitButtonPressed -= HandleOnRefitButtonPressed;
            m_RightPanel.OnRefitButtonPressed += HandleOnRefitButtonPressed;

            // The "as" cast yields null if the object is not a ModuleController; the factory is
            // checked only when refit is pressed.
            mShipFactoryController = Singleton<RootView>.Inst.BaseControl.GetMainBaseObject("ShipFactory") as ModuleController;

            PopulateList(itemType);
        }

        protected override void OnTaldevexDestroy()
        {
            m_RightPanel.OnRefitButtonPressed -= HandleOnRefitButtonPressed;

            base.OnTaldevexDestroy();
        }

        private void PopulateList(string itemType)
        {
            List<string> itemList = PersistentComponentController.GetEquippedListOfType(itemType);
            // Sorting happens before the table is filled, so rows appear in sort order.
            SortItemsList(itemList);
            m_Table.AddItems(itemList, true);
        }

        public void HandleOnRefitButtonPressed(BaseShipController shipController)
        {
            // Every dialog is closed first, whatever happens next.
            CloseAll();
            if (mShipFactoryController.IsAlive())
            {
                if (mShipFactoryController.IsPowered)
                {
                    Singleton<UIManager>.Inst.QueueDialog(new RefitShipInitData(shipController));
                }
                else
                {
                    Singleton<RootView>.Inst.SpawnModuleUnpoweredDialog(mShipFactoryController.FullContextStr, true);
                }
            }
            else
            {
                // If the factory is not alive, nothing opens and only a remote error is logged.
                log.Remote("ERROR.FindPersistentComponentDialogController.HandleOnRefitButtonPressed", "Ship Factory Controller is null or disposed.");
            }
        }

        /// <summary>
        /// Sorts the items to be displayed in the list
        /// </summary>
        /// <param name="itemList">List that should be sorted</param>
        private static void SortItemsList(List<string> itemList)
        {
            // Orders by type.sortOrder ascending, then type.objectorder, with missing values as 0;
            // for A(1,5), B(1,2) and C(0,9) the order is C, B, A.
            itemList.Sort(delegate(string first, string second)
                          {
                              Context row1 = Context.Root.Get(first);
                              Context row2 = Context.Root.Get(second);

                              int sortOrder1 = row1.GetValueOrElse("type.sortOrder", 0);
                              int sortOrder2 = row2.GetValueOrElse("type.sortOrder", 0);

                              if(sortOrder1 == sortOrder2)
                              {
                                  int objOrder1 = row1.GetValueOrElse("type.objectorder", 0);
                                  int objOrder2 = row2.GetValueOrElse("type.objectorder", 0);
                                  return objOrder1.CompareTo(objOrder2);
                              }
                              else
                              {
                                  return sortOrder1.CompareTo(sortOrder2);
                              }
                          });
        }
    }
}
