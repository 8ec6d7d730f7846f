/*
 * Wraps one GatewayConnection for game code. Outgoing calls pack their arguments into protobuf
 * payload types and send them under the GATEWAY_GAME_PLAY handler with a GPActions id. Incoming
 * gateway callbacks are decoded and re-raised as this class's own events. Most sends first pass
 * CanSendOrDie, which reports a disconnection to Game.Inst and drops the message when the link is
 * down. The gateway is created in the constructor and released in Dispose, after which most
 * members fall back to null, false, 0 or no-ops. A successful authentication stores the player id
 * in mUserId, which UserId exposes.
 */
using System;

using Lib.Core.Logging;
using Lib.Core.Utils;
using Lib.Core.Process;
using Lib.Engine.Comms;
using Lib.Engine.Analytics;

using com.belvora.net.proto;

namespace Game.Comms
{
	/// <summary>
	/// Serves as the ILogGenericEventComms sink through CanLogGenericEvent, OnEnableGenericEventLog
	/// and LogGenericEvent.
	/// </summary>
	public class GameServiceProvider : Disposable, ILogGenericEventComms
    {

        private static Logger log = Log.GetLoggerForClass(typeof(GameServiceProvider));

        /// <summary>
        /// Owned by this instance: created in the constructor, then disposed and set to null in
        /// Dispose, which is why most members check it for null.
        /// </summary>
        private GatewayConnection mGateway;

        /// <summary>
        /// Player id from the last authentication response that reported success. It stays null
        /// until then, and a later failed response does not clear it.
        /// </summary>
        string mUserId;
        
		public GameServiceProvider()
		{			
			mGateway = new GatewayConnection();
			
			// Handlers are attached once here and detached in Dispose using the same method
			// groups, so after disposal the gateway holds no reference back to this instance.
			mGateway.OnConnected += this.OnConnectedEvent;
            mGateway.OnAuthenticated += this.OnAuthenticatedEvent;
            mGateway.OnPingResponse += this.OnPingResponseEvent;
			mGateway.OnActionEvent += this.OnActionEvent;
			mGateway.OnErrorResponse += this.OnGatewayError;
		}
		
		public override void Dispose()
		{
			if (mGateway != null)
			{
                // Handlers are removed before the gateway is disposed, so no gateway event reaches
                // this instance during or after teardown.
                mGateway.OnConnected -= this.OnConnectedEvent;
                mGateway.OnAuthenticated -= this.OnAuthenticatedEvent;
                mGateway.OnPingResponse -= this.OnPingResponseEvent;
				mGateway.OnActionEvent -= this.OnActionEvent;
				mGateway.OnErrorResponse -= this.OnGatewayError;
				mGateway.Dispose();
			}
			mGateway = null;
			
			base.Dispose();
		}

		public void ClearFrameCounter() 
		{
			if (mGateway != null) 
			{
				mGateway.ClearFrameCounter();
			}
		}
		
		/// <summary>
		/// Silent check for sends that may simply be skipped, unlike CanSendOrDie.
		/// </summary>
		private bool CanSend
		{
			get
			{
				return IsConnected && IsAuthenticated;
			}
		}
		
		/// <summary>
		/// Connection is checked before authentication, so a link that is both down and
		/// unauthenticated reports "Not Connected". Each failure calls
		/// Game.Inst.OnCommsDisconnection with reason "dc" and returns false, and callers then drop
		/// their message.
		/// </summary>
		private bool CanSendOrDie()
		{
			if(!IsConnected)
			{
				log.Info("Not Connected");
				Game.Inst.OnCommsDisconnection("GameServiceProvider: Not Connected", "dc");
				return false;
			}
			
			if(!IsAuthenticated)
			{
				log.Info("Not Authenticated");
				Game.Inst.OnCommsDisconnection("GameServiceProvider: Not Authenticated", "dc");
				return false;
			}
			return true;
		}

