using System.Collections.Generic;
using ProtoBuf;

// Payloads of the ActionHandler.GATEWAY_GAME_PLAY actions that GameServiceProvider sends and
// receives (GPActions): the text messages of the base, sector, hydra and framework services.
namespace com.belvora.net.proto
{
	[ProtoContract]
	public class GPBaseMessage
	{
		[ProtoMember(1)] public string msg;
	}

	[ProtoContract]
	public class GPBaseResponse
	{
		[ProtoMember(1)] public string msg;
	}

	/// <summary>
	/// Sent and received: a message to or from the map mapId.
	/// </summary>
	[ProtoContract]
	public class GPSectorMessage
	{
		[ProtoMember(1)] public int mapId;
		[ProtoMember(2)] public string msg;
	}

	[ProtoContract]
	public class GPHydraMessage
	{
		[ProtoMember(1)] public string taskType;
		[ProtoMember(2)] public string msg;
	}

	[ProtoContract]
	public class GPHydraResponse
	{
		[ProtoMember(1)] public string msg;
	}

	/// <summary>
	/// A call of a framework endpoint; its response carries the same correlationId.
	/// </summary>
	[ProtoContract]
	public class GPFrameworkApiMessage
	{
		[ProtoMember(1)] public string correlationId;
		[ProtoMember(2)] public string endpointId;
		[ProtoMember(3)] public List<string> @params = new List<string>();
		[ProtoMember(4)] public string data;
	}

	[ProtoContract]
	public class GPFrameworkApiResponse
	{
		[ProtoMember(1)] public string correlationId;
		[ProtoMember(2)] public bool success;
		[ProtoMember(3)] public string data;
		public bool dataSpecified { get { return data != null; } }
	}

	[ProtoContract]
	public class GPLogGenericEventMessage
	{
		[ProtoMember(1)] public string tag;
		[ProtoMember(2)] public string data;
	}

	/// <summary>
	/// A message to all players: text, with its translations in localisation.
	/// </summary>
	[ProtoContract]
	public class GPPlayerBroadcastMessage
	{
		[ProtoMember(1)] public uint type;
		[ProtoMember(2)] public string text;
		[ProtoMember(3)] public List<GPLocalisedText> localisation = new List<GPLocalisedText>();
	}

	[ProtoContract]
	public class GPLocalisedText
	{
		[ProtoMember(1)] public string lang;
		[ProtoMember(2)] public string text;
	}
}
