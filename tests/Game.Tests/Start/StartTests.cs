using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using com.belvora.net.proto;
using Game.Accounts;
using Game.Entity;
using Lib.Core.Data;
using Lib.Core.Utils;
using Lib.Engine.UIManagement;
using UnityEngine;
using GameMain = global::Game.Game;

namespace Game.Tests.Start
{
	/// <summary>
	/// The game's start, run the way the player runs it (stubs/Player's main scene and engine
	/// frames), with the servers it talks to played by stubs/GameServer or, for their other answers,
	/// by responders on 127.0.0.1.
	/// </summary>
	public sealed class StartTests : IDisposable
	{
		private const string STATUS_PATH = "/maintenance/service/status";
		private static readonly (string, string) SavedGuest = ("AuthType", "GUEST");

		private readonly List<LocalHttpServer> mServers = new List<LocalHttpServer>();
		private LocalHttpServer mCdn;
		private GameServer.Servers mGameServers;

		/// <summary>StringUtil's time units, which the start takes from the game state.</summary>
		private static readonly FieldInfo[] sTimeUnits = typeof(StringUtil).GetFields(BindingFlags.Static | BindingFlags.NonPublic).Where(f => f.FieldType == typeof(string) && !f.IsInitOnly && !f.IsLiteral).ToArray();
		private readonly object[] mTimeUnits = Array.ConvertAll(sTimeUnits, f => f.GetValue(null));

		public StartTests()
		{
			// A CDN that answers: its files aren't engine asset bundles, so the data manager drops them.
			mCdn = Serve(path => (200, "not a bundle"));
		}

		public void Dispose()
		{
			EngineLoop.Shutdown();
			mServers.ForEach(s => s.Dispose());
			mGameServers?.Dispose();
			// A start that reached the base view leaves it behind, and the time units of a game state
			// without strings; other tests find neither.
			RootView.RecreateSingleton();
			for (int i = 0; i < sTimeUnits.Length; i++)
			{
				sTimeUnits[i].SetValue(null, mTimeUnits[i]);
			}
			// Other tests find Config as the settings file has it, and a game that has not quit.
			Config.RecreateSingleton();
			global::Game.Game.GameHasQuit = false;
		}

		private LocalHttpServer Serve(Func<string, (int, string)> handler)
		{
			LocalHttpServer server = new LocalHttpServer(handler);
			mServers.Add(server);
			return server;
		}

		/// <summary>Config's server settings, pointed at the responders.</summary>
		private object Settings(LocalHttpServer status, string internetCheckAddress = "127.0.0.1", string serviceEndpoint = "", string buildEnv = "sandbox")
		{
			return new
			{
				buildEnv,
				maintenanceUrl = status.Root + "maintenance",
				cdnUrl = mCdn.Root,
				cdnPath = "data",
				internetCheckAddress,
				frameworkExternalApiHostRoot = serviceEndpoint
			};
		}

		/// <summary>The maintenance status reply in the form MaintenanceState reads.</summary>
		private static string StatusReply(bool maintenance = false, string maintenanceData = "{}", string minVersion = "v1.v1", string cdnVersion = "v7")
		{
			return "{\"CDNVersion\":\"" + cdnVersion + "\",\"maintenance\":" + (maintenance ? "true" : "false") + ",\"maintenanceData\":" + maintenanceData +
			       ",\"minVersion\":\"" + minVersion + "\",\"gatewayIP\":\"127.0.0.2\",\"gateway\":\"gw.test\"," +
			       "\"gatewaySSLIP\":\"127.0.0.3\",\"gatewaySSL\":\"gwssl.test\",\"clientIp\":\"127.0.0.9\"}";
		}

		private static IEnumerable<string> DataRequests()
		{
			return DataManager.Inst.Requests.Concat(DataManager.Inst.PendingRequests).Select(r => r.url).ToList();
		}

		private static bool LoadingScreenShown
		{
			get { return GameMain.Inst.LoadingScreen.gameObject.activeSelf; }
		}

		private static bool LoggedIn
		{
			get { return Config.Inst.SOCIAL_NETWORK == AuthPlatform.GUEST; }
		}

		[Fact]
		public void Scene_starts_the_game_once_after_its_frame_delay()
		{
			LocalHttpServer status = Serve(path => (503, ""));
			DelayedGameInit delayedInit = StartScene.Load(Settings(status));

			StartScene.RunFrames(30);
			Assert.Same(delayedInit.gameObject, GameMain.Inst.gameObject);
			Assert.True(delayedInit);
			Assert.Empty(DataRequests());

			StartScene.RunFrames(1);
			Assert.False(delayedInit);
			// PreInit ran: the data manager asks the CDN for its two manifests.
			Assert.Contains("manifest.unity3d", DataRequests());
			Assert.Contains("manifest_new.unity3d", DataRequests());
			Assert.True(StartScene.RunUntil(() => status.Count(STATUS_PATH) > 0));
		}

