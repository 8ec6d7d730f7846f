/*
 * Runs the two server calls of account linking through the framework comms on RootView.
 * GetBaseComparison sends the new login's credentials with the device platform, and its reply is
 * parsed into one AccountBaseData per user and passed to OnBaseComparisonReceived;
 * StartAccountLinking then sends the user id to keep with the same credentials and reports the
 * reply through OnAccountLinkComplete. Failed replies from either call go to OnError with a fixed
 * string key and a message. The callbacks are public delegate fields that the caller sets before
 * starting a request, and unset completion callbacks are skipped with a warning.
 */
using System;
using System.Collections.Generic;
using Game.Comms.Framework;
using Game.Entity;
using Game.Platform;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Core.Utils;
using MiniJSON;
using System.Linq;
using Lib.Engine.Utils;

namespace Game.UIControllers.AccountLinking
{
    public class AccountLinkingController : Lib.Core.Process.Disposable
    {
        static Lib.Core.Logging.Logger log = Lib.Core.Logging.Log.GetLoggerForClass(typeof(AccountLinkingController));

        /// <summary>
        /// Holds the last parsed comparison result.
        /// </summary>
        private List<AccountBaseData> mBaseDataList;

        /// <summary>
        /// One account candidate from the comparison reply; freshAccount and isLocalAccount are
        /// derived during parsing, not read from the JSON.
        /// </summary>
        public struct AccountBaseData
        {
            public int id;
            public string name;
            public int level;
            public int planetId;
            public int totalCoins;
            public bool freshAccount;
            public bool isLocalAccount;
        }

        public Action<List<AccountBaseData>> OnBaseComparisonReceived;
        public Action<FrameworkResponse> OnAccountLinkComplete;
        public Action<string, string> OnError; // name of error, message

        public void StartAccountLinking(string keepingUserid, string platform, string authType, string authData)
        {
            log.Info("StartAccountLinking. KeepUserId: ", keepingUserid, ", platform: ", platform, ", authType: ", authType);

            // The final-confirmation funnel stage is logged before the request goes out, so it is
            // recorded even if the request later fails.
            AccountLinkingAnalytics.LogFunnelStage_FinalUserConfirmation(keepingUserid);

            Dictionary<string, string> requestParams = new Dictionary<string, string>();
            requestParams.Add("keepingUserid", keepingUserid);
            requestParams.Add("platform", platform);
            requestParams.Add("auth_type", authType);
            requestParams.Add("auth_data", authData);

            // Serialised as a flat JSON object of the four string fields.
            var payload = MiniJSON.Json.Serialize(requestParams);

            Singleton<RootView>.Inst.FrameworkComms.PutAccountLink(payload, Call<FrameworkResponse>.Make(OnAccountLinkCompleteInternal));
        }

        private void OnAccountLinkCompleteInternal(FrameworkResponse response)
        {
            log.Info("OnAccountLinkCompleteInternal");
            if (response.Successful)
                log.Info("Successfully account linked!");
            else
            {
                // An empty reply body is reported as " no data " in the log and in the error text.
                var reason = string.IsNullOrEmpty(response.Data) ? " no data " : response.Data;
                log.Info("Failed to account link: ", reason);
                // On failure OnError fires first, and OnAccountLinkComplete below still receives
                // the failed response.
                if (OnError != null)
                    OnError("[/s.accountlink_id_conflict]", "Account Link Failed: " + reason);
            }
            
            if (OnAccountLinkComplete != null)
                OnAccountLinkComplete(response);
            else
                log.Warn("Account Link Completed but no Callback is set");
        }

        public void GetBaseComparison(string platform, string authType, string authData)
        {
            log.Info("GetBaseComparison Platform: ", platform, ", AuthType: ", authType);

            Singleton<RootView>.Inst.FrameworkComms.GetAccountLink(platform, authType, authData, Singleton<ClientProperties>.Inst.GetDevicePlatform().ToString(), Call<FrameworkResponse>.Make(OnBaseComparisonReceivedInternal));
        }

