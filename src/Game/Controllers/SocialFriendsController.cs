/*
 * Keeps the local user's friend list in step with friendship messages and turns persisted social,
 * alliance and battle events into feed entries. Init must run first: it creates the list, binds
 * the instances.social.friends context and sends an enum command. Messages reach
 * DispatchMessaging, where info records create, update or remove SocialFriendship objects and
 * limits records set the cap. Both paths end in UpdateFriendsCount, which rebuilds the counters
 * and mirrors them into the context. Online changes arrive through a static GameInfoRequestManager
 * event and through each friendship's own status request, and CreatePersistentNotification builds
 * localized feed text with click callbacks.
 */
namespace Game.Controllers
{
    using global::Game.Controllers.Social;
    using global::Game.Entity;
    using global::Game.UIControllers;
    using global::Game.UIControllers.PlayerFeed;
    using global::Game.Utils;
    using Lib.Core.Logging;
    using Lib.Core.Process;
    using Lib.Core.Utils;
    using Lib.Engine.GameData;
    using System;
    using System.Collections.Generic;
    using System.Text;

    /// <summary>
    /// Controller for managing Friends List.
    /// Controls adding and removal of Friends, as well as storage and retrieval of data associated with the Friends List and FeedManager.
    /// </summary>
    public class SocialFriendsController : GameController
    {
        public const string INSTANCE_CONTEXT_PATH = "instances.social.friends";
        private Lib.Engine.GameData.Context mInstancesContext;

        /// <summary>
        /// Holds only friendships that passed IsValid when added. An entry is removed when an info
        /// record reparses it as deleted.
        /// </summary>
        private List<SocialFriendship> mFriendsList;

        private FeedManager mFeedManager;

        /// <summary>
        /// Set only by a limits message, and zero until one arrives.
        /// </summary>
        private int mFriendshipLimit;

        private int mFriendsCount;
        /// <summary>
        /// Incremented on add and decremented on delete, and never recounted from the list.
        /// </summary>
        private int mFriendshipCount;
        private int mRequestsCount;
        private int mOnlineCount;
        /// <summary>
        /// Counts requested friendships that became accepted. SocialFriendship.ParseData raises it
        /// through the setter, and UpdateFriendsCount adds it to the request count in the context.
        /// </summary>
        private int mRequestAndAccept;

        public event Action<SocialFriendship> OnFriendshipAdded;
        public event Action<SocialFriendship> OnFriendshipChanged;
        public event Action OnFriendshipCountUpdated;

        /// <summary>
        /// Because this event is static, subscribers receive clicks from any instance of this
        /// controller.
        /// </summary>
        public static event Action<string, string> OnSocialFeedItemClicked;

        public FeedManager FeedManager { get { return mFeedManager; } }

        public override string ControllerTypeName { get { return "SocialFriendsController"; } }
        public override Context CurrentContext { get { return mInstancesContext; } }

        public List<SocialFriendship> Friendships { get { return mFriendsList; } }
        public int FriendsCount { get { return mFriendsCount; } }
        public int FriendshipCount { get { return mFriendshipCount; } }
        public int RequestsCount { get { return mRequestsCount; } }
        public int OnlineCount { get { return mOnlineCount; } }

        public int RequestAndAccept { get { return mRequestAndAccept; } set { mRequestAndAccept = value; } }
        /// <summary>
        /// Uses exact equality with the limit. Before a limits message the limit is 0, so an empty
        /// list reports full.
        /// </summary>
        public bool IsFull { get { return (mFriendsCount == mFriendshipLimit); } }

        #region Implementation

        private static Lib.Core.Logging.Logger log = Lib.Core.Logging.Log.GetLoggerForClass(typeof(global::Game.Controllers.SocialFriendsController));

        /// <summary>
        /// The context keys take the current counter values, which are all zero on a fresh
        /// instance. The enum command goes under the "0/0" key, the same key RequestFrienship uses.
        /// </summary>
        public override void Init()
        {
            base.Init();

            //Context
            mInstancesContext = Lib.Engine.GameData.Context.Root.Get(INSTANCE_CONTEXT_PATH);
            mInstancesContext["count"]      = mFriendshipCount;
            mInstancesContext["friends"]    = mFriendsCount;
            mInstancesContext["online"]     = mOnlineCount;
            mInstancesContext["requests"]   = mRequestsCount;
            mInstancesContext["requesAndAccept"] = mRequestAndAccept;

            //List of friendships
            mFriendsList = new List<SocialFriendship>();

            //First call to get data
            Singleton<RootView>.Inst.BaseComms.SendSocialFriendsCommand("0/0", "enum");

            mFeedManager = new FeedManager();

            // Dispose removes this handler; otherwise the static event would keep the controller
            // referenced.
            GameInfoRequestManager.OnOnlineStatusChange += HandleOnlineStatusChange;
        }

