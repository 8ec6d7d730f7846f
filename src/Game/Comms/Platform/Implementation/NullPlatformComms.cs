/*
 * Stands in for platform comms when none have been set up for the current platform, reporting
 * itself as AP_NULL. Each member either does nothing, logs an error, or returns a fixed value.
 * Only the achievement list request calls back, at once and with an unsupported result. Pricing
 * and purchase requests leave their callbacks and status delegates uncalled.
 */
using com.belvora.net.proto;
using Game.Descriptor.Achievements;
using Lib.Core.Logging;
using Lib.Core.Process;

namespace Game.Comms.Platform.Implementation
{
    /// <summary>
    /// An empty, non-functioning version of PlatformComms used when no platform comms have been
    /// set up for the current platform.
    /// </summary>
    public class NullPlatformComms : PlatformComms, IPlatformComms
    {
        private static Logger log = Log.GetLoggerForClass(typeof(NullPlatformComms));

        /// <summary>
        /// Warns on every construction, so each fallback to this class shows in the log.
        /// </summary>
        public NullPlatformComms()
        {
            log.Warn("Platform comms have not been setup for this platform");
        }

        public bool AppendGameAndEnvToAchievements
        {
            get { return true; }
        }

        public bool CanBrag
        {
            get { return false; }
        }

        /// <summary>
        /// AP_NULL lets callers that check PlatformType tell this fallback apart from a real
        /// platform.
        /// </summary>
        public AuthPlatform PlatformType
        {
            get { return AuthPlatform.AP_NULL; }
        }

        public void Brag(string ident, string body, string title, string image, string reason = "")
        {}

        public void OnDisconnect()
        {}

        public void SetPlayerId(string playerId)
        {}

        public void CallInstallPixels(string userId)
        {}

        public void CallPostTutorialPixels(bool wasTutorialSkipped)
        {}

        public void CallPurchasePixels(string amount, string currency)
        {}

        public void RequestPlatformAchievementList(Call<IPlatformAchievementResultDesc> callback)
        {
            // Responds synchronously, before this method returns, so a caller that is waiting on
            // the callback still gets an unsupported result.
            callback.Process(new PlatformAchievementUnsupported());
        }

        public void AchievementPluginResponse(string response)
        {
            // No request is ever queued here, so any plugin response is unexpected; it is logged
            // and dropped.
            log.Error("Received response from achievement plugin on null platform comms? Response: ", response);
        }

        public void ShowAchievementWindow()
        {
            log.Error("Achievement window is not available in this configuration");
        }

        /// <summary>
        /// Unlike RequestPlatformAchievementList, the response callback is not invoked here.
        /// </summary>
        public void ReportAchievementProgress(string id, int curent, int max, float progress, Call<IPlatformAchievementResultDesc> response)
        {
            log.Error("Achievements currently not supported");
        }

        public void ResetAchievements(Call<IPlatformAchievementResultDesc> callback)
        {
            log.Error("Achievements currently not supported");
        }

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
            // Returns explanatory text rather than null, so callers always get a non-empty string.
            return "NetworkOperator not supported in NullPlatformComms";
        }

        public bool IsWifiEnabled()
        {
            return false;
        }

        /// <summary>
        /// 1.0f reports a full battery, the top of the 0 to 1 range.
        /// </summary>
        public float GetBatteryLevel()
        {
            return 1.0f;
        }

        public void DynamicOffers(int value)
        {
        }

        public void RequestSKUPricing(string responseId, SetStatusTextDelegate setStatusText, RequestSKUOffersList offerList, Call<OfferPricingResponse> callback)
        {
        }

        /// <summary>
        /// Nothing is sent, and the callback never receives a purchase result.
        /// </summary>
        public void StartPurchase(string respId, SetStatusTextDelegate setStatusText, string sku, string offerId, string transactionId, Call<OfferPurchaseResponse> callback)
        {
        }
    }
}
