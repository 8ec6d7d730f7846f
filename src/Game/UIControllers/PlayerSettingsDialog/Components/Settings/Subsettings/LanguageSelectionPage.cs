/*
 * Builds a LanguageSelectionRow for each selectable language plus an "unknown" entry, and handles
 * their clicks. Picking a new game language opens a confirmation popup. On "ok", the page shows
 * the dialog's loading panel, saves the language to the server and starts a 30-second timer in
 * Update that hides the panel when it runs out. Chat-language and translation clicks are written
 * straight to Config, and the chat mark moves from the previous row to the clicked one. Update
 * runs only while that timer is active, because Start disables the component and a confirmed save
 * enables it.
 */
using Game.Entity;
using Game.UIControllers.PlayerSettingsDialog.Components.Settings.Subsettings;
using Lib.Core;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.GameData;
using UnityEngine;

namespace Game.UIControllers.PlayerSettingsDialog.Components.Settings.Subsettings {
    /// <summary>
    /// The page where you can switch languages.
    /// </summary>
    public class LanguageSelectionPage : ControlPage
    {
        [SerializeField] private GameObject ControlPrefab;
        [SerializeField] private UIPanel mLoadingPanel;
        [SerializeField] protected UITable LayoutTable;
        [SerializeField] private GameObject TranslationAttribution;

        private static Logger log = Log.GetLoggerForClass(typeof (LanguageSelectionPage));
        
        /// <summary>
        /// The rows that currently hold the game-language and chat-language marks, recorded while
        /// the rows are built. A chat click uses mCurrentChatLanguageRow to clear the old row's
        /// mark.
        /// </summary>
        private global::Game.UIController.PlayerSettingsDialog.Components.Settings.Subsettings.LanguageSelectionRow mCurrentGameLanguageRow;
        private global::Game.UIController.PlayerSettingsDialog.Components.Settings.Subsettings.LanguageSelectionRow mCurrentChatLanguageRow;

        /// <summary>
        /// The value of Config.ChatLanguage read in Start. OnTabClosed compares the current value
        /// against it.
        /// </summary>
        private string mOriginalChatLanguage;
        private string mSelectedLanguage;
        /// <summary>
        /// Counts the seconds since the last confirmed save. OnLocaleConfirmed resets it to 0.
        /// </summary>
        private float mStartTime; //records how long the framework has been loading
        private bool mWaiting;
        /// <summary>
        /// The limit in seconds that Update checks mStartTime against.
        /// </summary>
        private readonly int TIMEOUT = 30; //30s

        protected override void OnTaldevexDestroy()
        {
            if (mWaiting)
            {
                mWaiting = false;
            }
            base.OnTaldevexDestroy();
        }

        protected virtual void Start()
        {
            // Read before any row exists, so it holds the chat language as it was before any click
            // on this page.
            mOriginalChatLanguage = Singleton<Config>.Inst.ChatLanguage;

            SetupLanguageRows();

            // When chat_translation is off, the attribution is hidden here, and each row hides its
            // own chat and translation groups in Awake.
            if (!Singleton<RootView>.Inst.BaseControl.GameFeatures.IsEnabled("chat_translation") && TranslationAttribution != null)
            {
                TranslationAttribution.SetActive(false);
            }

            // Keeps Update from running until OnLocaleConfirmed enables the component.
            this.enabled = false;
        }

        /// <summary>
        /// Clicks change Config only on this device, and the base server is told here. Example:
        /// switching from A to B and back to A sends nothing.
        /// </summary>
        public override void OnTabClosed()
        {
            if (mOriginalChatLanguage != Singleton<Config>.Inst.ChatLanguage)
            {
                Game.Inst.SendChatLanguageToBaseServer();
            }
        }

        /// <summary>
        /// Takes the loading panel from the dialog package tagged "PlayerSettings". If there is no
        /// such package, Init returns before base.Init runs. The panel starts hidden.
        /// </summary>
        public override void Init(GameObject stretchContainer)
        {
            var package = Singleton<Lib.Engine.UIManagement.UIManager>.Inst.GetDialogPackageWithTag("PlayerSettings");
            if (package == null)
            {
                return;
            }
            
            PlayerSettingsDialog f = package.Dialog as PlayerSettingsDialog;

            mLoadingPanel = f.GetLoadingPanel;
            
            base.Init(stretchContainer);

            NGUITools.SetActive(mLoadingPanel.gameObject, false);
        }