        public override void Dispose()
        {
            GameInfoRequestManager.OnOnlineStatusChange -= HandleOnlineStatusChange;

            base.Dispose(); 
        }

        /// <summary>
        /// Recounts from scratch, counting friendships that are both accepted and online; the
        /// argument is not read. For example, three accepted friends with two online, plus one
        /// online pending friend, give 2.
        /// </summary>
        public void UpdateOnlineCount(bool online)
        {
            mOnlineCount = 0;
            foreach (SocialFriendship frnd in Friendships)
            {
                if (frnd.IsAccepted
                    && frnd.IsOnline)
                {
                    ++mOnlineCount;
                }
            }
               
            mInstancesContext["online"] = mOnlineCount;
        }

        /// <summary>
        /// Rebuilds the counts in one pass: accepted or requested entries are friends, and pending
        /// entries are requests. 'limit' becomes the cap minus the open requests, so a cap of 50
        /// with 3 pending gives "47". requesAndAccept is the request count plus the accept counter.
        /// </summary>
        public void UpdateFriendsCount()
        {
            mFriendsCount = 0;
            mRequestsCount = 0;
            foreach (SocialFriendship frnd in Friendships)
            {
                if (frnd.IsAccepted
                    || frnd.IsRequested)
                {
                    ++mFriendsCount;
                }

                if (frnd.IsPending)
                {
                    ++mRequestsCount;
                }
            }

            mInstancesContext["friends"]    = mFriendsCount;
            mInstancesContext["requests"]   = mRequestsCount;
            mInstancesContext["requesAndAccept"] = mRequestsCount + mRequestAndAccept;
            CurrentContext["limit"]         = (mFriendshipLimit - mRequestsCount).ToString();

            // Listeners run after the context values are written, so they see the new numbers.
            if (OnFriendshipCountUpdated != null)
            {
                OnFriendshipCountUpdated();
            }
        }

        /// <summary>
        /// Turns the player id into the friendship key with MakeId and ignores unknown players.
        /// Only accepted friendships change the online count.
        /// </summary>
        public void HandleOnlineStatusChange(string playerId, bool status)
        {
            SocialFriendship frnd = Singleton<RootView>.Inst.SocialFriendsController.FindFriendshipById(SocialFriendship.MakeId(playerId));
            if (frnd != null)
            {
                frnd.SetOnlineStatus(status);
                if (frnd.IsAccepted)
                {
                    UpdateOnlineCount(status);
                }
            }
        }

        /// <summary>
        /// The SocialFriendship constructor runs in full, including its context writes and status
        /// request, before validity is checked. Only valid friendships are listed, counted and
        /// announced.
        /// </summary>
        private void AddFriendship(string id, string data)
        {
            SocialFriendship newFrnd = new SocialFriendship(id, data, this);
            if (newFrnd.IsValid)
            {
                Friendships.Add(newFrnd);

                mInstancesContext["count"] = ++mFriendshipCount;
                if (OnFriendshipAdded != null)
                {
                    OnFriendshipAdded(newFrnd);
                }
            }
        }

        /// <summary>
        /// Sends one space-separated request, "reqv &lt;id&gt; &lt;name&gt; &lt;vip&gt;
        /// &lt;allianceId&gt; &lt;level&gt; &lt;metaId&gt;". With the defaults, id 123 gives "reqv
        /// 123 none  0 0 0", where the empty vip leaves two spaces.
        /// </summary>
        public void RequestFrienship(string id, string name = "none", string allianceId = "0", int level = 0, int metaId = 0, string vip = "")
        {
            Singleton<RootView>.Inst.BaseComms.SendSocialFriendsCommand(
                "0/0", "reqv " + id + " " + name + " " + vip + " " + allianceId + " " + level + " " + metaId);
        }

