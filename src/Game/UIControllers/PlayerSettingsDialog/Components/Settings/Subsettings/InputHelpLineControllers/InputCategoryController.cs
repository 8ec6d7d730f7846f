/*
 * Fills a category header row with its label text and a checkbox bound to the boolean client
 * setting named by the category. The checkbox is shown only when that name is non-empty. Init
 * loads the checkbox from the stored value, with an unset value read as false, and OnToggleSetting
 * writes the checkbox state back. DynamicControlPageWithInputHelp watches the same setting name to
 * choose between a category's normal and alternate lines.
 */
using Game.Entity;
using Game.UIControllers.Common.MultiStateButton;
using Lib.Core.Components;
using Lib.Core.Utils;
using Lib.Engine.ClientSettings;
using Lib.Engine.GameData;
using System;
using UnityEngine;

namespace Game.UIControllers.PlayerSettingsDialog.Components.Settings.Subsettings.InputHelpLineControllers
{
    public class InputCategoryController : TaldevexBehaviour
    {
        [SerializeField] private UILabel m_CategoryLabel;
        [SerializeField] private GameObject m_CheckboxRoot;
        [SerializeField] private MultiStateButton m_Checkbox;

        private string mBoolSettingName;
        
        public void Init(InputCategoryData categoryData, string alternateClientSetting)
        {
            if (m_CategoryLabel != null)
            {
                m_CategoryLabel.text = Context.Root.Process(categoryData.CategoryName);
            }

            // Kept for OnToggleSetting. When it is null or empty the row has no setting and
            // toggles are ignored.
            mBoolSettingName = alternateClientSetting;

            if (m_CheckboxRoot != null)
            {
                bool showCheckBox = !string.IsNullOrEmpty(mBoolSettingName);
                m_CheckboxRoot.SetActive(showCheckBox);
            }

            if (m_Checkbox != null && !String.IsNullOrEmpty(mBoolSettingName))
            {
                m_Checkbox.Selected =  Singleton<ClientSettingsManager>.Inst.GetSettingOrElse(mBoolSettingName, false);  
            }
        }

        /// <summary>
        /// Copies the checkbox's Selected state into the named setting.
        /// </summary>
        public void OnToggleSetting()
        {
            if (!String.IsNullOrEmpty(mBoolSettingName))
            {
                // An unset setting reads as false, matching Init, so it is written whenever
                // the checkbox state differs from the stored value.
                if ( Singleton<ClientSettingsManager>.Inst.GetSettingOrElse(mBoolSettingName, false) != m_Checkbox.Selected) //setting has changed
                {
                    Singleton<ClientSettingsManager>.Inst.SetSetting(mBoolSettingName, m_Checkbox.Selected);
                }
            }
        }
    }
}
