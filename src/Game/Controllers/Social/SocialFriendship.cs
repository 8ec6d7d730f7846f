/*
 * Models one friendship between the local user and another player, built from a
 * semicolon-separated record and kept in step with the parent controller. The constructor seeds a
 * data context for the friendship and parses the record into two FriendshipInfo slots. It then
 * asks GameInfoRequestManager for the other player's online status. Later records go through
 * ParseData or UpdatePlayerInfo, and both rewrite the context through SetupPlayersContext, which
 * may start or stop a single expiry timer. The state predicates compare the local and other
 * player's states against FriendshipInfo constants, and they feed the parent's counters and the
 * sort order in CompareTo.
 */
namespace Game.Controllers.Social
{
    using global::Game.Entity;
    using global::Game.UIControllers;
    using global::Game.Utils;
    using Lib.Core.Process;
    using Lib.Core.Utils;
    using Lib.Engine.Event;
    using Lib.Engine.GameData;
    using System;

    public class SocialFriendship : Lib.Core.Process.Disposable, IComparable
    {
        private global::Game.Controllers.SocialFriendsController mParentController;
        private Lib.Engine.GameData.Context mContext;
        /// <summary>
        /// Holds at most one timer, because StartTimer stops any previous one before it creates the
        /// next.
        /// </summary>
        private Lib.Engine.Event.ProgressProcess mTimer;
        private bool mOnline;
        private string mId = string.Empty;
        /// <summary>
        /// Built as the parent path plus '.' and the id, so id "7/42" gives
        /// "instances.social.friends.7/42"; exposed through ContextPath.
        /// </summary>
        private string mContextPath = string.Empty;
        /// <summary>
        /// Both sides are kept in record order, and FirstPlayer and OtherPlayer decide on each call
        /// which side is the local user.
        /// </summary>
        private FriendshipInfo mPlayerOne;
        private FriendshipInfo mPlayerTwo;
        private long mAcceptTime;

        /// <summary>
        /// Context defaults are written before parsing, so keys that SetupPlayersContext does not
        /// set, such as frndId and online "0", keep them. ParseData must come before the status
        /// request, because OtherPlayer reads the parsed slots.
        /// </summary>
        public SocialFriendship(string id, string data, global::Game.Controllers.SocialFriendsController parent)
        {
            this.mId = id;
            this.mParentController = parent;
            this.mContextPath = Lib.Core.Utils.StringUtil.EmptyStringBuilder.Append("instances.social.friends").Append(".").Append(this.mId).ToString();
            this.mContext = this.mParentController.CurrentContext.Get(this.Id);
            this.mContext["frndId"] = id;
            this.mContext["type"] = "SocialFriendship";
            this.mContext["playerName"] = string.Empty;
            this.mContext["allianceTag"] = string.Empty;
            this.mContext["allianceName"] = string.Empty;
            this.mContext["playerLevel"] = string.Empty;
            this.mContext["lastSeen"] = Lib.Core.Utils.OSTime.GetUTCTime().ToString();
            this.mContext["online"] = "0";
            this.ParseData(data);
            string getGameInfoCommand = Lib.Core.Utils.StringUtil.EmptyStringBuilder.Append("status").ToString();
            Lib.Core.Utils.Singleton<GameInfoRequestManager>.Inst.RequestGameInfo(this.OtherPlayer.Id, getGameInfoCommand, "os", Lib.Core.Utils.Singleton<GameInfoRequestManager>.Inst.CreateResponseCallback(new Lib.Core.Process.Delegate<IGameInfoResponse>(this.OnDataOnlineReturned)), new GameInfoResponse<PlayerOnlineGameInfo>());
        }

        /// <summary>
        /// Accepted friendships sort first, then online before offline, then by the other player's
        /// name. For example, an accepted online "Zed" sorts before an accepted offline "Ann", and
        /// any accepted entry sorts before any non-accepted one.
        /// </summary>
        public int CompareTo(object x)
        {
            global::Game.Controllers.Social.SocialFriendship friendship = x as global::Game.Controllers.Social.SocialFriendship;
            if (this.IsAccepted == friendship.IsAccepted)
            {
                if (this.IsOnline == friendship.IsOnline)
                {
                    return this.PlayerName.CompareTo(friendship.PlayerName);
                }
                if (this.IsOnline)
                {
                    return -1;
                }
                return 1;
            }
            if (this.IsAccepted)
            {
                return -1;
            }
            return 1;
        }

