/*
 * Shows a faction-choice dialog for a DestroyCargoEventController that still needs a faction
 * picked. Init points the root context at the controller, reads a semicolon-separated faction list
 * from the controller's context, and binds each faction that has data under the eventfactions root
 * to one inspector-assigned slot, keeping the faction ids in a parallel array. If the list is
 * missing or the slots are not all filled, the dialog closes. A button press passes its slot index
 * to OnSelectFaction, which asks the controller to select that faction and switches to the waiting
 * view; the controller's faction-selected or disposed event then closes the dialog.
 */
using Game.Controllers.Base;
using Lib.Core.Logging;
using Lib.Core.Utils;
using Lib.Engine.Components;
using Lib.Engine.GameData;
using Lib.Engine.UIManagement;
using System.Text;
using UnityEngine;

namespace Game.UIControllers.EventChooseFaction
{
    /// <summary> UIController for Event Choose Faction Dialog </summary>
    public class EventChooseFactionDialogController : DialogController
    {
        #region Unity Inspector variables
        /// <summary>
        /// Gets the controller's full context path so child bindings resolve against the event's
        /// data.
        /// </summary>
        [SerializeField] private ContextPathComponent m_RootPath;
        /// <summary>
        /// One entry per faction button; its length is both the most factions shown and the exact
        /// number Init requires.
        /// </summary>
        [SerializeField] private ContextPathComponent[] m_FactionContexts;

        /// <summary>
        /// This root and the waiting root are toggled so only one is active; the waiting one shows
        /// after a selection is sent.
        /// </summary>
        [SerializeField] private GameObject m_NormalUIRoot;
        [SerializeField] private GameObject m_WaitingUIRoot;
        #endregion

        #region Class variables

        private static readonly Logger log = Log.GetLoggerForClass(typeof(EventChooseFactionDialogController));
        private DestroyCargoEventController mController;
        /// <summary>
        /// Parallel to m_FactionContexts: entry i is the faction id whose path was bound to slot i;
        /// sized to the slot count, not the raw list.
        /// </summary>
        private string[] mFactionList;
        #endregion

        /// <summary> Initialise dialog for show </summary>
        public void Init(DestroyCargoEventController controller)
        {
            // Registration happens before the validity check so that Close and OnTaldevexDestroy
            // always have a consistent subscription state to undo.
            mController = controller;
            RegisterForControllerEvents();
            // Each Init starts on the selection view rather than the waiting view.
            m_NormalUIRoot.SetActive(true);
            m_WaitingUIRoot.SetActive(false);
            if (mController == null || mController.IsDisposed || !mController.NeedsSelectFaction)
            {
                // Close dialog as controller not suitable.
                Close();
                return;
            }

            m_RootPath.Path = mController.FullContextStr;

            string factionsRaw;
            if (!mController.CurrentContext.TryGetValue("factions.data", out factionsRaw))
            {
                // The event type is read only for the log, with "Unknown" when it is absent.
                log.Remote("ERROR.EventChooseFactionDialog.Awake", "Unable to find faction list for event: ", mController.CurrentContext.GetValueOrElse("type.type", "Unknown"));
                Close();
                return;
            }

            StringBuilder pathBuilder = new StringBuilder("/eventfactions.");
            // The prefix length is passed to ToStringAndReset so every faction path is built from
            // the same "/eventfactions." prefix.
            int pathIntialLen = pathBuilder.Length;

            // For example "red;blue" gives two entries, producing the paths "/eventfactions.red"
            // and "/eventfactions.blue".
            string[] rawFactions = factionsRaw.Split(';');
            mFactionList = new string[m_FactionContexts.Length];
            int buttonCount = 0;
            foreach (string faction in rawFactions)
            {
                string outputFactionPath = pathBuilder.Append(faction).ToStringAndReset(pathIntialLen);
                // A faction with no data is skipped without using a slot, so later factions move
                // down into the free slot.
                if (Context.Root.Exists(outputFactionPath) == null)
                {
                    log.Info("Failed to find faction path: ", outputFactionPath, ", for event type: ", mController.CurrentContext.GetValueOrElse("type.type", "Unknown"));
                    log.Remote("ERROR.EventChooseFactionDialog.Awake", "Failed finding faction data for event");
                    continue;
                }

                // Factions beyond the slot count are logged and skipped; the loop keeps going, so
                // each further extra logs as well.
                if (buttonCount >= m_FactionContexts.Length)
                {
                    log.Info("Too many factions for this UI. Current idx: ", buttonCount, ", Max: ", m_FactionContexts.Length, ", Event: ", mController.CurrentContext.GetValueOrElse("type.type", "Unknown"));
                    log.Remote("ERROR.EventChooseFactionDialog.Awake", "Too many factions in event for faction selector");
                    continue;
                }

                // The slot and the id array share buttonCount as their index, which
                // OnSelectFaction relies on.
                m_FactionContexts[buttonCount].Path = outputFactionPath;
                mFactionList[buttonCount] = faction;
                ++buttonCount;
            }

            // Only a full set passes: 3 slots with 2 valid factions closes the dialog, while more
            // valid factions than slots still passes because the extras were never counted.
            if (buttonCount != m_FactionContexts.Length)
            {
                log.Info("Invalid number of factions specified. Expected: ", m_FactionContexts.Length, ", Received: ", buttonCount - 1, ", Event: ", mController.CurrentContext.GetValueOrElse("type.type", "Unknown"));
                log.Remote("ERROR.EventChooseFactionDialog.Awake", "Invalid number of factions specified for event");
                Close();
                return;
            }
        }

