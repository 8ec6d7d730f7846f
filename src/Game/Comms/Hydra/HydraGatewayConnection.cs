/*
 * Bridges text-based Hydra services over a GameServiceProvider. Each outgoing command gets a fixed
 * service token in front. Chat goes out as a base message; every other service goes out as a Hydra
 * message tagged with a task type. Incoming Hydra strings from the provider's OnHydraMessage event
 * are matched by prefix, the prefix is stripped, and the rest is dispatched to the
 * IHydraMessenger. After Dispose the subscription and both references are dropped, so incoming
 * messages are ignored.
 */
using System;

using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Core.Utils;

using com.belvora.net.proto;

using System.Collections.Generic;

namespace Game.Comms.Hydra
{
	public sealed class HydraGatewayConnection : Disposable
	{
		private static Logger log = Log.GetLoggerForClass(typeof(HydraGatewayConnection));
		
		private GameServiceProvider mGatewayProvider;
		private IHydraMessenger mMsg;

        /// <summary>
        /// Each incoming prefix ends in a space, which is stripped along with it. ONLINE_STATUS and
        /// GAMEINFO_PREFIX share "gi " but differ after it, so neither can shadow the other.
        /// </summary>
        const string CHAT_PREFIX = "chat client ";
        const string BPROXY_PREFIX = "bproxy client ";
        const string ALLIANCE_PREFIX = "alli client ";
		const string MESSAGING_PREFIX = "conv client ";
		const string SOCIAL_FRIENDS_PREFIX = "friend client ";
		const string GAMEINFO_PREFIX = "gi resp ";
		const string ONLINE_STATUS = "gi notif ";
		
		/// <summary>
		/// Task types sent with outgoing Hydra messages, one for each Send method below.
		/// </summary>
		const string HYDRA_TASK_TYPE_ALLIANCE_MANAGER = "alliance_manager";
		const string HYDRA_TASK_TYPE_LEADERBOARD = "leaderboard";
		const string HYDRA_TASK_TYPE_CONVERSATION = "conversation";
		const string HYDRA_TASK_TYPE_GAME_INFO = "gi";
		const string HYDRA_TASK_TYPE_FRIENDSHIP = "friendship";
		
		public HydraGatewayConnection(GameServiceProvider gatewayComms, IHydraMessenger messenger)
		{
            mGatewayProvider = gatewayComms;
            mMsg = messenger;
            // From here on, every Hydra string the provider receives reaches OnHydraResponse.
            mGatewayProvider.OnHydraMessage += OnHydraResponse;
		}
		
		public override void Dispose()
		{
            if (mGatewayProvider != null)
            {
                mGatewayProvider.OnHydraMessage -= OnHydraResponse;
            }

            // Both references are cleared, so the provider and messenger are no longer held.
            // IsDisposed then gates the handlers.
            mGatewayProvider = null;
            mMsg = null;
            
            base.Dispose();
		}

        /// <summary>
        /// Identical to Dispose.
        /// </summary>
        public void Disconnect()
        {
            Dispose();
        }