        public void Connect(string hostname, string ip, int[] ports)
		{
            // ip is passed before hostname, the reverse of this method's parameter order.
            mGateway.ConnectToServer(ip, hostname, ports );
		}
		
		/// <summary>
		/// No CanSend check here, since authentication has to be sent on a connection that is not
		/// yet authenticated. The reply comes back through the gateway's OnAuthenticated event,
		/// handled in OnAuthenticatedEvent.
		/// </summary>
		public void Authenticate(DevicePlatform devicePlatform, AuthPlatform authPlatform, string distributionPlatform, string authType, string authData, string clientIP)
		{
			log.Info("Sending authentication action");
			mGateway.Authenticate(devicePlatform, authPlatform, distributionPlatform, authType, authData, clientIP);
		}

        public void ClearAllRepeatingMessages()
        {
            // Both clear methods do nothing after Dispose.
            if (mGateway == null) return;
            mGateway.ClearAllRepeatingMessages();
        }

        public void ClearRepeatingMessage(RepeatingSendHandle handle)
        {
            if (mGateway == null) return;
            mGateway.ClearRepeatingMessage(handle);
        }

        /// <summary>
        /// Uses the silent CanSend check, so a disconnect notice on a dead link is skipped without
        /// triggering OnCommsDisconnection. It goes to the LOGIC_GAMELOGIC handler with no payload.
        /// </summary>
        public void SendDisconnectToGateway()
        {
            if (CanSend) {
                mGateway.SendMessage(ActionHandler.LOGIC_GAMELOGIC, (int)LogicActions.LOGIC_GAMELOGIC_USER_DC);
            }
        }

        /// <summary>
        /// Events re-raised from the gateway callbacks below. Each one is raised only when it has
        /// subscribers.
        /// </summary>
        public delegate void OnPingResponseDelegate();
        public event OnPingResponseDelegate OnPingResponse;

        public delegate void OnConnectionChangedDelegate(bool isConnected);
        public event OnConnectionChangedDelegate OnConnectionChanged;
        
        public delegate void OnAuthenticatedDelegate(AuthenticationResponse response);
        public event OnAuthenticatedDelegate OnAuthenticated;

        public delegate void OnFrameworkMessageDelegate(string correlationId, bool successful, string data);
        public event OnFrameworkMessageDelegate OnFrameworkMessage;

        public delegate void OnBaseMessageDelegate(string msg);
        public event OnBaseMessageDelegate OnBaseMessage;

        public delegate void OnMetaMessageDelegate(string msg, int mapId);
        public event OnMetaMessageDelegate OnMetaMessage;

        public event Action<string> OnHydraMessage;
        public event Action<int, string> OnBroadcastMessage;

        /// <summary>
        /// Null until an authentication response reports success.
        /// </summary>
        public string UserId
        {
            get { return mUserId; }
        }

        public string ServerIP
        {
            get { return mGateway != null ? mGateway.RemoteIP : null; }
        }

        public bool IsConnected
        {
            get { return mGateway != null && mGateway.IsConnected; }
        }

        public bool IsAuthenticated
        {
            get { return mGateway != null && mGateway.IsAuthenticated; }
        }

        public event System.Action OnEnableGenericEventLog;
        /// <summary>
        /// Same condition as CanSend, exposed for the generic event log interface.
        /// </summary>
        public bool CanLogGenericEvent
        {
            get { return IsConnected && IsAuthenticated; }
        }

        /// <summary>
        /// Also requires the gateway's NetworkStable flag, so this can be false while IsConnected
        /// is true.
        /// </summary>
        public bool GatewayConnectionStable
        {
            get
            {
                return mGateway != null && mGateway.IsConnected && mGateway.NetworkStable;
            }
        }

        public string ConnectionDetails
        {
            get
            {
                // An empty string, not null, is returned once the gateway is gone.
                if (mGateway != null) return mGateway.ConnectionDetails;
                return string.Empty;
            }
        }