        private void OnBaseComparisonReceivedInternal(FrameworkResponse response)
        {
            log.Info("OnBaseComparisonReceived. Successful: ", response.Successful);
            
            // Only a successful reply is parsed; a failed one passes its raw data into the error
            // message.
            if (response.Successful)
            {
                mBaseDataList = ParseBaseDataFromJSON(response.Data);
                log.Info("mBaseDataList.Count = ", mBaseDataList.Count);
                
                if (OnBaseComparisonReceived != null)
                    OnBaseComparisonReceived(mBaseDataList);
                else
                    log.Warn("Account Link Completed but no Callback is set");
            }
            else
            {
                log.Error("Failed to get framework login response - ", response.Data );

                if (OnError != null)
                    OnError("[/s.accountlink_id_conflict]", "Account Link Failed: " + response.Data);
            }
        }

        public static List<AccountBaseData> ParseBaseDataFromJSON(string data)
        {
            log.Info("ParseBaseDataFromJSON: ", data);     

            List<AccountBaseData> basedataList = new List<AccountBaseData>();

            // The reply must be a JSON object keyed by user id; anything else yields an empty
            // list.
            var dataObject = MiniJSON.Json.Deserialize(data) as Dictionary<string,object>;
            if(dataObject == null)
            {
                log.Error("base data json is null");
                return basedataList;
            }

            foreach(var userFrameworkData in dataObject){

                AccountBaseData basedata;
                basedata = new AccountBaseData();
                // The id comes from the object key, not from any userid field inside: the key
                // "10184" holding userid 2000 gives id 10184. A non-numeric key makes int.Parse
                // throw and ends the whole parse.
                basedata.id = int.Parse(userFrameworkData.Key);

                var userFramework = userFrameworkData.Value as Dictionary<string, object>; 
                // Entries whose value is not an object are skipped, so the list can be shorter
                // than the key count.
                if (userFramework == null)
                {
                    log.Error("basedata is null");
                    continue;
                }

                object nickname;
                if (userFramework.TryGetValue("nickname", out nickname) && nickname != null)
                    basedata.name = nickname.ToString();
                else
                    basedata.name = "No name received";

                // Missing values default to level -1, planetId 0 and totalCoins 0.
                basedata.level = JSONUtils.GetValueAsInt(userFramework, "level", -1);
                basedata.planetId = JSONUtils.GetValueAsInt(userFramework, "planetId", 0);
                basedata.totalCoins = JSONUtils.GetValueAsInt(userFramework, "totalCoins", 0);

                // A planetId of 0, including a missing one, marks the account as fresh; planetId
                // 101 gives freshAccount false.
                if(basedata.planetId == 0)
                    basedata.freshAccount = true;
                else
                    basedata.freshAccount= false;
                
                // Flags the entry that matches the configured local user id.
                if(basedata.id == Singleton<Config>.Inst.USER_ID_INT)
                    basedata.isLocalAccount= true;
                else 
                    basedata.isLocalAccount= false;


                basedataList.Add(basedata);
            }
            return basedataList;
        }

        protected void LOCAL_FAKE_GetBaseComparison()
        {
            // Feeds a fixed two-account reply through the normal success handler without a server
            // call; its first entry parses to id 1000, level 1, planetId 101 and 10300 coins.
            FrameworkResponse response = new FrameworkResponse();
            response.Successful = true;
            response.Data = "{\"1000\":{\"userid\":1000,\"nickname\":\"Hello\",\"level\":1,\"planetId\":101,\"totalCoins\":10300},\"10184\":{\"userid\":2000,\"nickname\":\"Jam\",\"level\":2,\"planetId\":202,\"totalCoins\":2}}";
            OnBaseComparisonReceivedInternal(response);
        }

    }
}
