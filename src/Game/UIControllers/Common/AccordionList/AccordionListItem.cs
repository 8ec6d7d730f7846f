/*
 * Lets a list row expand and collapse its detail content with tweens, or pass its clicks to a
 * shared listener. Opening shows and grows the background, then shows the content and fades it in.
 * Closing fades the content out, then shrinks the background and hides both. Each stage starts the
 * next through onFinished delegates built in Start, and OpenDetails changes which delegates are
 * attached for the direction it runs. When mInteractable is false, every method returns early,
 * because Start then builds no delegates.
 */
using Lib.Core.Components;
using Lib.Engine.Components;
using Lib.Engine.Event;
using UnityEngine;
using Game.UIControllers.Common.MultiStateButton;

namespace Game.UIControllers.Common.AccordionList
{
    public class AccordionListItem : TaldevexBehaviour
    {
        public delegate void AccordionItemClicked(string name);
        /// <summary>
        /// Static, so one subscriber receives clicks from every item; while any subscriber exists,
        /// items no longer open themselves.
        /// </summary>
        public static event AccordionItemClicked OnAccordionItemClicked;

        public ContextPathComponent mContextPath;
        public MultiStateButton.MultiStateButton mMenuItemButton;
        public UIDragScrollView mDragScrollView;
        public TweenHeight mBGTweener;
        public AccordionListItemContent mContent;
        public int mBottomPadding = 28;
        public string mFilterType;
        public bool mInteractable = true;

        public bool IsOpen { get { return mOpen; } }

        public string RawName
        {
            get { return mRawName; }
            set { mRawName = value; }
        }

        //Avoids missing references when assigning this prefab to a DynamicScrollViewBuilder
        public virtual void SetScrollViewTarget(UIScrollView view)
        {
            if (mDragScrollView != null)
            {
                mDragScrollView.scrollView = view;
            }
        }

        protected virtual void Start()
        {
            if (!mInteractable)
            {
                return;
            }

            this.mContentFadeOut = new EventDelegate(this.mBGTweener, "PlayReverse");
            this.mContentEnable = new EventDelegate(this, "ToggleEnableContent");
            this.mContentFadeIn = new EventDelegate(this.mContent, "Fade");
            // Toggles the background object and hides it after the closing shrink. The height set
            // below would be, for example, 200 for the content plus 28 padding, giving 228.
            this.mToggleTweenEnable = new EventDelegate(this, "ToggleEnableTweener");

            // Set the to property of the tween height. The height value comes
            // from the child content since the widget is anchored to top
            this.mBGTweener.to = mContent.gameObject.GetComponent<UIWidget>().height + mBottomPadding;
        }

        protected override void OnTaldevexDestroy() {
            base.OnTaldevexDestroy();
            if (!mInteractable)
            {
                return;
            }

            if (mOpen)
            {
                this.mBGTweener.onFinished.Remove(mContentFadeIn);
            }
            else
            {
                if (mContent != null)
                {
                    this.mContent.mAlphaTween.onFinished.Remove(mContentFadeOut);
                    this.mContent.mAlphaTween.onFinished.Remove(mContentEnable);
                }
                if (mBGTweener != null)
                {
                    this.mBGTweener.onFinished.Remove(mToggleTweenEnable);
                }
            }
        }

        public void OpenDetails() {
            if (!mInteractable)
            {
                return;
            }

            if (mOpen)
            {
                // Closing: the background must not show the content again when it finishes
                // shrinking, so that listener is removed before the fade-out chain is attached.
                this.mBGTweener.onFinished.Remove(mContentEnable);
                // When the content fade-out ends, the background plays in reverse and the content
                // is hidden; when the background then finishes, it is deactivated.
                this.mContent.mAlphaTween.onFinished.Add(this.mContentFadeOut);
                this.mContent.mAlphaTween.onFinished.Add(this.mContentEnable);
                this.mBGTweener.onFinished.Add(this.mToggleTweenEnable);
                mOpen = false;
                this.mContent.Fade();


            }
            else
            {
                // Opening: removing the hide step keeps the background visible after it grows, and
                // the content listeners are removed so the fade-in does not start a shrink.
                this.mBGTweener.onFinished.Remove(mToggleTweenEnable);
                // The background is hidden while closed, so toggling it here shows it before it
                // grows.
                ToggleEnableTweener();
                this.mContent.mAlphaTween.onFinished.Remove(this.mContentFadeOut);
                this.mContent.mAlphaTween.onFinished.Remove(this.mContentEnable);
                // Once the background has grown, ToggleEnableContent activates the content and
                // starts its fade-in.
                this.mBGTweener.onFinished.Add(this.mContentEnable);
                mOpen = true;
                this.mBGTweener.PlayForward();
            }
        }

        private void ToggleEnableTweener()
        {
            if (!mInteractable)
            {
                return;
            }

            if (this.mBGTweener.gameObject.activeSelf)
            {
                mBGTweener.gameObject.SetActive(false);
            }
            else
            {
                this.mBGTweener.gameObject.SetActive(true);
            }
        }

        private void ToggleEnableContent()
        {
            if (!mInteractable)
            {
                return;
            }

            if (this.mContent.gameObject.activeSelf)
            {
                mContent.gameObject.SetActive(false);
            }
            else
            {
                mContent.gameObject.SetActive(true);
                this.mContent.Fade();
            }
        }

        public void OnListItemClicked() {
            if (!mInteractable)
            {
                return;
            }

            if (OnAccordionItemClicked != null)
            {
                // Uses the GameObject name when no raw name has been set.
                if (string.IsNullOrEmpty(mRawName))
                {
                    OnAccordionItemClicked.Invoke(this.name);
                }
                else
                {
                    OnAccordionItemClicked.Invoke(mRawName);
                }
            }
            else
            {
                OpenDetails();
            }
        }

        private bool mOpen;
        private EventDelegate mContentFadeIn;
        private EventDelegate mContentFadeOut;
        private EventDelegate mContentEnable;
        private EventDelegate mToggleTweenEnable;
        private string mRawName;

    }
}
