/*
 * Animates a UILabel by showing a localised base text followed by zero up to m_NumCharactersToAdd
 * repeated characters. Start builds every variant once. Update then cycles through them on a timer
 * that TimeManager's frame step drives.
 */
using System.Text;

using UnityEngine;

using Lib.Core.Process;
using Lib.Core.Data;
using Lib.Core.Utils;
using Lib.Core.Components;
using Lib.Engine.GameData;

namespace Game.UIControllers.Common.Animation
{
    [RequireComponent(typeof(UILabel))]
    public sealed class LoadingTextAnimationComponent : TaldevexBehaviour
    {
        [SerializeField]
        private string m_StartKey = "[/s.common_dialog_loading]";

        [SerializeField]
        private char m_CharacterToAdd = '.';

        [SerializeField]
        private int m_NumCharactersToAdd = 3;

        [SerializeField]
        private float m_DelayBetweenCharacters = 0.25f;

        private UILabel mLabel;
        private int mCurIdx = 0;
        private float mUpdateTimeRemaining = 0.0f;
        private string[] mAllStrings;

        private void Start()
        {
            mLabel = gameObject.GetComponent<UILabel>();

            // Cache all out strings up-front.
            string baseString = Context.Root.Process(m_StartKey);
            int baseStringLen = baseString.Length;

            // Build the base strings...
            StringBuilder kStringBuilder = new StringBuilder(baseStringLen + m_NumCharactersToAdd);
            // The builder holds the base text plus the largest number of extra characters. Later
            // steps only shorten it.
            kStringBuilder.Append(baseString)
                          .Append(m_CharacterToAdd, m_NumCharactersToAdd);

            //  ... and all subsequent ones.
            mAllStrings = new string[1 + m_NumCharactersToAdd];
            // Counting down truncates the builder step by step. With base "Loading" and three
            // dots, indices 3 to 0 hold "Loading...", "Loading..", "Loading." and "Loading".
            for (int idx = m_NumCharactersToAdd; idx >= 0; --idx)
            {
                kStringBuilder.Length = baseStringLen + idx;
                mAllStrings[idx] = kStringBuilder.ToString();
            }

            // Kick off our cycle.
            mUpdateTimeRemaining = m_DelayBetweenCharacters;
        }

        private void Update()
        {
            // Grab the time step for the current frame.
            mUpdateTimeRemaining -= TimeManager.GetDt();
            // When the delay runs out, any overshoot is discarded, because the timer resets to the
            // full delay instead of carrying the remainder.
            if (mUpdateTimeRemaining <= 0.0f)
            {
                mUpdateTimeRemaining = m_DelayBetweenCharacters;
                // The index wraps after the last string. With three characters the sequence goes
                // 1, 2, 3, 0, 1 and so on. The label keeps its existing text until the first tick.
                if (++mCurIdx >= mAllStrings.Length)
                {
                    mCurIdx = 0;
                }

                if (mLabel != null)
                {
                    mLabel.text = mAllStrings[mCurIdx];
                }
            }
        }
    }
}
