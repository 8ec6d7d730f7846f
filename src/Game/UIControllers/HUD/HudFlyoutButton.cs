/*
 * Opens and closes a HUD flyout in two tween stages. Opening plays the container tween, and the
 * container's finish then fades the contents in. Closing fades the contents out, and the alpha
 * finish then plays the container back. mOpen holds the target state, and mTweening stays set
 * until the finish callback that ends the sequence clears it. A normal toggle writes the open
 * flyout's name, or none, to hud.flyoutState. Opening also raises OnFlyoutOpened so a manager can
 * close the others, and the mini container always plays opposite to mOpen.
 */
using System;
using UnityEngine;
using Lib.Core.Components;
using Lib.Core.Utils;
using Lib.Engine.Audio;
using Lib.Engine.GameData;

namespace Game.UIControllers.HUD
{
    public class HudFlyoutButton : TaldevexBehaviour
    {
        public string FlyoutName { get { return m_FlyoutName; } }

        public event Action<HudFlyoutButton> OnFlyoutOpened;

        private const float BUTTON_WAIT_TIME = 1f;

        [SerializeField]
        private string m_FlyoutName;
        [SerializeField]
        private TweenAlpha m_ContentsTween;
        [SerializeField]
        private UIPlayTween m_ContainerTween;
        [SerializeField]
        private UIPlayTween m_MiniContainerTween;
        private float mLastOpenTime;
        protected bool mOpen;
        protected bool mTweening;

        public void OnTargetsButtonPressed()
        {
            // Presses within one second of the last toggle are ignored. For example, a toggle at
            // 10.0s blocks every press until 11.0s.
            if ((Time.time - mLastOpenTime) < HudFlyoutButton.BUTTON_WAIT_TIME)
                return;

            mOpen = !mOpen;
            mTweening = true;
            mLastOpenTime = Time.time;
            // SaveState runs after the flip, so an override sees the new mOpen value.
            SaveState();

            if (mOpen)
            {
                if (OnFlyoutOpened != null)
                {
                    OnFlyoutOpened(this);
                }

                // The open sound and the hud.flyoutState update happen only when a container tween
                // is assigned, and the close path below has the same condition on the contents
                // tween.
                if (m_ContainerTween != null)
                {
                    m_ContainerTween.Play(mOpen);
                    Singleton<AudioEngine>.Inst.Play(Singleton<AudioEngine>.Inst.GetSoundFromBankName("uislidemissionsin"));
                    Context.Root["/hud.flyoutState"] = FlyoutName;
                }
            }
            else if (m_ContentsTween != null)
            {
                m_ContentsTween.PlayReverse();
                Singleton<AudioEngine>.Inst.Play(Singleton<AudioEngine>.Inst.GetSoundFromBankName("uislidemissionsout"));
                Context.Root["/hud.flyoutState"] = "none";
            }

            if (m_MiniContainerTween != null)
            {
                m_MiniContainerTween.Play(!mOpen);
            }
        }

        protected virtual void SaveState() { }

        /// <summary>
        /// When the container tween finishes while open, the contents fade in next. When it
        /// finishes while closed, the close sequence is complete.
        /// </summary>
        public void OnContainerTweenFinished()
        {
            if (mOpen)
            {
                if (m_ContentsTween != null)
                {
                    m_ContentsTween.PlayForward();
                }
            }
            else
            {
                mTweening = false;
            }
        }

        /// <summary>
        /// This mirrors OnContainerTweenFinished. After the fade-out while closed, the container
        /// plays back. After the fade-in while open, the open sequence is complete.
        /// </summary>
        public void OnAlphaTweenFinished()
        {
            if (!mOpen)
            {
                if (m_ContainerTween != null)
                {
                    m_ContainerTween.Play(false);
                }
            }
            else
            {
                mTweening = false;
            }
        }

        public virtual void OnGoldButtonPressed()
        {
            //empty base implementation
        }

        /// <summary>
        /// Goes through the normal toggle so the full sequence runs. If the press falls inside the
        /// one-second wait, the toggle is skipped and the assert reports that the state is
        /// unchanged.
        /// </summary>
        public void SetOpenState(bool open)
        {
            if (mOpen == open)
                return;

            OnTargetsButtonPressed();
            DebugUtils.Assert(open == mOpen, "Open state has not been set correctly");
        }

        /// <summary>
        /// Closes without the wait check, sound, hud.flyoutState update or event, and leaves
        /// mLastOpenTime untouched so a following press is not blocked. The container collapses
        /// only once the fade-out finish reaches OnAlphaTweenFinished.
        /// </summary>
        public void ForceCloseExpansion()
        {
            if (mOpen)
            {
                mOpen = false;
                mTweening = true;
                if (m_ContentsTween != null)
                {
                    m_ContentsTween.PlayReverse();
                }

                if (m_MiniContainerTween != null)
                {
                    m_MiniContainerTween.Play(true);
                }
            }
        }
    }
}
