/*
 * Implements the platform-comms contract for a browser-hosted build. Social and purchase actions
 * are forwarded to page JavaScript through Application.ExternalCall, while device, leaderboard,
 * pixel and achievement features are stubbed with fixed values, log messages or empty bodies.
 * Pricing and purchasing run as asynchronous chains. RequestSKUPricing posts the offer list to the
 * backend chosen by Config.SOCIAL_NETWORK, and PricingUpdate turns the reply into an
 * OfferPricingResponse. StartPurchase registers a payment, ShowPurchaseJavascript hands the reply
 * to the page's purchase flow, and OnPurchaseUpdate maps the page's status string to an
 * OfferResult.
 */
namespace Game.Comms.Platform.Implementation
{
    using System;
    using System.Collections.Generic;
    using global::Game.Comms.Framework;
    using global::Game.Descriptor.Achievements;
    using global::Game.Entity;
    using Lib.Core.Logging;
    using Lib.Core.Process;
    using Lib.Core.Utils;
    using Lib.Engine.Utils;
    using MiniJSON;
    using UnityEngine;

    public class WebPlatformComms : PlatformComms
    {
        /// <summary>
        /// Status strings the page's purchase flow reports in JavascriptPurchaseResponse.status;
        /// OnPurchaseUpdate matches them exactly, so case and spelling must agree with the page.
        /// </summary>
        public const string STATUS_COMPLETED = "completed";
        public const string STATUS_CANCELLED = "cancelled";
        /// <summary>
        /// DEVELOPMENT doubles as the "unset" marker checked by the PlatformType getter until
        /// SetPlatformType replaces it.
        /// </summary>
        private com.belvora.net.proto.AuthPlatform mPlatformType = com.belvora.net.proto.AuthPlatform.DEVELOPMENT;
        private static Lib.Core.Logging.Logger log = Log.GetLoggerForClass(typeof(WebPlatformComms));

        public WebPlatformComms()
        {
        }

        public bool AppendGameAndEnvToAchievements
        {
            get { return true; }
        }

        public bool CanBrag
        {
            // Bragging is offered only when the configured social network is FACEBOOK; Brag itself
            // does not check this.
            get { return Singleton<Config>.Inst.SOCIAL_NETWORK == com.belvora.net.proto.AuthPlatform.FACEBOOK; }
        }

        public com.belvora.net.proto.AuthPlatform PlatformType
        {
            get
            {
                // Reading this before SetPlatformType has run trips the assertion; if execution
                // continues, DEVELOPMENT is what gets returned.
                DebugUtils.Assert(this.mPlatformType != com.belvora.net.proto.AuthPlatform.DEVELOPMENT, "Platform type not yet set");
                return this.mPlatformType;
            }
        }

        public void SetPlatformType(com.belvora.net.proto.AuthPlatform net)
        {
            log.Info("Setting platform type: ", net);
            this.mPlatformType = net;
        }

        public void Brag(string ident, string body, string title, string image, string reason = "")
        {
            // Only ident, body, title and image are passed to the page function; reason is not
            // forwarded.
            Application.ExternalCall("VCFramework.brag", ident, body, title, image);
        }

        public void OnDisconnect()
        {
            // Closes any page popup first and then any purchase flow the page has open.
            Application.ExternalCall("VCFramework.popupClose");
            Application.ExternalCall("VCFramework.platformClosePurchase");
        }

        public void SetPlayerId(string playerId)
        {
            Application.ExternalCall("VCFramework.setUserId", playerId);
        }

        public void CallInstallPixels(string userId)
        {
        }

        public void CallPostTutorialPixels(bool wasTutorialSkipped)
        {

        }

        public void CallPurchasePixels(string amount, string currency)
        {
        }

        public void RequestPlatformAchievementList(Call<IPlatformAchievementResultDesc> callback)
        {
            log.Info("Ignoring request for platform achivements on web");
            // Answers at once with PlatformAchievementUnsupported, so the caller's callback always
            // fires.
            callback.Process(new PlatformAchievementUnsupported());
        }

        public void AchievementPluginResponse(string response)
        {
            log.Error("Received response from achievement plugin on web? Response: ", response);
        }

        public void ShowAchievementWindow()
        {
            log.Error("Achievement window is not available in this configuration");
        }

