/*
 * One tab of a tab group: a click reports the tab's index and level to listeners, and SelectTab
 * shows or hides its content. Content is either an existing object toggled on and off, or a prefab
 * instantiated on first selection under mContentContainer, anchored to it and wired back to this
 * tab and the dialog controller; later selections then toggle it like existing content. Label
 * colours switch to mLabelSelectedColour when selected and back to colours recorded in Awake.
 * Opening another tab by id goes through mTabGroupManager.
 */
using System.Collections.Generic;

using UnityEngine;

using Game.Entity;
using Game.UIControllers.Common.MultiStateButton;

using Lib.Core.Components;
using Lib.Core.Utils;
using Lib.Engine.Audio;
using Lib.Engine.UIManagement;
using Lib.Engine.Components;

namespace Game.UIControllers.Common.Tab
{
	public class Tab : TaldevexBehaviour
	{
		public delegate void                                TabClicked( int tabIndex, TabGroupManager.TabGroupLevel level );
        public delegate void TabDoubleClicked( Tab tab );
        public delegate void TabSelected( Tab t, bool opened );

        public MultiStateButton.MultiStateButton			mSelected;
        public ContextPathComponent                         mContextPath;
        public TabGroupManager.TabGroupLevel				mLevel;
        public GameObject									mContentPrefab;
        public GameObject 									mContentContainer;
        public GameObject									mTabContent;
        public event TabClicked								OnTabClickedEvent;
        public string										mTabId;
        public TabGroupManager								mTabGroupManager;
        public DialogController								mDialogController;
        public TabContent                                   mTabContentScript;
        public UILabel[]                                    mLabel;
        public Color                                        mLabelSelectedColour;
        public event TabDoubleClicked                       OnTabDoubleClicked;
        public event TabSelected                            OnTabOpenedEvent;
        public string                                       mScriptTriggerKey;

        public static string OBJECT_SELECTED_CONTEXT = "selectedContext";

        /// <summary>
        /// Set through Index and passed unchanged to OnTabClickedEvent listeners.
        /// </summary>
        private int                                         mSelectedTabIndex;
        protected float                                     mLastClickTime;
        protected List<Color>                               mLabelDefaultColour;

		public int Index
		{
			set { mSelectedTabIndex = value; }
		}

        /// <summary>
        /// A selected colour with all four channels zero means no recolouring; otherwise each
        /// non-null label's colour is recorded, in label order, for SelectTab to restore. mLabel
        /// must not be null.
        /// </summary>
        protected virtual void Awake()
        {
            mLastClickTime = 0;
            if (mLabel.Length > 0 )
            {
                if (mLabelSelectedColour.r != 0 || mLabelSelectedColour.g != 0 || mLabelSelectedColour.b != 0 || mLabelSelectedColour.a != 0 )
                {
                    mLabelDefaultColour = new List<Color>();
                    for (int i = 0; i < mLabel.Length; ++i)
                    {
                        if(mLabel[i] != null)
                        mLabelDefaultColour.Add(mLabel[i].color);
                    }
                }
            }
        }

