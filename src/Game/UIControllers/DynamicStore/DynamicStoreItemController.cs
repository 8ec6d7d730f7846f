/*
 * Shows a store card for one coin offer. Init with a controller lists up to BONUS_DISPLAY_LIMIT
 * bonus items from the offer's "bonuses" context. When the offer has more bonuses than that, it
 * flags the last shown item with hideMore and enables the button. A purchase click logs analytics
 * and hands the offer to the parent CoinStoreDialogController, and the info click opens a details
 * popup only when bonuses were hidden. Disposal of the offer controller unregisters events, drops
 * the controller and plays a fade-out. Update repositions the item table a few frames after items
 * are created, then disables itself.
 */
using System.Collections.Generic;

using Game.Controllers;
using Game.UIControllers.Common.MultiStateButton;
using Game.UIControllers.Common.ScrollingCardDialog;
using Game.UIControllers.CoinStore;

using Lib.Core.Process;
using Lib.Core.Utils;
using UnityEngine;
using Game.Controllers.Managers;
using Game.Controllers.Base;
using Game.Entity;
using Lib.Engine.GameData;
using Lib.Engine.UIManagement;
using Game.UIControllers.Common.Animation;

namespace Game.UIControllers.DynamicStore
{
    public class DynamicStoreItemController : ScrollingCardController
    {
        [SerializeField]
        int BONUS_DISPLAY_LIMIT = 5;

        [SerializeField]
        private UITweener m_FadeOutTweener;

        [SerializeField]
        private UIAnimationManager m_PurchaseAnimationManager;
        [SerializeField]
        private GameObject m_OfferItemDisplay;
        [SerializeField]
        private UITable m_ItemTable;
        [SerializeField]
        private MultiStateButton m_Button;
        [SerializeField]
        private UIWidget m_CardDepthProvider;

        /// <summary>
        /// Makes OnOfferItemDisposed act only once.
        /// </summary>
        private bool mDisposing;
        /// <summary>
        /// Counts Update frames since the last CreateItem.
        /// </summary>
        private int mFrameCount;
        /// <summary>
        /// Stores the offer's "numBonuses" value and is compared with BONUS_DISPLAY_LIMIT.
        /// </summary>
        private int mTotalOffers;

        #region ScrollableButton Prefab API

        /// <summary>
        /// Is null when mController is not an OfferItemController, including after disposal sets it
        /// to null.
        /// </summary>
        public BuyCoinsController.OfferItemController OfferItemController
        {
            get { return mController as BuyCoinsController.OfferItemController; }
        }

        public override void Init(int index, string contextPath)
        {
            // Prefixes the path with "/", for example "store.offer1" becomes "/store.offer1".
            base.Init(index, "/" + contextPath);
        }

        public override void Init(int index, ObjectController controller)
        {
            base.Init(index, controller);
            // Bonus details are built only by this controller overload, not by the path overload.
            ShowOfferDetails();
        }

		private void ShowOfferDetails()
		{
            // The button starts disabled and is enabled only when more bonuses exist than fit on
            // the card.
            m_Button.ButtonEnabled = false;
            Context bonuses = OfferItemController.CurrentContext.Exists("bonuses") as Context;
			if (bonuses == null)
			{
				// Returns before enabled is set, so this path does not start the Update
				// repositioning.
				return;
			}

            mTotalOffers = OfferItemController.CurrentContext.GetValueOrElse("numBonuses", BONUS_DISPLAY_LIMIT);
            int i = 0;
            foreach (string key in bonuses.Keys)
            {
                // Builds a path such as "/<FullContextStr>.bonuses.<key>".
                string contextPath = StringUtil.EmptyStringBuilder.Append("/").Append(OfferItemController.FullContextStr).Append(".bonuses.").Append(key).ToString();
                // With a limit of 5, keys 0–3 are created as they are and key 4 is created last
                // (flagged hideMore if numBonuses > 5). Key 5 creates nothing and key 6 breaks, so
                // at most 5 items appear.
                if (i < BONUS_DISPLAY_LIMIT - 1)
                {
                    CreateItem(contextPath, i);
                }
                else if (i == BONUS_DISPLAY_LIMIT - 1)
                {
                    if (mTotalOffers > BONUS_DISPLAY_LIMIT)
                    {
                        Context bonusItem = Context.Root.Get(contextPath);
                        bonusItem["hideMore"] = 1;
                        if(m_Button != null)
                        {
                            m_Button.ButtonEnabled = true;
                        }
                    }
                    CreateItem(contextPath, i);
                }
                else if (i > BONUS_DISPLAY_LIMIT)
                {
                    break;
                }
                i++;
            }

            // Turns on Update, which repositions the table once the items exist.
            enabled = true;
        }

