/*
 * Keeps one login slot per authentication platform and drives each platform's own sign-in flow to
 * a shared completion point. The flows are the Facebook SDK, a native Android call for Google, web
 * views for Steam and BELVORA, player prefs for guest and the temporary username/password login,
 * and an SDK callback object for DHUnion. Login checks the busy flag and any cached slot, then
 * LoginToAccountType starts the platform's Init method. Flows that succeed write the token into
 * the slot through SetLoginData, and then OnLoginSuccessful or OnLoginFailed clear LoginInProcess
 * and hand the slot to the one stored completion callback. The slot array is sized from the
 * AuthPlatform enum and is filled by ReadConfigData in the constructor, with platform value n
 * stored at index n-1.
 */
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Core.Logging;
using Game.Entity;
using Game.UIControllers.Login;
using Lib.Engine.UIManagement;
using Lib.Engine.Utils;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;
using Facebook.Unity;
using com.belvora.net.proto;
using System;

//Main class for managing account state
namespace Game.Accounts{
	/// <summary>
	/// Used as a singleton; the nested SDK callback reaches back into the instance through
	/// Singleton&lt;UserAccountManager&gt;.Inst.
	/// </summary>
	public class UserAccountManager : Singleton<UserAccountManager>{
		/// <summary>
		/// Lifecycle of the DHUnion SDK: None, then Initializing after init, then Ready once init
		/// succeeds, then LoggingIn while login is pending, then LoggedIn; ShuttingDown marks a
		/// logout the game itself started.
		/// </summary>
		public enum DHUnionSDKState
		{
			None,
			Initializing,
			Ready,
			LoggingIn,
			LoggedIn,
			ShuttingDown
		}

		//token types
		private const string AUTH_TYPE_DHUNION = "dhid";
		private const string AUTH_TYPE_DHUNION_SESSION = "dhsession";
		private const string ID_TOKEN = "id_token";
		private const string AUTH_CODE = "auth_code";
		private const string ACCESS_TOKEN = "access_token";

		public const int GOOGLE_LOGIN_REFRESH_INTERVAL = 3000000;

		//guest token player prefs
		public const string PLAYER_PREF_GUEST_TOKEN = "GuestToken";
		//guest token auth type
		private const string AUTH_TYPE_GUEST_ID = "guestid";
		//guest token length
		private const int GUEST_TOKEN_LENGTH = 40;

		//mock token auth type
		public const string AUTH_TYPE_MOCK_ID = "mockid";

		private const string AUTH_TYPE_USERNAME_PASSWORD_TEMP = "login";
		public const string PLAYER_PREF_USERNAME_PASSWORD_TEMP = "temp_username_password";

		//DHUnion Config
		private UserAccountManager.DHUnionSDKState mDHUnionSdkState;
		/// <summary>
		/// One-shot purchase result handler; StartDHUPayment sets it and purchaseHandler invokes
		/// it, so a payment must be started before the SDK reports a pay result.
		/// </summary>
		private Call<bool> mPurchaseStatusCallback;
		/// <summary>
		/// Filled from the "account" field of the SDK's login result JSON; it stays empty when that
		/// field is absent.
		/// </summary>
		public string DH_ID = string.Empty;
		/// <summary>
		/// One shared callback instance is passed to every SDK call (init, login, logout, pay,
		/// exit), so every result arrives in its onDHSDKResult dispatcher.
		/// </summary>
		private static DHUnionSdkCallback sUnionSdkCallback = new DHUnionSdkCallback();

		//Facebook Config
		AuthPlatform mFacebookNetwork = AuthPlatform.FACEBOOK;

		//Google Config
		string mGoogleTokenType = ID_TOKEN;
		/// <summary>
		/// In milliseconds, from GetUTCTimeMilli, unlike LoginData.lastLoginTime, which is in
		/// seconds.
		/// </summary>
		long mLastLoginTimeGoogle;
		/// <summary>
		/// Set when the native Google call throws; the assertion at the top of GoogleInit checks it
		/// on later attempts.
		/// </summary>
		bool mGoogleLoginDisabled;

		//KXLive Config
		bool mKXLWaitingOnWebView;

		//Steam config
		bool mSteamWaitingOnWebView;

		//Logger Variable
		private static readonly Lib.Core.Logging.Logger log = Log.GetLoggerForClass(typeof(UserAccountManager));

		//login data per network and callbacks
		private LoginData[] mLoginData;
		/// <summary>
		/// Holds at most one pending completion handler; OnLoginComplete clears it before invoking
		/// it, so each login reports to it once.
		/// </summary>
		private LoginResultCallback mLoginCompleteCallback;
		private LoginResultCallback mLoginChangedCallbacks;

		//Social Network strings

		//Facebook
		const string SOCIAL_NETWORK_LABEL_FACEBOOK = "FACEBOOK";

		//Google
		const string SOCIAL_NETWORK_LABEL_GOOGLE = "GOOGLE";

		// STEAM
		const string SOCIAL_NETWORK_LABEL_STEAM = "STEAM";

		//Guest
		const string SOCIAL_NETWORK_LABEL_GUEST = "GUEST";

		//GameCenter
		const string SOCIAL_NETWORK_LABEL_GAMECENTER = "GAMECENTER";

		//KXLive
		const string SOCIAL_NETWORK_LABEL_BELVORA = "BELVORA";

		//None
		const string SOCIAL_NETWORK_LABEL_NONE = "NONE";

		//Mock
		const string SOCIAL_NETWORK_LABEL_MOCK = "MOCK";

		//Username Password strings
		const string SOCIAL_NETWORK_LABEL_LOGIN = "LOGIN";
		//DHUnion

		const string SOCIAL_NETWORK_LABEL_DHU = "DHUNION";

		/// <summary>
		/// Short platform codes that FrameworkStringToAuthPlatform maps back to AuthPlatform
		/// values.
		/// </summary>
		const string FRAMEWORK_NETWORK_FACEBOOK = "fbid";
		const string FRAMEWORK_NETWORK_GOOGLE = "gpid";
		const string FRAMEWORK_NETWORK_STEAM = "stid";
		const string FRAMEWORK_NETWORK_GAMECENTER = "gcid";
		const string FRAMEWORK_NETWORK_BELVORA = "kxid";

		private const string AUTH_TYPE_SIGNED_REQUEST = "signed_request";
		private const string AUTH_TYPE_ACCESS_TOKEN = "access_token";
		private const string AUTH_TYPE_STEAM_REQUEST = "steam_request";


		//Webview Cancel
		const string CANCEL_TOKEN = "CANCEL";

		//login state data
		private const long LOGIN_TIMEOUT = 30 * 60;	//seconds

		/// <summary>
		/// A cached Google login is reused for 300 seconds, much less than the 1800 seconds
		/// LOGIN_TIMEOUT allows other platforms.
		/// </summary>
		private const long GOOGLE_LOGIN_TIMEOUT = 5 * 60;	//seconds

