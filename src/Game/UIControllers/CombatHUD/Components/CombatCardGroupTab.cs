/*
 * Drives one group tab widget. The Group setter stores the group and shows its 1-based number.
 * Start hooks the button's click to a static event that carries that group. The anchor methods pin
 * the widget's left and right edges to given transforms. A solo update swaps between the small and
 * large sprites and plays the height tween backward or forward, after switching anchors to
 * per-frame updates. Disabling hides the tab through alpha 0 and turns the button off.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using Game.UIControllers;
using Game.UIControllers.Common;
using Lib.Core.Components;

namespace Game.UIControllers.CombatHUD.Components
{
    public class CombatCardGroupTab : TaldevexBehaviour
    {
        public delegate void OnCombatCardTabClicked(CombatCardGroupManager.GROUPS group);
        /// <summary>
        /// All tabs share this static event. Subscribers tell tabs apart by the group argument.
        /// </summary>
        public static event OnCombatCardTabClicked onCombatCardTabClicked;

        // Properties ..........................
        public CombatCardGroupManager.GROUPS Group
        {
            get { return mGroup; }
            // Setting the group also writes the label, so mGroupLabel must be assigned before Init
            // sets Group.
            set { mGroup = value; mGroupLabel.text = ((int)value+1).ToString();  } 
        }

        // Monobehaviour Interface .............
        void Start()
        {
            // The handler is found by its method name, so renaming OnTabClicked breaks the click.
            // The delegate is kept in a field so that destroy can remove the same instance.
            mTabClicked = new EventDelegate(this, "OnTabClicked");
            mButton.onClick.Add(mTabClicked);
        }

        // Operations ..........................
        public void UpdateLeftMostAnchorTarget(Transform t)
        {
			mWidget.leftAnchor.target = t;
			// The anchors are reset and then updated, so the new target takes effect at once
			// rather than on the next anchor pass.
			mWidget.ResetAnchors();
			mWidget.UpdateAnchors();
        }

        public void UpdateRightMostAnchorTarget(Transform t)
        {
			mWidget.rightAnchor.target = t;
			mWidget.ResetAnchors();
			mWidget.UpdateAnchors();
        }

        // Monobehaviour Interface .............
        protected override void OnTaldevexDestroy()
        {
            base.OnTaldevexDestroy();
            // mTabClicked is only created in Start, so a tab destroyed before Start has nothing to
            // remove.
            if (mButton != null && mTabClicked != null)
            {
                mButton.onClick.Remove(mTabClicked);
            }
        }

        public void UpdateHeightForSoloGroups(bool solo)
        {
            // Anchors switch to per-frame updates before the tween starts, so the anchored widgets
            // follow the height as it changes.
            SetAnchorOnUpdate();
            OnTweenStart(solo);
            if (solo)
            {
                // Solo plays the tween backward toward its start height, and non-solo plays it
                // forward. The sprite is swapped at the start, not at the end.
                mTweenHeight.PlayReverse();
            }
            else
            {
                mTweenHeight.PlayForward();
            }
        }

        public void EnableTab(bool enable)
        {
            mButton.enabled = enable;
            if (!enable)
            {
                // Alpha 0 hides the tab without deactivating it, so its anchors keep working while
                // clicks are off through mButton.enabled.
                mBGSprite.alpha = 0;
                mGroupLabel.alpha = 0;
            }
            else
            {
                mBGSprite.alpha = 1;
                mGroupLabel.alpha = 1;
            }
        }

        private void OnTweenStart(bool solo)
        {
            if (solo)
            {
                mBGSprite.spriteName = mSmallTabSprite;
            }
            else
            {
                mBGSprite.spriteName = mLargeTabSprite;
            }
        }

        private void OnTabClicked()
        {
            // The null check skips raising the event when no one has subscribed.
            if (CombatCardGroupTab.onCombatCardTabClicked != null) onCombatCardTabClicked(mGroup);
        }

        public void SetAnchorOnUpdate()
        {
            if (mWidget != null)
            {
                mWidget.updateAnchors = UIRect.AnchorUpdate.OnUpdate;
            }
            if (mLabelWidget != null)
            {
                mLabelWidget.updateAnchors = UIRect.AnchorUpdate.OnUpdate;
            }
            if (mNumContainerWidget != null)
            {
                mNumContainerWidget.updateAnchors = UIRect.AnchorUpdate.OnUpdate;
            }
        }

        public void SetAnchorOnEnable()
        {
            if (mWidget != null)
            {
                // Unlike the label and the number container, mWidget gets no immediate
                // UpdateAnchors here.
                mWidget.updateAnchors = UIRect.AnchorUpdate.OnEnable;
            }
            if (mLabelWidget != null)
            {
                mLabelWidget.updateAnchors = UIRect.AnchorUpdate.OnEnable;
                mLabelWidget.UpdateAnchors();
            }
            if (mNumContainerWidget != null)
            {
                mNumContainerWidget.updateAnchors = UIRect.AnchorUpdate.OnEnable;
                mNumContainerWidget.UpdateAnchors();
            }
        }

        // Member Data .........................
        public UIButton mButton;
        public UISprite mBGSprite;
        public String mSmallTabSprite = "ui_button_tab_combatcard_small";
        public String mLargeTabSprite = "ui_button_tab_combatcard_large";
        public UIWidget mWidget;
        public UILabel mGroupLabel;
        public TweenHeight mTweenHeight;
        public UnityEngine.Color mDisabled;
        public UIWidget mLabelWidget;
        public UIWidget mNumContainerWidget;
        private CombatCardGroupManager.GROUPS mGroup;

        private EventDelegate mTabClicked;
    }
}
