using Lib.Core.Utils;
using Newtonsoft.Json.Linq;

namespace Game.Tests.UI;

/// <summary>
/// Config reads the game's settings from the Config.json that ships beside the game; the
/// platform's server settings and the start-up code override some of them.
/// </summary>
public class ConfigTests
{
    [Fact]
    public void SettingsComeFromTheShippedFileAndPointAtThisMachine()
    {
        Singleton<Config>.RecreateSingleton();
        JObject file = JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Game", Config.SETTINGS_FILE)));
        Config config = Config.Inst;

        Assert.Equal((string) file["buildEnv"], config.BUILD_ENV);
        Assert.Equal((string) file["gatewaySslHostname"], config.GATEWAY_SERVER_HOSTNAME_SSL);
        Assert.Equal(new[] { int.Parse((string) file["gatewaySslPorts"]) }, config.GATEWAY_SERVER_PORTS_SSL);
        Assert.Equal((string) file["cdnUrl"] + (string) file["cdnPath"] + "/", config.GetCDNPath());
        Assert.Equal((bool) file["allowLoginGuest"], config.ALLOW_LOGIN_GUEST);
        Assert.Equal(file["languages"].Select(l => (string) l["code"]), Config.SelectableLanguageList);
        Assert.Equal(Config.SelectableLanguageList.Length + 1, config.TotalNumberOfLanguagesToTranslate());
        foreach (string address in new[] { config.GATEWAY_SERVER_IP_SSL, config.COMBAT_SERVER_HOST, config.INTERNET_CHECK_ADDRESS,
                                           new Uri(config.CDN_URL).Host, new Uri(config.MAINTENANCE_URL).Host })
        {
            Assert.Contains(address, new[] { "127.0.0.1", "localhost" });
        }
    }

    [Fact]
    public void ServerSettingsCdnVersionsAndPortsFollowTheirRules()
    {
        Singleton<Config>.RecreateSingleton();
        Config config = Config.Inst;
        string gateway = config.GATEWAY_SERVER_HOSTNAME_SSL;
        try
        {
            // The platform's settings override only what they name; unreadable ones change nothing.
            config.InitServerConfigData("{\"maintenanceUrl\":\"http://127.0.0.1:9/m\",\"combatPorts\":\"7, 8\"}");
            config.InitServerConfigData("{not json");
            Assert.Equal("http://127.0.0.1:9/m", config.MAINTENANCE_URL);
            Assert.Equal(new[] { 7, 8 }, config.COMBAT_SERVER_PORTS);
            Assert.Equal(gateway, config.GATEWAY_SERVER_HOSTNAME_SSL);

            // A data version is a folder under the CDN root; a full address stands as it is.
            config.SetCDN("v42");
            Assert.Equal(config.CDN_URL + "v42/", config.GetCDNPath());
            config.SetCDN("http://127.0.0.1:81/data/");
            Assert.Equal("http://127.0.0.1:81/data/", config.GetCDNPath());

            // A local monolith's ports follow the first one's by its id.
            config.SetServerPorts("8443,8444", null);
            config.LocalMonolithId = 2;
            Assert.Equal(new[] { 8445, 8446 }, config.GATEWAY_SERVER_PORTS_SSL);

            int hard = Config.CLIENT_HARD_VERSION, soft = Config.CLIENT_SOFT_VERSION;
            Assert.True(Config.IsClientVersionValid(null));
            Assert.True(Config.IsClientVersionValid("v" + hard + ".v" + soft));
            Assert.True(Config.IsClientVersionValid((hard - 1) + "." + (soft + 5)));
            Assert.False(Config.IsClientVersionValid(hard + "." + (soft + 1)));
            Assert.False(Config.IsClientVersionValid((hard + 1) + ".0"));
            Assert.False(Config.IsClientVersionValid("latest"));
        }
        finally
        {
            Singleton<Config>.RecreateSingleton();
        }
    }
}
