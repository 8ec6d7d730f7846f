/*
 * A collapsible category header that owns one SwitchGroup. Adding, finding and selecting switches
 * is forwarded to the group, while the category keeps its own selected and collapsed state. Init
 * hooks the finished callbacks of the height tween (mCollapseTween) and the fade tween
 * (mFadeTween), and collapsing or expanding chains these through OnHeightTweenFinished and
 * OnAlphaTweenFinished. DataLoadComplete tells the group that all switches are added and, for
 * collapsible categories, measures the expanded height once through SetTweenData.
 */
using Game.Controllers.Base;
using Game.UIControllers.Common.MultiStateButton;
using Lib.Core.Components;
using Lib.Core.Utils;
using Lib.Engine.Components;
using Lib.Engine.GameData;
using Lib.Engine.Script;
using UnityEngine;

namespace Game.UIControllers.Common.ContextSwitch
{
    public class SwitchCategory : TaldevexBehaviour
    {
        /// <summary>
        /// Static; raised when any category's height tween finishes, except when an expanded
        /// category's background was already visible.
        /// </summary>
        public delegate void CategoryTweenFinished();
        public static event CategoryTweenFinished OnCategoryTweenFinished;

        public UILabel mLabel = null;

        [SerializeField]
        private bool mDynamicWidth = false;
        [SerializeField]
        private float mItemWidth = 0.0f;
        [SerializeField]
        private UIStretch mContainerStretch = null;

        public ContextPathComponent mContext = null;

        public SwitchGroup mSwitchGroup = null;

        public ScriptIDRoot mScriptIDRoot = null;
        public bool mCollapseable = false;

        public TweenHeight mCollapseTween = null;
        public TweenAlpha mFadeTween = null;
        public int mSwitchHeight = 0;

        public global::Game.UIControllers.Common.MultiStateButton.MultiStateButton mCollapseButton = null;
        public UIDragScrollView mDragScroller = null;

        private string mCategoryId = null;
        private bool mSelected = false;

        /// <summary>
        /// Expanded height in pixels; it stays -1 until SetTweenData has measured it, which lets
        /// DataLoadComplete measure only once.
        /// </summary>
        private int mTweenHeight = -1;

        protected bool mCollapsed = false;
        private EventDelegate mAlphaTweenFinished = null;
        private EventDelegate mHeightTweenFinished = null;

        private UIWidget mBaseWidget = null;

        public string CategoryId
        {
            get
            {
                return mCategoryId;
            }
            set
            {
                mCategoryId = value;
            }
        }

        public bool Selected
        {
            get
            {
                return mSelected;
            }
        }

        public bool Collapsed
        {
            get
            {
                return mCollapsed;
            }
        }

        public string RootScriptID
        {
            set
            {
                if (mScriptIDRoot != null)
                {
                    mScriptIDRoot.RootName = value;
                }
            }
        }

        public virtual void Init(string id, string label, ContextPathComponent details)
        {
            mCategoryId = id;
            // The label text is processed against the root context, so bracketed bindings in it
            // are resolved here, at Init.
            mLabel.text = Context.Root.Process(label);
            // The delegates are kept so OnTaldevexDestroy can remove exactly these from the tweens.
            mAlphaTweenFinished = new EventDelegate(this, "OnAlphaTweenFinished");
            mHeightTweenFinished = new EventDelegate(this, "OnHeightTweenFinished");
            mFadeTween.onFinished.Add(mAlphaTweenFinished);
            mCollapseTween.onFinished.Add(mHeightTweenFinished);

            //setup the details window links
            if (mSwitchGroup.DetailsPanelPath == null)
            {
                //Set the switch group details path to the given details path.
                mSwitchGroup.DetailsPanelPath = details;
            }

            //for some reason... this fixes a jump with the tween and makes better effeciency
            mCollapseTween.PlayForward();
            mCollapseTween.PlayReverse();
        }
        
        public void SetWidth(int value)
        {
            if (mDynamicWidth)
            {
                if (mBaseWidget == null)
                {
                    mBaseWidget = GetComponent<UIWidget>();
                }

                DebugUtils.Assert(mBaseWidget != null, "Switch Category has no Base Widget.  This is required for dynamic sizing");
                
                if (mBaseWidget != null)
                {
                    // The widget is made 20 px narrower than the given width, and the column count
                    // is how many whole items fit in the full width. For example, 500 with an item
                    // width of 120 gives a 480 px widget and 4 columns.
                    mBaseWidget.width = value - 20;

                    mSwitchGroup.LayoutTable.columns = Mathf.FloorToInt(value / mItemWidth);
                }
            }
        }

