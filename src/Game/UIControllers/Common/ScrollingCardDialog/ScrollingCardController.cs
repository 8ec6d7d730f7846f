/*
 * Base behaviour for one card in a scrolling card dialog: it binds the card to a context path,
 * names its ScriptIDRoot from its index, fades it in and reports whether it lies near the visible
 * panel. Awake hides the card and prepares a delegate that FadeIn attaches to the TweenAlpha. When
 * the tween ends it calls OnFadeIn, which destroys the tween and raises OnCardFadedIn. Init stores
 * the context, re-registers subclass controller events and forces the next visibility check to
 * recompute; destruction unregisters those events.
 */
using Game.Controllers;
using Lib.Core.Utils;
using Lib.Engine.Components;
using Lib.Engine.Script;
using Lib.Engine.UIManagement;
using System;
using UnityEngine;

namespace Game.UIControllers.Common.ScrollingCardDialog
{
    public class ScrollingCardController : Lib.Core.Components.TaldevexBehaviour
    {
        /// <summary>
        /// Before Init this is zero, so a card sitting exactly at the world origin returns the
        /// cached false without measuring.
        /// </summary>
        private Vector3 mPrevWorldPosition = Vector3.zero;
        private bool mCachedVisibleInPanel = false;

        [SerializeField]
        protected UIWidget mTweenContainer;

        [SerializeField]
        private TweenAlpha mTweenAlpha;

        [SerializeField]
        private ContextPathComponent mCardContextPath;
        [SerializeField]
        private ScriptIDRoot mCardScriptId;

        [SerializeField]
        private string mScriptIDPrefix = string.Empty;

        protected ObjectController mController;
        protected DialogController mParentDialogController;
        protected string mCardId;

        protected string mContextPath;
        protected bool mIsLoading;
        protected int mLoadingCardIndex;

        private ObjectController mObjectController;
        private string mInstanceString;

        private EventDelegate mDel;

        public event Action<ScrollingCardController> OnCardSelected;

        public event Action<ScrollingCardController> OnCardFadedOut;

        public event Action<ScrollingCardController> OnCardFadedIn;

        public string CardId
        {
            get
            {
                return mCardId;
            }
            set
            {
                this.mCardId = value;
            }
        }
        
        public string ContextPath
        {
            get
            {
                return mContextPath;
            }
        }

        public ContextPathComponent CardContextPath
        {
            get
            {
                return mCardContextPath;
            }
        }

        public bool IsLoading
        {
            get { return mIsLoading; }
            set { this.mIsLoading = value; }
        }

        public int LoadingCardIndex
        {
            get { return mLoadingCardIndex; }
            set 
            { 
                this.mLoadingCardIndex = value;
                // Each index change rebuilds the script ID root name.
                SetupScriptId(value);
            }
        }

        public ObjectController ObjectController
        {
            get { return mObjectController; }
            set { this.mObjectController = value; }
        }

        public string InstanceString
        {
            get { return mInstanceString; }
            set { this.mInstanceString = value; }
        }

        protected virtual void Awake()
        {
            SetUpFade();
        }

        /// <summary>
        /// Pairs with the registration done in Init so that subclass handlers do not outlive the
        /// card.
        /// </summary>
        protected override void OnTaldevexDestroy()
        {
            base.OnTaldevexDestroy();
            UnregisterControllerEvents();
        }

        public bool IsVisibleInPanel()
        {
            // The bounds are only recomputed when the card's world position has changed; otherwise
            // the cached answer is returned. The first call after Init always recomputes.
            if (mPrevWorldPosition != transform.position)
            {
                // Unity compares Vector3 values approximately, so very small movements reuse the
                // cached result.
                mPrevWorldPosition = transform.position;
                Vector3[] panelBounds = mTweenContainer.panel.worldCorners;
                Vector3[] cardBounds = mTweenContainer.worldCorners;

                // The card's width, used as a margin on both sides of the panel, so cards up to
                // one width outside it still count as visible.
                float cardPadding = cardBounds[3].x - cardBounds[0].x;
                // For example, a panel from x -1 to 1 and a card width of 0.5 widen the range to
                // -1.5..1.5; a card spanning 1.4 to 1.9 is visible because its left edge falls
                // inside. Since && binds tighter than ||, either edge being inside is enough.
                float panelLeftBounds = panelBounds[0].x - cardPadding;
                float panelRightBounds = panelBounds[3].x + cardPadding;

                // Only evaluated x axis as evaluating on the y axis is dependent on the type of card that is used.
                mCachedVisibleInPanel = cardBounds[0].x <= panelRightBounds && cardBounds[0].x >= panelLeftBounds ||
                    cardBounds[3].x <= panelRightBounds && cardBounds[3].x >= panelLeftBounds;
            }
            return mCachedVisibleInPanel;
        }

