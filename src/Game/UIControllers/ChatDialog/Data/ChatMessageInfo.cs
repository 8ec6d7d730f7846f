/*
 * Holds one chat message, built either from a raw '@'-separated chat line or from system text that
 * needs no splitting. The raw form is split into a message id, player info, attributes with a
 * timestamp, source and target languages, and a body. The body is sanitised for display and cut to
 * maxCharacters, while UnsanitaryBody keeps the original text. IsValid then tells callers whether
 * parsing produced the parts their message type needs.
 */
using Game.Utils;
using Lib.Core.Utils;
using System;

namespace Game.UIControllers.ChatDialog.Data
{
	public struct ChatMessageInfo
	{
		private const string ZERO_STR = "0";
		private const string AT_STR = "@";

		public ChatMessageInfo(string channelId, ChatMessageType messageType, ChatPlayerInfo player, string str,
		                       int maxCharacters)
		{
			// This constructor is for non-chat messages with a known player. The body is stored as
			// given, without sanitising, and is only truncated.
			DebugUtils.Assert(messageType != ChatMessageType.Chat, "Invalid system message type: ", messageType);

			mMsgId = string.Empty;
			mSourceLang = string.Empty;
			mTargetLang = string.Empty;

			mChannelId = channelId;

			mMessageType = messageType;
			mPlayer = player;
			mBody = mUnsanitaryBody = str;
			mTimeStamp = string.Empty;
			mAttributes = ChatMessageAttribute.None;
			CustomData = null;

			if (mBody != null && mBody.Length > maxCharacters)
			{
				mBody = mBody.Substring(0, maxCharacters);
			}
		}

		public ChatMessageInfo(string channelId, ChatMessageType messageType, string str, int maxCharacters)
		{
			mChannelId = channelId;
			mMessageType = messageType;
			mMsgId = string.Empty;
			mSourceLang = string.Empty;
			mTargetLang = string.Empty;

			CustomData = null;

			// In this constructor, non-chat messages keep their text whole: the player is a
			// default one, and the text is neither sanitised nor truncated.
			if (mMessageType != ChatMessageType.Chat)
			{
				mPlayer = new ChatPlayerInfo();
				mBody = mUnsanitaryBody = str;
				mAttributes = ChatMessageAttribute.None;
				mTimeStamp = string.Empty;
			}
			else
			{
				// For example, "m1@42:Pilot@Private:123@en@fr@hi@there" gives id "m1", player
				// "42:Pilot", attribute Private, timestamp "123", languages "en" and "fr", and
				// body "hi@there". The body keeps its '@' because every part from index 5 on is
				// joined back with '@'.
				string[] split = str.Split(AT_STR[0]);

				// Construct our data if we can extract the required data from the str.
				if (split.Length >= 6)
				{
					mMsgId = split[0];
					mSourceLang = split[3];
					mTargetLang = split[4];

					mPlayer = new ChatPlayerInfo(split[1]);

					int separator = split[2].IndexOf(':');

					if (separator > 0)
					{
						// The text before ':' must name a ChatMessageAttribute member, or
						// Enum.Parse throws. When there is no ':', or it comes first, the message
						// is treated as Private with timestamp "0".
						mAttributes = (ChatMessageAttribute) Enum.Parse(typeof(ChatMessageAttribute),
						                                                split[2].Substring(0, separator));

						if (split[2].Length > separator)
						{
							mTimeStamp = split[2].Substring(separator + 1);
						}
						else
						{
							mTimeStamp = ZERO_STR;
						}
					}
					else
					{
						mAttributes = ChatMessageAttribute.Private;
						mTimeStamp = ZERO_STR;
					}

					mUnsanitaryBody = string.Join(AT_STR, split, 5, split.Length - 5);
					mBody = StringUtil.SanitiseUserStringForDisplay(mUnsanitaryBody, true);
				}
				else
				{
					// A line with fewer than six parts leaves the body and timestamp null, so
					// IsValid is false.
					mPlayer = new ChatPlayerInfo();
					mBody = null;
					mUnsanitaryBody = null;
					mAttributes = ChatMessageAttribute.None;
					mTimeStamp = null;
				}

				if (mBody != null && mBody.Length > maxCharacters)
				{
					mBody = mBody.Substring(0, maxCharacters);
				}
			}
		}

		public string MessageId
		{
			get { return mMsgId; }
		}

		public string SourceLanguage
		{
			get { return mSourceLang; }
		}

		public string TargetLanguage
		{
			get { return mTargetLang; }
		}

		public bool IsTranslation
		{
			get { return !string.IsNullOrEmpty(mTargetLang); }
		}

		public bool IsValid
		{
			get
			{
				if (mMessageType == ChatMessageType.Chat || mMessageType == ChatMessageType.Macro)
				{
					return mPlayer.IsValid && mBody != null && mTimeStamp != null;
				}
				else
				{
					return mBody != null;
				}
			}
		}

		public ChatMessageType MessageType
		{
			get { return mMessageType; }
			set { mMessageType = value; }
		}

		public string ChannelId
		{
			get
			{
				// Removes everything up to and including the first '_', so "grp_123" reads back as
				// "123". A value with no '_', or with nothing after it, is returned unchanged.
				int index = mChannelId.IndexOf('_');

				if (index != -1 && index + 1 < mChannelId.Length)
				{
					return mChannelId.Substring(index + 1);
				}

				return mChannelId;
			}
			set { mChannelId = value; }
		}

		public bool ShouldGroup
		{
			get
			{
				return mMessageType == ChatMessageType.Chat
					   || mMessageType == ChatMessageType.Macro
					   || mMessageType == ChatMessageType.BattleReplay;
			}
		}

		public ChatPlayerInfo Player
		{
			get { return mPlayer; }
		}

		public string Body
		{
			get { return mBody; }
		}

		public string UnsanitaryBody
		{
			get { return mUnsanitaryBody; }
		}

		public bool Private
		{
			get { return (mAttributes & ChatMessageAttribute.Private) != 0; }
		}

		public bool Announcement
		{
			get { return (mAttributes & ChatMessageAttribute.Announcement) != 0; }
		}

		public string TimeStamp
		{
			get { return mTimeStamp; }
		}

		public void SetNewBody(string newBody, int maxCharacters)
		{
			mUnsanitaryBody = newBody;
			// Sanitising comes before truncating, as in the chat constructor, so Body never
			// exceeds maxCharacters.
			mBody = StringUtil.SanitiseUserStringForDisplay(mUnsanitaryBody, true);

			if (mBody != null && mBody.Length > maxCharacters)
			{
				mBody = mBody.Substring(0, maxCharacters);
			}
		}

		// Field to allow the parsing class to store off anything it likes.
		public Object CustomData { get; set; }

		private ChatMessageType mMessageType;

		private string mChannelId;

		private ChatPlayerInfo mPlayer;
		private string mBody;
		private string mUnsanitaryBody;
		private ChatMessageAttribute mAttributes;
		private string mTimeStamp;

		private string mMsgId;
		private string mSourceLang;
		private string mTargetLang;
	}
}