        protected override void OnTaldevexDestroy()
        {
            base.OnTaldevexDestroy();
            mFadeTween.onFinished.Remove(mAlphaTweenFinished);
            mCollapseTween.onFinished.Remove(mHeightTweenFinished);
        }

        public void SelectCategory(bool select, int cSwitch)
        {
            mSelected = select;
            mSwitchGroup.SelectSwitch(select, cSwitch);
        }
        
        public virtual void AddSwitch(BaseObjectController controller)
        {
            mSwitchGroup.AddSwitch(controller);
        }

        public virtual void AddSwitch(string controller)
        {
            mSwitchGroup.AddSwitch(controller);
        }

        public ContextSwitch GetSwitchById(string id)
        {
            return mSwitchGroup.GetSwitchByString(id);
        }

        public virtual void DataLoadComplete()
        {
            mSwitchGroup.AllSwitchesAdded();

            if (mCollapseable)
            {
                // Only the first load enables the background stretch and measures the height;
                // later calls only notify the group.
                if (mTweenHeight == -1)
                {
                    mSwitchGroup.BackgroundWidgetStretch.enabled = true;
                    SetTweenData();
                }
            }
        }

        public void SetTweenData()
        {
            // Counts only active switches, so hidden switches take no room.
            int activeObjects = 0;
            for (int i = 0; i < mSwitchGroup.Switches.Count; ++i)
            {
                if (mSwitchGroup.Switches[i].gameObject.activeSelf)
                {
                    activeObjects++;
                }
            }
            int columns = mSwitchGroup.LayoutTable.columns;
            double rows = System.Math.Ceiling((float)activeObjects / (float)columns);
            float gridPaddingY = mSwitchGroup.LayoutTable.padding.y;
            // Height is rows times switch height, plus twice the truncated vertical padding per
            // row. Example: 7 active switches in 3 columns give 3 rows; with a height of 40 and
            // padding of 5, that is 120 + 30 = 150, tweened from -2.
            int height = (int)rows * mSwitchHeight + (int)gridPaddingY * (int)rows * 2;
            mTweenHeight = height;
            mCollapseTween.from = -2;
            mCollapseTween.to = mTweenHeight;
            // The last Play call sets the direction: an expanded category ends up playing forward
            // toward the full height, and a collapsed one ends up playing in reverse.
            if (!mCollapsed)
            {
                mCollapseTween.SetCurrentValueToEnd();
                mCollapseTween.PlayReverse();
                mCollapseTween.PlayForward();
            }
            else
            {
                mCollapseTween.PlayForward();
                mCollapseTween.PlayReverse();
            }
        }

        public virtual void SelectDefault()
        {
            mSelected = true;
            mSwitchGroup.SelectDefaultSwitch();
        }

        public virtual void Collapse()
        {
            if (mCollapseable)
            {
                // Expanding re-measures first, so the height reflects the switches active now, and
                // the background is shown later in OnHeightTweenFinished. Collapsing hides the
                // background at once and shrinks the height.
                if (mCollapsed)
                {
                    SetTweenData();
                    mCollapseButton.SetState("normal");
                    mCollapsed = false;
                    mCollapseTween.PlayForward();
                }
                else
                {
                    mCollapseButton.SetState("collapsed");
                    mCollapsed = true;
                    mSwitchGroup.BackgroundWidget.gameObject.SetActive(false);
                    mCollapseTween.PlayReverse();
                }
            }
        }

        private void OnAlphaTweenFinished()
        {
            // If the fade finishes while the category is collapsed, the height tween is sent back
            // toward its start.
            if (mCollapsed)
            {
                mCollapseTween.PlayReverse();
            }
        }

        private void OnHeightTweenFinished()
        {

            // After an expand, this shows the background, refreshes the container stretch to match
            // the new size, and fades the background in. If the background is already active, the
            // method returns before raising OnCategoryTweenFinished.
            if (!mCollapsed)
            {
                if (mSwitchGroup.BackgroundWidget.gameObject.activeSelf)
                {
                    return;
                }
                mSwitchGroup.BackgroundWidget.gameObject.SetActive(true);

                if (mContainerStretch != null)
                {
                    mContainerStretch.UpdateNow();
                }

                mFadeTween.ResetToBeginning();
                mFadeTween.PlayForward();
            }

            if (OnCategoryTweenFinished != null)
            {
                OnCategoryTweenFinished();
            }
        }
    }
}
