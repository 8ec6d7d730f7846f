namespace Game.UIControllers.CharacterBioPopup
{
    using UnityEngine;
    using System;
    using Lib.Engine.UIManagement;
    using Lib.Core.Utils;
    using Lib.Engine.Audio;
    using Lib.Engine.Components;
    using Lib.Engine.GameData;

    /// <summary>
    /// UI Dialog controller with functionality for showing dialog for character bio
    /// </summary>
    public class CharacterBioPopupDialog : DialogController
    {
        /// <summary>
        /// Represents configuration info required for each character
        /// </summary>
        [System.Serializable]
        public struct CharacterInfo
        {
            public string CharacterId;
            public string Title;
            public string CharacterText;
            public string CharacterImagePath;
            public string CharacterImageFile;
            public string CharacterAudio;
            public string CharacterLogo;
            public Color CharacterLogoTint;
        }

        [SerializeField] private CharacterInfo[] m_CharacterInfo;
        [SerializeField] private UILabel m_DialogTitleLabel;
        [SerializeField] private ContextLabelComponent m_CharacterTextLabel;
        [SerializeField] private UISprite m_CharacterLogoSprite;
        [SerializeField] private UITextureComponent m_CharacterTexture;

        /// <summary>
        /// CharacterInfo for the currently selected character
        /// </summary>
        private CharacterInfo mSelectedCharacter;

        /// <summary>
        /// SoundObject storing the current sound playing for the character voice
        /// </summary>
        private SoundObject mCharacterAudioSound;

        /// <summary>
        /// Method invoked when the dialog's game object is destroyed
        /// </summary>
        protected override void OnTaldevexDestroy()
        {
            // The current voice is faded on every destroy, even when this character had no audio
            // configured.
            base.OnTaldevexDestroy();

            // Fade out the current voice overs that was playing in case the
            // character's voice line was not complete before the dialog closed
            Singleton<CharacterVoiceManager>.Inst.FadeOutCurrentVoice();
        }

        /// <summary>
        /// Initializes the dialog with a specific character id
        /// </summary>
        /// <param name="characterId"></param>
        public void Init(string characterId)
        {
            // Find the characterinfo for the characterid
            int numInfo = m_CharacterInfo.Length;
            for (int i = 0; i < numInfo; i++)
            {
                // The first matching id wins, and later duplicates in the array are never used. An
                // id that matches nothing closes the dialog.
                if (m_CharacterInfo[i].CharacterId == characterId)
                {
                    LoadCharacter(m_CharacterInfo[i]);
                    return;
                }
            }

            // If we fell through we haven't found it, then close the dialog
            this.BackButtonClose();
        }

        /// <summary>
        /// Loads a character based on a CharacterInfo record
        /// </summary>
        /// <param name="characterInfo"></param>
        private void LoadCharacter(CharacterInfo characterInfo)
        {
            mSelectedCharacter = characterInfo;

            // Set the title based on the configured option
            Context.Scratch["s0"] = mSelectedCharacter.Title;
            // The title goes through scratch slot s0, which the bio_meet_title string reads. It
            // must be set before Process runs.
            m_DialogTitleLabel.text = Lib.Engine.GameData.Context.Scratch.Process("[/s.bio_meet_title]");

            // Set the text for the character 
            m_CharacterTextLabel.SetText(mSelectedCharacter.CharacterText);

            // Set the character image
            if (m_CharacterTexture != null)
            {
                // The texture is optional and is skipped when unassigned.
                m_CharacterTexture.SetImageAndPath(characterInfo.CharacterImagePath, characterInfo.CharacterImageFile);
            }

            // Set the character logo
            if (!String.IsNullOrEmpty(mSelectedCharacter.CharacterLogo))
            {
                // The tint is applied only together with a logo. An empty logo name hides the
                // sprite, so no previous logo is left showing.
                m_CharacterLogoSprite.gameObject.SetActive(true);
                m_CharacterLogoSprite.spriteName = mSelectedCharacter.CharacterLogo;
                m_CharacterLogoSprite.color = mSelectedCharacter.CharacterLogoTint;
            }
            else
            {
                m_CharacterLogoSprite.gameObject.SetActive(false);
            }

            // Play the character voice
            if (!String.IsNullOrEmpty(mSelectedCharacter.CharacterAudio))
            {
                // An empty audio name plays nothing.
                Singleton<CharacterVoiceManager>.Inst.Play(mSelectedCharacter.CharacterAudio);
            }
        }
    }
}
