using System;
using System.Collections.Generic;
using System.Globalization;
using Lib.Core.Data;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Utils;

namespace Lib.Engine.ClientSettings
{
	/// <summary>
	/// Keeps the player's client settings. The settings are saved on the server: a full set arrives
	/// as JSON once the game is connected, single values may follow, and every change made here is
	/// sent back through the comms. The config file names the known settings with their type,
	/// default and settings dialog details; settings it does not name are kept as text and read
	/// in whatever type the caller asks for. Session values live only until the game restarts.
	/// </summary>
	public class ClientSettingsManager : Singleton<ClientSettingsManager>
	{
		private static Logger log = Log.GetLoggerForClass(typeof(ClientSettingsManager));

		private const string RECENT_HULLS_KEY = "base.recenthulls";
		private const int RECENT_HULLS_MAX = 10;
		private static readonly string[] AUDIO_SETTINGS = { "interface.music", "interface.sound", "interface.volume" };

		/// <summary>
		/// What the settings dialog shows for one setting.
		/// </summary>
		public struct SettingsDialogDetails
		{
			public string Key;
			public string Description;
			public Type ValueType;
			public string HideBehindFlag;
		}

		/// <summary>
		/// One entry of the config file.
		/// </summary>
		private class SettingConfig
		{
			public string key = string.Empty;
			public string type = "string";
			public string value = string.Empty;
			public bool visible = false;
			public string description = string.Empty;
			public string hideBehindFlag = string.Empty;
		}

		private class Setting<T> : IClientSettingValue
		{
			public T Value;
			private readonly bool mVisible;
			private readonly string mDescription;
			private readonly string mHideBehindFlag;

			public Setting(T value, bool visible, string description, string hideBehindFlag)
			{
				Value = value;
				mVisible = visible;
				mDescription = description ?? string.Empty;
				mHideBehindFlag = hideBehindFlag ?? string.Empty;
			}

			public object GetBoxedObject()
			{
				return Value;
			}

			public bool SetValueFromString(string value)
			{
				object parsed;
				if (!TryParse(value, typeof(T), out parsed))
				{
					return false;
				}
				Value = (T)parsed;
				return true;
			}

			public bool VisibleInSettings
			{
				get { return mVisible; }
			}

			public string SettingsDisplayValue
			{
				get { return mDescription; }
			}

			public string HideBehindFlag
			{
				get { return mHideBehindFlag; }
			}

			public Type GetValueType()
			{
				return typeof(T);
			}
		}

		private readonly Dictionary<string, IClientSettingValue> mSettings = new Dictionary<string, IClientSettingValue>();
		private readonly List<string> mVisibleKeys = new List<string>();
		private readonly Dictionary<string, object> mSessionValues = new Dictionary<string, object>();
		private IClientSettingsComms mComms;
		private bool mHasDataLoaded;

		public event Action OnClientSettingsLoadedCallback;
		public event Action<string> OnValueChanged;
		public event Action<string> OnAudioSettingChanged;
		public event Action<string> OnRecentHullAdded;

		/// <summary>
		/// True once the server's saved settings have arrived.
		/// </summary>
		public bool HasDataLoaded
		{
			get { return mHasDataLoaded; }
		}

		public SettingsDialogDetails[] ValuesVisibleInSettingsDialog
		{
			get
			{
				SettingsDialogDetails[] details = new SettingsDialogDetails[mVisibleKeys.Count];
				for (int i = 0; i < mVisibleKeys.Count; ++i)
				{
					IClientSettingValue setting = mSettings[mVisibleKeys[i]];
					details[i].Key = mVisibleKeys[i];
					details[i].Description = setting.SettingsDisplayValue;
					details[i].ValueType = setting.GetValueType();
					details[i].HideBehindFlag = setting.HideBehindFlag;
				}
				return details;
			}
		}

