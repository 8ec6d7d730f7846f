/*
 * Carries protobuf Action messages over a game connection to the gateway. OnDataReceived appends
 * incoming bytes to mBuffer under mThreadLock, decodes every complete length-delimited Action,
 * updates the server time offset, unpacks map-zip payloads and queues the results in
 * mPendingActions. Update then drains that queue in one batch and sends each action either to a
 * built-in handler (pong, authentication, error, generic response, dev info) or to OnActionEvent
 * subscribers. For sending, each method wraps a payload in an Action, encodes it with a length
 * prefix and passes the bytes to mConnection, once or as a repeating send. Connect must create the
 * serialiser, buffer and queue before the base class connects.
 */
using System;
using System.Collections.Generic;
using ProtoBuf.Meta;
using System.IO;
using Lib.Core;
using com.belvora.net.proto;
using Lib.Engine.Comms;
using Ionic.Zlib;
using Lib.Core.Utils;
using UnityEngine;
using Lib.Core.Profile;
using Lib.Core.Logging;
using Game;
using Game.Utils;

namespace Lib.Engine.Comms {
	public class GatewayConnection : GameConnection	{
		private static Lib.Core.Logging.Logger log = Log.GetLoggerForClass(typeof(GatewayConnection));

		private long mTimeOffset;
		private VCProto mProtoBuffSerialiser;
		private bool mIsAuthenticated = false;

		private List<com.belvora.net.proto.Action> mPendingActions;
		
		public event Action<AuthenticationResponse> OnAuthenticated;
		public event Action<ErrorCodes, string> OnErrorResponse;
		public event Action<bool, string> OnGenericResponse;
		public event Action<com.belvora.net.proto.Action> OnActionEvent;

		public GatewayConnection() : base() {
			// Marks this connection as encrypted for use by the base class.
			mIsEncrypted = true;
		}

		protected override string ConnectionType {
			get {
				return "[GatewayConnection]";
			}
		}

		public bool IsAuthenticated {
			get {
				return mIsAuthenticated;
			}
		}
		
		public TypeModel ProtoBufModel {
			get {
				return mProtoBuffSerialiser;
			}
		}

		public long TimeOffsetMilli {
			get {
				return mTimeOffset;
			}
		}

		/// <summary>
		/// Integer division truncates toward zero, e.g. 1999 ms gives 1 and -1999 ms gives -1.
		/// </summary>
		public long TimeOffsetSeconds {
			get {
				return mTimeOffset / 1000L;
			}
		}
		
		protected override void Connect() {

			NetworkStable = true;			

			// A new serialiser, buffer and queue are made on each connect, so bytes or actions
			// left from an earlier connection are not mixed with new data.
			mProtoBuffSerialiser = new VCProto();
			mBuffer = new MemoryStream();
			mPendingActions = new List<com.belvora.net.proto.Action>();
			
			base.Connect();
		}

		public override void Dispose() {

			log.Info("connection disposed");

			// The base class is disposed first; then the queue is emptied and every event
			// subscriber is dropped so no handler runs after disposal.
			base.Dispose();
			
			if (mPendingActions != null) {
				mPendingActions.Clear();
			}			

			OnAuthenticated = null;
			OnErrorResponse = null;
			OnGenericResponse = null;
			OnActionEvent = null;

			mProtoBuffSerialiser = null;
		}

		public void ClearAllRepeatingMessages() {
			
			if (mConnection == null) {
				return;
			}
			
			mConnection.ClearAllRepeating();
		}

		public void ClearRepeatingMessage(RepeatingSendHandle handle) {
			if (mConnection == null) {
				return;
			}

			mConnection.ClearRepeating(handle);
		}

		protected override void HandlePong() {

			base.HandlePong();
			
			//record latency into performance manager
			PerformanceManager.Inst.AddGatewayPingSample((int)mAveragePingTimer.GetMostRecentSample());
		}

		/// <summary>
		/// Takes a snapshot and empties the queue under the lock, so handlers later run outside the
		/// lock; returns null when nothing is queued or the lock does not exist yet.
		/// </summary>
		private com.belvora.net.proto.Action[] GetAllPendingActions() {
			if (mThreadLock == null) {
				return null;
			}
			lock (mThreadLock) {
				if (mPendingActions.Count == 0) {
					return null;
				}

				com.belvora.net.proto.Action[] actions = mPendingActions.ToArray();
				mPendingActions.Clear();

				return actions;
			}
		}

		public override int GetNumBufferedMessages() {
			int count = 0;
			lock (mThreadLock) {
				count = mPendingActions == null ? 0 : mPendingActions.Count;
			}
			return count;
		}

