/*
 * Stops a label from growing past a fixed width. While its overflow is ResizeFreely, each text
 * change checks its width, and once it passes mWidth the label switches to ShrinkContent at that
 * width and stops listening. A second label's anchors are refreshed on every check so it follows
 * the first label's size. Reset and ResetLabelWidth restore ResizeFreely and subscribe again, so
 * the check can trigger a second time.
 */
using Lib.Core.Components;
using UnityEngine;

namespace Lib.Engine.Components
{
    public class LabelCheckResize : TaldevexBehaviour
    {
        [SerializeField]
        private UILabel mLabel;

        [SerializeField]
        private UILabel mKeyLabel;

        [SerializeField]
        private int mWidth;

        #region MonoBehaviour

        private void Start()
        {
            if (mLabel != null)
            {
                // Removing before adding keeps the handler registered only once, even when Reset
                // calls Start again.
                mLabel.onResizableTextChange -= CheckSize;
                mLabel.onResizableTextChange += CheckSize;
            }
        }

        protected override void OnTaldevexDestroy()
        {
            if (mLabel != null)
            {
                mLabel.onResizableTextChange -= CheckSize;
            }
            base.OnTaldevexDestroy();
        }
        #endregion

        #region Debug functions

        /// <summary>
        /// Unity also calls a method named Reset when the component is reset in the editor.
        /// </summary>
        [ContextMenu("Reset")]
        void Reset()
        {
            Start();
            if (mLabel != null)
            {
                mLabel.overflowMethod = UILabel.Overflow.ResizeFreely;
                mLabel.UpdateAnchors();
            }
        }

        [ContextMenu("Run Check Size")]
        void CheckSize()
        {
            // For example, with mWidth 200 a label that grows to 240 becomes ShrinkContent at
            // width 200.
            if(mLabel != null && mLabel.overflowMethod == UILabel.Overflow.ResizeFreely && mLabel.width > mWidth)
            {
                mLabel.overflowMethod = UILabel.Overflow.ShrinkContent;
                mLabel.width = mWidth;
                // Unsubscribes because, after the switch to ShrinkContent, this check can no
                // longer pass until Reset.
                mLabel.onResizableTextChange -= CheckSize;

            }

            if (mKeyLabel != null)
            {
                mKeyLabel.UpdateAnchors();
            }
        }

        [ContextMenu("ProcessText")]
        public void RerunProcessText()
        {
            if (mKeyLabel != null)
            {
                mKeyLabel.ProcessTextImmediately();
            }
        }
        #endregion

        public void ResetLabelWidth()
        {
            Reset();
        }
    }
}
