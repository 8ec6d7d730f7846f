using System.Collections.Generic;
using com.belvora.net.proto;
using Game.Accounts;
using Game.Comms.Framework;
using Game.Descriptor.Achievements;
using Game.Entity;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Utils;
using MiniJSON;

namespace Game.Comms.Platform.Implementation
{
    /// <summary>
    /// This class is responsible for performing the SDK logic for interacting with the
    /// DHUnionSDK. It implements the interface used by the PlatformResponseHandler to
    /// initiate SDK level communication as well as handle response to SDK
    /// level responses like SkuPricing and purchase requests.
    /// </summary>
    public sealed class DHUnionPlatformComms : MobilePlatformComms, IPlatformComms
    {
        private static Logger log = Log.GetLoggerForClass(typeof(DHUnionPlatformComms));

        /// <summary>
        /// Holds only the latest purchase's callback, so a second StartPurchase before the first
        /// resolves replaces it and the earlier purchase is never answered.
        /// </summary>
        private Call<OfferPurchaseResponse> mStartPurchaseCallback;

        private SetStatusTextDelegate mStatusText;

        //The following field is to track the current responses from the framework -> platform -> status text or success/failure callback(s).
        private string mCurrentResponseId;

        public override AuthPlatform PlatformType
        {
            get { return AuthPlatform.AP_DHUNION; }
        }

        public bool IsWifiEnabled()
        {
            return Game.Inst.AndroidBridge.IsWifiEnabled();
        }

        public float GetBatteryLevel()
        {
            return Game.Inst.AndroidBridge.GetBatteryLevel();
        }

        public string GetNetworkOperatorName()
        {
            return Game.Inst.AndroidBridge.GetNetworkOperatorName();
        }

        public override bool CanBrag
        {
            get { return false; }
        }

        public override bool AppendGameAndEnvToAchievements
        {
            get { return false; }
        }

        public override void Brag(string ident, string body, string title, string image, string reason)
        {}

        public override void OnDisconnect()
        {}

        public override void SetPlayerId(string playerId)
        {}

        public override void CallInstallPixels(string userId)
        {}

        public override void CallPostTutorialPixels(bool wasTutorialSkipped)
        {}

        public override void CallPurchasePixels(string amount, string currency)
        {}
        public void ShowAchievementWindow()
        {}
        public void RequestPlatformAchievementList(Call<IPlatformAchievementResultDesc> callback)
        {}
        public void ReportAchievementProgress(string id, int curent, int max, float progress,
            Call<IPlatformAchievementResultDesc> callback)
        {}

        public void ResetAchievements(Call<IPlatformAchievementResultDesc> callback)
        {}

        public void ResetLeaderboard(Call<IPlatformAchievementResultDesc> callback)
        {}
        public override void AchievementPluginResponse(string response)
        {}

        public void SetLeaderboardScore(int score)
        {}

        public void ShowLeaderboardWindow()
        {}

        public void GotoGameInStore()
        {}

        public void DynamicOffers(int value)
        {}
        /// <summary>
        /// Used to get the price data for SKUs. The offer list is serialized and posted to the
        /// application service when the social network is DHUnion; the result is handled by PricingUpdate.
        /// </summary>
        /// <param name="responseId">The response Id used to correlate the request.</param>
        /// <param name="setStatusText">Delegate to handle status text updates.</param>
        /// <param name="offerList">The offers to look up pricing for.</param>
        /// <param name="callback">The response to receive the pricing data.</param>
        public void RequestSKUPricing(string responseId, SetStatusTextDelegate setStatusText, RequestSKUOffersList offerList, Call<OfferPricingResponse> callback)
        {
            log.Info("RequestSKUPricing id: ", responseId);
            // The status text is set before the pricing request goes out, so the loading message
            // shows even when the platform check below skips the request.
            setStatusText("[/s.purchase_load_generic]");

            string data = JSONUtils.Serialize(offerList, false);

            // Pricing is posted only when the configured social network is DHUnion; otherwise
            // nothing is sent and the callback is never called.
            AuthPlatform platform = Singleton<Config>.Inst.SOCIAL_NETWORK;

            if (platform == AuthPlatform.AP_DHUNION)
            {
                Singleton<RootView>.Inst.FrameworkComms.PostDHUnionPricing(data, Call<FrameworkResponse>.Make(PricingUpdate, responseId, setStatusText, callback));
            }
        }

        /// <summary>
        ///  The purpose of the method is to handle the received pricing from the application service and associate the pricing
        ///  with the responseId.
        /// </summary>
        /// <param name="response">Response from the pricing request to process.</param>
        /// <param name="responseId">The response Id fo the request used to correlate multiple simultaneous requests.</param>
        /// <param name="setStatusText">Delegate to handle status text updates.</param>
        /// <param name="callback">The desired callback to return the actual results too.</param>
        public void PricingUpdate(FrameworkResponse response, string responseId, SetStatusTextDelegate setStatusText, Call<OfferPricingResponse> callback)
        {
            log.Info("PricingUpdate id: ", responseId);
            if (response.Successful)
            {
                OfferPricingResponse pricingResponse = JSONUtils.DeserialiseStr<OfferPricingResponse>(response.Data);

                // The service response carries no correlation id of its own, so the caller's
                // responseId is stamped onto it before it is passed on.
                pricingResponse.responseId = responseId;

                callback.Process(pricingResponse);
            }
            else
            {
                // A failed request still produces a response with the caller's responseId, so
                // waiting callers always get an answer tied to their request.
                OfferPricingResponse failedResponse = new OfferPricingResponse
                {
                    Result = OfferResult.Fail,
                    ErrorMessage = "[/s.pricing_failed]",
                    responseId = responseId
                };

                callback.Process(failedResponse);
            }
        }


