/*
 * Keeps the recent message history for one chat channel and drives an alert sprite that fades in
 * when another player posts while the tab is inactive. The owner feeds messages through AddMessage
 * and AddSystemMessage and switches the tab with OnActivate and OnDeactivate. The flags mActive
 * and mShowingIcon decide whether a fade starts, so each fade-in is followed by at most one
 * fade-out. Joining a channel replaces its info and empties the history.
 */
using Lib.Core.Data;
using Lib.Core.Logging;
using Game.UIControllers.ChatDialog.Data;
using System.Collections.Generic;

namespace Game.UIControllers.ChatDialog.Components
{
	public class ChatTab : Lib.Core.SyviTia
	{
		private static Logger log = Log.GetLoggerForClass(typeof(ChatTab));

		public IEnumerable<ChatMessageInfo> Messages
		{
			get { return mMessages; }
		}

		public ChatChannelType Channel
		{
			get { return mChannel; }
		}

		public ChatChannelInfo ChannelInfo
		{
			get { return mChannelInfo; }
		}
		
		public ChatUIController Controller
		{
			get { return mController; }
		}

		public ChatTab(ChatUIController controller, ChatChannelType channel, UISprite alertSprite, float fadeTime, int maxMessages)
		{
			mController = controller;
			mChannel = channel;
			// The history holds at most maxMessages entries, as set by the buffer's capacity.
			mMessages = new CircularBuffer<ChatMessageInfo>(maxMessages);
			mAlertSprite = alertSprite;
			mFadeTime = fadeTime;

			if (mAlertSprite != null)
			{
				// The alert starts fully transparent, so it only shows after the first message
				// that qualifies.
				mAlertSprite.alpha = 0;
			}
		}

		public void OnJoinChannel(ChatChannelInfo info)
		{
			mChannelInfo = info;
			mMessages.Clear();
		}

		public void OnLeaveChannel(ChatChannelInfo info)
		{
			// Leaving resets the tab to a default info whose IsValid is false. Only the Nearby tab
			// also drops its history; other tabs keep theirs.
			mChannelInfo = new ChatChannelInfo();

			if (mChannel == ChatChannelType.Nearby)
			{
				mMessages.Clear();
			}
		}
		
		private void EnableAlertSprite()
		{
			// mShowingIcon stops a second fade-in while the icon is already visible, and an active
			// tab never raises the alert.
			if (mAlertSprite != null && !mShowingIcon && !mActive)
			{
				mShowingIcon = true;
				TweenAlpha.Begin(mAlertSprite.gameObject, mFadeTime, 1.0f);
			}
		}

		public void AddMessage(ChatMessageInfo msg)
		{
			mMessages.Add(msg);

			if (!msg.Player.IsLocalPlayer)
			{
				EnableAlertSprite();
			}
		}

		public void AddSystemMessage(ChatMessageInfo msg)
		{
			mMessages.Add(msg);

			// Only SystemPlayerLine messages from another player raise the alert; other system
			// messages are stored without one.
			if (msg.MessageType == ChatMessageType.SystemPlayerLine)
			{
				if (!msg.Player.IsLocalPlayer)
				{
					EnableAlertSprite();
				}
			}
		}

		public void OnActivate()
		{
			log.Info("Activating tab: ", mChannel);
			mActive = true;

			if (mAlertSprite != null && mShowingIcon)
			{
				mShowingIcon = false;
				TweenAlpha.Begin(mAlertSprite.gameObject, mFadeTime, 0.0f);
			}
		}
		
		public void OnDeactivate()
		{
			log.Info("Deactivating tab: ", mChannel);
			mActive = false;
		}

		public void Clear()
		{
			mMessages.Clear();
		}
		
		private bool mActive = false;
		private bool mShowingIcon = false;

		private ChatUIController mController;
		private ChatChannelType mChannel;
		
		private CircularBuffer<ChatMessageInfo> mMessages;
		private ChatChannelInfo mChannelInfo;

		private UISprite mAlertSprite = null;
		private float mFadeTime = 0.0f;
	}
}
