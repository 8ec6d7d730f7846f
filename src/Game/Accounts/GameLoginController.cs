/*
 * Signs the player in and keeps track of which account platform is primary. InitAccountLogin
 * stores a completion callback and walks a fallback chain. The chain tries, in order, a forced
 * placeholder login, a network forced by Config, the login dialog when a logged-out marker is
 * saved, the network saved in PlayerPrefs, and finally Google. Every attempt reports to
 * OnLoginComplete. On success it sets PrimaryLoginType, which pushes the identity into Config and
 * notifies listeners, then runs the stored callback once. On failure it shows dialogs whose
 * closing leads back into the login flow. PlayerPrefs hold the saved account type and the
 * logged-out marker, which are shared by the save, logout, clear and startup paths.
 */
using UnityEngine;
using Lib.Core.Utils;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Engine.UIManagement;
using Lib.Core;
using Game.Entity;
using Game.UIControllers.AccountLinking;
using com.belvora.net.proto;

namespace Game.Accounts
{
    /// <summary>
    /// A single shared instance comes from the Singleton base, so all fields here carry state from
    /// one login attempt to the next.
    /// </summary>
    public class GameLoginController : Singleton<GameLoginController>
    {
        private static readonly Lib.Core.Logging.Logger log = Log.GetLoggerForClass(typeof(GameLoginController));

        /// <summary>
        /// InitDefaultLogin checks this first. When it is true, startup always logs in with
        /// PLACEHOLDER_ACCOUNT and skips every other path.
        /// </summary>
        public static bool FORCE_NO_AUTH = false;

        /// <summary>
        /// Becomes true only after the PrimaryLoginType setter accepts a value. Nothing in this
        /// class sets it back to false.
        /// </summary>
        public bool PrimaryLoginSet { get { return mPrimaryLoginSet; } }

        public AuthPlatform PrimaryLoginType
        {
            get
            {
                return mPrimaryLoginType;
            }
            set
            {
                // A platform whose state is neither LoggedIn nor LoggedOut is rejected, leaving
                // the current type, the Config identity and both flags unchanged. The identity is
                // written to Config before listeners fire, so OnPrimaryLoginTypeChanged handlers
                // already see the new identity.
                UserAccountManager.LoginData data = Singleton<UserAccountManager>.Inst.GetLoginData(value);
                if (data.loginState != UserAccountManager.LoginState.LoggedIn &&
                    data.loginState != UserAccountManager.LoginState.LoggedOut)
                {
                    log.Error("Cannot switch Primary Login Type to ", value, ". This type is not currently logged in");
                    return;
                }
                mPrimaryLoginType = value;
                Singleton<Config>.Inst.SetPlayerIdentity(data.socialNetwork, data.authType, data.authData);
                // GAME_CENTER, GOOGLE and AMAZON turn ShowNewGameDialog on, and every other
                // accepted type turns it off. The flag therefore follows the latest accepted type
                // unless someone sets it directly later.
                if (mPrimaryLoginType == AuthPlatform.GAME_CENTER
                    || mPrimaryLoginType == AuthPlatform.GOOGLE
                    || mPrimaryLoginType == AuthPlatform.AMAZON)
                {
                    ShowNewGameDialog = true;
                }
                else
                {
                    ShowNewGameDialog = false;
                }

                if (OnPrimaryLoginTypeChanged != null)
                {
                    OnPrimaryLoginTypeChanged(mPrimaryLoginType);
                }

                // This is set after the listener runs, so during the first change a handler still
                // reads PrimaryLoginSet as false.
                mPrimaryLoginSet = true;
                log.Info("PrimaryLoginType set to ", value);
            }
        }

        /// <summary>
        /// Called with the newly accepted platform, and skipped when null. It is a plain delegate
        /// field, so assigning it replaces any earlier subscriber.
        /// </summary>
        public System.Action<AuthPlatform> OnPrimaryLoginTypeChanged;
        private bool mPrimaryLoginSet = false;
        private AuthPlatform mPrimaryLoginType;