		/// <summary>
		/// Sizes the slot array to the number of AuthPlatform names before ReadConfigData fills it,
		/// so slot i holds the platform whose numeric value is i+1.
		/// </summary>
		public UserAccountManager()
		{
			log.Info("UserAccountManager Constructor");
			//initialize the login data arrays and read in the config data

			mLoginData = new LoginData[Enum.GetNames(typeof(AuthPlatform)).Length];

			ReadConfigData();
		}

		public DHUnionSDKState DHUnionState
		{
			get { return mDHUnionSdkState; }
		}

		/// <summary>
		/// Returns true when the exit dialog is handed to the SDK; the game only quits later, if
		/// the SDK's exit result is RET_OK, and for one channel name false is returned and nothing
		/// is shown.
		/// </summary>
		public bool DHUnionGameQuitDialog()
		{
			if (Game.Inst.AndroidBridge.GetChineseChannelName() != "raltafen")
			{
				DHSDKHelper.exit(sUnionSdkCallback);
				return true;
			}
			return false;
		}

		public bool TorvaRioGameQuitDialog()
		{
			return DHUnionGameQuitDialog();
		}

		/// <summary>
		/// Either starts login directly when the SDK is Ready or starts init when it is None;
		/// InitHandler then moves on to login by itself. In any other state no SDK call is made
		/// here.
		/// </summary>
		protected void DHUnionInit()
		{
			log.Trace("DHUnionInit state: ", mDHUnionSdkState);
			if (mDHUnionSdkState == DHUnionSDKState.Ready)
			{
				SetDHUnionSdkState(DHUnionSDKState.LoggingIn);
				log.Info("Calling DHSDKHelper.login");
				DHSDKHelper.login(sUnionSdkCallback);
			}
			else if (mDHUnionSdkState == DHUnionSDKState.None)
			{
				SetDHUnionSdkState(DHUnionSDKState.Initializing);
				DHSDKHelper.init(sUnionSdkCallback);
			} else if (mDHUnionSdkState == DHUnionSDKState.ShuttingDown)
			{
				//a logout is still in progress, nothing to do here
			}
		}

		/// <summary>
		/// Marks the state ShuttingDown before calling logout, so LogoutHandler can tell this
		/// logout apart from one raised outside the game.
		/// </summary>
		protected void DHUnionLogout()
		{
			log.Trace("DHUnionLogout");
			if (mDHUnionSdkState != DHUnionSDKState.None)
			{
				SetDHUnionSdkState(DHUnionSDKState.ShuttingDown);
				DHSDKHelper.logout(sUnionSdkCallback);
			}
		}

		public void SetDHUnionSdkState(DHUnionSDKState state)
		{
			log.Trace("SetDHUnionSdkState: ", mDHUnionSdkState, " -> ", state);
			mDHUnionSdkState = state;
		}

		/// <summary>
		/// Stores the result handler before calling pay, because the SDK answers through the shared
		/// callback, which calls purchaseHandler.
		/// </summary>
		public void StartDHUPayment(string topupid, string sku, int dhid, string developerPayload, float price, int areaid, Call<bool> purchaseCallback)
		{
			mPurchaseStatusCallback = purchaseCallback;
			// The float price is cast to int, which drops the fraction: 4.99 becomes 4. Quantity
			// is always 1.
			DHSDKHelper.DHSDKPayInfo payInfo = new DHSDKHelper.DHSDKPayInfo()
			{
				Uid = dhid.ToString(),
				ProId = sku,
				ProNum = 1,
				Price = (int)price,
				Memo = developerPayload,
				AreaId = areaid,
				RoleLevel = 4, //hardcoded
			};
			DHSDKHelper.pay(payInfo, sUnionSdkCallback);
		}

		/// <summary>
		/// Expects mPurchaseStatusCallback to have been set by StartDHUPayment.
		/// </summary>
		public void purchaseHandler(bool result)
		{
			mPurchaseStatusCallback.Process(result);
		}

		/// <summary>
		/// Chooses between three paths: initialise the SDK and continue in OnFacebookInitialised,
		/// start the login dialog, or accept an existing session straight away.
		/// </summary>
		public void FacebookInit()
		{
			log.Info("Facebook init: LoggedIn:", FB.IsLoggedIn, ", AppID: ", Config.Inst.FB_APPID);

			//--------------------------------------------------\\
			//make sure FB has been initialised to use IsLoggedIn
			if ( !FB.IsInitialized )
			{
				InitDelegate onFacebookInitialised = new InitDelegate( OnFacebookInitialised );
				FB.Init(Config.Inst.FB_APPID, true, true, true, false, true, null, "en_US", null, onFacebookInitialised);
			}
			//---------------------------------------------------------------------------------------//
			//if FB is initialised, but not logged in (normal occurrence case: HANDLE LOGIN REQUEST) \\
			else if ( !FB.IsLoggedIn )
			{
				OnFacebookInitialised();
			}
			//------------------------------------------------------------------------//
			//FB is initialised and already logged in (ACCEPT LOGIN REQUEST) \\
			else
			{
				OnFacebookLogin();
			}
		}

		private void FacebookLogout()
		{
			if(FB.IsLoggedIn)
			{
				FB.LogOut();
			}
			else
			{
				log.Warn("ERROR.UserAccountManager.FacebookLogout. Failed to logout to facebook as user is already logged out");
			}
		}

		/// <summary>
		/// Runs as the FB.Init callback or directly; an existing session skips the permission
		/// dialog.
		/// </summary>
		private void OnFacebookInitialised()
		{
			log.Info("Facebook init complete - logged in ", FB.IsLoggedIn);
			if ( FB.IsLoggedIn )
			{
				log.Info("Facebook is already logged in user: ", AccessToken.CurrentAccessToken.UserId);
				OnFacebookLogin();
			}
			else
			{
				log.Info("calling FB.Login with app id " , FB.AppId , " config app id " , Config.Inst.FB_APPID);
				var perms = new List<string>() { "email", "user_friends" };   // request permissions from Facebook
				FB.LogInWithReadPermissions(perms, FacebookLoginCallback );
			}
		}

		/// <summary>
		/// Only a non-empty error string counts as failure here; a cancelled dialog is caught in
		/// OnFacebookLogin, because no access token is present then.
		/// </summary>
		private void FacebookLoginCallback(ILoginResult result)
		{
			if ( !String.IsNullOrEmpty( result.Error ) )
			{
				log.Remote("Error.PlatformLogin_Facebook.FacebookLoginCallback", result.Error);
				OnLoginFailed(mFacebookNetwork);
			}
			else
			{
				OnFacebookLogin();
			}
		}

		private void OnFacebookLogin()
		{
			log.Info("Facebook login complete - logged in ", FB.IsLoggedIn , " Access Token: " , AccessToken.CurrentAccessToken);
			// Both the logged-in flag and a current token are needed, since the token string is
			// what gets stored as the slot's auth data.
			if( FB.IsLoggedIn && AccessToken.CurrentAccessToken != null )
			{
				log.Info("Facebook logged in user: ", AccessToken.CurrentAccessToken.UserId);
				SetLoginData(mFacebookNetwork, ACCESS_TOKEN, AccessToken.CurrentAccessToken.TokenString);
				OnLoginSuccessful(mFacebookNetwork);
			}
			else
			{
				log.Error("User not logged into Facebook. Possibly cancelled by user");
				OnLoginFailed(mFacebookNetwork);
			}
		}