        public bool UserTriggeredDisconnect
        { 
            // After Dispose the getter reports false and the setter only logs.
            get { return mGateway != null && mGateway.UserTriggeredDisconnect; }
            set
            {
                log.Info("UserTriggeredDisconnect:", value);
                if (mGateway != null) mGateway.UserTriggeredDisconnect = value;
            }
        }

        public long TimeOffsetMilli
        {
            get
            {
                // Both offsets read 0 once the gateway is gone, which callers cannot tell apart
                // from a real zero offset.
                if (mGateway != null) return mGateway.TimeOffsetMilli;
                return 0;
            }
        }

        public long TimeOffsetSeconds
        {
            get
            {
                if (mGateway != null) return mGateway.TimeOffsetSeconds;
                return 0;
            }
        }

        // Ping Functions
        public void SendSamplePing()
		{
			// Silent on failure, unlike SendPing.
			if (CanSend) mGateway.PingServer(GameConnection.PingType.SAMPLE);
       	}
		/// <summary>
		/// Returns true only when the keepalive was handed to the gateway. Otherwise CanSendOrDie
		/// has already reported the disconnection.
		/// </summary>
		public bool SendPing()
		{
			if (CanSendOrDie())
			{
				mGateway.PingServer(GameConnection.PingType.KEEPALIVE);
				return true;
			}

			return false;
		}	
		public RepeatingSendHandle SendPingRepeating(float interval)
		{
			// Only the connection is checked, not authentication, so repeating pings can be
			// scheduled before authentication completes. The resulting GP_GATEWAY_PONG replies are
			// just logged in OnActionEvent.
			bool conn = IsConnected;
			log.Trace("SendPingRepeating Interval: ", interval, ", IsConnected: ", conn);
			if (conn) return mGateway.SendMessageRepeating(interval, ActionHandler.GATEWAY_GAME_PLAY, (int)GPActions.GP_GATEWAY_PING);
			// Returned when not connected, in place of a live handle.
			return RepeatingSendHandle.Empty;
		}


        public void SendBaseMessage(string str)
        {
            if (CanSendOrDie())
            {
                GPBaseMessage body = new GPBaseMessage();
                body.msg = str;
                mGateway.SendMessageWithPayload<GPBaseMessage>(ActionHandler.GATEWAY_GAME_PLAY, (int)GPActions.GP_SEND_BASE_MESSAGE, body);
            }
        }

        /// <summary>
        /// The payload is built once and handed to the gateway with the interval. The returned
        /// handle is what ClearRepeatingMessage takes; Empty is returned when the send check fails.
        /// </summary>
        public RepeatingSendHandle SendBaseMessageRepeating(string str, float interval)
        {
            if (CanSendOrDie())
            {
                GPBaseMessage body = new GPBaseMessage();
                body.msg = str;
                return mGateway.SendMessageWithPayloadRepeating<GPBaseMessage>(interval, ActionHandler.GATEWAY_GAME_PLAY, (int)GPActions.GP_SEND_BASE_MESSAGE, body);
            }
            return RepeatingSendHandle.Empty;
        }

        /// <summary>
        /// Same as SendBaseMessage, but the payload also carries mapId.
        /// </summary>
        public void SendSectorMessage(int mapId, string str)
        {
            if (CanSendOrDie())
            {
                GPSectorMessage body = new GPSectorMessage();
                body.mapId = mapId;
                body.msg = str;
                mGateway.SendMessageWithPayload<GPSectorMessage>(ActionHandler.GATEWAY_GAME_PLAY, (int)GPActions.GP_SEND_SECTOR_MESSAGE, body);
            }
        }

        /// <summary>
        /// taskType travels next to the text so the receiver can route it. HydraGatewayConnection
        /// supplies one per service.
        /// </summary>
        public void SendHydraMessage(string taskType, string str)
        {
            if (CanSendOrDie())
            {
                GPHydraMessage body = new GPHydraMessage();
                body.msg = str;
                body.taskType = taskType;
                mGateway.SendMessageWithPayload<GPHydraMessage>(ActionHandler.GATEWAY_GAME_PLAY, (int)GPActions.GP_SEND_HYDRA_MESSAGE, body);
            }
        }
        