		public override void Update() {
		
			if (IsDisposed || !IsConnected) {
				return;
			}
			
			base.Update();
			
			com.belvora.net.proto.Action[] actions = GetAllPendingActions();
			if (actions == null) {
				return;
			}

			// Each action has its own try block, so a handler that throws is logged and the rest
			// of the batch is still processed.
			for (int i = 0; i < actions.Length; i++) {
				com.belvora.net.proto.Action a = actions[i];
				try {
					// Only GATEWAY_GLOBAL actions are handled here; any other handler value is
					// forwarded unchanged to OnActionEvent.
					if (a.handler == ActionHandler.GATEWAY_GLOBAL) {
						switch ((com.belvora.net.proto.Actions)a.actionId) {
							
							case com.belvora.net.proto.Actions.PONG:
								HandlePong();
								break;
							
							case com.belvora.net.proto.Actions.AUTHENTICATE_RESPONSE:
								HandleAuthenticateResponse(a.payload);
								break;
							
							case com.belvora.net.proto.Actions.ERROR_RESPONSE:
								HandleErrorResponse(a.payload);
								break;
							
							case com.belvora.net.proto.Actions.GENERIC_RESPONSE:
								HandleGenericResponse(a.payload);
								break;
							
							case com.belvora.net.proto.Actions.DEV_INFO:
								HandleDevInfo(a.payload);
								break;
							
							default:
								log.Warn("Received unhanded gateway message: ", Enum.GetName(typeof(com.belvora.net.proto.Actions), a.actionId));
								break;
						};
					} else {
						if (OnActionEvent != null) {
							OnActionEvent(a);
						}
					}
				} catch (Exception e) {
					log.Error("Failed processing network message. Handler: ", Enum.GetName(typeof(ActionHandler), a.handler),
										", Action: ", a.actionId, 
										", Timestamp: ", a.timestamp, 
										", Payload: ", strPayload(a), ". Exception: ", e);
					log.Remote("CRITICAL.GatewayConnection.Update",
                        "Failed processing network message (See log for info). Stack Top: ", e == null ? "null" : ExceptionUtil.GetTopLineForLog(e), " Exception: ", e);
				}
			}
		}
		
		private void HandleAuthenticateResponse(byte[] payload) {

			if (payload != null) {
				AuthenticationResponse response = ProtoBufferUtils.Decode<AuthenticationResponse>(mProtoBuffSerialiser, payload);
				// The flag comes from the server's reply, so a response with authenticated set to
				// false leaves IsAuthenticated false, yet OnAuthenticated still fires.
				mIsAuthenticated = response.authenticated;
				
				log.Info("Request to authenticate successful: ", mIsAuthenticated);

				Game.Game.Inst.LoadingScreen.ItemFinishedLoading(0.5f);
				
				if (OnAuthenticated != null) {
					OnAuthenticated(response);
				}
			} else {
				log.Error("Received Authentication but payload is null");
			}
		}

		private void HandleDevInfo(byte[] payload) {
			if (payload != null) {
				DevInfo response = ProtoBufferUtils.Decode<DevInfo>(mProtoBuffSerialiser, payload);
				// Only a non-empty hostname replaces the combat host; an unset or empty one is
				// ignored.
				if (response.battleHostnameSpecified && (response.battleHostname.Length > 0)) {
					log.Info("Battle hostname: ", response.battleHostname);

					Config.Inst.SetCombatHost(response.battleHostname);
				}
			} else {
				log.Error("Received Authentication but payload is null");
			}
		}

		private void HandleErrorResponse(byte[] payload) {
			
			ErrorResponse response = ProtoBufferUtils.Decode<ErrorResponse>(mProtoBuffSerialiser, payload);
			log.Error("Received error response. Error: ", Enum.GetName(typeof(ErrorCodes), response.errorCode), ", Message: ", response.errorMessage);
			
			if (OnErrorResponse != null) {
				OnErrorResponse(response.errorCode, response.errorMessage);
			}
		}
		
		private void HandleGenericResponse(byte[] payload) {
			GenericResponse response = ProtoBufferUtils.Decode<GenericResponse>(mProtoBuffSerialiser, payload);	
			log.Info("[GENERIC_RESPONSE] Success: ", response.success, ", Message: ", response.message);
			
			if (OnGenericResponse != null) {
				OnGenericResponse(response.success, response.message);
			}
		}
		
		/// <summary>
		/// Builds a hex dump of at most the first 50 bytes for logging, e.g. a payload of 0A FF 01
		/// gives "len 3 data [0A FF 01 ]"; with no payload it returns an empty string.
		/// </summary>
		private string strPayload(com.belvora.net.proto.Action a) {
			
			if (a.payloadSpecified) {
				int len = a.payload.Length;
				string payload = "len " + len + " data [";
				for (int i = 0; i < Math.Min(len, 50); ++i) {
					payload += a.payload[i].ToString("X2") + " ";
				}
				payload += "]";
				return payload;
			} else {
				return string.Empty;
			}
		}		
		
