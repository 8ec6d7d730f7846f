/*
 * Fills the event store tab and handles its buttons. When prizes load, the dynamic table is
 * cleared and refilled with the controller's sorted prizes. The claim, help and brag handlers each
 * look up, at click time, the context found at the right-hand panel's path, and act on the reward
 * it holds. If that context is missing they log and return. The find-sector handler asks the root
 * view to switch to the event's target sector.
 */
namespace Game.UIControllers.StoreDialog.Components.Events
{
    #region Using Statements
    using global::Game.Controllers.Base;
    using global::Game.UIControllers.Common.Tab;
    using Lib.Core.Process;
    using Lib.Core.Utils;
    using Lib.Engine.GameData;
    using UnityEngine;
    using global::Game.Entity;
    using global::Game.UIControllers.Event.Utils;
    using global::Game.UIControllers.Common;
    using global::Game.Workers.ViewSwitch.Utils;
    using global::Game.Workers.ViewSwitch.Meta.Sector;
    using Lib.Engine.Components.GUI;
    using Lib.Core.Logging;
    #endregion

        
    /// <summary>
    /// Handles the new event tab content
    /// </summary>
    public sealed class EventStoreTabContent : EventTabContent
    {
        #region Constants
        /// <summary>
        /// The logger is created for the base class type, so its messages carry the EventTabContent
        /// name.
        /// </summary>
        private static Lib.Core.Logging.Logger log = Lib.Core.Logging.Log.GetLoggerForClass(typeof(EventTabContent));
        #endregion

        #region Inspector Attributes
        /// <summary>
        /// Table that shows the event's prizes; cleared and refilled on every prize load.
        /// </summary>
        [SerializeField]
        private DynamicTaldevexTableComponent m_Table;

        /// <summary>
        /// Its FullPath is the context path that the button handlers use to find the selected
        /// prize.
        /// </summary>
        [SerializeField]
        private RightHandPanelComponent m_RightHandPanel;

        /// <summary>
        /// Anchor for the brag message; when left unset, this object is used instead.
        /// </summary>
        [SerializeField]
        private GameObject m_BragButton;
        #endregion

        #region Public methods
        protected override void HandleOnPrizesLoaded()
        {
            // The base call runs first, so the prize container is already active when the table is
            // filled.
            base.HandleOnPrizesLoaded();

            // Clearing before adding keeps the table from holding the rows of earlier loads.
            m_Table.Clear(true);
            m_Table.AddItems(mController.GetSortedPrizesForDisplay(false), true);
        }

        protected override void OnTaldevexDestroy()
        {
            base.OnTaldevexDestroy();                        
        }                       

        public void OnClaimButtonPressed()
        {
            // The base class sets mController to null when the event is destroyed, so a claim is
            // not attempted after that.
            if (!Disposable.IsNullOrDisposed(mController))
            {
                // Exists returns null when nothing is at the path, and the as cast also gives null
                // for a non-Context node, so both cases reach the error branch.
                Context rightHandContext = Context.Root.Exists(m_RightHandPanel.FullPath) as Context;
                if (rightHandContext == null)
                {
                    log.Error("Claim button selected but context is null: ", m_RightHandPanel.FullPath);
                    // Besides the local error, the failure is reported remotely under a fixed key.
                    log.Remote("ERROR.EventTabContext.OnClaimButtonPressed", "Claim button selected but context is null");
                    return;
                }

                // A missing order value is sent as 0 and a missing id as an empty string.
                mController.TryClaimPrize(
                    rightHandContext.GetValueOrElse("type.order", 0), 
                    rightHandContext.GetValueOrElse("id", string.Empty));
            }
            else
            {
                log.Warn("Event controller disposed, unable to claim prize");
            }
        }

        public void OnItemHelpButtonPressed()
        {
            Context rightHandContext = Context.Root.Exists(m_RightHandPanel.FullPath) as Context;
            if (rightHandContext == null)
            {
                log.Error("Unable to display help as context is null: ", m_RightHandPanel.FullPath);
                return;
            }

            // The reward node holds the type and tag read below, and is the node the
            // non-mystery-box popup is bound to.
            Context rewardContext = rightHandContext.Get("reward");
            string type = rewardContext.GetValueOrElse("type", string.Empty);
            string tag = rewardContext.GetValueOrElse("tag", string.Empty);
            // Mystery boxes load box info by their type; every other reward opens an info popup
            // bound to the path "<panel path>.reward".
            if(tag == "MysteryBox")
            {
                Singleton<GameEventManager>.Inst.LoadMysteryBoxInfo(type);
            }
            else
            {
                string fullPath = m_RightHandPanel.FullPath + ".reward";
                Singleton<GameEventManager>.Inst.SpawnEventItemInfoPopup(fullPath);
            }
        }

        public void OnBragButtonPressed()
        {
            Context rightHandContext = Context.Root.Exists(m_RightHandPanel.FullPath) as Context;
            if (rightHandContext == null)
            {
                log.Error("Unable to brag context is null: ", m_RightHandPanel.FullPath);
                return;
            }

            Context rewardContext = rightHandContext.Get("reward");
            // When the reward has a completedItem child, that child is bragged about instead of
            // the reward itself.
            Context completedItemContext = rewardContext.Exists("completedItem") as Context;
            //Use completed item if it exists
            if (completedItemContext != null)
            {
                rewardContext = completedItemContext;
            }
                                
            EventUIUtils.GenerateEventPrizeBragMessage(m_BragButton == null ? gameObject : m_BragButton, rewardContext);
        }

        public void OnFindSectorButtonPressed()
        {
            if(!Disposable.IsNullOrDisposed(mController))
            {
                // The home sector is passed to the fallback worker that locates a warp gate, and
                // the target sector is what the meta view is requested for.
                int homeSector = Singleton<RootView>.Inst.HomeSector;
                // Reads the target sector from a fixed absolute context path, defaulting to 0 when
                // that path has no value.
                int targetSector = Context.Root.GetValueOrElse("/instances.base.BaseEncounterEvent.targetSector", 0);
                Singleton<RootView>.Inst.RequestMetaView(targetSector, ViewSwitchWorkerUtils.CreateDefaultFallback(new LocateWarpGateWorker(homeSector), 5.0f));
            }
        }
        #endregion
    }
}