        /// <summary>
        /// The record is split on ';': index 1 and index 2 are the two player records and index 5
        /// is the accept time, so fewer than six fields throws. Existing FriendshipInfo objects are
        /// reparsed in place rather than replaced.
        /// </summary>
        public void ParseData(string data)
        {
            string[] fields = data.Split(new char[] { ';' });
            // The requested state is captured before reparsing so that a change from requested to
            // accepted can be detected. On the first parse, from the constructor, both slots are
            // null and no change is counted.
            bool hadPlayers = (this.mPlayerOne != null) && (this.mPlayerTwo != null);
            bool wasRequested = false;
            if (hadPlayers)
            {
                wasRequested = this.IsRequested;
            }
            if (this.mPlayerOne == null)
            {
                this.mPlayerOne = new FriendshipInfo(fields[1]);
            }
            else
            {
                this.mPlayerOne.ParseData(fields[1]);
            }
            if (this.mPlayerTwo == null)
            {
                this.mPlayerTwo = new FriendshipInfo(fields[2]);
            }
            else
            {
                this.mPlayerTwo.ParseData(fields[2]);
            }
            this.mAcceptTime = long.Parse(fields[5]);
            this.SetupPlayersContext();
            // The parent recounts every accepted, online friendship in its list, and the flag
            // passed in does not change the result.
            this.mParentController.UpdateOnlineCount(this.mOnline);
            // For example, if before the update the local state was FS_ACCEPT and the other
            // FS_PENDING, and afterwards both are at least FS_ACCEPT, RequestAndAccept rises by
            // one.
            if ((hadPlayers && wasRequested) && this.IsAccepted)
            {
                this.mParentController.RequestAndAccept++;
            }
        }

        /// <summary>
        /// Each returned player's data is written into this friendship's context before its online
        /// flag is applied. The parent's online count is rebuilt only for accepted friendships,
        /// since only those are counted.
        /// </summary>
        private void OnDataOnlineReturned(IGameInfoResponse responseData)
        {
            foreach (string playerId in responseData.PlayerIds)
            {
                responseData.WriteToContext(playerId, this.CurrentContext);
                global::Game.Utils.PlayerOnlineGameInfo playerInfo = (global::Game.Utils.PlayerOnlineGameInfo) responseData.GetPlayerInfo(playerId);
                this.SetOnlineStatus(playerInfo.online);
                if (this.IsAccepted)
                {
                    this.mParentController.UpdateOnlineCount(this.mOnline);
                }
            }
        }

        /// <summary>
        /// Sends "&lt;userId&gt; plstate &lt;FS_DELETE&gt;" under this friendship id and stops the
        /// timer. The object stays in the parent's list until an info record parses as deleted and
        /// ResponseOnInfo calls DeleteFriendship.
        /// </summary>
        public void Delete()
        {
            string content = Lib.Core.Utils.StringUtil.EmptyStringBuilder.Append(Lib.Core.Utils.Singleton<Config>.Inst.USER_ID).Append(" plstate ").Append(FriendshipInfo.FS_DELETE).ToString();
            Singleton<RootView>.Inst.HydraComms.SendSocialFriendsCommand(this.Id, content);
            this.StopTime();
        }

        /// <summary>
        /// The context data is cleared before the parent reference is dropped, because the clear
        /// goes through the parent's context. After this, methods that reach the parent, such as
        /// ParseData, can no longer run.
        /// </summary>
        public override void Dispose()
        {
            this.mParentController.CurrentContext.ClearData(this.Id);
            this.mParentController = null;
            this.StopTime();
            base.Dispose();
        }

        /// <summary>
        /// The first ':'-separated field picks which player is updated, and the whole string, id
        /// included, goes to that player's parser. An id that matches neither slot updates the
        /// second slot.
        /// </summary>
        public void UpdatePlayerInfo(string data)
        {
            string[] fields = data.Split(new char[] { ':' });
            this.GetPlayerById(fields[0]).ParseData(data);
            this.SetupPlayersContext();
        }

