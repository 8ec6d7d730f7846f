using System;
using System.Collections.Generic;
using Game.Controllers.Base;
using Game.UIControllers.Common.Tab;
using Lib.Core.Components;
using Lib.Core.Logging;
using Lib.Core.Utils;
using Object = UnityEngine.Object;

namespace Game.UIControllers.Common.Tab
{
	/// <summary>
	/// The TabGroupManager is used to encapsulate the basic handling of Tab 
	/// selection and grouping for a set of Tabs. Using a shared base class
	/// allows us to ensure that tab groups are configured properly and
	/// simplifies the set-up process for new tab groups.
	/// 
	/// The Tab Manager sits in the Content Area and is used to group the tabs
	/// together and relay messages from User input -> Tab Pressed -> Tab 
	/// Selected -> BroadcastPropertyChange.
	/// </summary>
	public class TabGroupManager : TaldevexBehaviour 
	{
		/// <summary>
		/// A TabLevel is the hierarchy level that the Tab group belongs to in the complete structure.
		/// 
		///			Dialog 
		///				--> Tab Group 1 (Level.First)
		///					--> Content Area
		///						--> Tab Group 2 (Level.second)
		/// This level is important for handling deeper navigation flows with multiple levels of tabs
		/// as it allows you to manage when to clear down the tabs, and ultimately when a 
		/// particular tab group should handle key press events. 
		/// </summary>
		public enum TabGroupLevel
		{
			/// <summary>
			/// None is zero, so a group whose level is never set in the inspector matches only
			/// calls made with None.
			/// </summary>
			None = 0,
			First,
			Second,
			Third,
			Fourth,
			_LastDoNotUse,
		}

		public delegate void TabSelected(Tab tab);
		public event TabSelected OnTabSelectedEvent;
		public event TabSelected OnTabDoubleClicked;

		public delegate void DefaultTabSelected();
		public event DefaultTabSelected OnDefaultTabSelectedEvent;

		/// <summary>
		/// Filled in the inspector, or found from child Tab components by Init; each tab's Index is
		/// its position here.
		/// </summary>
		public Tab[] mTabs;		
		public UIGrid mLayouGrid;
		public TabGroupLevel mLevel;
		public UnityEngine.GameObject mTabPrefab;
		public bool mSelectDefaultTab = true;
		public string StartTab 
		{
			set
			{
				mStartTab = value;
			}
		}

		public bool SelectDefaultTabBool
		{
			set
			{
				mSelectDefaultTab = value;
				if(value)
					SelectDefaultTab();
			}
		}
		
		[UnityEngine.SerializeField] private bool mAllowReselection=true;

		/// <summary>
		/// A value of -1 means nothing is selected yet; OnShow and ReloadTabs index with it
		/// directly, so they expect a selection to exist.
		/// </summary>
		protected int mSelectedTabIndex = -1;

		/// <summary>
		/// Depth for newly created tab prefabs; zero means it has not been calculated yet, so the
		/// InitTabsFrom methods calculate it on first use.
		/// </summary>
		private int mNextAvailDepth;

		protected string mStartTab;
		protected int mDefaultIndex;

		private static Lib.Core.Logging.Logger log = Lib.Core.Logging.Log.GetLoggerForClass(typeof(TabGroupManager));

        private void Start()
		{
			this.Init();
		}

		/// <summary>
		/// Initialize the TabGroup Manager by retrieving all the tabs within it's object hierarchy tree. 
		/// </summary>
		public virtual void Init()
		{
			// This is taken before any tabs are created, so tabs added later sit above the
			// existing widgets of this object.
			this.mNextAvailDepth = NGUITools.CalculateNextDepth(this.gameObject);

			if(mTabs == null || mTabs.Length == 0)
			{
				this.mTabs = this.GetComponentsInChildren<Tab>(true);
			}

			if(mTabs != null && mTabs.Length > 0)
			{
				SortTabs();
				InitTabs();
				SelectDefaultTab();
			}

		}

		public void InitTabs()
		{
			if (mTabs != null && mTabs.Length > 0) 
			{
				for (int i = 0; i < this.mTabs.Length; ++i)
				{
					this.mTabs[i].Index = i;
				}

			}
			RegisterToTabEvents();
		}

