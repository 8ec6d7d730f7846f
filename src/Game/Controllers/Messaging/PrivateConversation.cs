/*
 * Models one private conversation between the current user and another player. It holds both
 * player records, the local message list and a Context that the UI reads. ParseData takes a
 * semicolon record, refreshes the players and then may ask the parent to delete the conversation
 * or add a local bounce-back message. It then mirrors player fields into the context and raises
 * OnConversationStateChanges. Messages arrive through AddMessage and are capped at the parent's
 * MessagesLimit. Read and count updates keep the unread total, and notifications, in step. Server
 * commands are strings of the form "<userId> <verb> <arg>". Dispose clears the context and
 * detaches from the parent.
 */
using System.Collections.Generic;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.GameData;
using Game.Controllers.Base;
using Game.Entity;
using Game.UIControllers;
using Game.UIControllers.MessagingDialog;
using Game.UIControllers.PlayerInfo;
using Game.UIControllers.PlayerFeed;
using UnityEngine;
using Lib.Engine.UIManagement;

namespace Game.Controllers.Messaging
{
    public class PrivateConversation : Disposable, System.IComparable
    {
        public static int COL_NONE = 0;
        public static int COL_LIMITED = 1;
        public static int COL_FULL = 2;
        /// <summary>
        /// Localisation keys resolved through mContext.Process when a bounce-back message is built.
        /// </summary>
        public static string MSG_BOUNCE_DELETED = "[/s.private_msg_deleted:U]";
        public static string MSG_BOUNCE_IGNORE = "[/s.private_msg_ignore:U]";
        public static string MSG_BOUNCE_FULL = "[/s.private_msg_full:U]";
        public static string MSG_BOUNCE_SUSPEND = "[/s.private_msg_other_player_suspended:U]";

        private string mId = string.Empty;
        private PrivateMessagingController mParentController;
        private Context mContext;
        private List<PrivateMessage> mMessagesList;
        private long mTime;
        private int mUnreadMessages;
        private long mLastMessageTime;
        private string mContextPath = string.Empty;
        private ConversationPlayInfo mPlayerOne;
        private ConversationPlayInfo mPlayerTwo;
        private bool mFakeMessageDiaplyed = false;
        private bool mIsShown = false;

        /// <summary>
        /// The context is filled with defaults before ParseData so SetupPlayersContext and the UI
        /// find every key. ParseData may already call DeleteConversation on the parent during
        /// construction.
        /// </summary>
        public PrivateConversation(string id, string data, PrivateMessagingController parent)
        {
            mId = id;
            mParentController = parent;
            
            mContextPath = StringUtil.EmptyStringBuilder
                .Append("instances.messaging")
                .Append(".")
                .Append(mId).ToString();
            mContext = mParentController.CurrentContext.Get(Id);
            mContext["id"] = id;
            mContext["type"] = "PrivateConversation";
            mContext["count"] = "0";
            mContext["unreadMessages"] = "0";
            mContext["msgTimer"] = 0;

            ParseData(data);
        }

        /// <summary>
        /// Received passes the message with its batch index and total; culled fires for the oldest
        /// message dropped by the limit.
        /// </summary>
        public event System.Action<PrivateMessage, int, int> OnPrivateMessageRecieved;
        public event System.Action<PrivateMessage> OnPrivateMessageCulled;
        public event System.Action OnConversationStateChanges;

        public PrivateMessagingController ParentController
        {
            get
            {
                return mParentController;
            }
        }

        public Context CurrentContext
        {
            get
            {
                return mContext;
            }
        }

        public string Id
        {
            get
            {
                return mId;
            }
        }
        public int UnreadMessages
        {
            get
            {
                return mUnreadMessages;
            }
        }
        public string ContextPath
        {
            get
            {
                return mContextPath;
            }
        }

        public List<PrivateMessage> Messages
        {
            get
            {
                return mMessagesList;
            }
        }

        /// <summary>
        /// Returns whichever record is not the logged-in user. If neither id matches, OtherPlayer
        /// gives mPlayerOne and FirstPlayer gives mPlayerTwo.
        /// </summary>
        private ConversationPlayInfo OtherPlayer
        {
            get
            {
                if (mPlayerOne.Id != Singleton<Config>.Inst.USER_ID)
                {
                    return mPlayerOne;
                }
                else
                {
                    return mPlayerTwo;
                }
            }
        }

