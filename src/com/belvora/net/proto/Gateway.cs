using System.Collections.Generic;
using ProtoBuf;

// Gateway protocol. GatewayConnection sends and receives every message as an Action, written
// length-delimited through VCProto; the message of an action travels encoded in its payload.
// An optional field reads as its default and its ...Specified as false until it is set or sent.
namespace com.belvora.net.proto
{
	/// <summary>
	/// Which side handles an action: the gateway itself or the game behind it.
	/// </summary>
	public enum ActionHandler { GATEWAY_GLOBAL = 1, GATEWAY_GAME_PLAY, GATEWAY_MAP_ZIP, LOGIC_GAMELOGIC }

	/// <summary>
	/// Action ids of ActionHandler.GATEWAY_GLOBAL.
	/// </summary>
	public enum Actions { PING = 1, PONG, AUTHENTICATE, AUTHENTICATE_RESPONSE, ERROR_RESPONSE, GENERIC_RESPONSE, DEV_INFO }

	/// <summary>
	/// Action ids of ActionHandler.GATEWAY_GAME_PLAY.
	/// </summary>
	public enum GPActions
	{
		GP_GATEWAY_PING = 1, GP_GATEWAY_PONG, GP_SEND_BASE_MESSAGE, GP_RECEIVE_BASE_MESSAGE, GP_SEND_SECTOR_MESSAGE,
		GP_RECEIVE_SECTOR_MESSAGE, GP_SEND_HYDRA_MESSAGE, GP_RECEIVE_HYDRA_MESSAGE, GP_SEND_FRAMEWORK_MESSAGE,
		GP_RECEIVE_FRAMEWORK_MESSAGE, GP_RECEIVE_BROADCAST_MESSAGE, GP_LOG_GENERIC_EVENT_MESSAGE
	}

	/// <summary>
	/// Action ids of ActionHandler.LOGIC_GAMELOGIC.
	/// </summary>
	public enum LogicActions { LOGIC_GAMELOGIC_USER_DC = 1 }

	public enum ErrorCodes { SERVER_BUSY = 1, MAP_NOT_CONNECTED }

	/// <summary>
	/// The account a player signs in with. Values run from 1 without gaps: the login code keeps one
	/// slot per platform at index value - 1.
	/// </summary>
	public enum AuthPlatform
	{
		NONE = 1, FACEBOOK, GOOGLE, GUEST, GAMECENTER, BELVORA, UESIO, STEAM, DHUNION, MOCK, KIXKEN, TALDEVEX,
		TORVARIO, AMAZON, ANDROID, WEB, LOGIN, TEST, DEVELOPMENT, PLACEHOLDER_ACCOUNT, FB_MOBILE, FB_WEB,
		FBID, KXID, GPID, GAME_CENTER, AUTH_GOOGLE, AUTH_PLATFORM_WEB, AP_BUILD, AP_DHUNION, AP_MOCK, AP_NULL,
		UNKNOWN, UNSPECIFIED, gpl,
		// The login window's "skip" button plays as a guest.
		SKIP = GUEST
	}

	public enum DevicePlatform { WEB = 1, ANDROID, FB_WEB_DESKTOP, FB_WEB_MOBILE }

	public enum DistributionPlatform { GPL = 1 }

	public enum DeviceTypes
	{
		DESKTOP = 1, TABLET, PHONE, WEB, IPHONE, IOS_IPAD, ANDROID_MOBILE, ANDROID_ARMV7, CLOUND, DEVICE_WEB_PLAYER,
		DEVICE_TYPE_MOBILE, DEVICE_TYPE_TABLET, DT_IPAD, Desktop, DeviceTypes_IPad, DeviceTypes_Mobile, tablet
	}

	[ProtoContract]
	public class Action
	{
		ActionHandler? mHandler;
		[ProtoMember(1)] public ActionHandler handler { get { return mHandler ?? ActionHandler.GATEWAY_GLOBAL; } set { mHandler = value; } }
		public bool handlerSpecified { get { return mHandler != null; } }
		[ProtoMember(2)] public int actionId;
		[ProtoMember(3)] public byte[] payload;
		public bool payloadSpecified { get { return payload != null; } }
		ulong? mTimestamp;
		/// <summary>Server UTC time in ms.</summary>
		[ProtoMember(4)] public ulong timestamp { get { return mTimestamp ?? 0; } set { mTimestamp = value; } }
		public bool timestampSpecified { get { return mTimestamp != null; } }
	}

	/// <summary>
	/// One step of getting a connection: a host name resolved or a connect tried.
	/// </summary>
	[ProtoContract]
	public class ConnectFunnel
	{
		[ProtoMember(1)] public string stage;
		[ProtoMember(2)] public bool result;
		[ProtoMember(3)] public string hostname;
		[ProtoMember(4)] public string ip;
	}

	/// <summary>
	/// Payload of Actions.AUTHENTICATE.
	/// </summary>
	[ProtoContract]
	public class UserInfo
	{
		[ProtoMember(1)] public DevicePlatform devicePlatform;
		[ProtoMember(2)] public AuthPlatform authPlatform;
		[ProtoMember(3)] public string authType;
		[ProtoMember(4)] public string authData;
		[ProtoMember(5)] public string clientIp;
		[ProtoMember(6)] public string trackingIds;
		[ProtoMember(7)] public int clientVersion;
		[ProtoMember(8)] public string clientBuildVersion;
		[ProtoMember(9)] public string clientTechnology;
		[ProtoMember(10)] public List<ConnectFunnel> connectInfo = new List<ConnectFunnel>();
		[ProtoMember(11)] public string zhChannelName;
		[ProtoMember(12)] public int zhChannelId;
	}

	/// <summary>
	/// Payload of Actions.AUTHENTICATE_RESPONSE.
	/// </summary>
	[ProtoContract]
	public class AuthenticationResponse
	{
		[ProtoMember(1)] public bool authenticated;
		[ProtoMember(2)] public string playerid;
		[ProtoMember(3)] public bool isNew;
		[ProtoMember(4)] public string sessionId;
		/// <summary>A result code, followed by '|' and its data where it has any.</summary>
		[ProtoMember(5)] public string code;
		public bool codeSpecified { get { return code != null; } }
		[ProtoMember(6)] public string redirectNodeId;
		public bool redirectNodeIdSpecified { get { return redirectNodeId != null; } }
	}

	/// <summary>
	/// Payload of Actions.DEV_INFO.
	/// </summary>
	[ProtoContract]
	public class DevInfo
	{
		[ProtoMember(1)] public string battleHostname;
		public bool battleHostnameSpecified { get { return battleHostname != null; } }
	}

	/// <summary>
	/// Payload of Actions.ERROR_RESPONSE.
	/// </summary>
	[ProtoContract]
	public class ErrorResponse
	{
		[ProtoMember(1)] public ErrorCodes errorCode;
		[ProtoMember(2)] public string errorMessage;
	}

	/// <summary>
	/// Payload of Actions.GENERIC_RESPONSE.
	/// </summary>
	[ProtoContract]
	public class GenericResponse
	{
		[ProtoMember(1)] public bool success;
		[ProtoMember(2)] public string message;
	}
}
