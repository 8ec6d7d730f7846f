// Stands in for the DH union SDK (DHSDKHelper): the channel's sign-in, payment and tracking. The
// channel can't be reached from here: init succeeds, login fails (nobody is logged in), payment
// fails (nothing is paid for), logout and exit go through, and tracking goes nowhere. Every answer
// comes back through the callback, as from the SDK.
using System.Collections.Generic;

public static class DHSDKHelper
{
	/// <summary>Request codes (what the answer is for) and result codes.</summary>
	public static class DHSDKConst
	{
		public const int REQ_INIT = 1;
		public const int REQ_LOGIN = 2;
		public const int REQ_LOGOUT = 3;
		public const int REQ_PAY = 4;
		public const int REQ_EXIT = 5;

		public const int RET_OK = 0;
		public const int RET_FAIL = -1;
	}

	/// <summary>Hears the SDK's answers: what was asked, how it went, and the answer's data (JSON).</summary>
	public interface IDHSDKUnityCallback
	{
		void onDHSDKResult(int requestCode, int resultCode, string resultData);
	}

	/// <summary>What a payment is for.</summary>
	public class DHSDKPayInfo
	{
		public string Uid { get; set; }
		public string ProId { get; set; }
		public int ProNum { get; set; }
		public int Price { get; set; }
		public string Memo { get; set; }
		public int AreaId { get; set; }
		public int RoleLevel { get; set; }
	}

	private const string NotAvailable = "{\"error\":\"the DH union channel is not available on this machine\"}";

	public static void init(IDHSDKUnityCallback callback)
	{
		Answer(callback, DHSDKConst.REQ_INIT, DHSDKConst.RET_OK, "{}");
	}

	public static void login(IDHSDKUnityCallback callback)
	{
		Answer(callback, DHSDKConst.REQ_LOGIN, DHSDKConst.RET_FAIL, NotAvailable);
	}

	public static void logout(IDHSDKUnityCallback callback)
	{
		Answer(callback, DHSDKConst.REQ_LOGOUT, DHSDKConst.RET_OK, "{}");
	}

	public static void pay(DHSDKPayInfo payInfo, IDHSDKUnityCallback callback)
	{
		Answer(callback, DHSDKConst.REQ_PAY, DHSDKConst.RET_FAIL, NotAvailable);
	}

	/// <summary>The player asked to leave; with no channel dialog to confirm it, the answer is yes.</summary>
	public static void exit(IDHSDKUnityCallback callback)
	{
		Answer(callback, DHSDKConst.REQ_EXIT, DHSDKConst.RET_OK, "{}");
	}

	/// <summary>Tracking has no channel to report to; the calls go no further.</summary>
	public static void setGameUserInfo(string key, string userInfoJson)
	{
	}

	public static void setTrackUserId(string userId)
	{
	}

	public static void track(string eventName, Dictionary<string, string> payload)
	{
	}

	private static void Answer(IDHSDKUnityCallback callback, int request, int result, string data)
	{
		if (callback != null) callback.onDHSDKResult(request, result, data);
	}
}
