/*
 * Checks ProtoBufferUtils' length-delimited framing in two ways: gateway Action frames decoded
 * from a buffer that fills up a piece at a time, and BattleState frames that start with a one-byte
 * compression flag. Frame builds a frame with the library's own EncodeDelimited. Varint builds a
 * length prefix by hand, so the second test can assemble frames and bad prefixes itself.
 * DecodeDelimited takes the buffer by ref and returns null while no whole frame is there. Once
 * every frame has been read, the buffer's length must be zero.
 */
using com.belvora.net.proto;
using game.combat.comms;
using Ionic.Zlib;
using Lib.Core.Utils;
using ProtoBuf;
using GatewayAction = com.belvora.net.proto.Action;

namespace Game.Tests.LibCore;

public class ProtoBufferUtilsTests
{
	private static readonly VCProto sModel = new VCProto();

	/// <summary>
	/// Returns one complete frame (length prefix plus message) as a byte array, so the frames can
	/// be joined and cut at any point.
	/// </summary>
	private static byte[] Frame(GatewayAction action)
	{
		using var ms = new MemoryStream();
		ProtoBufferUtils.EncodeDelimited(sModel, ms, action);
		return ms.ToArray();
	}

	/// <summary>
	/// Base-128 varint with low groups first and the high bit marking that more bytes follow. For
	/// example, 300 gives 300 | 0x80 = 0x1AC, stored as byte 0xAC; then 300 &gt;&gt; 7 = 2 gives
	/// the last byte 0x02. It is meant for non-negative lengths: a negative value skips the loop
	/// and keeps only its low byte.
	/// </summary>
	private static byte[] Varint(int value)
	{
		var bytes = new List<byte>();
		for (; value >= 0x80; value >>= 7)
		{
			bytes.Add((byte)(value | 0x80));
		}
		bytes.Add((byte)value);
		return bytes.ToArray();
	}

	[Fact]
	public void GatewayFramesAreSplitFromAStreamThatArrivesInPieces()
	{
		var state = new BattleState { frameNum = 42, battleLog = "hit" };
		byte[] payload = ProtoBufferUtils.Encode(sModel, state);
		// The third frame holds a 300-byte payload, so it is longer than 200 bytes and the cuts
		// below all fall inside it.
		byte[] all = Frame(new GatewayAction { handler = ActionHandler.GATEWAY_GAME_PLAY, actionId = 4, payload = payload })
			.Concat(Frame(new GatewayAction { actionId = 2, timestamp = 1234567890123UL }))
			.Concat(Frame(new GatewayAction { actionId = 7, payload = new byte[300] })).ToArray();

		// As GatewayConnection.OnDataReceived: bytes are appended to a buffer and whole frames decoded.
		var buffer = new MemoryStream();
		var received = new List<GatewayAction>();
		// Three chunks: everything except the last 200 bytes (the first two frames and the start
		// of the third), then 199 more bytes (still one short), then the final byte that completes
		// the third frame.
		foreach (var chunk in new[] { all.Take(all.Length - 200), all.Skip(all.Length - 200).Take(199), all.Skip(all.Length - 1) })
		{
			new MemoryStream(chunk.ToArray()).WriteTo(buffer);
			GatewayAction action;
			// Drain every whole frame now in the buffer. A null result means only part of a frame
			// is left, and it must stay in the buffer for the next chunk.
			while ((action = ProtoBufferUtils.DecodeDelimited<GatewayAction>(sModel, ref buffer)) != null)
			{
				received.Add(action);
			}
			// Two frames are ready after each of the first two chunks, because the third frame is
			// still one byte short. Only the single-byte chunk brings the count to three.
			Assert.Equal(chunk.Count() == 1 ? 3 : 2, received.Count);
		}
		Assert.Equal(0, buffer.Length);
		Assert.Equal(new[] { 4, 2, 7 }, received.Select(a => a.actionId));
		Assert.Equal(1234567890123UL, received[1].timestamp);
		// The second action never set a payload, so the Specified flag must read false after
		// decoding, not true with an empty array.
		Assert.False(received[1].payloadSpecified);
		Assert.Equal(300, received[2].payload.Length);
		var decoded = ProtoBufferUtils.Decode<BattleState>(sModel, received[0].payload);
		Assert.Equal((42, "hit"), (decoded.frameNum, decoded.battleLog));
	}

	[Fact]
	public void BattleStatesCarryACompressionFlagAndBadPrefixesAreRejected()
	{
		byte[] state = ProtoBufferUtils.Encode(sModel, new BattleState { frameNum = 9, version = 2 });
		// Flag 1 marks a zlib-compressed body and flag 0 a plain one. Both come right after the
		// length prefix and count as part of the length.
		byte[] zipped = new byte[] { 1 }.Concat(ZlibStream.CompressBuffer(state)).ToArray();
		byte[] plain = new byte[] { 0 }.Concat(state).ToArray();
		var buffer = new MemoryStream();
		buffer.Write(Varint(zipped.Length).Concat(zipped).Concat(Varint(plain.Length)).Concat(plain).ToArray());
		// Passing true tells DecodeDelimited to read the flag byte and inflate the body when the
		// flag is 1.
		Assert.Equal(9, ProtoBufferUtils.DecodeDelimited<BattleState>(sModel, ref buffer, true).frameNum);
		Assert.Equal(2u, ProtoBufferUtils.DecodeDelimited<BattleState>(sModel, ref buffer, true).version);
		// Both frames have been read, so the empty buffer gives null rather than an error.
		Assert.Null(ProtoBufferUtils.DecodeDelimited<BattleState>(sModel, ref buffer, true));

		// A UDP datagram holds one flagged state without a length prefix.
		var datagram = new MemoryStream(zipped.Length);
		datagram.Write(zipped);
		// DecodeMessage reads one flagged message from the whole stream, with no length prefix in
		// front.
		Assert.Equal(9, ProtoBufferUtils.DecodeMessage<BattleState>(sModel, datagram, true).frameNum);
		// An uncompressed one in a stream with spare capacity past it.
		var roomy = new MemoryStream(plain.Length + 64);
		roomy.Write(plain);
		// Capacity is 64 bytes larger than the data. Decoding must stop at the written length and
		// not read the unused bytes after it.
		Assert.Equal(2u, ProtoBufferUtils.DecodeMessage<BattleState>(sModel, roomy, true).version);

		// Both bytes have the continuation bit set, so the length prefix is still unfinished: this
		// counts as "wait for more" and returns null. The last constructor argument makes the
		// stream's buffer publicly visible.
		var incomplete = new MemoryStream(new byte[] { 0x80, 0x80 }, 0, 2, false, true);
		Assert.Null(ProtoBufferUtils.DecodeDelimited<BattleState>(sModel, ref incomplete));
		// Five 0xFF bytes followed by 0x01 make a six-byte varint, longer than a 32-bit length can
		// be, so it is rejected with a ProtoException and not treated as incomplete.
		var tooLong = new MemoryStream(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0x01 }, 0, 6, false, true);
		Assert.Throws<ProtoException>(() => ProtoBufferUtils.DecodeDelimited<BattleState>(sModel, ref tooLong));
		// A zero length prefix leaves no room for the compression flag the caller asked for, so
		// decoding throws.
		var noFlag = new MemoryStream(new byte[] { 0x00 }, 0, 1, false, true);
		Assert.Throws<ProtoException>(() => ProtoBufferUtils.DecodeDelimited<BattleState>(sModel, ref noFlag, true));
	}
}