		//this is called by the javascript that is loaded as a uniwebview
		public void OnFacebookWebLogin(string token)
		{
			log.Info("Facebook login complete - logged in");
			// The web page reports cancellation with the lowercase word "cancel"; any other value
			// is taken to be the access token.
			if(token != "cancel")
			{
				SetLoginData(mFacebookNetwork, ACCESS_TOKEN, token);
				OnLoginSuccessful(mFacebookNetwork);
			}
			else
			{
				log.Warn("User not logged into Facebook. Cancelled by user");
				OnLoginFailed(mFacebookNetwork);
			}
		}

		/// <summary>
		/// Milliseconds since the last successful Google login, measured on mLastLoginTimeGoogle.
		/// </summary>
		public long TimeSinceLastLogin_Google
		{
			get
			{
				return OSTime.GetUTCTimeMilli() - mLastLoginTimeGoogle;
			}
		}

		private void GoogleLogout()
		{
			try
			{
				AndroidJavaClass unityClass = new AndroidJavaClass("com.belvora.android.vegaconflict.VCAndroidStaticInterface");
				unityClass.CallStatic("UnityLogoutRequest");
			}
			catch (Exception e)
			{
				log.Remote("CRITICAL.UserAccountManager.GoogleLogout", "Failed to call native code: ", e);
			}
		}

		/// <summary>
		/// The token type requested here is remembered in mGoogleTokenType so that OnGoogleLogin
		/// stores the returned token under that same auth type.
		/// </summary>
		private void GoogleInit(string tokenType = ACCESS_TOKEN)
		{
			Lib.Core.Utils.DebugUtils.Assert(mGoogleLoginDisabled == false, "Request to login via google but google login is currently unsupported");
			log.Info("Requesting google auth with tokenType: ", tokenType);
			mGoogleTokenType = tokenType;
			try
			{
				log.Info("Attempting to call static method to launch google auth, google client id: ", Config.Inst.GOOGLE_CLIENT_ID);
				// The native login request is scheduled on the Android UI thread; its answer comes
				// back later through OnGoogleLogin.
				Game.Inst.AndroidBridge.RunOnAndroidUIThread(() =>
				{
					log.Info("Calling Google Auth on Android UI Thread");
					AndroidJavaClass unityClass = new AndroidJavaClass("com.belvora.android.vegaconflict.VCAndroidStaticInterface");
					unityClass.CallStatic("UnityLoginRequest", Config.Inst.GOOGLE_CLIENT_ID, tokenType);
				});
			}
			catch (Exception e)
			{
				// A failed native call marks Google as unusable and fails the current login at
				// once, so the caller is not left waiting.
				mGoogleLoginDisabled = true;
				log.Remote("Critical.Error.PlatformLogin_GooglePlay: Failed to Call Native Code", e);
				OnLoginFailed(AuthPlatform.GOOGLE);
			}
		}

		//this also works as a refresh token request function
		private void RequestGoogleRefreshToken()
		{
			log.Info("Requesting Refresh Token for Google Login");
			// Asks for an auth code rather than an access token; the result is stored with the
			// auth_code auth type.
			GoogleInit(AUTH_CODE);
		}
		
		/// <summary>
		/// The native side answers with "unsupported", "cancel" or the token itself.
		/// </summary>
		public void OnGoogleLogin(string token)
		{
			log.Info("Google login completed - tokenType: ", mGoogleTokenType);
			if(token == "unsupported")
			{
				log.Info("Google+ not supported");
				// Disabling the slot is lasting: SetLoginData never overwrites a Disabled slot, so
				// later Google logins fail in ShouldProceedWithLogin.
				DisableNetwork(AuthPlatform.GOOGLE);
				OnLoginFailed(AuthPlatform.GOOGLE);
			}
			else if(token == "cancel")
			{
				log.Info("Got cancel from google auth");
				OnLoginFailed(AuthPlatform.GOOGLE);
			}
			else
			{
				log.Info("Firing on user login finished for google auth");
				// Both timestamps are set: this one in milliseconds for TimeSinceLastLogin_Google,
				// and the slot's lastLoginTime in seconds inside SetLoginData.
				mLastLoginTimeGoogle = OSTime.GetUTCTimeMilli();
				log.Info("Set Google Last Login Time: " , mLastLoginTimeGoogle);
				SetLoginData(AuthPlatform.GOOGLE, mGoogleTokenType, token);
				OnLoginSuccessful(AuthPlatform.GOOGLE);
			}
		}
		
		/// <summary>
		/// Marking the slot LoggedOut makes ShouldProceedWithLogin run the full native flow again
		/// instead of reusing a cached token.
		/// </summary>
		public void SetGoogleLoginToForced()
		{
			SetLoginState(AuthPlatform.GOOGLE, LoginState.LoggedOut);
		}
		
		//====GUEST LOGIN INFO====// 
		public void GuestInit()
		{
			//create the token as empty string...will be either replaced by player prefs or created by engine
			string token = string.Empty;

			//check if a player pref exists for the guest token
			if (PlayerPrefs.HasKey(PLAYER_PREF_GUEST_TOKEN))
			{
				//token exists, get it and assign it
				token = PlayerPrefs.GetString(PLAYER_PREF_GUEST_TOKEN,string.Empty);
			}
			else
			{
				//log it
				log.Warn("No guest token found. Creating new guest account");
			}

			//call complete with whatever we have (could be new empty account or existing info)
			CompleteGuestInit(token);
		}

		/// <summary>
		/// With no saved token the slot's auth data is the empty string, and the login is still
		/// reported as successful.
		/// </summary>
		private void CompleteGuestInit(string token)
		{
			log.Info("CompleteGuestInit");
			SetLoginData(AuthPlatform.GUEST,AUTH_TYPE_GUEST_ID,token);
			OnLoginSuccessful(AuthPlatform.GUEST);
		}

		/// <summary>
		/// Writes the token and saves at once, so the token is on disk even if the app stops soon
		/// after.
		/// </summary>
		public void SaveGuestToken(string token)
		{
			log.Info("Saving Guest Token");
			PlayerPrefs.SetString(PLAYER_PREF_GUEST_TOKEN, token);
			PlayerPrefs.Save();
		}

		public void ClearGuestToken()
		{
			log.Info("Clearing Guest Token");
			PlayerPrefs.DeleteKey(PLAYER_PREF_GUEST_TOKEN);
			PlayerPrefs.Save();
		}

		/// <summary>
		/// Same effect as SetGoogleLoginToForced, but for the guest slot.
		/// </summary>
		public void ForceFullLoginOnNextAttempt_GUEST()
		{
			SetLoginState(AuthPlatform.GUEST, LoginState.LoggedOut);
		}

		//--- KXL SPECIFIC METHODS ---///
		public void BELVORAInit()
		{
			log.Info("BELVORAInit");
			//Until we are given a token we consider the webview is active.
			mKXLWaitingOnWebView = true;
			// The load callback reads the page title for a result, and the close callback handles
			// a user who dismisses the view.
			WebView.Inst.Load(Config.Inst.KXL_LOGIN_PAGE_URL, Call.Make(OnKxlWebViewLoaded), Call.Make(OnKXLWebViewClosed));
		}

