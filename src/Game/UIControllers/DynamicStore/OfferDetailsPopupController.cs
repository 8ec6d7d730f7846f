/*
 * Builds a popup that lists the bonuses of one offer. Init stores the offer controller and the
 * store item controller, binds the popup to the offer's context and subscribes to the offer's
 * disposal. It then fills the table: ShowOfferDetails walks each key under the offer's "bonuses"
 * context, and CreateItem instantiates one display row per key. When the offer is disposed, the
 * popup unsubscribes and closes itself. Destruction also unsubscribes, so the handler is not left
 * attached to the offer.
 */
using Game.Controllers.Base;
using Lib.Core;
using Lib.Core.Utils;
using Lib.Engine.Components.GUI;
using Lib.Engine.GameData;
using Lib.Engine.UIManagement;
using UnityEngine;

namespace Game.UIControllers.DynamicStore
{
    public class OfferDetailsPopupController : DialogController
    {
        /// <summary>
        /// The offer being shown. Init sets it, and it is cleared to null when the offer is
        /// disposed or the popup is destroyed. Once it is null, the event helpers skip
        /// unsubscribing.
        /// </summary>
        private BuyCoinsController.OfferItemController mController;

        [SerializeField]
        private GameObject m_OfferItemDisplay;
        [SerializeField]
        private TaldevexTableComponent m_ItemTable;

        /// <summary>
        /// Set once the offer's disposal has been handled, so a repeated disposal notification does
        /// not close the popup a second time.
        /// </summary>
        private bool mDisposing;
        private DynamicStoreItemController mStoreItemUIController;

        /// <summary>
        /// -1 means the depth has not been computed yet. CreateItem computes it for the first row
        /// and gives every later row that same depth.
        /// </summary>
        private int mNextDepth = -1;

        public BuyCoinsController.OfferItemController OfferItemController
        {
            get
            {
                return mController;
            }
        }

        public void Init ( BuyCoinsController.OfferItemController controller, DynamicStoreItemController  storeItemController)
        {
            mStoreItemUIController = storeItemController;

            mController = controller;
            gameObject.SetContext ( controller.FullContextStr );
            RegisterControllerEvents ( );

            ShowOfferDetails ( );
        }

        void ShowOfferDetails () {

            // The "as" cast turns a missing or non-context "bonuses" entry into null, and then no
            // rows are created.
            Context bonuses = OfferItemController.CurrentContext.Exists ( "bonuses" ) as Context;
            if ( bonuses == null )
            {
                return;
            }
            
            int i = 0;
            foreach ( string key in bonuses.Keys )
            {
                // Builds an absolute path. For example, FullContextStr "offers.a" and key "gold"
                // give "/offers.a.bonuses.gold".
                string path = StringUtil.EmptyStringBuilder.Append ( "/" ).Append ( OfferItemController.FullContextStr ).Append (".bonuses." ).Append ( key ).ToString ( );
                CreateItem ( path, i );
                i++;
            }
        }

        private void CreateItem ( string itemContext, int index )
        {
            GameObject newItem = NGUITools.AddChild ( m_ItemTable.gameObject, m_OfferItemDisplay );
            // Pads single-digit indices with a leading zero, so index 3 gives "OFFER_ITEM_03" and
            // index 12 gives "OFFER_ITEM_12".
            string index_str = ( index >= 10 ) ? index.ToString ( ) : StringUtil.EmptyStringBuilder.Append ( "0" ).Append ( index.ToString ( ) ).ToString ( );
            newItem.name = StringUtil.EmptyStringBuilder.Append ( "OFFER_ITEM_" ).Append ( index_str ).ToString ( );
            Context itemContextParsedForStyling = Context.Root.Get ( itemContext );
            // Writes "hideMore" = 0 into the bonus's context before the details controller is
            // initialised with that same path.
            itemContextParsedForStyling [ "hideMore" ] = 0;
           
            newItem.GetComponent<DynamicStoreItemDetailsController> ( ).Init ( itemContext );

            if ( mNextDepth == -1 )
            {
                mNextDepth = NGUITools.CalculateNextDepth ( m_ItemTable.gameObject );
            }
            NGUITools.AdjustDepth ( newItem, mNextDepth );
            // The table is repositioned after each row is added, so the layout includes every row
            // created so far.
            m_ItemTable.Reposition();
        }

        private void RegisterControllerEvents ( )
        {
            // Unsubscribing first keeps a repeated call from attaching the handler twice.
            UnregisterControllerEvents ( );
            if ( OfferItemController != null )
            {               
				OfferItemController.OnDisposed += OnOfferItemDisposed;
            }
        }

        private void UnregisterControllerEvents ( )
        {
            if ( OfferItemController != null )
            {               
				OfferItemController.OnDisposed -= OnOfferItemDisposed;
            }
        }

        private void OnOfferItemDisposed ( )
        {
            if ( mDisposing )
            {
                return;
            }
            UnregisterControllerEvents ( );
            mController = null;
            mDisposing = true;
            Close ( );
        }

        public void OnPurchaseClick ()
        {
            // Closes the popup before forwarding the purchase to the store item controller passed
            // to Init.
            Close ( );
            mStoreItemUIController.OnPurchaseClick ( );
        }

        protected override void OnTaldevexDestroy ( )
        {
            UnregisterControllerEvents ( );
            mController = null;
            base.OnTaldevexDestroy ( );
        }
    }
}