        public virtual void Init(int index, string contextPath)
        {
            mContextPath = contextPath;
            this.gameObject.SetContext(mContextPath);
            RegisterControllerEvents();
            // NaN never compares equal, so the next IsVisibleInPanel always recomputes.
            mPrevWorldPosition = new Vector3(float.NaN, float.NaN, float.NaN);
        }

        public virtual void Init(int index, ObjectController controller)
        {
            mController = controller;
            // Uses the controller's full context string as the path.
            Init(index, controller.FullContextStr);
        }

        protected void SetupScriptId(int index)
        {
            if (mCardScriptId == null)
            {
                // Created on demand when no reference was assigned in the inspector.
                mCardScriptId = this.gameObject.GetOrCreateComponent<ScriptIDRoot>();
            }

            string origRootName;
            if (!string.IsNullOrEmpty(mScriptIDPrefix))
            {
                // For example, prefix "card" and index 3 give the root name "card3"; without a
                // prefix it is just "3".
                origRootName = StringUtil.EmptyStringBuilder.Append(mScriptIDPrefix).Append(index).ToString();
            }
            else
            {
                origRootName = index.ToString();
            }

            mCardScriptId.IncludesParentsInPath = true;
            mCardScriptId.RootName = origRootName;

            ScriptIDRoot oldRoot = this.gameObject.GetComponent<ScriptIDRoot>();
            // GetComponent returns the first ScriptIDRoot on the object; if that is a different
            // component from the one just configured, it is told to refresh.
            if (oldRoot != null && oldRoot != mCardScriptId)
            {
                oldRoot.ForceRefresh();
            }
        }

        public virtual void SetParentController(ScrollingCardDialogController c)
        {
            this.mParentDialogController = c;
        }

        protected virtual void RegisterControllerEvents()
        {
            // Unregistering first lets Init be called again without subclasses registering their
            // handlers twice.
            UnregisterControllerEvents();
        }

        protected virtual void UnregisterControllerEvents()
        {

        }

        public void OnCardClicked()
        {
            if (this.OnCardSelected != null)
            {
                this.OnCardSelected(this);
            }
        }

        public void FadeIn(float delay = 0f)
        {
            if (mTweenAlpha != null)
            {
                // Removing before adding leaves the delegate attached only once, however often
                // FadeIn is called; after OnFadeIn has run, mTweenAlpha is null and this does
                // nothing.
                if (mDel != null)
                {
                    mTweenAlpha.onFinished.Remove(mDel);
                    mTweenAlpha.onFinished.Add(mDel);
                }
                // Seconds the tween waits before starting.
                mTweenAlpha.delay = delay;
                mTweenAlpha.PlayForward();
            }
        }

        public virtual void OnFadeIn()
        {
            if (mTweenAlpha != null)
            {
                if (mDel != null)
                {
                    // Detached and cleared before the tween is destroyed so that it cannot call
                    // back again.
                    mTweenAlpha.onFinished.Remove(mDel);
                    mDel.Clear();
                }
                UnityEngine.Object.Destroy(mTweenAlpha);

                NGUITools.Destroy(mTweenAlpha);
            }
            // With both fields null, later FadeIn calls are skipped, but OnCardFadedIn is still
            // raised each time OnFadeIn runs.
            mDel = null;
            mTweenAlpha = null;

            if (this.OnCardFadedIn != null)
            {
                this.OnCardFadedIn(this);
            }
        }

        public void SetUpFade()
        {
            if (mTweenContainer != null)
            {
                // Starts fully transparent so the card only appears through the tween.
                mTweenContainer.alpha = 0f;
            }
            if (mTweenAlpha != null)
            {
                mTweenAlpha.ResetToBeginning();
            }
            // EventDelegate resolves its target method by name, so renaming OnFadeIn would stop
            // this callback from resolving.
            mDel = new EventDelegate(this, "OnFadeIn");
        }

        public void NoFade()
        {
        }

        public virtual void UpdateContent()
        {

        }


    }
}
