/*
 * Checks the game's data layer against temporary Resources folders and a local HTTP server. It
 * covers descriptor packs served to queued loads, the binary game state read into GameState and
 * the context tree, the reader's null rules, the throttled image loader, CDN manifest and bundle
 * retries, and the web service's request reporting and query building. Loads never answer inside
 * Load: each test drives DataManager.Update or engine frames, checks what the callbacks collected,
 * and resets singletons so no state leaks into other tests.
 */
using System.IO.Compression;
using System.Text;
using Lib.Core;
using Lib.Core.Data;
using Lib.Core.Process;
using Lib.Core.Serialization;
using Lib.Core.Utils;
using Lib.Engine.GameData;
using UnityEngine;

namespace Game.Tests.LibCore;

public class DataTests
{
	private static string Text(object bytes) { return Encoding.UTF8.GetString((byte[])bytes); }

	/// <summary>An asset bundle as the Unity stand-in reads one: a zip holding the asset.</summary>
	private static byte[] Bundle(string name, byte[] asset)
	{
		var ms = new MemoryStream();
		using (var zip = new ZipArchive(ms, ZipArchiveMode.Create))
		using (var entry = zip.CreateEntry(name).Open())
		{
			entry.Write(asset);
		}
		// Disposing the entry stream and the archive before ToArray writes the zip's closing
		// directory; a buffer read earlier would hold an incomplete archive.
		return ms.ToArray();
	}

	[Fact]
	public void DataManagerServesTextDescriptorsFromTheirBinaryPack()
	{
		using var data = new LocalData();
		// A descriptor under ships/ is looked up in the pack named after its folder,
		// descriptors/ships/ships_.bytes.
		data.Res.Write("data/descriptors/ships/ships_.bytes", LocalData.Pack(("ships/hull.txt", "{\"hp\":5}"), ("ships/wing.txt", "w")));
		var got = new List<string>();
		var dm = DataManager.Inst;
		dm.Load("ships/hull.txt", Call<object>.Make(o => got.Add("a:" + Text(o))));
		dm.Load("ships/hull.txt", Call<object>.Make(o => got.Add("b:" + Text(o))));
		// Both loads are only queued here, and their callbacks run in request order on the next
		// Update.
		Assert.Empty(got);
		dm.Update();
		Assert.Equal(new[] { "a:{\"hp\":5}", "b:{\"hp\":5}" }, got);

		dm.Load("ships/wing.txt", Call<object>.Make(o => got.Add("c:" + Text(o))));
		dm.Update();
		Assert.Equal("c:w", got[2]);
		Assert.Equal(0, dm.PendingCount);
	}

	[Fact]
	public void DataManagerNamesUiPacksByFolderAndAppliesOverrides()
	{
		using var data = new LocalData();
		// A folder path with a slash gives an underscored pack name, so ui/layout becomes
		// ui_layout.
		data.Res.Write("data/descriptors/ui_layout/ui_layout_.bytes", LocalData.Pack(("ui/layout/shop_b.txt", "B"), ("ui/layout/shop_b.txt", "dup"), ("ui/layout/other.txt", "O")));
		var got = new List<string>();
		var errors = new List<string>();
		var dm = DataManager.Inst;
		// The override redirects loads of shop.txt to shop_b.txt, so the caller gets B although it
		// asked for another url.
		dm.SetDataOverrides(new Dictionary<string, string> { { "ui/layout/shop.txt", "ui/layout/shop_b.txt" } });
		dm.Load("ui/layout/shop.txt", Call<object>.Make(o => got.Add(Text(o))));
		dm.Load("ui/layout/absent.txt", Call<object>.Make(o => got.Add("absent")), Call<object>.Make(o => errors.Add((string)o)));
		dm.Update();
		dm.Update();
		// The first offset of a repeated url wins; a url the pack lacks waits and is never answered.
		Assert.Equal(new[] { "B" }, got);
		Assert.Empty(errors);
	}

