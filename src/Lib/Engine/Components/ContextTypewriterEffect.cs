using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;
using Lib.Core;
using Lib.Core.Utils;
using Lib.Engine.Audio;
using Lib.Engine.GameData;

namespace Lib.Engine.Components
{
    /// <summary>
    /// Typewriter NGUI Label effect
    /// </summary>
    [RequireComponent(typeof(UILabel))]
    [AddComponentMenu("Context/Context Typewriter")]
    public class ContextTypewriterEffect : Lib.Engine.Components.ContextBindComponent
    {
        #region private constants
        /// <summary>
        /// Coroutines are started and stopped by name, so this must match TypingMessageCoroutine
        /// exactly.
        /// </summary>
        private const string TYPE_COROUTINE = "TypingMessageCoroutine";

        #endregion

        #region private field
        [SerializeField]
        private string SourceText = string.Empty;

        /// <summary>
        /// Time between each letter appearing
        /// </summary>
        [SerializeField]
        private float TimeBetweenCharacters = 0.5f;

        // Reference to the label component
        private UILabel mLabel;

        // Length of the full message
        private int mFullMsgLength;

        /// <summary>
        /// Matches an alphanumeric tag, text without '[', then a closing tag. For example,
        /// "[b]Hi[-]" gives Before "[b]", Msg "Hi" and After "[-]".
        /// </summary>
        private Regex mNGUIFormatting = new Regex(@"(\[[0-9a-zA-Z]*\])([^\[]*)(\[[^\]]*\])");

        private List<FormattedMessageGroup> mMessageFormatGroups = new List<FormattedMessageGroup>();

        // True, if the typewriter effect is playing at a given instant
        private bool mIsTyping;

        //Init parameters for the typing sound.
        private SoundInitParams mSoundInitParams_Text;

        //Text typing sounds
        private SoundObject mTypingSoundObject;

        #endregion

        #region private properties
        private UILabel Label
        {
            get
            {
                if (mLabel == null)
                {
                    mLabel = GetComponent<UILabel>();
                }

                return mLabel;
            }
        }
        #endregion

        #region public properties
        /// <summary>
        /// Get whether the typewriter effect is playing
        /// </summary>
        public bool IsTyping
        {
            get { return mIsTyping; }
        }

        /// <summary>
        /// Callback for when the typewriter effect has been been activated
        /// </summary>
        public event Action OnTypingStarted;

        /// <summary>
        /// Callback for when the typewriter effect has been played to the end, either complete
        /// naturally or forcibly cancelled early
        /// </summary>
        public event Action OnTypingCompleted;

        #endregion
        #region Public Overrides
        public override string GetBindString()
        {
            return SourceText;
        }

        #endregion

        #region Private Methods
        private void OnTextSoundPlayed(SoundObject so)
        {
            mTypingSoundObject = so;
        }

        private void OnTypeSoundDisposed(SoundObject so)
        {
            if (mTypingSoundObject == so)
            {
                mTypingSoundObject = null;
            }
        }

        private void StartTextTypingSound()
        {
            if (mSoundInitParams_Text == null)
            {
                mSoundInitParams_Text = AudioEngine.Inst.GetSoundFromBankName("uitext");
                mSoundInitParams_Text.OnPlay.Add(OnTextSoundPlayed);
                mSoundInitParams_Text.OnDispose.Add(OnTypeSoundDisposed);
            }
            //Should we play the sound?
            if (mTypingSoundObject == null)
            {
                AudioEngine.Inst.Play(mSoundInitParams_Text);
            }
        }

        private void StopTextTypingSound()
        {
            if (mTypingSoundObject != null)
            {
                mTypingSoundObject.FadeOut();
                mTypingSoundObject = null;
            }
        }
        #endregion

        #region unity callbacks
        protected override void OnTaldevexDestroy()
        {
            base.OnTaldevexDestroy();
            StopAllCoroutines();
            mIsTyping = false;
            StopTextTypingSound();
        }

        protected override void OnEnable()
        {
            base.OnEnable();

            // Unity stops coroutines when the object is disabled, so typing restarts from the
            // first character rather than resuming.
            if(mIsTyping)
            {
                // if the game object is re-enabled while typing, we should reset the
                // coroutine and re-start
                StopCoroutine(TYPE_COROUTINE);
                StartCoroutine(TYPE_COROUTINE);
            }
        }
        #endregion

        /// <summary>
        /// Force the typewriter effect to complete early (if it's already typing)
        /// </summary>
        public void ForceComplete()
        {
            if(!mIsTyping)
            {
                return;
            }

            // Stops typing and shows the whole message at once, tags included, built from the same
            // groups.
            StopCoroutine(TYPE_COROUTINE);

            mIsTyping = false;
            StopTextTypingSound();

            var builder = StringUtil.EmptyStringBuilder;
            int count = mMessageFormatGroups.Count;
            for(int i = 0; i < count; ++i)
            {
                var group = mMessageFormatGroups[i];
                builder.Append(group.Before);
                builder.Append(group.Msg);
                builder.Append(group.After);
            }

            Label.text = builder.ToString();
            
            if(OnTypingCompleted != null)
            {
                OnTypingCompleted();
            }
        }

