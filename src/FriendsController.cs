using System;
using System.Collections.Generic;
using System.Linq;
using Game.Controllers;
using Game.Controllers.Base;
using Game.Entity;
using Lib.Core;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.GameData;

/// <summary>
/// Keeps the whitelist and foelist ids in step with server pushes and mirrors each listed player as
/// a child context under "whitelist" or "foelist", which starts with placeholder values until game
/// info arrives.
/// </summary>
public class FriendsController : Game.Controllers.Base.BaseObjectController
{
    private const string WHITELIST_ROOT = "whitelist";
    private const string WHITELIST_TAG = "WhitelistPlayer";
    private const string FOE_ROOT = "foelist";
    private const string FOE_TAG = "FoelistPlayer";

    // Fired on response from INST_WLADD if the id wasn't already in the list, with argument playerId.
    public Action<string> OnAddedToWhitelist;

    // Fired on response from INST_WLREMOVE (only if it was successful), with argument playerId.
    public Action<string> OnRemovedFromWhitelist;

    // Fired on response from INST_FLADD if the id wasn't already in the list, with argument playerId.
    public Action<string> OnAddedToFoelist;

    // Fired on response from INST_FLREMOVE (only if it was successful), with argument playerId.
    public Action<string> OnRemovedFromFoelist;

    // Fired if a response from Qb has updated the whitelist player info for a player in the players list.
    public Action<Game.Utils.IGameInfoResponse> OnPlayerDataUpdate;

    #region List properties (assigned on WLLIST response)

    private List<string> mFoelist = new List<string>();
    private List<string> mWhitelist = new List<string>();

    #endregion List properties

    private string mLoadingString = string.Empty;

    #region Initialization

    public override void Init(BaseController controller, string context, bool isPlacement)
    {
        base.Init(controller, context, isPlacement);

        // Proxy to this instance
        Lib.Engine.GameData.Context.Root["/instances.base.WhiteList"] = ">!/" + context;

        // Resolved once at init, so every new player context shows the same loading text until its
        // data is written.
        mLoadingString = Lib.Engine.GameData.Context.Root.Process("[/s.common_dialog_loading]");
    }

    #endregion Initialization

    #region Dispatch

