/*
 * Pairs a notification setting type with the switch button that toggles it. The enum member's own
 * name serves as the setting key.
 */
using Game.UIControllers.Common.MultiStateButton;
using Lib.Core.Components;
using Lib.Core.Utils;
using UnityEngine;

namespace Game.UIControllers.PlayerSettingsDialog.Components.Settings
{
	public class NotificationSettingsButton : TaldevexBehaviour
	{
		public string SettingKey
		{
			get
			{
				// Reading the key while the type is still None triggers an assert.
				DebugUtils.Assert(mSetting != NotificationSettingType.None, "NotificationSettingsButton: mSetting has not been set");
				return mSetting.ToString();
			}
		}

		public MultiStateButton Switch
		{
			get { return mSettingSwitch; }
		}

		[SerializeField]
		private NotificationSettingType mSetting;

		[SerializeField]
		private MultiStateButton mSettingSwitch;

		/// <summary>
		/// Member names are lowercase because ToString yields the key directly. For example, combat
		/// gives "combat".
		/// </summary>
		public enum NotificationSettingType
		{
			None,
			email,
			combat,
			building,
			resources,
			mobilenotif
		}
	}
}