        public void SendFrameworkMessage(string correlationId, string endPoint, string[] paramData, string data)
        {
            if (CanSendOrDie())
            {
                GPFrameworkApiMessage body = new GPFrameworkApiMessage();

                body.correlationId = correlationId;
                body.endpointId = endPoint;
                // The list is cleared, then filled in order, so it holds exactly paramData. For
                // example, {"a","b"} gives params ["a","b"]. A null paramData leaves the list
                // empty, and a null data leaves body.data unassigned.
                body.@params.Clear();

                if (paramData != null) foreach (string param in paramData) body.@params.Add(param);
                if (data != null) body.data = data;

                mGateway.SendMessageWithPayload<GPFrameworkApiMessage>(ActionHandler.GATEWAY_GAME_PLAY, (int)GPActions.GP_SEND_FRAMEWORK_MESSAGE, body);
            }
        }
        /// <summary>
        /// Sends with the fixed correlationId "-1" and no params or data. The same body is resent
        /// every interval until the handle is cleared.
        /// </summary>
        public RepeatingSendHandle SendFrameworkMessageRepeating(float interval, string endPoint)
        {
            if (CanSendOrDie())
            {
                GPFrameworkApiMessage body = new GPFrameworkApiMessage();

                body.correlationId = "-1";
                body.endpointId = endPoint;
                body.@params.Clear();

                return mGateway.SendMessageWithPayloadRepeating<GPFrameworkApiMessage>(interval, ActionHandler.GATEWAY_GAME_PLAY, (int)GPActions.GP_SEND_FRAMEWORK_MESSAGE, body);
            }

            return RepeatingSendHandle.Empty;
        }

		/// <summary>
		/// Requires an authenticated link. On failure the event is dropped and a disconnection is
		/// reported.
		/// </summary>
		public void LogGenericEvent(string tag, string jsonBlob) 
		{
            if (CanSendOrDie()) 
            {
                GPLogGenericEventMessage body = new GPLogGenericEventMessage();
                body.tag = tag;
                body.data = jsonBlob;
                mGateway.SendMessageWithPayload<GPLogGenericEventMessage>(ActionHandler.GATEWAY_GAME_PLAY, (int)GPActions.GP_LOG_GENERIC_EVENT_MESSAGE, body);
            }
        }

        /// <summary>
        /// Must be called regularly to drive the gateway. Precondition: not called after Dispose,
        /// since mGateway is then null.
        /// </summary>
        public void Update()
        {
            mGateway.Update();
        }

        private void OnConnectedEvent()
        {
            log.Info("OnConnectedEvent");
            // The gateway IP is recorded in PingSampler before subscribers learn about the
            // connection.
            PingSampler.Inst.GatewayIp = ServerIP;
            if (OnConnectionChanged != null) OnConnectionChanged(true);
        }

        private void OnPingResponseEvent()
        {
            if (OnPingResponse != null) OnPingResponse();
        }

        /// <summary>
        /// The player id is stored before OnAuthenticated is raised, so subscribers already see it
        /// through UserId. OnEnableGenericEventLog fires afterwards and only on success.
        /// </summary>
        private void OnAuthenticatedEvent(AuthenticationResponse response)
        {
            if (response.authenticated)
            {
                mUserId = response.playerid;
            }

            if (OnAuthenticated != null)
            {
                OnAuthenticated(response);
            }
            if (response.authenticated && OnEnableGenericEventLog != null) {
                OnEnableGenericEventLog();
            }
        }

