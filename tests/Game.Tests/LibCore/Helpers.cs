using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Lib.Core.Data;
using Lib.Core.Logging;
using UnityEngine;

namespace Game.Tests.LibCore;

/// <summary>
/// Writes data in the binary form that Lib.Core.Serialization.Reader reads (a string is a presence
/// bool then BinaryWriter's length-prefixed UTF-8; collections start with an int count, -1 for null).
/// </summary>
public sealed class Bytes
{
	private readonly MemoryStream mStream = new MemoryStream();
	private readonly BinaryWriter mWriter;

	public Bytes() { mWriter = new BinaryWriter(mStream, Encoding.UTF8); }

	public long Length { get { mWriter.Flush(); return mStream.Length; } }
	public Bytes Int(int v) { mWriter.Write(v); return this; }
	public Bytes Bool(bool v) { mWriter.Write(v); return this; }
	public Bytes Raw(byte[] v) { mWriter.Write(v); return this; }
	public Bytes RawString(string v) { mWriter.Write(v); return this; }
	public Bytes Str(string v) { mWriter.Write(v != null); if (v != null) mWriter.Write(v); return this; }
	public Bytes Strs(params string[] v) { Int(v.Length); foreach (var s in v) Str(s); return this; }
	public byte[] ToArray() { mWriter.Flush(); return mStream.ToArray(); }
}

/// <summary>A folder that Resources.Load reads for the length of a test.</summary>
public sealed class TempResources : IDisposable
{
	public readonly string Root = Path.Combine(Path.GetTempPath(), "libcore-" + Guid.NewGuid().ToString("N"));

	public TempResources() { Directory.CreateDirectory(Root); EngineLoop.ResourcesPath = Root; }

	public void Write(string relativePath, byte[] data)
	{
		string path = Path.Combine(Root, relativePath);
		Directory.CreateDirectory(Path.GetDirectoryName(path));
		File.WriteAllBytes(path, data);
	}

	public void Dispose()
	{
		EngineLoop.ResourcesPath = null;
		Directory.Delete(Root, true);
	}
}

/// <summary>
/// A DataManager on a local base path (no CDN to wait for) that reads Resources from a temp folder.
/// </summary>
public sealed class LocalData : IDisposable
{
	public readonly TempResources Res = new TempResources();
	private readonly bool mWait = Config.Inst.WAIT_FOR_CDN_PATH;

	public LocalData()
	{
		Config.Inst.InitServerConfigData("{\"waitForCdnPath\":false}");
		DataManager.RecreateSingleton();
		DataManager.Inst.Init("data/");
	}

	/// <summary>A descriptor pack: magic, version, url index with data offsets, then the entries.</summary>
	public static byte[] Pack(params (string url, string text)[] entries)
	{
		var index = new Bytes().Int(DataManager.PACK_HEADER_MAGIC).Int(DataManager.PACK_VERSION_NUMBER).Int(entries.Length);
		var data = new Bytes();
		foreach (var (url, text) in entries)
		{
			byte[] bytes = Encoding.UTF8.GetBytes(text);
			index.RawString(url).Int((int)data.Length);
			data.Bool(false).Int(bytes.Length).Raw(bytes);
		}
		return index.ToArray().Concat(data.ToArray()).ToArray();
	}

	public void Dispose()
	{
		Config.Inst.InitServerConfigData("{\"waitForCdnPath\":" + (mWait ? "true" : "false") + "}");
		DataManager.RecreateSingleton();
		Res.Dispose();
	}
}

/// <summary>Keeps every message and remote log the game's log hands to it.</summary>
public sealed class RecordingTarget : ILogTarget, IDisposable
{
	public readonly List<string> Messages = new List<string>();
	public readonly List<Log.LogLevels> Levels = new List<Log.LogLevels>();
	public readonly List<string> Remotes = new List<string>();
	public bool Disposed;

	public void LogMessage(Log.LogLevels level, string levelStr, string message, StringBuilder tempStringBuilder)
	{
		Levels.Add(level);
		Messages.Add(message);
	}

	public void LogRemote(string key, string message, StringBuilder tempStringBuilder) { Remotes.Add(key + "|" + message); }

	public void Dispose() { Disposed = true; }
}

/// <summary>
/// A small HTTP server on 127.0.0.1 that answers 404 for paths that hold "missing" and the body
/// otherwise (the path's own in Bodies, if it has one), and counts the requests by path.
/// </summary>
public sealed class LocalHttp : IDisposable
{
	private readonly HttpListener mListener = new HttpListener();
	private readonly byte[] mBody;
	public readonly Dictionary<string, byte[]> Bodies = new Dictionary<string, byte[]>();
	public readonly Dictionary<string, int> Hits = new Dictionary<string, int>();
	public readonly string BaseUrl;

	public LocalHttp(string body)
	{
		var probe = new TcpListener(IPAddress.Loopback, 0);
		probe.Start();
		int port = ((IPEndPoint)probe.LocalEndpoint).Port;
		probe.Stop();
		BaseUrl = "http://127.0.0.1:" + port + "/";
		mBody = Encoding.UTF8.GetBytes(body);
		mListener.Prefixes.Add(BaseUrl);
		mListener.Start();
		Task.Run(Serve);
	}

	public int HitsOf(string path) { lock (Hits) return Hits.TryGetValue(path, out int n) ? n : 0; }

	private async Task Serve()
	{
		while (mListener.IsListening)
		{
			HttpListenerContext context;
			try { context = await mListener.GetContextAsync(); }
			catch (Exception) { return; }
			lock (Hits) Hits[context.Request.Url.AbsolutePath] = HitsOf(context.Request.Url.AbsolutePath) + 1;
			context.Response.StatusCode = context.Request.Url.AbsolutePath.Contains("missing") ? 404 : 200;
			byte[] body = Bodies.TryGetValue(context.Request.Url.AbsolutePath, out byte[] own) ? own : mBody;
			context.Response.OutputStream.Write(body, 0, body.Length);
			context.Response.Close();
		}
	}

	public void Dispose() { mListener.Stop(); mListener.Close(); }
}

public static class Wait
{
	/// <summary>Runs step until done() holds, for at most ten seconds.</summary>
	public static bool Until(Func<bool> done, System.Action step)
	{
		var deadline = DateTime.UtcNow.AddSeconds(10);
		while (!done() && DateTime.UtcNow < deadline)
		{
			step();
			Thread.Sleep(5);
		}
		return done();
	}
}

/// <summary>A locale that writes decimals with a comma, for the length of a test.</summary>
public sealed class CommaLocale : IDisposable
{
	private readonly CultureInfo mCulture = CultureInfo.CurrentCulture;

	public CommaLocale()
	{
		var comma = (CultureInfo)CultureInfo.InvariantCulture.Clone();
		comma.NumberFormat.NumberDecimalSeparator = ",";
		comma.NumberFormat.NumberGroupSeparator = ".";
		CultureInfo.CurrentCulture = comma;
	}

	public void Dispose() { CultureInfo.CurrentCulture = mCulture; }
}