		private void RegisterToTabEvents()
		{
			// Unsubscribing first means calling this more than once never adds the handlers twice,
			// so one click never selects a tab twice.
			UnregisterFromTabEvents();
			if(mTabs != null && mTabs.Length > 0)
			{
				for(int i =0; i < mTabs.Length; i++)
				{
					Tab t = mTabs[i];
					if(t != null)
					{
						t.OnTabClickedEvent += SelectTab;
						t.OnTabDoubleClicked += DoubleClickedTab;
					}
				}
			}
		}

		private void UnregisterFromTabEvents()
		{
			if(mTabs != null && mTabs.Length > 0)
			{
				for(int i =0; i < mTabs.Length; i++)
				{
					Tab t = mTabs[i];
					
					if(t != null)
					{
						t.OnTabClickedEvent -= SelectTab;
						t.OnTabDoubleClicked -= DoubleClickedTab;
					}
				}
			}
		}

		protected override void OnTaldevexDestroy()
		{
			base.OnTaldevexDestroy();
			UnregisterFromTabEvents();
		}

		public virtual void OnShow()
		{
			RegisterToTabEvents();
			// This throws if no tab is selected yet (index -1).
			mTabs[mSelectedTabIndex].OnShow();
		}
		
		public virtual void OnHide()
		{
			UnregisterFromTabEvents();
		}

		/// <summary>
		/// Initializes the tabs from a set of base controllers. This assumes that
		/// the tabs you wish to select are a sub branch of the structure defined by the 
		/// controller. For example: 
		///		
		///		ControllerA
		///			ControllerB
		///				ControllerC
		///			
		/// If a user were to call this function with a reference to controller 'A' tabs B&C
		/// would be populated. Keep in mind that the function uses the FullContextStr field
		/// to craft a valid context path to the controller from the base class. 
		/// </summary>
		/// <param name="controllers">An array of controllers to create/setup tabs for. </param>
		public virtual void InitTabsFromControllers(BaseObjectController[] controllers)
		{
			// Every tab prefab gets the same depth offset, so all created tabs share one depth
			// level.
			if( mNextAvailDepth == 0)
				this.mNextAvailDepth = NGUITools.CalculateNextDepth(this.gameObject);


			List<Tab> newTabs = new List<Tab>();
			for(int i =0; i < controllers.Length; i++)
			{
				UnityEngine.GameObject go = NGUITools.AddChild(this.mLayouGrid.gameObject, this.mTabPrefab);
				Tab tab = go.GetComponent<Tab>();

				NGUITools.AdjustDepth(go, (this.mNextAvailDepth - go.GetComponent<UIWidget>().depth));

				if(tab != null)
				{
					newTabs.Add( SetUpTab(tab, controllers[i]));	
				}
			}

			// Any tabs held before are replaced but not destroyed or unsubscribed here.
			mTabs = newTabs.ToArray();

			SortTabs();
			if(mTabs != null && mTabs.Length> 0)
			{
				InitTabs();
				if(mSelectDefaultTab)
					SelectDefaultTab();
			}
		}
		
		public void InitTabsFromData(string[] contexts)
		{
			if( mNextAvailDepth == 0)
				this.mNextAvailDepth = NGUITools.CalculateNextDepth(this.gameObject);
			
			
			List<Tab> newTabs = new List<Tab>();
			for(int i =0; i < contexts.Length; i++)
			{
				UnityEngine.GameObject go = NGUITools.AddChild(this.mLayouGrid.gameObject, this.mTabPrefab);
				Tab tab = go.GetComponent<Tab>();
				
				NGUITools.AdjustDepth(go, (this.mNextAvailDepth - go.GetComponent<UIWidget>().depth));
				if(tab != null)
				{
					newTabs.Add( SetUpTab(tab, contexts[i]));	
				}
			}

			mTabs = newTabs.ToArray();

			SortTabs();
			if(mTabs != null && mTabs.Length> 0)
			{
				InitTabs();
				if(mSelectDefaultTab)
					SelectDefaultTab();
			}
		}
		
