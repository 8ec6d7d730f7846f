using com.belvora.net.proto;
using Game.Comms.Framework;
using Game.Descriptor.Achievements;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Utils;

using System.Linq;
using MiniJSON;

namespace Game.Comms.Platform.Implementation
{
    /// <summary>
    /// This class is an empty, non-functioning version of PlatformComms used when the platform hasn't
    /// been properly set/inited, and used for comms tests.
    /// </summary>
    public class MockPlatformComms : PlatformComms, IPlatformComms
    {
        private static Logger log = Log.GetLoggerForClass(typeof(MockPlatformComms));

        #region Constructor

        /// <summary>
        /// Creates a new instance of MockPlatformComms.
        /// </summary>
        public MockPlatformComms()
        {}

        #endregion

        public bool AppendGameAndEnvToAchievements
        {
            get { return true; }
        }

        /// <summary>
        /// Not Supported.
        /// </summary>
        public bool CanBrag
        {
            get { return false; }
        }

        public AuthPlatform PlatformType
        {
            get { return AuthPlatform.AP_MOCK; }
        }

        /// <summary>
        /// Not supported in MockPlatformComms.
        /// </summary>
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

        /// <summary>
        /// Resolves at once with an unsupported result so callers waiting on the list still get a
        /// reply.
        /// </summary>
        public void RequestPlatformAchievementList(Call<IPlatformAchievementResultDesc> callback)
        {
            // We always post back unsupported.
            callback.Process(new PlatformAchievementUnsupported());
        }

        public void AchievementPluginResponse(string response)
        {
            log.Error("Received response from achievement plugin on null platform comms? Response: ", response);
        }

        /// <summary>
        /// Displays the default platform achievement UI. This is not always applicable on all platforms and is appropriated
        /// stubbed in those cases.
        /// </summary>
        public void ShowAchievementWindow()
        {
            log.Error("Achievement window is not available in this configuration");
        }

        /// <summary>
        /// Reports progress on a given achievement to the platform.
        /// </summary>
        /// <param name="id">The achievement name.</param>
        /// <param name="curent">The current score for the acheievemnt. Should not be negative.</param>
        /// <param name="max">The max score possible for the achievement. This should always either be 0 or a number greater than current.
        /// If it is 0 then it means that the achievement is a secret achievement and no progress should be represented.</param>
        /// <param name="progress">A decimal number between 0.0f and 100.0f that represents the percentage completion of the total
        /// achievement. This should always be 0 for targets that are multistep (such as Primary type achievements).</param>
        /// <param name="response">The response to send asynchronously back to service. Can be null in fire and forget situations.</param>
        public void ReportAchievementProgress(string id, int curent, int max, float progress, Call<IPlatformAchievementResultDesc> response)
        {
            log.Error("Achievements currently not supported");
        }

        /// <summary>
        /// Resets all earned achievements on the given platform. Called only when the player earns a prestige point and they are asking to have all prior
        /// earned achievements reset.
        /// </summary>
        /// <param name="callback">The response to send asynchronously back to service. Can be null in fire and forget situations.</param>
        public void ResetAchievements(Call<IPlatformAchievementResultDesc> callback)
        {
            log.Error("Achievements currently not supported");
        }
        /// <summary>
        /// Resets all earned leader boards on the given platform. Called only when the player earns a prestige point and they are asking to have all prior
        /// earned achievements reset. No callback for now as there is no need to service the response.
        /// </summary>
        public void ResetLeaderboard(Call<IPlatformAchievementResultDesc> callback)
        {

        }
        /// <summary>
        /// Reports score on a given leaderboard to the platform. 
        /// </summary>
        /// <param name="score">The current score for the player.</param>
        public void SetLeaderboardScore(int score)
        {

        }

        /// <summary>
        /// Displays the default platform leaderboard UI. This is not always applicable on all platforms and is appropriated
        /// stubbed in those cases.
        /// </summary>
        public void ShowLeaderboardWindow()
        {
        }

        /// <summary>
        /// On amazon kindle tablets attempting ot install something from a non-amazon source will not work.
        /// This method is used to navigate to the game in the store.
        /// </summary>
        public void GotoGameInStore()
        {
        }

        /// <summary>
        /// Returns The network operator name.
        /// </summary>
        /// <returns>The network operator name.</returns>
        public string GetNetworkOperatorName()
        {
            // Returns a fixed message rather than null so callers can display it directly.
            return "NetworkOperator not supported in MockPlatformComms";
        }

        /// <summary>
        /// Returns if the Wifi for the device is enabled.
        /// </summary>
        /// <returns>If wifi is enabled.</returns>
        public bool IsWifiEnabled()
        {
            // Reports no wifi so code that depends on the network takes its non-wifi path.
            return false;
        }

        /// <summary>
        /// Gets the battery level.
        /// </summary>
        /// <returns>The percentage of battery life remaining (decimal between 0 or 1 inclusive).</returns>
        public float GetBatteryLevel()
        {
            // Reports a full battery, so any logic that depends on battery level never holds back.
            return 1.0f;
        }

        public void DynamicOffers(int value)
        {
        }

        /// <summary>
        /// The callback is never called here, so pricing requests get no response on this platform.
        /// </summary>
        public void RequestSKUPricing(string responseId, SetStatusTextDelegate setStatusText, RequestSKUOffersList offerList, Call<OfferPricingResponse> callback)
        {
            // No platform handling required to support pricing...
        }

        public void PricingUpdate(FrameworkResponse response, string responseId, SetStatusTextDelegate setStatusText, Call<OfferPricingResponse> callback)
        {

        }

        /// <summary>
        /// Starts the platform purchase process. Not supported in MockPlatformComms.
        /// </summary>
        /// <param name="respId">The unique identifier for the response.</param>
        /// <param name="setStatusText">Call to update the status text.</param>
        /// <param name="sku">The sku to purchase.</param>
        /// <param name="offerId">The offer needed to process this sku on this platform.</param>
        /// <param name="transactionId">The unique transaction Id for this purchase interaction.</param>
        /// <param name="callback">The call to execute once the response has been realized.</param>
        public void StartPurchase(string respId, SetStatusTextDelegate setStatusText, string sku, string offerId, string transactionId, Call<OfferPurchaseResponse> callback)
        {}

        /// <summary>
        /// Completes a mock payment process.
        /// </summary>
        /// <param name="response">Response that contains the receipt.</param>
        private void CompleteMockPayment(FrameworkResponse response)
        {
        }
        /// <summary>
        /// Handles the graceful conclusion of a purchase interaction, resolving it and finishing it with the
        /// application service.
        /// </summary>
        /// <param name="response">The result of the payment process with obtained receipt</param>
        private void finalisePayment(FrameworkResponse response)
        {
        }
    }
}