        private ConversationPlayInfo FirstPlayer
        {
            get
            {
                if (mPlayerOne.Id == Singleton<Config>.Inst.USER_ID)
                {
                    return mPlayerOne;
                }
                else
                {
                    return mPlayerTwo;
                }
            }
        }

        /// <summary>
        /// Any id other than mPlayerOne's, including unknown ones, resolves to mPlayerTwo.
        /// </summary>
        public ConversationPlayInfo GetPlayerById(string id)
        {
            if (mPlayerOne.Id == id)
            {
                return mPlayerOne;
            }
            else
            {
                return mPlayerTwo;
            }
        }

        public string PlayerId
        {
            get
            {
                return OtherPlayer.Id;
            }
        }

        public string PlayerName
        {
            get
            {
                return OtherPlayer.Name;
            }
        }

        public string VIPRank
        {
            get
            {
                return OtherPlayer.VIPRank;
            }
        }

        public string AllianceId
        {
            get
            {
                return OtherPlayer.AllianceId;
            }
        }

        public string AllianceTag
        {
            get
            {
                return OtherPlayer.AllianceTag;
            }
        }

        public long ReciviedTime
        {
            get
            {
                return mTime;
            }
        }

        public bool IsAccepted
        {
            get
            {
                return FirstPlayer.State == ConversationPlayInfo.PLS_ACCEPT;
            }
        }

        public bool IsPending
        {
            get
            {
                return FirstPlayer.State == ConversationPlayInfo.PLS_PENDING;
            }
        }

        /// <summary>
        /// True for pending (0) and accepted (1); every negative ended state is invalid.
        /// </summary>
        public bool IsValid
        {
            get
            {
                return FirstPlayer.State >= ConversationPlayInfo.PLS_PENDING;
            }
        }

        public bool IsIgnored
        {
            get
            {
                return OtherPlayer.State == ConversationPlayInfo.PLS_IGNORE;
            }
        }

        public bool IsNoFit
        {
            get
            {
                return OtherPlayer.State == ConversationPlayInfo.PLS_NOTFIT;
            }
        }

        /// <summary>
        /// Sorts conversations with more unread messages first, then those with the later user Time
        /// first. Example: A has 3 unread, B has 1, and A.CompareTo(B) = 1.CompareTo(3) = -1, so A
        /// comes first. On a tie with times 200 and 100, -(200.CompareTo(100)) = -1, again putting
        /// A first.
        /// </summary>
        public int CompareTo(object x)
        {
            var conversation = x as PrivateConversation;

            int res = conversation.UnreadMessages.CompareTo(UnreadMessages);
            if (res == 0)
            {
                return - FirstPlayer.Time.CompareTo(conversation.FirstPlayer.Time);
            }
            return res;
        }

        /// <summary>
        /// Field 3 is the time, and fields 1 and 2 are the two player records. Existing player
        /// objects are reparsed in place so references held elsewhere stay current. State handling
        /// runs before the context refresh and before the change event.
        /// </summary>
        public void ParseData(string data)
        {
            var parts = data.Split(';');
            if (mMessagesList == null)
            {
                mMessagesList = new List<PrivateMessage>();
            }
            mTime = long.Parse(parts[3]);
            if (mPlayerOne == null)
            {
                mPlayerOne = new ConversationPlayInfo(parts[1]);
            }
            else
            {
                mPlayerOne.ParseData(parts[1]);
            }
            if (mPlayerTwo == null)
            {
                mPlayerTwo = new ConversationPlayInfo(parts[2]);
            }
            else
            {
                mPlayerTwo.ParseData(parts[2]);
            }

            HandlePlayerStateChange();
            
            SetupPlayersContext();
            if (OnConversationStateChanges != null)
            {
                OnConversationStateChanges();
            }
        }

