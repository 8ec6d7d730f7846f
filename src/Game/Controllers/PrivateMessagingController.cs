using Game.Controllers.Messaging;
using Game.Entity;
using Game.UIControllers;
using Lib.Core.Utils;
using Lib.Engine.GameData;
using Lib.Engine.UIManagement;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Game.Controllers
{
    /// <summary>
    /// Tracks private conversations. At most SUBSCRIPTION_LIST_SIZE conversations stay subscribed
    /// at once, and the oldest is dropped first.
    /// </summary>
    public class PrivateMessagingController : GameController
    {
        public event Action<PrivateConversation> OnPrivateConversationRecieved;
        public event Action<PrivateConversation> OnPrivateConversationDelete;
        public event Action<string> OnNewConversationAdded;

        public const string INSTANCE_CONTEXT_PATH = "instances.messaging";
        public const string INSTANCE_CONTEXT_UNREAD_PATH = "/dialog.messaging.unreadMessages";

        private Context mInstancesContext;
        private List<PrivateConversation> mConvList;

        private Queue mSubscriptionQueue;
        private const int SUBSCRIPTION_LIST_SIZE = 5;
        private int mMessagesLimit;
        private int mConvoLimit;

        private string mDefaultConvoId = string.Empty;

        #region Public

        #region Properties

        public List<PrivateConversation> Conversations
        {
            get
            {
                return mConvList;
            }
        }

        public string DefaultConvoId
        {
            get { return mDefaultConvoId; }
            set { mDefaultConvoId = value; }
        }

        public override string ControllerTypeName
        {
            get
            {
                return ("PrivateMessagingController");
            }
        }

        public override Context CurrentContext
        {
            get
            {
                return mInstancesContext;
            }
        }

        public int MessagesLimit
        {
            get
            {
                return mMessagesLimit;
            }
        }

        public int ConvoLimit
        {
            get { return mConvoLimit; }
            set
            {
                mConvoLimit = value;
                // Written back to the shared data so the value outlives this controller.
                Context.Root["/objects.PrivateConversation.conversationsLimit"] = mConvoLimit.ToString();
            }
        }

        public bool IsFull
        {
            get
            {
                // Only equality counts as full.
                return mConvoLimit == Conversations.Count;
            }
        }

        #endregion Properties

        /// ////////////////////////////////////////////////////////////////////////
        /// <summary>
        /// Initialize instance context path and conversation list.
        /// Also request enum command when instantiation on conversation lists.
        /// </summary>
        /// ////////////////////////////////////////////////////////////////////////
        public override void Init()
        {
            base.Init();
            // CurrentContext is null until Init runs.
            mInstancesContext = Context.Root.Get(INSTANCE_CONTEXT_PATH);
            mInstancesContext["count"] = "0";

            mConvList = new List<PrivateConversation>();
            mSubscriptionQueue = new Queue();

            // Asks the server to enumerate conversations. The replies arrive as "info" messages,
            // which create the entries.
            Singleton<RootView>.Inst.BaseComms.SendPrivateMessageCommand("0/0", "enum");

            // Both limits fall back to 100 when the shared data has no value.
            mMessagesLimit = Context.Root.GetValueOrElse("/objects.PrivateConversation.messagesLimit", 100);
            mConvoLimit = Context.Root.GetValueOrElse("/objects.PrivateConversation.conversationsLimit", 100);

        }

        private void AddConversation(string id, string data)
        {
            PrivateConversation conv = new PrivateConversation(id, data, this);
            // Entries that fail to parse are dropped silently and are not counted.
            if (conv.IsValid)
            {
                mConvList.Add(conv);
                UpdateMessageCount();
                if (OnPrivateConversationRecieved != null)
                    OnPrivateConversationRecieved(conv);
            }
        }

        /// <summary>
        /// Only disposes and notifies. The list entry remains until RemoveConversation is called.
        /// </summary>
        public void DeleteConversation(PrivateConversation conv)
        {
            conv.Dispose();

            if (OnPrivateConversationDelete != null)
                OnPrivateConversationDelete(conv);            
        }

        /// <summary>
        /// Removes a conversation from the list
        /// </summary>
        /// <param name="conv"></param>
        public void RemoveConversation(PrivateConversation conv)
        {
            mConvList.Remove(conv);
            RemoveFromSubscription(conv);
            UpdateMessageCount();
        }

        /// <summary>
        /// Updates message count, And sets reachingLimit property when the msg limit has reached set amount.
        /// </summary>
        private void UpdateMessageCount()
        {
            int msgCount = mConvList.Count;
            mInstancesContext["count"] = msgCount.ToString();

            // Flags a nearing limit when fewer than 10 slots are free. For example, a limit of 100
            // with 91 conversations gives 1.
            if ((mConvoLimit - msgCount) < 10)
            {
                mInstancesContext["reachingLimit"] = 1;
            }
            else
            {
                mInstancesContext["reachingLimit"] = 0;
            }
        }

        /// <summary>
        /// Removes element from the *Conversations* subscription queue if queue contains object.
        /// </summary>
        /// <param name="conv"></param>
        private void RemoveFromSubscription(PrivateConversation conv)
        {
            // Queue cannot remove from the middle, so it is rebuilt without conv, keeping the
            // order of the rest. The removed conversation has its messages cleared.
            if (mSubscriptionQueue.Contains(conv))
            {
                Queue newQueue = new Queue();
                while (mSubscriptionQueue.Count > 0)
                {
                    object obj = mSubscriptionQueue.Dequeue();
                    if (obj != conv)
                        newQueue.Enqueue(obj);
                    else
                        conv.ClearMessages();
                }

                mSubscriptionQueue = newQueue;
            }
        }

        public PrivateConversation FindConversationById(string id)
        {
            if (Conversations == null)
            {
                return null;
            }

            foreach (PrivateConversation conv in Conversations)
            {
                if (conv != null && conv.Id == id)
                {
                    return conv;
                }
            }

            return null;
        }

        public int GetConversationIndexById(string id)
        {
            if (Conversations == null)
            {
                return -1;
            }

            for (int i = 0; i < Conversations.Count; ++i)
            {
                if (Conversations[i].Id == id)
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Subscribes to *Queue Of Conversations* and sends message retrieve command.
        /// </summary>
        /// <param name="conv"></param>
        public void ConversationShow(PrivateConversation conv)
        {
            // A conversation that is already subscribed keeps its place; showing it again does not
            // refresh its age.
            if (mSubscriptionQueue.Count < SUBSCRIPTION_LIST_SIZE)
            {
                if (!mSubscriptionQueue.Contains(conv))
                {
                    mSubscriptionQueue.Enqueue(conv);
                    conv.Subscribe();
                }
            }
            else
            {
                if (!mSubscriptionQueue.Contains(conv))
                {
                    // Evicts the longest-subscribed conversation to make room.
                    PrivateConversation oldest = mSubscriptionQueue.Dequeue() as PrivateConversation;
                    oldest.Unsubscribe();
                    mSubscriptionQueue.Enqueue(conv);
                    conv.Subscribe();
                }
            }
        }

        public void SuspendPrivateMessaging()
        {
            // if there is a open relation message
            if (Singleton<UIManager>.Inst.GetDialogPackageWithTag("Messaging") != null)
            {
                Singleton<UIManager>.Inst.CloseDialogWithTag("Messaging");

                GenericPopupDialogController.ButtonSetup[] buttonSetups = new GenericPopupDialogController.ButtonSetup[] {
                    new GenericPopupDialogController.ButtonSetup
                    {
                        buttonType = GenericPopupDialogController.ButtonType.GenBlue,
                        id = "ok",
                        label = "[/s.ok:U]"
                    }
                };
                Singleton<GameEventManager>.Inst.AddPopupDialog("privatemessagingpopup", "[/s.dialog_nesmiss_title]", "[/s.private_msg_player_suspended]", buttonSetups, null, true);
            }
        }

        #endregion Public

        #region Dispatch Commands

        /// <summary>
        /// Process private messaging response commands
        /// </summary>
        /// <param name="command"></param>
        /// <returns></returns>
        public bool DispatchMessaging(string command)
        {
            // Expects "<convId> <verb> args...". Unknown verbs are ignored, and true is always
            // returned. Input with fewer than two tokens throws.
            string[] tokens = command.Split(' ');

            switch (tokens[1])
            {
                case "info":
                    ResponseOnInfo(tokens);
                    break;
                case "message":
                    ResponseOnMessage(tokens);
                    break;
                case "mcount":
                    ResponseOnCount(tokens);
                    break;
                case "read":
                    ResponseOnRead(tokens);
                    break;
                case "player":
                    ResponseOnPlayer(tokens);
                    break;
                case "trans":
                    ResponseOnTrans(tokens);
                    break;
            }
            return true;
        }

        private void ResponseOnPlayer(string[] tokens)
        {
            PrivateConversation conv = FindConversationById(tokens[0]);
            if (conv != null)
            {
                conv.UpdatePlayerInfo(tokens[2]);
            }
        }

        private void ResponseOnRead(string[] tokens)
        {
            PrivateConversation conv = FindConversationById(tokens[0]);
            if (conv != null)
            {
                conv.UpdateMessageRead(tokens[2], tokens[3]);
            }
        }

        private void ResponseOnCount(string[] tokens)
        {
            PrivateConversation conv = FindConversationById(tokens[0]);
            if (conv != null)
            {
                conv.UpdateCount(tokens[2], tokens[3], tokens[4]);
                // The total is recomputed from every conversation rather than adjusted, so it
                // cannot drift.
                UpdateTotalUreadCount();
            }
        }

        public void UpdateTotalUreadCount()
        {
            // Recalculate Total Private Message Unread Count
            if (Conversations == null)
            {
                return;
            }

            int unreadMessagesCount = 0;
            foreach (PrivateConversation conv in Conversations)
            {
                if (conv != null)
                {
                    unreadMessagesCount += conv.UnreadMessages;
                }
            }
            Context.Root[INSTANCE_CONTEXT_UNREAD_PATH] = unreadMessagesCount;
        }

        private void ResponseOnInfo(string[] tokens)
        {
            PrivateConversation conv = FindConversationById(tokens[0]);
            // An "info" for an unknown id creates the conversation; for a known id it only
            // refreshes the data.
            if (conv == null)
            {
                AddConversation(tokens[0], tokens[2]);
                // Raised even when AddConversation rejected the data as invalid.
                if (OnNewConversationAdded != null)
                    OnNewConversationAdded(tokens[0]);
            }
            else
            {                
                conv.ParseData(tokens[2]);
            }
        }

        private void ResponseOnMessage(string[] tokens)
        {
            PrivateConversation conv = FindConversationById(tokens[0]);
            if (conv != null)
            {
                // Counts are parsed without a check, so a malformed reply throws.
                conv.AddMessage(tokens[2], int.Parse(tokens[3]), int.Parse(tokens[4]));
            }
        }

        private void ResponseOnTrans(string[] tokens)
        {
            PrivateConversation conv = FindConversationById(tokens[0]);
            if (conv != null)
            {
                conv.UpdateMessageTrans(tokens[2], tokens[3], tokens[4]);
            }
        }

        #endregion Dispatch Commands


        public void SendMessage(string recipientId, string recipientName, string recipientAllianceId, string recipientAllianceTag, string text)
        {
            Singleton<RootView>.Inst.BaseComms.SendPrivateConversationMessage(PrivateConversation.MakeId(recipientId), recipientId, recipientName, recipientAllianceId, recipientAllianceTag, text);
        }

        public void SendMessage(string recipientId, string recipientName, string recipientAllianceId, string recipientAllianceTag, string text, string lang)
        {
            Singleton<RootView>.Inst.BaseComms.SendPrivateConversationMessage(PrivateConversation.MakeId(recipientId), recipientId, recipientName, recipientAllianceId, recipientAllianceTag, text, lang);
        }
    }
}
