/*
 * Base for event store tabs that follow one DestroyCargoEventController. Init turns on the event
 * store music, subscribes to the controller and to the base controller, requests prizes, and shows
 * the loading container. HandleOnPrizesLoaded later swaps that container for the prize content.
 * When the event starts and a faction is needed, it queues the faction dialog. When the controller
 * is disposed, it drops the controller and can close the dialog. If a new cargo event object
 * appears after the old one is gone, it also closes the dialog. Destruction stops the music,
 * disposes any claim flow and removes every subscription.
 */
namespace Game.UIControllers.StoreDialog.Components.Events
{
    #region Using Statements
    using global::Game.Controllers;
    using global::Game.Controllers.Base;
    using global::Game.Entity;
    using global::Game.UIControllers.Common.Tab;
    using global::Game.UIControllers.Event.Utils;
    using global::Game.UIControllers.EventChooseFaction;
    using Lib.Core;
    using Lib.Core.Process;
    using Lib.Core.Utils;
    using Lib.Engine;
    using Lib.Engine.GameData;
    using Lib.Engine.UIManagement;
    using UnityEngine;
    #endregion

    /// <summary>
    /// Base class for all event tab content
    /// </summary>
    public abstract class EventTabContent : TabContent
    {

        #region Attributes
        /// <summary>
        /// When true, the dialog closes as soon as the event controller is disposed.
        /// </summary>
        [SerializeField]
        private bool m_CloseOnEventComplete;

        [SerializeField]
        private GameObject m_PrizeContentContainer;

        [SerializeField]
        private GameObject m_PrizeContentLoadingContainer;

        /// <summary>
        /// Null until Init runs, and null again after HandleOnEventDestroyed, so derived classes
        /// must check it before use.
        /// </summary>
        protected DestroyCargoEventController mController;
        /// <summary>
        /// At most one claim flow is held at a time; starting a new one disposes the old one first.
        /// </summary>
        private ClaimResourcesFlowManager mClaimResourceFlowManager;
        #endregion

        #region Public methods
        #region Private Methods
        /// <summary>
        /// Removes before adding, so calling this more than once leaves only one handler; removing
        /// a handler that is not attached does nothing in C#.
        /// </summary>
        protected virtual void RegisterToBaseControllerEvents()
        {
            ClearBaseControllerEvents();
            BaseController baseControl = Singleton<RootView>.Inst.BaseControl;
            if (baseControl != null)
            {
                baseControl.OnNewBaseObject += HandleNewBaseObject;
            }
        }

        protected virtual void ClearBaseControllerEvents()
        {
            BaseController baseControl = Singleton<RootView>.Inst.BaseControl;
            if (baseControl != null)
            {
                baseControl.OnNewBaseObject -= HandleNewBaseObject;
            }
        }

        /// <summary>
        /// Clears first for the same single-subscription reason; overrides in derived classes call
        /// this base method.
        /// </summary>
        protected virtual void RegisterForControllerEvents()
        {
            ClearControllerEvents();

            if (mController != null)
            {
                mController.OnEventStarted += HandleEventStarted;                               
                mController.OnDisposed += HandleOnEventDestroyed;
                mController.OnPrizesLoaded += HandleOnPrizesLoaded;
            }
        }

        protected virtual void ClearControllerEvents()
        {
            if (mController != null)
            {
                mController.OnEventStarted -= HandleEventStarted;                               
                mController.OnDisposed -= HandleOnEventDestroyed;
                mController.OnPrizesLoaded -= HandleOnPrizesLoaded;
            }
        }
        #endregion
              
        /// <summary>
        /// Reverses what Init set up: the music is switched off, the claim flow is disposed and
        /// both sets of subscriptions are removed before the base teardown.
        /// </summary>
        protected override void OnTaldevexDestroy()
        {
            Singleton<AudioStateMixer>.Inst.ToggleEventStoreMusic(false); 
            Disposable.SafeDispose(ref mClaimResourceFlowManager);

            ClearBaseControllerEvents();
            ClearControllerEvents();

            base.OnTaldevexDestroy();
        }
                      
        /// <summary>
        /// Can be called again with another controller, since the old controller's handlers are
        /// removed before mController is replaced.
        /// </summary>
        public virtual void Init(DestroyCargoEventController controller)
        {
            Singleton<AudioStateMixer>.Inst.ToggleEventStoreMusic(true); 
            ClearControllerEvents();

            mController = controller;
            DebugUtils.Assert(mController != null, "Event controller missing");
                                    
            RegisterToBaseControllerEvents();
            RegisterForControllerEvents();                       

            // Prizes are requested here, and HandleOnPrizesLoaded, subscribed just above, switches
            // the view from loading to content.
            mController.RequestPrizes();

            m_PrizeContentContainer.SetActive(false);
            m_PrizeContentLoadingContainer.SetActive(true);

            // Covers an event that has already started; HandleEventStarted covers one that starts
            // later.
            TryStartFactionSelector();
        }

