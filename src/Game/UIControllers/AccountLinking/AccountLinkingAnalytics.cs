/*
 * Records each step of the account-linking flow as a funnel event named account_linking, with a
 * phase of start, step, end or cancel, a step name and a data string. Every helper passes through
 * LogAnalyticsData, which writes a local log line and forwards the same values to
 * AnalyticsService.
 */
using System;
using Game.Accounts;
using Lib.Core.Logging;
using Lib.Core.Utils;
using Lib.Engine.Analytics;

namespace Game.UIControllers.AccountLinking
{
    public class AccountLinkingAnalytics
    {
        static Lib.Core.Logging.Logger log = Lib.Core.Logging.Log.GetLoggerForClass(typeof(AccountLinkingAnalytics));

        public static void LogFunnelStage_OpenDialog()
        {
            // Used when no primary login has been set.
            string primary_login = "not set";

            if (Singleton<GameLoginController>.Inst.PrimaryLoginSet)
                primary_login = Singleton<GameLoginController>.Inst.PrimaryLoginType.ToString();

            // add user id here
            string userId = Singleton<Config>.Inst.USER_ID;
            // The data is the login type and the configured user id joined by a colon, such as
            // "not set:" followed by the id.
            LogAnalyticsData("account_linking", "start", "open_dialog", primary_login  + ":" + userId);
        }

        public static void LogFunnelStage_SelectNetwork(com.belvora.net.proto.AuthPlatform network)
        {
            LogAnalyticsData("account_linking", "step", "select_network", network.ToString()); 
        }

        public static void LogFunnelStage_LoggedIn(com.belvora.net.proto.AuthPlatform network, bool successful)
        {
            LogAnalyticsData("account_linking", "step", "logged_in", network.ToString());
        }

        public static void LogFunnelStage_CompareBasesShown(string userids)
        {
            // A null input is sent as an empty string, as in the other helpers that take text.
            if (userids == null) userids = String.Empty;
            LogAnalyticsData("account_linking", "step", "compare_bases", userids);

        }

        public static void LogFunnelStage_EmptyRemoteAccount()
        {
            LogAnalyticsData("account_linking", "step", "empty_remote_account", String.Empty);
        }

        public static void LogFunnelStage_BaseSelected() 
        {
            LogAnalyticsData("account_linking", "step", "base_selected", String.Empty);
        }

        public static void LogFunnelStage_ConfirmSelection()
        {
            LogAnalyticsData("account_linking", "step", "confirm_selection", String.Empty);
        }

        public static void LogFunnelStage_FinalUserConfirmation(string selectedId)
        {
            if (selectedId == null) selectedId = String.Empty;
            LogAnalyticsData("account_linking", "step", "final_user_confirmation", selectedId);
        }

        public static void LogFunnelStage_AccountLinkComplete(bool successful)
        {
            // The outcome is sent as the bool's text, True or False.
            LogAnalyticsData("account_linking", "end", "account_link_complete", successful.ToString());
        }

        public static void LogFunnelStage_UserClose()
        {
            LogAnalyticsData("account_linking", "cancel", "close_account_linking", String.Empty);
        }

        /// <summary>
        /// Single path for all stages, so the local log and the analytics service always receive
        /// identical values.
        /// </summary>
        private static void LogAnalyticsData(string name, string phase, string step, string data)
        {
            log.Info("LogAnalyticsData: Name: ", name, ", phase: ", phase, " step: ",step, ", data: ", data);
            Singleton<AnalyticsService>.Inst.LogFunnel(name, phase, step, data);
        }

    }
}
