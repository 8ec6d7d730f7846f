/*
 * Config.json is loaded once, in the static constructor, into sSettings; the build mark, version
 * numbers and language tables read from it are shared by all instances. Each instance then copies
 * the remaining settings from the same object in its constructor through Apply.
 * InitServerConfigData runs Apply again on server-supplied JSON, and the Set methods override
 * single values at run time, mostly ignoring null or empty input. Every read goes through Read, so
 * a key that is missing, null or of the wrong type keeps the value already held. The player's last
 * id and the per-language translation choices are kept in PlayerPrefs and survive restarts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using com.belvora.net.proto;
using Lib.Core.Utils;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Game
{
	/// <summary>
	/// The game's settings: build environment and version, server, CDN and web addresses, login
	/// options and languages. The values come from Config.json, shipped beside the game; the
	/// start-up and login code overrides some of them at run time.
	/// </summary>
	public class Config : Singleton<Config>
	{
		public const string SETTINGS_FILE = "Config.json";

		public const string NODE_PRODUCES = "produces";
		public const string ALLIANCE_BASE_CURRENT = "instances.base.BaseAlliance.current";
		public const string ALLIANCE_SEARCH_NAME = "ui.searchName";

		/// <summary>
		/// PlayerPrefs key for the last logged-in id. SetPlayerId writes it, and USERID_OrLastKnown
		/// and IsUserIdLastKnown read it.
		/// </summary>
		private const string PREFS_LAST_KNOWN_USER_ID = "config.lastKnownUserId";
		/// <summary>
		/// Each language's translate flag is stored under this prefix followed by the language
		/// code, for example config.translate.de.
		/// </summary>
		private const string PREFS_TRANSLATE_PREFIX = "config.translate.";
		/// <summary>
		/// Counts as a language of its own in the translation settings and their totals.
		/// </summary>
		private const string UNKNOWN_LANGUAGE = "unknown";

		private static Lib.Core.Logging.Logger log = Lib.Core.Logging.Log.GetLoggerForClass(typeof(Config));

		/// <summary>
		/// Kept after the static constructor so each new instance can apply it. It is an empty
		/// object when no file could be read.
		/// </summary>
		private static JObject sSettings;

		public static string BUILD_MARK { get; private set; }
		public static int CLIENT_HARD_VERSION { get; private set; }
		public static int CLIENT_SOFT_VERSION { get; private set; }

		public static string[] AllLanguageList { get; private set; }
		public static string[] SelectableLanguageList { get; private set; }
		public static string[] LanguageDisplay { get; private set; }
		public static Dictionary<SystemLanguage, int> SystemLanguageMapping { get; private set; }
		public static Dictionary<string, string> LanguageCultureOverride { get; private set; }

		private static string sBuildVariant;

		/// <summary>
		/// Runs once before the first use of Config, so the settings file is read a single time per
		/// process however many instances are built.
		/// </summary>
		static Config()
		{
			sSettings = LoadSettings();
			BUILD_MARK = Read(sSettings, "buildMark", string.Empty);
			sBuildVariant = Read(sSettings, "buildVariant", string.Empty);
			CLIENT_HARD_VERSION = Read(sSettings, "clientHardVersion", 0);
			CLIENT_SOFT_VERSION = Read(sSettings, "clientSoftVersion", 0);

			List<string> all = new List<string>();
			List<string> selectable = new List<string>();
			List<string> display = new List<string>();
			SystemLanguageMapping = new Dictionary<SystemLanguage, int>();
			// The as-cast yields null when the key is missing or is not an array. In that case all
			// three lists stay empty.
			JArray languages = sSettings["languages"] as JArray;
			if (languages != null)
			{
				foreach (JToken language in languages)
				{
					string code = (string) language["code"];
					all.Add(code);
					// With the bool? cast, a missing selectable key gives null, which is not
					// false, so the language counts as selectable. Only an explicit false keeps a
					// language out of the selectable list, the display list and the mapping; it
					// still stays in AllLanguageList.
					if ((bool?) language["selectable"] == false)
					{
						continue;
					}

					SystemLanguage systemLanguage;
					string system = (string) language["system"];
					if (!string.IsNullOrEmpty(system) && Enum.TryParse(system, out systemLanguage))
					{
						// Maps to the index the language is about to take in
						// SelectableLanguageList. Example: entries en (system English), fr
						// (selectable false) and de (system German) give selectable [en, de] and
						// the mapping English→0, German→1. A later entry with the same system name
						// overwrites the earlier index.
						SystemLanguageMapping[systemLanguage] = selectable.Count;
					}
					selectable.Add(code);
					// Without a display name the code itself is shown. This keeps display
					// index-aligned with selectable.
					display.Add((string) language["display"] ?? code);
				}
			}
			AllLanguageList = all.ToArray();
			SelectableLanguageList = selectable.ToArray();
			LanguageDisplay = display.ToArray();

			LanguageCultureOverride = new Dictionary<string, string>();
			JObject overrides = sSettings["languageCultureOverride"] as JObject;
			if (overrides != null)
			{
				foreach (JProperty pair in overrides.Properties())
				{
					// Keys are language codes and values are culture names; Init uses the value in
					// place of the code.
					LanguageCultureOverride[pair.Name] = (string) pair.Value;
				}
			}
		}

		/// <summary>
		/// Reads the settings file from the game's folder; a missing or broken file leaves every
		/// setting at its empty default.
		/// </summary>
		private static JObject LoadSettings()
		{
			// Tried in this order, and the first file that exists and parses wins. A file that
			// fails to parse is logged, and the next candidate is tried.
			string[] candidates =
			{
				Path.Combine(AppContext.BaseDirectory, "Game", SETTINGS_FILE),
				Path.Combine(AppContext.BaseDirectory, SETTINGS_FILE)
			};

			foreach (string path in candidates)
			{
				if (!File.Exists(path))
				{
					continue;
				}

				try
				{
					return JObject.Parse(File.ReadAllText(path));
				}
				catch (Exception e)
				{
					log.Error("Could not read settings file ", path, ": ", e.Message);
				}
			}

			log.Error("Settings file ", SETTINGS_FILE, " not found");
			// An empty object makes every Read return its default, so start-up continues with
			// empty values.
			return new JObject();
		}

		private static T Read<T>(JObject settings, string key, T orElse)
		{
			JToken token;
			// JTokenType.Null covers an explicit JSON null, which TryGetValue still reports as
			// present.
			if (settings == null || !settings.TryGetValue(key, out token) || token.Type == JTokenType.Null)
			{
				return orElse;
			}

			try
			{
				// Json.NET performs the conversion. A value it cannot convert to T is logged and
				// replaced by orElse instead of throwing.
				return token.ToObject<T>();
			}
			catch (Exception)
			{
				log.Warn("Setting ", key, " has the wrong type: ", token);
				return orElse;
			}
		}

		private static int[] ParsePorts(string ports)
		{
			// Null or empty input yields an empty array, so callers never get null from here.
			return string.IsNullOrEmpty(ports) ? new int[0] : StringUtil.StringToIntArray(ports);
		}

		public static string GetBuildVariant()
		{
			return sBuildVariant;
		}

		public static SystemLanguage GetSystemLanguage()
		{
			return Application.systemLanguage;
		}

		/// <summary>
		/// A minimum version reads "vHARD.vSOFT" (the "v"s may be left out); the client is valid
		/// when its own hard and soft version are at least as high.
		/// </summary>
		public static bool IsClientVersionValid(string minVersion)
		{
			if (string.IsNullOrEmpty(minVersion))
			{
				return true;
			}

			string[] parts = minVersion.Trim().Split('.');
			int minHard;
			int minSoft = 0;
			// Each part may carry a leading v or V and surrounding spaces. A missing soft part
			// counts as 0, and parts after the second are ignored. If either part cannot be read,
			// the check fails.
			if (!int.TryParse(parts[0].Trim().TrimStart('v', 'V'), out minHard) ||
			    (parts.Length > 1 && !int.TryParse(parts[1].Trim().TrimStart('v', 'V'), out minSoft)))
			{
				log.Error("Minimum version is not readable: ", minVersion);
				return false;
			}

			// Example with client 5.3: "v5.2" has an equal hard part, and 3 ≥ 2 makes it valid.
			// "6" fails because 5 < 6. "4.9" passes on the hard part alone, whatever its soft
			// part.
			if (CLIENT_HARD_VERSION != minHard)
			{
				return CLIENT_HARD_VERSION > minHard;
			}
			return CLIENT_SOFT_VERSION >= minSoft;
		}

		/// <summary>
		/// Empty until SetPlayerId runs. mUserIdInt holds its numeric form, which is 0 when the id
		/// is not a number.
		/// </summary>
		private string mUserId = string.Empty;
		private int mUserIdInt;
		private string mDefaultLanguage;
		private string mChatLanguage;
		private string mCdnPath;
		/// <summary>
		/// Base SSL gateway ports; GATEWAY_SERVER_PORTS_SSL adds LocalMonolithId to each of them.
		/// </summary>
		private int[] mGatewayPortsSSL = new int[0];

		public Config()
		{
			// Apply runs first, so FALLBACK_LANGUAGE on the next line already holds the file's
			// value or en_US.
			Apply(sSettings);
			mDefaultLanguage = FALLBACK_LANGUAGE;
			// Stays invariant until Init picks the culture of the default language.
			CURRENT_CULTURE = CultureInfo.InvariantCulture;
		}

		/// <summary>
		/// Called first at start-up: the culture follows the default language.
		/// </summary>
		public void Init()
		{
			try
			{
				// Looks up an override for the default language, with the language itself as the
				// fallback. Underscores then become hyphens, so en_US turns into the culture name
				// en-US.
				CURRENT_CULTURE = new CultureInfo(LanguageCultureOverride.GetValueOrElse(DEFAULT_LANGUAGE, DEFAULT_LANGUAGE).Replace('_', '-'));
			}
			catch (CultureNotFoundException)
			{
				// An unknown culture name leaves formatting culture-neutral instead of stopping
				// start-up.
				CURRENT_CULTURE = CultureInfo.InvariantCulture;
			}
			log.Info("Config: build ", BUILD_MARK, " env ", BUILD_ENV, " gateway ", GATEWAY_SERVER_HOSTNAME_SSL, " cdn ", GetCDNPath());
		}

		/// <summary>
		/// Server settings handed over by the platform (a JSON object with the settings file's
		/// keys) override those from the file.
		/// </summary>
		public void InitServerConfigData(string json)
		{
			if (string.IsNullOrEmpty(json))
			{
				return;
			}

			try
			{
				// Parsing happens before Apply, so malformed JSON changes nothing. With valid
				// JSON, keys that are absent keep their current values.
				Apply(JObject.Parse(json));
			}
			catch (Exception e)
			{
				log.Error("InitServerConfigData: could not read ", json, ": ", e.Message);
			}
		}

		private void Apply(JObject s)
		{
			// Every setting falls back to its current value. The first call, from the constructor,
			// fills in the file's values or the empty defaults; later calls change only the keys
			// present in s.
			BUILD_ENV = Read(s, "buildEnv", BUILD_ENV ?? string.Empty);
			IS_DEVELOPMENT_BUILD = Read(s, "developmentBuild", IS_DEVELOPMENT_BUILD);
			LOG_INCLUDE_TIMESTAMP = Read(s, "logIncludeTimestamp", LOG_INCLUDE_TIMESTAMP);
			CLIENT_VERSION = Read(s, "clientVersion", CLIENT_VERSION);

			AuthPlatform platform;
			// A value that is not an AuthPlatform name leaves SOCIAL_NETWORK unchanged.
			if (Enum.TryParse(Read(s, "socialNetwork", string.Empty), out platform))
			{
				SOCIAL_NETWORK = platform;
			}

			GATEWAY_SERVER_HOSTNAME = Read(s, "gatewayHostname", GATEWAY_SERVER_HOSTNAME ?? string.Empty);
			GATEWAY_SERVER_IP = Read(s, "gatewayIp", GATEWAY_SERVER_IP ?? string.Empty);
			GATEWAY_SERVER_HOSTNAME_SSL = Read(s, "gatewaySslHostname", GATEWAY_SERVER_HOSTNAME_SSL ?? string.Empty);
			GATEWAY_SERVER_IP_SSL = Read(s, "gatewaySslIp", GATEWAY_SERVER_IP_SSL ?? string.Empty);
			// The indexer returns null only for an absent key. An explicit JSON null reads as an
			// empty string and clears the ports to an empty array.
			if (s["gatewaySslPorts"] != null)
			{
				mGatewayPortsSSL = ParsePorts(Read(s, "gatewaySslPorts", string.Empty));
			}
			COMBAT_SERVER_HOST = Read(s, "combatHost", COMBAT_SERVER_HOST ?? string.Empty);
			if (s["combatPorts"] != null)
			{
				// COMBAT_SERVER_PORTS stays null until some source provides this key or
				// SetServerPorts sets it.
				COMBAT_SERVER_PORTS = ParsePorts(Read(s, "combatPorts", string.Empty));
			}
			// Missing entries repeat the last one given: [a] gives a, a, a and [a, b] gives a, b,
			// b. An empty or missing list keeps the previous three values.
			string[] testBattles = Read(s, "combatTestBattles", new string[0]);
			if (testBattles.Length > 0)
			{
				COMBAT_SERVER_TEST_COMBAT = testBattles[0];
				COMBAT_SERVER_TEST_COMBAT2 = testBattles.Length > 1 ? testBattles[1] : testBattles[0];
				COMBAT_SERVER_TEST_COMBAT3 = testBattles.Length > 2 ? testBattles[2] : COMBAT_SERVER_TEST_COMBAT2;
			}

			CDN_URL = Read(s, "cdnUrl", CDN_URL ?? string.Empty);
			// cdnUrl is applied on the line above first, so a relative cdnPath here resolves
			// against the new root.
			if (s["cdnPath"] != null)
			{
				SetCDN(Read(s, "cdnPath", string.Empty));
			}
			WAIT_FOR_CDN_PATH = Read(s, "waitForCdnPath", WAIT_FOR_CDN_PATH);
			MAINTENANCE_URL = Read(s, "maintenanceUrl", MAINTENANCE_URL ?? string.Empty);
			// Falls back to the loopback address when neither the file nor the server sets one.
			INTERNET_CHECK_ADDRESS = Read(s, "internetCheckAddress", INTERNET_CHECK_ADDRESS ?? "127.0.0.1");
			FRAMEWORK_EXTERNAL_API_HOST_ROOT = Read(s, "frameworkExternalApiHostRoot", FRAMEWORK_EXTERNAL_API_HOST_ROOT ?? string.Empty);
			AWS_ROOT_URL = Read(s, "awsRootUrl", AWS_ROOT_URL ?? string.Empty);
			AWS_TARGET_BUCKET = Read(s, "awsTargetBucket", AWS_TARGET_BUCKET ?? string.Empty);
			AVATARS_S3_BUCKET = Read(s, "avatarsBucket", AVATARS_S3_BUCKET ?? string.Empty);
			LICENSE_AGREEMENT_URL = Read(s, "licenseAgreementUrl", LICENSE_AGREEMENT_URL ?? string.Empty);
			KXL_LOGIN_PAGE_URL = Read(s, "kxlLoginPageUrl", KXL_LOGIN_PAGE_URL ?? string.Empty);
			STEAM_LOGIN_URL = Read(s, "steamLoginUrl", STEAM_LOGIN_URL ?? string.Empty);
			STORE_URL = Read(s, "storeUrl", STORE_URL ?? string.Empty);
			SUPPORT_API_URL = Read(s, "supportApiUrl", SUPPORT_API_URL ?? string.Empty);
			VEGA_PAGE = Read(s, "vegaPage", VEGA_PAGE ?? string.Empty);

			FB_APPID = Read(s, "fbAppId", FB_APPID ?? string.Empty);
			GOOGLE_CLIENT_ID = Read(s, "googleClientId", GOOGLE_CLIENT_ID ?? string.Empty);
			GOOGLE_STORE_KEY = Read(s, "googleStoreKey", GOOGLE_STORE_KEY ?? string.Empty);
			GPL_GCMSENDER_ID = Read(s, "gplGcmSenderId", GPL_GCMSENDER_ID ?? string.Empty);
			GPL_LEADERBOARD_ID = Read(s, "gplLeaderboardId", GPL_LEADERBOARD_ID ?? string.Empty);
			HOCKEY_APP_ID = Read(s, "hockeyAppId", HOCKEY_APP_ID ?? string.Empty);
			HOCKEY_APP_BUNDLEID = Read(s, "hockeyAppBundleId", HOCKEY_APP_BUNDLEID ?? string.Empty);
			HOCKEY_APP_APPVERSION = Read(s, "hockeyAppVersion", HOCKEY_APP_APPVERSION ?? string.Empty);
			KOCHAVA_APP_ID = Read(s, "kochavaAppId", KOCHAVA_APP_ID ?? string.Empty);

			ALLOW_LOGIN_GUEST = Read(s, "allowLoginGuest", ALLOW_LOGIN_GUEST);
			ALLOW_LOGIN_FACEBOOK = Read(s, "allowLoginFacebook", ALLOW_LOGIN_FACEBOOK);
			ALLOW_LOGIN_GOOGLE = Read(s, "allowLoginGoogle", ALLOW_LOGIN_GOOGLE);
			ALLOW_LOGIN_STEAM = Read(s, "allowLoginSteam", ALLOW_LOGIN_STEAM);
			ALLOW_LOGIN_GAMECENTER = Read(s, "allowLoginGameCenter", ALLOW_LOGIN_GAMECENTER);
			ALLOW_LOGIN_BELVORA_LIVE = Read(s, "allowLoginBelvoraLive", ALLOW_LOGIN_BELVORA_LIVE);
			ALLOW_LOGIN_DHUNION = Read(s, "allowLoginDHUnion", ALLOW_LOGIN_DHUNION);
			ALLOW_LOGIN_TORVARIO = Read(s, "allowLoginTorvario", ALLOW_LOGIN_TORVARIO);
			ALLOW_ACCOUNT_LINKING = Read(s, "allowAccountLinking", ALLOW_ACCOUNT_LINKING);
			ALLOW_FACEBOOK_APP_EVENTS = Read(s, "allowFacebookAppEvents", ALLOW_FACEBOOK_APP_EVENTS);
			ALLOW_ROMAN_NUMERALS = Read(s, "allowRomanNumerals", ALLOW_ROMAN_NUMERALS);
			FORCE_USERNAME_PASSWORD_LOGIN = Read(s, "forceUsernamePasswordLogin", FORCE_USERNAME_PASSWORD_LOGIN);
			FORCE_TORVARIO_LOGIN = Read(s, "forceTorvarioLogin", FORCE_TORVARIO_LOGIN);
			FORCE_DHUNION_LOGIN = Read(s, "forceDHUnionLogin", FORCE_DHUNION_LOGIN);
			FORCE_EXTERNAL_WEBVIEW = Read(s, "forceExternalWebview", FORCE_EXTERNAL_WEBVIEW);
			USE_DHUNION_CUSTOMER_SERVICE = Read(s, "useDHUnionCustomerService", USE_DHUNION_CUSTOMER_SERVICE);
			USE_TORVARIO_CUSTOMER_SERVICE = Read(s, "useTorvarioCustomerService", USE_TORVARIO_CUSTOMER_SERVICE);
			CHINESE_FILTERING = Read(s, "chineseFiltering", CHINESE_FILTERING);
			NO_SKULLS = Read(s, "noSkulls", NO_SKULLS);

			ENFORCE_SINGLE_LANGUAGE = Read(s, "enforceSingleLanguage", ENFORCE_SINGLE_LANGUAGE);
			// When no source names a fallback language, en_US is used.
			FALLBACK_LANGUAGE = Read(s, "fallbackLanguage", FALLBACK_LANGUAGE ?? "en_US");
		}

		#region build

		public string BUILD_ENV { get; private set; }
		public bool IS_DEVELOPMENT_BUILD { get; private set; }
		public bool LOG_INCLUDE_TIMESTAMP { get; private set; }
		public int CLIENT_VERSION { get; private set; }
		public string HOCKEY_APP_ID { get; private set; }
		public string HOCKEY_APP_BUNDLEID { get; private set; }
		public string HOCKEY_APP_APPVERSION { get; private set; }

		/// <summary>
		/// Empty arguments keep the current values, so a caller can override just one of the two.
		/// </summary>
		public void SetEnvironment(string environment, string hockeyAppId)
		{
			if (!string.IsNullOrEmpty(environment))
			{
				BUILD_ENV = environment;
			}
			if (!string.IsNullOrEmpty(hockeyAppId))
			{
				HOCKEY_APP_ID = hockeyAppId;
			}
		}

		#endregion

		#region player

		public AuthPlatform SOCIAL_NETWORK { get; private set; }
		public string AUTH_TYPE { get; private set; }
		public string AUTH_DATA { get; private set; }
		public string CLIENT_IP { get; set; }
		public string PUSH_TOKEN { get; set; }

		public string SESSION_ID
		{
			// Null until the game instance exists.
			get { return Game.Inst != null ? Game.Inst.SessionId : null; }
		}

		public string USER_ID
		{
			get { return mUserId; }
		}

		public int USER_ID_INT
		{
			get { return mUserIdInt; }
		}

		/// <summary>
		/// The local player's avatar is requested and cached under the player's own id.
		/// </summary>
		public int USER_AVATAR_ID_INT
		{
			get { return mUserIdInt; }
		}

		/// <summary>
		/// The logged in id, or before login the id this device last logged in with.
		/// </summary>
		public string USERID_OrLastKnown
		{
			get { return string.IsNullOrEmpty(mUserId) ? PlayerPrefs.GetString(PREFS_LAST_KNOWN_USER_ID, string.Empty) : mUserId; }
		}

		public bool IsUserIdLastKnown()
		{
			// True only before login, and only while a previous id is stored on the device.
			return string.IsNullOrEmpty(mUserId) && !string.IsNullOrEmpty(PlayerPrefs.GetString(PREFS_LAST_KNOWN_USER_ID, string.Empty));
		}

		public void SetPlayerId(string playerId)
		{
			// Null becomes empty. A non-numeric id leaves mUserIdInt at 0, because TryParse sets
			// its out value to 0 on failure.
			mUserId = playerId ?? string.Empty;
			int.TryParse(mUserId, out mUserIdInt);
			// An empty id is not stored, so clearing the id keeps the last known id on the device.
			if (!string.IsNullOrEmpty(mUserId))
			{
				PlayerPrefs.SetString(PREFS_LAST_KNOWN_USER_ID, mUserId);
				PlayerPrefs.Save();
			}
		}

		public void SetPlayerIdentity(AuthPlatform socialNetwork, string authType, string authData)
		{
			SOCIAL_NETWORK = socialNetwork;
			AUTH_TYPE = authType;
			AUTH_DATA = authData;
		}

		#endregion

		#region servers

		public string GATEWAY_SERVER_HOSTNAME { get; private set; }
		public string GATEWAY_SERVER_IP { get; private set; }
		public string GATEWAY_SERVER_HOSTNAME_SSL { get; private set; }
		public string GATEWAY_SERVER_IP_SSL { get; private set; }
		public string COMBAT_SERVER_HOST { get; private set; }
		public int[] COMBAT_SERVER_PORTS { get; private set; }
		public string COMBAT_SERVER_TEST_COMBAT { get; private set; }
		public string COMBAT_SERVER_TEST_COMBAT2 { get; private set; }
		public string COMBAT_SERVER_TEST_COMBAT3 { get; private set; }

		/// <summary>
		/// Set in sandbox when the gateway redirects to another local monolith, whose ports follow
		/// the first one's by this offset.
		/// </summary>
		public int LocalMonolithId { get; set; }

		public int[] GATEWAY_SERVER_PORTS_SSL
		{
			get
			{
				// A fresh array is built on every read, so changing it does not alter the stored
				// ports. Example: stored [443, 8443] with LocalMonolithId 2 gives [445, 8445].
				int[] ports = new int[mGatewayPortsSSL.Length];
				for (int i = 0; i < ports.Length; i++)
				{
					ports[i] = mGatewayPortsSSL[i] + LocalMonolithId;
				}
				return ports;
			}
		}

		public void SetServerHosts(string gatewayHostname, string combatHostname, string cdnPath)
		{
			// Only the SSL hostname is replaced here; the plain GATEWAY_SERVER_HOSTNAME keeps its
			// value.
			if (!string.IsNullOrEmpty(gatewayHostname))
			{
				GATEWAY_SERVER_HOSTNAME_SSL = gatewayHostname;
			}
			if (!string.IsNullOrEmpty(combatHostname))
			{
				COMBAT_SERVER_HOST = combatHostname;
			}
			if (!string.IsNullOrEmpty(cdnPath))
			{
				SetCDN(cdnPath);
			}
		}

		public void SetServerPorts(string gatewayPorts, string combatPorts)
		{
			if (!string.IsNullOrEmpty(gatewayPorts))
			{
				mGatewayPortsSSL = ParsePorts(gatewayPorts);
			}
			if (!string.IsNullOrEmpty(combatPorts))
			{
				COMBAT_SERVER_PORTS = ParsePorts(combatPorts);
			}
		}

		public void SetGatewayIP(string ip, string hostname)
		{
			// Unlike most setters here, these two assignments take null or empty values as they
			// are.
			GATEWAY_SERVER_IP = ip;
			GATEWAY_SERVER_HOSTNAME = hostname;
		}

		public void SetGatewaySSL_IP_Hostname(string ip, string hostname)
		{
			GATEWAY_SERVER_IP_SSL = ip;
			GATEWAY_SERVER_HOSTNAME_SSL = hostname;
		}

		public void SetCombatHost(string hostname)
		{
			if (!string.IsNullOrEmpty(hostname))
			{
				COMBAT_SERVER_HOST = hostname;
			}
		}

		#endregion

		#region web

		public string CDN_URL { get; private set; }
		public bool WAIT_FOR_CDN_PATH { get; private set; }
		public string MAINTENANCE_URL { get; private set; }

		/// <summary>
		/// The address the start-up internet check pings.
		/// </summary>
		public string INTERNET_CHECK_ADDRESS { get; private set; }
		public string FRAMEWORK_EXTERNAL_API_HOST_ROOT { get; private set; }
		public string AWS_ROOT_URL { get; private set; }
		public string AWS_TARGET_BUCKET { get; private set; }
		public string AVATARS_S3_BUCKET { get; private set; }
		public string LICENSE_AGREEMENT_URL { get; private set; }
		public string KXL_LOGIN_PAGE_URL { get; private set; }
		public string STEAM_LOGIN_URL { get; private set; }
		public string STORE_URL { get; private set; }
		public string SUPPORT_API_URL { get; private set; }
		public string VEGA_PAGE { get; private set; }

		/// <summary>
		/// A full address ("http://...") is used as it is; anything else is a data version, a
		/// folder under the CDN root.
		/// </summary>
		public void SetCDN(string cdn)
		{
			if (string.IsNullOrEmpty(cdn))
			{
				return;
			}

			// Any string containing :// counts as a full address. Otherwise CDN_URL and cdn are
			// joined with no separator added, so root R/ and cdn d7 give R/d7/. The path is fixed
			// at this call; a later change of CDN_URL does not move it.
			string path = cdn.IndexOf("://", StringComparison.Ordinal) >= 0 ? cdn : CDN_URL + cdn;
			// A trailing slash is ensured so that file names can be appended directly.
			mCdnPath = path.EndsWith("/") ? path : path + "/";
		}

		public string GetCDNPath()
		{
			// Before any SetCDN call this returns the bare root, which the trailing-slash rule in
			// SetCDN has not touched.
			return mCdnPath ?? CDN_URL;
		}

		public void SetAWS(string rootUrl, string targetBucket)
		{
			// As with the other setters in this region, empty input keeps the current value.
			if (!string.IsNullOrEmpty(rootUrl))
			{
				AWS_ROOT_URL = rootUrl;
			}
			if (!string.IsNullOrEmpty(targetBucket))
			{
				AWS_TARGET_BUCKET = targetBucket;
			}
		}

		public void SetAvatarsBucket(string bucket)
		{
			if (!string.IsNullOrEmpty(bucket))
			{
				AVATARS_S3_BUCKET = bucket;
			}
		}

		public void SetMaintenanceURL(string url)
		{
			if (!string.IsNullOrEmpty(url))
			{
				MAINTENANCE_URL = url;
			}
		}

		public void OverrideDefaultStoreUrl(string url)
		{
			if (!string.IsNullOrEmpty(url))
			{
				STORE_URL = url;
			}
		}

		#endregion

		#region platform keys and options

		public string FB_APPID { get; private set; }
		public string GOOGLE_CLIENT_ID { get; private set; }
		public string GOOGLE_STORE_KEY { get; private set; }
		public string GPL_GCMSENDER_ID { get; private set; }
		public string GPL_LEADERBOARD_ID { get; private set; }
		public string KOCHAVA_APP_ID { get; private set; }

		public bool ALLOW_LOGIN_GUEST { get; private set; }
		public bool ALLOW_LOGIN_FACEBOOK { get; private set; }
		public bool ALLOW_LOGIN_GOOGLE { get; private set; }
		public bool ALLOW_LOGIN_STEAM { get; private set; }
		public bool ALLOW_LOGIN_GAMECENTER { get; private set; }
		public bool ALLOW_LOGIN_BELVORA_LIVE { get; private set; }
		public bool ALLOW_LOGIN_DHUNION { get; private set; }
		public bool ALLOW_LOGIN_TORVARIO { get; private set; }
		public bool ALLOW_ACCOUNT_LINKING { get; private set; }
		public bool ALLOW_FACEBOOK_APP_EVENTS { get; private set; }
		public bool ALLOW_ROMAN_NUMERALS { get; private set; }
		public bool FORCE_USERNAME_PASSWORD_LOGIN { get; private set; }
		public bool FORCE_TORVARIO_LOGIN { get; private set; }
		public bool FORCE_DHUNION_LOGIN { get; private set; }
		public bool FORCE_EXTERNAL_WEBVIEW { get; private set; }
		public bool USE_DHUNION_CUSTOMER_SERVICE { get; private set; }
		public bool USE_TORVARIO_CUSTOMER_SERVICE { get; private set; }
		public bool CHINESE_FILTERING { get; private set; }
		public bool NO_SKULLS { get; private set; }

		#endregion

		#region languages

		public bool ENFORCE_SINGLE_LANGUAGE { get; private set; }
		public string FALLBACK_LANGUAGE { get; private set; }
		public CultureInfo CURRENT_CULTURE { get; set; }

		public string DEFAULT_LANGUAGE
		{
			get { return mDefaultLanguage; }
			set { mDefaultLanguage = value; }
		}

		/// <summary>
		/// The default language when the player can choose it, else the fallback language.
		/// </summary>
		public string DEFAULT_LANGUAGE_DISPLAYABLE
		{
			get { return Array.IndexOf(SelectableLanguageList, mDefaultLanguage) >= 0 ? mDefaultLanguage : FALLBACK_LANGUAGE; }
		}

		/// <summary>
		/// The language the player chats in; until one is chosen, the displayable default.
		/// </summary>
		public string ChatLanguage
		{
			// Setting null or empty makes it follow the displayable default again.
			get { return string.IsNullOrEmpty(mChatLanguage) ? DEFAULT_LANGUAGE_DISPLAYABLE : mChatLanguage; }
			set { mChatLanguage = value; }
		}

		/// <summary>
		/// Whether chat in a language (or "unknown") is translated for the player; kept on the
		/// device. The player's own chat language is never translated.
		/// </summary>
		public bool ShouldTranslateLanguage(string language)
		{
			if (string.IsNullOrEmpty(language) || language == ChatLanguage)
			{
				return false;
			}
			// The stored value defaults to 0, so a language that was never set is not translated.
			return PlayerPrefs.GetInt(PREFS_TRANSLATE_PREFIX + language, 0) != 0;
		}

		public void SetShouldTranslateLanguage(string language, bool translate)
		{
			// Saved at once. A flag set for the current chat language is stored, but
			// ShouldTranslateLanguage ignores it while that language stays the chat language.
			PlayerPrefs.SetInt(PREFS_TRANSLATE_PREFIX + language, translate ? 1 : 0);
			PlayerPrefs.Save();
		}

		/// <summary>
		/// The selectable languages and "unknown".
		/// </summary>
		public int TotalNumberOfLanguagesToTranslate()
		{
			return SelectableLanguageList.Length + 1;
		}

		public int NumberOfLanguagesToTranslate()
		{
			// The unknown bucket is counted first, then each selectable language. Example:
			// selectable [en, de, fr], chat language en, and flags on for en, de and unknown give
			// 2, because the chat language never counts.
			int count = ShouldTranslateLanguage(UNKNOWN_LANGUAGE) ? 1 : 0;
			for (int i = 0; i < SelectableLanguageList.Length; i++)
			{
				if (ShouldTranslateLanguage(SelectableLanguageList[i]))
				{
					count++;
				}
			}
			return count;
		}

		#endregion
	}
}