        /// <summary>
        /// Every error is logged remotely with its enum name. SERVER_BUSY gets no further handling,
        /// and MAP_NOT_CONNECTED only a local error log.
        /// </summary>
        private void OnGatewayError(ErrorCodes error, string message)
        {
            log.Remote("CRITICAL.GameServicesProvider.onGatewayError", "Error code: ", System.Enum.GetName(typeof(ErrorCodes), error), ", Message: ", message);

            switch (error)
            {
                case ErrorCodes.SERVER_BUSY:
                    break;

                case ErrorCodes.MAP_NOT_CONNECTED:
                    log.Error("Not connected to a map");
                    break;
            }
        }

        /// <summary>
        /// Actions from any other handler are ignored. Each payload is decoded only when the
        /// matching event has subscribers, so unsubscribed messages are never decoded.
        /// </summary>
        private void OnActionEvent(com.belvora.net.proto.Action response)
        {
            if (response.handler == ActionHandler.GATEWAY_GAME_PLAY)
            {
                GPActions action = (GPActions)response.actionId;
                switch (action)
                {
                    case GPActions.GP_RECEIVE_BASE_MESSAGE:
                        if (OnBaseMessage != null) 
                        {
                            GPBaseResponse gpr = ProtoBufferUtils.Decode<GPBaseResponse>(mGateway.ProtoBufModel, response.payload);
                            OnBaseMessage(gpr.msg);
                        }
                        break;
                    case GPActions.GP_RECEIVE_SECTOR_MESSAGE:
                        if (OnMetaMessage != null) 
                        {
                            GPSectorMessage gpr = ProtoBufferUtils.Decode<GPSectorMessage>(mGateway.ProtoBufModel, response.payload);
                            OnMetaMessage(gpr.msg, gpr.mapId);
                        }
                        break;

                    case GPActions.GP_RECEIVE_BROADCAST_MESSAGE:
                        if (OnBroadcastMessage != null) 
                        {
                            GPPlayerBroadcastMessage gpr = ProtoBufferUtils.Decode<GPPlayerBroadcastMessage>(mGateway.ProtoBufModel, response.payload);
                            // Takes the first localisation whose lang equals the configured
                            // display language, raises it and returns at once. If the list is null
                            // or nothing matches, the plain text is raised. For example, entries
                            // [fr, en] with display language en raise the en text once.
                            if (gpr.localisation != null) {
                                for (int i = 0; i < gpr.localisation.Count; ++i) {
                                    if (gpr.localisation[i].lang == Config.Inst.DEFAULT_LANGUAGE_DISPLAYABLE) {
                                        OnBroadcastMessage((int) gpr.type, gpr.localisation[i].text);
                                        return;
                                    }
                                }
                            }
                            OnBroadcastMessage((int) gpr.type, gpr.text);
                        }
                        break;

                    case GPActions.GP_RECEIVE_HYDRA_MESSAGE:
                        if (OnHydraMessage != null)
                        {
                            GPHydraResponse gpr = ProtoBufferUtils.Decode<GPHydraResponse>(mGateway.ProtoBufModel, response.payload);
                            OnHydraMessage(gpr.msg);
                        }
                        break;

                    case GPActions.GP_RECEIVE_FRAMEWORK_MESSAGE:
                        if (OnFrameworkMessage != null)
                        {
                            GPFrameworkApiResponse gpr = ProtoBufferUtils.Decode<GPFrameworkApiResponse>(mGateway.ProtoBufModel, response.payload);
                            // data is passed as null when the response did not specify it, rather
                            // than as its default value.
                            OnFrameworkMessage(gpr.correlationId, gpr.success, gpr.dataSpecified ? gpr.data : null);
                        }
                        break;

                    // We are using the actions below - dont log as an error but just info
                    case GPActions.GP_GATEWAY_PONG:
                        log.Info("GP_GATEWAY_PONG received");
                        break;
                    default:
                        // Any other GATEWAY_GAME_PLAY action is logged as an error and otherwise
                        // ignored.
                        log.Error("Unhandled GP Action: ", action);
                        break;
                }
            }
        }
    }
}
