using System.IO;
using ProtoBuf.Meta;

/// <summary>
/// The protobuf model of the game's network messages (com.belvora.net.proto, game.combat.comms and
/// game.combat.comms.client). The connections hand it on as a TypeModel to ProtoBufferUtils, which
/// writes and reads their messages with it; every instance shares one runtime model that
/// serializes the [ProtoContract] classes by their [ProtoMember] fields.
/// </summary>
public class VCProto
{
	private static readonly RuntimeTypeModel sModel = RuntimeTypeModel.Create();

	/// <summary>
	/// Writes the message alone, without a length prefix.
	/// </summary>
	public void Serialize(Stream dest, object message)
	{
		sModel.Serialize(dest, message);
	}

	public static implicit operator TypeModel(VCProto proto)
	{
		return sModel;
	}
}