        public void ReportAchievementProgress(string id, int curent, int max, float progress, Call<IPlatformAchievementResultDesc> response)
        {
            // The response callback is not invoked here, unlike RequestPlatformAchievementList, so
            // callers get no reply.
            log.Error("Achievements currently not supported");
        }

        public void ResetAchievements(Call<IPlatformAchievementResultDesc> callback)
        {
            log.Error("Achievements currently not supported");
        }

        // leaderboard
        public void ResetLeaderboard(Call<IPlatformAchievementResultDesc> callback)
        {
        }

        public void SetLeaderboardScore(int score)
        {
        }

        public void ShowLeaderboardWindow()
        {
        }

        public void GotoGameInStore()
        {
        }

        public string GetNetworkOperatorName()
        {
            // A fixed message stands in for an operator name, so callers always receive a non-null
            // string.
            return "NetworkOperator not supported in Webplayer";
        }

        public bool IsWifiEnabled()
        {
            // Fixed values for the browser host: wifi is always reported on and the battery level
            // is always 1.0.
            return true;
        }

        public float GetBatteryLevel()
        {
            return 1.0f;
        }

        /// <summary>
        /// Shows a starting status, serialises the requested offers to JSON and posts them to the
        /// pricing endpoint that matches Config.SOCIAL_NETWORK. For any network other than FACEBOOK
        /// or BELVORA, nothing is posted and the callback is never invoked.
        /// </summary>
        public void RequestSKUPricing(string responseId, SetStatusTextDelegate setStatusText, RequestSKUOffersList offerList, Call<OfferPricingResponse> callback)
        {
            setStatusText("[/s.pricing_starting_belvora]");
            string data = JSONUtils.Serialize(offerList);
            switch (Singleton<Config>.Inst.SOCIAL_NETWORK)
            {
                case com.belvora.net.proto.AuthPlatform.FACEBOOK:
                    // Call.Make binds responseId, setStatusText and callback, so PricingUpdate
                    // receives them along with the FrameworkResponse when the post completes; the
                    // BELVORA branch differs only in the endpoint.
                    Singleton<RootView>.Inst.FrameworkComms.PostFacebookPricing(data, Call<FrameworkResponse>.Make<string, SetStatusTextDelegate, Call<OfferPricingResponse>>(new Lib.Core.Process.Delegate<FrameworkResponse, string, SetStatusTextDelegate, Call<OfferPricingResponse>>(this.PricingUpdate), responseId, setStatusText, callback));
                    break;
                case com.belvora.net.proto.AuthPlatform.BELVORA:
                    Singleton<RootView>.Inst.FrameworkComms.PostBELVORAPricing(data, Call<FrameworkResponse>.Make<string, SetStatusTextDelegate, Call<OfferPricingResponse>>(new Lib.Core.Process.Delegate<FrameworkResponse, string, SetStatusTextDelegate, Call<OfferPricingResponse>>(this.PricingUpdate), responseId, setStatusText, callback));
                    break;
            }
        }

        public void DynamicOffers(int value)
        {
        }

        /// <summary>
        /// On success, parses response.Data as an OfferPricingResponse. On failure, builds a Fail
        /// result carrying the pricing-failed text key. Either way the callback receives exactly
        /// one response tagged with the caller's responseId.
        /// </summary>
        public void PricingUpdate(FrameworkResponse response, string responseId, SetStatusTextDelegate setStatusText, Call<OfferPricingResponse> callback)
        {
            if (response.Successful)
            {
                OfferPricingResponse pricingResponse = JSONUtils.DeserialiseStr<OfferPricingResponse>(response.Data);
                // Overwrites any responseId in the parsed payload with the one bound when the
                // request was made.
                pricingResponse.responseId = responseId;
                callback.Process(pricingResponse);
            }
            else
            {
                OfferPricingResponse failedResponse = new OfferPricingResponse { Result = OfferResult.Fail, ErrorMessage = "[/s.pricing_failed]", responseId = responseId };
                callback.Process(failedResponse);
            }
        }

