/*
 * Handles a click in the control-scheme radio list. It moves the selection highlight, applies the
 * chosen scheme to InputMap and stores its setting name under "interface.keybind".
 */
using System;
using Game.UIControllers.Common;
using Lib.Core.Utils;
using Lib.Engine.ClientSettings;
using Lib.Engine.Event;

namespace Game.UIControllers.PlayerSettingsDialog.Components.Settings
{
	public class ControlsRadioListButtons : RadioButtonList
    {
        public override void OnButtonClicked(int id)
        {
			// The old highlight is cleared only when mSelected is a valid index with a button.
			if (mSelected != -1 && mButtons.Count > mSelected && mButtons[mSelected] != null)
			{
				mButtons[mSelected].Button.Selected = false;
			}

			if (mButtons.Count > id && mButtons[id] != null)
			{
				mSelected = id;
				mButtons[id].Button.Selected = true;

				// Identifier holds the scheme id as text, as added by ControlsSettings, so it
				// converts back to the integer id.
				int schemeId = Convert.ToInt32(mButtons[id].Identifier);
				InputMap.SetSchemeFromId(schemeId);

				string schemeSetting = GameInputMap.SchemeToSettingName((GameInputMap.Scheme)schemeId);
				Singleton<ClientSettingsManager>.Inst.SetSetting<string>("interface.keybind", schemeSetting);

				TriggerOnRadioButtonClicked(mButtons[id]);
			}
		}
    }
}