        /// <summary>
        /// Looks up the player's details first; OnDataInfoReturned then sends the request with
        /// those values.
        /// </summary>
        public void RequstFriendshpByIdOnly(string id)
        {
            string getGameInfoCommand = Lib.Core.Utils.StringUtil.EmptyStringBuilder.Append("allianceId").Append(',').Append("playerName").Append(',').Append("allianceTag").Append(',').Append("allianceName").Append(',').Append("playerLevel").Append(',').Append("metaId").Append(',').Append("playerVIPRank").ToString();
            Lib.Core.Utils.Singleton<GameInfoRequestManager>.Inst.RequestGameInfo(id, getGameInfoCommand, Lib.Core.Utils.Singleton<GameInfoRequestManager>.Inst.CreateResponseCallback(new Lib.Core.Process.Delegate<IGameInfoResponse>(this.OnDataInfoReturned)), new GameInfoResponse<FriendsGameInfo>());
        }

        /// <summary>
        /// Writes each returned player's info into the controller's context and then sends one
        /// friend request per returned id, filled from that info.
        /// </summary>
        private void OnDataInfoReturned(IGameInfoResponse responseData)
        {
            foreach (string playerId in responseData.PlayerIds)
            {
                responseData.WriteToContext(playerId, CurrentContext);
                
                FriendsGameInfo playerInfo = ((FriendsGameInfo)responseData.GetPlayerInfo(playerId)).Clone();
                
                RequestFrienship(playerId, playerInfo.PlayerName, playerInfo.AllianceId, playerInfo.PlayerLevel, playerInfo.MetaId, playerInfo.PlayerVIPRank);
            }
        }


        /// <summary>
        /// Decrements the stored count whether or not Remove found the entry, so callers must pass
        /// a listed friendship.
        /// </summary>
        public void DeleteFriendship(SocialFriendship frnd)
        {
            mFriendsList.Remove(frnd);
            mInstancesContext["count"] = --mFriendshipCount;
        }

        /// <summary>
        /// Splits into at most four parts so the payload in part 3 keeps its own spaces; part 1 is
        /// the friendship id and part 2 the command. For example, "x 7/42 info a;b;c" gives id
        /// "7/42", command "info" and payload "a;b;c". Fewer than three parts throws, and unknown
        /// commands are ignored while true is still returned.
        /// </summary>
        public bool DispatchMessaging(string command)
        {
            string[] strArray = command.Split(new char[] { ' ' }, 4);

            log.Info("DispatchMessaging: " + strArray[1] + " " + command);
            switch (strArray[2])
            {
                case "limits": ResponseOnLimits(strArray); break;
                case "info": ResponseOnInfo(strArray); break;
            }

            return true;
        }

        /// <summary>
        /// An unknown id adds a new friendship from the payload, and a known id is reparsed and
        /// removed if it parses as deleted. OnFriendshipChanged fires for removed entries too,
        /// after the removal, and the counters are rebuilt in every case.
        /// </summary>
        private void ResponseOnInfo(string[] tokens)
        {
            log.Info("ResponseOnInfo: " + tokens[1] + " " + tokens[3]);
            SocialFriendship frnd = FindFriendshipById(tokens[1]);
            if (frnd == null)
            {
                AddFriendship(tokens[1], tokens[3]);
            }
            else
            {
                frnd.ParseData(tokens[3]);
                if (frnd.IsDeleted)
                    DeleteFriendship(frnd);

                if (OnFriendshipChanged != null)
                {
                    OnFriendshipChanged(frnd);
                }
            }

            UpdateFriendsCount();
        }


        /// <summary>
        /// Writes the raw cap first; UpdateFriendsCount then overwrites 'limit' with the cap minus
        /// the pending requests.
        /// </summary>
        private void ResponseOnLimits(string[] tokens)
        {
            mFriendshipLimit = int.Parse(tokens[3]);
            CurrentContext["limit"] = mFriendshipLimit.ToString();
            UpdateFriendsCount();
        }

        /// <summary>
        /// Searches linearly by friendship key and returns the first match. It returns null before
        /// Init or when nothing matches.
        /// </summary>
        public SocialFriendship FindFriendshipById(string id)
        {
            if (Friendships == null)
                return null;

            foreach (SocialFriendship frnd in Friendships)
            {
                if (frnd != null
                    && frnd.Id == id)
                    return frnd;
            }
            return null;
        }

