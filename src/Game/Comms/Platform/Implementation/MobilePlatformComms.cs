using System;
using com.belvora.net.proto;
using Facebook.Unity;
using Game.Accounts;
using Game.Descriptor.Achievements;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Analytics;
using Lib.Engine.Utils;
using System.Collections.Generic;

namespace Game.Comms.Platform.Implementation
{
    public abstract class MobilePlatformComms : PlatformComms
    {
        protected const string UNSUPPORTED_ERROR = "unsupported";

        public struct StartMobilePurchaseResponse
        {
            public int topupid;
            public int responseid;
            public string developerPayload;
            public string sku;
        }

        private static Logger log = Log.GetLoggerForClass(typeof(MobilePlatformComms));

        public abstract AuthPlatform PlatformType { get; }

        public virtual bool AppendGameAndEnvToAchievements
        {
            get { return true; }
        }

        /// <summary>
        /// Returns true if this platform supports bragging
        /// </summary>
        public virtual bool CanBrag
        {
            // Bragging is allowed only when the primary login type is AP_BUILD; subclasses such as
            // DHUnionPlatformComms override this to false.
            get { return Singleton<GameLoginController>.Inst.PrimaryLoginType == AuthPlatform.AP_BUILD; }
        }

        public virtual void SetPlayerId(string playerId)
        { }

        /// <summary>
        /// Sends a message to facebook that the current player wishes to 'brag' about the wonderful
        /// they are playing of Vega: Conflict
        /// </summary>
        /// <param name="ident">Identifies the current instance of brag. Used for analytic tracking so that we can know which post a user was responding too.</param>
        /// <param name="body">The body of the text to summarize the 'brag'</param>
        /// <param name="title">The title of the posting</param>
        /// <param name="image">A CDN url that will be used to decorate the post.</param>
        /// <param name="reason">An optional reason to be appended to the analytics tag for this call. The purpose is to identify the source of
        /// this request mainly for debug reasons</param>
        public virtual void Brag(string ident, string body, string title, string image, string reason = "")
        {
            if (CanBrag == false)
            {
                log.Error("Ignoring request to brag as it is not enabled on this account type: ", Singleton<GameLoginController>.Inst.PrimaryLoginType);
                return;
            }

            log.Info("Brag request: Ident=\"", ident, "\", Body=\"", body, "\", Title=\"", title, "\", Image=\"", image, "\"");

            LogAnalyticsData("social_brag", "start", "button_pressed", reason);
            // The link points at VEGA_PAGE, and the image is CDN_URL followed by the given image
            // path, so image must be a path relative to the CDN root.
            FB.ShareLink(new Uri(Singleton<Config>.Inst.VEGA_PAGE), title, body, new Uri(Singleton<Config>.Inst.CDN_URL + image), LogCallback);
        }

        void LogCallback(IResult response)
        {
            log.Info("LogCallback", response.RawResult, response.Error);
            if (response.Cancelled)
            {
                // A null RawResult is logged as "canceled" so the funnel reason is never null.
                LogAnalyticsData("social_brag", "cancel", "callback", response.RawResult == null ? "canceled" : response.RawResult);
            }
            else
            {
                // Any non-cancelled result, errors included, is logged as the "end" step, with
                // "posted" used when RawResult is null.
                LogAnalyticsData("social_brag", "end", "callback", response.RawResult == null ? "posted" : response.RawResult);
            }
        }

        private void LogAnalyticsData(string name, string phase, string step, string reason)
        {
            log.Info("LogAnalyticsData: Name:", name, ", phase: ", phase, ", step: ", step, ", reason: ", reason);
            Singleton<AnalyticsService>.Inst.LogFunnel(name, phase, step, reason);
        }

        public virtual void OnDisconnect()
        {
        }

        public virtual void CallInstallPixels(string userId)
        {
            Kochava.IdentityLink("game_user_id", userId);
        }

        public virtual void CallPostTutorialPixels(bool wasTutorialSkipped)
        {
            FBAppEvents.LogTutorialComplete(Lib.Core.Utils.Singleton<Config>.Inst.USER_ID, wasTutorialSkipped);
        }

        public virtual void CallPurchasePixels(string amount, string currency)
        {
            FBAppEvents.LogPayment(Singleton<Config>.Inst.USER_ID, amount, currency);
        }

        /// <summary>
        /// On platforms that support achievements this method is responsible for processing achievement requests on the UnityPlugin bridge.
        /// </summary>
        /// <param name="pluginResponseString">The response in the format: {response_code}:{response_class_name}:{response} where response is the
        /// serialized response object to process. The response_code is the correlation code for the original request.</param>
        public virtual void AchievementPluginResponse(string pluginResponseString)
        {
            // Only the first two colons split the string, so the JSON part may itself contain
            // colons. For example, "7:list:{...}" gives code 7, type "list" and the JSON text.
            int index1 = pluginResponseString.IndexOf(':');
            int index2 = pluginResponseString.IndexOf(':', index1 + 1);

            string responseCodeStr = pluginResponseString.Substring(0, index1);
            // index2 minus the length of the code string, minus 1, is the length of the type part.
            // For "7:list:x", that is 6 - 1 - 1 = 4, which gives "list".
            string responseType = pluginResponseString.Substring(index1 + 1, index2 - responseCodeStr.Length - 1);
            string responseJSON = pluginResponseString.Substring(index2 + 1);

            // int.Parse throws if the code part is not an integer, and this happens before any
            // pending callback can be answered.
            int responseCode = int.Parse(responseCodeStr);
            // An empty part or the literal "unsupported" (any case) in either the type or the JSON
            // answers the request as unsupported.
            if (String.IsNullOrEmpty(responseType) || String.IsNullOrEmpty(responseJSON) || responseType.Equals(UNSUPPORTED_ERROR, StringComparison.OrdinalIgnoreCase) || responseJSON.Equals(UNSUPPORTED_ERROR, StringComparison.OrdinalIgnoreCase))
            {
                TriggerPlatformResponse(responseCode, new PlatformAchievementUnsupported());
                return;
            }

            bool success = false;
            switch (responseType)
            {
                case "list":
                    // the response string is the JSON of the platform achievement result desc.
                    success = TriggerPlatformJSONResponse<PlatformAchievementListResponseDescr>(responseCode, responseJSON);
                    break;
                case "post":
                    success = TriggerPlatformJSONResponse<PlatformAchievementPostResultDescr>(responseCode, responseJSON);
                    break;
                case "reset":
                    //response doesn't really matter for re-sets because we do nothing with it.
                    success = TriggerPlatformJSONResponse<PlatformAchievementOKDescr>(responseCode, responseJSON);
                    break;
                default:
                    log.Error("Unknown platform response code: ", responseType);
                    break;
            }
            // Unknown types and unparseable JSON still resolve the pending request with an
            // unsupported result, so callers are never left waiting.
            if (!success)
            {
                TriggerPlatformResponse(responseCode, new PlatformAchievementUnsupported());
            }
        }

        /// <summary>
        /// Returns each distinct sku once, keeping first-seen order. For example, offers with skus
        /// a, b, a give [a, b].
        /// </summary>
        protected string[] getSKUs(RequestSKUOffersList offerList)
        {
            List<string> skus = new List<string>(offerList.offers.Length);
            foreach (RequestSKUOffer offer in offerList.offers)
            {
                if (!skus.Exists((string offerSku) => (offerSku == offer.sku)))
                {
                    skus.Add(offer.sku);
                }
            }
            return skus.ToArray();
        }
    }
}
