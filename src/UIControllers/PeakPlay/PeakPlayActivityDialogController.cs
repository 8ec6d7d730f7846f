/*
 * Shows the targets of one PeakPlay activity as rows of a dynamic table and ties itself to the
 * live PeakPlayController. Init must be given the activity's context path and id. It clears
 * "dialogs.sectordialog.completedActivities2", builds one row per entry under "<context>.targets",
 * then finds the controller so that the dialog closes when that controller is disposed. The
 * buttons use the activity id to open its video or its peak spend popup, and OnTaldevexDestroy
 * undoes the key, the rows and the subscription.
 */
using Game.Controllers.Base;
using Game.Entity;
using Lib.Core;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Components.GUI;
using Lib.Engine.GameData;
using Lib.Engine.UIManagement;
using System.Collections.Generic;
using UnityEngine;

namespace UIControllers.PeakPlay
{
    /// <summary>
    /// Controller used to load content for peak play objectives dialog
    /// </summary>
    class PeakPlayActivityDialogController : DialogController
    {
        #region Private Members

        //Table containing all the various objectives 
        [SerializeField]
        private DynamicTaldevexTableComponent m_ItemTable = null;

        //Pool for the extra items
        [SerializeField]
        private GenericUIPoolComponent mItemPool = null;

        private PeakPlayController mController;
        private Dictionary<string, TaldevexRowWithItemPool> mTaldevexRows = new Dictionary<string, TaldevexRowWithItemPool>();
        private string mActivityId = string.Empty;
        private string mContextStr = string.Empty;

        public string ActivityId { get { return mActivityId; } }
        #endregion Private Members
        
        public void Init(string contextStr, string activityId)
        {
            mContextStr = contextStr;
            mActivityId = activityId;
            // OnTaldevexDestroy clears this key again, so it is empty both when the dialog opens
            // and after it closes.
            Context.Root.ClearData("dialogs.sectordialog.completedActivities2");
            UpdateItems();
            RegisterController();
        }

        private void RegisterController()
        {
          // Only the first PeakPlayController found in the base is used. If none exists,
          // mController stays null, the dialog won't close on its own, and the video button
          // returns early.
          mController = Singleton<RootView>.Inst.BaseControl.FindFirstObj<PeakPlayController>();
          if (mController != null)
          {
            // Removing before adding keeps a single subscription even if RegisterController runs
            // more than once.
            mController.OnDisposed -= HandleOnControllerDisposed;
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
            // The rows are built once per table; pass overrideInitialised as true to rebuild a
            // table that is already initialised.
            if (m_ItemTable.Initialised && !overrideInitialised)
            {
                return;
            }
            
            // For a context string X the targets path is "/X.targets". If nothing exists there,
            // the method returns and the table is left as it was.
            var activityTargetsPath = StringUtil.EmptyStringBuilder.Append("/").Append(mContextStr).Append(".targets").ToString();
            var targets = Context.Root.Exists(activityTargetsPath) as Context;
            if (targets == null)
            {
                return;
            }

            m_ItemTable.Clear(true);
            foreach (var key in targets.Keys)
            {
                // Each target key's ".type" value names an object, so the row points at
                // "/objects.<type>"; a missing type gives "/objects.". ParentContextPath carries
                // the activity path along with each row.
                var targetId = targets.GetValueOrElse(key + ".type", string.Empty);
                var row = new TaldevexRowWithItemPool();
                row.ContextPath = "/objects." + targetId;
                row.ItemPool = mItemPool;
                row.ParentContextPath = mContextStr;
                mTaldevexRows[key] = row;
                m_ItemTable.AddItem(row);
            }
            m_ItemTable.Reposition();
        }

        /// <summary>
        /// Used to play the video attached to the activity
        /// </summary>
        public void OnClickVideoPlayButton()
        {
            // The video URL is read from "act.<ActivityId>.video" in the controller's current
            // context; a missing controller, id or URL means nothing opens.
            if (Disposable.IsNullOrDisposed(mController) || string.IsNullOrEmpty(ActivityId))
                return;

            string videoUrl = mController.CurrentContext.GetValueOrElse(StringUtil.EmptyStringBuilder
                .Append("act.")
                .Append(ActivityId)
                .Append(".video")
                .ToString(), string.Empty);

            if (string.IsNullOrEmpty(videoUrl))
                return;

            WebService webService = Singleton<Services>.Inst.WebService;
            if (webService != null)
            {
                webService.SpawnExternalUrl(videoUrl);
            }
        }

        #region Dynamic Table Callbacks
        /// <summary>
        /// Table expects this but it cannot be removed on this dialog
        /// </summary>
        public void OnKeyRemove(string key)
        {
          
        }
        #endregion

        #region DialogController Overrides 

        /// <summary>
        /// Cleans up what Init set up, in order: the rows, the context key and the disposal
        /// subscription, then runs the base teardown.
        /// </summary>
        protected override void OnTaldevexDestroy()
        {
            if (mTaldevexRows != null)
                mTaldevexRows.Clear();

            if (Context.Root != null)
                Context.Root.ClearData("dialogs.sectordialog.completedActivities2");

          if (mController != null)
            mController.OnDisposed -= HandleOnControllerDisposed;

          mController = null;
          base.OnTaldevexDestroy();
        }

        #endregion

        #region New Code

        public void OnPeakSpendClick()
        {
            // This relies on RegisterController having found a controller. With full context F and
            // activity id A, the popup receives "F.act.A.mods.0" and "F.act.A".
            string id = StringUtil.EmptyStringBuilder.Append(mController.FullContextStr).Append(".act.").Append(ActivityId).ToString();
            Singleton<Game.UIControllers.GameEventManager>.Inst.SpawnPeakSpendPopup(id + ".mods.0", id);
        }
        #endregion
    }
}
