/*
 * Builds a radio-button list of selectable languages and closes itself as soon as a non-empty item
 * is picked. Start fills the list from Config's parallel display and identifier arrays and selects
 * a preset, or the configured default if no preset was given. Callers read the choice through
 * GetSelectedItem or GetSelectedLanguage. Update counts elapsed time while mWaiting is set; after
 * the timeout it hides the loading panel and restores the default selection.
 */
using Lib.Core.Components;
using Lib.Core.Utils;
using Lib.Engine.Components;
using Lib.Engine.GameData;
using Lib.Engine.UIManagement;
using UnityEngine;
using System;
using Game.UIControllers.AllianceDialog.Components.Join;
using Game.UIControllers.Common;

namespace Game.UIControllers.AllianceDialog.Components
{
    public class AllianceLanguagePopup : DialogController
    {
        [SerializeField]
        private GameObject ControlPrefab;

        [SerializeField]
        private RadioButtonList mRadioButtonList;

        [SerializeField]
        private UIPanel mLoadingPanel;
        
        private float mStartTime;

        private bool mWaiting;

        /// <summary>
        /// Timeout in seconds, compared with the time accumulated from Time.deltaTime in Update.
        /// </summary>
        private readonly int TIMEOUT = 30;

        /// <summary>
        /// An empty value means no preset, and InitControls then uses the configured default
        /// language.
        /// </summary>
        private string mSelectPreset = string.Empty;

        protected override void Awake()
        {
            // Picking any button goes straight to the close check in OnLocaleConfirmed.
            mRadioButtonList.OnItemSelected += OnRadioButtonSelected;
            
            NGUITools.SetActive(mLoadingPanel.gameObject, false);
            IsDismissable = true;

            base.Awake();
        }

        protected override void OnTaldevexDestroy()
        {
            if (mRadioButtonList != null)
            {
                mRadioButtonList.OnItemSelected -= OnRadioButtonSelected;
            }

            if (mWaiting)
            {
                mWaiting = false;
            }
            base.OnTaldevexDestroy();
        }
        
        protected virtual void Start()
        {
            InitControls();
            // Update stays off after setup; it has work to do only while mWaiting is set.
            enabled = false;
        }

        public string GetSelectedItem()
        {
            return mRadioButtonList.SelectedItem;
        }
        
        public string GetSelectedLanguage()
        {
            // Relies on the two Config arrays being parallel by index. An identifier not in
            // SelectableLanguageList gives index -1, and the array lookup then throws.
            int index = Array.IndexOf(Config.SelectableLanguageList, mRadioButtonList.SelectedItem);
            return Config.LanguageDisplay[index];
        }

        public void AddUnsetButton()
        {
            //Add Unset button
            mRadioButtonList.AddButton(AllianceSearchRequestManager.ALLIANCE_LANGUAGE_NOT_SET_STRING, AllianceSearchRequestManager.ALLIANCE_LANGUAGE_NOT_SET);
        }

        private void InitControls()
        {
            for (int i = 0; i < Config.SelectableLanguageList.Length; i++)
            {
                //Add Languages
                mRadioButtonList.AddButton(Config.LanguageDisplay[i], Config.SelectableLanguageList[i]);
            }
            
            // A preset given through SetSelectButtonByIdentifier takes priority over the default
            // language.
            mSelectPreset = mSelectPreset != string.Empty ? mSelectPreset : Singleton<Config>.Inst.DEFAULT_LANGUAGE_DISPLAYABLE.ToString();
            mRadioButtonList.SelectButtonByIdentifier(mSelectPreset);
        }

        /// <summary>
        /// Has to be called before Start runs InitControls; a later call only stores the id and
        /// changes no selection.
        /// </summary>
        public void SetSelectButtonByIdentifier(string id)
        {
            mSelectPreset = id;
        }

        private void OnRadioButtonSelected(string identifier)
        {
            OnLocaleConfirmed();
        }
        
        private void OnLocaleConfirmed()
        {
            string locale = GetSelectedItem();
            // An empty or null selection keeps the popup open.
            if (!string.IsNullOrEmpty(locale))
            {
                Close();
            }
        }

        private void OnFrameworkTimeout()
        {
            NGUITools.SetActive(mLoadingPanel.gameObject, false);
            mRadioButtonList.SelectButtonByIdentifier(Singleton<Config>.Inst.DEFAULT_LANGUAGE_DISPLAYABLE);
        }

        private void Update()
        {
            if (mWaiting)
            {
                // mStartTime holds the elapsed waiting time in seconds, not a start timestamp. For
                // example, at 60 frames per second the timeout fires after about 1800 frames.
                mStartTime += Time.deltaTime;
                if (mStartTime > TIMEOUT)
                {
                    mWaiting = false;
                    OnFrameworkTimeout();
                    enabled = false;
                }
            }
        }
    }
}
