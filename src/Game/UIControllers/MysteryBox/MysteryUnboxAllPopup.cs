/*
 * Opens all of the player's mystery boxes in one request and shows what they gave. Init resets the
 * dialog.allBoxesPopup context, sets the Waiting state, schedules a timeout, subscribes to the
 * completion event and sends the request, closing at once when there are no boxes. The completion
 * handler parses the item string into the items list, orders it by rarity and sort order, fills
 * the table, writes the status text and plays a sound. The timeout closes the popup, and
 * destruction cancels the timeout and clears the context.
 */
#region Using

using System;
using System.Collections.Generic;

using Game.Controllers;
using Game.Controllers.Base;
using Game.Entity;

using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Audio;
using Lib.Engine.Components.GUI;
using Lib.Engine.Event;
using Lib.Engine.GameData;
using Lib.Engine.UIManagement;

using UnityEngine;

#endregion

namespace Game.UIControllers.MysteryBox
{
    /// <summary>
    /// Dialog controller for the mystery box unboxing popup.
    /// </summary>
    public class MysteryUnboxAllPopup : DialogController
    {
        /// <summary>
        /// Each state is written to the dialog context as 0, 1 or 2 by SetState.
        /// </summary>
        private enum UnboxState
        {
            Waiting,
            Complete,
            Failed
        }

        #region Fields
        /// <summary>
        /// Delay given to the scheduled call that closes the popup when no completion arrives.
        /// </summary>
        private const float WAIT_TIME = 30f;

        [SerializeField]
        private UILabel m_LoadingLabel;
        [SerializeField]
        private UILabel m_SuccessLabel;
        [SerializeField]
        private DynamicTaldevexTableComponent m_Table;

        /// <summary>
        /// Keys "0" to "n-1" of the items list, arranged in display order for the table.
        /// </summary>
        private List<string> mItemPaths;
        private Context mDialogContext;
        /// <summary>
        /// Items list inside the dialog context; each parsed result is added as a new entry.
        /// </summary>
        private ContextList mListContext;
        private ScheduledCall mUnboxWaitSchedule;
        private UnboxState mState;
        #endregion // Fields

        #region DialogController
        protected override void OnTaldevexDestroy()
        {
            base.OnTaldevexDestroy();
            UnregisterControllerEvents();
            // The pending timeout is cancelled and the shared context cleared so that neither
            // outlives the popup.
            Singleton<Scheduler>.Inst.SafeUnregisterAndDispose(ref mUnboxWaitSchedule);

            if (Context.Root != null)
            {
                Context.Root.ClearData("dialog.allBoxesPopup");
            }
        }

        public void Init()
        {
            //Initialise all contexts
            Context.Root.ClearData("dialog.allBoxesPopup");
            // The clear just before this ensures a fresh context, so the items list starts empty
            // and item keys start at "0".
            mDialogContext = Context.Root.Get("dialog.allBoxesPopup");
            mListContext = mDialogContext.Get("items", () => new ContextList());
            SetState(UnboxState.Waiting);

            //Unregister any previous waiting schedules
            Singleton<Scheduler>.Inst.SafeUnregisterAndDispose(ref mUnboxWaitSchedule);
            // The timeout is registered before the request, so a request that never answers still
            // ends in Close.
            mUnboxWaitSchedule = new ScheduledCall(Call.Make(OnTimeout), WAIT_TIME);
            Singleton<Scheduler>.Inst.Register(mUnboxWaitSchedule);
            RegisterControllerEvents();

            //Start open all boxes request
            int numBoxes = MysteryBoxController.RequestOpenAll();
            // Zero or a negative count means there is nothing to open, so the popup unsubscribes
            // and closes without showing a result.
            if (numBoxes <= 0)
            {
                UnregisterControllerEvents();
                Close();
                return;
            }
            // i0 carries the box count into the wait text template.
            Context.Scratch["i0"] = numBoxes;
            m_LoadingLabel.text = Context.Scratch.Process("[/s.open_all_boxes_wait]");
        }

        private void OnTimeout()
        {
            // Drops the reference to the call that has just fired, then closes.
            mUnboxWaitSchedule = null;
            Close();
        }

        private void RegisterControllerEvents()
        {
            UnregisterControllerEvents();

            BaseController controller = Singleton<RootView>.Inst.BaseControl;
            if (controller != null)
            {
                controller.OnAllMysteryBoxesOpened += HandleOnAllBoxesOpened;
            }
        }

