/*
 * Shows feedback next to a name input in one of five states: hidden, processing, too short,
 * available or unavailable. Awake derives a state key from the required ContextPathComponent and
 * resolves the three message strings once through the root context. After that, each Set method
 * toggles the icon sprite, the message label and the processing indicator, and writes the state
 * name under that key so context-bound UI can read it. All data under the component's context path
 * is cleared when the object is destroyed.
 */
using System.Diagnostics;
using Lib.Core.Utils;
using Lib.Core.Components;
using Lib.Core.Logging;
using Lib.Engine.Components;
using Lib.Engine.GameData;
using UnityEngine;

namespace Assets.Game.Src.Game.UIControllers
{
    [RequireComponent(typeof(ContextPathComponent))]
    public class NameInputFeedback : TaldevexBehaviour
    {
        [SerializeField]
        private UISprite mSprite;

        [SerializeField]
        private UILabel mLabel;

        [SerializeField]
        private UISprite mProcessing;

        /// <summary>
        /// Name to use for sprite when name is short.
        /// </summary>
        [SerializeField]
        private string mShortSpriteName;

        /// <summary>
        /// Name to use for sprite when name is valid.
        /// </summary>
        [SerializeField]
        private string mAvailableSpriteName;

        /// <summary>
        /// Name to use for sprite when name is unavailable.
        /// </summary>
        [SerializeField]
        private string mUnavailableSpriteName;

        /// <summary>
        /// Message templates; Awake replaces each with the result of Context.Root.Process, so they
        /// only hold display text after Awake has run.
        /// </summary>
        private string mTooShort = "[/s.too_short]";
        private string mAvailable = "[/s.available]";
        private string mUnavailable = "[/s.unavailable]";
        [SerializeField]
        private ContextPathComponent mPath;
        /// <summary>
        /// Context key for the current state name; it stays empty until Awake builds it, so the Set
        /// methods depend on Awake having run first.
        /// </summary>
        private string mStatePath = string.Empty;

        public NameInputFeedback()
        {
        }

        protected virtual void Awake()
        {
            // If FullContextPath is X, the key becomes X.state, next to the other data that
            // OnTaldevexDestroy clears.
            mStatePath = StringUtil.EmptyStringBuilder
                    .Append(mPath.FullContextPath)
                    .Append(".state")
                    .ToString()
                    ;

            Context.Root[mStatePath] = "none";
            mTooShort = Context.Root.Process(mTooShort);
            mAvailable = Context.Root.Process(mAvailable);
            mUnavailable = Context.Root.Process(mUnavailable);
        }
        protected override void OnTaldevexDestroy()
        {
            base.OnTaldevexDestroy();

            if (Context.Root != null)
            {
                // Removes everything stored under this component's path, including the state key
                // written by the Set methods; skipped when the root context no longer exists.
                Context.Root.ClearData(mPath.FullContextPath);
            }
        }

        public void SetNone()
        {
            mSprite.enabled = false;
            mLabel.enabled = false;
            mProcessing.enabled = false;
            Context.Root[mStatePath] = "none";
        }

        public void SetProcessing()
        {
            mSprite.enabled = false;
            mLabel.enabled = false;
            mProcessing.enabled = true;
            Context.Root[mStatePath] = "processing";
        }

        public void SetShort()
        {
            mLabel.text = mTooShort;

            mSprite.spriteName = mShortSpriteName;

            // SetShort, SetAvailable and SetUnavailable differ only in message, sprite name and
            // state string; each one shows sprite and label and hides the processing indicator.
            mSprite.enabled = true;
            mLabel.enabled = true;
            mProcessing.enabled = false;
            Context.Root[mStatePath] = "short";
        }

        public void SetAvailable()
        {
            mLabel.text = mAvailable;

            mSprite.spriteName = mAvailableSpriteName;

            mSprite.enabled = true;
            mLabel.enabled = true;
            mProcessing.enabled = false;
            Context.Root[mStatePath] = "available";
        }

        public void SetUnavailable()
        {
            mLabel.text = mUnavailable;

            mSprite.spriteName = mUnavailableSpriteName;

            mSprite.enabled = true;
            mLabel.enabled = true;
            mProcessing.enabled = false;
            Context.Root[mStatePath] = "unavailable";
        }
    }
}