        /// <summary>
        /// Copies the other player's details into the context, while the 'state' key takes the
        /// local player's state. A countdown of the other player's Time plus 1 (3600 gives 3601)
        /// runs while either side is pending and neither is deleted; otherwise any timer is
        /// stopped.
        /// </summary>
        private void SetupPlayersContext()
        {
            FriendshipInfo otherPlayer = this.OtherPlayer;
            this.mContext["playerId"] = otherPlayer.Id;
            this.mContext["otherState"] = otherPlayer.State;
            // An alliance tag of "0" means no tag. Otherwise the tag is wrapped in HTML-entity
            // brackets, giving for example "&#91;ABC&#93;Name".
            this.mContext["playerName"] = (otherPlayer.AllianceTag != "0") ? ("&#91;" + otherPlayer.AllianceTag + "&#93;" + otherPlayer.Name) : otherPlayer.Name;
            this.mContext["playerLevel"] = otherPlayer.Level;
            this.mContext["allianceTag"] = otherPlayer.AllianceTag;
            this.mContext["allianceName"] = otherPlayer.AllianceName;
            this.SetLastSeen();
            this.mContext["state"] = this.FirstPlayer.State;
            if (!this.IsDeleted && ((otherPlayer.State == FriendshipInfo.FS_PENDING) || (this.FirstPlayer.State == FriendshipInfo.FS_PENDING)))
            {
                this.StartTimer(otherPlayer.Time + 1.0f, this.CurrentContext, Lib.Core.Process.Call.Make(new Lib.Core.Process.Delegate(this.OnCompleteExpireCountdown)));
            }
            else
            {
                this.StopTime();
            }
        }

        /// <summary>
        /// Stops the previous timer before registering the new one, so one friendship never has two
        /// countdowns registered.
        /// </summary>
        private Lib.Engine.Event.ProgressProcess StartTimer(float time, Lib.Engine.GameData.Context context, Lib.Core.Process.Call onComplete)
        {
            this.StopTime();
            this.mTimer = new Lib.Engine.Event.ProgressProcess();
            this.mTimer.Init(onComplete, time, 0.0f, context);
            Lib.Core.Utils.Singleton<Scheduler>.Inst.Register(this.mTimer);
            return this.mTimer;
        }

        private void StopTime()
        {
            if (this.mTimer != null)
            {
                Lib.Core.Utils.Singleton<Lib.Engine.Event.Scheduler>.Inst.SafeUnregisterAndDispose<Lib.Engine.Event.ProgressProcess>(ref this.mTimer);
            }
        }

        public void SetLastSeen()
        {
            // LastSeen is divided by 1000, so 5000 becomes 5. SetOnlineStatus passes the UTC clock
            // undivided, which means LastSeen is held in thousandths of that clock's unit.
            FriendsController.setTimeContext(this.OtherPlayer.LastSeen / 1000L, "lastSeen", this.mContext);
        }

        public void SetOnlineStatus(bool online)
        {
            // Going offline stamps lastSeen with the current UTC time, while going online leaves
            // lastSeen unchanged.
            this.mOnline = online;
            if (!this.mOnline)
            {
                FriendsController.setTimeContext(Lib.Core.Utils.OSTime.GetUTCTime(), "lastSeen", this.mContext);
            }
            this.mContext["online"] = this.mOnline ? "1" : "0";
        }

        private void OnCompleteExpireCountdown()
        {
            this.StopTime();
        }

        /// <summary>
        /// Puts the numerically smaller user id first, so both players derive the same key. For
        /// example, local user 42 and player 7 give "7/42", and equal ids give "42/42". Both ids
        /// must parse as int, or FormatException is thrown.
        /// </summary>
        public static string MakeId(string plId)
        {
            string userId = Lib.Core.Utils.Singleton<Config>.Inst.USER_ID;
            if (int.Parse(userId) < int.Parse(plId))
            {
                return Lib.Core.Utils.StringUtil.EmptyStringBuilder.Append(userId).Append("/").Append(plId).ToString();
            }
            return Lib.Core.Utils.StringUtil.EmptyStringBuilder.Append(plId).Append("/").Append(userId).ToString();
        }

        public global::Game.Controllers.SocialFriendsController ParentController
        {
            get
            {
                return this.mParentController;
            }
        }

        public Lib.Engine.GameData.Context CurrentContext
        {
            get
            {
                return this.mContext;
            }
        }

        public string Id
        {
            get
            {
                return this.mId;
            }
        }

        public string ContextPath
        {
            get
            {
                return this.mContextPath;
            }
        }