        private void CreateItem(string itemContext, int index)
        {
            GameObject item = NGUITools.AddChild(m_ItemTable.gameObject, m_OfferItemDisplay);
            // Pads the index to two digits, for example 3 gives "OFFER_ITEM_03" and 12 gives
            // "OFFER_ITEM_12".
            string indexStr = index >= 10 ? index.ToString() : StringUtil.EmptyStringBuilder.Append("0").Append(index.ToString()).ToString();
            item.name = StringUtil.EmptyStringBuilder.Append("OFFER_ITEM_").Append(indexStr).ToString();

            DynamicStoreItemDetailsController detailsController = item.GetComponent<DynamicStoreItemDetailsController>();
            detailsController.Init(itemContext);
            // Offsets the item's widget depths by the card widget's depth so they draw relative to
            // the card.
            NGUITools.AdjustDepth(item, m_CardDepthProvider.depth);
            m_ItemTable.Reposition();
            // Restarts the Update frame delay for every item added.
            mFrameCount = 0;
        }

        private void OnFadedOut()
        {
            ///  Do Nada
        }

        public void OnPurchaseClick()
        {
            // this == null uses Unity's overloaded equality and is true once the component is
            // destroyed. The method also returns when the offer is missing or disposed.
            if(this == null || OfferItemController == null || OfferItemController.IsDisposed)
            {
                return;
            }

            // Nothing happens unless the parent dialog is a CoinStoreDialogController.
            CoinStoreDialogController parentDialog = mParentDialogController as CoinStoreDialogController;
            if(parentDialog != null)
            {
                // Falls back to an empty price and 0 coins when the context lacks them.
                string price = OfferItemController.CurrentContext.GetValueOrElse("price", string.Empty);
                int coins = OfferItemController.CurrentContext.GetValueOrElse("coins", 0);

                var puchaseData = new StoreFlowAnalyticsManager.AnalyticsPurchaseData("CoinsPurchase", new Dictionary<string, object>()
                {
                    { "offerId", OfferItemController.Id },
                }, new Dictionary<string, object>()
                {
                    { "price", price }
                }, coins);

                // Analytics is logged before the purchase starts.
                Singleton<StoreFlowAnalyticsManager>.Inst.PerformPurchaseWithinDialog(puchaseData);
                parentDialog.StartPurchase(OfferItemController);
            }
        }

        public void OnInfoButtonClick()
        {
            // Opens the popup only when some bonuses were left off the card.
            if(mTotalOffers > BONUS_DISPLAY_LIMIT)
            {
                Singleton<UIManager>.Inst.QueueDialog("DynamicOfferInfo", "GameAssets/UI/Prefabs/Desktop/DynamicOffers/OfferDetailsPopupDialog.prefab", Call<UnityEngine.GameObject>.Make(OnOfferInfoDialogLoaded), RootView.LAYER_PRIORITY_WARNING_SUB_DIALOGS, 5);
            }
        }

        private void OnOfferInfoDialogLoaded(UnityEngine.GameObject obj)
        {
            OfferDetailsPopupController controller = obj.GetComponent<OfferDetailsPopupController>();
            if (controller != null)
            {
                controller.Init(OfferItemController, this);
            }
        }

        protected override void OnTaldevexDestroy()
        {
            base.OnTaldevexDestroy();
        }

        #endregion

        #region Taldevex Controller API

        protected override void RegisterControllerEvents()
        {
            base.RegisterControllerEvents();
            if (OfferItemController != null)
            {
                // Pairs with the unsubscribe in UnregisterControllerEvents, so disposal reaches
                // OnOfferItemDisposed.
                OfferItemController.OnDisposed += OnOfferItemDisposed;
            }
        }

        protected override void UnregisterControllerEvents()
        {
            if (OfferItemController != null)
            {
                OfferItemController.OnDisposed -= OnOfferItemDisposed;
            }

            base.UnregisterControllerEvents();
        }

        private void OnOfferItemDisposed()
        {
            // Avoid dispose call twice.
            if (mDisposing) { return; }

            // Unregistering first and then nulling mController makes OfferItemController null, so
            // later purchase clicks return early.
            UnregisterControllerEvents();
            mController = null;
            mDisposing = true;
            // Resetting and then playing forward restarts the fade from its beginning. mDisposing
            // means the finish handler is added only once.
            m_FadeOutTweener.ResetToBeginning();
            m_FadeOutTweener.PlayForward();
            m_FadeOutTweener.onFinished.Add(new EventDelegate(OnFadedOut));
        }

        private void HandleOnPurchaseComplete(bool success)
        {
            if (success && m_PurchaseAnimationManager != null)
            {
                m_PurchaseAnimationManager.Play();
            }
        }

        #endregion

        #region Taldevex Lifecycle
        private void Update()
        {
            /***
             *   The size of the table will not update till its actually been created, after which it will then be auto-sized correctly - any calls to update positioning in the
             *   code will most likely occur before creation.
             *   
             *   However, one can always be sure to adjust positional elements just before the first frame that it is updated - by then all the elements will have been
             *   currectly created - within the timespan of a frame.
             *   
             *   To just be surebe will force the positioning at a few frames after creation begins.
             */
            if (mFrameCount > 4)
            {
                // The counter goes 0→5 over five Updates, so the reposition happens on the sixth
                // Update after the last CreateItem, and the component then disables itself.
                m_ItemTable.repositionNow = true;
                m_ItemTable.UpdateNow();
                this.enabled = false;
            }
            else
            {
                mFrameCount++;
            }
        }
        #endregion
    }
}
