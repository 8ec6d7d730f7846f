using System;
using System.Collections;
using System.Collections.Generic;
using Game.Comms.Platform;
using Game.Controllers;
using Game.Controllers.Base;
using Game.Entity;
using Game.UIControllers.MultiStoreMenu;
using Lib.Core;
using Lib.Core.Data;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.GameData;
using Lib.Engine.Script;
using UnityEngine;

namespace Game.UIControllers.CoinStore
{
    /// <summary>
    /// Coin store dialog controller where users have the ability to purchase credits.
    /// </summary>
    public sealed class CoinStoreDialogController : StoreFlowScrollingCardDialogController
    {
        /// <summary>
        /// Time in seconds to wait after a successful purchase before the dialog cancels the
        /// transaction and closes itself.
        /// </summary>
        private const float COMPLETED_OFFER_TIMEOUT_DURATION = 30f;

        [SerializeField]
        private GameObject m_ProprietorCard;

        [SerializeField]
        private GameObject m_AdvertisingCard;

        [SerializeField]
        private float m_TweenPositionDuration;

        private bool mPausedTutorial;
        private BuyCoinsController mBaseController;
        private RootView.GameTimeoutLockHandle mTimeoutLock;
        private string mRequestId = string.Empty;
        private string mDirectPurchase = string.Empty;

        private bool mSpawnedByVIPBenefitsDialog;

        /// <summary>
        /// A single static logger is shared by every instance of this dialog.
        /// </summary>
        private static Logger log = Log.GetLoggerForClass(typeof(CoinStoreDialogController));

        protected override string DialogTag
        {
            get
            {
                return "Buy Coins";
            }
        }

        /// <summary>
        /// Controller of the base buy coins object.
        /// </summary>
        /// <param name="controller">Buy coins controller.</param>
        /// <param name="directPurchase">Purchase id to directly activate.</param>
        /// <param name="scrollToAds">If true will auto-scroll to the cards.</param>
        /// <param name="spawnedByVIPBenefitsDialog">If true will replace back button behaviour.</param>
        public void Init(BuyCoinsController controller, string directPurchase, bool scrollToAds, bool spawnedByVIPBenefitsDialog)
        {
            // The direct purchase id is consumed once in PopulateCards. It is cleared there so a
            // reload does not start the purchase again.
            mDirectPurchase = directPurchase;
            log.Info("Coin Store Loaded. Direct purchase: ", mDirectPurchase);

            mSpawnedByVIPBenefitsDialog = spawnedByVIPBenefitsDialog;

            // This marks the offers context as loading before the dialog binds to it, so it never
            // shows stale offers.
            controller.CurrentContext["loading"] = 1;

            // Pass offer data outside the controller flow
            gameObject.SetContext("/" + controller.FullContextStr);

            // Handlers are removed from any previous controller before the field is replaced.
            // Otherwise the old controller would keep calling this dialog.
            UnregisterFromBuyCoinsController();
            mBaseController = controller;
            RegisterToBuyCoinsController();

            ReLoadOffersFromBase();

            // The flag makes sure the script manager is paused only once per dialog, so the single
            // UnPause in OnTaldevexDestroy balances it.
            if (!mPausedTutorial)
            {
                mPausedTutorial = true;
                Singleton<ScriptManager>.Inst.Pause();
            }
        }

        /// <summary>
        /// Request fresh offers from the base controller.
        /// Should always clear any offers and request again.
        /// </summary>
        private void ReLoadOffersFromBase()
        {
            this.ClearAllOffers();
            this.mBaseController.CurrentContext["loading"] = 1;
            // The request id is stored so OnBaseOffersReceived ignores replies to older requests.
            mRequestId = mBaseController.RequestOffers();
        }

