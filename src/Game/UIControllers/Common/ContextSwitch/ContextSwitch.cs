/*
 * A selectable switch tied either to a context path or to a BaseObjectController. An Init overload
 * sets it up: it points mSwitchContextPath at the switch's context, stores the details panel and
 * category, and derives SwitchId from the path when none is set. SelectSwitch drives the
 * MultiStateButton and, when selected, points the details panel at the same context.
 * OnSwitchClicked reports clicks through static events shared by all switches, and OpenTab asks
 * the owning SwitchGroup to select another switch by id.
 */
using Game.Controllers;
using Game.Entity;
using Game.UIControllers.Common.MultiStateButton;
using Lib.Core.Components;
using Lib.Core.Utils;
using Lib.Engine.Components;
using UnityEngine;
using Lib.Engine.Script;
using Lib.Engine.UIManagement;

namespace Game.UIControllers.Common.ContextSwitch
{
	public class ContextSwitch : TaldevexBehaviour
	{
		
		/// <summary>
		/// Static, so one subscriber hears every switch; the arguments are the switch's Index, its
		/// group level and its category.
		/// </summary>
		public delegate void SwitchClickedEvent(int switchIndex, SwitchGroup.SWITCH_GROUP level, string category);
		public static event SwitchClickedEvent OnSwitchClickedEvent;

        public delegate void SwitchDoubleClickEvent(int switchIndex, SwitchGroup.SWITCH_GROUP level, string category);
        public static event SwitchDoubleClickEvent OnSwitchDoubleClickedEvent;

        [SerializeField]
        private string mSwitchId = null;
		[SerializeField]
		protected global::Game.UIControllers.Common.MultiStateButton.MultiStateButton mSelected = null;
		[SerializeField]
		protected ContextPathComponent mDetailsPanelContextPath = null;
		[SerializeField]
		protected ContextPathComponent mSwitchContextPath = null;
		[SerializeField]
		protected SwitchGroup.SWITCH_GROUP mLevel;
        [SerializeField]
		protected SwitchGroup mSwitchGroupManager = null;
		[SerializeField]
		protected DialogController mDialogController = null;
		[SerializeField]
		protected UIDragScrollView mScroller = null;
        [SerializeField]
        protected ScriptIDComponent mScriptId = null;
        
        [SerializeField]
        private ContextPathComponent mPlatformPath;

        private int mSelectedTabIndex = 0;

		private string mCategory = null;

		protected string mContextPath = null;

		protected global::Game.Controllers.Base.BaseObjectController mController = null;

        private float mLastClickTime = 0;

		/// <summary>
		/// The setter here calls DebugUtils.Break and stores nothing; because the property is
		/// virtual, a derived class can accept a controller.
		/// </summary>
		public virtual global::Game.Controllers.Base.BaseObjectController Controller
		{
			set
			{
				DebugUtils.Break("Base Class does not allow setting");
			}
			get
			{
				return mController;
			}
		}

        public string PlatformPath
        {
            set
            {
                if (mPlatformPath != null)
                {
                    mPlatformPath.Path = value;
                }
            }
        }

		public global::Game.UIControllers.Common.MultiStateButton.MultiStateButton Selected
		{
			get
			{
				return mSelected;
			}
		}

		public ContextPathComponent DetailsPanelContextPath
		{
			get
			{
				return mDetailsPanelContextPath;
			}
		}

		public ContextPathComponent SwitchContextPath
		{
			get
			{
				return mSwitchContextPath;
			}
		}

		public SwitchGroup.SWITCH_GROUP Level
		{
			get
			{
				return mLevel;
			}
		}

		public SwitchGroup SwitchGroupManager
		{
			get
			{
				return mSwitchGroupManager;
			}
			set
			{
				mSwitchGroupManager = value;
			}
		}

		public DialogController DialogController
		{
			get
			{
				return mDialogController;
			}
		}

		public UIDragScrollView Scroller
		{
			get
			{
				return mScroller;
			}
		}

        public string SwitchId
        {
            get
            {
                return mSwitchId;
            }
            // The id is also copied to the ScriptIDComponent when one is assigned, which keeps
            // both ids in step.
            set
            {
                mSwitchId = value;

                if (mScriptId != null)
                {
                    mScriptId.ScriptID = value;
                }
            }
        }

		public string ContextPath
		{
			get
			{
				return mContextPath;
			}
		}

		public string Category
		{
			get
			{
				return mCategory;
			}
		}

		public int Index
		{
			get
			{
				return mSelectedTabIndex;
			}
			set
			{
				mSelectedTabIndex = value;
			}
		}

		public virtual void Init(string contextPath, ContextPathComponent detailsPanel, string category)
		{
			mContextPath = contextPath;
			mSwitchContextPath.Path = contextPath;
			mDetailsPanelContextPath = detailsPanel;
			mCategory = category;
            // Because the click clock starts at Init, a first click within 0.4 s of Init is
            // reported as a double click.
            mLastClickTime = Time.time;

		    if (string.IsNullOrEmpty(SwitchId))
		    {
		        // Uses the last dot-separated segment of the path, so a.b.c gives the id c.
		        string[] splits = contextPath.Split('.');

		        if (splits.Length > 0)
		        {
		            SwitchId = splits[splits.Length - 1];
		        }
		    }
        }

		public virtual void Init(global::Game.Controllers.Base.BaseObjectController controller, ContextPathComponent detailsPanel, string category)
		{
			mController = controller;
			mSwitchContextPath.Path = controller.FullContextStr;
			mDetailsPanelContextPath = detailsPanel;
			mCategory = category;

		    if (string.IsNullOrEmpty(SwitchId))
		    {
		        string[] splits = controller.FullContextStr.Split('.');

		        if (splits.Length > 0)
		        {
		            SwitchId = splits[splits.Length - 1];
		        }
		    }
        }

		public virtual void SelectSwitch(bool selected)
		{
			mSelected.Selected = selected;
			if (selected)
			{
                // A controller's context takes precedence over the stored path; deselecting only
                // updates the button.
                if (mController != null)
                {
					mDetailsPanelContextPath.Path = mController.FullContextStr;
                }
				else if (mContextPath != null)
				{
				    mDetailsPanelContextPath.Path = mContextPath;
				}
			}
		}

		public virtual void OnSwitchClicked()
		{
            // Clicks less than 0.4 s apart count as a double click and raise only the double-click
            // event. With clicks at 10.0 and 10.3 s the second is a double; at 10.0 and 10.5 s it
            // is a single click. The time is updated on every click, so a quick third click also
            // counts as a double.
            if (Time.time - mLastClickTime < .4f)
                {
                    if (OnSwitchDoubleClickedEvent != null)
                        OnSwitchDoubleClickedEvent(mSelectedTabIndex, mLevel, mCategory);
                }
                else if (OnSwitchClickedEvent != null)
                {
                    OnSwitchClickedEvent(mSelectedTabIndex, mLevel, mCategory);
                }
            mLastClickTime = Time.time;

		}

        public void OpenTab(string id)
        {
            mSwitchGroupManager.SelectSwitchByString(id);
        }

	}
}
