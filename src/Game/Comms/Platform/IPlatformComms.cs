/*
 * Declares the data exchanged when pricing and buying store offers, and IPlatformComms, the
 * disposable interface a platform layer implements for bragging, pixel calls, achievements,
 * leaderboards, device queries, notifications and purchases. Pricing goes through
 * RequestSKUPricing, which takes a caller-chosen response id, a status-text callback and a list of
 * offer id and SKU pairs, and answers through a Call of OfferPricingResponse. StartPurchase
 * answers through a Call of OfferPurchaseResponse instead. Both response structs carry a
 * responseId field next to an OfferResult and an error message. Achievement requests answer
 * through a Call of IPlatformAchievementResultDesc.
 */
using System;
using Game.Descriptor.Achievements;
using Lib.Core.Process;

namespace Game.Comms.Platform 
{
	public struct OfferPrice 
	{
		public string offerid;
		public string sku;
		public string pricing;
	}
	/// <summary>
	/// The values are fixed explicitly at 0, 1 and 2, so reordering the members does not change
	/// them.
	/// </summary>
	public enum OfferResult { Success = 0, Fail = 1, Reload = 2 };
	public struct OfferPricingResponse
	{
		public string responseId;
		public OfferResult Result;
		public string ErrorMessage;
		public OfferPrice[] offers;
	}
	public struct OfferPurchaseResponse
	{
		public string responseId;
		public OfferResult Result;
		public string ErrorMessage;
	}
	public struct RequestSKUOffer {
		public string offerid;
		public string sku;
	}
	public struct RequestSKUOffersList {
		public RequestSKUOffer[] offers;
	}
	
	/// <summary>
	/// Passed to RequestSKUPricing and StartPurchase beside their result callbacks.
	/// </summary>
	public delegate void SetStatusTextDelegate(string msg);

	public interface IPlatformComms : IDisposable
	{
		bool CanBrag { get; }
		bool AppendGameAndEnvToAchievements { get; }
		com.belvora.net.proto.AuthPlatform PlatformType { get; } 
		void Brag (string ident, string body, string title, string image, string reason);
		void OnDisconnect();
		void SetPlayerId (string playerId);
		void CallInstallPixels (string userId);
		void CallPostTutorialPixels (bool wasTutorialSkipped);
		void CallPurchasePixels (string amount, string currency);
		void ShowAchievementWindow();
		
		void RequestPlatformAchievementList( Call<IPlatformAchievementResultDesc> callback );
		void ReportAchievementProgress( string id, int curent, int max, float progress, Call<IPlatformAchievementResultDesc> callback );
		void ResetAchievements(Call<IPlatformAchievementResultDesc> callback);
		void ResetLeaderboard(Call<IPlatformAchievementResultDesc> callback);
		void AchievementPluginResponse( string response );

		void SetLeaderboardScore( int score );
		void ShowLeaderboardWindow();

		void GotoGameInStore();

		string GetNetworkOperatorName();
		bool IsWifiEnabled();
		float GetBatteryLevel();

		void RegisterAppboyNotifications();
		void SetAppboyUserid(string appboyUserid);
		void SetAppboyEmail( string email );
		void SetAppboySubscribeToNotifs(bool subscribe);
		void SetSenderId();

		void DynamicOffers(int value);
		void RequestSKUPricing(string responseId, SetStatusTextDelegate setStatusText, RequestSKUOffersList offerList, Call<OfferPricingResponse> callback);
		void StartPurchase(string responseId, SetStatusTextDelegate setStatusText, string sku, string offerId, string transactionId, Call<OfferPurchaseResponse> callback);
	}
}
