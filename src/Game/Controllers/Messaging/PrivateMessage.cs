/*
 * Turns a chat message into fields and mirrors them into a child data context for display. The
 * message comes either from a semicolon-delimited server record or from values supplied in code.
 * Both constructors set the parent conversation before calling GenerateContex, because that method
 * reads the parent's context path, its context and its player lookup. After construction,
 * UpdateTrans and UpdateRead change translation and read state. SetMessageAsRead sends a read
 * command for unread incoming messages. Dispose clears the message's entry under the parent
 * context.
 */
using Game.Controllers.Base;
using Game.Entity;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.GameData;
using System;
using System.Text;

namespace Game.Controllers.Messaging
{
    public class PrivateMessage : Lib.Core.Process.Disposable
	{
		public static string MSG_START_CONVO = "[/s.private_msg_start_convo]";
		private PrivateConversation mParentController;
		
		private string mId = string.Empty;
		private string mPlayerId = string.Empty;
		private string mBody = string.Empty;
		private string mLang = string.Empty;
		private string mTranslation = string.Empty;
		private string mTranslationBody = string.Empty;
		private string mSourceLang = string.Empty;
		private string mRead = string.Empty;
				
        private Context mContext = null;
        private long mReceivedTime;
        private string mContextPath = string.Empty;
        private bool mFakeMessage;

		public PrivateMessage(string data, PrivateConversation parent)
		{
			// Record layout: 0 id, 1 sender player id, 2 received time, 3 read flag, 4 base64
			// "lang:body", 5 base64 "translationLang:translationBody", 6 source language; fewer
			// than seven fields throws.
			var items = data.Split(';');
			mId = items[0];
			mPlayerId = items[1];
			var message = items[4];
			var bytes = Convert.FromBase64String(message);
			var text = Encoding.UTF8.GetString(bytes);
			// The split limit of 2 keeps any colons inside the body, so "en:hi: there" gives lang
			// "en" and body "hi: there"; text with no colon makes index 1 throw.
			var splitText = text.Split(new[] { ':' }, 2);
			mLang = splitText[0];
			mBody = splitText[1];

			var trans = items[5];
			var transBytes = Convert.FromBase64String(trans);
			var transText = Encoding.UTF8.GetString(transBytes);
			var transSplitText = transText.Split(new[] { ':' }, 2);
			mTranslation = transSplitText[0];
			mTranslationBody = transSplitText[1];

			mRead = items[3];
			mReceivedTime = long.Parse(items[2]);
			mSourceLang = items[6];

            mParentController = parent;
            GenerateContex();
		}

        /// <summary>
        /// Builds a message from values rather than a record, leaving language and translation
        /// empty and marking it read. With the default fakeMessage of true the context shows
        /// incoming as 2.
        /// </summary>
        public PrivateMessage(string index, string playerId, long time, string message, PrivateConversation parent, bool fakeMessage = true)
        {
            mId = index;
            mBody = message;
            mPlayerId = playerId;
            mReceivedTime = time;
            mRead = "1";

            mReceivedTime = time;
            mParentController = parent;
            mFakeMessage = fakeMessage;

            GenerateContex();
        }

        public PrivateConversation ParentController
        {
            get { return mParentController; }
        }
        
        public string Id
        {
            get { return mId; }
        }

        public string Body
        {
            get { return mBody; }
        }

        public string Lang
        {
            get { return mLang; }
        }

        public string Translation
        {
            get { return mTranslation; }
        }

        public string TranslationBody
        {
            get { return mTranslationBody; }
        }

        public string SourceLang
        {
            get { return mSourceLang; }
        }

        public string Read
        {
            get { return mRead; }
        }

        public long ReceivedTime
        {
            get { return mReceivedTime; }
        }

        public string ContextPath
        {
            get { return mContextPath; }
        }

        public Context CurrentContext
        {
            get { return mContext; }
        }

        public bool IsIncoming
        {
            get
            {
                return mPlayerId != Singleton<Config>.Inst.USER_ID;
            }
        }

		/// <summary>
		/// Writes the message under "messages.&lt;id&gt;" in the parent's context. The same key is
		/// cleared in Dispose, so the id must not change between the two calls.
		/// </summary>
		private void GenerateContex()
		{
            mContextPath = StringUtil.EmptyStringBuilder.Append(mParentController.ContextPath).Append(".").Append("messages").Append(".").Append(mId).ToString();
            mContext = mParentController.CurrentContext.Get(StringUtil.EmptyStringBuilder.Append("messages").Append(".").Append(mId).ToString());

            mContext["id"] = mId;
            mContext["type"] = "PrivateMessage";
            mContext["time"] = mReceivedTime.ToString();
            mContext["read"] = mRead;
            mContext["text"] = StringUtil.SanitiseUserStringForDisplay(mBody, true);
            // Real messages store 1 when the sender differs from the configured user id and 0
            // otherwise; fake messages always store 2.
            if (! mFakeMessage)
            {
                mContext["incoming"] = IsIncoming ? 1 : 0;
            }
            else
            {
                mContext["incoming"] = 2;
            }
            mContext["playerId"] = mPlayerId;
            // The returned player is dereferenced without a check, so the sender must be known to
            // the parent conversation.
            ConversationPlayInfo player = mParentController.GetPlayerById(mPlayerId);
            mContext["name"] = player.Name;
            mContext["vipRank"] = VIPIncentivesController.GetVIPLevelPath(player.VIPRank, true);

            // When the language tag equals "_1", the body is replaced by the processed
            // MSG_START_CONVO template and the displayed text is rewritten to match.
            if (mLang == "_1")
            {
                mBody = mContext.Process(MSG_START_CONVO);
                mContext["text"] = StringUtil.SanitiseUserStringForDisplay(mBody, true);
            }
		}

        /// <summary>
        /// Decodes the same base64 "lang:body" format as the record constructor, then notifies
        /// subscribers after all three fields are updated.
        /// </summary>
        public void UpdateTrans(string trans, string source)
        {
            var transBytes = Convert.FromBase64String(trans);
            var transText = Encoding.UTF8.GetString(transBytes);
            var transSplitText = transText.Split(new[] { ':' }, 2);
            mTranslationBody = transSplitText[1];
            mTranslation = transSplitText[0];
            mSourceLang = source;
            if (OnTranslationUpdate != null)
            {
                OnTranslationUpdate();
            }
        }

        /// <summary>
        /// Only updates local state and the context; nothing is sent to the server here.
        /// </summary>
        public void UpdateRead(string read)
        {
            mRead = read;
            mContext["read"] = read;
        }

        public override void Dispose()
        {
            mParentController.CurrentContext.ClearData(StringUtil.EmptyStringBuilder.Append("messages").Append(".").Append(mId).ToString());
            base.Dispose();
        }

        public event Action OnTranslationUpdate;

        /// <summary>
        /// Acts only on incoming messages whose flag is "0". It sets the flag before sending, so
        /// repeat calls send once. For user "42" and message "7" the command text is "42 read 7 1".
        /// The context's "read" value is not updated here.
        /// </summary>
        public void SetMessageAsRead()
        {
            if (mRead == "0" && IsIncoming)
            {
                mRead = "1";
                var readString = StringUtil.EmptyStringBuilder.Append(Singleton<Config>.Inst.USER_ID).Append(" read ").Append(mId).Append(" 1").ToString();
                Singleton<RootView>.Inst.HydraComms.SendPrivateMessageCommand(mParentController.Id, readString);
            }
        }
    }
}
