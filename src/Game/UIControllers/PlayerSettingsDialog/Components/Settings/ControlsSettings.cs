/*
 * Fills a radio list with one localized button per control scheme, leaving out Web_Mobile, and
 * preselects the current scheme. Each button's identifier is the scheme id as text. The dialog
 * closes once any button is clicked.
 */
using Game.UIControllers.Common;
using Lib.Engine.Event;
using UnityEngine;
using Lib.Engine.GameData;
using Lib.Engine.UIManagement;

namespace Game.UIControllers.PlayerSettingsDialog.Components.Settings
{
    public class ControlsSettings : DialogController
    {
        [SerializeField]
        private GameObject ControlPrefab;

        [SerializeField]
        private RadioButtonList mRadioButtonList;

		private void Start()
        {
            ControlScheme[] schemes = InputMap.ControlSchemes;
            GameInputMap.Scheme schemeEnum;
            string settingName;

            for (int i = 0; i < schemes.Length; i++)
            {
                ControlScheme controlScheme = schemes[i];

                settingName = GameInputMap.SchemeToSettingName((GameInputMap.Scheme)controlScheme.schemeId);
                // The id is converted to a setting name and then back to an enum, and that enum is
                // what gets compared against Web_Mobile.
                schemeEnum = GameInputMap.SettingStringToScheme(settingName);

                if (schemeEnum != GameInputMap.Scheme.Web_Mobile)
                {
                    // The localization key is built from the lowercased setting name, so every
                    // shown scheme needs a matching common_combat_keybinds_categories_ entry.
                    string localizedSchemeName = Context.Root.Process("[/s.common_combat_keybinds_categories_" + settingName.ToLower() + "]");
                    mRadioButtonList.AddButton(localizedSchemeName, controlScheme.schemeId.ToString());
                }
            }

            ControlScheme currentScheme = InputMap.GetCurrentScheme();
            mRadioButtonList.SelectButtonByIdentifier(currentScheme.schemeId.ToString());

            // The click handler is attached only after the initial selection. Removing it first
            // prevents a duplicate subscription.
            mRadioButtonList.OnRadioButtonClicked -= OnRadioButtonClicked;
            mRadioButtonList.OnRadioButtonClicked += OnRadioButtonClicked;
        }

        private void OnRadioButtonClicked(RadioButton obj)
        {
            Close();
        }
    }
}
