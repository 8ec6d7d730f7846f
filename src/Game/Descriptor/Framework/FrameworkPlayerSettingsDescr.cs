using System;
using Lib.Core;
using Lib.Core.Utils;
using System.Collections.Generic;
using Lib.Core.Logging;

namespace Game.Descriptor.Framework {

	/// <summary>
	/// Parses and manages the player's account settings from JSON structure.
	/// Call ToJSONString when you need to save the settings back to backend.
	/// </summary>
	public sealed class FrameworkPlayerSettingsDescr : SyviTia {

		/// <summary>
		/// Holds the whole parsed document, so keys this class does not model survive a round trip
		/// through ToJSONString.
		/// </summary>
		private Dictionary<string, object> mJsonData;
		private FrameworkPlayerNotifySettingsDescr mNotificationSettings;

		private static readonly Logger log = Log.GetLoggerForClass(typeof(FrameworkPlayerSettingsDescr));

		/// <summary>
		/// Player's email address.
		/// </summary>
		public string Email {
			get {
				object val;
				// A missing key and an explicit JSON null both yield null; any other value is
				// turned into text with ToString.
				if (mJsonData.TryGetValue("email", out val) && val != null) {
					return val.ToString();
				}
				return null;
			}
			set {
				mJsonData["email"] = value;
			}
		}

		public FrameworkPlayerNotifySettingsDescr NotificationSettings {
			get {
				return mNotificationSettings;
			}
		}

		private FrameworkPlayerSettingsDescr(Dictionary<string, object> data)
		{
			DebugUtils.Assert (data != null, "FrameworkPlayerSettingsDescr data is null");
			mJsonData = data;
			// A missing or non-object "settings" entry passes null here, which trips the assert in
			// the notification settings constructor.
			object settings;
			data.TryGetValue("settings", out settings);
			mNotificationSettings = new FrameworkPlayerNotifySettingsDescr(settings as Dictionary<string, object>);
		}

		/// <summary>
		/// Returns null and reports remotely when the text is not a JSON object, including when it
		/// is an array or a bare value.
		/// </summary>
		public static FrameworkPlayerSettingsDescr CreateFromJSON(string jsonData)
		{
			Dictionary<string, object> data = MiniJSON.Json.Deserialize(jsonData) as Dictionary<string, object>;
			if (data != null) {
				return new FrameworkPlayerSettingsDescr(data);
			}
			log.Remote("ERROR.FrameworkPlayerSettingsDescr.CreateFromJSON", "Failed to deserialise json data: ", jsonData);
			return null;
		}

		/// <summary>
		/// Serialize to JSON for sending over backend.
		/// </summary>
		public string ToJSONString()
		{
			return MiniJSON.Json.Serialize(mJsonData);
		}
	}



	/// <summary>
	/// Parses and manages the player's notification settings
	/// </summary>
	public sealed class FrameworkPlayerNotifySettingsDescr : SyviTia {

		public const string KEY_MOBILE_NOTIF = "mobilenotif";
		public const string KEY_COMBAT = "combat";
		public const string KEY_BUILDING = "building";
		public const string KEY_RESOURCES = "resources";

		private Dictionary<string, object> mJsonData;

		private static readonly Logger log = Log.GetLoggerForClass(typeof(FrameworkPlayerNotifySettingsDescr));

		/// <summary>
		/// Keeps a reference to the "settings" sub-dictionary rather than a copy, so setters here
		/// show up in the parent's ToJSONString.
		/// </summary>
		public FrameworkPlayerNotifySettingsDescr(Dictionary<string, object> data)
		{
			DebugUtils.Assert (data != null, "FrameworkPlayerNotifySettingsDescr data is null");
			mJsonData = data;
		}

		public bool Combat {
			get {
				return GetBoolSetting(KEY_COMBAT);
			}
			set {
				// Writes a real bool even when the value was read as a string or number, so saving
				// normalises the stored type.
				mJsonData[KEY_COMBAT] = value;
			}
		}

		public bool Building {
			get {
				return GetBoolSetting(KEY_BUILDING);
			}
			set {
				mJsonData[KEY_BUILDING] = value;
			}
		}

		public bool Resources {
			get {
				return GetBoolSetting(KEY_RESOURCES);
			}
			set {
				mJsonData[KEY_RESOURCES] = value;
			}
		}

		public bool MobileNotif {
			get {
				return GetBoolSetting(KEY_MOBILE_NOTIF);
			}
			set {
				mJsonData[KEY_MOBILE_NOTIF] = value;
			}
		}

		/// <summary>
		/// Arbitrary setting by key.
		/// </summary>
		public bool this[string key] {
			get {
				return GetBoolSetting(key);
			}
			set {
				mJsonData[key] = value;
			}
		}

		/// <summary>
		/// Get the value from the dictionary of mJsonData with the given key as name.
		/// This method covers the potential unknowns that might be returned by dictionary lookup.
		/// Will return the defaultVal if there was an error or the indicated setting was not found.
		/// </summary>
		/// <param name="name">The name of the JSON setting to get.</param>
		/// <param name="defaultVal">Optional. The default value to return if the setting cannot be found or parsed. Default is TRUE.</param>
		private bool GetBoolSetting(string name, bool defaultVal = true)
		{
			object val;
			if (mJsonData.TryGetValue(name, out val)) {
				if (val is bool) {
					return (bool) val;
				} else if (val is string) {
					// Only "true" in any letter case counts as true; "1" or "yes" read as false.
					return ((string)val).Equals("true", StringComparison.OrdinalIgnoreCase);
				} else if (val is int) {
					return ((int)val) == 1;
				} else if (val is long) {
					return ((long)val) == 1;
				} else if (val is double) {
					// Numbers are truncated before comparing, so 1.9 reads as true and 0.99 as
					// false.
					return ((int)((double)val)) == 1;
				} else if (val is float) {
					return ((int)((float)val)) == 1;
				}
				// A key that exists with an unhandled type, or with JSON null, is logged and then
				// falls through to the default.
				log.Error("Unknown value type for setting '", name, "'. Type received: ", (val == null ? "null" : val.GetType().FullName));
			}
			return defaultVal;
		}
	}
}