        public virtual void SelectTab( bool selected )
		{
			mSelected.Selected = selected;			

			// Existing content hears OnTabContentEnabled or OnTabContentDisabled before it is
			// activated or deactivated; its TabContent is looked up once among its children and
			// cached.
			if ( mTabContent != null )
            {
                if (mTabContentScript == null)
                {
                    mTabContentScript = mTabContent.GetComponentInChildren<TabContent>();
                }

                if (mTabContentScript != null)
                {
                    if (selected)
                    {
                        mTabContentScript.OnTabContentEnabled();
                    }
                    else
                    {
                        mTabContentScript.OnTabContentDisabled();
                    }
                }

				mTabContent.SetActive( selected );
            }
			else if ( selected && mContentPrefab != null )
			{
                // The script trigger fires only when instantiating, and only when a key is set and
                // the trigger system exists.
                if (!string.IsNullOrEmpty(mScriptTriggerKey) && Singleton<RootView>.Inst.BaseControl != null && Singleton<RootView>.Inst.BaseControl.ScriptTriggerSystem != null)
                {
                    Singleton<RootView>.Inst.BaseControl.ScriptTriggerSystem.Trigger(mScriptTriggerKey);
                }
                mTabContent = NGUITools.AddChild( mContentContainer, mContentPrefab );
                // Content is placed at the next free depth computed from this tab's widgets.
                int depth = NGUITools.CalculateNextDepth(this.gameObject);
                NGUITools.AdjustDepth(mTabContent, depth);

                var tabContentScript = mTabContent.GetComponent<TabContent>();
                mTabContentScript = tabContentScript;

                if (tabContentScript != null)
                {
                	// A root widget is anchored to the container with zero offsets; otherwise any
                	// UIStretch and UIAnchor are pointed at the container and enabled.
                	if ( tabContentScript.mRootWidget != null )
                	{
						tabContentScript.mRootWidget.SetAnchor( mContentContainer, 0, 0, 0, 0 );
                	}
                	else
                	{
                        if(tabContentScript.mRootStretch != null)
                        {
                            tabContentScript.mRootStretch.container = mContentContainer;
                            tabContentScript.mRootStretch.enabled = true;
                        }

                        if (tabContentScript.mRootAnchor != null)
                        {
                            tabContentScript.mRootAnchor.container = mContentContainer;
                            tabContentScript.mRootAnchor.enabled = true;
                        }
                	}

					// Newly created content is not sent OnTabContentEnabled; it only receives the
					// controller and back reference here.
					tabContentScript.mDialogController = mDialogController;
                    tabContentScript.mTab = this;
                 }
			}
            if (mLabel.Length > 0)
            {
                if (mLabelSelectedColour.r != 0 || mLabelSelectedColour.g != 0 || mLabelSelectedColour.b != 0 || mLabelSelectedColour.a != 0)
                {
                    if (selected == true)
                    {

                        for (int i = 0; i < mLabel.Length; ++i)
                        {
                            if (mLabel[i] != null)
                            {
                                mLabel[i].color = mLabelSelectedColour;
                            }
                        }
                    }
                    else
                    {
                         // k walks the recorded colours while j skips null labels, matching how
                         // Awake filled the list, so the labels must not have changed since Awake.
                         int k = 0;
                         for (int j=0; j<mLabel.Length; ++j)
                        {
                            if(mLabel[j] != null)
                            mLabel[j].color = mLabelDefaultColour[k++];
                        } 
                    
                    }
                }
            }

            // Raised on both selection and deselection, with the new state.
            if (OnTabOpenedEvent != null)
            {
                OnTabOpenedEvent(this, selected);
            }
		}
		
		public virtual void OnTabClicked()
		{			
			Singleton<Lib.Engine.Audio.AudioEngine>.Inst.Play(Singleton<Lib.Engine.Audio.AudioEngine>.Inst.GetSoundFromBankName("uitab", null));

            // A click within 0.4 seconds of the previous one counts as a double click and replaces
            // the single-click event: clicks at 1.0 and 1.3 give a double click, at 1.0 and 1.5
            // two single clicks. The time is recorded on every click, so a quick third click is
            // another double click.
            if (Time.time - mLastClickTime < 0.4f)
            {
                OnTabDoubleClick();
            }
            else if ( OnTabClickedEvent != null )
            {
                OnTabClickedEvent( mSelectedTabIndex, mLevel );
            }

            mLastClickTime = Time.time;
		}

        protected void OnTabDoubleClick()
        {
            if (OnTabDoubleClicked != null)
            {
                OnTabDoubleClicked(this);
            }
        }

        public void OpenTab(string id)
		{
			mTabGroupManager.SelectTabByString( id );
		}

        public void OnShow()
        {
            // mTabContent must exist; only a TabContent on its root object is notified.
            TabContent content = mTabContent.GetComponent<TabContent>();
            if (content != null)
            {
                content.OnShow();
            }
        }
	}
}
