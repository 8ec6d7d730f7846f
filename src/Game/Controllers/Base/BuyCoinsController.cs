/*
 * Fetches a group of coin-store offers from the server, builds one child controller per offer,
 * asks the platform for each offer's price and enables purchasing once prices arrive.
 * RequestOffers clears any old offers, issues a fresh request id and asks the server for offers.
 * The server reply comes back through DispatchEvent. ResponseOnOffer drops replies for any other
 * id, builds the offers, starts an optional offer close timer and a pricing timeout, then asks the
 * platform for prices, whose reply lands in ResponseOnSKUPricingReceived. Listeners learn each
 * outcome through OnOffersReceived and OnOfferTimedOut, and the nested OfferItemController reads
 * the parent's private request id, timer and purchase flag when starting a purchase.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Game.UIControllers;
using Game.Entity;
using Game.Utils;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Event;
using Lib.Engine.GameData;
using Game.Comms.Platform;
using UnityEngine;

namespace Game.Controllers.Base
{
    /// <summary>
    /// Holds all offer state for one store view; the UI-facing state lives in CurrentContext keys
    /// seeded in Init and rewritten as responses arrive.
    /// </summary>
    public sealed class BuyCoinsController : BaseObjectController, ICoinStoreDisplayItem
    {
        #region Constants
        /// <summary>
        /// Written back as the status title after a pricing reply, whether it succeeded or failed,
        /// replacing the loading title set in RequestOffers.
        /// </summary>
        public const string DEFAULT_LOADING_TITLE = "[/s.common_dialog_loading]";
        /// <summary>
        /// Filled from the response's "groupid" value and read back when logging a group whose
        /// offers all lack prices.
        /// </summary>
        public const string GROUP_ID_CONTEXT = "groupId";

        /// <summary>
        /// Property key that delivers the transaction id through OnBasePropertySet;
        /// CancelCurrentTransation writes -1 back under it.
        /// </summary>
        private const string TRANSACTION_ID_CONTEXT_KEY = "trans_id";
        /// <summary>
        /// Used both as the JSON key that holds the offers object and as the context sub-path under
        /// which each offer controller is built.
        /// </summary>
        private const string OFFERS_CONTEXT_STR = "offers";

        //Context Strings
        private const string CONTEXT_OFFER_CLOSE_TIMER = "offerCloseTimer";
        /// <summary>
        /// Set to 1 while a close timer runs and to 0 when there is none or offers are cleared.
        /// </summary>
        private const string CONTEXT_OFFER_HAS_CLOSE_TIMER = "offerHasCloseTimer";
        private const string CONTEXT_STATUS_TEXT = "statusText";
        /// <summary>
        /// Set to 1 from the moment a pricing request is sent until its reply or its timeout.
        /// </summary>
        private const string CONTEXT_LOCK = "locked";
        private const string CONTEXT_STATUS_TITLE = "statusTitle";

        //Dont even think about screwing with these, its SACRED
        private const string DEFAULT_ITEM_VISUAL = "SALE_ITM_VIS_DEFAULT";
        private const string ITEM_VISUAL_ROOT_PATH = "dialog.coinStorePackVis";
        /// <summary>
        /// Redirect values are "&gt;!/" followed by an absolute context path; this one names the
        /// default visual entry and is used when an offer has no visual or names one that does not
        /// exist.
        /// </summary>
        private const string ITEM_VISUAL_DEFAULT_REDIRECT = ">!/dialog.coinStorePackVis.SALE_ITM_VIS_DEFAULT";

        //Same as above, do not touch
        private const string DEFAULT_SALE_THEME = "SALE_THM_DEFAULT";
        private const string SALE_THEME_ROOT_PATH = "dialog.coinStoreSaleTheme";
        /// <summary>
        /// Same redirect form for sale themes; used when the response has no theme or names one
        /// missing under SALE_THEME_ROOT_PATH.
        /// </summary>
        private const string SALE_THEME_DEFAULT_REDIRECT = ">!/dialog.coinStoreSaleTheme.SALE_THM_DEFAULT";

        //Timeout when the local platform doesnt respond with pack prices
        private const float GET_PRICING_TIMEOUT = 30f;
        /// <summary>
        /// Passed as the error text to OnOffersReceived when pricing does not arrive within
        /// GET_PRICING_TIMEOUT seconds.
        /// </summary>
        private const string GET_PRICING_TIMEOUT_ERROR = "[/s.purchase_load_generic_fail]";
        #endregion

        private static readonly Lib.Core.Logging.Logger log = Log.GetLoggerForClass(typeof(BuyCoinsController));

        /// <summary>
        /// Shared by every instance and post-incremented, so request ids run "0", "1", "2" and so
        /// on across all controllers in the process.
        /// </summary>
        private static int sUniqueRequestIdCounter = 0;

        /// <summary>
        /// -1 means no transaction is active; purchases still pass it to the platform as the string
        /// "-1".
        /// </summary>
        private int mTransactionId = -1;
        /// <summary>
        /// Built once in Init from this controller's full context path; each offer stores it under
        /// its "store" key.
        /// </summary>
        private string mCachedStoreRedirect = string.Empty;
        /// <summary>
        /// Holds the id of the one request whose replies are accepted; empty after a pricing
        /// timeout, so late replies no longer match.
        /// </summary>
        private string mCurrentRequestId = string.Empty;
        /// <summary>
        /// Null whenever no offers exist, not only before the first reply; readers of Offers must
        /// expect null.
        /// </summary>
        private List<OfferItemController> mOffers;
        private bool mShowProprietorCard = false;

        /// <summary>
        /// Counts down the time an offer group stays open; also stopped by RequestPurchase through
        /// the nested class.
        /// </summary>
        private ProgressProcess mOfferCloseTimer;

        /// <summary>
        /// True only after a pricing reply that is neither Fail nor Reload; cleared by
        /// RequestOffers and by each purchase request, so at most one purchase can start per
        /// pricing reply.
        /// </summary>
        private bool mCanPurchase = false;

        #region Network request tokens
        /// <summary>
        /// Fires OnSkuPricingTimeout if the platform does not answer the pricing request in time;
        /// unregistered when pricing arrives or offers are cleared.
        /// </summary>
        private ScheduledCall mGetPricingTimeout;
        #endregion

        /// <summary>
        /// successful is false on a server failure, a pricing timeout or a failed pricing reply;
        /// errorResp is null on success and on a server failure.
        /// </summary>
        public delegate void OnRequestedOffersRecievedDelegate(string responseId, bool successful, string errorResp);
        public event OnRequestedOffersRecievedDelegate OnOffersReceived;

        /// <summary>
        /// Raised when the close timer started for an offer group with remaining time runs out.
        /// </summary>
        public event Action OnOfferTimedOut;

        /// <summary>
        /// Returns the lowest int, so an ascending sort by SortOrder puts this item ahead of every
        /// offer item.
        /// </summary>
        public int SortOrder
        {
            get
            {
                return int.MinValue;
            }
        }

        public int ActiveTransactionId
        {
            get { return mTransactionId; }
        }

        /// <summary>
        /// Sorted ascending by each offer's "order" value; null when no offers are built.
        /// </summary>
        public List<OfferItemController> Offers
        {
            get { return mOffers; }
        }

        public string StoreRedirectString
        {
            get { return mCachedStoreRedirect; }
        }

        /// <summary>
        /// Updated only when a response names a non-empty store theme; otherwise it keeps the last
        /// value.
        /// </summary>
        public bool ShowProprietor
        {
            get { return mShowProprietorCard; }
        }

        /// <summary>
        /// Seeds each context key the controller later writes with a neutral value, so they all
        /// exist before the first offer reply.
        /// </summary>
        public override void Init(BaseController controller, string context, bool isPlacement)
        {
            base.Init(controller, context, isPlacement);

            // Produces ">!/" plus FullContextStr, the same redirect form as the theme and visual
            // constants, pointing back at this controller's context.
            mCachedStoreRedirect = StringUtil.EmptyStringBuilder
                .Append(">!/")
                .Append(FullContextStr)
                .ToString();

            CurrentContext["loading"] = 0;
            CurrentContext["processing"] = 0;
            CurrentContext["nusTimeRem"] = 0.0f;
            CurrentContext["split"] = 0;
            CurrentContext["saleTheme"] = SALE_THEME_DEFAULT_REDIRECT;

            CurrentContext[CONTEXT_STATUS_TEXT] = string.Empty;
            CurrentContext[CONTEXT_LOCK] = 0;
            // Writes the timer context's idle data, the same state ClearOffers and a zero
            // remaining time restore.
            ProgressProcess.WriteDefaultData(CurrentContext.Get(CONTEXT_OFFER_CLOSE_TIMER));
            CurrentContext[CONTEXT_OFFER_HAS_CLOSE_TIMER] = 0;

            CurrentContext["iconAtlas"] = string.Empty;
            CurrentContext["iconSprite"] = string.Empty;
            CurrentContext["rootPath"] = string.Empty;
            CurrentContext["gpl_bonus"] = 0;
            CurrentContext["nusType"] = string.Empty;
            CurrentContext["title"] = string.Empty;
        }

        /// <summary>
        /// Offers are cleared first so child controllers are disposed and both timers unregistered
        /// before the base class tears down this controller.
        /// </summary>
        public override void Dispose()
        {
            ClearOffers();

            base.Dispose();
        }

        /// <summary>
        /// Returns at once when no offers exist, so timers, the offers context and the mystery box
        /// info are only reset when offers were built.
        /// </summary>
        private void ClearOffers()
        {
            if (mOffers == null)
                return;

            //clear the refs so we will ignore destroy calls of sub controllers
            List<OfferItemController> stuffToDestroy = mOffers;
            mOffers = null;

            //destroy the controllers now
            foreach (OfferItemController item in stuffToDestroy)
            {
                item.Dispose();
            }

            // Removes the whole offers subtree that the child controllers were built under.
            CurrentContext.ClearData(OFFERS_CONTEXT_STR);
            SafeUnRegisterProcess<ProgressProcess>(ref mOfferCloseTimer);
            // Stops a pending pricing timeout so it cannot report a failure for offers that no
            // longer exist.
            SafeUnRegisterProcess<ScheduledCall>(ref mGetPricingTimeout);

            //Write the only status with no bar
            ProgressProcess.WriteDefaultData(CurrentContext.Get(CONTEXT_OFFER_CLOSE_TIMER));
            CurrentContext[CONTEXT_OFFER_HAS_CLOSE_TIMER] = 0;

            Singleton<GameEventManager>.Inst.CloseMysteryBoxInfo();
        }

        /// <summary>
        /// Copies the transaction id whenever the trans_id property is set; the cast throws if the
        /// value is not a boxed int.
        /// </summary>
        public override void OnBasePropertySet(string name, object value)
        {
            base.OnBasePropertySet(name, value);

            switch (name)
            {
                case TRANSACTION_ID_CONTEXT_KEY:
                    {
                        mTransactionId = (int)value;
                    }
                    break;
            }
        }

        /// <summary>
        /// tokens[2] selects the reply type and tokens[3] carries the request id; any other type
        /// falls through to the base class.
        /// </summary>
        public override bool DispatchEvent(string[] tokens)
        {
            switch (tokens[2])
            {
                case "ff":
                    {
                        ResponseOnFailedFlags(tokens[3]);
                        return true;
                    }
                case "off":
                    {
                        // The payload from index 5 on is joined back with commas, restoring JSON
                        // that was split on the same separator as the event tokens.
                        string jsonData = string.Join(",", tokens, 5, tokens.Length - 5);
                        // The server writes the time with a dot as decimal separator, so it is
                        // parsed with the invariant culture.
                        float remTime = float.Parse(tokens[4], System.Globalization.CultureInfo.InvariantCulture);
                        ResponseOnOffer(tokens[3], remTime, jsonData);
                        return true;
                    }
            }

            return base.DispatchEvent(tokens);
        }

        /// <summary>
        /// Unlike the success path, this does not compare the id with mCurrentRequestId; it
        /// forwards the server's id with a null error.
        /// </summary>
        private void ResponseOnFailedFlags(string requestId)
        {
            log.Remote("ERROR.BuyCoinsController.ResponseOnFailedFlags", "Failed to get purchase offers from server");

            if (OnOffersReceived != null)
            {
                OnOffersReceived(requestId, false, null);
            }
        }

        private void ResponseOnOffer(string requestId, float remTime, string jsonString)
        {
            // Example: if RequestOffers ran twice, issuing "3" and then "4", a late reply for "3"
            // is logged and dropped here.
            if (mCurrentRequestId != requestId)
            {
                log.Warn("Ignoring old request for data. Returned respId: ", requestId, ", Waiting for: ", mCurrentRequestId); 
                return;
            }

            log.Info("Offer returned (RequestID:", requestId, ", RemTime: ", remTime, "): ", jsonString);

            ClearOffers();
            // Needed because ClearOffers returns early when no offers exist and would leave a
            // timer running.
            SafeUnRegisterProcess<ProgressProcess>(ref mOfferCloseTimer);

            // A positive remaining time starts a ProgressProcess with the callback, remTime, 0 and
            // the timer context; at zero or below the timer context is reset and no timeout event
            // fires.
            if (remTime > 0.0f)
            {
                mOfferCloseTimer = new ProgressProcess();
                mOfferCloseTimer.Init(Call.Make(ResponseOnOfferTimedOut),
                    remTime, 0.0f, CurrentContext.Get(CONTEXT_OFFER_CLOSE_TIMER));
                Singleton<Scheduler>.Inst.Register(mOfferCloseTimer);

                CurrentContext[CONTEXT_OFFER_HAS_CLOSE_TIMER] = 1;
            }
            else
            {
                //Write the only status with no bar
                ProgressProcess.WriteDefaultData(CurrentContext.Get(CONTEXT_OFFER_CLOSE_TIMER));
                CurrentContext[CONTEXT_OFFER_HAS_CLOSE_TIMER] = 0;
            }

            mOffers = new List<OfferItemController>();

            // A payload whose top level is not an object, or has no "offers" object, throws here
            // and no pricing request is sent.
            Dictionary<string, object> response = (Dictionary<string, object>)MiniJSON.Json.Deserialize(jsonString);
            Dictionary<string, object> offers = (Dictionary<string, object>)response[OFFERS_CONTEXT_STR];

            CurrentContext[GROUP_ID_CONTEXT] = response.GetAsTypeOrElse("groupid", "");

            //Merge the root path for quicker building
            StringBuilder pathBuilder = new StringBuilder(FullContextStr)
                .Append('.')
                .Append(OFFERS_CONTEXT_STR)
                .Append('.');
            // Each offer path reuses this prefix: AppendAndReset is given rootLength, so
            // "root.offers." plus key "pack1" gives "root.offers.pack1" for every key in turn.
            int rootLength = pathBuilder.Length;

            string sale_theme = response.GetAsTypeOrElse("store_theme", string.Empty);

            // A non-empty theme is used only if its context exists under SALE_THEME_ROOT_PATH;
            // otherwise the default theme redirect is written.
            if (string.IsNullOrEmpty(sale_theme))
            {
                CurrentContext["saleTheme"] = SALE_THEME_DEFAULT_REDIRECT;
            }
            else
            {
                string new_theme_path = StringUtil.EmptyStringBuilder.Append(SALE_THEME_ROOT_PATH).Append('.').Append(sale_theme).ToString();

                Context exists = Context.Root.Exists(new_theme_path) as Context;
                if (exists != null)
                {
                    CurrentContext["saleTheme"] = StringUtil.EmptyStringBuilder.Append(">!/").Append(new_theme_path).ToString();
                }
                else
                {
                    CurrentContext["saleTheme"] = SALE_THEME_DEFAULT_REDIRECT;
                }

                // Read through the saleTheme redirect just written, so it reflects the chosen
                // theme, or the default one when the named theme is missing.
                mShowProprietorCard = CurrentContext.GetValueOrElse("saleTheme.showProprietor", 0) == 1;
            }

            List<RequestSKUOffer> skuList = new List<RequestSKUOffer>();

            //Setup list controllers
            foreach (KeyValuePair<string, object> entry in offers)
            {
                // Entries whose value is not a JSON object are skipped and get neither a
                // controller nor a pricing request.
                Dictionary<string, object> data = entry.Value as Dictionary<string, object>;
                if (data != null)
                {
                    OfferItemController node = new OfferItemController(entry.Key, this);
                    node.Init(this.Controller, pathBuilder.AppendAndReset(entry.Key, rootLength), data);
                    mOffers.Add(node);

                    skuList.Add(new RequestSKUOffer { offerid = entry.Key, sku = node.Sku });
                }
            }

            //Sort the list
            mOffers.Sort((a, b) => a.SortOrder.CompareTo(b.SortOrder));

            RequestSKUOffersList offerRequest = new RequestSKUOffersList{
                offers = skuList.ToArray()
            };

            // These checks only log; the pricing request below is still sent.
            if (mOffers.Count == 0)
            {
                log.Error("Offer group contains no offers: ", response.GetAsTypeOrElse("groupid", ""));
                log.Remote("CRITICAL.BuyCoinsController.ResponseOnOffer", "Offer group contains no offers");
            }
            else if (skuList.Count == 0)
            {
                log.Error("Offer group has no requests for sku's: ", response.GetAsTypeOrElse("groupid", ""));
                log.Remote("CRITICAL.BuyCoinsController.ResponseOnOffer", "Offer group is not requesting any sky data");
            }

            // Locks the view and arms a 30-second timeout before asking the platform, so a
            // platform that never answers still ends in OnSkuPricingTimeout.
            CurrentContext[CONTEXT_LOCK] = 1;
            mGetPricingTimeout = new ScheduledCall(Call.Make(OnSkuPricingTimeout), GET_PRICING_TIMEOUT);
            Singleton<Scheduler>.Inst.Register(mGetPricingTimeout);

            // SetStatusText(string) is handed over so the platform can update the status line
            // while pricing loads.
            Singleton<RootView>.Inst.PlatformComms.RequestSKUPricing(mCurrentRequestId, SetStatusText, offerRequest, Call<OfferPricingResponse>.Make(ResponseOnSKUPricingReceived));
        }

        /// <summary>
        /// Clears mCurrentRequestId so a pricing reply that arrives later fails the id check; the
        /// offers stay built but mCanPurchase stays false.
        /// </summary>
        private void OnSkuPricingTimeout()
        {
            log.Remote("WARNING.BuyCoinsController.OnSkuPricingTimeout", "Failed to retrieve pricing information from plugin in time.");
            mGetPricingTimeout = null;

            string tempReqId = mCurrentRequestId;
            mCurrentRequestId = string.Empty;

            CurrentContext[CONTEXT_LOCK] = 0;
            SetStatusText(string.Empty);
            if (OnOffersReceived != null)
            {
                OnOffersReceived(tempReqId, false, GET_PRICING_TIMEOUT_ERROR);
            }
        }

        private void ResponseOnSKUPricingReceived(OfferPricingResponse result)
        {
            // Offers cleared after the request, for example by a cancel or disposal, make any
            // pricing reply a no-op.
            if (mOffers == null || mOffers.Count == 0)
                return;

            if (result.responseId != mCurrentRequestId)
            {
                log.Warn("Ignoring response to sku pricing as response id returned '", result.responseId, "' does not match current responseId: ", mCurrentRequestId);
                return;
            }

            CurrentContext[CONTEXT_LOCK] = 0;
            SafeUnRegisterProcess<ScheduledCall>(ref mGetPricingTimeout);

            //Failed, inform server why
            if (result.Result == OfferResult.Fail || result.Result == OfferResult.Reload)
            {
                log.Info("SKU Pricing Response: Result: ", result.Result, ", ErrorMessage: ", result.ErrorMessage);
                log.Remote("ERROR.BuyCoinsController.ResponseOnSKUPricingReceived", "Failed to load SKU pricing");

                //Loading screen default tile again
                SetStatusText(DEFAULT_LOADING_TITLE, string.Empty);

                if (OnOffersReceived != null)
                {
                    OnOffersReceived(result.responseId, false, result.ErrorMessage);
                }

                return;
            }

            // Prices are indexed both by offer id and by SKU; duplicate keys keep the last entry.
            Dictionary<string, string> idPriceMap = new Dictionary<string, string>(result.offers.Length);
            Dictionary<string, string> skuPriceMap = new Dictionary<string, string>(result.offers.Length);

            foreach (OfferPrice price in result.offers)
            {
                if (!string.IsNullOrEmpty(price.offerid))
                {
                    idPriceMap[price.offerid] = price.pricing;
                }
                if (!string.IsNullOrEmpty(price.sku))
                {
                    skuPriceMap[price.sku] = price.pricing;
                }
            }

            //Apply pricing to each offer by id, falling back to sku
            foreach (OfferItemController itemController in mOffers)
            {
                string priceString;
                if (idPriceMap.TryGetValue(itemController.Id, out priceString) && !string.IsNullOrEmpty(priceString))
                {
                    itemController.UpdatePricing(priceString);
                }
                else if (skuPriceMap.TryGetValue(itemController.Sku, out priceString) && !string.IsNullOrEmpty(priceString))
                {
                    itemController.UpdatePricing(priceString);
                }
                else
                {
                    log.Info("Unable to find price for id(", itemController.Id, ") or sku (", itemController.Sku, ")");
                    log.Remote("ERROR.BuyCoinsController.ResponseOnSKUPricingRecieved", "Unable to find price for id or sku");
                }
            }

            //If none of the offers received a price, something has gone wrong
            bool anyInvalid = true;
            foreach (OfferItemController item in mOffers)
            {
                if (item.IsValid)
                {
                    anyInvalid = false;
                    break;
                }
            }

            // The check only logs; purchasing is enabled below in either case.
            if (anyInvalid)
            {
                log.Error("No valid offer found for offer group: ", CurrentContext.GetValueOrElse(GROUP_ID_CONTEXT, string.Empty));
                log.Remote("CRITICAL.BuyCoinsController.ResponseOnSKUPricingRecieved", "No valid offer found in payment group");
            }

            mCanPurchase = true;

            //Loading screen default tile again
            SetStatusText(DEFAULT_LOADING_TITLE, string.Empty);

            if (OnOffersReceived != null)
            {
                OnOffersReceived(result.responseId, true, null);
            }
        }

        /// <summary>
        /// Both overloads may be called back later by the platform comms, so they do nothing once
        /// the controller is disposed or has no context.
        /// </summary>
        private void SetStatusText(string title, string text)
        {
            if (IsDisposed)
                return;
            if (CurrentContext == null)
                return;

            CurrentContext[CONTEXT_STATUS_TITLE] = title;
            CurrentContext[CONTEXT_STATUS_TEXT] = text;
        }

        private void SetStatusText(string text)
        {
            if (IsDisposed)
                return;
            if (CurrentContext == null)
                return;

            CurrentContext[CONTEXT_STATUS_TEXT] = text;
        }

        /// <summary>
        /// The timer has finished, so only the reference is dropped before listeners are told.
        /// </summary>
        private void ResponseOnOfferTimedOut()
        {
            mOfferCloseTimer = null;

            if (OnOfferTimedOut != null)
            {
                OnOfferTimedOut();
            }
        }

        /// <summary>
        /// Resets the id to -1 without writing it back to the trans_id context value, then drops
        /// the offers.
        /// </summary>
        public void CompletedTransaction()
        {
            log.Info("Transaction completed successfully: ", mTransactionId);
            mTransactionId = -1;

            //since we've got our coins, lets clear the list of sku options.
            ClearOffers();
        }

        /// <summary>
        /// Forwards completion to the server only when a transaction is active and base comms
        /// exist; the id is left unchanged.
        /// </summary>
        public void CoinTransactionComplete()
        {
            log.Info("CoinTransactionComplete mTransactionId: ", mTransactionId);
            if (mTransactionId != -1 && Singleton<RootView>.Inst != null && Singleton<RootView>.Inst.BaseComms != null)
            {
                Singleton<RootView>.Inst.BaseComms.CompleteCoinPurchaseTransaction(mTransactionId);
            }
            else
            {
                log.Warn("CoinTransactionComplete Not Triggered");
            }
        }

        /// <summary>
        /// Tells the server to cancel only when a transaction is active; offers are cleared in both
        /// cases.
        /// </summary>
        public void CancelCurrentTransation()
        {
            if (mTransactionId != -1 && Singleton<RootView>.Inst != null && Singleton<RootView>.Inst.BaseComms != null)
            {
                log.Info("Cancelling current transaction: ", mTransactionId);
                Singleton<RootView>.Inst.BaseComms.CancelCoinPurchaseTransaction(mTransactionId);
                mTransactionId = -1;

                if (CurrentContext != null)
                {
                    CurrentContext[TRANSACTION_ID_CONTEXT_KEY] = mTransactionId;
                }
            }
            else
            {
                log.Info("Not cancelling transation: ", mTransactionId);
            }

            ClearOffers();
        }

        /// <summary>
        /// Order matters: old offers and timers go first, purchasing is blocked, and only then is a
        /// new id issued, so replies to earlier requests are ignored. The returned id, "0" on the
        /// very first call, lets callers match OnOffersReceived events.
        /// </summary>
        public string RequestOffers()
        {
            ClearOffers();
            mCanPurchase = false;

            SetStatusText("[/s.loadingOffer]", "[/s.purchase_load_belvora]");

            // Needed because ClearOffers skips timer cleanup when no offers exist.
            SafeUnRegisterProcess<ScheduledCall>(ref mGetPricingTimeout);

            mCurrentRequestId = (sUniqueRequestIdCounter++).ToString();
            Comms.GetPaymentOffers(Id, mCurrentRequestId);
            return mCurrentRequestId;
        }

        /// <summary>
        /// One purchasable pack built from one offer entry; its price arrives later through
        /// UpdatePricing, and purchases go through the parent's state.
        /// </summary>
        public class OfferItemController : BaseObjectController, ICoinStoreDisplayItem
        {
            private int mOrder = -1;
            private string mSku = string.Empty;

            private BuyCoinsController mParent;

            /// <summary>
            /// One non-coin bonus item shown on a pack: its object name and path, clamped quantity,
            /// display order and the type written as "offerIs".
            /// </summary>
            public struct Bonuses
            {
                public string TypeName;
                public string TypePath;
                public int Quantity;
                public int Order;
                public string Type;
            }

            private List<Bonuses> mBonusData;

            /// <summary>
            /// Set by the first UpdatePricing and never reset; IsValid reports it.
            /// </summary>
            private bool mPricingSet;

            /// <summary>
            /// The offer key becomes both Id and Kind, which is the id the parent matches against
            /// prices.
            /// </summary>
            public OfferItemController(string name, BuyCoinsController parent)
            {
                DebugUtils.Assert(!string.IsNullOrEmpty(name), "'name' is null or empty");
                DebugUtils.Assert(parent != null, "Parent is null");
                log.Info("New Pack: ", name);

                Id = name;
                Kind = name;
                mParent = parent;
            }

            public int SortOrder
            {
                get
                {
                    return mOrder;
                }
            }

            public string Sku
            {
                get { return mSku; }
            }

            public bool IsValid { get { return mPricingSet; } }

            /// <summary>
            /// Writes the pack's coins, icon, sale tag, visual, order and bonuses into its context;
            /// grossCoins adds coin bonuses to the base coins.
            /// </summary>
            public void Init(BaseController controller, string context, Dictionary<string, object> data)
            {
                base.Init(controller, context, false);

                int sum_coins = data.GetAsTypeOrElse("coins", 0);
                int bonusCoins = 0;
                bool hasBonusCoins = false;

                mSku = data.GetAsTypeOrElse("sku", string.Empty);
                CurrentContext["store"] = mParent.StoreRedirectString;
                CurrentContext["coins"] = sum_coins;
                CurrentContext["icon"] = data.GetAsTypeOrElse("icon", "5");
                // Each offer's own groupId is left empty; the group id lives on the parent.
                CurrentContext["groupId"] = string.Empty;

                string saleTag = data.GetAsTypeOrElse("tag", string.Empty);
                ContextUtils.CreateSaleTagContext(CurrentContext, saleTag, data.GetAsTypeOrElse("tag_param", string.Empty));

                string visual = data.GetAsTypeOrElse("visual", string.Empty);
                if (string.IsNullOrEmpty(visual))
                {
                    CurrentContext["visual"] = ITEM_VISUAL_DEFAULT_REDIRECT;
                }
                else
                {
                    string new_visual_path = StringUtil.EmptyStringBuilder.Append(ITEM_VISUAL_ROOT_PATH).Append('.').Append(visual).ToString();
                    Context exists = Context.Root.Exists(new_visual_path) as Context;
                    if (exists != null)
                    {
                        CurrentContext["visual"] = StringUtil.EmptyStringBuilder.Append(">!/").Append(new_visual_path).ToString();
                    }
                    else
                    {
                        CurrentContext["visual"] = ITEM_VISUAL_DEFAULT_REDIRECT;
                    }
                }

                mOrder = data.GetAsTypeOrElse("order", 0);

                mBonusData = new List<Bonuses>();

                object rawBonuses;
                // A missing or non-list "bonuses" value leaves the pack with no bonuses; bonus
                // items without a context under "/objects." are skipped.
                if (data.TryGetValue("bonuses", out rawBonuses) && rawBonuses is List<object>)
                {
                    var bonuses = (List<object>)rawBonuses;
                    foreach (var rawBonus in bonuses)
                    {
                        var bonus = rawBonus as Dictionary<string, object>;
                        if (bonus != null)
                        {
                            string typeName = bonus.GetAsTypeOrElse("item", string.Empty);
                            string typePath = StringUtil.EmptyStringBuilder.Append("/objects.").Append(typeName).ToString();
                            string offerType = "None";

                            Context exists = Context.Root.Exists(typePath) as Context;
                            if (exists != null)
                            {
                                string objType = exists.GetValueOrElse("tag", string.Empty);
                                // Coin bonuses are folded into the totals instead of the list:
                                // base 100 plus bonus 20 gives grossCoins 120, grossBonusCoins 20
                                // and hasBonusCoins 1.
                                if (objType == "Coins")
                                {
                                    int quantity = bonus.GetAsTypeOrElse("quantity", 0);
                                    sum_coins += quantity;
                                    bonusCoins += quantity;
                                    hasBonusCoins = true;
                                }
                                else
                                {
                                    int quantity = bonus.GetAsTypeOrElse("quantity", 0);
                                    // Limited to the space left: cur 3, max 5 and a bonus of 4
                                    // give 2; when cur reaches max the quantity drops to 0 or
                                    // below and the bonus is dropped.
                                    if (objType == "MysteryBox" || objType == "GoldMine")
                                    {
                                        int curQuantity = exists.GetValueOrElse("cur", 0);
                                        int maxQuantity = exists.GetValueOrElse("max", 0);

                                        //Clamp to the remaining capacity
                                        int maxPotentialRemovable = maxQuantity - curQuantity;
                                        quantity = Mathf.Min(maxPotentialRemovable, quantity);
                                    }

                                    // With 10 pieces: a bonus of 12 is capped to 10, equals pieces
                                    // and becomes BlueprintFull with quantity 1; a bonus of 3
                                    // stays BlueprintPieces; if the player already owns all 10, it
                                    // becomes 0.
                                    if (objType == "Blueprint")
                                    {
                                        int pieces = exists.GetValueOrElse("pieces", 0);

                                        int playerOwnedBlueprintAmount = global::Game.Utils.BlueprintHelper.GetNumPieces(typePath);

                                        if (quantity > pieces)
                                        {
                                            quantity = pieces;
                                        }

                                        if (pieces == playerOwnedBlueprintAmount)
                                        {
                                            quantity = 0;
                                        }
                                        else if (pieces == quantity)
                                        {
                                            offerType = "BlueprintFull";
                                            quantity = 1;
                                        }
                                        else
                                        {
                                            offerType = "BlueprintPieces";
                                        }
                                    }

                                    // Consumables are marked CraftingMaterial only when their
                                    // inventory category qualifies; all others keep "None".
                                    if (objType == "Consumable")
                                    {
                                        string invCategory = exists.GetValueOrElse("invCategory", string.Empty);
                                        if (ConsumableController.IsCraftingMaterial(invCategory))
                                        {
                                            offerType = "CraftingMaterial";
                                        }
                                    }

                                    // Bonuses reduced to zero or below by the clamps above are not
                                    // shown.
                                    if (quantity > 0)
                                    {
                                        mBonusData.Add(new Bonuses
                                        {
                                            TypeName = typeName,
                                            TypePath = typePath,
                                            Quantity = quantity,
                                            Order = bonus.GetAsTypeOrElse("order", 0),
                                            Type = offerType,
                                        });
                                    }
                                }
                            }
                        }
                    }
                }

                // Bonuses are listed ascending by their own "order" value, defaulting to 0.
                mBonusData.Sort((a, b) => a.Order.CompareTo(b.Order));

                var bonusesContext = CurrentContext.Get("bonuses", () => new ContextList(mBonusData.Count, "bonuses"));
                foreach (var bonus in mBonusData)
                {
                    var entryContext = bonusesContext.Get("NEW");

                    GameContextUtils.CreateSubItemContext(entryContext, bonus.TypeName);
                    entryContext["quantity"] = bonus.Quantity;
                    entryContext["offerIs"] = bonus.Type;

                    // Full blueprints point at a shared category entry; all others point at their
                    // object's own invCategoryData.
                    if (bonus.Type == "BlueprintFull")
                    {
                        entryContext["invCategoryData"] = ">!/categories.BlueprintFull";
                    }
                    else
                    {
                        entryContext["invCategoryData"] = StringUtil.EmptyStringBuilder.Append(">!/objects.").Append(bonus.TypeName).Append(".invCategoryData").ToString();
                    }
                }

                CurrentContext["numBonuses"] = mBonusData.Count;

                CurrentContext["hasBonusCoins"] = hasBonusCoins ? 1 : 0;
                // The banner shows if the pack has any listed bonus, any coin bonus, or a sale tag
                // whose context sets showBanner.
                if (mBonusData.Count > 0 || hasBonusCoins || CurrentContext.GetValueOrElse("saleTag.showBanner", 0) != 0)
                {
                    CurrentContext["showBanner"] = 1;
                }
                else
                {
                    CurrentContext["showBanner"] = 0;
                }

                CurrentContext["grossCoins"] = sum_coins;
                CurrentContext["grossBonusCoins"] = bonusCoins;
            }

            public void UpdatePricing(string newPrice)
            {
                mPricingSet = true;
                CurrentContext["price"] = newPrice;
            }

            /// <summary>
            /// Does nothing, and never calls the callback, unless the parent has received pricing
            /// since the last purchase or request. It stops the close timer so the offer cannot
            /// expire mid-purchase, then passes the parent's request id, status setter and
            /// transaction id as a string.
            /// </summary>
            public void RequestPurchase(Call<OfferPurchaseResponse> callback)
            {
                if (mParent.mCanPurchase)
                {
                    SafeUnRegisterProcess<ProgressProcess>(ref mParent.mOfferCloseTimer);

                    //Prevent the user from requesting another purchase
                    mParent.mCanPurchase = false;

                    Singleton<RootView>.Inst.PlatformComms.StartPurchase(mParent.mCurrentRequestId, mParent.SetStatusText, Sku, Id, mParent.mTransactionId.ToString(), callback);
                }
            }
        }
    }
}