        /// <summary>
        /// Kick off a purchase for a sku with the respective platform. This method registers the payment with the
        /// application service and then starts the payment in the DHUnion SDK.
        /// Executes the call with an OfferPurchaseResponse that contains pass/fail information.
        /// </summary>
        /// <param name="responseId">The response id to track this purchase.</param>
        /// <param name="setStatusText">The delegate used to update the UI with status information.</param>
        /// <param name="sku">The sku to purchase.</param>
        /// <param name="offerId">The offer required to make the purchase (if any)</param>
        /// <param name="transactionId">The unique transactionId for this interaction.</param>
        /// <param name="callback">The callback to execute after the response has resolved.</param>
        public void StartPurchase(string responseId, SetStatusTextDelegate setStatusText, string sku, string offerId, string transactionId, Call<OfferPurchaseResponse> callback)
        {
            // These three fields record the single purchase in flight; the SDK result handlers
            // read them instead of taking them as arguments.
            mStatusText = setStatusText;
            mStartPurchaseCallback = callback;
            mCurrentResponseId = responseId;

            mStatusText("[/s.purchase_waiting_generic]");

            Dictionary<string, string> data = new Dictionary<string, string>
            {
                { "offerid", offerId },
                { "sessionid", Game.Inst.SessionId },
                { "responseid", responseId },
                { "transactionid", transactionId },
            };

            string payload = Json.Serialize(data);

            // The payment is registered with the application service first, and the SDK payment
            // starts only from that reply in StartSdkPurchase.
            Singleton<RootView>.Inst.FrameworkComms.PutDHUnionPayment(payload, Call<FrameworkResponse>.Make(StartSdkPurchase, responseId, callback));
        }

        /// <summary>
        /// Runs on the service's reply to PutDHUnionPayment. The reply's success flag is not
        /// checked; the state check decides whether the SDK purchase starts.
        /// </summary>
        private void StartSdkPurchase(FrameworkResponse response, string InternalResponseId, Call<OfferPurchaseResponse> callback)
        {
            UserAccountManager.DHUnionSDKState dhState = Singleton<UserAccountManager>.Inst.DHUnionState;
            log.Info("StartSdkPurchase - Got state from UserAccountManager.Inst.DHUnionState:", dhState);
            log.Info("StartSdkPurchase data: ", response.Data);
            
            // The SDK purchase can start only when UserAccountManager reports the DHUnion session
            // as LoggedIn; any other state fails the purchase at once.
            if (dhState == UserAccountManager.DHUnionSDKState.LoggedIn)
            {
                StartDHUnionPurchaseResponse startDHPurchaseResponce = JSONUtils.DeserialiseStr<StartDHUnionPurchaseResponse>(response.Data);
                // The tracking payload is built here from the server reply and sent only if the
                // SDK reports success, in purchaseResult.
                Dictionary<string, string> dhPayTrackingInfo = DHUtils.BuildDHTrackPaymentPayload(startDHPurchaseResponce.topupid.ToString(), startDHPurchaseResponce.price.ToString(), startDHPurchaseResponce.sku);
                Singleton<UserAccountManager>.Inst.StartDHUPayment(startDHPurchaseResponce.topupid.ToString(), startDHPurchaseResponce.sku, startDHPurchaseResponce.dhid, startDHPurchaseResponce.developerPayload,
                    startDHPurchaseResponce.price, startDHPurchaseResponce.areaid, Call<bool>.Make(purchaseResult, dhPayTrackingInfo));
            }
            else
            {
                log.Remote("StartSdkPurchase - Start SDK purchase had wrong state: " + dhState, string.Empty);

                // This uses the stored mCurrentResponseId and callback rather than the
                // InternalResponseId and callback that were passed in.
                OfferPurchaseResponse failedRespoonse = new OfferPurchaseResponse
                {
                    ErrorMessage = "[/s.purchase_start_fail_generic]",
                    Result = OfferResult.Fail,
                    responseId = mCurrentResponseId
                };
                mStartPurchaseCallback.Process(failedRespoonse);
            }
        }


        /// <summary>
        /// Shape of the application service's JSON reply to PutDHUnionPayment; field names must
        /// match the JSON keys for deserialisation.
        /// </summary>
        public struct StartDHUnionPurchaseResponse
        {
            public int dhid;
            public int topupid;
            public int responseid;
            public float price;
            public string developerPayload;
            public string sku;
            public int areaid;
        }

        /// <summary>
        /// An SDK failure is reported as Reload rather than Fail, and payment tracking is sent only
        /// on success.
        /// </summary>
        private void purchaseResult(bool success, Dictionary<string, string> dhPayTrackingInfo)
        {
            OfferPurchaseResponse response = new OfferPurchaseResponse
            {
                ErrorMessage = "",
                Result = OfferResult.Success,
                responseId = mCurrentResponseId
            };
            if (success == false)
            {
                response.Result = OfferResult.Reload;
            }
            else
            {
                DHUtils.DHTrackPayment(dhPayTrackingInfo);
            }
            mStartPurchaseCallback.Process(response);
        }
    }
}