        /// <summary>
        /// A click on the row that already is the game language does nothing. Otherwise the
        /// identifier is kept in mSelectedLanguage, because the popup callback receives only the
        /// pressed button object.
        /// </summary>
        private void OnRadioButtonSelected(string identifier)
        {
            if (identifier != Singleton<Config>.Inst.DEFAULT_LANGUAGE_DISPLAYABLE)
            {
                mSelectedLanguage = identifier;
                GenericPopupDialogController.ButtonSetup[] setup = new GenericPopupDialogController.ButtonSetup[]
                {
                    new GenericPopupDialogController.ButtonSetup()
                    {
                        buttonType = GenericPopupDialogController.ButtonType.GenBlue,
                        id = "ok",
                        label = "[/s.ok:U]"
                    },
                    new GenericPopupDialogController.ButtonSetup()
                    {
                        buttonType = GenericPopupDialogController.ButtonType.Red, 
                        id="cancel", 
                        label = "[/s.contextbutton_cancel:U]",
                        isBackButtonDefault = true
                    }
                };
                Singleton<GameEventManager>.Inst.AddPopupDialog("LOCALE_CONFIRMATION", "[/s.settings_choose_language:U]",
                    "[/s.settings_langauge_confirmation]", setup, Call<GameObject>.Make(OnLocaleConfirmed));
            }
        }

        /// <summary>
        /// Only a response object named "ok", the id given to the confirm button above, starts the
        /// save. Any other name leaves everything as it is.
        /// </summary>
        private void OnLocaleConfirmed(GameObject obj)
        {
            if (obj.name == "ok")
            {
                string selectedLang = mSelectedLanguage;
                if (!string.IsNullOrEmpty(selectedLang))
                {
                    NGUITools.SetActive(mLoadingPanel.gameObject, true);
                    mWaiting = true;
                    this.enabled = true;
                    // Resets the timer so each confirmation gets the full 30 seconds.
                    mStartTime = 0;
                    Game.Inst.SaveLanguageToServer(selectedLang);
                }
            }
        }

        private void OnFrameworkTimeout()
        {
            NGUITools.SetActive(mLoadingPanel.gameObject, false);
        }

        /// <summary>
        /// Example: at 60 frames per second deltaTime is about 0.0167, so mStartTime passes 30
        /// after roughly 1800 frames. The panel is then hidden and the component is disabled again.
        /// </summary>
        private void Update()
        {
            if (mWaiting)
            {
                mStartTime += Time.deltaTime;
                if (mStartTime > TIMEOUT)
                {
                    mWaiting = false;
                    OnFrameworkTimeout();
                    this.enabled = false;
                }
            }
        }

        private void OnGameLanguageClicked(global::Game.UIController.PlayerSettingsDialog.Components.Settings.Subsettings.LanguageSelectionRow row)
        {
            log.Info("OnGameLanguageClicked: ", row.Language);
            OnRadioButtonSelected(row.Language);
        }

        private void OnChatLanguageClicked(global::Game.UIController.PlayerSettingsDialog.Components.Settings.Subsettings.LanguageSelectionRow row)
        {
            log.Info("OnChatLanguageClicked: ", row.Language);
            
            // A click on the row that already holds the chat mark is ignored, so clicking cannot
            // clear the mark and leave no row marked.
            if (row.IsCurrentChatLanguage)
            {
                return;
            }

            // After the check above, this always sets the mark to true. The new row is marked
            // before the old row's mark is cleared.
            row.IsCurrentChatLanguage = !row.IsCurrentChatLanguage;
            SetChatLanguage(row.Language);

            if (mCurrentChatLanguageRow != null)
            {
                mCurrentChatLanguageRow.IsCurrentChatLanguage = false;
            }

            mCurrentChatLanguageRow = row;
        }

