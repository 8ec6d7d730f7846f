// Stands in for Prime31's Google Play in-app billing plugin (GoogleIAB, GoogleIABManager). There is
// no store here: billing answers that it is not supported, inventory queries and purchases fail,
// and nothing is ever paid for.
using System;
using System.Collections.Generic;

namespace Prime31
{
	public static class GoogleIAB
	{
		private const string NotAvailable = "Google Play billing is not available on this machine";

		/// <summary>Starts billing with the app's public key: the answer is that billing is not supported.</summary>
		public static void init(string publicKey)
		{
			GoogleIABManager.RaiseBillingNotSupported(NotAvailable);
		}

		public static void queryInventory(string[] skus)
		{
			GoogleIABManager.RaiseQueryInventoryFailed(NotAvailable);
		}

		/// <summary>The purchase fails: nothing is paid for.</summary>
		public static void purchaseProduct(string sku, string developerPayload)
		{
			GoogleIABManager.RaisePurchaseFailed(NotAvailable, GoogleIABManager.BILLING_UNAVAILABLE);
		}

		/// <summary>Nothing was ever bought, so there is nothing to consume.</summary>
		public static void consumeProduct(string sku)
		{
		}
	}

	public static class GoogleIABManager
	{
		/// <summary>The billing response code for "billing is unavailable".</summary>
		public const int BILLING_UNAVAILABLE = 3;

		public static event Action billingSupportedEvent;
		public static event Action<string> billingNotSupportedEvent;
		public static event Action<List<GooglePurchase>, List<GoogleSkuInfo>> queryInventorySucceededEvent;
		public static event Action<string> queryInventoryFailedEvent;
		public static event Action<GooglePurchase> purchaseSucceededEvent;
		public static event Action<string, int> purchaseFailedEvent;

		internal static void RaiseBillingNotSupported(string error)
		{
			if (billingNotSupportedEvent != null) billingNotSupportedEvent(error);
		}

		internal static void RaiseQueryInventoryFailed(string error)
		{
			if (queryInventoryFailedEvent != null) queryInventoryFailedEvent(error);
		}

		internal static void RaisePurchaseFailed(string error, int response)
		{
			if (purchaseFailedEvent != null) purchaseFailedEvent(error, response);
		}
	}

	/// <summary>A product of the store's inventory.</summary>
	public class GoogleSkuInfo
	{
		public string productId { get; set; }
		public string price { get; set; }
		public string priceCurrencyCode { get; set; }
		/// <summary>The price in millionths of the currency unit.</summary>
		public long priceAmountMicros { get; set; }
	}

	/// <summary>A purchase the store made: its receipt and the receipt's signature.</summary>
	public class GooglePurchase
	{
		public string originalJson { get; set; }
		public string signature { get; set; }
	}
}
