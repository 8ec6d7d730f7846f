/*
 * Backs the offline-notification settings tab. Init copies the stored email and per-key
 * notification flags from RootView's FrameworkPlayerSettings into an email input and an array of
 * switch buttons, and OnTabClosed writes any edits back through SaveSettings. The input's onChange
 * calls OnEmailChanged, which uses a shared regex to toggle a valid/invalid indicator pair. When
 * no settings object exists, the input collider and switches are disabled instead. SaveSettings
 * writes only values that differ from the stored ones and forwards a changed email and the
 * mobile-notification flag to platform comms.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Game.Entity;
using Game.Utils;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Core.Utils;
using UnityEngine;

namespace Game.UIControllers.PlayerSettingsDialog.Components.Settings.Subsettings
{
    public class OfflineNotifControlPage : ControlPage
    {
        [SerializeField]
        private UIInput mEmailLabel;
        [SerializeField]
        private GameObject mValidEmailObject;
        [SerializeField]
        private GameObject mInvalidEmailObject;
        [SerializeField]
        private NotificationSettingsButton[] mSettings;

        /// <summary>
        /// Kept so Init can remove the previous handler before adding a new one, and so
        /// OnTaldevexDestroy can detach it; without it, repeated Init calls would stack duplicate
        /// OnEmailChanged handlers.
        /// </summary>
        private EventDelegate mOnEmailChangedDelegate;

        /// <summary>
        /// Built once per instance and reused for every change to the input.
        /// </summary>
        private readonly Regex mEmailValidation = StringUtil.CreateEmailValidationRegex();

        private static Logger log = Log.GetLoggerForClass(typeof(OfflineNotifControlPage));

        public override void OnTabClosed()
        {
            // Saving on close rather than per toggle writes every edit made while the tab was open
            // in at most one SaveFrameworkPlayerSettings call.
            SaveSettings();
        }

        public override void Init(GameObject stretchContainer)
        {
            base.Init(stretchContainer);

            // Init may run more than once; detaching the old delegate first leaves exactly one
            // OnEmailChanged handler on the input.
            if (mOnEmailChangedDelegate != null)
            {
                mEmailLabel.onChange.Remove(mOnEmailChangedDelegate);
                mOnEmailChangedDelegate = null;
            }

            // The delegate binds by the method name string, so renaming OnEmailChanged breaks this
            // wiring.
            mOnEmailChangedDelegate = new EventDelegate(this, "OnEmailChanged");

            mEmailLabel.onChange.Add(mOnEmailChangedDelegate);

            var framework = Singleton<RootView>.Inst.FrameworkPlayerSettings;
            var settingsCount = mSettings.Length;
            // With no stored settings there is nothing to show, so the input and every switch are
            // made non-interactive; SaveSettings also returns early in this case.
            if (framework == null)
            {
                if (mEmailLabel != null)
                    mEmailLabel.GetComponent<Collider>().enabled = false;

                for (var i = 0; i < settingsCount; i++)
                {
                    if (mSettings[i].Switch != null)
                        mSettings[i].Switch.ButtonEnabled = false;
                }

            }
            else
            {
                if (mEmailLabel != null)
                    mEmailLabel.value = framework.Email;

                for (int i = 0; i < settingsCount; i++)
                {
                    var setting = mSettings[i];
                    if (setting.Switch != null)
                    {
                        log.Info("Setting offline notification [", setting.SettingKey, "]: ",framework.NotificationSettings[setting.SettingKey]);
                        // Each switch shows the stored flag for its SettingKey string.
                        setting.Switch.Selected = framework.NotificationSettings[setting.SettingKey];
                    }
                    else
                    {
                        log.Error("Setting switch [", i, "] is null");
                    }
                }
            }
           
            // Called directly so the indicators match the loaded email before the user types
            // anything.
            OnEmailChanged();
        }

        protected override void OnTaldevexDestroy()
        {
            base.OnTaldevexDestroy();
            // Each reference is checked because teardown can run after the input or its onChange
            // list is gone.
            if (mOnEmailChangedDelegate != null && mEmailLabel != null && mEmailLabel.onChange != null)
            {
                mEmailLabel.onChange.Remove(mOnEmailChangedDelegate);
                mOnEmailChangedDelegate = null;
            }
        }

        private bool IsValidEmail()
        {
            var email = mEmailLabel.value.Trim();
            // Blank input counts as valid; for example "  " trims to "" and returns true without
            // running the regex.
            return string.IsNullOrEmpty(email) || mEmailValidation.IsMatch(email);
        }

        public void OnEmailChanged()
        {
            bool isValid = IsValidEmail();
            
            if (mValidEmailObject != null)
                mValidEmailObject.SetActive(isValid);
            
            if (mInvalidEmailObject != null)
                mInvalidEmailObject.SetActive(!isValid);
        }

        private void SaveSettings()
        {
            var framework = Singleton<RootView>.Inst.FrameworkPlayerSettings;
            // The assert reports a missing settings object, and the check below still returns
            // early so nothing is written.
            DebugUtils.Assert(framework != null, "Player settings are null");

            if (framework == null || mSettings == null)
                return;

            var needToSave = false;
            var label = mEmailLabel != null ? mEmailLabel.value.Trim() : string.Empty;
            // Email is saved only when the trimmed text differs from the stored value and passes
            // IsValidEmail. Because blank counts as valid, clearing the field overwrites a stored
            // address with an empty string. An invalid address is left unsaved, with no message
            // here.
            if (label != null && label != framework.Email && IsValidEmail())
            {
                needToSave = true;
                framework.Email = label;
                Game.Inst.PlatformComms.SetAppboyEmail(label);
            }

            for (var i = 0; i < mSettings.Length; i++)
            {
                var setting = mSettings[i];
                // Only a switch whose state differs from the stored flag marks the settings as
                // needing a save.
                if (setting.Switch != null && setting.Switch.Selected != framework.NotificationSettings[setting.SettingKey])
                {
                    needToSave = true;
                    framework.NotificationSettings[setting.SettingKey] = setting.Switch.Selected;
                    // The mobilenotif key also pushes the new subscription state to platform
                    // comms, in addition to updating the stored flag.
                    if (setting.SettingKey == NotificationSettingsButton.NotificationSettingType.mobilenotif.ToString())
                    {
                        Game.Inst.PlatformComms.SetAppboySubscribeToNotifs(setting.Switch.Selected);
                    }
                }
            }

            // Opening and closing the tab without edits leaves needToSave false, so no save runs.
            if (needToSave)
                Singleton<RootView>.Inst.SaveFrameworkPlayerSettings();
        }
    }
}