        /// <summary>
        /// Requests the timeout and cancel transaction.
        /// </summary>
        protected override void OnTaldevexDestroy()
        {
            // Handlers are removed first, so cancelling the transaction cannot call back into this
            // dialog while it is being destroyed.
            UnregisterFromBuyCoinsController();
            CancelTransaction();

            // Releasing the lock here keeps a purchase still in progress from holding the game
            // timeout lock after the dialog is gone.
            Disposable.SafeDispose<RootView.GameTimeoutLockHandle>(ref mTimeoutLock);

            base.OnTaldevexDestroy();

            // The tutorial script resumes only after base teardown, and only if this dialog paused
            // it.
            if (mPausedTutorial)
            {
                mPausedTutorial = false;
                Singleton<ScriptManager>.Inst.UnPause();
            }
        }

        /// <summary>
        /// Registers to event listeners so that proper events can be queued up
        /// </summary>
        private void RegisterToBuyCoinsController()
        {
            if (mBaseController == null)
            {
                return;
            }

            UnregisterFromBuyCoinsController();

            mBaseController.OnOfferTimedOut += OnOfferTimedOut;
            mBaseController.OnDisposed += OnBuyCoinsControllerDestroyed;
            mBaseController.OnOffersReceived += OnBaseOffersReceived;
        }

        /// <summary>
        /// Custom behaviour for when an offer times out.
        /// </summary>
        private void OnOfferTimedOut()
        {
            // The funnel is logged before the offers are cleared. LogFunnel reads the active
            // transaction from the base controller.
            this.LogFunnel("end", "purchase_timeout");
            ClearAllOffers();
            // The new request id replaces the old one, so late replies to the timed-out request
            // are dropped.
            mRequestId = mBaseController.RequestOffers();
        }

        /// <summary>
        /// Clear and deregister all event listeners.
        /// </summary>
        private void UnregisterFromBuyCoinsController()
        {
            if (mBaseController == null)
            {
                return;
            }

            mBaseController.OnOfferTimedOut -= OnOfferTimedOut;
            mBaseController.OnDisposed -= OnBuyCoinsControllerDestroyed;
            mBaseController.OnOffersReceived -= OnBaseOffersReceived;
        }

        /// <summary>
        /// Create all controllers from the main offer list.
        /// Includes filtering the proprietor from this list.
        /// </summary>
        private void PopulateCards()
        {
            // offers first set (before reordering).
            List<BuyCoinsController.OfferItemController> offerControllers = mBaseController.Offers;

            // direct purchase, ignores all popup rules
            if (string.IsNullOrEmpty(mDirectPurchase) == false)
            {
                // The id is cleared before searching, so a failed or repeated population cannot
                // try the direct purchase again.
                string directOffer = mDirectPurchase;
                mDirectPurchase = string.Empty;

                BuyCoinsController.OfferItemController c = offerControllers.Find(item => item.Id == directOffer);
                if (c != null)
                {
                    StartPurchase(c);
                    // A found direct offer starts purchasing straight away, and the card list is
                    // never built.
                    return;
                }
                else
                {
                    log.Error("Unable to find direct purchase: ", directOffer);
                    log.Remote("WARNING.CoinsStoreDialogController.PopulateCards", "Unable to find direct purchase");
                }
            }

            // reorder the offers before spawning them
            List<ObjectController> offers = new List<ObjectController>(offerControllers.Count + 1);

            if (mBaseController.ShowProprietor)
            {
                // first, add the proprietor (no virtual yet on it, so we need to implement it here)
                offers.Add(mBaseController);
            }

            for (int i = 0; i < offerControllers.Count; i++)
            {
                // Null and invalid offers are left out, so only purchasable cards are shown.
                if (offerControllers[i] != null && offerControllers[i].IsValid)
                {
                    // then - from the offer list before reordering - add everything else
                    offers.Add(offerControllers[i]);
                }
            }

            // Every entry must implement ICoinStoreDisplayItem, the proprietor controller
            // included, or the cast throws. List.Sort is not stable, so entries with equal
            // SortOrder may come out in any order.
            offers.Sort((a, b) => ((ICoinStoreDisplayItem)a).SortOrder.CompareTo(((ICoinStoreDisplayItem)b).SortOrder));

            // Loading is cleared just before the cards are created, and not on the direct-purchase
            // path.
            this.mBaseController.CurrentContext["loading"] = 0;

            InitialiseCardsFromControllers<ObjectController>(offers);
        }