        /// <summary>
        /// Prefixes are tested in fixed order and the first match wins. For example, "chat client
        /// hello" calls DispatchChat("hello"). An unmatched string is logged as an error and
        /// dropped. Exceptions from any dispatcher are caught and logged locally and remotely, so
        /// they never propagate back into the provider's event.
        /// </summary>
        void OnHydraResponse(string str)
        {
            // Guards against a message arriving after Dispose has set mMsg to null.
            if (IsDisposed)
                return;

            try {
                if (str.StartsWith(CHAT_PREFIX))
                    mMsg.DispatchChat(str.Substring(CHAT_PREFIX.Length));
                else if (str.StartsWith(BPROXY_PREFIX))
                    mMsg.DispatchBProxy(str.Substring(BPROXY_PREFIX.Length));
                else if (str.StartsWith(ALLIANCE_PREFIX))
                    mMsg.DispatchAlliance(str.Substring(ALLIANCE_PREFIX.Length));
                else if (str.StartsWith(MESSAGING_PREFIX))
                    mMsg.DispatchPrivateMessaging(str.Substring(MESSAGING_PREFIX.Length));
                else if (str.StartsWith(SOCIAL_FRIENDS_PREFIX))
                    mMsg.DispatchSocialFriends(str.Substring(SOCIAL_FRIENDS_PREFIX.Length));
                else if (str.StartsWith(ONLINE_STATUS))
                    mMsg.DispatchOnlineStatus(str.Substring(ONLINE_STATUS.Length));
				else if (str.StartsWith(GAMEINFO_PREFIX))
					mMsg.DispatchGameInfo(str.Substring(GAMEINFO_PREFIX.Length));
                else {
                    log.Error("Invalid hydra message: ", str);

                    return;
                }
            }
            catch (System.Exception e) {
                log.Info("Failed processing hydra message: ", str);
                log.Remote("CRITICAL.Game.DispatchHydra", "Failed processing hydra message (see log for message). Stack Top: ", e == null ? "null" : ExceptionUtil.GetTopLineForLog(e), " Error: ", e);
            }
        }
		
		/// <summary>
		/// The only sender that checks IsDisposed. Chat travels as a base message rather than as a
		/// Hydra message with a task type.
		/// </summary>
		public void SendChatCommand(string command)
		{
			if (IsDisposed) 
			{
				log.Warn("Comms have been disposed");
				return;
			}

            // For example, command "join 5" becomes "chat base join 5".
            string str = Lib.Core.Utils.StringUtil.EmptyStringBuilder.Append("chat base ").Append(command).ToString();
            
            log.Info("Chat: out [", str, "]");
            
            mGatewayProvider.SendBaseMessage(str);
		}	
		
		public void SendAllianceManagerCommand(string command)
		{
            string str = Lib.Core.Utils.StringUtil.EmptyStringBuilder.Append("alli mngr ").Append(command).ToString();

            log.Info("Alliance Manager: out [", str, "]");

            mGatewayProvider.SendHydraMessage(HYDRA_TASK_TYPE_ALLIANCE_MANAGER, str);
		}

        public void SendLeaderboardCommand(string command)
		{
			string str = Lib.Core.Utils.StringUtil.EmptyStringBuilder.Append("lbrd srv ").Append(command).ToString();

            log.Info("Leaderboard: out [", str, "]");

            mGatewayProvider.SendHydraMessage(HYDRA_TASK_TYPE_LEADERBOARD, str);
		}	
		
		public void SendPrivateMessageCommand(string convoId, string command)
		{
			// convoId and command are joined by one space, as in "conv srv 42 list".
			string str = Lib.Core.Utils.StringUtil.EmptyStringBuilder.Append("conv srv ").Append(convoId).Append(" ").Append(command).ToString();
			
			log.Info("Conversation: out [", str, "]");

			mGatewayProvider.SendHydraMessage(HYDRA_TASK_TYPE_CONVERSATION, str);
		}
		
		public void SendSocialFriendsCommand(string friendsId, string command)
		{
			// Same layout as conversations: "friend srv <friendsId> <command>".
			string str = Lib.Core.Utils.StringUtil.EmptyStringBuilder.Append("friend srv ").Append(friendsId).Append(" ").Append(command).ToString();
			
			log.Info("Conversation: out [", str, "]");
			
			mGatewayProvider.SendHydraMessage(HYDRA_TASK_TYPE_FRIENDSHIP, str);
		}
		
		public void SendGameInfoCommand(string command) 
		{
			// For example, command "x" becomes "gi clreq x".
			string str = Lib.Core.Utils.StringUtil.EmptyStringBuilder.Append("gi clreq ").Append(command).ToString();
			
			log.Info("GameInfo: out [", str, "]");
			
			mGatewayProvider.SendHydraMessage(HYDRA_TASK_TYPE_GAME_INFO, str);
		}
	}
}