        #endregion

        #region Private/Protected methods
        /// <summary>
        /// Popups opened from this tab are closed by their tags before the tab's own dialog is
        /// closed, if one is attached.
        /// </summary>
        protected void CloseDialog()
        {
            Singleton<UIManager>.Inst.CloseDialogWithTag("EventInfoPopup");
            Singleton<UIManager>.Inst.CloseDialogWithTag("EventSelectFaction");
            
            if (mDialogController != null)
            {
                mDialogController.Close();
            }
        }

        /// <summary>
        /// The flow is disposed and the subscriptions cleared while mController still refers to the
        /// dying controller; only then is the field set to null.
        /// </summary>
        protected virtual void HandleOnEventDestroyed()
        {
            Disposable.SafeDispose(ref mClaimResourceFlowManager);
            ClearControllerEvents();
            mController = null;

            if(m_CloseOnEventComplete)
            {
                CloseDialog();
            }
        }

        /// <summary>
        /// Does nothing when the controller is gone, when the context has no "video" value, or when
        /// no web service is available.
        /// </summary>
        public void OnStartVideoButtonPressed()
        {
            if(!Disposable.IsNullOrDisposed(mController))
            {
                string videoURL = mController.CurrentContext.GetValueOrElse("video", string.Empty);
                if(!string.IsNullOrEmpty(videoURL))
                {
                    WebService service = Singleton<Services>.Inst.WebService;
                    if(service != null)
                    {
                        service.SpawnExternalUrl(videoURL);
                    }
                }
            }
        }

        #region Event Handlers
        private void HandleEventStarted(TimedEncounter encounter, bool playSound)
        {
            TryStartFactionSelector();
        }
                                        
        private void HandleNewBaseObject(BaseObjectController obj)
        {
            // Closes only when this tab has already lost its controller and the new base object is
            // a cargo event, such as a fresh event replacing an ended one.
            if (Disposable.IsNullOrDisposed(mController) && obj is DestroyCargoEventController)
            {
                CloseDialog();
            }
        }

        public void OnClickShowInfoPopup()
        {
            Singleton<GameEventManager>.Inst.SpawnEventInfoPopup(mController);
        }

        public void OnClickConvertResources()
        {
            if (Disposable.IsNullOrDisposed(mController))
            {
                return;
            }

            // While prizes are still unclaimed, a popup built from "/dialog.messagebox.cep" and
            // the controller's context is shown instead of starting the claim flow.
            if (mController.HasUnclaimedPrizes())
            {
                Singleton<GameEventManager>.Inst.AddPopupDialog("cep", 
                    "/dialog.messagebox.cep", null, mController.FullContextStr, string.Empty,
                    "UIAssets/Prefabs/UI/Popups/GenericPopupDialog.prefab", RootView.LAYER_WARNING_DIALOGS, 0);
            }
            else
            {
                // Disposes any running flow before creating a new one, so repeated clicks never
                // leave two flows alive.
                Disposable.SafeDispose(ref mClaimResourceFlowManager);
                mClaimResourceFlowManager = new ClaimResourcesFlowManager(mController);   
            }
        }
        #endregion          
                
        /// <summary>
        /// Derived tabs that override this must call the base method, or the loading container
        /// stays visible.
        /// </summary>
        protected virtual void HandleOnPrizesLoaded()
        {
            m_PrizeContentContainer.SetActive(true);
            m_PrizeContentLoadingContainer.SetActive(false);
        }


        private void TryStartFactionSelector()
        {
            // Both the faction flag and the started flag must be true; this dereferences
            // mController, so it depends on Init having set it.
            if (mController.NeedsSelectFaction && mController.EventStarted)
            {
                //close info popup if displaying
                Singleton<UIManager>.Inst.CloseDialogWithTag("EventInfoPopup");
                Singleton<UIManager>.Inst.QueueDialog("EventSelectFaction",
                        "UIAssets/Prefabs/UI/Popups/EventChooseFaction.prefab",
                        Call.Make<GameObject>(OnSelectFactionDialogLoaded));
            }
        }

        /// <summary>
        /// The dialog loads asynchronously, so the state is checked again; it is closed when the
        /// controller is gone, disposed, or no longer needs a faction.
        /// </summary>
        private void OnSelectFactionDialogLoaded(GameObject dialog)
        {
            EventChooseFactionDialogController controller = dialog.GetComponent<EventChooseFactionDialogController>();
            if (mController == null || mController.IsDisposed || !mController.NeedsSelectFaction)
            {
                controller.Close();
                return;
            }
            controller.Init(mController);
        }
        #endregion
    }
}