        /// <summary>
        /// Takes a player id, not a friendship key, and returns true only for accepted friendships;
        /// requested or pending ones give false.
        /// </summary>
        public bool IsFriend(string id)
        {
            if (Friendships == null)
                return false;

            SocialFriendship frnd = FindFriendshipById(SocialFriendship.MakeId(id));
            if(frnd == null)
                return false;

            if (frnd.IsAccepted)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// persistTokens holds the event time at index 1 and an add-to-feed flag at index 2, where
        /// "0" means no feed entry. For alliance events it also holds the tag and name at indexes 3
        /// and 4. eventTokens[2] picks the event kind, and unknown kinds or a null FeedManager add
        /// nothing.
        /// </summary>
        public void CreatePersistentNotification(string[] persistTokens, string[] eventTokens)
        {
            if (FeedManager != null)
            {
                long time = long.Parse(persistTokens[1]);

                bool addToFeed = (persistTokens[2] != "0") ? true : false;

                switch (eventTokens[2])
                {
                    case "bxr":
                    {
                        StringBuilder ctxPathBuilder = Lib.Core.Utils.StringUtil.EmptyStringBuilder;
                        ctxPathBuilder.Length = 0;
                        // The battle log is looked up at instances.base.<id>, so id 991 gives
                        // "instances.base.991". Nothing is added when no context is found there.
                        string battleLogContextPath = ctxPathBuilder.Append("instances.base.").Append(eventTokens[3]).ToString();
                        Context battleLogContext = Context.Root.Get(battleLogContextPath);
                        if (battleLogContext != null)
                        {
                            string nameKey = "[/s.notification_BattleReport_lose_upper]";
                            string lowerKey = "[/s.notification_BattleReport_lose_lower]";
                            Context feedBuilder = Context.Root.Get("dialog.notificationController.feedBuilder");
                            // The feed builder context is shared across events, so the old name is
                            // cleared before this event sets one.
                            feedBuilder.ClearData("name");
                            string baseID = string.Empty;
                            string attackerID = string.Empty;
                            string outcome = "-1";
                            string attackerName = string.Empty;
                            string defenderName = string.Empty;
                            string defenderID = string.Empty;
                            battleLogContext.TryGetValue("winnerId", out defenderID);
                            battleLogContext.TryGetValue("outcome", out outcome);
                            battleLogContext.TryGetValue("winnerId", out baseID);
                            defenderID = baseID;

                            // Outcomes "0", "1" and "2" pick the lose, win and draw texts and put
                            // a name from the battle log into the builder, with underscores turned
                            // into spaces. Any other outcome is logged, keeps the lose texts and
                            // leaves the name cleared.
                            switch (outcome)
                            {
                                case "0":
                                    nameKey = "[/s.notification_BattleReport_lose_upper]";
                                    lowerKey = "[/s.notification_BattleReport_lose_lower]";
                                    if (baseID == attackerID)
                                    {
                                        battleLogContext.TryGetValue("loser", out attackerName);
                                        battleLogContext.TryGetValue("loserId", out defenderID);
                                    }
                                    else
                                    {
                                        battleLogContext.TryGetValue("winner", out attackerName);
                                    }
                                    attackerName = attackerName.Replace('_', ' ');
                                    feedBuilder["name"] = attackerName;
                                    break;

                                case "1":
                                    nameKey = "[/s.notification_BattleReport_win_upper]";
                                    lowerKey = "[/s.notification_BattleReport_win_lower]";
                                    if (baseID == attackerID)
                                    {
                                        battleLogContext.TryGetValue("winner", out defenderName);
                                    }
                                    else
                                    {
                                        battleLogContext.TryGetValue("loser", out defenderName);
                                        battleLogContext.TryGetValue("loserId", out defenderID);
                                    }
                                    defenderName = defenderName.Replace('_', ' ');
                                    feedBuilder["name"] = defenderName;
                                    break;

                                case "2":
                                    nameKey = "[/s.notification_BattleReport_draw_upper]";
                                    lowerKey = "[/s.notification_BattleReport_draw_lower]";
                                    if (baseID == attackerID)
                                    {
                                        battleLogContext.TryGetValue("winner", out attackerName);
                                    }
                                    else
                                    {
                                        battleLogContext.TryGetValue("loser", out attackerName);
                                        battleLogContext.TryGetValue("loserId", out defenderID);
                                    }
                                    attackerName = attackerName.Replace('_', ' ');
                                    feedBuilder["name"] = attackerName;
                                    break;

                                default:
                                    log.Error(string.Concat(new object[] { "Failed processing battle result [", eventTokens[3], "] -> invalid outcome: ", outcome }));
                                    break;
                            }

                            if (addToFeed)
                            {
                                // The entry text is the processed upper line, a space and the
                                // processed lower line. Clicking it requests the battle log
                                // details for the event id.
                                FeedManager.AddFeedData("BattleReport", Lib.Core.Utils.StringUtil.EmptyStringBuilder.Append(feedBuilder.Process(nameKey)).Append(" ").Append(feedBuilder.Process(lowerKey)).ToString(), time, Call.Make<string>(new Delegate<string>(OpenBattleLogWithId), eventTokens[3]), battleLogContextPath);
                            }
                        }
                        break;
                    }

                    // The four membership events share one layout, with tag and name taken from
                    // persistTokens. Created and joined open the alliance overview on click, while
                    // kicked and left have no click action.
                    case "cr":
                    {
                        Context feedBuilder = Context.Root.Get("dialog.notificationController.feedBuilder");
                        feedBuilder["tag"] = persistTokens[3];
                        feedBuilder["name"] = persistTokens[4];
                        if (addToFeed)
                        {
                            FeedManager.AddFeedData("Alliance", feedBuilder.Process("[/s.feed_alliance_PlayerCreatedAlliance]"), time, Call.Make<string>(new Delegate<string>(OnAllianceNotificationClick), "overview"), string.Empty);
                        }
                        break;
                    }

                    case "j":
                    {
                        Context feedBuilder = Context.Root.Get("dialog.notificationController.feedBuilder");
                        feedBuilder["tag"] = persistTokens[3];
                        feedBuilder["name"] = persistTokens[4];
                        if (addToFeed)
                        {
                            FeedManager.AddFeedData("Alliance", feedBuilder.Process("[/s.feed_alliance_PlayerJoinedAlliance]"), time, Call.Make<string>(new Delegate<string>(OnAllianceNotificationClick), "overview"), string.Empty);
                        }
                        break;
                    }

                    case "ki":
                    {
                        Context feedBuilder = Context.Root.Get("dialog.notificationController.feedBuilder");
                        feedBuilder["tag"] = persistTokens[3];
                        feedBuilder["name"] = persistTokens[4];
                        if (addToFeed)
                        {
                            FeedManager.AddFeedData("Alliance", feedBuilder.Process("[/s.feed_alliance_PlayerKickedAlliance]"), time, null, string.Empty);
                        }
                        break;
                    }

                    case "lf":
                    {
                        Context feedBuilder = Context.Root.Get("dialog.notificationController.feedBuilder");
                        feedBuilder["tag"] = persistTokens[3];
                        feedBuilder["name"] = persistTokens[4];
                        if (addToFeed)
                        {
                            FeedManager.AddFeedData("Alliance", feedBuilder.Process("[/s.feed_alliance_PlayerLeftAlliance]"), time, null, string.Empty);
                        }
                        break;
                    }

                    // Uses the alliance dialog's builder rather than the notification builder. Any
                    // value other than "0" at eventTokens[3] means the permit was received, and
                    // the click opens the roster.
                    case "acp":
                    {
                        Context feedBuilder = Context.Root.Get("dialog.allianceController.feedBuilder");
                        bool permitReceived = eventTokens[3] != "0";
                        if (addToFeed)
                        {
                            FeedManager.AddFeedData("Alliance", feedBuilder.Process(permitReceived ? "[/s.feed_captain_permit_received]" : "[/s.feed_captain_permit_revoked]"), time, Call.Make<string>(new Delegate<string>(OnAllianceNotificationClick), "roster"), string.Empty);
                        }
                        break;
                    }

                    case "frd":
                    {
                        int change;
                        // Needs at least ten tokens and a change code from -3 to 3 other than 0.
                        // For example, "2" passes, while "0", "4" or "x" skip the event.
                        if ((eventTokens.Length > 9) && int.TryParse(eventTokens[4], out change) && (change != 0) && (Math.Abs(change) < 4))
                        {
                            // isMe compares the user id at index 3 with the local user. Index 6 is
                            // the display name, and index 7 is a comma list whose second part,
                            // when present, is the tag.
                            bool isMe = Singleton<Config>.Inst.USER_ID == eventTokens[3];
                            string userID = eventTokens[3];
                            Context feedBuilder = Context.Root.Get("dialog.notificationController.feedBuilder");
                            feedBuilder.ClearData("name");
                            feedBuilder["name"] = eventTokens[6].Replace('_', ' ');
                            string[] allianceParts = eventTokens[7].Split(new char[] { ',' });
                            if (allianceParts.Length > 1)
                            {
                                feedBuilder["tag"] = allianceParts[1];
                            }
                            if (addToFeed)
                            {
                                string feedType = "Social";
                                string nameKey = string.Empty;
                                string tab = string.Empty;
                                // The change codes are 1 for a request, -1 for accepted and 2 for
                                // cancelled. -2 means declined, list full or timed out, depending
                                // on the state at index 9, and 3 or -3 means removal. Only code 1
                                // changes the feed type. Codes 1 and -1 link to the user at index
                                // 3, and the rest link to the user at index 5.
                                switch (change)
                                {
                                    case 1:
                                        if (isMe)
                                        {
                                            nameKey = "[/s.feed_friendship_request_sent]";
                                            feedType = "FriendSend";
                                            tab = "friends";
                                        }
                                        else
                                        {
                                            nameKey = "[/s.feed_friendship_request_received]";
                                            feedType = "FriendReceive";
                                            tab = "requests";
                                        }
                                        break;

                                    case -1:
                                        nameKey = isMe ? "[/s.feed_friendship_received_request_accepted]" : "[/s.feed_friendship_sent_request_accepted]";
                                        tab = "friends";
                                        break;

                                    case 2:
                                        nameKey = isMe ? "[/s.feed_friendship_cancelled]" : "[/s.feed_friendship_received_request_canceled]";
                                        tab = "playerinfo";
                                        userID = eventTokens[5];
                                        break;

                                    case -2:
                                    {
                                        int state = int.Parse(eventTokens[9]);
                                        if (state == FriendshipInfo.FS_NOTFIT)
                                        {
                                            // A full list seen from the local side gives an empty
                                            // key, so no entry is added below.
                                            nameKey = isMe ? string.Empty : "[/s.feed_player_list_full]";
                                        }
                                        else if (state == FriendshipInfo.FS_TIMEDOUT)
                                        {
                                            nameKey = isMe ? "[/s.feed_friendship_request_timeout_me]" : "[/s.feed_friendship_request_timeout_other]";
                                        }
                                        else
                                        {
                                            nameKey = isMe ? "[/s.feed_friendship_received_request_declined]" : "[/s.feed_friendship_sent_declined]";
                                        }
                                        tab = "playerinfo";
                                        userID = eventTokens[5];
                                        break;
                                    }

                                    case 3:
                                    case -3:
                                        nameKey = isMe ? "[/s.feed_friendship_remove]" : "[/s.feed_friendship_canceled_by_other]";
                                        userID = eventTokens[5];
                                        tab = "playerinfo";
                                        break;
                                }
                                if (nameKey.Length > 0)
                                {
                                    // A click passes the chosen tab and player id to
                                    // OnFriendsNotificationClick.
                                    FeedManager.AddFeedData(feedType, feedBuilder.Process(nameKey), time, Call.Make<string, string>(new Delegate<string, string>(OnFriendsNotificationClick), tab, userID), string.Empty);
                                }
                            }
                        }
                        break;
                    }
                }
            }
        }

        private void OnAllianceNotificationClick(string tab)
        {
            Singleton<GameEventManager>.Inst.OnAllianceNotificationClick(tab);
        }

        /// <summary>
        /// With no subscribers to the static event, the click does nothing.
        /// </summary>
        public void OnFriendsNotificationClick(string tab, string playerId)
        {
            if (OnSocialFeedItemClicked != null)
            {
                OnSocialFeedItemClicked(tab, playerId);
            }
        }

        private void OpenBattleLogWithId(string id)
        {
            Singleton<RootView>.Inst.BaseComms.RequestBattleLogDetails(id);
        }

        #endregion
    }
}
