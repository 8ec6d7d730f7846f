/*
 * Checks alliance text input in two ways. The *Validate methods receive one typed character, its
 * index and the current text, and return the character to accept it or '\0' to reject it; name,
 * tag and description use the profanity filter, while announce and notice only refuse a leading
 * '>'. The *Valid and *Short methods check whole strings against the length limits. Init replaces
 * the default limits with the values found under "objects.BaseAlliance", so calling it before
 * validating makes the server limits apply.
 */
using Lib.Core.Components;
using Lib.Core.Utils;
using Lib.Engine.GameData;
using System.Text;
using Game.Utils;

namespace Game.UIControllers.AllianceDialog.Components
{
    public class AllianceInputValidator : TaldevexBehaviour
    {
        /// <summary>
        /// Defaults stay in force for any key Init does not find. With a minimum of 0,
        /// AllianceDescriptionShort is always false.
        /// </summary>
        private int mDescLengthMin = 0;
        private int mNameLengthMin = 1;
        private int mNameLengthMax = 100;
        private int mTagLengthMin = 1;
        private int mTagLengthMax = 50;
        private int mDescLengthMax = 1000;
        private int mAnnounceLengthMax = 50;
        private int mNoticeLengthMax = 500;

        public int NameLengthMax
        {
            get
            {
                return mNameLengthMax;
            }
        }

        public int TagLengthMax
        {
            get
            {
                return mTagLengthMax;
            }
        }

        public int DescLengthMax
        {
            get
            {
                return mDescLengthMax;
            }
        }

        public int AnnounceLengthMax
        {
            get
            {
                return mAnnounceLengthMax;
            }
        }

        public int NoticeLengthMax
        {
            get
            {
                return mNoticeLengthMax;
            }
        }

        /// <summary>
        /// Not filled by Init; its value is whatever a caller assigns.
        /// </summary>
        public int NoticeLinesMax { get; set; }

        public void Init()
        {
            // If "objects.BaseAlliance" is missing or is not a Context, all defaults are kept.
            Context context = Context.Root.Exists("objects.BaseAlliance") as Context;
            if (context != null)
            {
                // Reused for each lookup; a field is assigned only when its TryGetValue succeeds.
                int data = 0;
                if (context.TryGetValue("nameLengthMin", out data))
                {
                    mNameLengthMin = data;
                }

                if (context.TryGetValue("nameLengthMax", out data))
                {
                    mNameLengthMax = data;
                }

                if (context.TryGetValue("tagLengthMin", out data))
                {
                    mTagLengthMin = data;
                }

                if (context.TryGetValue("tagLengthMax", out data))
                {
                    mTagLengthMax = data;
                }

                if (context.TryGetValue("descLengthMin", out data))
                {
                    mDescLengthMin = data;
                }

                if (context.TryGetValue("descLengthMax", out data))
                {
                    mDescLengthMax = data;
                }

                if (context.TryGetValue("announceLengthMax", out data))
                {
                    mAnnounceLengthMax = data;
                }

                if (context.TryGetValue("noticeLengthMax", out data))
                {
                    mNoticeLengthMax = data;
                }
            }
        }

        /// <summary>
        /// Returning '\0' rejects the typed character, and any other return accepts it.
        /// </summary>
        public char AllianceNameValidate(StringBuilder text, int charIndex, char addedChar)
        {
            // The filter also receives the character before the insertion point, or '\0' when
            // typing at index 0, so it can judge character pairs.
            bool valid = !Singleton<ProfanityFilter>.Inst.IsBadAllianceNameInput(addedChar, (charIndex == 0 ? '\0' : text[charIndex - 1]));
            return (valid ? addedChar : '\0');
        }

        public char AllianceTagValidate(StringBuilder text, int charIndex, char addedChar)
        {
            bool valid = !Singleton<ProfanityFilter>.Inst.IsBadAllianceTagInput(addedChar, (charIndex == 0 ? '\0' : text[charIndex - 1]));
            return (valid ? addedChar : '\0');
        }

        public char AllianceDescriptionValidate(StringBuilder text, int charIndex, char addedChar)
        {
            // Only the new character is checked; the preceding one is not considered.
            bool valid = !Singleton<ProfanityFilter>.Inst.IsBadAllianceDescriptionInput(addedChar);
            return (valid ? addedChar : '\0');
        }

        public char AllianceAnnounceValidate(StringBuilder text, int charIndex, char addedChar)
        {
            // Rejects only a '>' typed at index 0. For example, ">" at the start is refused, but
            // "a>" is allowed.
            bool valid = (charIndex != 0 || addedChar != '>');
            return (valid ? addedChar : '\0');
        }

        public char AllianceNoticeValidate(StringBuilder text, int charIndex, char addedChar)
        {
            bool valid = (charIndex != 0 || addedChar != '>');
            return (valid ? addedChar : '\0');
        }

        public bool AllianceNameValid(string text)
        {
            // Both bounds are inclusive. With the defaults of 1 and 100, "" fails, a 100-character
            // name passes and a 101-character name fails, and the profanity filter must also pass.
            bool success = (text.Length >= mNameLengthMin && text.Length <= mNameLengthMax && !Singleton<ProfanityFilter>.Inst.IsBadAllianceName(text));
            return success;
        }

        public bool AllianceTagValid(string text)
        {
            bool success = (text.Length >= mTagLengthMin && text.Length <= mTagLengthMax && !Singleton<ProfanityFilter>.Inst.IsBadAllianceTag(text));
            return success;
        }

        public bool AllianceDescriptionValid(string text)
        {
            // The description checks length only; its profanity check happens per character in
            // AllianceDescriptionValidate.
            bool success = (text.Length >= mDescLengthMin && text.Length <= mDescLengthMax);
            return success;
        }

        public bool AllianceAnnounceValid(string text)
        {
            // Has no minimum, so an empty announcement is valid.
            bool success = (text.Length <= mAnnounceLengthMax);
            return success;
        }

        public bool AllianceNoticeValid(string text)
        {
            bool success = (text.Length <= mNoticeLengthMax);
            return success;
        }

        public bool AllianceNameShort(string text)
        {
            // True exactly when the text is below the inclusive minimum used by AllianceNameValid.
            return text.Length < mNameLengthMin;
        }

        public bool AllianceTagShort(string text)
        {
            return text.Length < mTagLengthMin;
        }

        public bool AllianceDescriptionShort(string text)
        {
            return text.Length < mDescLengthMin;
        }
    }
}