		void OnKxlWebViewLoaded()
		{
			// The page title carries the login outcome, and OnKxlJSEvaluated reads it.
			WebView.Inst.PageTitle(Call<string>.Make(OnKxlJSEvaluated));
		}

		/// <summary>
		/// Only three outcomes act: the cancel marker or the closed marker fails the login, a
		/// hex-only title completes it, and any other title is ignored while the view stays open.
		/// </summary>
		void OnKxlJSEvaluated(string result)
		{
			log.Info("Result from JS Injection received");
			// The uppercase CANCEL_TOKEN is compared here, whereas OnKXLWebLogin compares the
			// lowercase "cancel".
			if (result == CANCEL_TOKEN || result == UniWebView.WEBVIEW_CLOSED)
			{
				log.Info("CANCEL token found on UniWebView. KXL Login cancelled by user");
				mKXLWaitingOnWebView = false;
				WebView.Inst.Disable();
				OnLoginFailed(AuthPlatform.BELVORA);
			}
			else
			{
				if (IsKXLToken(result))
				{
					log.Info("TOKEN FOUND");
					mKXLWaitingOnWebView = false;
					WebView.Inst.Disable();
					SetLoginData(AuthPlatform.BELVORA, AUTH_TYPE_ACCESS_TOKEN, result);
					OnLoginSuccessful(AuthPlatform.BELVORA);
				}
			}
		}

		/// <summary>
		/// The flag stops a close that comes after a token was already accepted from reporting a
		/// second completion.
		/// </summary>
		void OnKXLWebViewClosed()
		{
			if (mKXLWaitingOnWebView)
			{
				OnKxlJSEvaluated(UniWebView.WEBVIEW_CLOSED);
			}
		}

		bool IsKXLToken(string result)
		{
			// The whole string must be hex digits: "3fA9" matches, while "3fA9-x" and the empty
			// string do not.
			return Regex.IsMatch(result, @"\A\b[0-9a-fA-F]+\b\Z");
		}

		private void BELVORALogout()
		{
			log.Info("BELVORALogout");
			// Clearing the cookies removes the web session, so the next BELVORAInit shows the
			// login page again.
			WebView.Inst.CleanCookies();
			WebView.Inst.Disable();
			log.Info("BELVORA Logout Complete");
		}

		//this is called by the javascript that is loaded as a uniwebview
		public void OnKXLWebLogin(string token)
		{
			log.Info("KXL login complete - logged in");
			if (token != "cancel")
			{
				SetLoginData(AuthPlatform.BELVORA, AUTH_TYPE_ACCESS_TOKEN, token);
				OnLoginSuccessful(AuthPlatform.BELVORA);
			}
			else
			{
				log.Error("User not logged into KXL. Cancelled by user");
				OnLoginFailed(AuthPlatform.BELVORA);
			}
		}

		//the web login page answers through the same flow as the KXL one
		public void OnSELVAVOWebLogin(string token)
		{
			// Delegates to the KXL handler, so results are stored in the BELVORA slot with the
			// access_token auth type.
			OnKXLWebLogin(token);
		}

		//====MOCK ID INFO====// 
		public static string GetMockIdPrefString()
		{
			return "pref_mock_id";
		}

		/// <summary>
		/// The stored ID defaults to 1000 when no pref exists, and a "mockid" command-line option
		/// replaces it whenever that option is given.
		/// </summary>
		public void MockInit()
		{
			//get the existing ID from player prefs
			String cachedId = PlayerPrefs.GetInt(GetMockIdPrefString(), int.Parse("1000")).ToString();

			//the command line option overrides the stored ID
			cachedId = Singleton<CommandLineArgs>.Inst.GetOption(UserAccountManager.AUTH_TYPE_MOCK_ID, cachedId);

			//set the loginData to the new account, mockid and also the token
			SetLoginData(AuthPlatform.MOCK, AUTH_TYPE_MOCK_ID, cachedId);
			OnLoginSuccessful(AuthPlatform.MOCK);
		}

		public void NoAuthInit()
		{
			// NONE logs in with an empty auth type and the configured user ID as its auth data.
			SetLoginData(AuthPlatform.NONE, string.Empty, Config.Inst.USER_ID);
			OnLoginSuccessful(AuthPlatform.NONE);
		}

		//--- Steam Init ---///
		public void SteamResponseReceived(string result)
		{
			// Branch order matters: a result containing "success:" anywhere is accepted before the
			// failure words are checked. A null or empty result only shows an error with a quit
			// button and leaves the view waiting.
			if (string.IsNullOrEmpty(result))
			{
				if (UserFacingErrorMessage.Inst.ShowMessage("accountlogin_error_steam", true))
				{
					UserFacingErrorMessage.Inst.ShowButton("pre_accept", new EventDelegate(Game.Inst.GameQuit));
				}
			}
			else if( result.Contains("success:") )
			{
				log.Info("Steam signed request received");
				mSteamWaitingOnWebView = false;
				WebView.Inst.Disable();
				// The whole response string, prefix included, is stored as the signed request.
				SetLoginData(AuthPlatform.STEAM,AUTH_TYPE_SIGNED_REQUEST, result);
				OnLoginSuccessful(AuthPlatform.STEAM);
			}
			else if( result.ToLower() == "false" || result.ToLower() == "cancel" || result == UniWebView.WEBVIEW_CLOSED )
			{
				// "false" and "cancel" are matched without regard to case, and the web-view closed
				// marker ends the login the same way.
				log.Info("Got explicit invalid/closed string, closing");
				mSteamWaitingOnWebView = false;
				WebView.Inst.Disable();
				OnLoginFailed(AuthPlatform.STEAM);
			}
			else if( result.ToLower()=="error")
			{
				// The error branch only shows a dialog; the login fails when its button, or the
				// back button, runs FailLogin.
				mSteamWaitingOnWebView = false;
				WebView.Inst.Disable();
				if( UserFacingErrorMessage.Inst.ShowMessage("accountlogin_error_steam", false) )
				{
					UserFacingErrorMessage.Inst.ShowButton("pre_accept", new EventDelegate(FailLogin));
					UserFacingErrorMessage.Inst.BackButtonToTriggerDialogButtonCallback = true;
				}
			}
		}

		/// <summary>
		/// Removes the error message before reporting failure, so the dialog does not stay on
		/// screen over the login result.
		/// </summary>
		private void FailLogin()
		{
			UserFacingErrorMessage.Inst.RemoveMessage();
			OnLoginFailed(AuthPlatform.STEAM);
		}

		public void SteamInit()
		{
			log.Info("Steam init");

			// With no Steam login URL configured, the login fails at once and no web view opens.
			if (!string.IsNullOrEmpty(Config.Inst.STEAM_LOGIN_URL))
			{
				//Until we are given a token we consider the webview is active.
				mSteamWaitingOnWebView = true;
				WebView.Inst.Load(Config.Inst.STEAM_LOGIN_URL, Call.Make(OnSteamWebViewLoaded), Call.Make(OnSteamWebViewClosed));
			}
			else
			{
				OnLoginFailed(AuthPlatform.STEAM);
			}
		}

