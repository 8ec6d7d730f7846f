/*
 * Shows a timed ship-pack sale as a card with three exclusive panels (available, claimed and
 * disabled) and keeps it in step with the TimedSaleController it is bound to. Init resets the card
 * to the available panel and subscribes to the controller's purchase and disposal events. It also
 * copies icon and rarity values from the pack's lead ship into the controller's context. Purchase
 * success switches to the claimed panel, and disposal before a purchase switches to the disabled
 * panel. Both handlers, and destruction, unsubscribe from the controller.
 */
using Game.Controllers;
using Game.Controllers.Base;
using Game.UIControllers.ShipFactoryHullSelectorDialog.Components.Handheld;
using Lib.Core.Utils;
using Lib.Engine.GameData;
using UnityEngine;

namespace Game.UIControllers.TimedSales
{
    public class HandheldShipPackSaleItemCard : HandheldSFHullCategoryCard
    {
        private bool mPurchased;

        [SerializeField]
        private GameObject m_AvailablePanel;
        [SerializeField]
        private GameObject m_Claimed;
        [SerializeField]
        private GameObject m_Disabled;

        /// <summary>
        /// Null when the base class's controller is not a TimedSaleController, which makes most of
        /// the card's logic do nothing.
        /// </summary>
        private TimedSaleController TimedController
        {
            get { return mController as TimedSaleController; }
        }

        /// <summary>
        /// Reads type.leadShip from the controller context, or null with no timed controller.
        /// </summary>
        private Context ItemContext
        {
            get
            {
                if (TimedController != null)
                {
                    Context currentContext = TimedController.CurrentContext;
                    Context type = currentContext.Get("type");
                    Context leadShip = type.Get("leadShip");
                    return leadShip;
                }

                return null;
            }
        }

        public override void Init(int index, ObjectController controller)
        {
            // Unsubscribes from the current controller before base.Init replaces it, so a reused
            // card doesn't keep handlers on an earlier sale.
            UnregisterFromTimedSaleController();

            base.Init(index, controller);
            
            m_AvailablePanel.SetActive(true);
            m_Claimed.SetActive(false);
            m_Disabled.SetActive(false);

            RegisterToTimedSaleController();

            if (TimedController == null)
            {
                return;
            }

            Context currentContext = TimedController.CurrentContext;
            Context itemContext = ItemContext;

            // Empty strings are written when there is no lead ship, so icon values left by an
            // earlier item are overwritten.
            string icon = string.Empty;
            string iconSprite = string.Empty;
            string rootPath = string.Empty;

            if (itemContext != null)
            {
                icon = itemContext.GetValueOrElse("iconAtlas", string.Empty);
                iconSprite = itemContext.GetValueOrElse("iconSprite", string.Empty);
                rootPath = itemContext.GetValueOrElse("rootPath", string.Empty);
            }
            
            currentContext["iconAtlas"] = icon;
            currentContext["iconSprite"] = iconSprite;
            currentContext["rootPath"] = rootPath;

            if (ItemContext != null)
            {
                // Rarity falls back to 0 and rarityType to rarity0 when the lead ship has no
                // researchItem values.
                currentContext["rarity"] = ItemContext.GetValueOrElse("researchItem.rarity", 0);

                currentContext["rarityType"] = ItemContext.GetValueOrElse("researchItem.rarityType", "rarity0");
            }
        }

        protected override void OnTaldevexDestroy()
        {
            UnregisterFromTimedSaleController();

            base.OnTaldevexDestroy();
        }

        private void RegisterToTimedSaleController()
        {
            if (TimedController == null)
            {
                return;
            }

            // Removing before adding keeps each handler attached only once even if registration
            // runs twice.
            UnregisterFromTimedSaleController();

            TimedController.OnPurchaseSuccess += HandleOnPurchaseSuccess;
            TimedController.OnDisposing += HandleOnDisposing;
        }

        private void UnregisterFromTimedSaleController()
        {
            if (TimedController == null)
            {
                return;
            }

            TimedController.OnPurchaseSuccess -= HandleOnPurchaseSuccess;
            TimedController.OnDisposing -= HandleOnDisposing;
        }
        
        public void OnAcceptOffer()
        {
            if (TimedController != null)
            {
                // An offer that is already purchased is not bought again.
                if (TimedController.IsPurchased)
                {
                    return;
                }

                TimedController.PurchaseOffer();
                // mPurchased follows the controller's flag right after the purchase call;
                // HandleOnDisposing uses it to choose whether to show the disabled panel.
                mPurchased = TimedController.IsPurchased;
            }
            else
            {
                mPurchased = false;
            }
        }

        private void HandleOnPurchaseSuccess()
        {
            // The purchased flag is read only from a controller that hasn't been disposed.
            if (TimedController != null && !TimedController.IsDisposed)
            {
                mPurchased = TimedController.IsPurchased;
            }

            m_Claimed.SetActive(true);
            m_AvailablePanel.SetActive(false);
            m_Disabled.SetActive(false);
            
            UnregisterFromTimedSaleController();
        }

        private void HandleOnDisposing(ObjectController obj)
        {
            // A purchased pack keeps its claimed panel when the sale ends; only an unpurchased one
            // turns disabled.
            if (!mPurchased)
            {
                m_Disabled.SetActive(true);
                m_AvailablePanel.SetActive(false);
            }
            
            UnregisterFromTimedSaleController();
        }

        public void OnPackPopupClicked()
        {
            if (TimedController != null && !TimedController.IsDisposed)
            {
                Singleton<GameEventManager>.Inst.SpawnTimeSalesPopupDialog(TimedController);
            }
        }
    }
}
