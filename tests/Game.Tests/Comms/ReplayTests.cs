/*
 * Builds replay files in memory, serves them over HTTP at the address the server config names, and
 * checks that a replay stream downloads them, unpacks them and holds their battle states. Replay
 * lays out the header and key frame entry, States frames encoded battle states, and Load drives
 * one download until its callback reports success or failure.
 */
using Game.Comms.Combat;
using game.combat.comms;
using Ionic.Zlib;
using Lib.Core.Process;

namespace Game.Tests.Comms;

public class ReplayTests
{
	/// <summary>A replay file: 24-byte header, one key frame entry, then the states.</summary>
	static byte[] Replay(byte compression, byte[] data, uint keyFrames = 1)
	{
		var output = new MemoryStream();
		var writer = new BinaryWriter(output);
		// Five uint header fields, the fourth being the key-frame count, then the compression byte
		// padded to four bytes, for 24 bytes in all.
		foreach (uint field in new uint[] { 1, 5000, 2, keyFrames, 30 }) writer.Write(field);
		writer.Write(new byte[] { compression, 0, 0, 0 });
		writer.Write(0u);
		writer.Write(0u);
		writer.Write(data);
		return output.ToArray();
	}

	static byte[] States(params int[] frames)
	{
		return frames.SelectMany(f => TcpResponder.Frame(TcpResponder.Encode(new BattleState { frameNum = f }))).ToArray();
	}

	/// <summary>Serves the file as the replay host that Config names (awsRootUrl, awsTargetBucket) and loads it over http.</summary>
	static (bool? loaded, BattleReplayStream stream, string request) Load(int status, byte[] file)
	{
		CommsWorld.StartGame();
		using var host = new HttpResponder(status, file);
		Config.Inst.InitServerConfigData("{\"awsRootUrl\":\"" + host.Host + "\",\"awsTargetBucket\":\"/replays\"}");
		var stream = new BattleReplayStream();
		bool? loaded = null;
		stream.LoadReplay("r1.rep", 0, Call<bool>.Make(ok => loaded = ok), false);
		// Runs stream updates of 0.02 s until the load callback has set loaded to true or false.
		CommsWorld.Pump(() => loaded != null, () => stream.Update(0.02f));
		return (loaded, stream, host.RequestLine);
	}

	[Fact]
	public void ReplayStreamDownloadsTheReplayAndHoldsItsStates()
	{
		var (loaded, stream, request) = Load(200, Replay(0, States(1, 2)));
		Assert.Equal("GET /replays/r1.rep HTTP/1.1", request);
		Assert.True(loaded);
		Assert.Equal(2, stream.NumQueuedStates);
		Assert.Equal(2, stream.GetBattleState(1).frameNum);
	}

	// Rules, branches and error paths.

	[Fact]
	public void ReplayStreamUnpacksCompressedPacketsAndRefusesBrokenDownloads()
	{
		byte[] packet = ZlibStream.CompressBuffer(States(3, 4));
		// The zlib packet is preceded by its byte length as a four-byte int.
		byte[] compressed = BitConverter.GetBytes(packet.Length).Concat(packet).ToArray();
		var (loaded, stream, _) = Load(200, Replay(1, compressed));
		Assert.True(loaded);
		Assert.Equal(4, stream.GetBattleState(1).frameNum);

		// Twenty zero bytes fall short of the 24-byte header; a key-frame count of 3 promises
		// entries the file lacks.
		Assert.False(Load(200, new byte[20]).loaded);
		Assert.False(Load(200, Replay(0, new byte[0], keyFrames: 3)).loaded);
		Assert.False(Load(404, Replay(0, States(1))).loaded);
	}
}