		/// <summary>
		/// Loads the config of known settings; onLoaded is disposed, which ends its load stage, once
		/// the config is read or found missing.
		/// </summary>
		public void Init(IClientSettingsComms comms, string configUrl, MultiStageCallback onLoaded)
		{
			mComms = comms;
			DataManager.Inst.Load(configUrl, Call<object>.Make<MultiStageCallback>(OnConfigLoaded, onLoaded));
		}

		private void OnConfigLoaded(object data, MultiStageCallback onLoaded)
		{
			byte[] bytes = data as byte[];
			if (bytes == null)
			{
				log.Error("Client settings config could not be loaded");
			}
			else
			{
				foreach (SettingConfig config in JSONUtils.Deserialise<SettingConfig[]>(bytes, "Client settings config"))
				{
					AddConfiguredSetting(config);
				}
			}
			Disposable.SafeDispose(ref onLoaded);
		}

		private void AddConfiguredSetting(SettingConfig config)
		{
			IClientSettingValue setting;
			switch (config.type)
			{
				case "bool":
					setting = new Setting<bool>(false, config.visible, config.description, config.hideBehindFlag);
					break;
				case "int":
					setting = new Setting<int>(0, config.visible, config.description, config.hideBehindFlag);
					break;
				case "float":
					setting = new Setting<float>(0f, config.visible, config.description, config.hideBehindFlag);
					break;
				default:
					setting = new Setting<string>(string.Empty, config.visible, config.description, config.hideBehindFlag);
					break;
			}
			if (!setting.SetValueFromString(config.value))
			{
				log.Error("Bad default value [", config.value, "] for client setting ", config.key);
			}
			mSettings[config.key] = setting;
			if (config.visible && !mVisibleKeys.Contains(config.key))
			{
				mVisibleKeys.Add(config.key);
			}
		}

		/// <summary>
		/// The full set of saved settings, a JSON object of keys to values.
		/// </summary>
		public void LoadServerSettingsFromJSON(string json)
		{
			Dictionary<string, object> values = JSONUtils.DeserialiseStr<Dictionary<string, object>>(json);
			if (values != null)
			{
				foreach (KeyValuePair<string, object> pair in values)
				{
					StoreServerValue(pair.Key, Convert.ToString(pair.Value, CultureInfo.InvariantCulture));
				}
			}
			mHasDataLoaded = true;
			if (OnClientSettingsLoadedCallback != null)
			{
				OnClientSettingsLoadedCallback();
			}
		}

		/// <summary>
		/// One saved setting sent by the server.
		/// </summary>
		public void LoadServerSetting(string key, string value)
		{
			StoreServerValue(key, value);
			NotifyChanged(key);
		}

		private void StoreServerValue(string key, string value)
		{
			IClientSettingValue setting;
			if (mSettings.TryGetValue(key, out setting))
			{
				if (!setting.SetValueFromString(value))
				{
					log.Error("Bad server value [", value, "] for client setting ", key);
				}
			}
			else
			{
				mSettings[key] = new Setting<string>(value, false, string.Empty, string.Empty);
			}
		}

		/// <summary>
		/// Changes are no longer sent once the game is disconnected; the next Init brings new comms.
		/// </summary>
		public void OnGameDisconnected()
		{
			mComms = null;
		}

		public bool TryGetSetting<T>(string key, out T value)
		{
			IClientSettingValue setting;
			if (mSettings.TryGetValue(key, out setting))
			{
				object boxed = setting.GetBoxedObject();
				if (boxed is T)
				{
					value = (T)boxed;
					return true;
				}
				object parsed;
				if (TryParse(ToSettingString(boxed), typeof(T), out parsed))
				{
					value = (T)parsed;
					return true;
				}
			}
			value = default(T);
			return false;
		}

		public T GetSettingOrElse<T>(string key, T orElse)
		{
			T value;
			return TryGetSetting(key, out value) ? value : orElse;
		}

