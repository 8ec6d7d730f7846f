/*
 * Checks ClientSettingsManager. It loads the server's settings from JSON, converts values on read,
 * sends local changes back through IClientSettingsComms and raises change events, and it stops
 * sending once the game disconnects. SentSettings records each key=value it is asked to send.
 */
using Lib.Core.Utils;
using Lib.Engine.ClientSettings;

namespace Game.Tests.LibEngine;

public class ClientSettingsTests
{
	private class SentSettings : IClientSettingsComms
	{
		public readonly List<string> Sent = new List<string>();
		public void ChangeClientSetting(string key, string value) { Sent.Add(key + "=" + value); }
	}

	[Fact]
	public void ServerSettingsLoadAndChangesAreSentBack()
	{
		Singleton<ClientSettingsManager>.RecreateSingleton();
		ClientSettingsManager settings = ClientSettingsManager.Inst;
		SentSettings comms = new SentSettings();
		settings.Init(comms, "config/load/SavedSettingsCfg.txt", null);
		bool loaded = false;
		List<string> changed = new List<string>(), audio = new List<string>();
		settings.OnClientSettingsLoadedCallback += () => loaded = true;
		settings.OnValueChanged += changed.Add;
		settings.OnAudioSettingChanged += audio.Add;

		settings.LoadServerSettingsFromJSON("{\"interface.music\":0,\"interface.keybind\":\"wasd\",\"base.recenthulls\":\"h1,h2\"}");
		Assert.True(loaded);
		Assert.True(settings.HasDataLoaded);
		// The JSON 0 reads back as false.
		Assert.False(settings.GetSettingOrElse("interface.music", true));
		Assert.Equal("wasd", settings.GetSettingOrElse("interface.keybind", ""));
		// The comma-separated string reads back as a list.
		Assert.Equal(new[] { "h1", "h2" }, settings.GetRecentHulls());

		settings.SetSetting("interface.music", false);
		// Setting the value that is already stored sends nothing and raises no events.
		Assert.Empty(comms.Sent);
		settings.SetSetting("interface.music", true);
		settings.AddHull("h2");
		// True is sent as "1". AddHull moves an existing hull to the front instead of adding it
		// twice.
		Assert.Equal(new[] { "interface.music=1", "base.recenthulls=h2,h1" }, comms.Sent);
		Assert.Equal(new[] { "interface.music" }, audio);

		// Unlike SetSetting, a value loaded from the server raises OnValueChanged but is not sent
		// back.
		settings.LoadServerSetting("interface.volume", "0.5");
		Assert.Equal(0.5f, settings.GetSettingOrElse("interface.volume", 0f));
		// The bulk JSON load raised no OnValueChanged. Only the later single changes appear.
		Assert.Equal(new[] { "interface.music", "base.recenthulls", "interface.volume" }, changed);
		Assert.Equal(2, comms.Sent.Count);

		settings.OnGameDisconnected();
		// After a disconnect the value still changes locally, but nothing is sent.
		settings.SetSetting("interface.volume", 1f);
		Assert.Equal(1f, settings.GetSettingOrElse("interface.volume", 0f));
		Assert.Equal(2, comms.Sent.Count);
	}
}
