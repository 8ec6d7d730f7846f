/*
 * Opens a customer-service page for a player. Launch stores the caller's user info and copies it,
 * with the fixed app settings, into the external helper's input data. It then gets the page URL
 * from that helper and opens it in the system browser or the in-app WebView, depending on
 * Config.FORCE_EXTERNAL_WEBVIEW.
 */
using Game;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Core.Utils;
using UnityEngine;

namespace Lib.Engine.Platform.DHUnion
{
    public static class DHCustomerService
    {
        private static Logger log = Log.GetLoggerForClass(typeof(DHCustomerService));

        public struct AppConfig
        {
            public string Hostname;
            public string TokenPath;
            public string LoginPath;
            public int GameId;
            public string SecretKey;
            public string AreaId;
        }

        /// <summary>
        /// Fixed settings shared by every Launch call; Launch passes on AreaId, GameId and
        /// SecretKey from them.
        /// </summary>
        private static AppConfig mAppConfig = new AppConfig()
        {
            Hostname = "https://service.example/mobile1/identity",
            TokenPath = "/get_token",
            LoginPath = "/login",
            GameId = 3,
            SecretKey = "YOUR_SECRET_KEY",
            AreaId = "01"
        };

        public struct UserInfo
        {
            public string Userid;
            public string Nickname;
            public int Level;
        }

        /// <summary>
        /// User from the most recent Launch call; each call replaces it before the helper input is
        /// filled.
        /// </summary>
        private static UserInfo mUserInfo;
        private const int GET_TOKEN_HTTP_REQUEST_ID = 24545434;

        public static void Launch(UserInfo user)
        {
            log.Info("Launch userid:", user.Userid, " username: ", user.Nickname);

            mUserInfo = user;

           Dianhun.DianhunServiceData dianhunInput = new Dianhun.DianhunServiceData();
            dianhunInput.AreaID = mAppConfig.AreaId;
            dianhunInput.GameID = mAppConfig.GameId;
            dianhunInput.Level = mUserInfo.Level;
            dianhunInput.NickName = mUserInfo.Nickname;
            dianhunInput.UserID = mUserInfo.Userid;
            dianhunInput.SecretKey = mAppConfig.SecretKey;

            var url = Dianhun.DianhunService.GetWebViewContentUrl(dianhunInput);
            log.Info("url: ", url);

            if (Singleton<Config>.Inst.FORCE_EXTERNAL_WEBVIEW)
            {
                log.Info("opening url in external browser. url:", url);
                Application.OpenURL(url);
            }
            else
            {
                log.Info("opening url in internal browser. url:", url);
                // Both callbacks only write trace lines: one with the current URL when a page
                // finishes loading, and one when the view closes.
                Singleton<WebView>.Inst.Load(url, Call.Make(OnWebViewPageLoaded), Call.Make(OnWebViewClosed));
            }
        }

        private static void OnWebViewPageLoaded()
        {
            log.Trace("OnWebViewPageLoaded current url:", Singleton<WebView>.Inst.GetCurentUrl());
        }

        private static void OnWebViewClosed()
        {
            log.Trace("OnWebViewClosed");
        }
    }
}