		public void Authenticate(DevicePlatform devicePlatform, AuthPlatform authPlatform, string distributionPlatform, string authType, string authData, string clientIP) {
			UserInfo user = new UserInfo();
			user.devicePlatform = devicePlatform;
			user.authPlatform = authPlatform;
			user.authType = authType;
			user.authData = authData;
			user.clientIp = clientIP;
			user.trackingIds = DeviceInformation.Inst.TRACKING_IDS;
			user.clientVersion = Config.Inst.CLIENT_VERSION;
			// Joins the two version constants, e.g. hard version 3 and soft version 7 give
			// "v3.v7".
			user.clientBuildVersion = "v" + Config.CLIENT_HARD_VERSION + ".v" + Config.CLIENT_SOFT_VERSION;
			user.clientTechnology = "unity";
            user.connectInfo.AddRange(mConnectionAnalytics.GetData());

			// The channel name and id are only filled in when FORCE_TORVARIO_LOGIN is set.
			if (Config.Inst.FORCE_TORVARIO_LOGIN) {
				user.zhChannelName = Game.Game.Inst.AndroidBridge.GetChineseChannelName();
				user.zhChannelId = Game.Game.Inst.AndroidBridge.GetChineseChannelId();
			}

			SendMessageWithPayload<UserInfo>(ActionHandler.GATEWAY_GLOBAL, (int)com.belvora.net.proto.Actions.AUTHENTICATE, user);
		}
		
		public void SendMessageWithPayload<T>(ActionHandler handler, int action, T payload) where T : class {
			SendMessageInternal(handler, action, ProtoBufferUtils.Encode<T>(mProtoBuffSerialiser, payload));	
		}
		
		public void SendMessage(ActionHandler handler, int action) {
			SendMessageInternal(handler, action, null);
		}
		
		/// <summary>
		/// Any exception is caught and logged, so the message is dropped and the caller is not
		/// told.
		/// </summary>
		private void SendMessageInternal(ActionHandler handler, int action, byte[] data) {
			try {
				com.belvora.net.proto.Action message = new com.belvora.net.proto.Action();
				message.handler = handler;
				message.actionId = action;
				message.payload = data;
				
				using (MemoryStream ms = new MemoryStream()) {
					// A length-delimited encoding matches the DecodeDelimited loop in
					// OnDataReceived, which depends on that prefix to split messages.
					ProtoBufferUtils.EncodeDelimited<com.belvora.net.proto.Action>(mProtoBuffSerialiser, ms, message);
                    mConnection.Send(ms.ToArray(), 0, (int)ms.Length);
				}
			} catch (Exception e) {
				log.Warn("Cannot Send Message. " + e.ToString());
				if (mConnection == null) {
					log.Warn("mConnection is null");
				}
				if (data == null) {
					log.Warn("data is null");
				}
			}
		}

		public RepeatingSendHandle SendMessageWithPayloadRepeating<T>(float interval, ActionHandler handler, int action, T payload) where T : class {
			return SendMessageRepeatingInternal(interval, handler, action, ProtoBufferUtils.Encode<T>(mProtoBuffSerialiser, payload));		
		}
		
		public RepeatingSendHandle SendMessageRepeating(float interval, ActionHandler handler, int action) {
			return SendMessageRepeatingInternal(interval, handler, action, null);
		}
		
		/// <summary>
		/// On failure it returns RepeatingSendHandle.Empty, whose IsValid is false, so callers can
		/// check for this case.
		/// </summary>
		private RepeatingSendHandle SendMessageRepeatingInternal(float interval, ActionHandler handler, int action, byte[] data) {
			try {
				com.belvora.net.proto.Action message = new com.belvora.net.proto.Action();
				message.handler = handler;
				message.actionId = action;
				message.payload = data;
				
				using (MemoryStream ms = new MemoryStream()) {
					ProtoBufferUtils.EncodeDelimited<com.belvora.net.proto.Action>(mProtoBuffSerialiser, ms, message);
					
					return mConnection.SendRepeating(ms.ToArray(), interval);
				}
			} catch (Exception e) {
				log.Warn("Cannot Send Repeating Message. ", e);
				if (mConnection == null) {
					log.Warn("mConnection is null");
				}
				if (data == null) {
					log.Warn("data is null");
				}
				return RepeatingSendHandle.Empty;
			}
		}
				
