/*
 * Lists a PeakPlayController's activities as rows of a dynamic table and closes itself when that
 * controller is disposed. Init takes the controller, clears
 * "dialogs.sectordialog.completedActivities", builds rows from the sorted activities and
 * subscribes to OnDisposed. AddEvent can then append single rows, and mTaldevexRows, keyed by
 * activity id, stops the same id from being added twice. OnTaldevexDestroy clears the rows and the
 * key and drops the subscription.
 */
using Game.Controllers.Base;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Components.GUI;
using Lib.Engine.GameData;
using Lib.Engine.UIManagement;
using System.Collections.Generic;
using UnityEngine;
using Logger = Lib.Core.Logging.Logger;

namespace UIControllers.PeakPlay
{
    /// <summary>
    /// Controller used to load content for the PeakPlay objectives dialog
    /// </summary>
    class PeakPlayDialogController : DialogController
    {
        #region Static Members
        private static Logger log = Log.GetLoggerForClass(typeof(PeakPlayDialogController));
        #endregion

        #region Private Members

        //Table containing all the various events
        [SerializeField]
        private DynamicTaldevexTableComponent m_ItemTable = null;

        //Pool for the extra items
        [SerializeField]
        private GenericUIPoolComponent mItemPool = null;

        private PeakPlayController mController;
        private Dictionary<string, TaldevexRowWithItemPool> mTaldevexRows = new Dictionary<string, TaldevexRowWithItemPool>();
        #endregion Private Members


        public void Init(PeakPlayController controller)
        {
            // UpdateItems reads mController directly, so a null controller must not reach this
            // call, even though the subscription below checks for null.
            mController = controller;
            Context.Root.ClearData("dialogs.sectordialog.completedActivities");
            UpdateItems();
            if (mController != null)
            {
                //Make sure we remove

                mController.OnDisposed -= HandleOnControllerDisposed;
                //Close if the controller is disposed
                mController.OnDisposed += HandleOnControllerDisposed;
            }
        }

        /// <summary>
        /// Callback when the PeakPlayController is disposed
        /// </summary>
        private void HandleOnControllerDisposed()
        {
          Close();
        }

        /// <summary>
        /// Method for loading in items
        /// </summary>
        private void UpdateItems(bool overrideInitialised = false)
        {
          // The table is filled once; later calls return early unless overrideInitialised is true.
          if (m_ItemTable.Initialised && !overrideInitialised)
          {
            return;
          }
          m_ItemTable.Clear(true);
          // Sorting first makes the rows appear in the controller's activity order.
          mController.SortActivities();
          foreach (var i in mController.Activities)
          {
            // An activity is listed only if its "hideInSad" is 0 or missing, it isn't hidden
            // behind a flag, and its ActiveState is neither -1 nor 3.
            if (i.CurrentContext.GetValueOrElse("hideInSad", 0) == 0 && !i.IsHiddenBehindFlag && i.ActiveState != -1 && i.ActiveState != 3)
            {
              var row = new TaldevexRowWithItemPool();
              row.ContextPath = i.FullContextStr;
              row.ItemPool = mItemPool;
              mTaldevexRows[i.Id] = row;
              m_ItemTable.AddItem(row);
            }
          }
          m_ItemTable.OnDataUpdated(true);
        }

        public override void Close()
        {
            base.Close();
        }

        #region Dynamic Table Callbacks
        /// <summary>
        /// Adds one activity row at runtime. An id already present, whether from UpdateItems or an
        /// earlier AddEvent, is logged with the stack trace and ignored. Only "hideInSad" is
        /// checked here, and the table is refreshed with UpdateWithoutPositionChange rather than
        /// OnDataUpdated.
        /// </summary>
        public void AddEvent(string id, string activity)
        {
            if (mTaldevexRows.ContainsKey(id))
            {
                log.Warn("Attempted to add duplicate item: ", id, ": ", System.Environment.StackTrace);
                return;
            }
            var context = Context.Root.Get(activity);
            if (context.GetValueOrElse("hideInSad", 0) == 0)
            {
                var row = new TaldevexRowWithItemPool();
                row.ContextPath = activity;
                row.ItemPool = mItemPool;
                mTaldevexRows[id] = row;
                m_ItemTable.AddItem(row);
                m_ItemTable.UpdateWithoutPositionChange();
            }
        }

        #region Table functions
        /// <summary>
        /// Table expects this but it cannot be removed on this dialog
        /// </summary>
        public void OnKeyRemove(string key)
        {
          
        }
        #endregion

        #endregion

        #region DialogController Overrides 

        /// <summary>
        /// Undoes what Init set up before the base teardown. Unsubscribing stops a later disposal
        /// of the controller from calling Close on this destroyed dialog.
        /// </summary>
        protected override void OnTaldevexDestroy()
        {
            if (mTaldevexRows != null)
                mTaldevexRows.Clear();

            if (Context.Root != null)
                Context.Root.ClearData("dialogs.sectordialog.completedActivities");

            if (mController != null)
            {
                mController.OnDisposed -= HandleOnControllerDisposed;
            }
            mController = null;
            base.OnTaldevexDestroy();
        }

        #endregion
    }
}