		void OnSteamWebViewLoaded()
		{
			// The Steam page title is passed straight to SteamResponseReceived.
			WebView.Inst.PageTitle(Call<string>.Make(SteamResponseReceived));
		}

		void OnSteamWebViewClosed()
		{
			// A close after a result was handled sends nothing, because each handled branch clears
			// the flag first.
			if (mSteamWaitingOnWebView)
			{
				SteamResponseReceived(UniWebView.WEBVIEW_CLOSED);
			}
		}

		private void SteamLogout()
		{
			log.Info("Steam logout");
			WebView.Inst.CleanCookies();
			WebView.Inst.Disable();
			log.Info("Steam logout complete");
		}

		string GetTempUsernamePasswordFromPrefs()
		{
			// Returns null when no pref exists, which TempUsernamePasswordInit treats the same as
			// an empty string.
			return PlayerPrefs.GetString(PLAYER_PREF_USERNAME_PASSWORD_TEMP, null);
		}

		string TempUsernamePasswordConstruct(string username, string password)
		{
			// Plain concatenation with no separator: "ab" and "cd" give "abcd".
			return username + password;
		}
		//--- TEMP Username/Password system login ---///
		public void TempUsernamePasswordInit()
		{
			string authData = GetTempUsernamePasswordFromPrefs();
			
			if(string.IsNullOrEmpty(authData))
			{
				TriggerInputDialogForUsernamePassword();
			}
			else
			{
				// A saved string skips the dialog and logs in with it directly.
				TempUsernamePasswordComplete(authData);
			}
		}
		
		private void TempUsernamePasswordComplete(string authData)
		{
			log.Info("TempUsernamePasswordComplete");
			SetLoginData(AuthPlatform.LOGIN, AUTH_TYPE_USERNAME_PASSWORD_TEMP, authData);
			OnLoginSuccessful(AuthPlatform.LOGIN);
			// The pref is written after OnLoginSuccessful, so the completion callback runs before
			// the string is saved.
			PlayerPrefs.SetString(PLAYER_PREF_USERNAME_PASSWORD_TEMP, authData);
			PlayerPrefs.Save();
		}
		
		public void TempUsernamePasswordLogout()
		{
			log.Info("TempUsernamePasswordLogout");
			PlayerPrefs.DeleteKey(PLAYER_PREF_USERNAME_PASSWORD_TEMP);
			PlayerPrefs.Save();
		}
		

		private void TriggerInputDialogForUsernamePassword()
		{
			log.Info("TriggerInputDialogForUsernamePassword");
			// The loading screen is hidden so the dialog can be seen, and the input callback shows
			// it again.
			Singleton<RootView>.Inst.LoadingScreen.Disable();
			
			// CALLBACK FOR THE INPUT HANDLING
			Call<UsernamePasswordResult> inputCallback = Call<UsernamePasswordResult>.Make((UsernamePasswordResult r)=>
			                                                                               {
				log.Info("TriggerInputDialogForGuestID.Result username:", r.username, " result:", r.result);
				// Both entries reach the dialog's completion callback as one
				// UsernamePasswordResult, and their concatenation becomes the login string.
				Singleton<RootView>.Inst.LoadingScreen.Enable(RootView.ViewType.Loading);
				string constructedAuthString = TempUsernamePasswordConstruct(r.username,r.password);
				TempUsernamePasswordComplete(constructedAuthString);
			});
			
			//init data is what our new dialog looks like. this data is passed in the call to open it
			LoginUsernamePasswordDialogInitData initData = new LoginUsernamePasswordDialogInitData{
				//username
				UsernameMinChars = 1,
				UsernameMaxChars = 999, //vanilla
				//password
				PasswordMinChars = 1,
				PasswordMaxChars = 999, //vanilla
				//username
				UsernameDefault = string.Empty,
				//ok is complete
				CompleteCallback = inputCallback,
			};
			
			//make the call to open the dialog
			UIManager.Inst.QueueDialog(initData);
		}
		//====HELPER METHODS AND SO ON====//
		public static string AuthPlatformToLocalisedKey(AuthPlatform network)
		{
			// Wraps the enum name, so FACEBOOK gives "[/s.FACEBOOK]".
			return "[/s."+network.ToString()+"]";
		}
		
		//helpers
		public static string GetHumanReadableAuthPlatform(AuthPlatform network)
		{
			//Facebook
			if(network == AuthPlatform.FACEBOOK)
			{
				return SOCIAL_NETWORK_LABEL_FACEBOOK;
			}
			//Google
			else if(network == AuthPlatform.GOOGLE)
			{
				return SOCIAL_NETWORK_LABEL_GOOGLE;
			}
			//Steam
			else if(network == AuthPlatform.STEAM)
			{
				return SOCIAL_NETWORK_LABEL_STEAM;
			}
			//Guest
			else if(network == AuthPlatform.GUEST)
			{
				return SOCIAL_NETWORK_LABEL_GUEST;
			}
			//GameCenter 
			else if(network ==AuthPlatform.GAMECENTER)
			{
				return SOCIAL_NETWORK_LABEL_GAMECENTER;
			}
			//KXL
			else if (network == AuthPlatform.BELVORA)
			{
				return SOCIAL_NETWORK_LABEL_BELVORA;
			}
			//None 
			else if(network ==AuthPlatform.NONE)
			{
				return SOCIAL_NETWORK_LABEL_NONE;
			}
			//Mock 
			else if(network ==AuthPlatform.MOCK)
			{
				return SOCIAL_NETWORK_LABEL_MOCK;
			}
			else if(network == AuthPlatform.LOGIN)
			{
				return SOCIAL_NETWORK_LABEL_LOGIN;
			}
			else if(network == AuthPlatform.DHUNION)
			{
				return SOCIAL_NETWORK_LABEL_DHU;
			}
			
			// Any platform without a label is reported remotely and given an empty string, not an
			// exception.
			log.Remote("Critical.Error.UserAccountManager.GetHumanReadableAuthPlatform." + network, network, " has not been setup with a human readable name");
			return string.Empty;
		}
		
		/// <summary>
		/// Maps eight labels back; any other string, including the LOGIN and DHUNION labels, falls
		/// through to MOCK.
		/// </summary>
		public static AuthPlatform ReadableStringToAuthPlatform(string name)
		{
			//Facebook
			if(name == SOCIAL_NETWORK_LABEL_FACEBOOK)
			{
				return AuthPlatform.FACEBOOK;
			}
			//Google
			else if(name == SOCIAL_NETWORK_LABEL_GOOGLE)
			{
				return AuthPlatform.GOOGLE;
			}
			//Steam
			else if(name == SOCIAL_NETWORK_LABEL_STEAM)
			{
				return AuthPlatform.STEAM;
			}
			//Guest
			else if(name == SOCIAL_NETWORK_LABEL_GUEST)
			{
				return AuthPlatform.GUEST;
			}
			//GameCenter 
			else if(name == SOCIAL_NETWORK_LABEL_GAMECENTER)
			{
				return AuthPlatform.GAMECENTER;
			}
			//KXL 
			else if (name == SOCIAL_NETWORK_LABEL_BELVORA)
			{
				return AuthPlatform.BELVORA;
			}
			//None 
			else if(name == SOCIAL_NETWORK_LABEL_NONE)
			{
				return AuthPlatform.NONE;
			}
			//Mock
			else if(name == SOCIAL_NETWORK_LABEL_MOCK)
			{
				return AuthPlatform.MOCK;
			}
			// Mock is the default
			return AuthPlatform.MOCK;
		}