        /// <summary>
        /// A negative user state deletes the conversation. While the user is still pending, a
        /// negative state on the other player also deletes it. Once the user has accepted (state 1)
        /// and messages exist, a bounce-back may be added. Example: user 1 and other -2 with
        /// messages loaded gives the ignore notice.
        /// </summary>
        private void HandlePlayerStateChange()
        {
            if (FirstPlayer.State < ConversationPlayInfo.PLS_PENDING)
            {
                mParentController.DeleteConversation(this);
            }
            else if (FirstPlayer.State == ConversationPlayInfo.PLS_PENDING)
            {
                if (OtherPlayer.State < ConversationPlayInfo.PLS_PENDING)
                {
                    mParentController.DeleteConversation(this);
                }
            } else if (FirstPlayer.State > ConversationPlayInfo.PLS_PENDING
                            && mMessagesList.Count > 0)
            {
                AddBounceBackMessage();
            }
        }

        /// <summary>
        /// Adds at most one notice while the other player stays in a negative state. The flag is
        /// reset when that player returns to zero or above, so a later negative state shows a new
        /// notice. A negative code not listed below gets empty content.
        /// </summary>
        private void AddBounceBackMessage()
        {
            if (OtherPlayer.State < ConversationPlayInfo.PLS_PENDING)
            {
                if (!mFakeMessageDiaplyed)
                {
                    // add fake message
                    string content = string.Empty;
                    if (OtherPlayer.State == ConversationPlayInfo.PLS_DELETE || OtherPlayer.State == ConversationPlayInfo.PLS_CULL)
                    {
                        content = mContext.Process(MSG_BOUNCE_DELETED);
                    }
                    else if (OtherPlayer.State == ConversationPlayInfo.PLS_IGNORE)
                    {
                         content = mContext.Process(MSG_BOUNCE_IGNORE);
                    }
                    else if (OtherPlayer.State == ConversationPlayInfo.PLS_NOTFIT)
                    {
                        content = mContext.Process(MSG_BOUNCE_FULL);
                    }
                    else if (OtherPlayer.State == ConversationPlayInfo.PLS_SUSPEND)
                    {
                        content = mContext.Process(MSG_BOUNCE_SUSPEND);
                    }

                    // Built locally with the current UTC millisecond time and added as index 1 of
                    // 1, so listeners treat it as a single message.
                    var fakeMsg = new PrivateMessage("-1", "1000", OSTime.GetUTCTimeMilli(), content, this, true);
                    DoAddMessage(fakeMsg, 1, 1);
                    mFakeMessageDiaplyed = true;
                    DialogPackage package = Singleton<UIManager>.Inst.GetDialogPackageWithTag("PlayerInfo");
                    // The popup appears only when a PlayerInfo dialog for this same other player
                    // is open, and not for the deleted or culled states.
                    if (package != null && OtherPlayer.State != ConversationPlayInfo.PLS_DELETE && OtherPlayer.State != ConversationPlayInfo.PLS_CULL)
                    {
                        var playerInfo = package.Dialog as PlayerInfoController;
                        if (playerInfo!= null && playerInfo.PlayerId == OtherPlayer.Id)
                        {
                            var buttons = new GenericPopupDialogController.ButtonSetup[]
                            {
                                    new GenericPopupDialogController.ButtonSetup()
                                    {
                                        buttonType = GenericPopupDialogController.ButtonType.GenBlue,
                                        id = "ok",
                                        label = "[/s.ok:U]"
                                    }
                            };

                            Singleton<GameEventManager>.Inst.AddPopupDialog("privatemessagingpopup", "[/s.dialog_nesmiss_title]", content, buttons, null, true, false, "UIAssets/Prefabs/UI/Popups/GenericPopupDialog.prefab", RootView.LAYER_WARNING_DIALOGS, 0, string.Empty);
                        }
                    }
                }
            }
            else
            {
                mFakeMessageDiaplyed = false;
            }
        }

        /// <summary>
        /// Only sends the command; local state changes only when later data is parsed.
        /// </summary>
        public void Delete()
        {
            string state = StringUtil.EmptyStringBuilder.Append(Singleton<Config>.Inst.USER_ID).Append(" plstate ").Append(ConversationPlayInfo.PLS_DELETE).ToString();
            Singleton<RootView>.Inst.HydraComms.SendPrivateMessageCommand(Id, state);
        }