		/// <summary>Starts a saved guest's game against the servers' stand-in; returns what they exchange.</summary>
		private ConcurrentQueue<string> StartWithTheServersStandIn()
		{
			ConcurrentQueue<string> exchange = new ConcurrentQueue<string>();
			mGameServers = new GameServer.Servers("127.0.0.1", 0, 0, "data", exchange.Enqueue);
			string root = "http://127.0.0.1:" + mGameServers.HttpPort + "/";
			// The gateway's address comes only with the status reply.
			StartScene.Load(new
			{
				maintenanceUrl = root + "maintenance",
				cdnUrl = root,
				cdnPath = "data",
				frameworkExternalApiHostRoot = root + "time",
				gatewaySslIp = "",
				gatewaySslHostname = "",
				gatewaySslPorts = mGameServers.GatewayPort.ToString()
			}, SavedGuest);
			return exchange;
		}

		[Fact]
		public void Start_goes_through_the_servers_stand_in_to_the_base_view()
		{
			ConcurrentQueue<string> exchange = StartWithTheServersStandIn();

			Assert.True(StartScene.RunUntil(() => RootView.Inst.CurrentViewType == RootView.ViewType.Base, 30));
			Assert.Contains(exchange, line => line.StartsWith("gateway: base \"vb 1\" -> \"v,1,v\", \"hs\"", StringComparison.Ordinal));
			// The framework's answer to getSettings, sent before the base view request, has come.
			Assert.NotNull(RootView.Inst.FrameworkPlayerSettings);
			// The config pack's profanity settings have come: the chat's filter is set up.
			Assert.Equal("hello", global::Game.Utils.ProfanityFilter.Inst.FilterMessage("hello"));
			// The base's data is all there: the view finishes loading and the loading screen goes.
			Assert.True(StartScene.RunUntil(() => !LoadingScreenShown, 30));
		}

		[Fact]
		public void Disconnection_reported_twice_reconnects_to_a_base_that_answers()
		{
			StartWithTheServersStandIn();
			Assert.True(StartScene.RunUntil(() => RootView.Inst.CurrentViewType == RootView.ViewType.Base && !LoadingScreenShown, 30));

			// A second report of the same loss comes while the first is being handled.
			GameMain.Inst.ReloadGame("timeout");
			Assert.True(StartScene.RunUntil(() => GameMain.Inst.IsDisconnecting));
			GameMain.Inst.ReloadGame("socket lost");
			Assert.True(StartScene.RunUntil(() => LoadingScreenShown, 30));
			// The new connection's base messages are handled: the base loads again.
			Assert.True(StartScene.RunUntil(() => RootView.Inst.CurrentViewType == RootView.ViewType.Base && !LoadingScreenShown, 30));
			// It loaded from the reconnection's own messages, not after another disconnection.
			Assert.DoesNotContain(GameMain.Inst.PreviousDisconnectionReasons, r => r.Contains("Timed Out"));
		}

		[Fact]
		public void Internet_check_falls_back_to_the_service_endpoint_else_stops()
		{
			// No ping answers: the service endpoint stands in for the internet check.
			LocalHttpServer status = Serve(path => (503, ""));
			LocalHttpServer endpoint = Serve(path => (200, "ok"));
			StartScene.Load(Settings(status, internetCheckAddress: "", serviceEndpoint: endpoint.Root + "time"));
			Assert.True(StartScene.RunUntil(() => status.Count(STATUS_PATH) > 0));
			Assert.Equal(1, endpoint.Count("/time?timestamp="));

			// Neither answers: the start stops before the maintenance check.
			status = Serve(path => (503, ""));
			endpoint = Serve(path => (500, "down"));
			StartScene.Load(Settings(status, internetCheckAddress: "", serviceEndpoint: endpoint.Root + "time"));
			Assert.True(StartScene.RunUntil(() => !LoadingScreenShown));
			StartScene.RunUntil(() => false, 1);
			Assert.Equal(1, endpoint.Count("/time?timestamp="));
			Assert.Equal(0, status.Count(STATUS_PATH));
		}

		[Fact]
		public void Language_is_the_saved_one_if_valid_else_the_systems()
		{
			CultureInfo system = CultureInfo.CurrentUICulture;
			try
			{
				CultureInfo.CurrentUICulture = new CultureInfo("de-DE");
				LocalHttpServer status = Serve(path => (503, ""));
				StartScene.Load(Settings(status), ("game.locale", "fr_FR"));
				Assert.True(StartScene.RunUntil(() => status.Count(STATUS_PATH) > 0));
				Assert.Equal("fr_FR", Config.Inst.DEFAULT_LANGUAGE);
				Assert.Equal("fr-FR", Config.Inst.CURRENT_CULTURE.Name);

				status = Serve(path => (503, ""));
				StartScene.Load(Settings(status), ("game.locale", "xx_XX"));
				Assert.True(StartScene.RunUntil(() => status.Count(STATUS_PATH) > 0));
				Assert.Equal("de_DE", Config.Inst.DEFAULT_LANGUAGE);
				Assert.Equal("de-DE", Config.Inst.CURRENT_CULTURE.Name);
				Assert.Equal("de_DE", PlayerPrefs.GetString("game.locale"));
			}
			finally
			{
				CultureInfo.CurrentUICulture = system;
			}
		}