		/// <summary>
		/// Maps five short codes; every other string, null included, gives MOCK.
		/// </summary>
		public static AuthPlatform FrameworkStringToAuthPlatform(string name)
		{
			//Facebook
			if (name == FRAMEWORK_NETWORK_FACEBOOK)
			{
				return AuthPlatform.FACEBOOK;
			}
			//Google
			else if (name == FRAMEWORK_NETWORK_GOOGLE)
			{
				return AuthPlatform.GOOGLE;
			}
			//Steam
			else if (name == FRAMEWORK_NETWORK_STEAM)
			{
				return AuthPlatform.STEAM;
			}
			// Apple
			else if (name == FRAMEWORK_NETWORK_GAMECENTER)
			{
				return AuthPlatform.GAMECENTER;
			}
			// Belvora
			else if( name == FRAMEWORK_NETWORK_BELVORA)
			{
				return AuthPlatform.BELVORA;
			}
			// Mock is the default
			return AuthPlatform.MOCK;
		}

		/// <summary>
		/// Set by Login only after ShouldProceedWithLogin decides a real flow is needed, and
		/// cleared by OnLoginComplete.
		/// </summary>
		public bool LoginInProcess{ get; set; }

		public LoginData GetLoginData(AuthPlatform n)
		{ 
			// LoginData is a struct, so the caller gets a copy; changes to it must be stored back
			// through SetLoginData.
			LoginData result = mLoginData[(int)n - 1];
			// Repairs a slot whose platform field does not match its index, such as a default
			// struct, and writes the repaired copy back.
			if (result.socialNetwork != n)
			{
				result.socialNetwork = n;
				mLoginData[(int)n - 1] = result;
			}
			return result;
		}

		public void SubscribeToLoginChangedEvents(LoginResultCallback callback)
		{
			// A multicast delegate: subscribers are combined, and each is removed by passing the
			// same delegate to UnsubscribeToLoginChangedEvents.
			mLoginChangedCallbacks += callback;
		}

		public void UnsubscribeToLoginChangedEvents(LoginResultCallback callback)
		{
			mLoginChangedCallbacks -= callback;
		}

		public void ReadConfigData ()
		{
			//--- begin a loop on the account types const in the config element and get data from the server config where it exists ---///
			log.Info("ReadConfigData mLoginData.Length: ", mLoginData.Length);
			// Rebuilds every slot from scratch, so calling this again resets all login states as
			// well as the Disabled flags.
			for (int i = 0; i < mLoginData.Length; i++)
			{
				// The loop index i maps to platform value i+1, matching the n-1 lookup in
				// GetLoginData.
				AuthPlatform network = (AuthPlatform)(i + 1);
				log.Info("ReadConfigData checking: " , network);
				//create new empty login data object
				LoginData data; 
				data = new LoginData();

				//save the network state into the data package
				data.socialNetwork = network;
				
				//--- check each network, check if it should be enabled, if so ignore it, otherwise disable it ---///
				if ((network == AuthPlatform.FACEBOOK && !Config.Inst.ALLOW_LOGIN_FACEBOOK) || (network == AuthPlatform.GOOGLE && !Config.Inst.ALLOW_LOGIN_GOOGLE) || (network == AuthPlatform.GUEST && !Config.Inst.ALLOW_LOGIN_GUEST) || (network == AuthPlatform.GAMECENTER && !Config.Inst.ALLOW_LOGIN_GAMECENTER) || (network == AuthPlatform.BELVORA && !Config.Inst.ALLOW_LOGIN_BELVORA_LIVE) || (network == AuthPlatform.STEAM && !Config.Inst.ALLOW_LOGIN_STEAM) || (network == AuthPlatform.DHUNION && !Config.Inst.ALLOW_LOGIN_DHUNION))
				{
					log.Info("ReadConfigData Config Disabled Netowrk: ", network);
					// Only the seven platforms tested here can be disabled by config; MOCK, NONE
					// and LOGIN keep the default Uninitialised state.
					data.loginState = LoginState.Disabled;
				}
				
				//save the data into the array element
				mLoginData[i] = data;
			}
		}

		/// <summary>
		/// Only one login runs at a time; a call made while busy gets Busy back and leaves the
		/// pending callback in place.
		/// </summary>
		public void Login(AuthPlatform network, LoginResultCallback callback)
		{
			log.Info("Login: ", network, "\n", Environment.StackTrace);
			if (LoginInProcess)
			{
				log.Info("Login already in process, reporting busy: ", network);
				if (callback != null)
				{
					callback(GetLoginData(network), LoginResult.Busy);
				}
				return;
			}
			// Stored before ShouldProceedWithLogin, because that method may report a cached
			// success or a disabled failure at once, through this callback.
			mLoginCompleteCallback = callback;
			
			// When the cached slot is reused, LoginInProcess is never set and no platform flow
			// starts.
			if (ShouldProceedWithLogin(network))
			{
				LoginInProcess = true;
				LoginToAccountType(network);
			}
		}

		/// <summary>
		/// Returns true when a platform flow must run; otherwise it has already reported the result
		/// itself.
		/// </summary>
		private bool ShouldProceedWithLogin(AuthPlatform network) 
		{
			LoginData data = GetLoginData(network);
			log.Info("ShouldProceedWithLogin network: ", network, " state: ", data.loginState);
			if (data.loginState == LoginState.LoggedIn)
			{
				long secSinceLogin = OSTime.GetUTCTime() - data.lastLoginTime;
				// A LoggedIn slot logs in again after 1800 seconds, after 300 for Google, when the
				// clock has gone backwards, or on a token reconnect. For example, Google at 400
				// seconds logs in again, while Facebook at 400 reuses the slot.
				if(secSinceLogin > LOGIN_TIMEOUT || secSinceLogin < 0 || (network == AuthPlatform.GOOGLE && secSinceLogin >= GOOGLE_LOGIN_TIMEOUT) || Game.Inst.IsTokenReconnect)
				{
					return true;
				}
				else
				{
					// The cached token is handed over without contacting the platform.
					OnLoginSuccessful(network);
				}
			}
			else if(data.loginState == LoginState.Disabled)
			{
				// Disabled slots fail straight away, so their Init method never runs.
				OnLoginFailed(network);
			}
			else
			{
				return true;
			}
			return false;
		}
		
		private void OnLoginSuccessful(AuthPlatform network)
		{
			log.Info("OnLoginSuccessful:", network);
			OnLoginComplete(network, LoginResult.Success);
		}
		
		private void OnLoginFailed(AuthPlatform network)
		{
			log.Info("OnLoginFailed:", network);
			OnLoginComplete(network, LoginResult.Failed);
		}