    public override bool DispatchEvent(string[] tokens)
    {
        // tokens[2] picks the list kind and tokens[3] holds the ';'-separated ids, so "a;;b;"
        // gives ["a","b"] because empty entries are dropped.
        switch (tokens[2])
        {
            case "wl": // whitelist
                ResponseOnWhitelist(tokens[3].Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries));
                return true;
            case "fl": // foelist
                ResponseOnFoelist(tokens[3].Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries));
                return true;
            default:
                return base.Dispatch(tokens);
        }
    }

    #endregion Dispatch

    #region Public methods for accessing response data

    public List<string> Whitelist { get { return mWhitelist; } }
    public List<string> Foelist { get { return mFoelist; } }
    public string FoelistPath { get { return StringUtil.EmptyStringBuilder.Append(FullContextStr).Append(".").Append(FOE_ROOT).ToString(); } }

    public bool IsWhitelisted(string playerId)
    {
        return mWhitelist.Contains(playerId);
    }

    public bool IsFoelisted(string playerId)
    {
        return mFoelist.Contains(playerId);
    }

    /// <summary>
    /// Sends a request to add a player to the whitelist. Fires OnAddedToWhitelist on a successful request.
    /// </summary>
    /// <param name="playerId">ID of the player to add</param>
    /// <returns>True if the request will be sent, false for an invalid action (invalid id or id already in list)</returns>
    public bool AddToWhitelist(string playerId)
    {
        // A missing "cap" reads as 0, which makes every add fail and show the popup, even when the
        // list is empty.
        if (mWhitelist.Count >= CurrentContext.GetValueOrElse("cap", 0))
        {
            Singleton<Game.UIControllers.GameEventManager>.Inst.AddPopupDialog("whcl", "/dialog.messagebox.whcl", null, string.Empty, string.Empty, "UIAssets/Prefabs/UI/Popups/GenericPopupDialog.prefab", RootView.LAYER_WARNING_DIALOGS);
            return false;
        }

        if (!mWhitelist.Contains(playerId))
        {
            // The local list and context are changed at once, before any reply, because the server
            // sends nothing back on success.
            mWhitelist.Add(playerId);

            Comms.AddToWhitelist(Id, playerId);

            CreateContextForPlayer(playerId, WHITELIST_ROOT, WHITELIST_TAG);

            // VCProto INST_WLADD do not response if successful.
            if (OnAddedToWhitelist != null)
                OnAddedToWhitelist(playerId);

            return true;
        }
        else
        {
            return false;
        }
    }

    /// <summary>
    /// Sends a request to remove a player from the whitelist. Only removes the player from the list if
    /// the response is successful, OnRemovedFromWhitelist fires on success.
    /// </summary>
    /// <param name="playerId">ID of the player to remove</param>
    /// <returns>True if a request was sent, false for an invalid action (invalid id or id is not in list)</returns>
    public bool RemoveFromWhitelist(string playerId)
    {
        // Remove both checks membership and removes, so an id that is not in the list sends no
        // request and fires no event.
        if (mWhitelist.Remove(playerId))
        {
            Comms.RemoveFromWhitelist(Id, playerId);

            ClearContextForPlayer(playerId, WHITELIST_ROOT);

            // VCProto INST_WLREMOVE do not response if successful.
            if (OnRemovedFromWhitelist != null)
                OnRemovedFromWhitelist(playerId);

            return true;
        }
        else
        {
            return false;
        }
    }

    /// <summary>
    /// Sends a request to add a player to the foelist. Fires OnAddedToFoelist on a successful request.
    /// </summary>
    /// <param name="playerId">ID of the player to add</param>
    /// <returns>True if the request will be sent, false for an invalid action (invalid id or id already in list)</returns>
    public bool AddToFoelist(string playerId)
    {
        // Uses "foeCap", not "cap", but shows the popup under the same "whcl" key as the
        // whitelist.
        if (mFoelist.Count >= CurrentContext.GetValueOrElse("foeCap", 0))
        {
            Singleton<Game.UIControllers.GameEventManager>.Inst.AddPopupDialog("whcl", "/dialog.messagebox.focl", null, string.Empty, string.Empty, "UIAssets/Prefabs/UI/Popups/GenericPopupDialog.prefab", RootView.LAYER_WARNING_DIALOGS);
            return false;
        }

        if (!mFoelist.Contains(playerId))
        {
            mFoelist.Add(playerId);

            Comms.AddToFoelist(Id, playerId);

            CreateContextForPlayer(playerId, FOE_ROOT, FOE_TAG);

            // VCProto INST_FLADD do not response if successful.
            if (OnAddedToFoelist != null)
                OnAddedToFoelist(playerId);

            return true;
        }
        else
        {
            return false;
        }
    }

    /// <summary>
    /// Sends a request to remove a player from the foelist. Only removes the player from the list if
    /// the response is successful, OnRemovedFromFoelist fires on success.
    /// </summary>
    /// <param name="playerId">ID of the player to remove</param>
    /// <returns>True if a request was sent, false for an invalid action (invalid id or id is not in list)</returns>
    public bool RemoveFromFoelist(string playerId)
    {
        if (mFoelist.Remove(playerId))
        {
            Comms.RemoveFromFoelist(Id, playerId);

            ClearContextForPlayer(playerId, FOE_ROOT);

            // VCProto INST_FLREMOVE do not response if successful.
            if (OnRemovedFromFoelist != null)
                OnRemovedFromFoelist(playerId);

            return true;
        }
        else
        {
            return false;
        }
    }
    #endregion Public methods for accessing response data

    #region Private methods for internal responses/updates

    private void ResponseOnWhitelist(string[] whitelist)
    {
        // The server list replaces the local one outright, so ids added locally but missing here
        // are dropped.
        var list = new List<string>(whitelist);

        // Remove stale user contexts
        for (int i = 0; i < mWhitelist.Count; ++i)
        {
            if (!list.Contains(mWhitelist[i]))
                ClearContextForPlayer(mWhitelist[i], WHITELIST_ROOT);
        }

        // Create new user contexts
        for (int i = 0; i < list.Count; ++i)
        {
            if (!mWhitelist.Contains(list[i]))
                CreateContextForPlayer(list[i], WHITELIST_ROOT, WHITELIST_TAG);
        }

        // Assigned last because both loops above compare against the old list.
        mWhitelist = list;
    }

    private void ResponseOnFoelist(string[] foelist)
    {
        var list = new List<string>(foelist);

        // Remove stale user contexts
        for (int i = 0; i < mFoelist.Count; ++i)
        {
            if (!list.Contains(mFoelist[i]))
                ClearContextForPlayer(mFoelist[i], FOE_ROOT);
        }

        // Create new user contexts
        for (int i = 0; i < list.Count; ++i)
        {
            if (!mFoelist.Contains(list[i]))
                CreateContextForPlayer(list[i], FOE_ROOT, FOE_TAG);
        }

        mFoelist = list;
    }


    /// <summary>
    /// Every field is reset to a placeholder, so calling this for an id that already has a context
    /// wipes any info loaded for it.
    /// </summary>
    private void CreateContextForPlayer(string playerId, string contextPath = "whitelist", string tag = "WhitelistPlayer")
    {
        var con = CurrentContext.Get(contextPath);
        var newCon = con.Get(playerId);

        newCon["id"] = playerId;
        newCon["name"] = mLoadingString;
        newCon["hasLoaded"] = 0;
        newCon["isDeleted"] = 0;
        newCon["type.tag"] = tag;
        newCon["playerName"] = string.Empty;
        newCon["allianceTag"] = string.Empty;
        newCon["allianceName"] = string.Empty;
        newCon["playerLevel"] = string.Empty;
        newCon["allianceId"] = string.Empty;
        newCon["playerVIPRank"] = VIPIncentivesController.GetVIPLevelPath(string.Empty);
    }

    private void ClearContextForPlayer(string playerId, string contextPath = "whitelist")
    {
        Context con = CurrentContext.Get(contextPath);

        // Flag the existing context for deletion (to handle race conditions where internal context is held).
        var playerCon = con.Exists(playerId) as Context;
        // The context is flagged before its data is cleared, so anything still holding a reference
        // sees isDeleted = 1 rather than a half-cleared entry.
        if (playerCon != null)
        {
            playerCon["isDeleted"] = 1;
            con.ClearData(playerId);
        }
    }

    /// <summary>
    /// Sends two requests, one for profile fields and one for online status; each reply is written
    /// only into contexts that already exist.
    /// </summary>
    public void RequestFoeInfo(string playerId)
    {
        string DATA = StringUtil.EmptyStringBuilder.Append("playerName").Append(',').Append("allianceId").Append(',')
                         .Append("allianceTag").Append(',').Append("allianceName").Append(',').Append("playerLevel").Append(',')
                         .Append("playerLastSeen").ToString();
        Singleton<Game.Utils.GameInfoRequestManager>.Inst.RequestGameInfo(playerId,
                                                                DATA,
                                                                Singleton<Game.Utils.GameInfoRequestManager>.Inst.CreateResponseCallback(OnPlayerDataReturned),
                                                                new Game.Utils.GameInfoResponse<Game.Utils.WhitelistGameInfo>());

        Singleton<Game.Utils.GameInfoRequestManager>.Inst.RequestGameInfo(playerId,
                                                       "status",
                                                       "os",
                                                        Singleton<Game.Utils.GameInfoRequestManager>.Inst.CreateResponseCallback(OnDataOnlineReturned),
                                                       new Game.Utils.GameInfoResponse<Game.Utils.PlayerOnlineGameInfo>());

    }

    #region Update Player Data
    private void OnDataOnlineReturned(Game.Utils.IGameInfoResponse responseData)
    {
        WriteGameInfo(responseData, CurrentContext.Get(FOE_ROOT));
    }

    private void OnPlayerDataReturned(Game.Utils.IGameInfoResponse responseData)
    {
        // A player can be on both lists, so the reply is written into both roots; ids not present
        // under a root are skipped.
        WriteGameInfo(responseData, CurrentContext.Get(WHITELIST_ROOT));
        WriteGameInfo(responseData, CurrentContext.Get(FOE_ROOT));

        if (OnPlayerDataUpdate != null)
            OnPlayerDataUpdate(responseData);
    }

    private void WriteGameInfo(Game.Utils.IGameInfoResponse responseData, Context con)
    {
        for (int i = 0; i < responseData.PlayerIds.Count(); ++i)
        {
            var id = responseData.PlayerIds.ElementAt(i);

            var playerCon = con.Exists(id) as Context;
            if (playerCon == null)
                continue;

            if (responseData.WriteToContext(id, playerCon))
                WriteNameAndLastSeenContext(playerCon);
        }
    }

    public void RequestGameInfo()
    {
        string DATA = StringUtil.EmptyStringBuilder.Append("playerName").Append(',').Append("allianceTag").ToString();

        // With an empty list no request is sent, so OnDataReturned never runs.
        if (mWhitelist != null && mWhitelist.Count > 0)
        {
            var sb = StringUtil.EmptyStringBuilder;
            for (int i = 0; i < mWhitelist.Count; ++i)
                sb.Append(mWhitelist[i]).Append(',');
            // Drops the trailing comma, so ids a, b give "a,b". This is only reached when at least
            // one id was appended.
            sb.Length--;

            Singleton<Game.Utils.GameInfoRequestManager>.Inst.RequestGameInfo(sb.ToString(),
                                                                DATA,
                                                                Singleton<Game.Utils.GameInfoRequestManager>.Inst.CreateResponseCallback(OnDataReturned),
                                                                new Game.Utils.GameInfoResponse<Game.Utils.WhitelistGameInfo>());
        }
    }

    private void OnDataReturned(Game.Utils.IGameInfoResponse responseData)
    {
        // don't have to request confirmation that its there because the controller owns the only copy of the whitelist. 
        var whitelistCon = CurrentContext.Get(WHITELIST_ROOT);
        for (int i = 0; i < mWhitelist.Count; ++i)
        {
            var id = mWhitelist[i];
            // Get is used instead of Exists because every id in mWhitelist was given a context
            // when it was added or synced.
            var playerCon = whitelistCon.Get(id);

            if (responseData.WriteToContext(id, playerCon))
                WriteNameAndLastSeenContext(playerCon);
        }
    }

    private void WriteNameAndLastSeenContext(Context playerContext)
    {
        // A missing tag is treated like "0", so the name shows without an alliance prefix.
        if (playerContext.GetValueOrElse("allianceTag", "0") == "0")
            playerContext["name"] = "[playerName:N]";
        else
            playerContext["name"] = "[[allianceTag]] [playerName:N]";

        playerContext["hasLoaded"] = 1;

        // Calculate the time offset from now with the string received.
        var lastSeenStr = string.Empty;
        if (playerContext.TryGetValue("playerLastSeen", out lastSeenStr) && lastSeenStr != string.Empty)
        {
            // Divided by 1000 before the subtraction, so the value must come in units 1000 times
            // finer than OSTime.GetUTCTime. A non-numeric string throws here.
            setTimeContext(Convert.ToInt64(lastSeenStr) / 1000, "lastSeen", playerContext);
        }
    }

    // leech from player controller to "process" the time, might be a better place for this instead on utils cs.
    public static void setTimeContext(long value, string name, Context context)
    {
        long currServerTime = OSTime.GetUTCTime();
        // Stores the elapsed time, not the timestamp. For example, now 5000 and value 4700 stores
        // "300".
        long seenTime = currServerTime - value;

        context.ClearData(name);
        context[name] = seenTime.ToString();
    }
    #endregion Update Player Data

    #endregion Private methods for internal responses/updates
}