        /// <summary>
        /// Order matters: the context and list are cleared, then the parent removes this
        /// conversation and recounts unread before the reference is nulled. Unlike ClearMessages,
        /// the messages are not disposed here. Methods that reach mParentController must not run
        /// after Dispose.
        /// </summary>
        public override void Dispose()
        {
            mParentController.CurrentContext.ClearData(Id);
            mMessagesList.Clear();
            mParentController.RemoveConversation(this);
            mParentController.UpdateTotalUreadCount();
            mParentController = null;

            base.Dispose();
        }

        public bool IsShown
        {
            get
            {
                return mIsShown;
            }
        }

        /// <summary>
        /// The flag is set before notifying the parent, so the parent already sees IsShown as true.
        /// </summary>
        public void Show()
        {
            mIsShown = true;
            mParentController.ConversationShow(this);
        }

        public void Hide()
        {
            mIsShown = false;
        }

        /// <summary>
        /// Subscribe sends "observe 2" and Unsubscribe sends "observe 1"; unsubscribing also
        /// disposes and drops the local messages.
        /// </summary>
        public void Subscribe()
        {
            string command = StringUtil.EmptyStringBuilder.Append(Singleton<Config>.Inst.USER_ID).Append(" observe 2").ToString();
            Singleton<RootView>.Inst.HydraComms.SendPrivateMessageCommand(mId, command);
        }

        public void Unsubscribe()
        {
            string command = StringUtil.EmptyStringBuilder.Append(Singleton<Config>.Inst.USER_ID).Append(" observe 1").ToString();
            Singleton<RootView>.Inst.HydraComms.SendPrivateMessageCommand(mId, command);
            ClearMessages();
        }

        public void ClearMessages()
        {
            foreach (PrivateMessage item in mMessagesList)
            {
                item.Dispose();
            }
            mMessagesList.Clear();
        }

        /// <summary>
        /// The context gets the raw strings before parsing, so a malformed value throws after count
        /// and unread are already written. Notifications are raised only when unread is above zero.
        /// </summary>
        public void UpdateCount(string totalMessages, string unreadMessage, string lastMessageTime)
        {
            if (mContext != null)
            {
                mContext["count"] = totalMessages;
                mContext["unreadMessages"] = unreadMessage;
                mUnreadMessages = int.Parse(unreadMessage);
                mLastMessageTime = long.Parse(lastMessageTime);
                
                UpdateTime();

                if (mUnreadMessages > 0)
                {
                    AddEventFeedAndNotifications();
                }
            }
        }

        /// <summary>
        /// Only incoming messages change the unread count: "1" decrements it and any other value
        /// increments it. The parent total is recomputed whenever the message is found.
        /// </summary>
        public void UpdateMessageRead(string id, string read)
        {
            // find message
            PrivateMessage message = FindMessageById(id);
            if (message != null)
            {
                message.UpdateRead(read);
                if (message.IsIncoming)
                {
                    if (read == "1")
                    {
                        mUnreadMessages--;
                    }
                    else
                    {
                        mUnreadMessages++;
                    }
                    mContext["unreadMessages"] = mUnreadMessages.ToString();
                }

                mParentController.UpdateTotalUreadCount();
            }
        }

        public void UpdateMessageTrans(string id, string trans, string source)
        {
            PrivateMessage message = FindMessageById(id);
            if (message != null)
            {
                message.UpdateTrans(trans, source);
            }
        }

        /// <summary>
        /// The record's first field picks which player to reparse, and the whole record is passed
        /// to ParseData.
        /// </summary>
        public void UpdatePlayerInfo(string data)
        {
            var parts = data.Split(':');
            var player = GetPlayerById(parts[0]);
            player.ParseData(data);
            SetupPlayersContext();
        }

        /// <summary>
        /// Keys read by the UI. Player id, name, VIP path and otherState describe the other player;
        /// "state" is the user's own state.
        /// </summary>
        private void SetupPlayersContext()
        {
            var other = OtherPlayer;
            mContext["playerId"] = other.Id;
            mContext["name"] = other.Name;
            mContext["vipRank"] = VIPIncentivesController.GetVIPLevelPath(other.VIPRank, true);
            mContext["otherState"] = other.State;
            mContext["state"] = FirstPlayer.State;
        }