        /// <summary>
        /// Possibly cancel out of the transaction.
        /// </summary>
        private void CancelTransaction()
        {
            if (mBaseController != null)
            {
                mBaseController.CancelCurrentTransation();
            }
        }

        /// <summary>
        /// Override for varying the prefab used depending on the controller
        /// </summary>
        /// <param name="controller">Controller for the object.</param>
        /// <returns>Proprietor prefab if correct.</returns>
        protected override GameObject GetScrollingCardPrefabFromController(ObjectController controller)
        {
            if (controller is BuyCoinsController)
            {
                // The proprietor uses its own card prefab. It may be replaced by the prefab loaded
                // in OnProprietorPrefabLoaded.
                return this.m_ProprietorCard;
            }

            return base.GetScrollingCardPrefabFromController(controller);
        }

        /// <summary>
        /// Called from visuals when the transaction has completed.
        /// </summary>
        public void OnCompleted()
        {
            if (mBaseController != null)
            {
                mBaseController.CompletedTransaction();
            }
        }

        /// <summary>
        /// Called from visuals to open up VIP incentives dialog.
        /// </summary>
        public void OnVIPBenefitsButtonPress()
        {
            Singleton<GameEventManager>.Inst.SpawnVIPIncentivesDialog(true, false);
            this.Close();
        }

        /// <summary>
        /// Log early quits from this
        /// </summary>
        /// <param name="phase">Phase to log for the funnel.</param>
        /// <param name="step">Step in the phase to log for the funnel.</param>
        private void LogFunnel(string phase, string step)
        {
            // Do not log if the coin store never reached a pack selection
            if (Disposable.IsNullOrDisposed(this.mBaseController) || this.mBaseController.ActiveTransactionId == -1)
            {
                return;
            }

            Context context = this.mBaseController.CurrentContext;
            string offerGroupID = context.GetValueOrElse("groupId", string.Empty);
            string requestID = context.GetValueOrElse("rid", string.Empty);
            string requestType = context.GetValueOrElse("r", string.Empty);

            // An empty reason is logged as "None" so the analytics field is never blank.
            if (requestID.Length == 0)
            {
                requestID = "None";
            }

            if (requestType.Length == 0)
            {
                requestType = "None";
            }

            Singleton<global::Lib.Engine.Analytics.AnalyticsService>.Inst.LogFunnel(
                "purchase_ux",
                phase,
                step,
                offerGroupID,
                new Dictionary<string, object> 
                    {
                        { "offer_ids", offerGroupID.Split(new[] { ':' }, StringSplitOptions.RemoveEmptyEntries) },
                        { "reason_id", requestID },
                        { "reason_type", requestType },
                        { "transaction_id", this.mBaseController.ActiveTransactionId }
                    });
        }

        /// <summary>
        /// Callback when the BuyCoinsController is disposed. Kill us immediately.
        /// </summary>
        private void OnBuyCoinsControllerDestroyed()
        {
            Close();
        }