		/// <summary>
		/// Stores the value and, when it differs from the stored one, sends it to the server and
		/// tells the listeners.
		/// </summary>
		public void SetSetting<T>(string key, T value)
		{
			T current;
			if (TryGetSetting(key, out current) && Equals(current, value))
			{
				return;
			}
			IClientSettingValue setting;
			Setting<T> typed;
			if (mSettings.TryGetValue(key, out setting) && (typed = setting as Setting<T>) != null)
			{
				typed.Value = value;
			}
			else if (setting != null)
			{
				setting.SetValueFromString(ToSettingString(value));
			}
			else
			{
				mSettings[key] = new Setting<T>(value, false, string.Empty, string.Empty);
			}
			if (mComms != null)
			{
				mComms.ChangeClientSetting(key, ToSettingString(value));
			}
			NotifyChanged(key);
		}

		public void SetSessionValue<T>(string key, T value)
		{
			mSessionValues[key] = value;
		}

		public bool TryGetSessionValue<T>(string key, out T value)
		{
			object boxed;
			if (mSessionValues.TryGetValue(key, out boxed) && boxed is T)
			{
				value = (T)boxed;
				return true;
			}
			value = default(T);
			return false;
		}

		/// <summary>
		/// The hulls used last, most recent first.
		/// </summary>
		public string[] GetRecentHulls()
		{
			string list = GetSettingOrElse(RECENT_HULLS_KEY, string.Empty);
			return string.IsNullOrEmpty(list) ? new string[0] : list.Split(',');
		}

		public void AddHull(string id)
		{
			List<string> hulls = new List<string>(GetRecentHulls());
			hulls.Remove(id);
			hulls.Insert(0, id);
			if (hulls.Count > RECENT_HULLS_MAX)
			{
				hulls.RemoveRange(RECENT_HULLS_MAX, hulls.Count - RECENT_HULLS_MAX);
			}
			SetSetting(RECENT_HULLS_KEY, string.Join(",", hulls.ToArray()));
			if (OnRecentHullAdded != null)
			{
				OnRecentHullAdded(id);
			}
		}

		public void RemoveHull(string id)
		{
			List<string> hulls = new List<string>(GetRecentHulls());
			if (hulls.Remove(id))
			{
				SetSetting(RECENT_HULLS_KEY, string.Join(",", hulls.ToArray()));
			}
		}

		public void ClearRecentHulls()
		{
			SetSetting(RECENT_HULLS_KEY, string.Empty);
		}

		public override void Dispose()
		{
			mComms = null;
			OnClientSettingsLoadedCallback = null;
			OnValueChanged = null;
			OnAudioSettingChanged = null;
			OnRecentHullAdded = null;
			base.Dispose();
		}

		private void NotifyChanged(string key)
		{
			if (OnValueChanged != null)
			{
				OnValueChanged(key);
			}
			if (OnAudioSettingChanged != null && Array.IndexOf(AUDIO_SETTINGS, key) >= 0)
			{
				OnAudioSettingChanged(key);
			}
		}

		/// <summary>
		/// The text form a value is saved in: bools as 1 or 0, numbers in the invariant culture.
		/// </summary>
		private static string ToSettingString(object value)
		{
			if (value is bool)
			{
				return (bool)value ? "1" : "0";
			}
			return Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
		}

		private static bool TryParse(string text, Type type, out object value)
		{
			value = null;
			text = text ?? string.Empty;
			if (type == typeof(string) || type == typeof(object))
			{
				value = text;
				return true;
			}
			if (type == typeof(bool))
			{
				int number;
				bool boolean;
				if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out number))
				{
					value = number != 0;
					return true;
				}
				if (bool.TryParse(text, out boolean))
				{
					value = boolean;
					return true;
				}
				return false;
			}
			if (type == typeof(int))
			{
				int number;
				if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out number))
				{
					value = number;
					return true;
				}
				return false;
			}
			if (type == typeof(float))
			{
				float number;
				if (float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
				{
					value = number;
					return true;
				}
				return false;
			}
			return false;
		}
	}
}
