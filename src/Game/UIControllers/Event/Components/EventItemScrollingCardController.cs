/*
 * Card for one event prize. Init caches the card's context. The handlers read from it to open a
 * help popup for the reward, claim the prize through the owning event controller, or post a brag
 * message. Each handler logs an error and stops if the context was not found.
 */
using UnityEngine;

using Lib.Core;
using Lib.Core.Process;
using Lib.Core.Logging;
using Lib.Core.Utils;
using Lib.Engine.GameData;
using Lib.Engine.Utils;
using Game.Controllers.Base;
using Game.Entity;
using Game.UIControllers.Common.ScrollingCardDialog;
using Game.UIControllers.Event.Utils;

namespace Game.UIControllers.Event.Components
{
    public sealed class EventItemScrollingCardController : ScrollingCardController
    {
        //-----Static Data-----
        private static Logger log = Log.GetLoggerForClass ( typeof ( EventItemScrollingCardController ) );

        //-----Internal Data-----
        [SerializeField]
        private GameObject                          m_BragButton;
        /// <summary>
        /// Resolved from the path in Init; when it is null, every handler stops early.
        /// </summary>
        private Context                             mCurrentContext;

        public override void Init ( int index, string contextPath )
        {
            base.Init(index, contextPath);
            mCurrentContext = Context.Root.Get ( contextPath );
        }

        public void OnHelpButtonPressed ( )
        {
            if ( mCurrentContext == null )
            {
                log.Error ( "Context is null, unable to spawn help" );
                return;
            }

            Context rewardItems = mCurrentContext.Get("reward");
            string type = rewardItems.GetValueOrElse ( "type", string.Empty );
            string tag = rewardItems.GetValueOrElse ( "tag", string.Empty );
            // Rewards tagged "MysteryBox" open the mystery box info, keyed by the reward's type.
            // All others open the item popup on the card's ".reward" sub-path, so path
            // "x.prizes.2" becomes "x.prizes.2.reward".
            if ( tag == "MysteryBox" )
            {
                Singleton<GameEventManager>.Inst.LoadMysteryBoxInfo ( type, string.Empty, RootView.LAYER_PRIMARY_DIALOGS, 0 );
            }
            else
            {
                string contextPath = mContextPath + ".reward";
                Singleton<GameEventManager>.Inst.SpawnEventItemInfoPopup ( contextPath, RootView.LAYER_PRIMARY_DIALOGS, 0 );
            }
        }

        public void OnClaimButtonPressed ( )
        {
            if ( mCurrentContext == null )
            {
                log.Error ( "Context is null, unable to claim prize" );
                return;
            }
            // The owning event controller is found from the context's "owner.Id". If it is missing
            // or disposed, a warning is logged and nothing is claimed.
            DestroyCargoEventController controller = DestroyCargoEventController.GetControllerForId ( mCurrentContext.GetValueOrElse("owner.Id", string.Empty) );
            if ( !controller.IsNullOrDisposed ( ) )
            {
                // Claims with the context's "type.order" (0 if missing) and its "id" (empty if
                // missing).
                controller.TryClaimPrize ( mCurrentContext.GetValueOrElse("type.order", 0) , mCurrentContext.GetValueOrElse("id", string.Empty ));
            }
            else
            {
                log.Warn ( "Event controller disposed, unable to claim prize" );
            }
        }

        public void OnBragButtonPressed ( )
        {
            if ( mCurrentContext == null )
            {
                log.Error ( "Context is null, unable to brag" );
                return;
            }

            Context rewardContext = mCurrentContext.Get("reward");

            //Is this item a completed item instead of a set?
            Context completedItem = rewardContext.Exists("completedItem") as Context;
            // If the reward has a "completedItem" context, the brag is about that item rather than
            // the whole set.
            if ( completedItem != null )
            {
                //If it is, then use that context
                rewardContext = completedItem;
            }

            // The brag button is reported to analytics when assigned; otherwise the card itself
            // is.
            EventUIUtils.GenerateEventPrizeBragMessage(m_BragButton == null ? this.gameObject : m_BragButton, rewardContext);
        }
    }
}
