/*
 * Sends player profile data and login, signup and payment events to DHSDKHelper, but only while
 * the config flag FORCE_DHUNION_LOGIN is on; with the flag off, each public method only logs.
 * Profile data comes from the root view's player info and from context paths, is flattened into a
 * string map and is serialized to JSON. Login tracking sets the track user id before any event is
 * sent.
 */
using UnityEngine;

using System.Collections.Generic;

using Lib.Core.Logging;
using Lib.Core.Utils;

using Lib.Engine.GameData;

using MiniJSON;
using Game.Controllers.Base;

public static class DHUtils 
{
    private static Logger log = Log.GetLoggerForClass(typeof(DHUtils));

    /// <summary>
    /// Every value is stored as a string. A missing VIP rank, alliance name or coin balance falls
    /// back to the 0, "none" or 0 passed to GetValueOrElse. A name such as "Red Fox" is sent as
    /// "Red_Fox".
    /// </summary>
    private static string GetGameUserInfoPayload()
    {
        var playerInfo = Singleton<Game.Entity.RootView>.Inst.BaseControl.PlayerInfo;

        var data = new Dictionary<string, string>();

		data["roleId"] = Singleton<Game.Config>.Inst.USER_ID;
		data["roleName"] = playerInfo.PlayerName.Replace(' ', '_');
        data["roleLevel"] = playerInfo.PlayerLevel.ToString();
        data["roleVipLevel"] = Context.Root.Get("instances.base.VIP").GetValueOrElse("current.rank", 0).ToString();
        data["userGuild"] = Context.Root.Get("instances.base.BaseAlliance").GetValueOrElse("current.info.name", "none").ToString();
        data["roleBalance"] = Context.Root.Get("instances.base.Coins").GetValueOrElse("cur", 0).ToString();
        data["areaName"] = playerInfo.SectorId.ToString();

        string ret = Json.Serialize(data);

        log.Info("GetGameUserInfoPayload: ", ret);

        return ret;
    }

    public static void SetGameUserInfo(string key)
    {
        log.Info("SetGameUserInfo key:", key);

        // The JSON payload is built only inside this check, so no player state is read while
        // tracking is off.
        if (Singleton<Game.Config>.Inst.FORCE_DHUNION_LOGIN)
        {
            DHSDKHelper.setGameUserInfo(key, GetGameUserInfoPayload());
        }
    }

    public static void DHTrackLogin(string userid, bool isNew)
    {
        log.Info("DHTrackLogin userid:", userid, ", isNew: ", isNew, ", enabled: ", Singleton<Game.Config>.Inst.FORCE_DHUNION_LOGIN);

        if (Singleton<Game.Config>.Inst.FORCE_DHUNION_LOGIN)
        {
            // The user id is set before the events so that they are attributed to it. A new player
            // produces signup, createRole and then login, and a returning player produces only
            // login; all of them share one empty payload.
            DHSDKHelper.setTrackUserId(userid);

            var payload = new Dictionary<string, string>();

            if (isNew)
            {
                DHSDKHelper.track("signup", payload);
                DHSDKHelper.track("createRole", payload);
            }

            DHSDKHelper.track("login", payload);
        }
    }

    public static Dictionary<string, string> BuildDHTrackPaymentPayload(string orderId, string revenue, string productId)
    {
        // Each key is fixed and added once, so Add cannot throw. Currency, virtual currency and
        // payment type are constants, and revenue is passed through as the caller's string.
        var ret = new Dictionary<string, string>();

        ret.Add("orderId", orderId);
        ret.Add("revenue", revenue);
        ret.Add("productId", productId);
        ret.Add("currency", "CNY");
        ret.Add("virtualCurrency", string.Empty);
        ret.Add("paymentType", "AppStore");

        return ret;
    }

    /// <summary>
    /// Takes a map such as the one BuildDHTrackPaymentPayload returns and sends it unchanged as the
    /// "pay" event.
    /// </summary>
    public static void DHTrackPayment(Dictionary<string, string> payload)
    {
        log.Info("DHTrackPayment enabled: ", Singleton<Game.Config>.Inst.FORCE_DHUNION_LOGIN);

        if (Singleton<Game.Config>.Inst.FORCE_DHUNION_LOGIN)
        {
            DHSDKHelper.track("pay", payload);
        }
    }
}
