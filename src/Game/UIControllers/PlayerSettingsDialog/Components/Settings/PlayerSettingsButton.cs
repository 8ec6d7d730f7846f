/*
 * A settings-dialog row that shows one player setting and writes it back when the player interacts
 * with it, with the inspector-assigned enum choosing the behaviour. On Start, SetUpSettings reads
 * the stored value from ClientSettingsManager or Config and pushes it into whichever widget the
 * row has: a switch, a label or a slider. OnClick reverses that flow, writing the widget's current
 * state under the same key or opening a popup for keybinds and languages. Each popup is loaded
 * through UIManager; its loaded callback keeps the component and subscribes to its close event,
 * and the close handler unsubscribes, clears the reference and refreshes the row. The
 * ClientSettingsDetails setter turns a row into a generic boolean setting row described by the
 * ClientSettingsManager entry.
 */
using Game.UIControllers.Common.MultiStateButton;
using Lib.Core;
using Lib.Core.Components;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine;
using Lib.Engine.Analytics;
using Lib.Engine.ClientSettings;
using Lib.Engine.GameData;
using Lib.Engine.UIManagement;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Game.UIControllers.PlayerSettingsDialog.Components.Settings
{
    /// <summary>
    /// One instance per settings row; which serialized widgets must be assigned depends on
    /// mSetting.
    /// </summary>
    public class PlayerSettingsButton : TaldevexBehaviour
    {
        /// <summary>
        /// Member names are concatenated into storage keys such as "interface.music" or
        /// "meta.showcombatpips", so renaming a member changes the key it reads and writes. None
        /// has no case in either switch and does nothing.
        /// </summary>
        public enum PLAYER_SETTINGS
        {
            None,
            music,
            sound,
            keybind,
            graphics,
            scroll,
            floatingchat,
            volume,
            ingamenotifications,
            clientsettings,
            language,
            chatlanguage,
            translatelanguage,
            highlightvalidfleets,
            showcombatpips,
            swaptargetcontrols,
            disablemodulequeuecta,
            powersavingkickinvalue,
        }

        public delegate void InGameNotificationChanged();

        /// <summary>
        /// Static, so listeners subscribe once for all rows; it is raised only when the
        /// ingamenotifications row is clicked.
        /// </summary>
        public static event InGameNotificationChanged OnInGameNotificationChanged;

        /// <summary>
        /// Chooses the branch in SetUpSettings and OnClick; the ClientSettingsDetails setter
        /// overwrites it with clientsettings.
        /// </summary>
        [SerializeField]
        private PLAYER_SETTINGS mSetting;
        /// <summary>
        /// Used by boolean settings; its Selected state is what gets stored on click.
        /// </summary>
        [SerializeField]
        private MultiStateButton mSettingSwitch;
        /// <summary>
        /// Shows text values: the graphics string, the localized keybind scheme, or language names.
        /// </summary>
        [SerializeField]
        private UILabel mSettingLabel;
        /// <summary>
        /// Holds float settings (volume and powersavingkickinvalue), read and written directly as
        /// the slider value.
        /// </summary>
        [SerializeField]
        private UISlider mSlider;
        /// <summary>
        /// Only used by generic client-settings rows, to show the processed description.
        /// </summary>
        [SerializeField]
        private UILabel mDisplayLabel;

        /// <summary>
        /// The four popup references are non-null only between a popup's loaded callback and its
        /// close handler.
        /// </summary>
        private ControlsSettings mControlsPopup;
        private SelectLanguagePopup mLanguagePopup;
        private SelectChatLanguagePopup mChatLanguagePopup;
        private SelectTranslateLanguagesPopup mTransLanguagePopup;
        /// <summary>
        /// Invoked only after the controls popup closes and the keybind setting is read
        /// successfully.
        /// </summary>
        public Action OnControlSchemeSelectionUpdated;

        private ClientSettingsManager.SettingsDialogDetails mClientSettingsDetails;
        /// <summary>
        /// Used for rows built from a ClientSettingsManager entry rather than from the enum.
        /// </summary>
        public ClientSettingsManager.SettingsDialogDetails ClientSettingsDetails
        {
            get { return mClientSettingsDetails; }
            // Assigning switches the row to clientsettings mode and refreshes it immediately;
            // SetUpSettings has no clientsettings case, so this setter is what fills such a row.
            set { mClientSettingsDetails = value; mSetting = PLAYER_SETTINGS.clientsettings; LoadGenericSettingsButton(); }
        }

        // Use this for initialization
        protected virtual void Start()
        {
            // Fills the widget once the object starts; the close handlers of the chat-language and
            // translate popups call the same method again later to refresh the label.
            SetUpSettings();
        }

        /// <summary>
        /// Unsubscribes from any popup still open so that its later close event does not call back
        /// into a destroyed row.
        /// </summary>
        protected override void OnTaldevexDestroy()
        {
            if (mControlsPopup != null)
            {
                mControlsPopup.OnDialogClosed -= OnControlsPopupClosed;
                mControlsPopup = null;
            }

            if (mLanguagePopup != null)
            {
                mLanguagePopup.OnDialogClosed -= OnLanguagePopupClosed;
                mLanguagePopup = null;
            }

            if (mChatLanguagePopup != null)
            {
                mChatLanguagePopup.OnDialogClosed -= OnChatLanguagePopupClosed;
                mChatLanguagePopup = null;
            }

            if (mTransLanguagePopup != null)
            {
                mTransLanguagePopup.OnDialogClosed -= OnTranslateLanguagesPopupClosed;
                mTransLanguagePopup = null;
            }

            // Base cleanup runs last, after this row's own subscriptions are released.
            base.OnTaldevexDestroy();
        }

        /// <summary>
        /// Each case reads only the widget it needs and skips the read when that widget is
        /// unassigned, except the translatelanguage case, which writes the label directly.
        /// </summary>
        private void SetUpSettings()
        {
            switch (mSetting)
            {
                case PLAYER_SETTINGS.music:
                case PLAYER_SETTINGS.sound:
                case PLAYER_SETTINGS.scroll:
                {
                    // Music, sound and scroll are stored inverted relative to the switch: Selected
                    // is true when the setting is off. OnClick writes the negation back, so the
                    // mapping holds both ways.
                    if (mSettingSwitch != null)
                    {
                        bool isOn;
                        Lib.Core.Utils.Singleton<ClientSettingsManager>.Inst.TryGetSetting<bool>("interface." + mSetting, out isOn);
                        mSettingSwitch.Selected = !isOn;
                    }
                    break;
                }
                // These keys use the "meta." prefix; Selected mirrors the stored value directly.
                case PLAYER_SETTINGS.highlightvalidfleets:
                case PLAYER_SETTINGS.showcombatpips:
                {
                    if (mSettingSwitch != null)
                    {
                        bool isOn;
                        Lib.Core.Utils.Singleton<ClientSettingsManager>.Inst.TryGetSetting("meta." + mSetting, out isOn);
                        mSettingSwitch.Selected = isOn;
                    }
                    break;
                }
                // Same lookup and mapping as the two cases above, under its own "meta." key.
                case PLAYER_SETTINGS.disablemodulequeuecta:
                {
                    if (mSettingSwitch != null)
                    {
                        bool isOn;
                        Lib.Core.Utils.Singleton<ClientSettingsManager>.Inst.TryGetSetting("meta." + mSetting, out isOn);
                        mSettingSwitch.Selected = isOn;
                    }
                    break;
                }
                // Interface flags stored the same way as the switch state, not inverted like music
                // and sound.
                case PLAYER_SETTINGS.floatingchat:
                case PLAYER_SETTINGS.ingamenotifications:
                case PLAYER_SETTINGS.swaptargetcontrols:
                {
                    if (mSettingSwitch != null)
                    {
                        bool isOn;
                        Lib.Core.Utils.Singleton<ClientSettingsManager>.Inst.TryGetSetting("interface." + mSetting, out isOn);
                        mSettingSwitch.Selected = isOn;
                    }
                    break;
                }
                // The stored string is shown as-is with no localization.
                case PLAYER_SETTINGS.graphics:
                {
                    if (mSettingLabel != null)
                    {
                        string customGraphics;
                        Lib.Core.Utils.Singleton<ClientSettingsManager>.Inst.TryGetSetting<string>("interface." + mSetting, out customGraphics);
                        mSettingLabel.text = customGraphics;
                    }
                    break;
                }
                // The stored scheme name is lowercased and wrapped in a localization tag, for
                // example "Default" becomes "[/s.common_combat_keybinds_categories_default]",
                // which Context.Root.Process turns into display text.
                case PLAYER_SETTINGS.keybind:
                {
                    if (mSettingLabel != null)
                    {
                        string keyBindScheme;
                        Lib.Core.Utils.Singleton<ClientSettingsManager>.Inst.TryGetSetting<string>("interface." + mSetting, out keyBindScheme);
                        mSettingLabel.text = Context.Root.Process(StringUtil.EmptyStringBuilder.Append("[/s.common_combat_keybinds_categories_").Append(keyBindScheme.ToLower()).Append("]").ToString());
                    }
                    break;
                }
                // The float is assigned straight to the slider value with no scaling.
                case PLAYER_SETTINGS.volume:
                {
                    if (mSlider != null)
                    {
                        float volume;
                        Lib.Core.Utils.Singleton<ClientSettingsManager>.Inst.TryGetSetting<float>("interface." + mSetting, out volume);
                        mSlider.value = volume;
                    }
                    break;
                }
                // Handled exactly like volume, only under its own key.
                case PLAYER_SETTINGS.powersavingkickinvalue:
                {
                    if(mSlider != null)
                    {
                        float volume;
                        Lib.Core.Utils.Singleton<ClientSettingsManager>.Inst.TryGetSetting("interface." + mSetting, out volume);
                        mSlider.value = volume;
                    }
                    break;
                }
                // The language's position in SelectableLanguageList picks its display name from
                // LanguageDisplay, so both arrays must keep the same order.
                case PLAYER_SETTINGS.language:
                {
                    if (mSettingLabel != null)
                    {
                        // Looks up the displayable default language, not a separate stored
                        // setting.
                        int selectedLanguageIndex = Array.IndexOf(Config.SelectableLanguageList, Lib.Core.Utils.Singleton<Config>.Inst.DEFAULT_LANGUAGE_DISPLAYABLE);
                        mSettingLabel.text = Config.LanguageDisplay[selectedLanguageIndex];
                    }
                    break;
                }
                case PLAYER_SETTINGS.chatlanguage:
                {
                    if (mSettingLabel != null)
                    {
                        int selectedLanguageIndex = Array.IndexOf(Config.SelectableLanguageList, Lib.Core.Utils.Singleton<Config>.Inst.ChatLanguage);
                        mSettingLabel.text = Config.LanguageDisplay[selectedLanguageIndex];
                    }
                    break;
                }
                // Shows a summary word instead of the language list: none when the count is 0, all
                // when it equals the total minus one, otherwise some.
                case PLAYER_SETTINGS.translatelanguage:
                {
                    int numTranslateLanguages = Singleton<Config>.Inst.NumberOfLanguagesToTranslate();
                    string translateSetting = string.Empty;
                    if (numTranslateLanguages == 0)
                    {
                        translateSetting = Context.Root.Process("[/s.settings_trans_lang_none]");
                    }
                    else if (numTranslateLanguages == Singleton<Config>.Inst.TotalNumberOfLanguagesToTranslate() - 1)
                    {
                        // For example, with a total of 5, a count of 4 shows "all" and a count of
                        // 2 shows "some".
                        translateSetting = Context.Root.Process("[/s.settings_trans_lang_all]");
                    }
                    else
                    {
                        translateSetting = Context.Root.Process("[/s.settings_trans_lang_some]");
                    }
                    mSettingLabel.text = translateSetting;
                    break;
                }
            }
        }

        /// <summary>
        /// Only boolean entries are handled; other value types leave the row unchanged.
        /// </summary>
        public void LoadGenericSettingsButton()
        {
            if (mClientSettingsDetails.ValueType == typeof(bool))
            {
                if (mSettingSwitch != null && mDisplayLabel != null)
                {
                    mDisplayLabel.text = Context.Root.Process(mClientSettingsDetails.Description);
                    // If the key has no stored value, the switch's current Selected state is kept
                    // as the fallback.
                    mSettingSwitch.Selected = Lib.Core.Utils.Singleton<ClientSettingsManager>.Inst.GetSettingOrElse<bool>(mClientSettingsDetails.Key, mSettingSwitch.Selected);
                }
            }
        }

        /// <summary>
        /// Writes the widget's current state under the same key SetUpSettings read it from; keybind
        /// and the language rows open popups instead of writing.
        /// </summary>
        public void OnClick()
        {
            switch (mSetting)
            {
                case PLAYER_SETTINGS.music:
                case PLAYER_SETTINGS.sound:
                case PLAYER_SETTINGS.scroll:
                {
                    if (mSettingSwitch != null)
                    {
                        // The negation keeps the inverted mapping used when the switch was filled.
                        Lib.Core.Utils.Singleton<ClientSettingsManager>.Inst.SetSetting("interface." + mSetting, !mSettingSwitch.Selected);
                    }
                    break;
                }
                case PLAYER_SETTINGS.floatingchat:
                case PLAYER_SETTINGS.ingamenotifications:
                case PLAYER_SETTINGS.swaptargetcontrols:
                {
                    if (mSettingSwitch != null)
                    {
                        // The value is stored before the follow-up notification, so listeners that
                        // read the setting see the new value.
                        Lib.Core.Utils.Singleton<ClientSettingsManager>.Inst.SetSetting("interface." + mSetting, mSettingSwitch.Selected);
                        
                        // Floating chat asks the chat controller to reapply its message setting;
                        // swaptargetcontrols only stores the value.
                        if(mSetting == PLAYER_SETTINGS.floatingchat)
                        {
                            Lib.Core.Utils.Singleton<global::Game.Entity.RootView>.Inst.ChatController.UpdateChatMessagesSetting();
                        }
                        else if(mSetting == PLAYER_SETTINGS.ingamenotifications)
                        {
                            // Checked first because invoking an event with no subscribers would
                            // throw.
                            if (OnInGameNotificationChanged != null)
                            {
                                OnInGameNotificationChanged();
                            }
                        }
                    }
                    break;
                }
                // "meta." keys are stored directly from the switch state.
                case PLAYER_SETTINGS.highlightvalidfleets:
                case PLAYER_SETTINGS.showcombatpips:
                {
                    if (mSettingSwitch != null)
                    {
                        Lib.Core.Utils.Singleton<ClientSettingsManager>.Inst.SetSetting("meta." + mSetting, mSettingSwitch.Selected);
                    }
                    break;
                }
                case PLAYER_SETTINGS.disablemodulequeuecta:
                    {
                        if (mSettingSwitch != null)
                        {
                            Lib.Core.Utils.Singleton<ClientSettingsManager>.Inst.SetSetting("meta." + mSetting, mSettingSwitch.Selected);
                        }
                        break;
                    }
                // Stores whatever text the label currently holds.
                case PLAYER_SETTINGS.graphics:
                {
                    if (mSettingLabel != null)
                    {
                        Lib.Core.Utils.Singleton<ClientSettingsManager>.Inst.SetSetting("interface." + mSetting, mSettingLabel.text);
                    }
                    break;
                }
                // The label is updated later, in OnControlsPopupClosed, not here.
                case PLAYER_SETTINGS.keybind:
                {
                    SpawnControlSettingsDialog();
                    break;
                }
                // The slider value is written as a float under the same key it was read from.
                case PLAYER_SETTINGS.volume:
                {
                    if (mSlider != null)
                    {
                        Lib.Core.Utils.Singleton<ClientSettingsManager>.Inst.SetSetting("interface." + mSetting, mSlider.value);
                    }
                    break;
                }
                case PLAYER_SETTINGS.powersavingkickinvalue:
                {
                    if(mSlider != null)
                    {
                        Lib.Core.Utils.Singleton<ClientSettingsManager>.Inst.SetSetting("interface." + mSetting, mSlider.value);
                    }
                    break;
                }
                // Generic rows store under the entry's own key rather than a prefixed enum name.
                case PLAYER_SETTINGS.clientsettings:
                {
                    if (mSettingSwitch != null)
                    {
                        Lib.Core.Utils.Singleton<ClientSettingsManager>.Inst.SetSetting(mClientSettingsDetails.Key, mSettingSwitch.Selected);

                        // Only this one key is also logged to analytics.
                        if (mClientSettingsDetails.Key == "base.enablecoinspendwarning")
                        {
                            // Records the new switch state and this object's hierarchy path, built
                            // by joining names with '/'.
                            Lib.Core.Utils.Singleton<AnalyticsService>.Inst.LogUI("enable_coin_spend_warning",
                                                                             new Dictionary<string, object> 
                                                                            {
                                                                                {"show_warning", mSettingSwitch.Selected},
                                                                               {"uielement", StringUtil.EmptyStringBuilder.AppendHierarchy(gameObject, '/').ToString()},
                                                                              });
                        }
                    }
                    break;
                }
                // These three rows act through popups; their close handlers decide whether the
                // label changes.
                case PLAYER_SETTINGS.language:
                {
                    SpawnLanguageSelectPopup();
                    break;
                }
                case PLAYER_SETTINGS.chatlanguage:
                {
                    SpawnChatLanguageSelectPopup();
                    break;
                }
                case PLAYER_SETTINGS.translatelanguage:
                {
                    SpawnTranslateLanguagesSelectPopup();
                    break;
                }
            }
        }

        /// <summary>
        /// Queues the prefab on the warning-dialog layer; the component is only picked up once the
        /// loaded callback runs.
        /// </summary>
        private void SpawnControlSettingsDialog()
        {
            Lib.Core.Utils.Singleton<UIManager>.Inst.QueueDialog("Control Settings Popup", "GameAssets/UI/Prefabs/Desktop/PlayerSettings/ControlSettingsPopup.prefab",
                                                    Call<GameObject>.Make(
                                                        new Lib.Core.Process.Delegate<GameObject>(OnControlSettingsPopupLoaded)),
                                                        global::Game.Entity.RootView.LAYER_WARNING_DIALOGS, 0);
        }

        private void OnControlSettingsPopupLoaded(object obj)
        {
            GameObject dialogObject = obj as GameObject;

            // A missing component leaves the reference null and nothing subscribed, so no close
            // handler will run.
            mControlsPopup = dialogObject.GetComponent<ControlsSettings>();
            if (mControlsPopup != null)
            {
                mControlsPopup.OnDialogClosed += OnControlsPopupClosed;
            }
        }

        private void OnControlsPopupClosed()
        {
            // This handler assumes the popup it subscribed to is still set. OnTaldevexDestroy
            // unsubscribes first, so it only runs while mControlsPopup is non-null.
            mControlsPopup.OnDialogClosed -= OnControlsPopupClosed;
            mControlsPopup = null;

            // Reading the setting again picks up whatever the popup stored; if the read fails the
            // label and listeners are left unchanged.
            string keyBindScheme;
            if (Lib.Core.Utils.Singleton<ClientSettingsManager>.Inst.TryGetSetting("interface.keybind", out keyBindScheme))
            {
                mSettingLabel.text = Context.Root.Process(StringUtil.EmptyStringBuilder.Append("[/s.common_combat_keybinds_categories_").Append(keyBindScheme.ToLower()).Append("]").ToString());
                if (OnControlSchemeSelectionUpdated != null)
                {
                    OnControlSchemeSelectionUpdated();
                }
            }
        }

        /// <summary>
        /// Queued the same way as the controls popup, with its own prefab.
        /// </summary>
        private void SpawnLanguageSelectPopup()
        {
            Lib.Core.Utils.Singleton<UIManager>.Inst.QueueDialog("Language Settings Popup", "GameAssets/UI/Prefabs/Desktop/PlayerSettings/SelectLanguagePopup.prefab",
                                                                Call<GameObject>.Make(
                                                                     new Lib.Core.Process.Delegate<GameObject>(OnSelectLanguagePopupLoaded)),
                                                                     global::Game.Entity.RootView.LAYER_WARNING_DIALOGS, 0);
        }

        private void OnSelectLanguagePopupLoaded(object obj)
        {
            GameObject dialogObject = obj as GameObject;

            mLanguagePopup = dialogObject.GetComponent<SelectLanguagePopup>();
            if (mLanguagePopup != null)
            {
                mLanguagePopup.OnDialogClosed += OnLanguagePopupClosed;
            }
        }

        /// <summary>
        /// Only releases the popup; this row's language label is not refreshed here.
        /// </summary>
        private void OnLanguagePopupClosed()
        {
            mLanguagePopup.OnDialogClosed -= OnLanguagePopupClosed;
            mLanguagePopup = null;
        }

        /// <summary>
        /// Queued on the warning-dialog layer like the other popups, with the chat-language prefab.
        /// </summary>
        private void SpawnChatLanguageSelectPopup()
        {
            Lib.Core.Utils.Singleton<UIManager>.Inst.QueueDialog("Chat Language Settings Popup", "GameAssets/UI/Prefabs/Desktop/PlayerSettings/SelectChatLanguagePopup.prefab",
                                                                Call<GameObject>.Make(
                                                                     new Lib.Core.Process.Delegate<GameObject>(OnSelectChatLanguagePopupLoaded)),
                                                                     global::Game.Entity.RootView.LAYER_WARNING_DIALOGS, 0);
        }

        private void OnSelectChatLanguagePopupLoaded(object obj)
        {
            GameObject dialogObject = obj as GameObject;

            mChatLanguagePopup = dialogObject.GetComponent<SelectChatLanguagePopup>();
            if (mChatLanguagePopup != null)
            {
                mChatLanguagePopup.OnDialogClosed += OnChatLanguagePopupClosed;
            }
        }

        /// <summary>
        /// Reads the popup's selection before clearing the reference, so the null assignment must
        /// stay at the end.
        /// </summary>
        private void OnChatLanguagePopupClosed()
        {
            mChatLanguagePopup.OnDialogClosed -= OnChatLanguagePopupClosed;

            // Comparing first means closing without a change neither contacts the server nor
            // redraws the label.
            if (Lib.Core.Utils.Singleton<Config>.Inst.ChatLanguage != mChatLanguagePopup.SelectedLanguage)
            {
                // Only update on change
                Lib.Core.Utils.Singleton<Config>.Inst.ChatLanguage = mChatLanguagePopup.SelectedLanguage;
                // The new chat language is sent to the server right after Config is updated, so
                // the server sees the stored value.
                Game.Inst.SendChatLanguageToBaseServer();
                // Reruns the chatlanguage case so the label shows the new name.
                SetUpSettings();
            }

            mChatLanguagePopup = null;
        }

        /// <summary>
        /// Uses the same dialog name as the language popup but loads the translation-languages
        /// prefab.
        /// </summary>
        private void SpawnTranslateLanguagesSelectPopup()
        {
            Lib.Core.Utils.Singleton<UIManager>.Inst.QueueDialog("Language Settings Popup", "GameAssets/UI/Prefabs/Desktop/PlayerSettings/SelectTranslationLanguagesPopup.prefab",
                                                                Call<GameObject>.Make(
                                                                     new Lib.Core.Process.Delegate<GameObject>(OnSelectTranslateLanguagesPopupLoaded)),
                                                                     global::Game.Entity.RootView.LAYER_WARNING_DIALOGS, 0);
        }

        /// <summary>
        /// Same pattern as the other loaded callbacks: keep the component and subscribe to its
        /// close event only when it exists.
        /// </summary>
        private void OnSelectTranslateLanguagesPopupLoaded(object obj)
        {
            GameObject dialogObject = obj as GameObject;

            mTransLanguagePopup = dialogObject.GetComponent<SelectTranslateLanguagesPopup>();
            if (mTransLanguagePopup != null)
            {
                mTransLanguagePopup.OnDialogClosed += OnTranslateLanguagesPopupClosed;
            }
        }

        /// <summary>
        /// Unlike the chat-language handler, this one does not compare values; it always refreshes.
        /// </summary>
        private void OnTranslateLanguagesPopupClosed()
        {
            mTransLanguagePopup.OnDialogClosed -= OnTranslateLanguagesPopupClosed;

            mTransLanguagePopup = null;

            // Recomputes the none, some or all summary from Config after the popup has changed it.
            SetUpSettings();
        }
    }
}
