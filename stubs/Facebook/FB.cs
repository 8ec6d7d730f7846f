// Stands in for the Facebook SDK (Facebook.Unity): sign-in, sharing and app events. Facebook can't
// be reached from here, so the stand-in initialises, answers that nobody is logged in, reports
// every login and share as cancelled; app events have nowhere to go and are dropped.
using System;
using System.Collections.Generic;

namespace Facebook.Unity
{
	public delegate void InitDelegate();

	public delegate void HideUnityDelegate(bool isUnityShown);

	public delegate void FacebookDelegate<T>(T result) where T : IResult;

	public static class FB
	{
		public static bool IsInitialized { get; private set; }

		/// <summary>Always false: nobody can log in to Facebook here.</summary>
		public static bool IsLoggedIn { get { return AccessToken.CurrentAccessToken != null; } }

		public static string AppId { get; private set; }

		public static void Init(string appId, bool cookie, bool logging, bool status, bool xfbml, bool frictionlessRequests, string authResponse, string javascriptSDKLocale, HideUnityDelegate onHideUnity, InitDelegate onInitComplete)
		{
			AppId = appId;
			IsInitialized = true;
			if (onInitComplete != null) onInitComplete();
		}

		public static void LogInWithReadPermissions(IEnumerable<string> permissions, FacebookDelegate<ILoginResult> callback)
		{
			if (callback != null) callback(new LoginResult());
		}

		public static void LogOut()
		{
			AccessToken.CurrentAccessToken = null;
		}

		public static void ShareLink(Uri contentURL, string contentTitle, string contentDescription, Uri photoURL, FacebookDelegate<IShareResult> callback)
		{
			if (callback != null) callback(new ShareResult());
		}

		/// <summary>An app event needs an initialised SDK; with no Facebook to send it to, it goes no further.</summary>
		public static void LogAppEvent(string logEvent, float? valueToSum, Dictionary<string, object> parameters)
		{
			if (!IsInitialized) throw new InvalidOperationException("Facebook SDK is not initialised");
		}

		public static void LogPurchase(float logPurchase, string currency, Dictionary<string, object> parameters)
		{
			if (!IsInitialized) throw new InvalidOperationException("Facebook SDK is not initialised");
		}
	}

	/// <summary>The token of the logged-in user; null while nobody is logged in.</summary>
	public class AccessToken
	{
		public static AccessToken CurrentAccessToken { get; internal set; }

		public string TokenString { get; private set; }
		public string UserId { get; private set; }
	}

	public interface IResult
	{
		string Error { get; }
		string RawResult { get; }
		bool Cancelled { get; }
	}

	public interface ILoginResult : IResult
	{
	}

	public interface IShareResult : IResult
	{
	}

	/// <summary>A cancelled answer: the dialog that would have asked the user can't be shown here.</summary>
	internal class CancelledResult : IResult
	{
		public string Error { get { return null; } }
		public string RawResult { get { return "{\"cancelled\":true}"; } }
		public bool Cancelled { get { return true; } }
	}

	internal class LoginResult : CancelledResult, ILoginResult
	{
	}

	internal class ShareResult : CancelledResult, IShareResult
	{
	}
}