		[Fact]
		public void Device_information_that_never_comes_delays_the_maintenance_check_once()
		{
			// Outside the sandbox the start waits for the native side's tracking IDs, which never come here.
			LocalHttpServer status = Serve(path => (200, StatusReply()));
			DelayedGameInit delayedInit = StartScene.Load(Settings(status, buildEnv: "live"));
			Assert.True(StartScene.RunUntil(() => !delayedInit));
			Stopwatch waited = Stopwatch.StartNew();

			Assert.True(StartScene.RunUntil(() => status.Count(STATUS_PATH) > 0));
			Assert.InRange(waited.Elapsed.TotalSeconds, 4.5, 8);
			StartScene.RunUntil(() => false, 1);
			Assert.Equal(1, status.Count(STATUS_PATH));
		}

		[Fact]
		public void Login_without_a_saved_account_asks_for_one()
		{
			// Config allows no automatic sign-in (Google is off), so the login window is queued.
			LocalHttpServer status = Serve(path => (200, StatusReply()));
			StartScene.Load(Settings(status));

			Assert.True(StartScene.RunUntil(() => UIManager.Inst.IsDialogInLoadingQueue("LOGIN_WINDOW")));
			Assert.False(GameLoginController.Inst.PrimaryLoginSet);
			Assert.Equal(AuthPlatform.NONE, Config.Inst.SOCIAL_NETWORK);
			Assert.False(LoadingScreenShown);
		}

		[Fact]
		public void Maintenance_on_an_old_client_or_no_gateway_stops_the_start_before_login()
		{
			// Maintenance with its details: the maintenance screen.
			StopsBeforeLogin(StatusReply(true, "{\"type\":\"scheduled\",\"url\":\"\",\"startTime\":1,\"endTime\":2}"),
			                 () => GameMain.Inst.InMaintenance());
			// Maintenance without details: the old dialog, which a hidden gesture can pass.
			StopsBeforeLogin(StatusReply(true), () => GameMain.Inst.GetComponent<MaintenancePageBypass>() != null && !LoadingScreenShown);
			Assert.False(GameMain.Inst.InMaintenance());
			// A client older than the minimum version.
			StopsBeforeLogin(StatusReply(minVersion: "v1.v2"), () => !LoadingScreenShown);
			// A reply without the gateway's addresses.
			StopsBeforeLogin("{\"CDNVersion\":\"v7\",\"maintenance\":false,\"minVersion\":\"v1.v1\"}", () => !LoadingScreenShown);
		}

		private void StopsBeforeLogin(string reply, Func<bool> stopped)
		{
			LocalHttpServer status = Serve(path => (200, reply));
			StartScene.Load(Settings(status), SavedGuest);
			Assert.True(StartScene.RunUntil(() => status.Count(STATUS_PATH) > 0 && stopped()));
			StartScene.RunUntil(() => false, 0.3);
			Assert.False(LoggedIn);
		}

		[Fact]
		public void Maintenance_check_is_tried_four_times_then_the_game_disconnects()
		{
			int failures = 3;
			LocalHttpServer status = Serve(path => Interlocked.Decrement(ref failures) >= 0 ? (500, "busy") : (200, StatusReply()));
			StartScene.Load(Settings(status), SavedGuest);
			Assert.True(StartScene.RunUntil(() => LoggedIn));
			Assert.Equal(4, status.Count(STATUS_PATH));

			status = Serve(path => (500, "down"));
			StartScene.Load(Settings(status), SavedGuest);
			Assert.True(StartScene.RunUntil(() => GameMain.Inst != null && GameMain.Inst.IsDisconnecting));
			Assert.Contains(GameMain.Inst.PreviousDisconnectionReasons, r => r.Contains("Failed to get Maintenance Status"));
			Assert.Equal(4, status.Count(STATUS_PATH));
			Assert.False(LoadingScreenShown);
			StartScene.RunUntil(() => false, 0.5);
			Assert.Equal(4, status.Count(STATUS_PATH));
			Assert.False(LoggedIn);
		}

		[Fact]
		public void Manifest_the_cdn_does_not_have_is_a_fatal_download_error()
		{
			// The reply keeps the CDN folder, so the download isn't started again from another one.
			mCdn = Serve(path => (404, "not here"));
			LocalHttpServer status = Serve(path => (200, StatusReply(cdnVersion: "")));
			StartScene.Load(Settings(status), SavedGuest);

			// The two manifests are fetched side by side: the first to fail for good ends the start,
			// while the other may still be on its last retry.
			Assert.True(StartScene.RunUntil(() => LoggedIn && !LoadingScreenShown && mCdn.Count("/data_manifest.unity3d") >= 4 && mCdn.Count("/data_manifest_new.unity3d") >= 4));
			StartScene.RunUntil(() => false, 0.5);
			// One try and three retries each.
			Assert.Equal(4, mCdn.Count("/data_manifest.unity3d"));
			Assert.Equal(4, mCdn.Count("/data_manifest_new.unity3d"));
		}
	}
}