        /// <summary>
        /// The bounce-back check runs only after the last message of a batch, for example index 5
        /// of total 5, so the notice lands after the real messages.
        /// </summary>
        public void AddMessage(string data, int index, int total)
        {
            var msg = new PrivateMessage(data, this);
            DoAddMessage(msg, index, total);
            if (index == total)
            {
                AddBounceBackMessage();
            }
        }

        /// <summary>
        /// Integer division by 1000 drops the milliseconds before subtracting from GetUTCTime().
        /// Example: a last-message time of 90500 becomes 90, so a GetUTCTime of 150 stores a timer
        /// of 60.
        /// </summary>
        public void UpdateTime()
        {
            
            long lastMessageTime = mLastMessageTime / 1000;
            int timer = (int)(OSTime.GetUTCTime() - lastMessageTime);
            mContext["msgTimer"] = timer;
        }

        /// <summary>
        /// At most one message is removed per add, always the oldest at index 0. The culled event
        /// fires before the received event for the new message.
        /// </summary>
        private void DoAddMessage(PrivateMessage message, int index, int total)
        {
            mMessagesList.Add(message);
            if (mMessagesList.Count > mParentController.MessagesLimit)
            {
                var msg = mMessagesList[0];
                mMessagesList.Remove(msg);
                if (OnPrivateMessageCulled != null)
                {
                    OnPrivateMessageCulled(msg);
                }
            }
            if (OnPrivateMessageRecieved != null)
            {
                OnPrivateMessageRecieved(message, index, total);
            }
        }

        /// <summary>
        /// Linear search over the list; returns null when no message has the id.
        /// </summary>
        private PrivateMessage FindMessageById(string id)
        {
            foreach (PrivateMessage item in Messages)
            {
                if (item.Id == id)
                {
                    return item;
                }
            }
            return null;
        }

        /// <summary>
        /// Putting the numerically smaller id first lets both players derive the same conversation
        /// id: user 30 and player 7 give "7/30". Non-numeric ids make int.Parse throw
        /// FormatException.
        /// </summary>
        public static string MakeId(string plId)
        {
            int curId = int.Parse(Singleton<Config>.Inst.USER_ID);
            int otherId = int.Parse(plId);
            if (curId < otherId)
            {
                return StringUtil.EmptyStringBuilder.Append(Singleton<Config>.Inst.USER_ID).Append("/").Append(plId).ToString();
            }
            return StringUtil.EmptyStringBuilder.Append(plId).Append("/").Append(Singleton<Config>.Inst.USER_ID).ToString();
        }

        /// <summary>
        /// The notification is keyed by the other player's id, and underscores in the name are
        /// shown as spaces. Clicking it opens the Messaging dialog for that player.
        /// </summary>
        public void AddEventFeedAndNotifications()
        {
            //If the messaging dialog is open. Dont add the event feed
            if (Singleton<UIManager>.Inst.GetDialogPackageWithTag("Messaging") != null)
            {
                return;
            }
            
            HUDNotificationManager notifMgr = Singleton<RootView>.Inst.NotificationManager;
            notifMgr.AddNotification("Messaging", OtherPlayer.Id,
                            Context.Root.Process("[/s.dialog_messaging_new_message]"), OtherPlayer.Name.Replace('_', ' '),
                            /*displayInFeed*/ true, 
                            /*stack*/ true, 
                            /*showBenefit*/ true, 
                            /*showCompleted*/ false, 
                            Time.time,
                            "Base,Planet,Sector",
                            20, 
                            Call.Make<string>(OnNotifClick, OtherPlayer.Id), 
                            "GameAssets/UI/Prefabs/Shared/Notifications/NotificationItem.prefab", string.Empty, string.Empty, false);

        }

        /// <summary>
        /// The dialog is queued, and Init runs with the player id once the prefab's GameObject is
        /// supplied to the callback.
        /// </summary>
        public static void OnNotifClick(string playerId) {
            Singleton<UIManager>.Inst.QueueDialog("Messaging", "GameAssets/UI/Prefabs/Desktop/Messaging/Messaging.prefab", Call<GameObject>.Make((GameObject g) => {
                g.GetComponent<MessagingDialogController>().Init(playerId);
            }), RootView.LAYER_PRIMARY_DIALOGS, 10);
        }

    }
}