        /// <summary>
        /// Holds the network that AttemptPreviousLogin read from PlayerPrefs, and stays NONE
        /// otherwise. OnLoginButtonClicked compares against it for the switch warning, and
        /// OnLoginComplete uses it to choose the Game Center failure dialog.
        /// </summary>
        private AuthPlatform mPreviousLoginNetwork = AuthPlatform.NONE;

        /// <summary>
        /// Limits the account-switch warning to one showing. A user-triggered logout also sets it,
        /// so the next login choice goes straight to UserAccountManager.
        /// </summary>
        bool mAccountSwitchWarningShown = false;
        const string PREFS_KEY_ACCOUNT_TYPE = "AuthType";
        const string PREFS_ACCOUNT_LOGOUT = "HasLoggedOut";
        /// <summary>
        /// These keys are deleted by ClearFacebookPrefs, and only when the saved account type
        /// parses as FACEBOOK.
        /// </summary>
        readonly string[] PREFS_FACEBOOK_DELETE_KEYS = { "FBAccessTokenInformationKey", "com.facebook.sdk.v4.FBSDKAccessTokenInformationKey" };

        bool mShowNewGameDialogForAccountType = false;

        /// <summary>
        /// Starts as true, so a failure with no earlier LoginCancelled = false skips the error
        /// message and goes straight to OnLoginFailedDialogClosed.
        /// </summary>
        bool mLoginFailureFromCancel = true;

        LoginController mLoginController = null;
        PlayNowDialogController mPlayNow = null;

        /// <summary>
        /// A single slot that InitAccountLogin, OverrideLoginCallback and HandleGoogleLoginRefresh
        /// each overwrite. OnLoginComplete calls it only on success and then nulls it, so it runs
        /// at most once. A failure leaves it in place for the next attempt.
        /// </summary>
        UserAccountManager.LoginResultCallback mCompletionCallback = null;
        /// <summary>
        /// Kept from HandleGoogleLoginRefresh until OnGoogleRefreshComplete processes it and clears
        /// it.
        /// </summary>
        Call mGoogleRefreshCallback = null;

        public void OverrideLoginCallback(UserAccountManager.LoginResultCallback callback)
        {
            log.Warn("OverrideLoginCallback");
            // Starts no login. The next successful OnLoginComplete calls this callback instead of
            // any stored earlier.
            mCompletionCallback = callback;
        }

        public void InitAccountLogin(UserAccountManager.LoginResultCallback callback)
        {
            UnityEngine.Debug.Log("GameLoginController.InitAccountLogin");

            log.Info("InitAccountLogin");
            // The callback is stored before the fallback chain starts, so whichever login path
            // begins reports through it.
            mCompletionCallback = callback;
            InitDefaultLogin();
        }
        public void ClearFacebookPrefs()
        {
            // If the key is absent or the saved type is not FACEBOOK, nothing changes. Otherwise
            // each listed key that exists is deleted and PlayerPrefs is flushed.
            if (PlayerPrefs.HasKey(PREFS_KEY_ACCOUNT_TYPE))
            {
                string accountType = PlayerPrefs.GetString(PREFS_KEY_ACCOUNT_TYPE);

                if (accountType != null)
                {
                    AuthPlatform network = UserAccountManager.ReadableStringToAuthPlatform(accountType);
                    if (network == AuthPlatform.FACEBOOK)
                    {
                        foreach (string key in PREFS_FACEBOOK_DELETE_KEYS)
                        {
                            if (PlayerPrefs.HasKey(key))
                            {
                                PlayerPrefs.DeleteKey(key);
                            }
                        }

                        PlayerPrefs.Save();
                    }
                }
            }
        }

        public bool LoginCancelled
        {
            set
            {
                // Setting false makes the next failure show the "accountlink_loginfail" message
                // instead of returning silently to the dialogs. ShowLoginFailedDialog resets it to
                // true after each failure.
                log.Info("LoginCancelled Set - ", value, "\n", System.Environment.StackTrace);
                mLoginFailureFromCancel = value;
            }
        }