        private void OnTranslateLanguageClicked(global::Game.UIController.PlayerSettingsDialog.Components.Settings.Subsettings.LanguageSelectionRow row)
        {
            log.Info("OnTranslateLanguageClicked: ", row.Language);

            // Flips the row's mark and stores the new value for that language in Config.
            row.TranslateThisLanguage = !row.TranslateThisLanguage;
            ToggleShouldTranslate(row.Language, row.TranslateThisLanguage);
        }

        private void SetChatLanguage(string lang)
        {
            Singleton<Config>.Inst.ChatLanguage = lang;
        }

        private void ToggleShouldTranslate(string lang, bool on)
        {
            Singleton<Config>.Inst.SetShouldTranslateLanguage(lang, on);
        }
        
        private void SetupLanguageRows()
        {

            // SelectableLanguageList and LanguageDisplay are read at the same index, so the
            // display name at i must belong to the language at i. The "unknown" row comes last
            // with a localized label, and UpdateNow lays out the table once after all rows exist.
            for (int i = 0; i < Config.SelectableLanguageList.Length; i++)
            {
                SetupIndividualLanguageRow(
                    Config.SelectableLanguageList[i],
                    Config.LanguageDisplay[i],
                    Singleton<Config>.Inst.ShouldTranslateLanguage(Config.SelectableLanguageList[i]));
            }
            SetupIndividualLanguageRow("unknown", Context.Root.Process("[/s.settings_other_language]"), Singleton<Config>.Inst.ShouldTranslateLanguage("unknown"));
            LayoutTable.UpdateNow();
        }

        /// <summary>
        /// Adds the row under LayoutTable. The translation flag is read from Config again here, not
        /// taken from shouldtranslate.
        /// </summary>
        private void SetupIndividualLanguageRow(string lang, string display, bool shouldtranslate)
        {
            //create row object and start populating it.
            GameObject go = NGUITools.AddChild(LayoutTable.gameObject, ControlPrefab);
            global::Game.UIController.PlayerSettingsDialog.Components.Settings.Subsettings.LanguageSelectionRow languageSelectionControl = go.GetComponent<global::Game.UIController.PlayerSettingsDialog.Components.Settings.Subsettings.LanguageSelectionRow>();

            languageSelectionControl.SetLanguage(lang, display);
            languageSelectionControl.IsCurrentGameLanguage = lang == Singleton<Config>.Inst.DEFAULT_LANGUAGE_DISPLAYABLE;
            // The chat setter also shows or hides the translation group and re-applies the row's
            // stored translation flag. The real flag is assigned on the next line.
            languageSelectionControl.IsCurrentChatLanguage = lang == Singleton<Config>.Inst.ChatLanguage;
            languageSelectionControl.TranslateThisLanguage = Singleton<Config>.Inst.ShouldTranslateLanguage(lang);

            languageSelectionControl.OnGameLanguageClickedCallback = Call<global::Game.UIController.PlayerSettingsDialog.Components.Settings.Subsettings.LanguageSelectionRow>.Make(OnGameLanguageClicked);
            languageSelectionControl.OnChatLanguageClickedCallback = Call<global::Game.UIController.PlayerSettingsDialog.Components.Settings.Subsettings.LanguageSelectionRow>.Make(OnChatLanguageClicked);
            languageSelectionControl.OnTranslateLanguageClickedCallback = Call<global::Game.UIController.PlayerSettingsDialog.Components.Settings.Subsettings.LanguageSelectionRow>.Make(OnTranslateLanguageClicked);

            // Records the marked rows so later clicks can find and update them.
            if (languageSelectionControl.IsCurrentGameLanguage)
            {
                mCurrentGameLanguageRow = languageSelectionControl;
            }

            if (languageSelectionControl.IsCurrentChatLanguage)
            {
                mCurrentChatLanguageRow = languageSelectionControl;
            }


            // Moves the new row's widgets to the next free depth of this page so they draw above
            // what is already there.
            NGUITools.AdjustDepth(go, NGUITools.CalculateNextDepth(base.gameObject));
        }
    }
}