		protected override void OnDataReceived(IConnection sender, MemoryStream data) {
			base.OnDataReceived(sender, data);

			if (data == null || data.Length == 0) {
				return;
			}

			// The lock guards mBuffer and mPendingActions, which Update and GetNumBufferedMessages
			// also read.
			lock (mThreadLock) {
                
                data.WriteTo(mBuffer);
								
				// Decodes messages until the decoder returns null, and bytes that do not yet form
				// a full message stay in mBuffer for the next call.
				while (true) {
                    com.belvora.net.proto.Action action = ProtoBufferUtils.DecodeDelimited<com.belvora.net.proto.Action>(mProtoBuffSerialiser, ref mBuffer, false);
					if (action == null) {
						break;
					}
										
                    if (action.timestampSpecified) {
						// Worked example: a server timestamp of 1,000,000 and a local UTC time of
						// 999,500 give an offset of 1,000,000 + 20 - 999,500 = 520.
						mTimeOffset = (long)action.timestamp + 20L - OSTime.GetUTCTimeMilli();
					}
					
                    if (action.handlerSpecified && action.handler == ActionHandler.GATEWAY_MAP_ZIP &&
                        action.payloadSpecified && Config.Inst.CLIENT_VERSION > 0) {
						
                        // The first payload byte is a flag and the rest is the body, e.g. [1, a,
                        // b, c] has [a, b, c] zlib-decompressed, while any other first byte leaves
                        // [a, b, c] as it is.
                        byte[] msgPayload = new byte[action.payload.Length - 1];
                        System.Array.Copy(action.payload, 1, msgPayload, 0, action.payload.Length - 1);

						if (action.payload[0] == 1) {
                            action.payload = ZlibStream.UncompressBuffer(msgPayload);
							
						} else {
                            action.payload = msgPayload;
						}													
					}
					
					mPendingActions.Add(action);
				}
			}
		}
		
		protected override void OnConnectionError(Exception obj) {

			// After a redirect connection, the stored node id is cleared and the game reloads;
			// otherwise the error is logged, reported remotely and treated as a disconnection.
			if (Game.Game.Inst.connectedFromRedirectData) {
				ClearGatewayNodeId();
				Game.Game.Inst.ReloadGame("Restarting for redirect");

			} else {
				log.Error("ERROR.GatewayConnection.OnConnectionError", obj);
				log.Remote("ERROR.GatewayConnection.OnConnectionError", string.Empty);
	
				Game.Game.Inst.OnCommsDisconnection("GatewayConnection" + obj.Message, "dc");
			}
		}

		protected override void OnDisconnect(IConnection sender) {
			base.OnDisconnect(sender);

			// No disconnection is reported if the game is already disconnecting.
			if (!Game.Game.Inst.IsDisconnecting) {
				log.Info("OnDisconnect");

				Game.Game.Inst.OnCommsDisconnection("OnDisconnect", "dc");
			}
		}

		protected override void HandleConnectionFailed() {
			// The connection is disposed before the failure is reported to the game.
			DisposeConnection();

			Game.Game.Inst.OnCommsDisconnection("GatewayConnection. Connection failed", "dc");
		}			
		
		protected override void PingServerInternal() {
			log.Info("PingServerInternal");
			// Sent with no payload; the reply comes back as PONG and is handled in Update through
			// HandlePong.
			SendMessage(ActionHandler.GATEWAY_GLOBAL, (int)Actions.PING);
		}
		
		public static void SetGatewayNodeId(string id) {
			log.Info("SetGatewayNodeId: ", id);
			PlayerPrefs.SetString("gatewayNodeId", id);
			PlayerPrefs.Save();
		}

		public static string GetGatewayNodeId() {
			log.Info("GetGatewayNodeId");
			// Returns null when no node id has been stored.
			return PlayerPrefs.GetString("gatewayNodeId", null);
		}

		public static void ClearGatewayNodeId() {
			log.Info("ClearGatewayNodeId");
			PlayerPrefs.DeleteKey("gatewayNodeId");
		}

	}//end of class GatewayConnection

	/// <summary>
	/// Identifies one repeating send so that it can be cancelled through ClearRepeating.
	/// </summary>
	public struct RepeatingSendHandle {
		private int mId;

		private RepeatingSendHandle(int id) {
			mId = id;
		}

		public bool IsValid {
			get {
				// Create starts ids at 1, so only those handles are valid; Empty (-1) and a
				// default handle (0) are not.
				return (mId > 0);
			}
		}

		public bool Matches(RepeatingSendHandle handle) {
			return (this.mId == handle.mId);
		}

		private static int sUniqueId = 0;
		private static object sUniqueLock = new object();

		public static RepeatingSendHandle Create() {
			int id;
			lock(sUniqueLock) {
				// Pre-increment inside the lock gives ids 1, 2, 3 that stay distinct across
				// threads; the assert catches the counter wrapping past int.MaxValue.
				id = ++sUniqueId;
				DebugUtils.Assert(id > 0, "Invalid unique ID");
			}
			return new RepeatingSendHandle(id);
		}

		public static readonly RepeatingSendHandle Empty = new RepeatingSendHandle(-1);

	}//end of struct RepeatingSendHandle
}//end of namespace Lib.Engine.Comms