		/// <summary>
		/// Tabs whose path is still in the list are kept, missing ones are destroyed, and new paths
		/// get new tabs. Kept tabs come first in reverse of their old order, then the new ones in
		/// list order. Example: old [A,B,C] and contexts [C,D] give [C,D], with B and A destroyed.
		/// </summary>
		public void ReloadTabs(string[] contexts)
		{
			List<Tab> newTabs = new List<Tab>();	
			List<Tab> oldTabs = new List<Tab>();
			List<string> tempContexts = new List<string>();
			
			// This assumes a tab is selected; with index -1 it throws.
			mTabs[mSelectedTabIndex].SelectTab(false);
			mSelectedTabIndex = -1;
			for( int i = 0; i < mTabs.Length; i++)
			{
				oldTabs.Add(mTabs[i]);
			}
			mTabs = null;
			
			for(int i = oldTabs.Count-1; i >= 0; i--)
			{
				bool tabNotFound = true;
				for(int j = 0; j < contexts.Length; j++)
				{
					// tempContexts stops two old tabs with the same path from both being kept.
					if(oldTabs[i].mContextPath.Path == contexts[j] && 
					   tempContexts.Contains(contexts[j]) == false)
					{
						tempContexts.Add(oldTabs[i].mContextPath.Path);
						newTabs.Add(oldTabs[i]);
						tabNotFound = false;
					}
				}
				
				if(tabNotFound)
				{
					Tab TabToRemove = oldTabs[i];
					// Removing is safe only because the loop runs backwards over oldTabs.
					oldTabs.Remove(TabToRemove);
					NGUITools.Destroy(TabToRemove.gameObject);
				}
			}
			oldTabs.Clear();
			oldTabs = null;
			
			for(int i = 0; i < contexts.Length; i++)
			{
				if(tempContexts.Contains(contexts[i]) == false)
				{
					UnityEngine.GameObject go = NGUITools.AddChild(this.mLayouGrid.gameObject, this.mTabPrefab);
					Tab tab = go.GetComponent<Tab>();
					
					NGUITools.AdjustDepth(go, (this.mNextAvailDepth - go.GetComponent<UIWidget>().depth));
					if(tab != null)
					{
						newTabs.Add( SetUpTab(tab, contexts[i]));	
					}
				}
			}
			
			mTabs = newTabs.ToArray();
			
			SortTabs();
			if(mTabs != null && mTabs.Length> 0)
			{
				InitTabs();
				SelectDefaultTab();
			}
		}

		protected virtual Tab SetUpTab(Tab tab, BaseObjectController controller)
		{
			if(tab.mContextPath != null)
			{
				tab.mContextPath.Path = controller.FullContextStr;
			}

			// The tab id is the last dotted part of the path, e.g. "A.B.StatsTab" gives
			// "StatsTab"; a path with no dot is its own id.
			string[] tokens = controller.FullContextStr.Split('.');
			if(tokens.Length > 0)
			{
				tab.mTabId = tokens[tokens.Length-1];
			}

			return tab;
		}
		
		protected virtual Tab SetUpTab(Tab tab, string contextPath)
		{
			if(tab.mContextPath != null)
			{
				tab.mContextPath.Path = contextPath;
			}
			
			string[] tokens = contextPath.Split('.');
			if(tokens.Length > 0)
			{
				tab.mTabId = tokens[tokens.Length-1];
			}
			
			return tab;
		}


		/// <summary>
		/// Sets the default state of the Tabs. Typically you'll want select
		/// the first tab in the collection with the exception of special cases 
		/// where custom tab functionality is required.
		/// </summary>
		public void SelectDefaultTab()
		{
			// mStartTab is used only when mSelectDefaultTab is false; the default-selected event
			// fires either way, even with no tabs.
			if(mTabs != null && mTabs.Length > 0 && mSelectDefaultTab) 
			{ 
				//Select the Default Tab
				SelectTab(mDefaultIndex, mLevel);
			}
			else if(!string.IsNullOrEmpty(mStartTab))
			{
				SelectTabByString(mStartTab);
			}

			if(this.OnDefaultTabSelectedEvent != null)
				OnDefaultTabSelectedEvent();
		}

