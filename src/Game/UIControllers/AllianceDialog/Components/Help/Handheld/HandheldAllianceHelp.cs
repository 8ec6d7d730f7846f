namespace Game.UIControllers.AllianceDialog.Components.Help.Handheld
{
    using UnityEngine;

    using Lib.Core.Components;
    using global::Game.Entity;

    /// <summary>
    /// Class to handle most things for the alliance help dialog
    /// </summary>
    public class HandheldAllianceHelp : TaldevexBehaviour
    {
        /// <summary>
        /// the River Stretcher for the player's personal queue
        /// </summary>
        [SerializeField] private UIStretch m_PlayerQueueStretch;

        /// <summary>
        /// the river anchor for the player's personal queue
        /// </summary>
        [SerializeField] private UIAnchor m_PlayerQueueAnchor;

        /// <summary>
        /// the river anchor for the requests longer list
        /// </summary>
        [SerializeField] private UIAnchor m_AllianceHelpAnchor;

        /// <summary>
        /// the scroll view for the bottom section
        /// </summary>
        [SerializeField] private UIScrollView m_ScrollView;

        /// <summary>
        /// The parent widget of all UI on this dialog.  Used to stop the flicker at start up
        /// </summary>
        [SerializeField] private UIWidget m_ParentWidget;

        private int mFrameCheck = -1;

        /// <summary>
        /// Taldevex callback
        /// </summary>
        public void Awake()
        {
            //Kill the alpha.  We don't want to show offsets as we initialize.
            m_ParentWidget.alpha = 0.0f;
            // Disabled until StopStretches enables it, so the hidden state lasts until layout has
            // run.
            enabled = false;
        }

        public void Update()
        {
            // The alpha is restored only on the frame after StopStretches. That gives the anchors
            // and stretches one frame to settle before anything is shown.
            if (Time.frameCount > mFrameCheck)
            {
                m_ParentWidget.alpha = 1.0f;
                enabled = false;
            }
        }

        public void StartStretches()
        {
            // Turning off runOnlyOnce makes the anchors keep following their targets while the
            // layout changes.
            m_PlayerQueueStretch.runOnlyOnce = false;
            m_PlayerQueueStretch.enabled = true;

            m_PlayerQueueAnchor.runOnlyOnce = false;
            m_PlayerQueueAnchor.enabled = true;

            m_AllianceHelpAnchor.runOnlyOnce = false;
            m_AllianceHelpAnchor.enabled = true;
        }

        [ContextMenu("Stop Stretches")]
        public void StopStretches()
        {
            // Applies the final layout right away before revealing the dialog one frame later.
            m_PlayerQueueStretch.UpdateNow();
            m_PlayerQueueAnchor.UpdateNow();
            m_AllianceHelpAnchor.UpdateNow();

            //Need special stuff for Alliance bottom.
            m_ScrollView.ResetPosition();

            mFrameCheck = Time.frameCount + 1;
            enabled = true;
        }

        /// <summary>
        /// Reinit the scroll view if the size or number of children changes
        /// </summary>
        public void RefreshScrollView()
        {
            // Resetting the scroll view loses the bar position. It is restored only if the content
            // still scrolls, otherwise it goes back to the top.
            float currentPos = m_ScrollView.verticalScrollBar.value;
            m_ScrollView.ResetPosition();

            if (m_ScrollView.shouldMoveVertically)
            {
                m_ScrollView.verticalScrollBar.value = currentPos;
            }
            else
            {
                m_ScrollView.verticalScrollBar.value = 0.0f;
            }
        }
    }
}