        /// <summary>
        /// Builds a JSON object holding the offer id, the current session id, the responseId and
        /// the transactionId; sku is not included. It then puts this object to the payment endpoint
        /// for the configured network, with ShowPurchaseJavascript bound to handle the reply. Any
        /// other network value sends nothing.
        /// </summary>
        public void StartPurchase(string responseId, SetStatusTextDelegate setStatusText, string sku, string offerId, string transactionId, Call<OfferPurchaseResponse> callback)
        {
            setStatusText("[/s.purchase_starting_belvora]");

            var dict = new Dictionary<string, string>();
            dict.Add("offerid", offerId);
            dict.Add("sessionid", Game.Inst.SessionId);
            dict.Add("responseid", responseId);
            dict.Add("transactionid", transactionId);

            string data = Json.Serialize(dict);
            switch (Singleton<Config>.Inst.SOCIAL_NETWORK)
            {
                case com.belvora.net.proto.AuthPlatform.FACEBOOK:
                    Singleton<RootView>.Inst.FrameworkComms.PutFacebookPayment(data, Call<FrameworkResponse>.Make<SetStatusTextDelegate, Call<OfferPurchaseResponse>>(new Lib.Core.Process.Delegate<FrameworkResponse, SetStatusTextDelegate, Call<OfferPurchaseResponse>>(this.ShowPurchaseJavascript), setStatusText, callback));
                    break;
                case com.belvora.net.proto.AuthPlatform.BELVORA:
                    Singleton<RootView>.Inst.FrameworkComms.PutBELVORAPayment(data, Call<FrameworkResponse>.Make<SetStatusTextDelegate, Call<OfferPurchaseResponse>>(new Lib.Core.Process.Delegate<FrameworkResponse, SetStatusTextDelegate, Call<OfferPurchaseResponse>>(this.ShowPurchaseJavascript), setStatusText, callback));
                    break;
            }
        }

        /// <summary>
        /// Second purchase step: passes the backend's response Data unchanged to the page function
        /// VCFramework.platformStartPurchase through RequestExternal, with OnPurchaseUpdate bound
        /// to the reply. The two branches differ only in the status text shown.
        /// </summary>
        public void ShowPurchaseJavascript(FrameworkResponse response, SetStatusTextDelegate setStatusText, Call<OfferPurchaseResponse> callback)
        {
            switch (Singleton<Config>.Inst.SOCIAL_NETWORK)
            {
                case com.belvora.net.proto.AuthPlatform.FACEBOOK:
                    setStatusText("[/s.purchase_starting_facebook]");
                    GameClientManager.Inst.RequestExternal<JavascriptPurchaseResponse>(Call<JavascriptPurchaseResponse>.Make<Call<OfferPurchaseResponse>>(new Lib.Core.Process.Delegate<JavascriptPurchaseResponse, Call<OfferPurchaseResponse>>(this.OnPurchaseUpdate), callback), "VCFramework.platformStartPurchase", response.Data);
                    break;
                case com.belvora.net.proto.AuthPlatform.BELVORA:
                    setStatusText("[/s.purchase_starting_kixeyelive]");
                    GameClientManager.Inst.RequestExternal<JavascriptPurchaseResponse>(Call<JavascriptPurchaseResponse>.Make<Call<OfferPurchaseResponse>>(new Lib.Core.Process.Delegate<JavascriptPurchaseResponse, Call<OfferPurchaseResponse>>(this.OnPurchaseUpdate), callback), "VCFramework.platformStartPurchase", response.Data);
                    break;
            }
        }

        /// <summary>
        /// "completed" maps to Success, while "cancelled", any other value and a null status all
        /// fall to Reload. The callback fires exactly once with a new OfferPurchaseResponse whose
        /// other fields keep their defaults.
        /// </summary>
        public void OnPurchaseUpdate(JavascriptPurchaseResponse response, Call<OfferPurchaseResponse> callback)
        {
            OfferPurchaseResponse offerResult = new OfferPurchaseResponse();
            switch (response.status)
            {
                case STATUS_COMPLETED:
                    offerResult.Result = OfferResult.Success;
                    break;
                case STATUS_CANCELLED:
                    offerResult.Result = OfferResult.Reload;
                    break;
                default:
                    offerResult.Result = OfferResult.Reload;
                    break;
            }

            callback.Process(offerResult);
        }

        /// <summary>
        /// Reply type requested from RequestExternal for the page purchase; OnPurchaseUpdate reads
        /// only status.
        /// </summary>
        public struct JavascriptPurchaseResponse
        {
            public string status;
        }
    }
}
