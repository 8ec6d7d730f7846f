namespace Game.UIControllers.CivilWar
{
    using System;
    using System.Collections.Generic;
    using global::Game.Controllers.Base;
    using global::Game.Entity;
    using Lib.Core;
    using Lib.Core.Process;
    using Lib.Core.Utils;
    using Lib.Engine.Analytics;
    using Lib.Engine.Components.GUI;
    using Lib.Engine.GameData;
    using Lib.Engine.UIManagement;
    using UnityEngine;

    /// <summary>
    /// Dialog showing the prizes of a civil war.
    /// </summary>
    public class WarPrizeTableDialogController : DialogController
    {
        /// <summary>
        /// This must stay equal to the panel's constant so all prize-screen events share one
        /// ui_set.
        /// </summary>
        private const string ANALYTIC_DIALOG_NAME = "CIVIL_WAR::prize_screen";

        [SerializeField]
        private DynamicTaldevexTableComponent m_Table;

        [SerializeField] // Used to open it up.
        private WarPrizeRightHandPanel m_RightHandPanel;

        [SerializeField] // Loading message under reward.
        private GameObject m_LoadingRoot;

        [SerializeField] // Content when not loading.
        private GameObject m_ContentRoot;

        private CivilWarController mCivilWarController;
        private string mCivilWarId = string.Empty;

        /// <summary>
        /// Gets the id of the civil war.
        /// </summary>
        public string CivilWarId
        { 
            get
            {
                return mCivilWarId;
            }
        }

        /// <summary>
        /// Function to initialize this object.
        /// </summary>
        /// <param name="type">The type of prizes.</param>
        /// <param name="id">The id of the civil war.</param>
        public void Init(string type, string id)
        {

            // Set the type in the context.
            Context ctx = Context.Root.Get("dialog.civilWarPrizes");
            // The type and points are written into a shared dialog context that the dialog's bound
            // widgets read.
            ctx["type"] = type;

            // Also set the awarded points in the current event.
            string points = Context.Root.GetValueOrElse("instances.base.PeakPlay.act." + id + ".parentEvent.points", "-1");

            ctx["points"] = points;
            mCivilWarId = id;

            // Grab the current event
            CivilWarController currentEvent = Singleton<RootView>.Inst.GetCivilWarById(id);
            mCivilWarController = currentEvent;
            
            // Then request prizes from it.
            mCivilWarController.RequestPrizes(type);

            // Set default loading state
            SetLoading(true);
            // Registration needs mCivilWarController, so it must follow the assignment above.
            RegisterEventListeners();
        }

        /// <summary>
        /// Clean up when destroyed.
        /// </summary>
        protected override void OnTaldevexDestroy()
        {
            // Clean up event listeners.
            DeregisterEventListeners();

            base.OnTaldevexDestroy();
        }

        /// <summary>
        /// Registers to event listeners so this response to certain events.
        /// </summary>
        private void RegisterEventListeners()
        {
            // Start by clearing out the list
            DeregisterEventListeners();

            if (mCivilWarController != null)
            {
                mCivilWarController.OnShopClosed += this.HandleOnShopClosed;
                mCivilWarController.OnPrizeData += PrizeData;
                mCivilWarController.OnForceDisposed += this.OnCivilWarControllerForceDisposed;
            }
        }

        /// <summary>
        /// Deregisters to event listeners so this no longer reponds to certain events.
        /// </summary>
        private void DeregisterEventListeners()
        {
            if (mCivilWarController != null)
            {
                mCivilWarController.OnShopClosed -= this.HandleOnShopClosed;
                mCivilWarController.OnPrizeData -= PrizeData;
                mCivilWarController.OnForceDisposed -= this.OnCivilWarControllerForceDisposed;
            }
        }

        /// <summary>
        /// Sets us to loading or not, putting things into one place.
        /// </summary>
        /// <param name="loading">Are we loading.</param>
        private void SetLoading(bool loading)
        {
            // Loading and content are always set to opposite states. Either root may be
            // unassigned.
            if (m_LoadingRoot != null)
            {
                m_LoadingRoot.SetActive(loading);
            }

            if (m_ContentRoot != null)
            {
                m_ContentRoot.SetActive(!loading);
            }
        }

        /// <summary>
        /// Force close to this dialog if the controller is forced to
        /// close, which allows other dialogs to spawn.
        /// </summary>
        private void OnCivilWarControllerForceDisposed()
        {
            // Closing on forced disposal keeps this dialog from holding a dead controller and
            // blocking later dialogs.
            Close();
        }

        #region back button actions
        /// <summary>
        /// Close this dialog.
        /// </summary>
        public override void Close()
        {
            // Nothing is logged once the controller is disposed, because its analytics description
            // is built from it.
            if (!Disposable.IsNullOrDisposed(mCivilWarController))
            {
                Singleton<AnalyticsService>.Inst.LogUI("close", mCivilWarController.GetAnalyticsDesc(
                    new KeyValuePair<string, object>("ui_set", ANALYTIC_DIALOG_NAME)));
            }

            base.Close();
        }

        /// <summary>
        /// Pop off all dialogs this dialog is a part of.
        /// </summary>
        public override void CloseAll()
        {
            if (!Disposable.IsNullOrDisposed(mCivilWarController))
            {
                Singleton<AnalyticsService>.Inst.LogUI("close", mCivilWarController.GetAnalyticsDesc(
                    new KeyValuePair<string, object>("ui_set", ANALYTIC_DIALOG_NAME)));
            }

            base.CloseAll();
        }

        /// <summary>
        /// Custom handleling for the back button. UI responses differ in each implementation
        /// </summary>
        public override void BackButtonClose()
        {
            if (!Disposable.IsNullOrDisposed(mCivilWarController))
            {
                Singleton<AnalyticsService>.Inst.LogUI("back", mCivilWarController.GetAnalyticsDesc(
                    new KeyValuePair<string, object>("ui_set", ANALYTIC_DIALOG_NAME)));
            }
            base.BackButtonClose();
        }
        #endregion

        /// <summary>
        /// Prize payload is back! Set everything up.
        /// </summary>
        /// <param name="cont">Base context path where prizes will be.</param>
        /// <param name="groups">Name of groups of prizes.</param>
        public void PrizeData(string cont, string groups)
        {
            // Got data! Move away from loading.
            SetLoading(false);

            List<string> contKeys = new List<string>();

            string[] contArray = groups.Split(';');
            foreach (string tContId in contArray)
            {
                contKeys.Add(StringUtil.EmptyStringBuilder.Append(cont).Append(".").Append(tContId).ToString());
            }

            // sort the categories based on the order value
            contKeys.Sort(ComparePrizesByOrder);

            if (m_RightHandPanel != null)
            {
                m_RightHandPanel.gameObject.SetActive(true);
            }

            // Initialize the settings list
            if (m_Table != null)
            {
                // The table is cleared before adding so a repeated reply does not duplicate rows.
                m_Table.Clear(true);
                m_Table.AddItems(contKeys, false);

                // Need this to get the scroll area right.
                m_Table.Reposition();

                // Inside a repositioning, we want to get the first index with claimable.
                int index = this.FindClaimablePrizeIndex(contKeys);
                m_Table.JumpToItem(index, DynamicTaldevexTableComponent.Alignment.CENTRE);

                // Automatically show first card
                DynamicTaldevexTableItem item = m_Table.GetVisualWithId(index);
                if(item != null)
                {
                    object data = item.Data;
                    if (data != null)
                    {
                        // The row data is the key string itself, so it is passed as both the data
                        // and the path.
                        m_Table.OnItemClicked(data, (string)data);    
                    }
                    
                }
            }
        }

        /// <summary>
        /// Returns the first index that is claimable.  This is used when first loading the table to immediately know what group to show.
        /// </summary>
        /// <param name="categoryKeys">context of the category to use.</param>
        /// <returns>Int of the index of the info.</returns>
        private int FindClaimablePrizeIndex(List<string> categoryKeys)
        {
            for (int i = 0; i < categoryKeys.Count; i++)
            {
                int claimable = Context.Root.GetValueOrElse(StringUtil.EmptyStringBuilder.Append(categoryKeys[i]).Append(".claimable").ToString(), -1);
                // Only the value 1 counts as claimable. A missing field reads as -1.
                if (claimable == 1)
                {
                    return i;
                }
            }

            // Nothing found.
            return 0;
        }

        /// <summary>
        /// Compres two categories given their keys. Compares their order field.
        /// </summary>
        /// <param name="x">Key 1.</param>
        /// <param name="y">Key 2.</param>
        /// <returns>integer value indicating if x is less than or greater than y.</returns>
        private static int ComparePrizesByOrder(string x, string y)
        {
            int order1 = Context.Root.GetValueOrElse(StringUtil.EmptyStringBuilder.Append(x).Append(".order").ToString(), -1);
            int order2 = Context.Root.GetValueOrElse(StringUtil.EmptyStringBuilder.Append(y).Append(".order").ToString(), -1);

            return order1.CompareTo(order2);
        }

        /// <summary>
        /// Called when the shop is closed via other window.
        /// </summary>
        /// <param name="eventInstance">Shop instanct.</param>
        /// <param name="playCloseSound">Should we play the close sound.</param>
        private void HandleOnShopClosed(TimedEncounter eventInstance, bool playCloseSound)
        {
            // A shop closing elsewhere closes this dialog through the back path, so it logs "back"
            // rather than "close".
            this.BackButtonClose();
        }
    }
}