		/// <summary>
		/// Selects a tab based on the tabId, e.g. StatsTab  
		/// </summary>
		/// <param name="name">The TabId of the tab you wish to select.</param>
		public void SelectTabByString(string name)
		{
			for(int i = 0; i < mTabs.Length; i++)
			{
				if(mTabs[i].mTabId == name)
				{
					SelectTab(i, mLevel);
					// Consuming the start tab turns default selection back on, so later reloads
					// pick the default index again.
					mSelectDefaultTab = true;
					mStartTab = string.Empty;
					return;
				}
			}
			mSelectDefaultTab = true;
			mStartTab = string.Empty;
			SelectTab(mDefaultIndex, mLevel);
		}

		public Tab GetTabByString(string name)
		{
			for(int i = 0 ; i < mTabs.Length; i++)
			{
				if(mTabs[i].mTabId == name)
				{
					return mTabs[i];
				}
			}

			return null;
		}
		
		public void EnableTab( string id, bool enableTab )
		{
			var tabGet = GetTabByString(id);
			if(tabGet != null) 
			{
				tabGet.mSelected.ButtonEnabled = enableTab;
			}
		}

		/// <summary>
		/// Gets the selected tab.
		/// </summary>
		/// <returns>The selected tab.</returns>
		public Tab GetSelectedTab()
		{
			// Any index of 0 or more is returned unchecked, so a stale index after the tab array
			// shrinks would throw.
			if(mSelectedTabIndex > -1) 
				return mTabs[mSelectedTabIndex];
			return null;
		}

		public Tab[] GetTabs()
		{
			return mTabs;
		}

		/// <summary>
		/// Sorts the tabs. Override this method if you have specific sorting needs
		/// beyond a simple layout grid.
		/// </summary>
		public virtual void SortTabs()
		{
			mLayouGrid.repositionNow = true;
		}

		protected virtual void DoubleClickedTab(Tab t)
		{
			if(OnTabDoubleClicked != null)
			{
				OnTabDoubleClicked.Invoke(t);
			}
		}

		/// <summary>
		/// Select the specified Tab. All tabs are managed by index, and the 
		/// currently selected tab is tracked as mSelectedTabIndex. Tabs are 
		/// initially placed in a particular order in the TabGroup and typically
		/// should not be re-arranged unless there is a strict ux requirement for 
		/// such a thing. 
		/// </summary>
		/// <param name="tab">The tab to select</param>
		/// <param name="level">The level for the TabGroupManager.</param>
		protected virtual void SelectTab(int tab, TabGroupLevel level)
		{
			// A call with no tabs runs Init, which can call back into SelectTab through
			// SelectDefaultTab.
			if(this.mTabs == null || this.mTabs.Length == 0)
			{
				this.Init();
			}
		
			// A call for another level is ignored, so only the group at the matching level reacts.
			if(level == this.mLevel)
			{
				// With reselection off, a click on the current tab does not raise
				// OnTabSelectedEvent again.
				if(mAllowReselection == false && mSelectedTabIndex == tab)
				{
					return;
				}
				
				if(tab < 0 || tab >= mTabs.Length)
				{
					if(this == null || this.gameObject == null)
					{
						log.Error("This object is disposed.");
					}
					else
					{
						log.Error(
							"Unable to select tab ",
							tab, ". mTabs.Length: ", mTabs.Length,
							", Path: ", StringUtil.EmptyStringBuilder.AppendHierarchy(this.gameObject, '/')
						);
					}
					
					log.Remote(
						"ERROR.TabGroupManager.SelectTab",
						"Unable to select tab as tab is outside of valid range"
					);
					
					return;
				}
				
				// The range check guards against an index left over from a larger tab array.
				if(mSelectedTabIndex >= 0 && mSelectedTabIndex < mTabs.Length)
				{
					mTabs[mSelectedTabIndex].SelectTab(false);
				}

				mTabs[tab].SelectTab(true);
				mSelectedTabIndex = tab;

				if(this.OnTabSelectedEvent != null)
				{
					this.OnTabSelectedEvent(this.mTabs[mSelectedTabIndex]);
				}
			}
		}
	}
}