        #region Public Overrides
        /// <summary>
        /// Processes text and play the label effect
        /// </summary>
        /// <param name="context">context with information that will be processed on SourceText</param>
        protected override void UpdateValue(Context context)
        {
            // Any typing already in progress is cancelled before the new text is parsed.
            StopCoroutine(TYPE_COROUTINE);
            mIsTyping = false;

            StopTextTypingSound();

            Label.text = string.Empty;

            // this is copied from StringUtil.ProcessString but it's not efficient to use that
            // around here
            var processedMsg = UILabel.ConvertHTMLEncoding(context.Process(SourceText));

            // Used as both the capacity and the maximum capacity of the typing builder. The
            // builder never holds more than the full processed text.
            mFullMsgLength = processedMsg.Length;

            var matches = mNGUIFormatting.Matches(processedMsg);

            mMessageFormatGroups.Clear();
            int startGap = 0;

            foreach(Match rg in matches)
            {
                // Plain text before a tag becomes its own group with no Before or After.
                if(rg.Index > startGap)
                {
                    mMessageFormatGroups.Add(new FormattedMessageGroup()
                    {
                        Before = string.Empty,
                        Msg = processedMsg.Substring(startGap, rg.Index - startGap),
                        After = string.Empty
                    });
                }

                mMessageFormatGroups.Add(new FormattedMessageGroup()
                {
                    Before = rg.Groups[1].Value,
                    Msg = rg.Groups[2].Value,
                    After = rg.Groups[3].Value
                });

                // Moves past the match so the next gap, or the trailing text, starts after its
                // closing tag.
                startGap = rg.Index + rg.Length;
            }

            // trailing
            if(startGap < processedMsg.Length)
            {
                mMessageFormatGroups.Add(new FormattedMessageGroup()
                {
                    Before = string.Empty,
                    Msg = processedMsg.Substring(startGap),
                    After = string.Empty
                });
            }

            StartCoroutine(TYPE_COROUTINE);
        }
        #endregion

        struct FormattedMessageGroup
        {
            public string Before { get; set; }
            public string Msg { get; set; }
            public string After { get; set; }
        }

        /// <summary>
        /// Type out the message one character at a time.
        /// </summary>
        /// <returns></returns>
        IEnumerator TypingMessageCoroutine()
        {
            // A single wait object is reused for every character, so the typing speed is fixed
            // when the coroutine starts.
            WaitForSeconds waitCommand = new WaitForSeconds(TimeBetweenCharacters);

            if(OnTypingStarted != null)
                OnTypingStarted();
           
            mIsTyping = true;

            Label.text = string.Empty;

            // There is one full delay before the first character appears.
            yield return waitCommand;

            // This is the string that is the entire length of the label - works out what char
            // groups we need to prepend
            var builder = new StringBuilder(mFullMsgLength, Math.Max(1, mFullMsgLength));
            int count = mMessageFormatGroups.Count;
            for(int i = 0; i < count; ++i)
            {
                var group = mMessageFormatGroups[i];
                builder.Append(group.Before);
                // The closing tag is appended first, so the label always shows balanced tags. Each
                // character is inserted before it by trimming After's length. For example,
                // "[b][-]", then "[b]H[-]", then "[b]Hi[-]".
                builder.Append(group.After);

                int afterLen = group.After.Length;
                int msgLen = group.Msg.Length;

                for(int chIdx = 0; chIdx < msgLen; ++chIdx)
                {
                    builder.Length -= afterLen;
                    builder.Append(group.Msg[chIdx]);
                    builder.Append(group.After);

                    // Don't spend an empty frame displaying a space character
                    if (group.Msg[chIdx] != ' ')
                    {
                        // Use empty as a proxy for whether we've played the very first character of the typewriter effect.
                        if (Label.text != string.Empty)
                        {
                            // We need to call this again to ensure that the timeout on the sound is
                            // reset between characters
                            StartTextTypingSound();
                        }

                        // Spaces join the builder but get no frame of their own; they appear with
                        // the next character. No sound plays for the first visible character,
                        // because the label is still empty at that point.
                        Label.text = builder.ToString();
                        yield return waitCommand;
                    }
                }
            }

            // Reached only when typing ends naturally. Cancelling through UpdateValue raises no
            // completion event.
            mIsTyping = false;
            StopTextTypingSound();

            if(OnTypingCompleted != null)
                OnTypingCompleted();
        }
    }
}