        private void UnregisterControllerEvents()
        {
            BaseController controller = Singleton<RootView>.Inst.BaseControl;
            if (controller != null)
            {
                controller.OnAllMysteryBoxesOpened -= HandleOnAllBoxesOpened;
            }
        }
        #endregion // DialogController

        #region Event Handling
        private void HandleOnAllBoxesOpened(int successCount, int failCount, string obtainedItems)
        {
            // Unsubscribing and cancelling the timeout first stops a late timeout from closing the
            // popup after the results are shown.
            UnregisterControllerEvents();
            Singleton<Scheduler>.Inst.SafeUnregisterAndDispose(ref mUnboxWaitSchedule);

            // With no successes the state becomes Failed, and no table rows or status text are
            // written.
            if (successCount == 0)
            {
                SetState(UnboxState.Failed);
                return;
            }

            // Write all obtained items to the context
            int totalNumSuccesses = WriteItemsToContext(obtainedItems);

            // Sort items into paths
            mItemPaths = new List<string>();
            // totalNumSuccesses counts the parsed entries, which can differ from successCount; the
            // indices match list keys because the list was emptied in Init.
            for (int i = 0; i < totalNumSuccesses; i++)
            {
                mItemPaths.Add(i.ToString());
            }
            // Higher rarity comes first, and ties fall back to ascending category sort order, with
            // missing values read as 0. For example, rarities 3 and 1 put the 3 first; two items
            // of rarity 2 with sort orders 5 and 1 put the 1 first.
            mItemPaths.Sort((string a, string b) =>
            {
                Context aContext = mListContext.Get(a);
                Context bContext = mListContext.Get(b);

                int compare = bContext.GetValueOrElse("type.rarity", 0).CompareTo(aContext.GetValueOrElse("type.rarity", 0));
                if (compare == 0)
                {
                    compare = aContext.GetValueOrElse("type.invCategoryData.sortOrder", 0).CompareTo(bContext.GetValueOrElse("type.invCategoryData.sortOrder", 0));
                }
                return compare;
            });

            m_Table.AddItems(mItemPaths, true);

            // When some boxes failed, the status template also receives the fail count in i2;
            // otherwise the all-success template is used.
            if (failCount > 0)
            {
                Context.Scratch["i0"] = successCount;
                Context.Scratch["i1"] = totalNumSuccesses;
                Context.Scratch["i2"] = failCount;
                m_SuccessLabel.text = Context.Scratch.Process("[/s.open_all_boxes_status]");
            }
            else
            {
                Context.Scratch["i0"] = successCount;
                Context.Scratch["i1"] = totalNumSuccesses;
                m_SuccessLabel.text = Context.Scratch.Process("[/s.open_all_boxes_status_all]");
            }

            SetState(UnboxState.Complete);
            SoundInitParams play = Singleton<AudioEngine>.Inst.GetSoundFromBankName("strongboxclaim");
            if (play != null)
            {
                Singleton<AudioEngine>.Inst.Play(play);
            }
        }

        /// <summary>
        /// For example, "/objects.a:2;/objects.b:1" adds two entries, with types "&gt;!/objects.a"
        /// and "&gt;!/objects.b" and quantities "2" and "1" stored as strings. Pieces without
        /// exactly one colon, such as an empty string, are skipped and not counted.
        /// </summary>
        private int WriteItemsToContext(string itemList)
        {
            //Expects string in format /objects.STRING_ID:QUANTITY;/objects.ANOTHER_ID:QUANTITY
            string[] individualResults = itemList.Split(';');
            int resultCount = 0;
            foreach (string result in individualResults)
            {
                string[] typeAndQuantity = result.Split(':');
                if (typeAndQuantity.Length != 2)
                {
                    continue;
                }

                // Each valid piece adds a new entry through the "NEW" key, so entries are numbered
                // in parse order.
                Context itemContext = mListContext.Get("NEW");
                itemContext["type"] = ">!" + typeAndQuantity[0];
                itemContext["quantity"] = typeAndQuantity[1];
                resultCount++;
            }
            return resultCount;
        }
        #endregion // Event Handling

        #region Accessors
        /// <summary>
        /// Keeps the enum and the dialog context's numeric state in step: 0 for Waiting, 1 for
        /// Complete and 2 for Failed.
        /// </summary>
        private void SetState(UnboxState state)
        {
            mState = state;
            switch (mState)
            {
                case UnboxState.Waiting:
                    mDialogContext["state"] = 0;
                    break;
                case UnboxState.Complete:
                    mDialogContext["state"] = 1;
                    break;
                case UnboxState.Failed:
                    mDialogContext["state"] = 2;
                    break;
            }
        }
        #endregion // Accessors
    }
}