        /// <summary>
        /// Create new set of object based on given controllers.
        /// </summary>
        /// <param name="responseId">Request id from base.</param>
        /// <param name="successful">Did the request succeed.</param>
        /// <param name="errorStr">Optional loc strig for error message.</param>
        private void OnBaseOffersReceived(string responseId, bool successful, string errorStr)
        {
            // Only continue if the responseId matches the one we are waiting for, otherwise ignore
            if (responseId != mRequestId)
            {
                return;
            }

            // A failed offer load closes the store. The popup is shown only when a message is
            // supplied.
            if (!successful)
            {
                if (string.IsNullOrEmpty(errorStr) == false)
                {
                    Singleton<GameEventManager>.Inst.AddPopupDialog(
                        "CoinStorePurchaseFailedPopup",
                        "[/s.dialog_mr_title]",
                        errorStr,
                        GenericPopupDialogController.OkButtonSetup(GenericPopupDialogController.ButtonType.GenBlue),
                        null,
                        true,
                        false,
                        "UIAssets/Prefabs/UI/Popups/GenericPopupDialog.prefab",
                        RootView.LAYER_WARNING_DIALOGS,
                        0,
                        string.Empty);
                }

                Close();
                return;
            }

            // The proprietor does not spawn by default in the same way; we need to reference it explicitly off the context.
            Context offersContext = Context.Root.Exists(mBaseController.FullContextStr) as Context;
            if (offersContext != null)
            {
                string prefab = offersContext.GetValueOrElse("prefab", string.Empty);
                if (!string.IsNullOrEmpty(prefab))
                {
                    Singleton<DataManager>.Inst.Load(prefab, OnProprietorPrefabLoaded);
                    return;
                }
            }

            PopulateCards();
        }

        /// <summary>
        /// Assign the loaded proprietor prefab from file and then populate the cards.
        /// </summary>
        /// <param name="obj">Loaded asset.</param>
        private void OnProprietorPrefabLoaded(object obj)
        {
            // A load result that is not a GameObject keeps the existing proprietor card, and the
            // cards are still populated.
            if (obj is GameObject)
            {
                m_ProprietorCard = obj as GameObject;
            }

            PopulateCards();
        }

        /// <summary>
        /// Should be called each time the contents of the dialog changes (new list of offers, entering loading state, etc).
        /// </summary>
        private void ClearAllOffers()
        {
            this.DestroyCardList();
        }

        // Button Callbacks       

        /// <summary>
        /// Called when a player presses the user close buttom.
        /// </summary>
        public void OnUserCloseButtonPressed()
        {
            LogFunnel("end", "exit_store");
            Close();
        }

        /// <summary>
        /// Custom close function 
        /// </summary>
        public override void BackButtonClose()
        {
            LogFunnel("end", "exit_store");

            // Coming from the VIP benefits dialog, back reopens that dialog. The flag is cleared
            // so it reopens only once.
            if (mSpawnedByVIPBenefitsDialog == true)
            {
                Singleton<GameEventManager>.Inst.SpawnVIPIncentivesDialog();
                mSpawnedByVIPBenefitsDialog = false;
            }

            base.BackButtonClose();
        }

        /// <summary>
        /// Begins a purchase for a given BuyCoinsController.OfferItemController
        /// </summary>
        /// <param name="offerController">Offer Controller for the buy coins controller</param>
        public void StartPurchase(BuyCoinsController.OfferItemController offerController)
        {
            log.Info("StartPurchase");
            // Invalid or null offers are ignored and leave the store unchanged.
            if (offerController != null && offerController.IsValid)
            {
                ClearAllOffers();
                // Any earlier lock is released before a new one is taken, so at most one timeout
                // lock is held.
                Disposable.SafeDispose<RootView.GameTimeoutLockHandle>(ref mTimeoutLock);
                mTimeoutLock = Singleton<RootView>.Inst.CreateTimeoutLock();

                mBaseController.CurrentContext["loading"] = 1;
                offerController.RequestPurchase(Call<OfferPurchaseResponse>.Make(ResponseOnOfferPurchaseCompleted));
            }
        }