        /// <summary>
        /// Returns true when it has started a login and false when the caller should fall through.
        /// Redirect data takes precedence over the saved preference and logs in with
        /// Config.SOCIAL_NETWORK.
        /// </summary>
        bool AttemptPreviousLogin()
        {
            if (Game.Inst.connectedFromRedirectData)
            {
                UserAccountManager.Inst.Login(Singleton<Config>.Inst.SOCIAL_NETWORK, OnLoginComplete);
                return true;
            }

            if (PlayerPrefs.HasKey(PREFS_KEY_ACCOUNT_TYPE))
            {
                string prevLoginKey = PlayerPrefs.GetString(PREFS_KEY_ACCOUNT_TYPE);
                // A missing key and an empty string are both treated as having no previous login.
                bool isDefined = !string.IsNullOrEmpty(prevLoginKey);

                log.Info("AttemptPreviousLogin, KEY: ", prevLoginKey, ", IsDefined: ", isDefined);

                if (isDefined == true)
                {
                    AuthPlatform previousAuthNetwork = UserAccountManager.ReadableStringToAuthPlatform(prevLoginKey);
                    log.Info("Parse Successful: ", previousAuthNetwork);

                    log.Info("Build Env: ", Singleton<Config>.Inst.BUILD_ENV);
                    // Outside the "sandbox" build environment, a saved PLACEHOLDER_ACCOUNT or NONE
                    // is refused, so InitDefaultLogin moves on to the Google login. In sandbox
                    // such values are replayed like any other network.
                    if (Singleton<Config>.Inst.BUILD_ENV != "sandbox")
                    {
                        if (previousAuthNetwork == AuthPlatform.PLACEHOLDER_ACCOUNT 
                            || previousAuthNetwork == AuthPlatform.NONE)
                        {
                            log.Warn("Prev login was NONE (no_auth) with CFG_FINAL flag.");
                            return false;
                        }
                    }
                    // Recorded before the login starts, so OnLoginComplete and
                    // OnLoginButtonClicked can compare against it.
                    mPreviousLoginNetwork = previousAuthNetwork;
                    UserAccountManager.Inst.Login(previousAuthNetwork, OnLoginComplete);
                    return true;
                }
            }
            log.Info("Previous Login type not found in player prefs\n", System.Environment.StackTrace);
            return false;
        }

        /// <summary>
        /// Each step returns as soon as it has started a login or opened a dialog, so one call
        /// follows one path. For example, with no forced flags and HasLoggedOut set to 1, the
        /// dialog opens even when an account type is saved.
        /// </summary>
        void InitDefaultLogin()
        {
            log.Info("InitDefaultLogin");

            if (FORCE_NO_AUTH)
            {
                UserAccountManager.Inst.Login(AuthPlatform.PLACEHOLDER_ACCOUNT, OnLoginComplete);
                return;
            }
            
            if (LoginWithPlatformRequiredNetwork())
            {
                return;
            }

            log.Info("InitDefaultLogin no required network found");

            // LogoutFromAccount writes this marker, and Clear removes it.
            if (PlayerPrefs.HasKey(PREFS_ACCOUNT_LOGOUT) && PlayerPrefs.GetInt(PREFS_ACCOUNT_LOGOUT) == 1)
            {
                log.Info("Account was previous logged out, showing login dialog");
                InitLoginDialog();
                return;
            }

            if (AttemptPreviousLogin())
            {
                return;
            }

            log.Info("InitDefaultLogin no previous network found");
            if (LoginWithPlatformDefault())
            {
                return;
            }

            log.Info("InitDefaultLogin no default network found");
            InitLoginDialog();
        }

        /// <summary>
        /// Checks the same two Config flags as LoginWithPlatformRequiredNetwork but starts no
        /// login. OnLoginFailedDialogClosed uses it to decide whether to retry the forced network.
        /// </summary>
        private bool HasRequiredLoginNetwork()
        {
            if (Singleton<Config>.Inst.FORCE_USERNAME_PASSWORD_LOGIN ||
                Singleton<Config>.Inst.FORCE_TORVARIO_LOGIN)
            {
                return true;
            }
            return false;
        }