	[Fact]
	public void GameStatePackIsReadIntoTheGameStateAndContextTree()
	{
		using var data = new LocalData();
		Singleton<SerializbleTypes>.Inst.Init();
		// A leading int and twelve string lists come first, then one fleet level range given by
		// type name and four ints, a core lookup with one key and a one-entry strings table. A
		// context tree follows: a root map holding s and config, where config holds the int node
		// level set to 7.
		byte[] state = new Bytes().Int(0)
			.Strs("research1").Strs().Strs().Strs().Strs().Strs("hull_a", "hull_b").Strs().Strs().Strs().Strs().Strs().Strs()
			.Int(1).Str("Game.Data.FleetLevelRange").Int(1).Int(5).Int(-1).Int(2)
			.Strs().Int(-1)
			.Int(1).Str("core").Strs("a", "b")
			.Int(0)
			.Int(0).Int(0).Int(0).Int(0)
			.Int(1).Str("hello").Str("Hello")
			.Int(0).Int(0)
			.Str("Lib.Engine.GameData.ContextMap").Int(2)
			.Str("s").Str("Game.Data.StringsContext")
			.Str("config").Str("Lib.Engine.GameData.ContextMap").Int(1).Str("level").Str("Lib.Engine.GameData.ValueIntContextNode").Int(7)
			.ToArray();
		data.Res.Write("data/descriptors/gamestate_en/gamestate_en_.bytes", state);

		var gameState = new GameState();
		long unread = -1;
		// As Game.OnGameStateDataLoaded does with the pack it is handed.
		DataManager.Inst.Load(DataManager.Inst.GetDescriptorPackUrl(DataManager.GAME_STATE_PACK_FILENAME + "_en"), Call<object>.Make(o =>
		{
			using var stream = new MemoryStream((byte[])o);
			using (var reader = new Reader(stream))
			{
				gameState.Serialize(reader);
			}
			// A zero here shows the reader consumed exactly the fields written above, no more and
			// no fewer.
			unread = stream.Length - stream.Position;
		}));
		try
		{
			DataManager.Inst.Update();
			Assert.Equal(0, unread);
			Assert.Equal(new[] { "research1" }, gameState.ResearchList);
			Assert.Equal(new[] { "hull_a", "hull_b" }, gameState.HullList);
			Assert.Null(gameState.TurretList);
			var range = Assert.Single(gameState.AttackableFleetLevels);
			Assert.Equal((1, 5, -1, 2), (range.playerFleetMinLevel, range.playerFleetMaxLevel, range.targetMinOffset, range.targetMaxOffset));
			Assert.Equal(new[] { "a", "b" }, gameState.CoreLookupDictionary["core"]);
			Assert.Equal(7, Context.Root["config.level"]);
			Assert.Equal("Hello", Context.Root["s.hello"]);
		}
		finally
		{
			// Resets the shared game state and context tree so that later tests start empty.
			GameState.Reset();
			Context.Init();
		}
	}

	[Fact]
	public void ReaderReadsNullCountsAndRejectsUnknownTypes()
	{
		Singleton<SerializbleTypes>.Inst.Init();
		// In read order: a null string array, a two-entry array of x and null, a null dictionary,
		// a null list, a class marked absent, and a class naming a type that does not exist.
		byte[] bytes = new Bytes().Int(-1).Int(2).Str("x").Str(null).Int(-1).Int(-1).Str(null).Str("Game.NoSuchDescriptor").ToArray();
		using var reader = new Reader(new MemoryStream(bytes));
		Assert.Null(reader.SerializeArrayOfString((string[])null));
		var into = new string[4];
		// A count of 2 fills only the first two of the four slots, and the rest stay null.
		Assert.Equal(2, reader.SerializeArrayOfString(into, 4));
		Assert.Equal(new[] { "x", null, null, null }, into);
		Assert.Null(reader.SerializeDictionary((Dictionary<string, string>)null));
		Assert.Null(reader.SerializeBasicList<int>(null));
		Assert.Null(reader.SerializeClass(null));
		Assert.Throws<InvalidDataException>(() => reader.SerializeClass(null));
	}

	[Fact]
	public void ThrottledLoaderStartsTwoLoadsPerUpdateAndDropsCancelledOnes()
	{
		using var data = new LocalData();
		foreach (var name in new[] { "a", "b", "c", "d" })
		{
			data.Res.Write("data/img/" + name + ".png", new byte[] { 1 });
		}
		ThrottledDataLoader.RecreateSingleton();
		var loader = ThrottledDataLoader.Inst;
		var got = new List<string>();
		ThrottledRequest Add(string path) => loader.AddToLoadQueue(path, (o, p) => got.Add(p + ":" + (o is Texture2D)));
		Add("img/a.png");
		var b = Add("img/b.png");
		var c = Add("img/c.png");
		Add("img/d.png");
		loader.CancelRequest(b);
		loader.Update();
		loader.CancelRequest(c);
		DataManager.Inst.Update();
		// Only a has answered: b and c were both cancelled, and d waits for the second loader
		// Update.
		Assert.Equal(new[] { "img/a.png:True" }, got);
		loader.Update();
		DataManager.Inst.Update();
		Assert.Equal(new[] { "img/a.png:True", "img/d.png:True" }, got);
	}