        /// <summary>
        /// Respond to the event of an offer being tapped
        /// </summary>
        /// <param name="response">Platform Response for information about a purchase</param>
        private void ResponseOnOfferPurchaseCompleted(OfferPurchaseResponse response)
        {
            log.Info("ResponseOnOfferPurchaseCompleted. Recieved offer response: ", response.Result, ", Error Message: ", response.ErrorMessage);
            // The lock is released whatever the result, before the branches below run.
            Disposable.SafeDispose<RootView.GameTimeoutLockHandle>(ref mTimeoutLock);

            switch (response.Result)
            {
                case OfferResult.Success:
                    // Purchase done! Wait for base to update to close us.
                    log.Info("Transaction completed, waiting for base update");
                    // A success does not close the dialog directly. A base update is expected to
                    // close it, and the timeout is the fallback.
                    this.StartTimeout();
                    break;

                case OfferResult.Reload:
                    LogFunnel("end", "purchase_cancelled");
                    this.ReLoadOffersFromBase();
                    break;

                case OfferResult.Fail:
                    LogFunnel("end", "purchase_failed");
                    ShowErrorPopupAndReload(response.ErrorMessage);
                    break;

                // An unknown result leaves the cards cleared and loading set, with no reload.
                default:
                    log.Remote("ERROR.CoinStoreDialogController.ResponseOnOfferPurchaseCompleted", "Unknown response code: ", response.Result);
                    break;
            }
        }

        /// <summary>
        /// Shows the error popup and allows the user to try again.
        /// </summary>
        /// <param name="errorMessage">Optional error message to replace the "generic message".</param>
        private void ShowErrorPopupAndReload(string errorMessage)
        {
            ClearAllOffers();
            this.mBaseController.CurrentContext["loading"] = 1;
            // Clearing the request id makes any reply to an earlier request be dropped until the
            // popup's retry issues a new one.
            mRequestId = string.Empty;

            // show generic error popup
            if (!string.IsNullOrEmpty(errorMessage))
            {
                Singleton<GameEventManager>.Inst.AddPopupDialog(
                "CoinStorePurchaseFailedPopup",
                "[/s.dialog_mr_title]",
                errorMessage,
                GenericPopupDialogController.OkButtonSetup(GenericPopupDialogController.ButtonType.GenBlue),
                Call<GameObject>.Make(OnErrorPopupClosed),
                true,
                false,
                "UIAssets/Prefabs/UI/Popups/GenericPopupDialog.prefab",
                RootView.LAYER_PRIORITY_WARNING_DIALOGS,
                0,
                string.Empty);
            }
            else
            {
                Singleton<GameEventManager>.Inst.AddPopupDialog(
                "CoinStorePurchaseFailedPopup",
                "[/s.dialog_mr_title]",
                "[/s.dialog_generic_error]",
                GenericPopupDialogController.OkButtonSetup(GenericPopupDialogController.ButtonType.GenBlue),
                Call<GameObject>.Make(OnErrorPopupClosed),
                true,
                false,
                "UIAssets/Prefabs/UI/Popups/GenericPopupDialog.prefab",
                RootView.LAYER_PRIORITY_WARNING_DIALOGS,
                0,
                string.Empty);
            }
        }

        /// <summary>
        /// When a user closes the error popup we should re-try.
        /// </summary>
        /// <param name="go">Popup gameobject.</param>
        private void OnErrorPopupClosed(GameObject go)
        {
            // Offers reload only after the error popup is dismissed.
            ReLoadOffersFromBase();
        }

        /// <summary>
        /// Initiates a coroutine to time out the entire dialog after a certain amount of time has passed.
        /// </summary>
        private void StartTimeout()
        {
            // Stop the Coroutine first, just in case!
            StopAllCoroutines();

            // The coroutine is started by name, so renaming TopupTimeoutCoroutine needs this
            // string changed too.
            StartCoroutine("TopupTimeoutCoroutine");
        }

        /// <summary>
        /// A timeout coroutine to ensure we cancel out the dialog and transaction 
        /// in case the server / hasoffers service is slow to update.
        /// </summary>
        /// <returns>IEnumerator for execution.</returns>
        private IEnumerator TopupTimeoutCoroutine()
        {
            log.Info("Starting topup timeout");
            yield return new WaitForSeconds(COMPLETED_OFFER_TIMEOUT_DURATION);
            log.Error("Topup has timed out");
            // The transaction is cancelled before closing, because the base update never arrived
            // within the wait.
            CancelTransaction();
            Close();
        }
    }
}
