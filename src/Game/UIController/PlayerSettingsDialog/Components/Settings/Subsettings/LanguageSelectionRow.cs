/*
 * Represents one language in the settings list as a row with a label and three marks: current game
 * language, current chat language, and whether chat in this language is translated. Each property
 * setter stores its flag and shows or hides the matching mark. The click handlers only pass the
 * row to callbacks that the owning page assigns. When the chat_translation feature is off, Awake
 * hides the chat and translation groups, and from then on the chat-language setter leaves the
 * translation group alone.
 */
using Game.Entity;
using Lib.Core.Components;
using Lib.Core.Process;
using Lib.Core.Utils;
using UnityEngine;

namespace Game.UIController.PlayerSettingsDialog.Components.Settings.Subsettings
{
    public class LanguageSelectionRow : TaldevexBehaviour
    {
        [SerializeField] private GameObject m_GameLanguageToggle;
        [SerializeField] private GameObject m_ChatLanguageToggle;

        [SerializeField] private GameObject m_ChatLanguageGroup;

        [SerializeField] private GameObject m_TranslateLanguageToggle;
        [SerializeField] private GameObject m_TranslateLanguageGroup;

        [SerializeField] private UILabel m_Label;

        /// <summary>
        /// Set only in Awake from the feature check. While true, the chat-language setter leaves
        /// the translation group hidden.
        /// </summary>
        private bool mTranslationDisabled;

        private string mLanguage;
        private bool mIsCurrentGameLanguage;
        private bool mIsCurrentChatLanguage;
        private bool mTranslateThisLanguage;

        public Call<LanguageSelectionRow> OnGameLanguageClickedCallback;
        public Call<LanguageSelectionRow> OnChatLanguageClickedCallback;
        public Call<LanguageSelectionRow> OnTranslateLanguageClickedCallback;

        void Awake()
        {
            if (!Singleton<RootView>.Inst.BaseControl.GameFeatures.IsEnabled("chat_translation"))
            {
                mTranslationDisabled = true;

                if (m_ChatLanguageGroup != null)
                {
                    m_ChatLanguageGroup.SetActive(false);
                }
                
                if (m_TranslateLanguageGroup != null)
                {
                    m_TranslateLanguageGroup.SetActive(false);
                }
            }
        }

        public string Language
        {
            get { return mLanguage; }
        }

        /// <summary>
        /// lang is the identifier the page compares with Config values and reads back through
        /// Language. display only sets the label text.
        /// </summary>
        public void SetLanguage(string lang, string display)
        {
            mLanguage = lang;
            m_Label.text = display;
        }

        public bool IsCurrentGameLanguage
        {
            get
            {
                return mIsCurrentGameLanguage;
            }
            set
            {
                mIsCurrentGameLanguage = value;
                m_GameLanguageToggle.SetActive(value);
            }
        }

        public bool IsCurrentChatLanguage
        {
            get
            {
                return mIsCurrentChatLanguage;
            }
            // When translation is enabled, the translation group is hidden on the row that is the
            // current chat language and shown on every other row.
            set
            {
                mIsCurrentChatLanguage = value;
                m_ChatLanguageToggle.SetActive(value);

                if (!mTranslationDisabled)
                {
                    if (m_TranslateLanguageGroup != null)
                    {
                        m_TranslateLanguageGroup.SetActive(!value);
                        // Assigning the property to itself runs its setter again, so the
                        // translation mark is shown or hidden from the stored flag whenever the
                        // group becomes visible.
                        TranslateThisLanguage = TranslateThisLanguage;
                    }
                    
                }
            }
        }

        public bool TranslateThisLanguage
        {
            get
            {
                return mTranslateThisLanguage;
            }
            set
            {
                mTranslateThisLanguage = value;
                m_TranslateLanguageToggle.SetActive(value);
            }
        }

        /// <summary>
        /// None of the click handlers changes the row's state, and a click is ignored when no
        /// callback is assigned. The page's callback decides what the click means.
        /// </summary>
        public void OnCurrentGameLanguageClicked()
        {
            if (OnGameLanguageClickedCallback != null)
            {
                OnGameLanguageClickedCallback.Process(this);
            }
        }

        public void OnCurrentChatLanguageClicked()
        {
            if (OnChatLanguageClickedCallback != null)
            {
                OnChatLanguageClickedCallback.Process(this);
            }
        }

        public void OnTranslateThisLanguageClicked()
        {
            if (OnTranslateLanguageClickedCallback != null)
            {
                OnTranslateLanguageClickedCallback.Process(this);
            }
        }
    }
}
