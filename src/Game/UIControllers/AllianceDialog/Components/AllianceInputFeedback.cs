/*
 * Shows the result of checking an alliance name or tag: nothing, a processing spinner, or a sprite
 * and localized label for too short, available or unavailable. Each setter also writes a state
 * string under "<context path>.state" in the root context. Awake builds that path and resolves the
 * label tokens, and destroy clears the component's context data.
 */
using Lib.Core.Components;
using Lib.Core.Utils;
using Lib.Engine.Components;
using Lib.Engine.GameData;
using UnityEngine;

namespace Game.UIControllers.AllianceDialog.Components
{
    [RequireComponent(typeof(ContextPathComponent))]
    public class AllianceInputFeedback : TaldevexBehaviour
    {
        [SerializeField]
        private UISprite mSprite;

        [SerializeField]
        private UILabel mLabel;

        [SerializeField]
        private UISprite mProcessing;

        [SerializeField]
        private string mShortSpriteName;

        [SerializeField]
        private string mAvailableSpriteName;

        [SerializeField]
        private string mUnavailableSpriteName;

        [SerializeField]
        private ContextPathComponent mPath;

        /// <summary>
        /// Localization tokens, replaced with their resolved text in Awake.
        /// </summary>
        private string mTooShort = "[/s.too_short]";
        private string mAvailable = "[/s.available]";
        private string mUnavailable = "[/s.unavailable]";
        private string mStatePath = string.Empty;

        protected virtual void Awake()
        {
            // With a FullContextPath of "a.b", the state is stored at "a.b.state".
            mStatePath = StringUtil.EmptyStringBuilder
                .Append(mPath.FullContextPath)
                .Append(".state")
                .ToString();

            // The state starts as "none" before any setter has run.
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
                // Clears all data under the component's path, including the ".state" entry.
                Context.Root.ClearData(mPath.FullContextPath);
            }
        }

        public void SetNone()
        {
            mSprite.enabled = false;
            mLabel.enabled = false;
            mProcessing.enabled = false;
            // The state value is one of "none", "processing", "short", "available" or
            // "unavailable", matching the setter that ran last.
            Context.Root[mStatePath] = "none";
        }

        public void SetProcessing()
        {
            mSprite.enabled = false;
            mLabel.enabled = false;
            // Only the spinner is shown while a check is pending.
            mProcessing.enabled = true;
            Context.Root[mStatePath] = "processing";
        }

        public void SetShort()
        {
            mLabel.text = mTooShort;
            mSprite.spriteName = mShortSpriteName;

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
