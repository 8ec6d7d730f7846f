using System.Collections.Generic;
using ProtoBuf;
using game.combat.comms;

// Client messages to the battle server. BattleSocketConnection sends a Command length-delimited
// over TCP and a UDPClientMessage bare, one per datagram, both through VCProto. A field left unset
// (null, or zero where it is not nullable) is not sent.
namespace game.combat.comms.client
{
	[ProtoContract]
	public class Command
	{
		[ProtoMember(1)] public Connect connect;
		[ProtoMember(2)] public List<UnitCommand> unitCommands = new List<UnitCommand>();
		[ProtoMember(3)] public LeaveBattle leaveBattle;
		[ProtoMember(4)] public ClientReady clientReady;
		[ProtoMember(5)] public PingPong pingCommand;
		[ProtoMember(6)] public Tutorial tutorial;
		[ProtoMember(7)] public AIMode setAIMode;
		[ProtoMember(8)] public MapMarker mapMarker;
		[ProtoMember(9)] public UDPhandshakeResponse udpResponse;
		[ProtoMember(10)] public bool syncSpeed;
		[ProtoMember(11)] public bool syncRotSpeed;
		[ProtoMember(12)] public DebugRestart debugRestartCommand;
		[ProtoMember(13)] public MaxDamage setMaxDamage;
		[ProtoMember(14)] public DebugStopBattle debugStopBattle;
		[ProtoMember(15)] public DebugDamageFleet debugDamageFleet;
	}

	/// <summary>
	/// Joins a battle (battleId) or starts an encounter (encounterId).
	/// </summary>
	[ProtoContract]
	public class Connect
	{
		[ProtoMember(1)] public uint clientVersion;
		[ProtoMember(2)] public int userId;
		[ProtoMember(3)] public string playerName;
		[ProtoMember(4)] public string battleId;
		[ProtoMember(5)] public string battleUId;
		[ProtoMember(6)] public bool isSpectator;
		[ProtoMember(7)] public uint aiMode;
		[ProtoMember(8)] public uint devicePlatform;
		[ProtoMember(9)] public bool enablePvEReplay;
		[ProtoMember(10)] public int testBattleSide;
		[ProtoMember(11)] public int udp_mode;
		[ProtoMember(12)] public string encounterId;
		[ProtoMember(13)] public uint fleetBId;
		[ProtoMember(14)] public int mapId;
	}

	/// <summary>
	/// One order for one unit; exactly one of the order fields is set.
	/// </summary>
	[ProtoContract]
	public class UnitCommand
	{
		[ProtoMember(1)] public int unit;
		[ProtoMember(2)] public Move move;
		[ProtoMember(3)] public Attack attack;
		[ProtoMember(4)] public PrimaryTarget primaryTarget;
		[ProtoMember(5)] public CancelAction cancelAction;
		[ProtoMember(6)] public GroupIndex groupIndex;
		[ProtoMember(7)] public FireActiveAbilitiesWeapon fireActiveAbilitiesWeapon;
	}

	/// <summary>
	/// A move to x, y, a turn to direction, or both; an unset field is not sent.
	/// </summary>
	[ProtoContract]
	public class Move
	{
		[ProtoMember(1)] public float? x;
		[ProtoMember(2)] public float? y;
		[ProtoMember(3)] public float? direction;
		[ProtoMember(4)] public bool strafe;
	}

	[ProtoContract]
	public class Attack
	{
		[ProtoMember(1)] public int target;
	}

	[ProtoContract]
	public class PrimaryTarget
	{
		[ProtoMember(1)] public int target;
	}

	[ProtoContract]
	public class CancelAction
	{
	}

	[ProtoContract]
	public class GroupIndex
	{
		[ProtoMember(1)] public uint index;
	}

	/// <summary>
	/// Fires the ability weapon in slotInd, at posX, posY or along direction.
	/// </summary>
	[ProtoContract]
	public class FireActiveAbilitiesWeapon
	{
		[ProtoMember(1)] public uint slotInd;
		[ProtoMember(2)] public float? posX;
		[ProtoMember(3)] public float? posY;
		[ProtoMember(4)] public float? direction;
	}

	[ProtoContract]
	public class LeaveBattle
	{
	}

	[ProtoContract]
	public class ClientReady
	{
		[ProtoMember(1)] public int userId;
	}

	[ProtoContract]
	public class Tutorial
	{
		[ProtoMember(1)] public ResumeScript resumeScript;
	}

	[ProtoContract]
	public class ResumeScript
	{
		[ProtoMember(1)] public int? id;
	}

	[ProtoContract]
	public class AIMode
	{
		[ProtoMember(1)] public uint mode;
	}

	[ProtoContract]
	public class UDPhandshakeResponse
	{
		[ProtoMember(1)] public uint testpacket;
	}

	[ProtoContract]
	public class DebugRestart
	{
	}

	[ProtoContract]
	public class MaxDamage
	{
		[ProtoMember(1)] public float damage;
	}

	[ProtoContract]
	public class DebugStopBattle
	{
		[ProtoMember(1)] public uint outcome;
		[ProtoMember(2)] public uint stars;
		[ProtoMember(3)] public uint damagePercentage;
	}

	[ProtoContract]
	public class DebugDamageFleet
	{
		[ProtoMember(1)] public float targethealth;
		[ProtoMember(2)] public uint side;
	}

	[ProtoContract]
	public class UDPClientMessage
	{
		[ProtoMember(1)] public UDPConnect connect;
		[ProtoMember(2)] public UDPPing ping;
	}

	[ProtoContract]
	public class UDPConnect
	{
		[ProtoMember(1)] public string battleId;
		[ProtoMember(2)] public int userId;
	}

	/// <summary>
	/// The receive statistics of the last ping interval.
	/// </summary>
	[ProtoContract]
	public class UDPPing
	{
		[ProtoMember(1)] public uint pingNum;
		[ProtoMember(2)] public int lastFrameNum;
		[ProtoMember(3)] public uint skipped;
		[ProtoMember(4)] public uint outOfOrder;
		[ProtoMember(5)] public uint maxUpdateDeltaTime;
	}
}