	[Fact]
	public void CdnManifestDownloadIsRetriedThreeTimesThenReportedFailed()
	{
		using var http = new LocalHttp(string.Empty);
		DataManager.RecreateSingleton();
		var failed = new List<string>();
		var dm = DataManager.Inst;
		dm.OnManifestDownloadFailed += failed.Add;
		try
		{
			// Manifest names are joined to the last folder of the base url, so missing/data/
			// yields /missing/data_manifest.unity3d.
			dm.Init(http.BaseUrl + "missing/data/");
			Assert.True(Wait.Until(() => failed.Count == 2, dm.Update));
		}
		finally
		{
			DataManager.RecreateSingleton();
		}
		// Four requests per manifest: the first try and three retries, each answered 404 because
		// the path holds missing.
		Assert.Equal(4, http.HitsOf("/missing/data_manifest.unity3d"));
		Assert.Equal(4, http.HitsOf("/missing/data_manifest_new.unity3d"));
		// The two failures may be reported in either order, so they are sorted before the check.
		Assert.Equal(new[] { "manifest.unity3d", "manifest_new.unity3d" }, failed.OrderBy(u => u, StringComparer.Ordinal));
	}

	[Fact]
	public void CdnStartNeedsNoPreloadEntryAndAFailedBundleAnswersEveryWaitingLoad()
	{
		// The old manifest puts two images in one bundle that the CDN lacks; no manifest lists the preload bundle.
		byte[] records = new Bytes().RawString("missing_b.unity3d").Raw(new byte[8]).Int(0).Int(2).RawString("img/b.png").RawString("img/c.png").ToArray();
		byte[] empty = Bundle("assets/manifest.bytes", new byte[0]);
		using var http = new LocalHttp(string.Empty);
		http.Bodies["/data_manifest.unity3d"] = Bundle("manifest.bytes", records);
		http.Bodies["/data_manifest_new.unity3d"] = empty;
		http.Bodies["/data_preload.unity3d"] = empty;
		DataManager.RecreateSingleton();
		var dm = DataManager.Inst;
		var got = new List<string>();
		void Load(string url) => dm.Load(url, Call<object>.Make(o => got.Add("loaded")), Call<object>.Make(o => got.Add((string)o)));
		try
		{
			dm.Init(http.BaseUrl + "data/");
			Load("img/b.png");
			Load("img/c.png");
			// When the shared bundle fails, each waiting load gets its own url as the error
			// argument.
			Assert.True(Wait.Until(() => got.Count == 2, dm.Update));
			// The next load of the failed bundle downloads it again.
			Load("img/b.png");
			Assert.True(Wait.Until(() => got.Count == 3, dm.Update));
		}
		finally
		{
			DataManager.RecreateSingleton();
		}
		Assert.Equal(new[] { "img/b.png", "img/c.png", "img/b.png" }, got);
		Assert.Equal(1, http.HitsOf("/data_preload.unity3d"));
		// Eight requests make two rounds of four, one round for each failed bundle load.
		Assert.Equal(8, http.HitsOf("/data_missing_b.unity3d"));
	}

	[Fact]
	public void WebServiceReportsEachRequestOnceAsSuccessOrFailure()
	{
		using var http = new LocalHttp("{\"maintenance\":false}");
		var go = new GameObject("Services");
		var web = go.AddComponent<WebService>();
		var results = new List<string>();
		web.Load(1, http.BaseUrl + "maintenance", r => results.Add(r.id + ":" + r.www.text), r => results.Add(r.id + ":failed"));
		web.Load(2, http.BaseUrl + "missing", r => results.Add(r.id + ":ok"), r => results.Add(r.id + ":" + r.www.error));
		try
		{
			Assert.True(Wait.Until(() => results.Count == 2, () => EngineLoop.RunFrame(0.02f)));
			// One more frame after both results arrive, so a second report for either request
			// would break the count below.
			EngineLoop.RunFrame(0.02f);
		}
		finally
		{
			// Destroy takes effect when a frame runs, hence the frame after it.
			UnityEngine.Object.Destroy(go);
			EngineLoop.RunFrame(0.02f);
		}
		// The two requests may finish in either order, so the results are sorted first.
		Assert.Equal(new[] { "1:{\"maintenance\":false}", "2:404 Not Found" }, results.OrderBy(r => r));
	}

	[Fact]
	public void GetParamsKeepTheirValuesInTheUrl()
	{
		var go = new GameObject("Services");
		var web = go.AddComponent<WebService>();
		// The name value holds characters that mean something in a query (ampersand, equals sign,
		// space) and a non-ASCII letter. Parsing the url back must return it whole and keep the
		// key order.
		string url = web.BuildUrlWithGetParams("http://127.0.0.1/a", new Dictionary<string, string> { { "name", "Ann & Bo=1 é" }, { "id", "7" } });
		UnityEngine.Object.Destroy(go);
		var query = System.Web.HttpUtility.ParseQueryString(new Uri(url).Query);
		Assert.Equal(new[] { "name", "id" }, query.AllKeys);
		Assert.Equal("Ann & Bo=1 é", query["name"]);
		Assert.Equal("7", query["id"]);
	}
}