        /// <summary>
        /// Returns the first slot when its id differs from the local user's id; otherwise it
        /// returns the second slot.
        /// </summary>
        private FriendshipInfo OtherPlayer
        {
            get
            {
                if (this.mPlayerOne.Id != Lib.Core.Utils.Singleton<Config>.Inst.USER_ID)
                {
                    return this.mPlayerOne;
                }
                return this.mPlayerTwo;
            }
        }

        /// <summary>
        /// Returns the slot that holds the local user. If neither slot matches, it returns the
        /// second slot, so it and OtherPlayer still name different slots.
        /// </summary>
        private FriendshipInfo FirstPlayer
        {
            get
            {
                if (this.mPlayerOne.Id == Lib.Core.Utils.Singleton<Config>.Inst.USER_ID)
                {
                    return this.mPlayerOne;
                }
                return this.mPlayerTwo;
            }
        }

        public FriendshipInfo GetPlayerById(string id)
        {
            if (this.mPlayerOne.Id == id)
            {
                return this.mPlayerOne;
            }
            return this.mPlayerTwo;
        }

        public string PlayerId
        {
            get
            {
                return this.OtherPlayer.Id;
            }
        }

        public string PlayerName
        {
            get
            {
                return this.OtherPlayer.Name;
            }
        }

        public string AllianceId
        {
            get
            {
                return this.OtherPlayer.AllianceId;
            }
        }

        public string AllianceTag
        {
            get
            {
                return this.OtherPlayer.AllianceTag;
            }
        }

        public bool IsActive
        {
            get
            {
                return (this.IsAccepted || this.IsRequested);
            }
        }

        public bool IsInactive
        {
            get
            {
                return ((this.IsPending || this.IsDeleted) || !this.IsValid);
            }
        }

        /// <summary>
        /// Relies on the numeric order of the FS_ constants, since both states must be at or above
        /// FS_ACCEPT.
        /// </summary>
        public bool IsAccepted
        {
            get
            {
                return ((this.FirstPlayer.State >= FriendshipInfo.FS_ACCEPT) && (this.OtherPlayer.State >= FriendshipInfo.FS_ACCEPT));
            }
        }

        public bool IsRequested
        {
            get
            {
                return ((this.FirstPlayer.State == FriendshipInfo.FS_ACCEPT) && (this.OtherPlayer.State == FriendshipInfo.FS_PENDING));
            }
        }

        public bool IsPending
        {
            get
            {
                return (this.FirstPlayer.State == FriendshipInfo.FS_PENDING);
            }
        }

        public bool IsValid
        {
            get
            {
                return (this.FirstPlayer.State >= FriendshipInfo.FS_PENDING);
            }
        }

        public bool IsIgnored
        {
            get
            {
                return ((this.OtherPlayer.State == FriendshipInfo.FS_IGNORE) || (this.OtherPlayer.State == FriendshipInfo.FS_FOE));
            }
        }

        public bool IsNoFit
        {
            get
            {
                return (this.OtherPlayer.State == FriendshipInfo.FS_NOTFIT);
            }
        }

        /// <summary>
        /// One side at or below FS_DELETE is enough.
        /// </summary>
        public bool IsDeleted
        {
            get
            {
                return ((this.OtherPlayer.State <= FriendshipInfo.FS_DELETE) || (this.FirstPlayer.State <= FriendshipInfo.FS_DELETE));
            }
        }

        public bool IsTimeout
        {
            get
            {
                return (this.OtherPlayer.State == FriendshipInfo.FS_TIMEDOUT);
            }
        }

        public bool IsOnline
        {
            get
            {
                return this.mOnline;
            }
        }

        public bool WasAccepted
        {
            get
            {
                return (this.mAcceptTime > 0L);
            }
        }

        /// <summary>
        /// Reads the first stored slot rather than FirstPlayer, so the result depends on record
        /// order and not on which side is local; IsRequestDeclined does the same with the second
        /// slot.
        /// </summary>
        public bool IsRequestCanceled
        {
            get
            {
                return (!this.WasAccepted && (this.mPlayerOne.State < FriendshipInfo.FS_PENDING));
            }
        }

        public bool IsRequestDeclined
        {
            get
            {
                return (!this.WasAccepted && (this.mPlayerTwo.State < FriendshipInfo.FS_PENDING));
            }
        }
    }
}
