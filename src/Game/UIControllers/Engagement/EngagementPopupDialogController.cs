/*
 * Shows an engagement's reward list and handles claiming it. Init drops any earlier engagement,
 * subscribes to the new one's disposal, binds the dialog to the engagement's context path and
 * fills the table with one entry per content, keyed by its index. Accepting sends a claim request,
 * switches to the loading view and schedules a timeout; if the timeout fires, it logs a remote
 * error and closes the dialog. Disposal of the engagement also closes the dialog. Destruction
 * unsubscribes and disposes any pending timeout.
 */
using Game.Controllers.Base;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Components.GUI;
using Lib.Engine.Event;
using Lib.Engine.UIManagement;
using UnityEngine;

namespace Game.UIControllers.Engagement
{
    /// <summary>
    /// A popup dialog that lists an engagement's rewards and lets the user claim them.
    /// </summary>
    public sealed class EngagementPopupDialogController : DialogController
    {
        //-----Static Data-----
        //--Log--
        private static Logger log = Log.GetLoggerForClass ( typeof ( EngagementPopupDialogController ) );

        //--Config--
        private const float CLAIM_REQUEST_TIMEOUT                   = 20;

        //-----Internal Data-----
        //--Table--
        [SerializeField] private DynamicTaldevexTableComponent  m_Table;

        //--Engagement--
        private PurchaseManagerController.ActiveEngagement  mEngagement;

        /// <summary>
        /// The timeout for the latest claim request, or null. It is replaced on each accept and
        /// disposed on destruction.
        /// </summary>
        private ScheduledCall                               mClaimRequestTimeout;

        //--Loading--
        [SerializeField]
        private GameObject                                  m_NormalState;
        [SerializeField]
        private GameObject                                  m_LoadingState;

        //-----Initialisation-----
        public void Init ( PurchaseManagerController.ActiveEngagement engagement )
        {
            // Init always starts in the normal view, even when the dialog is reused after a claim.
            SetLoadingState ( false );

            UnregisterFromEngagement ( );
            mEngagement = engagement;
            RegisterToEngagement ( );

            gameObject.SetContext ( "/" + engagement.FullContextPath );

            //Initialise contents table
            if ( m_Table != null )
            {
                int numContents = engagement.NumContents;
                // Table items are the index strings "0" to NumContents-1; for example, 3 contents
                // give "0", "1" and "2". Zero contents produce an empty table.
                string[] items = new string[ numContents ];
                for ( int i = 0; i < numContents; ++i )
                {
                    items [ i ] = i.ToString ( );
                }
                // Clearing first stops items from a previous Init from staying in the table.
                m_Table.Clear ( true );
                m_Table.AddItems ( items, false );
                m_Table.Reposition ( );
            }
        }

        //-----Overridden Methods-----
        protected override void OnTaldevexDestroy ( )
        {
            UnregisterFromEngagement ( );

            // Unregisters and disposes any pending timeout so it does not stay scheduled after the
            // dialog is destroyed.
            Singleton<Scheduler>.Inst.SafeUnregisterAndDispose < ScheduledCall> ( ref mClaimRequestTimeout );

            base.OnTaldevexDestroy ( );
        }

        //-----Event Handling-----
        private void RegisterToEngagement ( )
        {
            UnregisterFromEngagement ( );
            if ( mEngagement != null )
            {
                mEngagement.OnDisposed += ResponseOnEngagementDisposed;
            }
        }

        private void UnregisterFromEngagement ( )
        {
            if ( mEngagement != null )
            {
                mEngagement.OnDisposed -= ResponseOnEngagementDisposed;
            }
        }

        private void ResponseOnEngagementDisposed ( string id, PurchaseManagerController.ActiveEngagement engagement )
        {
            Close ( );
        }

        //-----Display-----
        private void SetLoadingState ( bool isLoading )
        {
            // Each state object is optional; a null one is skipped.
            if ( m_NormalState != null )
            {
                m_NormalState.SetActive ( !isLoading );
            }
            if ( m_LoadingState != null )
            {
                m_LoadingState.SetActive ( isLoading );
            }
        }

        //-----Timeout-----
        private void OnRequestClaimTimeout ()
        {
            log.Remote ( "ERROR.EngagementPopupDialogController.OnRequestClaimTimeout", "Request to claim engagement rewards has timed out." );
            Close ( );
        }

        //-----UI Response-----
        public void OnUIAccept()
        {
            // A claim is sent only for a live engagement. Otherwise the error is logged and the
            // dialog closes.
            if ( Disposable.IsAlive ( mEngagement ) )
            {
                SetLoadingState ( true );
                mEngagement.RequestClaim ( );

                //Set a timeout for the response
                Singleton<Scheduler>.Inst.SafeUnregisterAndDispose < ScheduledCall> ( ref mClaimRequestTimeout );
                // The earlier timeout was disposed just above, so only one is scheduled at a time.
                // The new one fires after CLAIM_REQUEST_TIMEOUT (20) unless it is disposed first.
                mClaimRequestTimeout = new ScheduledCall ( Call.Make ( OnRequestClaimTimeout ), CLAIM_REQUEST_TIMEOUT );
                Singleton<Scheduler>.Inst.Register ( mClaimRequestTimeout );
            }
            else
            {
                log.Error ( "Requested to claim a disposed engagement." );
                Close ( );
            }
        }
    }
}
