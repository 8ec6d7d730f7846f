/*
 * Sends sector and leaderboard requests as short text commands over the gateway's sector channel,
 * and routes incoming meta messages to an ISectorMessenger. The constructor subscribes OnResponse
 * to the provider's OnMetaMessage. Dispose unsubscribes it, drops the provider and messenger, and
 * disables sending. Every outbound path goes through Out, which honours the Enable flag, and
 * per-object orders go through Command as "c <objectId> <cmd>".
 */
using System;
using Game.Leaderboard;
using Lib.Core.Logging;
using Lib.Core.Process;

namespace Game.Comms.Sector
{
	public sealed class SectorGatewayConnection : GameGatewayConnection, ILeaderboardComms
	{
		private static Logger log = Log.GetLoggerForClass(typeof (SectorGatewayConnection));

		private ISectorMessenger mMsg;
		/// <summary>
		/// When false, Out logs each message and drops it instead of sending; it starts true and
		/// Dispose sets it false.
		/// </summary>
		private bool mEnabled = true;

		public SectorGatewayConnection(GameServiceProvider gatewayComms, ISectorMessenger msg) : base(gatewayComms)
		{
			mMsg = msg;
			// One subscription is made per instance, and only Dispose removes it from the
			// provider.
			mGatewayProvider.OnMetaMessage += OnResponse;
		}

		public override void Dispose()
		{
			// The null check lets Dispose run more than once; the handler is removed before the
			// provider reference is cleared.
			if (mGatewayProvider != null)
				mGatewayProvider.OnMetaMessage -= OnResponse;
			mGatewayProvider = null;
			mMsg = null;
			mEnabled = false;
			base.Dispose();
		}

		protected override void Dispatch(string msg, int mapId = -1)
		{
			// Hands each meta message to the messenger both as raw text and as tokens from
			// GetAsTokens, with mapId defaulting to -1.
			mMsg.DispatchMeta(msg, GetAsTokens(msg, false), mapId);
		}

		public void Enable(bool enabled)
		{
			mEnabled = enabled;
		}

		private void Out(int mapId, string str)
		{
			// After Dispose the provider is null, so later sends only log a warning.
			if (mGatewayProvider == null)
			{
				log.Warn("Comms have been disposed");
				return;
			}

			// A disabled connection still logs what it would have sent, marked as ignored.
			if (mEnabled)
			{
				log.Info("SendSectorMessage[", mapId, "] ", str);
				mGatewayProvider.SendSectorMessage(mapId, str);
			}
			else
			{
				log.Info("IgnoredSendSectorMessage[", mapId, "] ", str);
			}
		}

		private void Command(int mapId, string objectId, string cmd)
		{
			// Example: objectId "42" and cmd "s" give "c 42 s".
			Out(mapId, NewString.Append("c ").Append(objectId).Append(' ').Append(cmd).ToString());
		}

		public void Disconnect()
		{
			Dispose();
		}

		public void ConnectToMeta(int mapId)
		{
			// Example: map 5 sends "n 5"; the fleet variants send "f 5" and "f+ 5".
			Out(mapId, "n " + mapId);
		}

		public void ConnectToMetaFleet(int mapId)
		{
			Out(mapId, "f " + mapId);
		}

		public void ConnectToMetaFleetExtended(int mapId)
		{
			Out(mapId, "f+ " + mapId);
		}

		public void DisconnectMeta(int mapId)
		{
			Out(mapId, "x");
		}

		public void Reset(int mapId, string resetOptions)
		{
			// Example: map 5 with options "all" sends "r 5 all".
			Out(mapId, NewString.Append("r ").Append(mapId).Append(' ').Append(resetOptions).ToString());
		}

		public void CreateFleets(int mapId, string fleetPath)
		{
			Out(mapId, "fx " + fleetPath);
		}

		public void SendCommand(int mapId, string objectId, string command)
		{
			Command(mapId, objectId, command);
		}

		public void MoveMeta(int mapId, string objectId, int x, int y, string targetMapId)
		{
			// Example: x 10, y 20, targetMapId "7" gives "m,10,20,7", sent as "c <objectId>
			// m,10,20,7".
			Command(mapId, objectId, NewString.Append("m,").Append(x).Append(',').Append(y).Append(',').Append(targetMapId).ToString());
		}

		public void Warp(int mapId, string objectId, int x, int y, int destinationMapId)
		{
			// Encodes only the coordinates: x 3, y 4 gives "w,3,4".
			Command(mapId, objectId, NewString.Append("w,").Append(x).Append(",").Append(y).ToString());
		}

		public void WarpOut(int mapId, string objectId)
		{
			Command(mapId, objectId, "ps");
		}

		public void Attack(int mapId, string objectId, string targetId, string targetType)
		{
			// The target type is appended only when non-empty: ("9", "") gives "a,9" and ("9",
			// "base") gives "a,9,base". A null targetType throws on Length.
			Command(mapId, objectId, NewString.Append("a,").Append(targetId).Append(targetType.Length > 0 ? "," + targetType : string.Empty).ToString());
		}

		public void LeaveBlackMarket(int mapId, string objectId)
		{
			Command(mapId, objectId, "lbm");
		}

		public void Mine(int mapId, string objectId, string targetId)
		{
			Command(mapId, objectId, "mn," + targetId);
		}

		public void Release(int mapId, string objectId, string playerId)
		{
			Command(mapId, objectId, "rl," + playerId);
		}

		public void Recall(int mapId, string objectId)
		{
			Command(mapId, objectId, "rc");
		}

		public void RecallP(int mapId, string objectId)
		{
			// Unlike Recall, this wraps the order in a "p <mapId>" prefix: map 5 and object "42"
			// give "p 5 c 42 rc".
			Out(mapId, NewString.Append("p ").Append(mapId).Append(" c ").Append(objectId).Append(" rc").ToString());
		}

		public void Guard(int mapId, string objectId, string targetId)
		{
			Command(mapId, objectId, "g," + targetId);
		}

		public void Escort(int mapId, string objectId, string targetId)
		{
			Command(mapId, objectId, "e," + targetId);
		}

		public void DisbandEscort(int mapId, string objectId)
		{
			Command(mapId, objectId, "de");
		}

		public void Stop(int mapId, string objectId)
		{
			Command(mapId, objectId, "s");
		}

		public void DebugCommand(int mapId, string debugMsg)
		{
			// Sends debugMsg verbatim, still subject to the disposal and Enable checks in Out.
			Out(mapId, debugMsg);
		}

		// Leaderboard comms

		public void RequestLeaderBoard(int mapId, string query)
		{
			// Example: query "top" sends "lbrd top".
			Out(mapId, NewString.Append("lbrd ").Append(query).ToString());
		}

		public void Ping(int mapId, string timeStamp)
		{
			Out(mapId, "cping " + timeStamp);
		}

		public void SetFleetSharedState(int mapId, string instId, bool state)
		{
			// The flag is sent as 1 or 0: true gives "shl,1".
			Command(mapId, instId, NewString.Append("shl,").Append(state ? 1 : 0).ToString());
		}

		public void RequestCoopAssistance(int mapId, String instId, String targetInstId)
		{
			Command(mapId, instId, NewString.Append("as,").Append(targetInstId).ToString());
		}

		public void RequestCanCoopAssist(int mapId, String instId, String targetInstId)
		{
			Command(mapId, instId, NewString.Append("cas,").Append(targetInstId).ToString());
		}


	}
}