        protected override void OnTaldevexDestroy()
        {
            // Handlers are removed before mController is cleared, since ClearControllerEvents
            // needs the reference.
            ClearControllerEvents();
            mController = null;
            base.OnTaldevexDestroy();
        }

        public override void BackButtonClose()
        {
            CloseAll();
        }

        #region Controller Events

        /// <summary> Register to events on the event controller </summary>
        private void RegisterForControllerEvents()
        {
            // Removing the handlers from the current controller first means a second Init with the
            // same controller does not add them twice.
            ClearControllerEvents();
            if (mController != null)
            {
                mController.OnDisposed += OnEventDestroyed;
                mController.OnFactionSelected += OnFactionSelected;
            }
        }

        /// <summary> Clear Old events </summary>
        private void ClearControllerEvents()
        {
            if (mController != null)
            {
                mController.OnDisposed -= OnEventDestroyed;
                mController.OnFactionSelected -= OnFactionSelected;
            }
        }
        #endregion
        #region UI Event callbacks

        /// <summary> Callback to close dialog </summary>
        private void OnEventDestroyed()
        {
            Close();
        }

        /// <summary> Callback for when a faction has been selected </summary>
        private void OnFactionSelected(string faction)
        {
            // The dialog closes whichever faction was selected; the value is not checked.
            Close();
        }
        #endregion

        /// <summary> Function which is called when a button at a specific index gets pressed </summary>
        public void OnSelectFaction(int index)
        {
            // mFactionList stays null until Init passes the validity check, so presses before then
            // do nothing.
            if(mFactionList == null)
            {
                return;
            }

            // The index is into the filled button slots, so it matches the faction each button shows.
            if (index < mFactionList.Length && index >= 0)
            {
                // The selection view is then hidden and the waiting view shown until the
                // controller's event closes the dialog.
                mController.SelectFactionID(mFactionList[index]);
                m_NormalUIRoot.SetActive(false);
                m_WaitingUIRoot.SetActive(true);
            }
            else
            {
                log.Info("Invalid selected faction: ", index);
                log.Remote("ERROR.EventChooseFactionDialog.OnSelectFaction", "Invalid selected faction for event");
            }
        }
    }
}
