/*
 * Runs the Google-only login path: a button press asks the framework for the account links on this
 * base, and the JSON reply decides between two routes. If a Google link is listed, the user is
 * logged in through the Google platform, the login preference is saved on success, and the game is
 * reloaded. Otherwise the account-linking dialog is queued and started on its Google flow. After
 * the reload, OnAccountSwitchComplete checks the primary login type and runs the callback given to
 * Init, so Init has to be called before the button is used.
 */
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.UIManagement;
using System;
using System.Collections.Generic;
using Game.Accounts;
using Game.Entity;
using MiniJSON;
using UnityEngine;
using com.belvora.net.proto;
using Action = System.Action;

namespace Game.UIControllers.AccountLinking
{
    public class LoginControllerGoogleOnly : DialogController
    {
        private static readonly Logger log = Log.GetLoggerForClass(typeof(LoginControllerGoogleOnly));
        /// <summary>
        /// Set by Init and invoked only from OnAccountSwitchComplete, after the game reload; if it
        /// is null the reload finishes without notifying anyone.
        /// </summary>
        private Action mCallbackOnLoginComplete;

        public void Init(Action callbackAfterGoogleIsPrimaryAccount)
        {
            mCallbackOnLoginComplete = callbackAfterGoogleIsPrimaryAccount;
        }

        public void GoogleButtonClicked()
        {
            log.Info("Google Button Clicked. Requesting Active Accounts from Framework");    
            // The reply arrives asynchronously in OnGetActiveLinks.
            Singleton<RootView>.Inst.FrameworkComms.GetActiveLinks(Call<global::Game.Comms.Framework.FrameworkResponse>.Make(this.OnGetActiveLinks));
        }

        public void OnGetActiveLinks(global::Game.Comms.Framework.FrameworkResponse response)
        {
            log.Info("OnGetActiveLinks");
            // A failed framework call is only logged; no login, reload or dialog follows.
            if (!response.Successful)
            {
                log.Error("OnGetActiveLinks:: FrameworkResponse Success = false");
                return;
            }

            log.Info("OnGetActiveLinks::data received from framework:", response.Data);

            // The cast gives null when the data is not a JSON object, and the method then ends
            // without logging.
            Dictionary<string, object> json = Json.Deserialize(response.Data) as Dictionary<string, object>;
            if (json != null)
            {
                object activeLinksRaw;
                // A missing key and an explicit null value are both treated as failures and stop
                // here.
                if (!json.TryGetValue("activeLinks", out activeLinksRaw) || activeLinksRaw == null)
                {
                    log.Remote("CRITICAL.OnGetActiveLinks.ValidateLinks", "Could not get activeLinks from json");
                    return;
                }
                DebugUtils.Assert(activeLinksRaw is List<object>, "Unexpected type for activeLinks: ", (activeLinksRaw == null ? "null" : activeLinksRaw.GetType().FullName));

                // The explicit cast throws if the value is not a List<object>, whatever the assert
                // above reports.
                List<object> activeLinksList = (List<object>)activeLinksRaw;
                // Contains uses object equality, which for strings compares by value. For example,
                // ["fbid","gpid"] takes the login branch and ["fbid"] opens the linking dialog.
                if (activeLinksList.Contains("gpid"))
                {
                    log.Info("This base has a Google account linked");
                    // re-log-into this account and reload
                    Singleton<UserAccountManager>.Inst.Login(AuthPlatform.gpl, OnUserLoggedInReadyForReload);
                }
                else
                {
                    log.Info("No Google account linked to this base");

                    // Spawn Account Linking dialog
                    SpawnAccountLinkingDialog();
                }
            }
        }

        /// <summary>
        /// The reload runs whether the login succeeded or failed; only the saved login preference
        /// depends on success.
        /// </summary>
        private void OnUserLoggedInReadyForReload(UserAccountManager.LoginData data, UserAccountManager.LoginResult result)
        {
            if (result == UserAccountManager.LoginResult.Success)
            {
                // Update Login Controller
                Singleton<GameLoginController>.Inst.PrimaryLoginType = data.socialNetwork;
                // Persists the primary login type copied from the login data, so the Google choice
                // is still set after the reload below.
                Singleton<GameLoginController>.Inst.SaveLoginPreference();
            }
            else
            {
                log.Info("OnUserLoggedInReadyForReload failed");
            }

            // The handler is attached before ReloadGame so it is in place when the reload
            // completes.
            Game.Inst.GameReloadCallback += OnAccountSwitchComplete;
            Game.Inst.ReloadGame("Switch to Google Account");
        }

        public void SpawnAccountLinkingDialog()
        {
            log.Info("SpawnAccountLinkingDialog");
            Singleton<UIManager>.Inst.QueueDialog(
                "Account Linking",
                "GameAssets/UI/Prefabs/Desktop/AccountLinking/AccountLinkingDialog.prefab",
                Call<GameObject>.Make(this.OnAccountLinkingDialogLoaded),
                RootView.LAYER_PRIMARY_DIALOGS
                );
        }

        /// <summary>
        /// Called when the queued prefab has loaded; it needs an AccountLinkingDialogController on
        /// the root object.
        /// </summary>
        public void OnAccountLinkingDialogLoaded(GameObject go)
        {
            AccountLinkingDialogController aldc =  go.GetComponent<AccountLinkingDialogController>();
            if (aldc)
            {
                aldc.Init(AccountLinkType.GooglePlayGames);
                // Starts the dialog's Google flow at once, so the user does not have to press
                // Google a second time.
                aldc.OnGooglePlusClicked();                
            }
            else
            {
                log.Error("OnAccountLinkingDialogLoaded. Cannot get DialogController");
            }            
        }

        public void OnAccountSwitchComplete()
        {
            log.Info("OnAccountSwitchComplete - Google");

            // A mismatch is only logged; the stored callback still runs afterwards.
            if (Singleton<GameLoginController>.Inst.PrimaryLoginType != AuthPlatform.gpl)
            {
                log.Error("Current Account Type ", Singleton<GameLoginController>.Inst.PrimaryLoginType, " does not match expected type AuthPlatform.gpl");
            }

            log.Info("OnAccountSwitchComplete callback - ", mCallbackOnLoginComplete);
            if (mCallbackOnLoginComplete != null)
            {
                mCallbackOnLoginComplete();
            }
        }
    }
}
