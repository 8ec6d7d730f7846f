/*
 * Card in a scrolling-card dialog that shows an event's info panel. Init looks up the event
 * controller from the card context's "Id" value. The button handlers then use that controller to
 * open the help popup, start the resource conversion flow, open the event's video link or request
 * the meta view. The card owns its conversion flow: starting a new one disposes the previous one,
 * and destruction disposes whatever is left.
 */
using Lib.Core;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.GameData;
using Lib.Engine.UIManagement;
using Lib.Engine.Utils;
using Game.Controllers.Base;
using Game.Entity;
using Game.UIControllers.Common.ScrollingCardDialog;
using Game.UIControllers.Event.Utils;
using UnityEngine;
using Game.Workers.ViewSwitch;
using Game.Workers.ViewSwitch.Meta.Sector;
using Game.Workers.ViewSwitch.Utils;


namespace Game.UIControllers.Event.Components
{
    public sealed class EventInfoScrollingCardController : ScrollingCardController
    {
        /// <summary>
        /// Conversion flow started from this card, or null until conversion is clicked.
        /// </summary>
        private ClaimResourcesFlowManager mClaimResourceFlowManager;
        private DestroyCargoEventController mEventController;

        public override void Init ( int index, string contextPath )
        {
            base.Init(index, contextPath);
            Context cardContext = Context.Root.Get ( mContextPath );
            // A missing "Id" gives an empty string, which is passed to the lookup as is.
            mEventController = DestroyCargoEventController.GetControllerForId ( cardContext.GetValueOrElse("Id", string.Empty) );
        }

        protected override void OnTaldevexDestroy()
        {
            mClaimResourceFlowManager.SafeDispose ( ref mClaimResourceFlowManager );
            base.OnTaldevexDestroy();
        }

        public void OnHelpButtonPressed ( )
        {
            Singleton<GameEventManager>.Inst.SpawnEventInfoPopup ( mEventController );
        }

        public void OnClickConvertResources ( )
        {
            if ( mEventController == null )
            {
                return;
            }

            // While prizes remain unclaimed, a message box is shown instead of starting
            // conversion.
            if ( mEventController.HasUnclaimedPrizes ( ) )
            {
                Singleton<GameEventManager>.Inst.AddPopupDialog ( "cep", "/dialog.messagebox.cep", null, mEventController.FullContextStr, string.Empty, "UIAssets/Prefabs/UI/Popups/GenericPopupDialog.prefab");
            }
            else
            {
                // The old flow is disposed before a new one is made, so only one flow at a time is
                // subscribed to the controller's events.
                mClaimResourceFlowManager.SafeDispose ( ref mClaimResourceFlowManager );
                mClaimResourceFlowManager = new ClaimResourcesFlowManager ( mEventController );
            }
        }

        public void OnStartVideoButtonPressed ( )
        {
            if ( !mEventController.IsNullOrDisposed ( ) )
            {
                string videoLink = mEventController.CurrentContext.GetValueOrElse ( "video", string.Empty );
                // Nothing happens when the event context has no "video" value or it is empty.
                if ( !string.IsNullOrEmpty ( videoLink ) )
                {
                    WebService webService = Singleton<Services>.Inst.WebService;
                    if ( webService != null )
                    {
                        webService.SpawnExternalUrl ( videoLink );
                    }
                }
            }
        }
        
        public void OnFindSectorButtonPressed ()
		{
            if ( !mEventController.IsNullOrDisposed ( ) )
			{
				int homeSector = Singleton<RootView>.Inst.HomeSector;
				// The target sector is read from the context and defaults to 0 when missing.
				int targetSector = Context.Root.GetValueOrElse<int> ( "/instances.base.BaseEncounterEvent.targetSector", 0 );
                // The fallback passed with the request is built from a LocateWarpGateWorker for
                // the home sector, with 5.0 as its second argument.
                Singleton<RootView>.Inst.RequestMetaView ( targetSector, ViewSwitchWorkerUtils.CreateDefaultFallback ( new LocateWarpGateWorker ( homeSector, false ), 5.0f ) );
			}
		}
    }
}
