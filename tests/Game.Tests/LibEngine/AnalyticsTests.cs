/*
 * Checks that AnalyticsService holds events back until its gateway says it can log. After that,
 * each event goes out as its tag, a space and a JSON object merged with the default data. EventLog
 * stands in for the gateway: it records what was sent, and Enable raises the event the service
 * listens for. Json drops the tag in front of the first space and parses the rest.
 */
using System.Text.Json;
using Lib.Core.Utils;
using Lib.Engine.Analytics;

namespace Game.Tests.LibEngine;

public class AnalyticsTests
{
	private class EventLog : ILogGenericEventComms
	{
		public readonly List<string> Sent = new List<string>();
		public bool CanLog;
		public event System.Action OnEnableGenericEventLog;
		public bool CanLogGenericEvent { get { return CanLog; } }
		public void LogGenericEvent(string tag, string jsonBlob) { Sent.Add(tag + " " + jsonBlob); }
		/// <summary>
		/// Raising the event makes the service flush its queue, as the count of two right after
		/// shows.
		/// </summary>
		public void Enable() { CanLog = true; OnEnableGenericEventLog(); }
	}

	private static JsonElement Json(string sent)
	{
		return JsonDocument.Parse(sent.Substring(sent.IndexOf(' ') + 1)).RootElement;
	}

	[Fact]
	public void EventsWaitUntilTheGatewayCanLogThenGoOutAsJsonWithTheDefaults()
	{
		Singleton<AnalyticsService>.RecreateSingleton();
		AnalyticsService analytics = AnalyticsService.Inst;
		analytics.AddDefaultData("platform", "old");
		// A second value for the same default key replaces the first.
		analytics.AddDefaultData("platform", "test");
		// Logged before Init, so it waits in the queue with the later "shop" event.
		analytics.LogFunnel("login", "start", "1", "ok");

		EventLog gateway = new EventLog();
		analytics.Init(gateway, null);
		analytics.LogEvent("shop", new AnalyticEventData("item", "hull"));
		Assert.Empty(gateway.Sent);

		gateway.Enable();
		Assert.Equal(2, gateway.Sent.Count);
		JsonElement funnel = Json(gateway.Sent[0]);
		Assert.StartsWith("funnel ", gateway.Sent[0]);
		// The funnel goes out under the tag "funnel", and its step name appears as "phase" next to
		// the default "platform".
		Assert.Equal("funnel", funnel.GetProperty("tag").GetString());
		Assert.Equal("start", funnel.GetProperty("phase").GetString());
		Assert.Equal("test", funnel.GetProperty("platform").GetString());
		Assert.Equal("hull", Json(gateway.Sent[1]).GetProperty("item").GetString());

		// Once logging is enabled, events are sent straight away.
		analytics.LogEvent("now");
		Assert.Equal(3, gateway.Sent.Count);

		analytics.OnGameDisconnected();
		analytics.LogEvent("offline");
		EventLog next = new EventLog { CanLog = true };
		// After a disconnect, events queue again and go to the next gateway passed to Init, never
		// to the old one.
		analytics.Init(next, null);
		Assert.Single(next.Sent);
		Assert.StartsWith("offline ", next.Sent[0]);
		Assert.Equal(3, gateway.Sent.Count);
	}
}
