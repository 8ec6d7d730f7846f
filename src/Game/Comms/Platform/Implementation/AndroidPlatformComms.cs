/*
 * Connects the game to Android device queries, Google Play achievements and leaderboards, and
 * Google in-app billing. Achievement calls first load a JSON lookup table for the current build
 * environment that maps the game's achievement keys to Play ids in both directions. Each bridge
 * request then takes a unique response id and queues its callback with the base class, and
 * PreProcessResponse translates ids in returned achievement lists. Billing starts with
 * DynamicOffers(1), which subscribes to plugin events and initialises billing; support leads to a
 * server SKU fetch, then an inventory query that fills the product cache and re-posts outstanding
 * purchases. StartPurchase stores the callback, status delegate and response id in fields that the
 * later purchase handlers read, so each new purchase replaces the one being tracked.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Core.Utils;
using MiniJSON;
using Game.Comms.Framework;
using Game.Descriptor.Achievements;

using Prime31;

using Game.Accounts;
using Game.Entity;
using Lib.Core.Data;
using Lib.Engine.Utils;

using com.belvora.net.proto;

namespace Game.Comms.Platform.Implementation
{
	/// <summary>
	/// Handles communications with the platform, must implement IPlatformComms interface.
	/// </summary>
	public sealed class AndroidPlatformComms : MobilePlatformComms, IDisposable, IPlatformComms
	{
		private static readonly Logger log = Log.GetLoggerForClass(typeof(AndroidPlatformComms));
		
		/// <summary>
		/// Product cache keyed by productId and filled by productListReceivedEvent. Entries are
		/// overwritten but never removed, and a non-empty cache is what makes StoreReady true and
		/// lets RequestSKUPricing return offers.
		/// </summary>
		private IDictionary<string,GoogleSkuInfo> mCurrentProducts = new Dictionary<string,GoogleSkuInfo>();
		
		/// <summary>
		/// Stays null until OnAchievementDataLoaded runs. Only RequestPlatformAchievementList
		/// triggers that load, so the progress and reset calls are refused until it has.
		/// </summary>
		private Dictionary<string, string> mAchievementLookup = null;
		
		/// <summary>
		/// These three fields describe the purchase in progress. StartPurchase sets them, and
		/// ShowPaymentDialog, purchaseFailedEvent, purchaseSuccessfulEvent and finalisePayment read
		/// them.
		/// </summary>
		private Call<OfferPurchaseResponse> mStartPurchaseCallback;
		private SetStatusTextDelegate mStatusText;
		private string mCurrentResponseId;
		
		public override AuthPlatform PlatformType 
		{ 
			get { 
				return AuthPlatform.ANDROID;
			} 
		}
		
		/// <summary>
		/// Unsubscribing matters because the static GoogleIABManager events hold delegates that
		/// point at this instance, so they would keep calling into it after disposal.
		/// </summary>
		public override void Dispose ()
		{
			base.Dispose ();
			UnregisterFromEvents();
		}
		
		#region Device API
		
		public string GetNetworkOperatorName()
		{
			return Game.Inst.AndroidBridge.GetNetworkOperatorName();
		}
		
		public bool IsWifiEnabled()
		{
			return Game.Inst.AndroidBridge.IsWifiEnabled();
		}
		
		public float GetBatteryLevel()
		{
			return Game.Inst.AndroidBridge.GetBatteryLevel();
		}
		#endregion
		
		#region Achievements
		public void ShowAchievementWindow()
		{
			if(Singleton<GameLoginController>.Inst.PrimaryLoginType == AuthPlatform.ANDROID)
			{
				Game.Inst.AndroidBridge.ShowAchievementWindow();
			}
			else
			{
				log.Error("Achievement window is not available in this configuration");
			}
		}
		
		public void RequestPlatformAchievementList(Call<IPlatformAchievementResultDesc> callback)
		{
			if(Singleton<GameLoginController>.Inst.PrimaryLoginType == AuthPlatform.ANDROID)
			{
				// On the first call it loads the table and passes a continuation that calls this
				// method again with the same callback. The second pass then reaches the else
				// branch. With BUILD_ENV "prod", the path is
				// "uimobile/achievements/play_prod.txt".
				if(mAchievementLookup == null)
				{
					// Need to lookup android IDs with actual google achievement ids, need to load lookuptable, convert and then return the call
					string lookupPath = StringUtil.EmptyStringBuilder.Append("uimobile/achievements/play_").Append(Singleton<Config>.Inst.BUILD_ENV).Append(".txt").ToString();
					Singleton<DataManager>.Inst.Load(lookupPath, Call<object>.Make<Call>(OnAchievementDataLoaded, Call.Make<Call<IPlatformAchievementResultDesc>>(RequestPlatformAchievementList, callback)), null);
				}
				else
				{
					// The bridge returns the id with its asynchronous answer, and the base class
					// uses it to find the queued callback.
					int responseId = UniqueResponseId;
					QueuePlatformResponseCall(responseId, callback);
					Game.Inst.AndroidBridge.GetAchievements(responseId.ToString());
				}
			}
			else
			{
				// With a non-Android login, the callback is answered at once and the bridge is
				// never called.
				callback.Process(new PlatformAchievementUnsupported());
			}
		}
		
		// Carry out special conversion for android
		protected override object PreProcessResponse(object response)
		{
			// If the table has not been loaded, the response goes to the base class without any id
			// translation.
			if(mAchievementLookup == null)
			{
				log.Error("PreProcessResponse called but have not loaded achievement lookup");
				return base.PreProcessResponse(response);
			}
			if(response is PlatformAchievementListResponseDescr)
			{
				// Convert response achievement and send back	
				PlatformAchievementListResponseDescr list = response as PlatformAchievementListResponseDescr;
				
				if(list.achievements != null)
				{
					PlatformAchievementDescr[] arr = list.achievements;
					
					for(int i = 0, iMax = arr.Length; i < iMax; i++)
					{
						string converted;
						// The table holds both directions, so a Play id from the bridge maps back
						// to the game key. For a file entry "first_win":"abc" with BUILD_ENV
						// "prod", the id "abc" becomes "vc_prod_first_win". Unknown ids are logged
						// and left as they are.
						if(mAchievementLookup.TryGetValue(arr[i].id, out converted))
						{
							arr[i].id = converted;
						}
						else
						{
							log.Error("Unable to find achievement ID for: ", arr[i].id);
						}
					}
					
					// The elements were changed in place, so this assigns the same array reference
					// back.
					list.achievements = arr;
				}
				return list;
			}
			return base.PreProcessResponse(response);
		}
		
		public void ReportAchievementProgress(string id, int current, int max, float progress, Call<IPlatformAchievementResultDesc> callback)
		{
			DebugUtils.Assert(!string.IsNullOrEmpty(id), "Achievement id should not be null or empty");
			
			// This needs the table to be loaded already and does not load it. If that condition
			// fails, an error is logged and the callback is not called.
			if(mAchievementLookup != null &&  Singleton<GameLoginController>.Inst.PrimaryLoginType == AuthPlatform.ANDROID)
			{
				string realId;
				// The game key is expected with its prefix, for example "vc_prod_first_win", and
				// it is translated to the Play id before going to the bridge.
				if(mAchievementLookup.TryGetValue(id, out realId))
				{
					int responseId = UniqueResponseId;
					QueuePlatformResponseCall(responseId, callback);
					Game.Inst.AndroidBridge.ReportAchievementProgress(responseId.ToString(), realId, current, max);
				}
				else
				{
					// An unknown key gets an immediate error result with needsRetry set to false,
					// and no bridge call is made.
					PlatformAchievementPostResultDescr retry = new PlatformAchievementPostResultDescr();
					retry.error = "Unable to find real id for achievement: " + id;
					retry.needsRetry = false;
					
					callback.Process(retry);
				}
			}
			else
			{
				log.Error("Achievements currently not supported in this configuration");
			}
		}
		
		public void ResetAchievements(Call<IPlatformAchievementResultDesc> callback)
		{
			// This uses the same gate as progress reporting, so a reset is refused until the
			// achievement table is loaded.
			if(mAchievementLookup != null && Singleton<GameLoginController>.Inst.PrimaryLoginType == AuthPlatform.ANDROID)
			{
				int responseId = UniqueResponseId;
				QueuePlatformResponseCall(responseId, callback);
				Game.Inst.AndroidBridge.ResetAchievements(responseId.ToString());
			}
			else
			{
				log.Error("Achievements currently not supported in this configuration");
			}
		}
		
		private void OnAchievementDataLoaded(object data, Call callback)
		{
			// The loader is expected to deliver raw bytes of a JSON object whose values are all
			// strings. Any other shape throws at one of the casts.
			using(var stream = new MemoryStream((byte[])data))
			using(TextReader tr = new StreamReader(stream))
			{
				string fileContent = tr.ReadToEnd();
				
				var lookup = (Dictionary<string,object>)MiniJSON.Json.Deserialize(fileContent);
				// The capacity is doubled because every entry is stored twice, once as key to id
				// and once as id to key.
				mAchievementLookup = new Dictionary<string, string>(lookup.Count * 2);
				
				var sb = StringUtil.EmptyStringBuilder.Append("vc_").Append(Singleton<Config>.Inst.BUILD_ENV).Append('_');
				// The length of the "vc_<BUILD_ENV>_" prefix is remembered. Resetting Length to it
				// on each iteration cuts off the previous key while the builder is reused.
				int sbLength = sb.Length;
				
				foreach(var iter in lookup)
				{
					sb.Length = sbLength;
					var key = sb.Append(iter.Key).ToString();
					var val = (string)iter.Value;
					
					// Dictionary.Add throws on a duplicate key. That includes two entries sharing
					// a Play id, or a Play id that equals some prefixed game key.
					mAchievementLookup.Add(key, val);
					mAchievementLookup.Add(val, key); // Reverse lookup
				}
			}
			
			// The callback here is the continuation built in RequestPlatformAchievementList, which
			// retries the request now that the table is filled.
			callback.Process();
		}

		/// <summary>
		/// Resets the leaderboard.
		/// </summary>
		/// <param name="callback">Callback.</param>
		public void ResetLeaderboard(Call<IPlatformAchievementResultDesc> callback)
		{
			// Leaderboard calls need an Android login and a configured leaderboard id. The id must
			// also be non-empty and different from the literal text CLIENT_GOOGLE_LEADERBOARD_ID.
			if(Singleton<GameLoginController>.Inst.PrimaryLoginType == AuthPlatform.ANDROID 
				&& !string.IsNullOrEmpty(Singleton<Config>.Inst.GPL_LEADERBOARD_ID)
				&& Singleton<Config>.Inst.GPL_LEADERBOARD_ID != "CLIENT_GOOGLE_LEADERBOARD_ID")
			{
				int responseId = UniqueResponseId;
				QueuePlatformResponseCall(responseId, callback);
				Game.Inst.AndroidBridge.ResetLeaderboards(responseId.ToString(), Singleton<Config>.Inst.GPL_LEADERBOARD_ID);
			}
			else
			{
				log.Error("Leaderboard is not available in this configuration");
			}
		}
		
		public void ShowLeaderboardWindow()
		{
			if(Singleton<GameLoginController>.Inst.PrimaryLoginType == AuthPlatform.ANDROID 
				&& !string.IsNullOrEmpty(Singleton<Config>.Inst.GPL_LEADERBOARD_ID)
				&& Singleton<Config>.Inst.GPL_LEADERBOARD_ID != "CLIENT_GOOGLE_LEADERBOARD_ID")
			{
				Game.Inst.AndroidBridge.ShowLeaderboardWindow(Singleton<Config>.Inst.GPL_LEADERBOARD_ID);
			}
			else
			{
				log.Error("Leaderboard window is not available in this configuration");
			}
		}
		
		public void SetLeaderboardScore(int score)
		{
			if(Singleton<GameLoginController>.Inst.PrimaryLoginType == AuthPlatform.ANDROID
				&& !string.IsNullOrEmpty(Singleton<Config>.Inst.GPL_LEADERBOARD_ID)
				&& Singleton<Config>.Inst.GPL_LEADERBOARD_ID != "CLIENT_GOOGLE_LEADERBOARD_ID")
			{
				Game.Inst.AndroidBridge.SetLeaderboardScore(Singleton<Config>.Inst.GPL_LEADERBOARD_ID, score);	
			}
			else
			{
				log.Info("Leaderboard currently not supported in this configuration");
			}
		}
		#endregion
		
		#region Google payment functions
		
		/// <summary>
		/// Unsubscribing first means repeated initialisation does not attach the handlers twice. In
		/// C#, removing a delegate that is not subscribed does nothing.
		/// </summary>
		private void RegisterForEvents()
		{
			// Remove just in case
			UnregisterFromEvents();
			
			WrapGoogleIABCall("RegisterForEvents", "registering to event callbacks", () =>
			{
				GoogleIABManager.billingSupportedEvent += billingSupported;
				GoogleIABManager.billingNotSupportedEvent += billingNotSupported;
				GoogleIABManager.queryInventorySucceededEvent += productListReceivedEvent;
				GoogleIABManager.queryInventoryFailedEvent += productListRequestFailedEvent;
				GoogleIABManager.purchaseSucceededEvent += purchaseSuccessfulEvent;
				GoogleIABManager.purchaseFailedEvent += purchaseFailedEvent;
			});
		}
		
		private void UnregisterFromEvents()
		{
			WrapGoogleIABCall("UnregisterFromEvents", "unregistering from event callbacks", () =>
			{
				GoogleIABManager.billingSupportedEvent -= billingSupported;
				GoogleIABManager.billingNotSupportedEvent -= billingNotSupported;
				GoogleIABManager.queryInventorySucceededEvent -= productListReceivedEvent;
				GoogleIABManager.queryInventoryFailedEvent -= productListRequestFailedEvent;
				GoogleIABManager.purchaseSucceededEvent -= purchaseSuccessfulEvent;
				GoogleIABManager.purchaseFailedEvent -= purchaseFailedEvent;
			});
		}
		
		/// <summary>
		/// Exceptions from the billing plugin are caught and reported remotely under
		/// "ERROR.AndroidPlatformComms.GoogleIAB." followed by the caller's name. They are never
		/// rethrown, so the caller carries on as if the call had returned.
		/// </summary>
		private void WrapGoogleIABCall(string callingFunctionName, string description, System.Action call)
		{
			try
			{
				call();
			}
			catch(Exception e)
			{
				
				log.Remote("ERROR.AndroidPlatformComms.GoogleIAB." + callingFunctionName, "Google IAB exception thrown while ", description, ": ",e);
			}
		}
		
		public void GotoGameInStore()
		{
			if(!string.IsNullOrEmpty(Singleton<Config>.Inst.HOCKEY_APP_BUNDLEID))
			{
				Game.Inst.AndroidBridge.GoToGameInStore(Singleton<Config>.Inst.HOCKEY_APP_BUNDLEID);
			}
			else
			{
				log.Info("Unable to open store");
			}
		}
		
		/// <summary>
		/// This returns true only after an inventory query has delivered at least one product.
		/// </summary>
		public bool StoreReady()
		{
			if(mCurrentProducts == null)
			{
				log.Info("StoreReady CurrentProducts is null for some reason");
				return false;
			}
			
			log.Info("StoreReady CurrentProducts.Count: ", mCurrentProducts.Count);
			return mCurrentProducts.Count > 0;
		}
		
		public void DynamicOffers(int value)
		{
			// Any value other than 1 only unsubscribes and does not initialise. Initialising with
			// the store key leads the plugin to raise either billingSupported or
			// billingNotSupported.
			if(value == 1) // Initialise
			{
				RegisterForEvents();
				
				WrapGoogleIABCall("DynamicOffers", "initialising", () =>
				{
					GoogleIAB.init(Singleton<Config>.Inst.GOOGLE_STORE_KEY);
				});
			}
			else // Clean up
			{
				UnregisterFromEvents();
			}
		}
		
		private void billingNotSupported(string error)
		{
			log.Error("Billing not supported for Google, error: ", error);
		}
		
		private void billingSupported()
		{
			log.Info("Got billing supported event, requesting SKUs");
			Singleton<RootView>.Inst.FrameworkComms.GetGoogleSKUs(Call<FrameworkResponse>.Make(queryInventory));
		}
		
		/// <summary>
		/// An unsuccessful server response is dropped without logging, so no inventory query
		/// happens and the product cache stays empty.
		/// </summary>
		private void queryInventory(FrameworkResponse response)
		{
			if(response.Successful)
			{
				SKUList skulist = JSONUtils.DeserialiseStr<SKUList>(response.Data);
				
				// A server list of [{sku:"a"},{sku:"b"}] becomes ["a","b"] for the inventory
				// query.
				string[] skuArray = skulist.skus.Select(x => x.sku).ToArray();
				WrapGoogleIABCall("QueryInventory", "querying inventory", ()=>
				{
					GoogleIAB.queryInventory(skuArray);
				});
				
			}
		}
		
		private void productListReceivedEvent(List<GooglePurchase> purchases, List<GoogleSkuInfo> productList)
		{
			log.Trace("productListReceivedEvent product count: ",productList.Count, " purchases count: ", purchases.Count);
			
			// First process previous purchases
			if(purchases.Count >= 1)
			{
				foreach(var purchase in purchases)
				{
					postPayment(purchase, Call<FrameworkResponse>.Make(finaliseRestoredPayment));
				}
			}
			
			if(productList.Count >= 1)
			{
				foreach(var p in productList)
				{
					mCurrentProducts[p.productId] = p;
				}
			}
		}
		
		private void productListRequestFailedEvent(string error)
		{
			log.Info("Product list failed: ",error);
		}
		
		public void RequestSKUPricing(string responseId, SetStatusTextDelegate setStatusText, RequestSKUOffersList offerList, Call<OfferPricingResponse> callback)
		{
			// Send back ready packet
			OfferPricingResponse response = new OfferPricingResponse();
			OfferPricingResponse temp = response;
			temp.responseId = responseId;
			response = temp;
			
			// The answer is built synchronously from the cache. With no products, it fails with a
			// localisation key instead of prices.
			if(mCurrentProducts == null || mCurrentProducts.Count == 0)
			{
				response.ErrorMessage = "[/s.purchase_not_supported]";
				response.Result = OfferResult.Fail;
			}
			else
			{				
				var priceItems = new List<OfferPrice>();
				foreach(KeyValuePair<string,GoogleSkuInfo> kvp in mCurrentProducts)
				{
					priceItems.Add(new OfferPrice()
					               {
						sku = kvp.Value.productId,
						pricing = kvp.Value.price + " " + kvp.Value.priceCurrencyCode
					});
				}
				
				response.offers = priceItems.ToArray();
				response.Result = OfferResult.Success;
			}
			callback.Process(response);
			
		}
		
		public void StartPurchase(string responseId, SetStatusTextDelegate setStatusText, string sku, string offerId, string transactionId, Call<OfferPurchaseResponse> callback)
		{
			mStatusText = setStatusText;
			mStartPurchaseCallback = callback;
			mCurrentResponseId = responseId;
			
			// Track the purchase start on the server
			Dictionary<string,string> purchaseData = new Dictionary<string, string>{
				{"offerid", offerId},
				{"sku", sku},
				{"sessionid", Game.Inst.SessionId},
				{"responseid", responseId},
				{"transactionid", transactionId}
			};
			
			GoogleSkuInfo product;
			// Price and currency are sent only when the SKU is in the cache. Otherwise the server
			// gets the tracking fields alone.
			if(mCurrentProducts.TryGetValue(sku, out product))
			{
				// priceAmountMicros is millionths of the unit, so 990000 becomes 0.99 and is
				// formatted with two decimals.
				string flPrice = ((decimal)product.priceAmountMicros / 1000000m).ToString("F2");
				
				purchaseData.Add("price", flPrice);
				purchaseData.Add("currency", product.priceCurrencyCode);
			}
			
			string jsonData = MiniJSON.Json.Serialize(purchaseData);
			    
			mStatusText("[/s.purchase_starting_belvora]");
			// The server's answer goes to ShowPaymentDialog, which opens the Google purchase
			// dialog only if the server accepted the start.
			Singleton<RootView>.Inst.FrameworkComms.PutGooglePayment(jsonData, Call<FrameworkResponse>.Make(ShowPaymentDialog));
		}
		
		private void ShowPaymentDialog(FrameworkResponse response)
		{
			log.Info("Got payment start response: ",response.Data);
			
			if(response.Successful)
			{
				// The server supplies both the SKU and the developer payload passed to Google,
				// rather than the values given to StartPurchase.
				StartMobilePurchaseResponse purchaseData = JSONUtils.DeserialiseStr<StartMobilePurchaseResponse>(response.Data);
				
				mStatusText("[/s.purchase_starting_google]");
				
				WrapGoogleIABCall("ShowPaymentDialog", "starting purchase", () =>
				{
					GoogleIAB.purchaseProduct(purchaseData.sku, purchaseData.developerPayload);
				});
			}
			else
			{
				// If the server refuses the start, the stored caller gets Fail and no Google
				// dialog opens.
				OfferPurchaseResponse errResponse = new OfferPurchaseResponse();
				OfferPurchaseResponse temp = errResponse;
				temp.ErrorMessage = "[/s.purchase_start_fail_belvora]";
				temp.Result =  OfferResult.Fail;
				temp.responseId = mCurrentResponseId;
				errResponse = temp;
				
				if(mStartPurchaseCallback != null)
				{
					mStartPurchaseCallback.Process(errResponse);
				}
			}
		}
		
		/// <summary>
		/// A Google failure or cancel is reported as Reload with an empty message, not as Fail.
		/// </summary>
		private void purchaseFailedEvent(string error, int errorCode)
		{
			log.Info("Purchase failed, probably cancel: ", error, " code: ", errorCode);
			OfferPurchaseResponse errResponse = new OfferPurchaseResponse();
			OfferPurchaseResponse temp = errResponse;
			temp.ErrorMessage = string.Empty;
			temp.Result = OfferResult.Reload;
			temp.responseId = mCurrentResponseId;
			errResponse = temp;
			
			if(mStartPurchaseCallback != null)
			{
				mStartPurchaseCallback.Process(errResponse);
			}
		}
		
		private void purchaseSuccessfulEvent(GooglePurchase purchase)
		{
			log.Info("Got a successful purchase, need to validate: ", purchase);
			mStatusText("[/s.purchase_google_complete]");
			// A Google success is not final on its own. The receipt must first be validated by the
			// server, and finalisePayment then reports the result.
			postPayment(purchase, Call<FrameworkResponse>.Make(finalisePayment));
		}
		
		/// <summary>
		/// This sends the purchase's original JSON and signature, which the server needs to check
		/// the receipt. It is shared by new and restored purchases.
		/// </summary>
		private void postPayment(GooglePurchase purchase, Call<FrameworkResponse> callback)
		{
			Dictionary<string,string> purchaseData = new Dictionary<string,string>{
				{"receipt", purchase.originalJson},
				{"signature", purchase.signature}
			};
			
			string jsonData = MiniJSON.Json.Serialize(purchaseData);
			
			Singleton<RootView>.Inst.FrameworkComms.PostGooglePayment(jsonData, callback);
		}
		
		private void finalisePayment(FrameworkResponse response)
		{
			OfferPurchaseResponse purchaseResponse = new OfferPurchaseResponse();
			OfferPurchaseResponse temp = purchaseResponse;
			temp.responseId = mCurrentResponseId;
			purchaseResponse = temp;
			
			log.Info("Got payment completed response from server: " + response.Data);
			
			if(response.Successful)
			{
				PurchaseFinalisedResponse purchaseData = JSONUtils.DeserialiseStr<PurchaseFinalisedResponse>(response.Data);
				// The product is consumed only after the server confirms it, so a purchase the
				// server rejects stays unconsumed and is reported again in the next inventory.
				WrapGoogleIABCall("FinalisePayment", "consuming product", () =>
				{
					GoogleIAB.consumeProduct(purchaseData.productid);
				});
				// The price comes from the server's response and is passed on with the fixed
				// currency "USD".
				Singleton<RootView>.Inst.PlatformComms.CallPurchasePixels(purchaseData.price, "USD");
				purchaseResponse.Result = OfferResult.Success;
			}
			else
			{
				purchaseResponse.ErrorMessage = "[/s.purchase_payment_failed]";
				purchaseResponse.Result = OfferResult.Fail;
			}
			
			if(mStartPurchaseCallback != null)
			{
				mStartPurchaseCallback.Process(purchaseResponse);
			}
		}
		
		private void finaliseRestoredPayment(FrameworkResponse response)
		{
			log.Info("Got payment completed response from server for restored transaction: " + response.Data);
			if(response.Successful)
			{
				PurchaseFinalisedResponse purchaseData = JSONUtils.DeserialiseStr<PurchaseFinalisedResponse>(response.Data);
				
				// An empty price is treated as an unusable response, so the product is not
				// consumed and the problem is logged remotely.
				if(!string.IsNullOrEmpty(purchaseData.price))
				{
					WrapGoogleIABCall("finaliseRestoredPayment", "consuming restored product", () =>
					{
						GoogleIAB.consumeProduct(purchaseData.productid);
					});
					Singleton<RootView>.Inst.PlatformComms.CallPurchasePixels(purchaseData.price, "USD");
				}
				else
				{
					log.Remote("Error.AndroidPlatformComms.finaliseRestoredPayment Invalid Data", "Could not parse framework response -> PurchaseFinalisedResponse");
				}
			}
		}
		
		#endregion
		
		/// <summary>
		/// These structs are deserialisation targets for server JSON, so their field names must
		/// match the JSON keys exactly.
		/// </summary>
		private struct PurchaseFinalisedResponse
		{
			public string productid;
			public string price;
		}
		
		private struct SKUItem
		{
			public string sku;
		}
		
		private struct SKUList
		{
			public List<SKUItem> skus;
		}
	}
}
