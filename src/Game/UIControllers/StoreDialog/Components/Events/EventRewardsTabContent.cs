/*
 * Rebuilds the event rewards list each time the event controller reports that prizes have loaded,
 * creating one row per prize group under a UITable from one of two row prefabs. Rows from the
 * previous load are destroyed first, and each new row is initialised with the shared controller
 * and its group. Adding the rows enables Update, which asks the table to reposition one frame
 * later and then turns itself off again.
 */
namespace Game.UIControllers.StoreDialog.Components.Events
{
    using global::Game.Controllers;
    using global::Game.Controllers.Base;
    using global::Game.UIControllers.Common.Tab;
    using global::Game.UIControllers.Event.Utils;
    using Lib.Core.Process;
    using Lib.Core.Utils;
    using System.Collections.Generic;
    using UnityEngine;

    /// <summary>
    /// Handles displaying the prizes of the event in the Rewards dialog
    /// </summary>
    public sealed class EventRewardsTabContent : EventTabContent
    {
        #region Attributes

        /// <summary>
        /// Row prefab used for any group whose prize count is not above one, including an empty
        /// group.
        /// </summary>
        [SerializeField]
        private GameObject SingleRewardRow;

        [SerializeField]
        private GameObject DoubleRewardRow;

        [SerializeField]
        private UITable ItemTable;
                                            
        /// <summary>
        /// Rows created by the most recent prize load; null before the first load, and destroyed
        /// and replaced on every reload.
        /// </summary>
        private List<EventPrizeRowController> mPrizeRows = null;
        
        /// <summary>
        /// Set by HandleOnPrizesLoaded and read by Update together with mFrameCount to delay the
        /// table reposition.
        /// </summary>
        private bool mTableReposition = false;
        private int mFrameCount = 0;
        #endregion
                
        #region Public methods        

        /// <summary>
        /// Adds no subscriptions of its own; the base class registers the controller events.
        /// </summary>
        protected override void RegisterForControllerEvents()
        {
            base.RegisterForControllerEvents();
        }

        protected override void ClearControllerEvents()
        {
            base.ClearControllerEvents();           
        }

        #endregion

        #region Private/Protected methods        

        protected override void HandleOnPrizesLoaded()
        {
            // Destroys the rows of an earlier load so that repeated loads do not stack rows; null
            // entries are skipped.
            if (mPrizeRows != null)
            {
                for (int i = 0; i < mPrizeRows.Count; i++)
                {
                    if (mPrizeRows[i] != null)
                    {
                        NGUITools.Destroy(mPrizeRows[i].gameObject);
                    }
                }
            }

            // The depth is computed once before any row is added, so every new row gets the same
            // depth offset.
            int depth = NGUITools.CalculateNextDepth(ItemTable.gameObject);

            mPrizeRows = new List<EventPrizeRowController>();            
            var prizes = mController.PrizeGroups;
            for (int i = 0; i < prizes.Count; i++)
            {
                var group = prizes[i];

                GameObject prefab = SingleRewardRow;
                // For example, a group with two prizes uses DoubleRewardRow, while a group with
                // one or zero prizes keeps SingleRewardRow.
                if (group.Prizes.Count > 1)
                {
                    prefab = DoubleRewardRow;
                }

                GameObject itemGO = NGUITools.AddChild(this.ItemTable.gameObject, prefab);                
                // Gives each row a zero-padded three-digit name, so index 7 becomes "007".
                itemGO.name = i.ToString("000");
                EventPrizeRowController controller = itemGO.GetComponent<EventPrizeRowController>();
                controller.Init(mController, group);
                
                // Shifts the new row's widgets by the depth computed before the loop.
                NGUITools.AdjustDepth(itemGO, depth);

                mPrizeRows.Add(controller);
            }

            // Resetting the counter makes every reload wait one frame again before repositioning.
            mTableReposition = true;
            mFrameCount = 0;
            this.enabled = true;

            // The base call swaps the loading container for the prize content.
            base.HandleOnPrizesLoaded();
        }
                
        protected override void OnTaldevexDestroy()
        {
           
            base.OnTaldevexDestroy();
        }
       
        #endregion

        /// <summary>
        /// Runs only while the component is enabled; HandleOnPrizesLoaded enables it and the
        /// reposition branch disables it.
        /// </summary>
        void Update()
        {
            if (mTableReposition)
            {
                // Waits one extra frame after the rows are added, then repositions once and
                // disables Update, so it does not reposition again until new rows are loaded.
                if (mFrameCount > 0)
                {
                    ItemTable.repositionNow = true;
                    this.enabled = false;
                }
                else
                {
                    mFrameCount++;
                }
            }
        }
    }
}
