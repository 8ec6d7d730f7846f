/*
 * Scrolling-card dialog listing an event's prizes. InitDialog turns on event-store music,
 * subscribes to the event controller, points each context path component at the event, shows the
 * loading view and asks the controller for prizes. When the prizes arrive, HandleOnPrizesLoaded
 * rebuilds the cards and shows the content. Both prize loading and the event starting may open the
 * faction selector. The dialog closes when the event is disposed or base combat begins, and Close
 * also closes the info and faction dialogs opened alongside it.
 */
using Game.Controllers.Base;
using Game.Entity;
using Game.UIControllers.Common.ScrollingCardDialog;
using Game.UIControllers.EventChooseFaction;
using Game.UIControllers.Event.InitData;
using Lib.Engine.Components;
using Lib.Engine.UIManagement;
using UnityEngine;
using Lib.Core.Process;
using Lib.Core.Utils;

namespace Game.UIControllers.Event
{
    public sealed class EventScrollingCardDialogController : ScrollingCardDialogController, IEventDialogPropertyInit, IPropertyInitialisableDialog<EventInitData>
    {
        //-----Config-----
        [SerializeField]
        private GameObject                          m_ProprietorCard;

        /// <summary>
        /// Every entry receives the same absolute event path; null entries are skipped.
        /// </summary>
        [SerializeField]
        private ContextPathComponent[]              m_EventContextPaths;
        [SerializeField]
        private GameObject                          m_ContentContainer;
        [SerializeField]
        private GameObject                          m_LoadingContainer;

        //-----Internal Data-----
        private DestroyCargoEventController         mController;

        public void InitDialog ( EventInitData data )
        {
            Singleton<AudioStateMixer>.Inst.ToggleEventStoreMusic ( true );

            ClearControllerEvents ( );
            mController = data.EventController;
            // Without a controller the dialog closes at once. The music was already turned on
            // above, and destruction turns it off again.
            if ( mController == null )
            {
                Close ( );
                return;
            }
            RegisterForControllerEvents ( );

            string path = "/" + mController.FullContextStr;
			foreach ( ContextPathComponent pathComponent in m_EventContextPaths )
			{
				if ( pathComponent != null )
				{
					pathComponent.Path = path;
				}
			}
			
            m_ContentContainer.SetActive ( false );
            m_LoadingContainer.SetActive ( true );
            // Old cards are removed while loading so stale prizes are not shown.
            DestroyCardList ( );
            mController.RequestPrizes ( );
        }

        protected override void OnTaldevexDestroy ( )
        {
            Singleton<AudioStateMixer>.Inst.ToggleEventStoreMusic ( false );

            ClearControllerEvents ( );
            base.OnTaldevexDestroy ( );
        }

        public override void Close ()
        {
            base.Close();

            UIManager singleton = Singleton<UIManager>.Inst;
            singleton.CloseDialogWithTag("EventInfoPopup");
            singleton.CloseDialogWithTag("EventSelectFaction");
        }

		//-----Component Management-----
        private void RegisterForControllerEvents ()
        {
            ClearControllerEvents ( );

            if ( mController != null )
            {
                mController.OnPrizesLoaded += HandleOnPrizesLoaded;
                mController.OnDisposed += HandleOnEventDestroyed;
                mController.OnEventStarted += HandleEventStarted;
            }

            // The combat subscription is made even when the controller is null.
            // ClearControllerEvents removes it first, so it is added at most once.
            Singleton<RootView>.Inst.OnCommenceBaseCombat += BackButtonClose;
        }

        private void ClearControllerEvents ()
        {
            if ( mController != null )
            {
                mController.OnPrizesLoaded -= HandleOnPrizesLoaded;
                mController.OnDisposed -= HandleOnEventDestroyed;
                mController.OnEventStarted -= HandleEventStarted;
            }

            Singleton<RootView>.Inst.OnCommenceBaseCombat -= BackButtonClose;
        }
        
        //-----Event Handling-----
        private void HandleOnPrizesLoaded ()
		{
            DestroyCardList();
            m_ContentContainer.SetActive ( true );
            m_LoadingContainer.SetActive ( false );
			// Cards are built from the controller's sorted prize context strings.
			InitialiseCardsFromStrings(mController.GetSortedPrizesForDisplay(true), null, -1);

            TryStartFactionSelector();
		}

        private void HandleOnEventDestroyed ()
        {
            Close ( );
        }

        private void HandleEventStarted ( TimedEncounter encounter, bool playSound )
        {
            TryStartFactionSelector();
        }
        
        //-----Card ContextPath Handling-----
        protected override GameObject GetScrollingCardPrefabFromContextStr ( string contextStr )
        {
            // The card whose context string equals the event's own context gets the proprietor
            // prefab; all other cards use the base choice.
            if ( ( m_ProprietorCard != null ) &&
                 ( mController != null ) &&
                 ( contextStr == mController.FullContextStr ) )
            {
                return m_ProprietorCard;
            }
            else
            {
                return base.GetScrollingCardPrefabFromContextStr ( contextStr );
            }
        }

        private void TryStartFactionSelector()
        {
            // The selector opens only when the event needs a faction and has already started.
            if (mController.NeedsSelectFaction && mController.EventStarted)
            {
                Singleton<UIManager>.Inst.CloseDialogWithTag("EventInfoPopup");

                Singleton<UIManager>.Inst.QueueDialog( "EventSelectFaction", "UIAssets/Prefabs/UI/Popups/EventChooseFaction.prefab", Call<GameObject>.Make(OnSelectFactionDialogLoaded), RootView.LAYER_PRIMARY_DIALOGS, 0);
            }
        }

        private void OnSelectFactionDialogLoaded(GameObject dialog) 
        {
            EventChooseFactionDialogController controller = dialog.GetComponent<EventChooseFactionDialogController>();
            // Checked again on load because the event may have been disposed or its faction chosen
            // while the dialog was queued; in that case the new dialog is closed.
            if(mController == null || mController.IsDisposed || !mController.NeedsSelectFaction)
            {
                controller.Close();
                return;
            }
            controller.Init(mController);
        }
    }
}