		public void OnLoginCancelled(AuthPlatform network)
		{
			log.Info("OnLoginCancelled:", network);
			OnLoginComplete(network, LoginResult.Cancelled);
		}
		
		/// <summary>
		/// Every success, failure or cancel goes through here, clearing the busy flag first so the
		/// callback may start another Login.
		/// </summary>
		private void OnLoginComplete(AuthPlatform network, LoginResult result)
		{
			log.Info("OnLoginComplete:", network, " Result: ", result);
			LoginInProcess = false;

			if (mLoginCompleteCallback != null)
			{
				// The field is cleared before the call, so a Login made inside the callback can
				// store its own callback without it being wiped afterwards.
				LoginResultCallback callback = mLoginCompleteCallback;
				mLoginCompleteCallback = null;
				callback(GetLoginData(network), result);
			}
			else
			{
				log.Warn("Critical.Error.UserAccountManger.OnLoginComplete No Callback Set : Callback not setup for Login Complete ", network);
			}
		}

		private void OnLoginChanged(AuthPlatform network, LoginResult result)
		{
			log.Info("OnLoginChanged:", network, " NewResult: ", result);
			if (mLoginChangedCallbacks != null)
			{
				mLoginChangedCallbacks(GetLoginData(network), result);
			}
		}

		public void SetLoginData(AuthPlatform sn, string authT, string authD)
		{
			log.Info("SetLoginData. AuthPlatform: " , sn , " authType: "  , authT);
			LoginData data;
			// Builds a fresh slot stamped LoggedIn, with lastLoginTime in seconds for the timeout
			// checks in ShouldProceedWithLogin.
			data.loginState = LoginState.LoggedIn;
			data.socialNetwork = sn;
			data.authType = authT;
			data.authData = authD;
			data.lastLoginTime = OSTime.GetUTCTime();
			SetLoginData(sn, data);
		}
		
		//helpers
		public void SetLoginData(AuthPlatform network, LoginData data)
		{
			// The index comes from data.socialNetwork, not from the network argument. A slot that
			// is already Disabled is never replaced, so disabling cannot be undone through this
			// method or SetLoginState.
			if(mLoginData[(int)(data.socialNetwork)-1].loginState != LoginState.Disabled)
			{
				mLoginData[(int)(data.socialNetwork)-1] = data;
			}
		}
		
		public void SetLoginState(AuthPlatform network, LoginState state)
		{
			log.Info("SetLoginState. " , network, " -> ", state);
			// Reads a copy of the slot, changes its state, and writes it back; a Disabled slot
			// stays Disabled.
			LoginData data = GetLoginData(network);
			data.loginState = state;
			SetLoginData(network, data);
		}
		
		public void DisableNetwork(AuthPlatform network)
		{
			log.Info("DisableNetwork: ", network);
			// After this call ShouldProceedWithLogin fails every later login for the platform,
			// since the slot can no longer be overwritten.
			SetLoginState(network, LoginState.Disabled);
		}
		
		public bool IsNetworkDisabled(AuthPlatform network)
		{
			// Gamecenter is not really supported...
			if (network == AuthPlatform.GAMECENTER)
			{
				// GAMECENTER is always reported disabled, whatever its slot holds.
				return true;
			}
			return GetLoginData(network).loginState == LoginState.Disabled;
		}
		
		//specific login functions
		public void LoginToAccountType(AuthPlatform t)
		{
			log.Info("LoginToAccountType: " , t);
			if(t == AuthPlatform.STEAM)
			{
				SteamInit();
			}
			else if(t == AuthPlatform.FACEBOOK)
			{
				FacebookInit();
			}
			else if(t == AuthPlatform.BELVORA)
			{
				BELVORAInit();
			}
			else if(t == AuthPlatform.GOOGLE)
			{
				GoogleInit();
			}
			else if(t == AuthPlatform.GUEST)
			{
				GuestInit();
			}
			else if(t == AuthPlatform.MOCK)
			{
				MockInit();
			}
			else if(t == AuthPlatform.NONE)
			{
				NoAuthInit();
			}
			else if (t == AuthPlatform.LOGIN)
			{
				TempUsernamePasswordInit();
			}
			else if (t == AuthPlatform.DHUNION )
			{
				DHUnionInit();
			}
			else
			{
				// Platforms with no flow here, GAMECENTER included, fail at once, so a started
				// login still gets its callback.
				OnLoginFailed(t);
			}
		}
		
		public void LogoutOfAccountType(AuthPlatform t)
		{
			log.Info("LogoutOfAccountType:", t);
			// The slot is marked LoggedOut before the platform-specific step, so the next Login
			// runs a full flow.
			SetLoginState(t, LoginState.LoggedOut);
			if (t == AuthPlatform.STEAM)
			{
				SteamLogout();
			}
			else if (t == AuthPlatform.FACEBOOK)
			{
				FacebookLogout();
			}
			else if (t == AuthPlatform.GOOGLE)
			{
				GoogleLogout();
			}
			else if (t == AuthPlatform.BELVORA)
			{
				BELVORALogout();
			}
			else if (t == AuthPlatform.GUEST)
			{
				log.Info("Guest account doesn't require any special logout");
			}
			else if (t == AuthPlatform.GAMECENTER)
			{
				log.Info("Apple doesn't allow us to logout of GameCenter");
			}
			else if (t == AuthPlatform.MOCK)
			{
				log.Info("Got logout for mock, ignoring");
			}
			else if (t == AuthPlatform.LOGIN)
			{
				TempUsernamePasswordLogout();
			}
			else if (t == AuthPlatform.DHUNION)
			{
				DHUnionLogout();
			}
			else
			{
				log.Remote("ERROR.UserAccountManager.Logout", "Unknown account logout type: ", t);
			}
		}
		
		public void RequestRefreshToken(AuthPlatform network, LoginResultCallback callback)
		{
			// While a login is running, the failure goes to that login's stored callback and
			// clears the busy flag; the callback passed in here is not called.
			if(LoginInProcess)
			{
				//unlike OnLoginFailed, this is just for quit and doesn't effect loginstate.
				// Ideally we wouldn't have this special case and RequestRefreshToken will always happen after a login
				// so failing something that is already in a loginstate isn't possible.
				OnLoginFailed(network);
			}
			else
			{
				mLoginCompleteCallback = callback;
				if (network == AuthPlatform.GOOGLE)
				{
					RequestGoogleRefreshToken();
				}
				else
				{
					log.Remote("CRITICAL.Game.RequestRefreshToken", "Auth code requested for a platform which does not require it: ", network);
					// A request for any platform other than Google is reported as a failure
					// against the GOOGLE slot.
					OnLoginFailed(AuthPlatform.GOOGLE);
				}
			}
		}

		public void Update()
		{
		}
		
		public void OnBeforeCheckpointLogged()
		{
			log.Info("OnBeforeCheckpointLogged");

		}

		public enum LoginResult
		{
			Invalid,
			Success,
			Failed,
			Cancelled,
			UserChanged,
			Error,
			Busy
		}

		/// <summary>
		/// Gets a copy of the platform's slot together with the outcome.
		/// </summary>
		public delegate void LoginResultCallback(LoginData data, LoginResult result);