        bool LoginWithPlatformRequiredNetwork()
        {
            log.Info("LoginWithPlatformRequiredNetwork");
            // If both flags are set, username/password login wins over TORVARIO.
            if (Singleton<Config>.Inst.FORCE_USERNAME_PASSWORD_LOGIN)
            {
                log.Trace("FORCE_USERNAME_PASSWORD_LOGIN");
                UserAccountManager.Inst.Login(AuthPlatform.TALDEVEX, OnLoginComplete);
                return true;
            }
            else if (Singleton<Config>.Inst.FORCE_TORVARIO_LOGIN)
            {
                log.Trace("FORCE_TORVARIO_LOGIN");
                UserAccountManager.Inst.Login(AuthPlatform.TORVARIO, OnLoginComplete);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Always starts a Google login and returns true.
        /// </summary>
        bool LoginWithPlatformDefault()
        {
            UserAccountManager.Inst.Login(AuthPlatform.GOOGLE, OnLoginComplete);
            return true;
        }

        /// <summary>
        /// Clear runs first, destroying any login window and deleting the logout marker, so the
        /// next startup goes through the saved-account path again.
        /// </summary>
        public void OnLoginButtonClicked(AuthPlatform network)
        {
            log.Info("OnLoginButtonClicked prev: ", mPreviousLoginNetwork, ", network: ", network, ", mAccountSwitchWarningShown: ", mAccountSwitchWarningShown);

            Clear();

            // The warning needs three things: a known previous network, a different choice, and no
            // earlier warning. The login then waits for the "pre_accept" button, which the back
            // button also triggers. For example, with a previous GOOGLE login, clicking FACEBOOK
            // shows the warning, and a second FACEBOOK click logs in directly.
            if (mPreviousLoginNetwork != AuthPlatform.NONE && network != mPreviousLoginNetwork && mAccountSwitchWarningShown == false)
            {
                Singleton<UserFacingErrorMessage>.Inst.ShowMessage("pre_login_diff_account_warning", false);
                Singleton<UserFacingErrorMessage>.Inst.ShowButton("pre_accept",
                                    new EventDelegate(() =>
                                    {
                                        Singleton<UserFacingErrorMessage>.Inst.RemoveMessage();
                                        UserAccountManager.Inst.Login(network, OnLoginComplete);

                                    }));
                Singleton<UserFacingErrorMessage>.Inst.BackButtonToTriggerDialogButtonCallback = true;

                mAccountSwitchWarningShown = true;
            }
            else
            {
                // Only this direct path enables the loading screen; the warning's accept button
                // starts the login without it.
                Singleton<RootView>.Inst.LoadingScreen.Enable(RootView.ViewType.Loading);
                UserAccountManager.Inst.Login(network, OnLoginComplete);
            }
        }

        public void OnLoginComplete(UserAccountManager.LoginData data, UserAccountManager.LoginResult result)
        {
            log.Info("OnLoginComplete Network:", data.socialNetwork, " Result: ", result);

            if (result == UserAccountManager.LoginResult.Success)
            {
                // This is set before the completion callback runs, so the callback sees the new
                // Config identity. If the setter rejects the platform, the callback still runs.
                PrimaryLoginType = data.socialNetwork;

                if (mCompletionCallback != null)
                {
                    mCompletionCallback(data, result);
                }
                mCompletionCallback = null;

                Game.Inst.PauseLoadingScreen(false);
            }
            else
            {
                if (mLoginController != null)
                {
                    mLoginController.Hide();
                }


                // The Game Center message appears only when both the failing network and the
                // remembered previous network are GAME_CENTER. Every other failure goes through
                // ShowLoginFailedDialog, which depends on mLoginFailureFromCancel.
                if (data.socialNetwork == AuthPlatform.GAME_CENTER && mPreviousLoginNetwork == AuthPlatform.GAME_CENTER)
                {
                    ShowLoginFailedDialogBecauseOfGameCenterFailure();
                }
                else
                {
                    ShowLoginFailedDialog();
                }
            }
        }

        /// <summary>
        /// Reacts only to GAME_CENTER, and only to the Error and UserChanged results. On Error it
        /// deletes the saved account type before disconnecting, so the next startup does not replay
        /// Game Center.
        /// </summary>
        public void OnLoginChangedEvent(AuthPlatform network, UserAccountManager.LoginResult result)
        {
            log.Info("OnLoginComplete Network:", network, " Result: ", result);

            if (network == AuthPlatform.GAME_CENTER)
            {
                if (result == UserAccountManager.LoginResult.Error)
                {
                    ClearLoginPreference();

                    // Call.Make binds the message string to OnGameQuitRequired, which the
                    // disconnect handling can run later.
                    Game.Inst.OnCommsDisconnection("GameCenter Error",
                        Call.Make<string>(Game.Inst.OnGameQuitRequired, "GameCenter was logged in previously but an error has occurred"));
                }
                else if (result == UserAccountManager.LoginResult.UserChanged)
                {
                    Game.Inst.ReloadGame("Game Center User changed. Switch to new User");
                }
            }
        }

        public void RequestRefreshToken(AuthPlatform network, UserAccountManager.LoginResultCallback callback)
        {
            UserAccountManager.Inst.RequestRefreshToken(network, callback);
        }

        /// <summary>
        /// Checks if Google refresh token must be requested, requests refresh token and calls callback
        /// when finished. If follows the Google login requirements will automatically call next callback in process call chains
        /// </summary>
        public bool HandleGoogleLoginRefresh(Call callback)
        {
            log.Info("HandleGoogleLoginRefresh");
            if (RequiresGoogleLoginRefresh())
            {
                log.Info("Refresh required");
                mGoogleRefreshCallback = callback;
                // Replaces the completion slot with OnGoogleRefreshComplete, displacing any
                // callback not yet run. A return of true means the caller's Call will be processed
                // later. A return of false means no refresh was needed and the caller must
                // continue itself.
                mCompletionCallback = OnGoogleRefreshComplete;
                UserAccountManager.Inst.SetGoogleLoginToForced();
                UserAccountManager.Inst.Login(AuthPlatform.GOOGLE, OnLoginComplete);

                Singleton<RootView>.Inst.EnableLoadingScreen(RootView.ViewType.Loading);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Called from OnLoginComplete's success branch. It hides the loading screen, processes the
        /// stored Call once and clears it.
        /// </summary>
        private void OnGoogleRefreshComplete(UserAccountManager.LoginData d, UserAccountManager.LoginResult r)
        {
            log.Info("OnGoogleRefreshComplete. Result: ", r);
            Singleton<RootView>.Inst.DisableLoadingScreen();
            if (mGoogleRefreshCallback != null )
            {
                mGoogleRefreshCallback.Process();
            }
            mGoogleRefreshCallback = null;
        }

        private bool RequiresGoogleLoginRefresh()
        {
            log.Info("RequiresGoogleLoginRefresh? Time Diff: ", UserAccountManager.Inst.TimeSinceLastLogin_Google);
            // Needs both a GOOGLE primary type and a time since the last Google login strictly
            // greater than GOOGLE_LOGIN_TIMEDIFF. A value exactly equal to the limit does not
            // refresh.
            if (PrimaryLoginType == AuthPlatform.GOOGLE && UserAccountManager.Inst.TimeSinceLastLogin_Google > GOOGLE_LOGIN_TIMEDIFF)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the raw saved string, which can be empty, or null when the key is absent.
        /// </summary>
        public string PlayerPrefsAccountType
        {
            get
            {
                if (PlayerPrefs.HasKey(PREFS_KEY_ACCOUNT_TYPE))
                {
                    string prevLoginKey =  PlayerPrefs.GetString(PREFS_KEY_ACCOUNT_TYPE);
                    return prevLoginKey;
                }
                return null;
            }
        }

        public void LogoutFromAccount(bool userTriggered = true)
        {
            // write HasLoggedOut key so next time, the login dialog will be shown
            PlayerPrefs.SetInt(PREFS_ACCOUNT_LOGOUT, 1);
            PlayerPrefs.Save();

            // A logout that is not user-triggered leaves the switch warning available for the next
            // login choice.
            if (userTriggered)
            {
                mAccountSwitchWarningShown = true;
            }

            UserAccountManager.Inst.LogoutOfAccountType(PrimaryLoginType);
        }

        /// <summary>
        /// Removes the login window and the logout marker but leaves the saved account type
        /// untouched.
        /// </summary>
        public void Clear()
        {
            if (mLoginController != null)
            {
                GameObject.Destroy(mLoginController.gameObject);
                mLoginController = null;
            }
            if (PlayerPrefs.HasKey(PREFS_ACCOUNT_LOGOUT))
            {
                PlayerPrefs.DeleteKey(PREFS_ACCOUNT_LOGOUT);
                PlayerPrefs.Save();
            }
        }

        public void SaveLoginPreference()
        {
            log.Info("Saving previous account type: ", PrimaryLoginType);
            // UNSPECIFIED and PLACEHOLDER_ACCOUNT are never written here. Any other type is stored
            // by its human-readable name, which ReadableStringToAuthPlatform parses back at
            // startup.
            if (PrimaryLoginType != AuthPlatform.UNSPECIFIED && PrimaryLoginType != AuthPlatform.PLACEHOLDER_ACCOUNT)
            {
                string loginPref = UserAccountManager.GetHumanReadableAuthPlatform(PrimaryLoginType);

                PlayerPrefs.SetString(PREFS_KEY_ACCOUNT_TYPE, loginPref);
                PlayerPrefs.Save();
            }
            else
            {
                log.Warn("Cannot save account preference. Type not valid");
            }
        }

        public void ClearLoginPreference()
        {
            log.Info("Clearing login preference");
            PlayerPrefs.DeleteKey(PREFS_KEY_ACCOUNT_TYPE);
            PlayerPrefs.Save();
        }

        private void InitPlayNowDialog()
        {
            InitLoginDialog();
        }

        /// <summary>
        /// Wires Play Now to a GUEST login and Login to the login dialog. Both handlers drop the
        /// mPlayNow reference before acting.
        /// </summary>
        void OnPlayNowDialogLoaded(GameObject obj)
        {
            mPlayNow = obj.GetComponent<PlayNowDialogController>();
            mPlayNow.Init(OnPlayNowPressed, OnLoginPressed);
        }

        void OnPlayNowPressed()
        {
            mPlayNow = null;
            UserAccountManager.Inst.Login(AuthPlatform.GUEST, OnLoginComplete);
        }

        void OnLoginPressed()
        {
            mPlayNow = null;
            InitLoginDialog();
        }

        /// <summary>
        /// Set by the PrimaryLoginType setter, and also writable from outside. Each set logs the
        /// old value, the new value and the stack trace.
        /// </summary>
        public bool ShowNewGameDialog
        {
            get
            {
                return mShowNewGameDialogForAccountType;
            }
            set
            {
                log.Info("ShowNewGameDialog ", mShowNewGameDialogForAccountType, " -> ", value, "\n", System.Environment.StackTrace);
                mShowNewGameDialogForAccountType = value;
            }
        }

        /// <summary>
        /// A cancelled failure goes straight to OnLoginFailedDialogClosed. Otherwise a message with
        /// an accept button leads there, and no button is added if ShowMessage returns false.
        /// </summary>
        void ShowLoginFailedDialog()
        {
            log.Info("OnLoginFailed: Cancelled - ", mLoginFailureFromCancel);

            if (mLoginFailureFromCancel)
            {
                OnLoginFailedDialogClosed();
            }
            else
            {
                Game.Inst.LoadingScreen.Disable();
                if(Singleton<UserFacingErrorMessage>.Inst.ShowMessage("accountlink_loginfail", false))
                {
                    Singleton<UserFacingErrorMessage>.Inst.ShowButton("pre_accept", new EventDelegate(OnLoginFailedDialogClosed));
                    Singleton<UserFacingErrorMessage>.Inst.BackButtonToTriggerDialogButtonCallback = true;
                }
            }

            LoginCancelled = true;
        }

        void ShowLoginFailedDialogBecauseOfGameCenterFailure()
        {
            Game.Inst.LoadingScreen.Disable();
            if (Singleton<UserFacingErrorMessage>.Inst.ShowMessage("pre_error_gamecenter_bad_state_customer_service", false))
            {
                Singleton<UserFacingErrorMessage>.Inst.ShowButton("pre_accept", new EventDelegate(OnLoginFailedDialogClosed));
                Singleton<UserFacingErrorMessage>.Inst.BackButtonToTriggerDialogButtonCallback = true;
            }
        }

        /// <summary>
        /// This is where the flow resumes after a failure. A forced network is retried on the next
        /// main-thread frame. Otherwise, with no Play Now dialog and no login window,
        /// InitPlayNowDialog runs, which opens the login dialog. A missing window alone is
        /// respawned, and an existing window is shown again with its loading state cleared.
        /// </summary>
        void OnLoginFailedDialogClosed()
        {
            Game.Inst.LoadingScreen.Enable(RootView.ViewType.None);
            Singleton<UserFacingErrorMessage>.Inst.RemoveMessage();

            DestroyLoginControllerIfGameCenterDisabled();

            if (HasRequiredLoginNetwork())
            {
                ThreadManager.Inst.RunInMainThreadOnNextFrame(() =>
                {
                    LoginWithPlatformRequiredNetwork();
                });

                return;
            }

            if (mPlayNow == null && mLoginController == null)
            {
                InitPlayNowDialog();
            }
            else if (mLoginController == null)
            {
                InitLoginDialog();
            }
            else
            {
                mLoginController.Show();
                mLoginController.LoadingState = false;
            }
        }

        void DestroyLoginControllerIfGameCenterDisabled()
        {
        }

        /// <summary>
        /// An existing window is reused by clearing its LoadingState. Otherwise a Config-forced
        /// username/password login starts the TALDEVEX login directly. Failing that, the
        /// "LOGIN_WINDOW" prefab is queued on the primary dialog layer, with 10 as the last
        /// argument.
        /// </summary>
        void InitLoginDialog()
        {
            log.Info("Spawn Login Window");

            DestroyLoginControllerIfGameCenterDisabled();

            if (mLoginController != null)
            {
                mLoginController.LoadingState = false;
            }
            else
            {
                // With username/password login forced, no window is spawned and the TALDEVEX login
                // is started directly.
                if (Singleton<Config>.Inst.FORCE_USERNAME_PASSWORD_LOGIN)
                {
                    UserAccountManager.Inst.Login(AuthPlatform.TALDEVEX, OnLoginComplete);
                }
                else
                {
                    string prefabPath = "UIAssets/Prefabs/Android-LoginWindow.prefab";
                    log.Info("InitLoginDialog. Prefab: ", prefabPath);

                    // The loading screen is hidden before the dialog is queued.
                    Singleton<RootView>.Inst.LoadingScreen.Disable();

                    Singleton<UIManager>.Inst.QueueDialog(
                                        "LOGIN_WINDOW",
                                        prefabPath,
                                        Call<GameObject>.Make(OnLoginDialogLoaded),
                                        RootView.LAYER_PRIMARY_DIALOGS,
                                        10);
                }
            }
        }

        /// <summary>
        /// After the controller is stored and initialised, the loading screen is paused.
        /// OnLoginComplete's success branch unpauses it with PauseLoadingScreen(false).
        /// </summary>
        void OnLoginDialogLoaded(GameObject obj)
        {
            log.Info("OnLoginDialogLoaded: ", obj);
            mLoginController = obj.GetComponent<LoginController>();
            mLoginController.Init();

            Game.Inst.PauseLoadingScreen(true);
        }

        /// <summary>
        /// Puts the window into its loading state, then quits the game.
        /// </summary>
        public void OnLoginDialogCancelled()
        {
            mLoginController.LoadingState = true;
            Game.Inst.GameQuit();
        }

        /// <summary>
        /// RequiresGoogleLoginRefresh compares this against TimeSinceLastLogin_Google, in whatever
        /// units that value uses.
        /// </summary>
        const long GOOGLE_LOGIN_TIMEDIFF = 3000000;
    }
}