		public enum LoginState
		{
			/// <summary>
			/// As the first member it is the default value, so a newly created LoginData starts in
			/// this state.
			/// </summary>
			Uninitialised,	//before login attempt
			LoggedIn,
			LoggedOut,
			Disabled,
		}

		/// <summary>
		/// Turns SDK results into state changes on the singleton manager; each request code goes to
		/// its own handler.
		/// </summary>
		class DHUnionSdkCallback : DHSDKHelper.IDHSDKUnityCallback
		{
			private static readonly Lib.Core.Logging.Logger log = Log.GetLoggerForClass(typeof(DHUnionSdkCallback));
			public void onDHSDKResult(int requestCode , int resultCode , string resultData )
			{
				log.Info("onDHSDKResult requestCode: ", requestCode, ", resultCode: ", resultCode);

				// Request codes select the handler, while result codes are checked again after the
				// dispatch.
				if (requestCode == DHSDKHelper.DHSDKConst.REQ_LOGIN)
				{
					LoginHandler(resultCode, resultData);
				}
				else if (requestCode == DHSDKHelper.DHSDKConst.REQ_LOGOUT)
				{
					LogoutHandler(resultCode, resultData);
				}
				else if (requestCode == DHSDKHelper.DHSDKConst.REQ_PAY)
				{
					// Pay results go only to the purchase handler; a failed pay also falls into
					// the RET_FAIL check below.
					if (resultCode == DHSDKHelper.DHSDKConst.RET_OK)
					{
						Singleton<UserAccountManager>.Inst.purchaseHandler(true);
					}
					else
					{
						Singleton<UserAccountManager>.Inst.purchaseHandler(false);
					}
				}
				else if (requestCode == DHSDKHelper.DHSDKConst.REQ_INIT)
				{
					InitHandler(resultCode, resultData);
				}
				else if (requestCode == DHSDKHelper.DHSDKConst.REQ_EXIT)
				{
					log.Trace("onDHSDKResult EXIT (", requestCode, ")");
					// The game quits only when the SDK confirms the exit dialog.
					if (resultCode == DHSDKHelper.DHSDKConst.RET_OK)
					{
						Game.Inst.GameQuit();
					}
				}
				else
				{
					log.Error("Unknown result code: ", resultCode);
				}

				// Any request that returns RET_FAIL, including init, logout and pay, reports a
				// DHUnion login failure. For a failed login this is the second report, and since
				// the first one cleared the callback, it only logs a warning.
				if (resultCode == DHSDKHelper.DHSDKConst.RET_FAIL)
				{
					log.Trace("Request failed");
					Singleton<UserAccountManager>.Inst.OnLoginFailed(AuthPlatform.DHUNION);
				}
				else if(resultCode == DHSDKHelper.DHSDKConst.RET_OK)
				{
				}
			}

			void InitHandler(int resultCode, string resultData)
			{
				log.Trace("InitHandler result: ", resultCode, " data: ", resultData);
				// Success moves the state through Ready to LoggingIn and starts login at once, so
				// one DHUnionInit call leads all the way to a login result.
				if (resultCode == DHSDKHelper.DHSDKConst.RET_OK)
				{
					log.Info("Init successful");
					Singleton<UserAccountManager>.Inst.SetDHUnionSdkState(DHUnionSDKState.Ready);
					Singleton<UserAccountManager>.Inst.SetDHUnionSdkState(DHUnionSDKState.LoggingIn);
					DHSDKHelper.login(sUnionSdkCallback);
				}
				else
				{
					// A failed init goes back to None, so the next DHUnionInit calls init again.
					Singleton<UserAccountManager>.Inst.SetDHUnionSdkState(DHUnionSDKState.None);
				}
			}

			public void LoginHandler(int resultCode, string resultData)
			{
				log.Trace("LoginHandler result: ", resultCode, " sdk state: ", Singleton<UserAccountManager>.Inst.DHUnionState);
				if (resultCode == DHSDKHelper.DHSDKConst.RET_OK)
				{
					log.Info("DH login successful");
					// Expects resultData to be a JSON object; only its "account" field is read,
					// and the raw string is kept whole as auth data.
					Dictionary<string, object> deserialized = (Dictionary<string, object>)MiniJSON.Json.Deserialize(resultData);
					if (deserialized.ContainsKey("account"))
					{
						Singleton<UserAccountManager>.Inst.DH_ID = deserialized["account"].ToString();
						log.Info("DH_ID set to ", Singleton<UserAccountManager>.Inst.DH_ID);
					}
					Singleton<UserAccountManager>.Inst.SetDHUnionSdkState(DHUnionSDKState.LoggedIn);
					// The whole SDK result string is stored as the slot's auth data, with the
					// "dhid" auth type.
					Singleton<UserAccountManager>.Inst.SetLoginData(AuthPlatform.DHUNION, AUTH_TYPE_DHUNION, resultData);
					Singleton<UserAccountManager>.Inst.OnLoginSuccessful(AuthPlatform.DHUNION);
				}
				else if (resultCode == DHSDKHelper.DHSDKConst.RET_FAIL)
				{
					log.Info("DH login failed", resultData);
					//If we failed state should be initialised still
					Singleton<UserAccountManager>.Inst.SetDHUnionSdkState(DHUnionSDKState.Ready);
					Singleton<UserAccountManager>.Inst.OnLoginFailed(AuthPlatform.DHUNION);
				}
				else
				{
					log.Error("Unknown result code for login: ", resultCode, ", data: ", resultData);
				}
			}

			void LogoutHandler(int resultCode, string data)
			{
				log.Trace("onDHSDKResult LOGOUT (", resultCode, ") data: ", data);
				// Any state other than ShuttingDown means the game did not ask for this logout, so
				// the slot is marked LoggedOut and the game reloads.
				if (Singleton<UserAccountManager>.Inst.DHUnionState != DHUnionSDKState.ShuttingDown)
				{
					log.Info("Received Logout but SDK was not in the expected state. Logout triggered externally from game.");
					Singleton<UserAccountManager>.Inst.SetDHUnionSdkState(DHUnionSDKState.Ready);
					Singleton<UserAccountManager>.Inst.SetLoginState(AuthPlatform.DHUNION, LoginState.LoggedOut);

					Game.Inst.ReloadGame("logout triggered externally");
				}
				else
				{
					// After a logout the game asked for, the SDK is left Ready, so the next
					// DHUnionInit goes straight to login.
					Singleton<UserAccountManager>.Inst.SetDHUnionSdkState(DHUnionSDKState.Ready);
				}
			}
		}

		/// <summary>
		/// A value type: reading a slot yields a copy, and changes reach the array only through
		/// SetLoginData.
		/// </summary>
		public struct LoginData
		{
			public AuthPlatform socialNetwork;
			public LoginState loginState;
			public string authType;
			public string authData;
			public long lastLoginTime;
		}

		/// <summary>
		/// Filled by the username/password dialog and passed to its completion callback.
		/// </summary>
		public struct UsernamePasswordResult
		{
			public string username;
			public string password;
			public bool result;
		}

	}
}
