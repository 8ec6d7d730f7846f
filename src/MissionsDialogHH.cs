/*
 * Runs a missions dialog that lists mission entries as child items, shows the selected mission's
 * details and reward, and routes claim, start, find and help buttons to the missions controller.
 * Init hooks the controller's change event to LoadMissionList, which gathers visible missions and
 * unmatched timers from game data. The first load builds the list and fades it in. Later loads
 * remove stale items first and add new ones only after every removal has reported back through
 * OnTabRemoved. SortList gives each item a packed sortable name and picks a default selection, and
 * SetDisplayContext points the detail panel at the chosen mission's data path. A bind event
 * triggers a reward table reposition one frame later through Update.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using Lib.Core;
using Lib.Core.Utils;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Engine.Audio;
using Lib.Engine.Components;
using Lib.Engine.GameData;
using Lib.Engine.UIManagement;
using Game.Controllers.Base;
using Game.Entity;
using Game.UIControllers;
using Game.UIControllers.Common.MultiStateButton;
using Game.Workers.Meta;

public class MissionsDialogHH : DialogController 
{
	private static Logger log = Log.GetLoggerForClass(typeof(MissionsDialogHH));

	//
	// Inspector setup
	//
	
	public  const   string      ID_ROOT 	 		    = "root";
	public  const   string      ID_ACTIVE 	 		= "active";
	public	const	string		ID_REPLAY			= "replay";
								
	public  const   string      TITLE_ROOT 	 		= "[/s.gameobjects_missions]";
	public  const   string      TITLE_ACTIVE     	= "[/s.gameobjects_activeMissions]";
	public	const	string		TITLE_REPLAY		= "[/s.gameobjects_replayMissions]";							
	
	private const   float       FADE_DELAY          = 0.1f;
	private const	string		MISSION_TYPE_DEFAULT	= "default";

	/// <summary>
	/// Order prefixes used by SortList, where a lower index sorts earlier. Completed timed, script
	/// and combat missions (0 to 2) and other completed ones (3) come before visible or read ones
	/// (4 to 7), and entries missing state or category go last at 99.
	/// </summary>
	private static int           TIMED_COMPLETE_ORDER_INDEX  = 0;
    private static int           SCRIPT_COMPLETE_ORDER_INDEX = 1;
    private static int           COMBAT_COMPLETE_ORDER_INDEX = 2;
	
	private static int           TIMED_ORDER_INDEX           = 4;
	private static int           COMPLETE_ORDER_INDEX        = 3;
	private static int           SCRIPT_ORDER_INDEX          = 5;
	private static int           COMBAT_ORDER_INDEX          = 6;
	private static int           BASEFLEET_ORDER_INDEX       = 7;
	private static int           MAX_ORDER_INDEX             = 99;

	[SerializeField] 
	private   UIWidget           mRootTable; 
	
	[SerializeField]           
	private   UILabel            mTitleText; 
	
	[SerializeField]           
	private   GameObject         mBody;      
	
	[SerializeField]           
	private   GameObject         mDisplay;   
	
	[SerializeField]           
	private   UITable            mTabList;

	[SerializeField]           
	private   MultiStateButton   mBackButton;

	[SerializeField]           
	private   GameObject         mListItemPrefab;    

	[SerializeField]           
	private   GameObject         mListItemTimerPrefab;    
	
	[SerializeField]           
	private   UILabel            mMissionName;       
	
	[SerializeField]           
	private   UILabel            mEmptyMissionName;       
	
	[SerializeField]           
	private   UILabel            mDescription;       
	
	[SerializeField]           
	private   UILabel            mConditions;   
	
	[SerializeField]									
	private	  UITable			 m_RewardTable;

	[SerializeField]									
	private	  GameObject		 mRewardItem;   
	
	[SerializeField]									
	private	  UILabel			 mRewardAmberAmountLabel;
	    
	[SerializeField]									
	private	  ContextBindDispatchComponent		 m_AmberModifierBindDispatch;

	[SerializeField]									
	private	  ContextBindDispatchComponent		 m_BindDispatch;

	/// <summary>
	/// Current page. Because it starts at ID_ROOT, SelectPage ignores a first request for the root
	/// page.
	/// </summary>
	private   string 								mPage								= ID_ROOT;
	/// <summary>
	/// Id of the selected item. OnTabWithIdClick ignores a repeat click on it, and ReloadActiveList
	/// clears it.
	/// </summary>
	private   string 								mSelectedTab						= string.Empty;
	protected Dictionary<string, MissionHHItemController> mListActiveItems				= null;
	protected Dictionary<string, MissionHHItemController> mListReplayableItems			= null;
	protected List<MissionHHItemController>               mMissionList                  = null;
	/// <summary>
	/// Count of non-complete missions from the last load. The value -1 marks that no load has
	/// happened, so the first load plays no new-mission sound.
	/// </summary>
	private	  int									mNumMissions						= -1;
	/// <summary>
	/// Number of list items alive, published to hud.missionsinlist. It rises for each added item
	/// and falls for each destroyed one.
	/// </summary>
	private	  int									mNumMissionsInList					= 0;
	private	  bool									mActiveListInitialised				= false;
	private	  TweenAlpha							mDisplayTween						= null;
	private	  UIWidget								mDisplayWidget						= null;
	/// <summary>
	/// Ids of items whose removal has not finished yet; pending additions wait until this is empty.
	/// </summary>
	private   List<string>							mForRemoval							= null;
	/// <summary>
	/// Context paths kept by ReloadActiveList for AddPendingItems, set to null once they have been
	/// added.
	/// </summary>
	private   string[]								mToAdd								= null;
	private   string[]								mTimersToAdd						= null;
	/// <summary>
	/// Id of the item to select by default. Init sets it from the starting id, and SortList
	/// replaces it with the first sorted entry when it is unset or not listed.
	/// </summary>
	private   string								mDefaultKey							= string.Empty;
	private	  Game.Controllers.Base.MissionsController  mMissionController			= null;
	/// <summary>
	/// Data path of the mission shown in the detail panel. SetDisplayContext sets it, and the help
	/// and amber reward code read it.
	/// </summary>
	private	  string								mMissionContextPath					= string.Empty;
	
	private List<SoundInitParams>                   mSoundInitParams_MissionSlideIns	= null;
	
	/// <summary>
	/// Flag and frame count that Update uses to delay the reward table layout by one frame.
	/// </summary>
	private bool									mNeedsReposition					= false;
	private	int										mFrameCounter						= 0;
	
	/// <summary>
	/// A value of -1 means the next item depth must be computed from this dialog before items are
	/// added.
	/// </summary>
	private int										mNextDepth							= -1;

	//
	// Method overridden from DialogController
	//
	protected override void Awake()
	{
		base.Awake();
		
		// Created here because ReloadActiveList and OnTabRemoved use it; the item dictionaries are
		// only created in Init.
		mForRemoval = new List<string>();
	}
	
	void Update()
	{
		// After RepositionTable, the first Update only counts a frame. The next one repositions
		// the reward table and disables the component, so Update stops until RepositionTable
		// enables it again.
		if (mNeedsReposition == true)
		{
			if (mFrameCounter > 0)
			{
				if (m_RewardTable != null)
				{
					m_RewardTable.Reposition();		
				}
				
				this.enabled = false;
			}
			else
			{
				mFrameCounter++;
			}
		}
	}

	public void Init(string page = ID_ACTIVE, string startingId = "")
	{
		mMissionController = Singleton<RootView>.Inst.BaseControl.FindFirstObj<MissionsController>();
		
		mDisplayTween  = mDisplay.GetComponent<TweenAlpha>();
		mDisplayWidget = mDisplay.GetComponent<UIWidget>();
		
		// New dictionaries are created on every Init. Items are keyed by mission id, which is the
		// last segment of their context path.
		mListActiveItems    		 = new Dictionary<string, MissionHHItemController>(); 
		mListReplayableItems         = new Dictionary<string, MissionHHItemController>();
		mMissionList			     = new List<MissionHHItemController>();

        // The depth computed here is used by every item LoadMissionList adds below. It is reset to
        // -1 at the end of Init, so later items compute it again.
        if (mNextDepth == -1)
        {
            mNextDepth = NGUITools.CalculateNextDepth(this.gameObject);
        }

        if (mMissionController != null)
        {
            // Drops an earlier OnMissionsChanged subscription, so calling Init again does not run
            // LoadMissionList twice for each change.
            mMissionController.OnMissionsChanged -= LoadMissionList;
            mMissionController = null;
        }

        mMissionController = Singleton<RootView>.Inst.BaseControl.FindFirstObj<MissionsController>();
        mMissionController.OnMissionsChanged += LoadMissionList;
        mMissionController.OnMissionsClaimed += ClearDisplay;
		
        // The starting id is stored before loading so SelectDefaultItem can open that mission once
        // the list exists.
        mDefaultKey = startingId;
        // SelectPage runs before the list exists and passes no id, so the active or replay page
        // starts with the empty mission view.
        SelectPage(page, string.Empty);		
        LoadMissionList();
        
        if (m_BindDispatch != null)
        {
	        // Removing before adding keeps a single subscription when Init runs more than once.
	        m_BindDispatch.OnBindUpdate -= RepositionTable;
	        m_BindDispatch.OnBindUpdate += RepositionTable;
        }
        
        if (m_AmberModifierBindDispatch != null)
        {
	        m_AmberModifierBindDispatch.OnBindUpdate -= OnAmberModifierBindUpdate;
	        m_AmberModifierBindDispatch.OnBindUpdate += OnAmberModifierBindUpdate;
        }
        mNextDepth = -1;
	}
	
	/// <summary>
	/// Called from Init and on every OnMissionsChanged. It builds the mission and timer path lists,
	/// then either creates the list or compares it against the current items.
	/// </summary>
	private void LoadMissionList()
	{
		//---------------------- Loading Active Missions ---------------------- 
		
		// Versions of the context paths for ease of use elsewhere
		List<string> activeList		 = new List<string>();
		
		int activeCount = 0;
		
		// Make sure we only get Active missions - i.e. ignore timed missions
		foreach(string childKey in mMissionController.CurrentContext.Keys) 
		{ 
			// A key counts when it contains MIS_ or SCRIPT_ and its state is set and is neither
			// claim nor hide. Each such key becomes a full path in activeList, and only those not
			// complete add to the count.
			if (childKey.Contains("MIS_") || childKey.Contains("SCRIPT_"))
			{	
		    	Lib.Engine.GameData.Context missionData = mMissionController.CurrentContext.Get(childKey);
				
				string state;
				
				if (missionData.TryGetValue("state", out state))
				{
					if (!string.IsNullOrEmpty(state) == true)
					{
				    	if ((state != "claim") && (state != "hide"))
				    	{
							activeList.Add(mMissionController.FullContextStr + "." + childKey);
				    		if (state != "complete")
					    	{                    
						    	activeCount++;
						    }
				    	}
					}
				}
			}
		}
		
		// Plays the new-mission sound only when the non-complete count grows, for example from 3
		// to 4; the -1 start value skips the first load.
		if ((mNumMissions >= 0) && (activeCount > mNumMissions))
		{
			Singleton<AudioEngine>.Inst.Play(Singleton<AudioEngine>.Inst.GetSoundFromBankName("uimissionnew"));	
		}
		
		List<string> timedMissionList		 = new List<string>();
		
		List<TimedMissionController> controllers = Singleton<RootView>.Inst.BaseControl.FindAllObjectsOf<TimedMissionController>();
		
		foreach (TimedMissionController timer in controllers)
		{
			// A timer counts only while it is running and not one-off. A timer whose MissionId
			// matches the end of any active path is already shown through that mission, so it is
			// skipped.
			if ((timer.TimedOut == false) && (timer.IsOneOff == false))
			{
				bool found = false;
				
				if (string.IsNullOrEmpty(timer.MissionId) == false)
				{
				    foreach (string context in activeList)
				    {
				       	if (context.EndsWith(timer.MissionId))
				       	{
				       		found = true;
				       		break;
				       	}
				    }
				}
				
				if (found == false)
				{
					timedMissionList.Add(timer.FullContextStr);
				}
			}
		}
		
		mNumMissions = activeCount;
		
		// Workout what to do with the lists
		if (mActiveListInitialised == false)
		{
			InitActiveListFromData(activeList.ToArray(), timedMissionList.ToArray());
			
			mActiveListInitialised = true;
			
			FadeItemsIn();
		}
		else
		{
			ReloadActiveList(activeList.ToArray(), timedMissionList.ToArray());
		}
		
		Singleton<GameEventManager>.Inst.RemoveMissionsFromNotifications();
		mTabList.repositionNow = true;
	}
	
	private void InitActiveListFromData(string[] activeContextList, string[] timerContextList)
	{
		// Pass our lists to process
		for (int i = 0; i < activeContextList.Length; i++)
		{
			// The id is the last dot-separated segment, so a path ending in .MIS_4 gives MIS_4.
			// Ids must be unique, because AddListItem adds each one to a dictionary.
			string[] dataPath = activeContextList[i].Split(new char[]{'.'});
			
			AddListItem(false, activeContextList[i], dataPath[dataPath.Length - 1]);
			
			mNumMissionsInList++;
		}
		
		for (int i = 0; i < timerContextList.Length; i++)
		{
			string[] dataPath = timerContextList[i].Split(new char[]{'.'});
			
			AddListItem(true, timerContextList[i], dataPath[dataPath.Length - 1]);
			
			mNumMissionsInList++;
		}
		
		Lib.Engine.GameData.Context.Root["hud.missionsinlist"] = mNumMissionsInList;
		

		if (mListActiveItems != null)
        {
		    SortList(mListActiveItems);
        }
        else
        {
            log.Warn("Attempting to sort a null item list");
        }

		// Ensure we have a default mission to select, either one to open to or the first one
		// in the list
		SelectDefaultItem();
	}
	
	/// <summary>
	/// Triggers the stored default item's OnClick, looking among active items first and then
	/// replayable ones. With no key or no match, nothing is selected.
	/// </summary>
	private void SelectDefaultItem()
	{
		// Ensure we have a default mission to select, either one to open to or the first one
		// in the list
		if (string.IsNullOrEmpty(mDefaultKey) == false && mListActiveItems != null && mListActiveItems.ContainsKey(mDefaultKey) == true)
		{
			// Select default mission...
			mListActiveItems[mDefaultKey].OnClick();
		}
		else if (string.IsNullOrEmpty(mDefaultKey) == false && mListReplayableItems != null && mListReplayableItems.ContainsKey(mDefaultKey) == true)
		{
			// Select default mission...
			mListReplayableItems[mDefaultKey].OnClick();		
		}
	}
	
	/// <summary>
	/// Reads type.missionType under the given id in the missions context and returns "default" when
	/// the value is absent.
	/// </summary>
	public string GetMissionTypeFromContext(string id)
	{
		string type;
		
		Lib.Engine.GameData.Context context = Lib.Engine.GameData.Context.Root.Get(mMissionController.FullContextStr + "." + id);
		
		if (context.TryGetValue("type.missionType", out type) == false)
		{
			type = MISSION_TYPE_DEFAULT;
		}		
		
		return type;
	}
	
	/// <summary>
	/// Compares the current items with the new lists. An item is removed when its key is in neither
	/// list, and items for paths not yet listed are added after every removal has finished.
	/// </summary>
	private void ReloadActiveList(string[] activeList, string[] timerContextList)
	{
		mSelectedTab  = string.Empty;
		// Clearing the default key lets SortList pick the first sorted entry again after the
		// update.
		mDefaultKey   = string.Empty;

		// We have to determine which Tabs need to be removed - those in the current Tab list but not 
		// in the updated active context list
		
 		foreach(KeyValuePair<string, MissionHHItemController> activeItem in mListActiveItems) 
		{ 
			// found stays true only if no new path ends in this key, which marks the item for
			// removal.
			bool found = true;

			for (int j = 0; j < activeList.Length; j++)
			{
				string[] dataPath = activeList[j].Split(new char[]{'.'});
				
				string id = dataPath[dataPath.Length - 1];
				
				if (activeItem.Key == id)
				{
					found = false;
					
					break;
				}
			}
			
			if (found == true)
			{
				for (int j = 0; j < timerContextList.Length; j++)
				{
					string[] dataPath = timerContextList[j].Split(new char[]{'.'});
				
					string id = dataPath[dataPath.Length - 1];
				
					if (activeItem.Key == id)
					{
						found = false;
					
						break;
					}
				}
			}
			
			if (found == true)
			{
				mForRemoval.Add(activeItem.Key);
			}
		}
		
		// Items leave the dictionary at once, so lookups no longer see them. Their objects remain
		// until each reports back through OnRemoved, and setting Remove starts that.
		for (int i = mForRemoval.Count - 1; i >= 0; i--)
		{	
			if (mListActiveItems.ContainsKey(mForRemoval[i]) == true)
			{
				MissionHHItemController controller = mListActiveItems[mForRemoval[i]];
				
				mListActiveItems.Remove(mForRemoval[i]);
				
				controller.OnRemoved += OnTabRemoved;
				controller.Remove = true;
			}
		}
		
		// Kept until the last removal finishes. If nothing is removed, OnTabRemoved never runs, so
		// these are added right away below.
		mToAdd = activeList;
        mTimersToAdd = timerContextList;

		// With nothing to remove, OnTabRemoved never runs, so the count is published here instead.
		if (mForRemoval.Count == 0)
		{
			AddPendingItems();
			Lib.Engine.GameData.Context.Root["hud.missionsinlist"] = mNumMissionsInList;
		}
	}

	/// <summary>
	/// Adds the stored items that are not listed yet, then sorts the list and selects the
	/// default item.
	/// </summary>
	private void AddPendingItems()
	{
		if (mToAdd != null)
		{
			AddItemsNotListed(mToAdd, false);
		}
		else
		{
			log.Warn("mToAdd is null");
		}

		if (mTimersToAdd != null)
		{
			AddItemsNotListed(mTimersToAdd, true);
		}
		else
		{
			log.Warn("mTimersToAdd is null");
		}

		if (mListActiveItems != null)
		{
			SortList(mListActiveItems);
		}
		else
		{
			log.Warn("Attempting to sort a null item list");
		}

		// Ensure we have a default mission to select, either one to open to or the first one
		// in the list
		SelectDefaultItem();

		// Cleared once used; the next reload stores fresh lists.
		mToAdd      = null;
		mTimersToAdd = null;
	}

	private void AddItemsNotListed(string[] contexts, bool isTimer)
	{
		for (int i = 0; i < contexts.Length; i++)
		{
			string[] dataPath = contexts[i].Split(new char[]{'.'});
			string id = dataPath[dataPath.Length - 1];
			// Skipping ids already listed avoids a duplicate-key exception from the dictionary Add
			// in AddListItem. Each new item is flagged with Sheen.
			if (mListActiveItems.ContainsKey(id) == false)
			{
				AddListItem(isTimer, contexts[i], id).Sheen = true;
				mNumMissionsInList++;
			}
		}
	}

	/// <summary>
	/// Runs when an item finishes removing. It drops the item's id from the pending set and
	/// destroys its object, and once no removals remain it adds the stored paths, so additions
	/// always follow the last removal.
	/// </summary>
	private void OnTabRemoved(MissionHHItemController item)
	{
		if (item == null)
		{
			log.Warn("Attempting to remove a null item");
		}
		else
		{
			mForRemoval.Remove(item.Id);

	        item.OnRemoved -= OnTabRemoved;

	        if (item.gameObject != null)
	        {
			    NGUITools.Destroy(item.gameObject);
	            mNumMissionsInList--;
	        }
	        else
	        {
	            log.Warn("Attempting to destroy a null item gameobject");
	        }
			
			if (mForRemoval.Count == 0)
			{
				AddPendingItems();
			}
		}
		
		Lib.Engine.GameData.Context.Root["hud.missionsinlist"] = mNumMissionsInList;
		
		if (mTabList != null)
		{
			mTabList.repositionNow = true;
		}
	}
	
	/// <summary>
	/// Creates a child of the tab table from the timer or normal prefab, names it after the id and
	/// registers its controller under that id. If the prefab has no MissionHHItemController, the
	/// object is not tracked and null is returned.
	/// </summary>
	public virtual MissionHHItemController AddListItem(bool isTimer, string context, string name)
	{
		GameObject prefab;
		if (isTimer == true)
		{
			prefab = mListItemTimerPrefab;
		}
		else
		{
			prefab = mListItemPrefab;
		}
		
		GameObject itemObject = NGUITools.AddChild(mTabList.gameObject, prefab);
        if (mNextDepth == -1)
        {
            mNextDepth = NGUITools.CalculateNextDepth(this.gameObject);
        }

        // All items added while mNextDepth is set share the same depth offset.
        NGUITools.AdjustDepth(itemObject, mNextDepth);

        itemObject.name = name;
        MissionHHItemController controller = itemObject.GetComponent<MissionHHItemController>();

        if (controller != null)
        {
            controller.Init(this, context, name, !isTimer);
            mListActiveItems.Add(name, controller);
        }

        mTabList.repositionNow = true;

        return controller;
    }
    
	/// <summary>
	/// Gives each item whose data path exists a packed name that sorts in display order and
	/// collects those items into mMissionList. When no usable default key exists, the item with the
	/// lowest non-timed name becomes the default.
	/// </summary>
	public void SortList(Dictionary<string, MissionHHItemController> mListItems)
	{
        mMissionList.Clear();
		List<string> myList = new List<string>();
			
		foreach(KeyValuePair<string, MissionHHItemController> item in mListItems)
		{
			Lib.Engine.GameData.Context contextItem = Lib.Engine.GameData.Context.Root.Exists(item.Value.ContextPath) as Lib.Engine.GameData.Context;
				
			if (contextItem != null)
			{
                string newName = string.Empty;

                Lib.Engine.GameData.Context pathItemContext = contextItem.Exists("type") as Lib.Engine.GameData.Context;
				
				if (pathItemContext != null)
				{
					string tag = pathItemContext.GetValueOrElse("tag", string.Empty);
						
					// Timed items are named 00000_ plus the remaining seconds as 8 digits, so
					// 125.7 seconds truncates to 00000_00000125 and shorter timers sort first.
					// These names are not added to myList and never become the default.
					if (tag == "TimedMission")
					{
						// Get the data we need to count the seconds remaining
						string timerTimePath = new StringBuilder().Append("timer").Append(".").Append("rem").ToString();
							
						float timerSeconds = contextItem.GetValueOrElse(timerTimePath, 0.0f);
							
						// Pack seconds (8 digits) for list reordering
						newName = new StringBuilder().Append("00000_").Append(((int)timerSeconds).ToString("D8")).ToString();
					}
					else
					{
						// When both state and category exist but the state is not complete,
						// visible or read, the index stays 0.
						int orderIndex = 0;

                        string stateValue = contextItem.GetValueOrElse("state", string.Empty);

                        string cat = contextItem.GetValueOrElse("category", string.Empty);

                        if (string.IsNullOrEmpty(stateValue) == false && string.IsNullOrEmpty(cat) == false)
                        {
                            if (stateValue == "complete")
                            {
                                if (cat == "COMBAT")
                                {
                                    orderIndex = COMBAT_COMPLETE_ORDER_INDEX;
                                }
                                else if (cat == "SCRIPT")
                                {
                                    orderIndex = SCRIPT_COMPLETE_ORDER_INDEX;
                                }
                                else if (cat == "TIMED")
                                {
                                    orderIndex = TIMED_COMPLETE_ORDER_INDEX;
                                }
                                else
                                {
                                    orderIndex = COMPLETE_ORDER_INDEX;
                                }
                            }
                            else if (stateValue == "visible" || stateValue == "read")
                            {
                                if (cat == "COMBAT")
                                {
                                    orderIndex = COMBAT_ORDER_INDEX;
                                }
                                else if (cat == "SCRIPT")
                                {
                                    orderIndex = SCRIPT_ORDER_INDEX;
                                }
                                else if (cat == "TIMED")
                                {
                                    orderIndex = TIMED_ORDER_INDEX;
                                }
                                else
                                {
                                    orderIndex = BASEFLEET_ORDER_INDEX;
                                }
                            }
                        }
                        else
                        {
                            orderIndex = MAX_ORDER_INDEX;
                        }
						                           
						// Retreive mission values for sorting and pack for list reordering
						int order = pathItemContext.GetValueOrElse("order", 0);
						string id = pathItemContext.GetValueOrElse("missionId", string.Empty);
                        StringBuilder sb = StringUtil.EmptyStringBuilder;
                        sb.Append(orderIndex.ToString("D2"));
                        sb.Append(order.ToString("D3"));
                        sb.Append("_");						
                        sb.Append(id);
						newName = sb.ToString();
						
						myList.Add(newName);
					}	
				}
				
				// Items without a type context get an empty name.
				item.Value.name = newName;
                mMissionList.Add(item.Value);
			}
			
		}
		
		if (myList.Count > 0)
		{
			// Ignoring case, the lowest packed name wins. The method returns as soon as it sets
			// the key, so that path skips the table reposition at the end.
			if (string.IsNullOrEmpty(mDefaultKey) == true || mListActiveItems.ContainsKey(mDefaultKey) == false)
			{
				myList.Sort(System.StringComparer.InvariantCultureIgnoreCase);

                foreach(KeyValuePair<string, MissionHHItemController> item in mListItems)
                {
                    if (myList[0] == item.Value.name)
                    {
	                    mDefaultKey = item.Key;
	                    return;
                    }
                }
			}
		}
		
		mTabList.repositionNow = true;
	}
	
	/// <summary>
	/// Switches the title and visible panels for the root, active or replay page. Selecting the
	/// current page changes nothing, and an unknown name is only stored in mPage.
	/// </summary>
	public void SelectPage(string page, string openingId)
	{
	    if (mPage == page)
	    {
	        return;
	    }
	
		mPage = page;
		
		switch(mPage)
		{
		case ID_ROOT:
			mTitleText.text = Context.Root.Process(TITLE_ROOT);
			mRootTable.gameObject.SetActive(true);
			mBody.gameObject.SetActive(false);
			break;
			
		case ID_ACTIVE:
			mTitleText.text = Context.Root.Process("[/s.dialog_missions_active]");
			mRootTable.gameObject.SetActive(false);
			mBody.gameObject.SetActive(true);
			
			// With no opening id, the detail labels are hidden and the empty-mission label is
			// shown.
			if (!string.IsNullOrEmpty(openingId))
			{
				OnTabWithIdClick(openingId);
			}
			else
			{
				SetMissionEmpty(true);
			}
			break;
			
		case ID_REPLAY:
			mTitleText.text = Context.Root.Process("[/s.dialog_missions_replayables]");
			mRootTable.gameObject.SetActive(false);
			mBody.gameObject.SetActive(true);
            mBackButton.gameObject.SetActive(true);
			
			if (!string.IsNullOrEmpty(openingId))
			{
				OnTabWithIdClick(openingId);
			}
			else
			{
				SetMissionEmpty(true);
			}
			break;
		}
	}
	
	public void OnActiveClick()
	{
		if (mPage != ID_ACTIVE)
		{
			SelectPage(ID_ACTIVE, string.Empty);
		}
	}
	
	public void OnReplayClick()
	{
		if (mPage != ID_REPLAY)
		{
			SelectPage(ID_REPLAY, string.Empty);
		}
	}
	
	public void OnBackClick()
	{
		Close();
	}
	
	/// <summary>
	/// Shows the detail for the given id and highlights its item. Unknown ids, ids missing from the
	/// replayable set on the replay page, and a repeat click on the selected item are ignored.
	/// </summary>
	public void OnTabWithIdClick(string id)
	{
		if (string.IsNullOrEmpty(id))
		{
			return;
		}
		
		if (mListActiveItems.ContainsKey(id) == false)
		{
			return;
		}
		
		if ((mPage == ID_REPLAY) && (mListReplayableItems.ContainsKey(id) == false))
		{
			return;
		}
		
		if (mSelectedTab == id)
		{
			return;
		}

		mSelectedTab = id;

		// At this point id is never empty, so this always shows the detail labels.
		if ((mPage == ID_ACTIVE) || (mPage == ID_REPLAY))
		{
			SetMissionEmpty((string.IsNullOrEmpty(id)));
		}
		
		// The root and active pages read from active items, and the replay page reads from
		// replayable items; on the replay page both dictionaries must contain the id.
		if ((mPage == ID_ACTIVE) || (mPage == ID_ROOT))
		{
			SetDisplayContext(mListActiveItems[id].ContextPath);
			
			foreach(KeyValuePair<string, MissionHHItemController> item in mListActiveItems)
			{
				item.Value.SetSelected(item.Key == id);
			}
		}
		else if (mPage == ID_REPLAY)
		{
			SetDisplayContext(mListReplayableItems[id].ContextPath);
			
			foreach(KeyValuePair<string, MissionHHItemController> item in mListReplayableItems)
			{
				item.Value.SetSelected(item.Key == id);
			}
		}

		// Tell the controller this mission has been read. MarkAsRead logic means it won't be updated
		// by the server every time the player clicks on it
		mMissionController.MarkAsRead(id);
	}
	
	public void OnClaimClick()
	{
		Singleton<AudioEngine>.Inst.Play(Singleton<AudioEngine>.Inst.GetSoundFromBankName("uicollect"));
		mMissionController.CollectMission(mSelectedTab);
	}
	
	public void OnStartClick()
	{
		mMissionController.TriggerMissionScript(mSelectedTab);
	}
	
	/// <summary>
	/// Closes the dialogs, then picks one target for the selected mission. A meta fleet is chosen
	/// when IsMetaFleetTarget returns an index above 0, otherwise a module when IsLocateModule is
	/// true, otherwise a dialog named by type.showDialog.
	/// </summary>
	public void OnFindClick()
	{
		if (mMissionController == null)
		{
			log.Remote("ERROR.MissionsDialogHH.OnFindModuleClick", "Find module clicked but missing mission controller");
			return;
		}
		
		// Check if first this should be a find meta fleet (mcmd) command, as the ship doesn't exist yet!
		CloseAll();
		
		Context missionContext = Context.Root.Get(new StringBuilder().Append(mMissionController.FullContextStr).Append(".").Append(mSelectedTab).ToString());
			
		int targetFleetIndex = mMissionController.IsMetaFleetTarget(missionContext);	
		
		if (targetFleetIndex > 0)
		{
			string targetFleetType = mMissionController.GetMetaFleetTargetType(missionContext);	
			
			// Send a command to home the camera on the missions target fleet
			Singleton<RootView>.Inst.LocateMissionFleet(targetFleetIndex, targetFleetType, mSelectedTab, FindFleetTargetWorker.FleetLocationType.MissionKey);
		}
		else if (mMissionController.IsLocateModule(missionContext))
		{
			BaseGridPositionableController controller = mMissionController.FindShowModuleTargetController(mSelectedTab);
		
			// When no module controller matches, the method returns with the dialogs already
			// closed and nothing located.
			if (controller == null)
			{
				return;
			}
		
			Singleton<GameEventManager>.Inst.LocateModule(controller.Id);
		}
		else
		{
			string showDialog;
			
			if (mMissionController.IsShowDialog(missionContext) && missionContext.TryGetValue("type.showDialog", out showDialog) && !string.IsNullOrEmpty(showDialog))
			{
				Singleton<UIManager>.Inst.CloseAll();
				// The queue callback is empty, so the dialog opens with no further set-up here.
				Singleton<UIManager>.Inst.QueueDialog("MissionsDialogTarget", showDialog, Call<GameObject>.Make(delegate(GameObject o)
                { 
                }));
			}
		}
	}
	
	/// <summary>
	/// Maps type.characterIdx to a bio popup: 1 to 5, 6 or 7, 9 and 10 each open one. The default
	/// -1 and values such as 0 or 8 open nothing.
	/// </summary>
	public void OnHelpClick()	
	{
		if (!string.IsNullOrEmpty(mMissionContextPath))
		{
			int character = Lib.Engine.GameData.Context.Root.Get(mMissionContextPath).GetValueOrElse("type.characterIdx", -1);
			
			if ((character > 0) && (character < 6))
			{							
				Singleton<GameEventManager>.Inst.OpenCharacterBioPopup("sybil");
			}
			else if ((character == 6) || (character == 7))
			{
				Singleton<GameEventManager>.Inst.OpenCharacterBioPopup("burr");
			}
			else if (character == 9)
			{
				Singleton<GameEventManager>.Inst.OpenCharacterBioPopup("larus");
			}
			else if (character == 10)
			{
				Singleton<GameEventManager>.Inst.OpenCharacterBioPopup("algol");
			}			
		}
	}

	private void UpdateBodyDisplay(string id)
	{
		mDisplay.gameObject.SetContext(id);
	}
	
	/// <summary>
	/// Shows type.Amber for the displayed mission. For a DailyMission it is scaled by the percent
	/// modifier in GameFeatures (default 100) with integer division, so 50 amber at 150 shows 75
	/// and at 90 shows 45. A zero or missing amount leaves the label unchanged.
	/// </summary>
	private void OnAmberModifierBindUpdate(Context obj)
	{
		if (mRewardAmberAmountLabel != null && !string.IsNullOrEmpty(mMissionContextPath))
		{
			int amber = Lib.Engine.GameData.Context.Root.Get(mMissionContextPath).GetValueOrElse("type.Amber", 0);
			string type = Lib.Engine.GameData.Context.Root.Get(mMissionContextPath).GetValueOrElse("type.timedMissions", string.Empty);
			if (amber > 0)
			{
				if (type == "DailyMission")
				{
					int mod = Lib.Engine.GameData.Context.Root.GetValueOrElse("instances.base.GameFeatures.mission_amber_modifier", 100);
					mRewardAmberAmountLabel.text = ((amber * mod) / 100).ToString();			
				}
				else
				{
					mRewardAmberAmountLabel.text = amber.ToString();
				}
			}
		}
	}
	
	/// <summary>
	/// Fades the detail panel in and records the path. It then updates the controller's target
	/// flags for the mission id, binds the display and reward item to data, refreshes the amber
	/// label and stores the id in hud.lastSelectedMission.
	/// </summary>
	private void SetDisplayContext(string contextPath)
	{
		FadeDisplayIn();
		
		log.Info("Set display context: ", contextPath);
		
		string missionName = contextPath;
		
		mMissionContextPath = contextPath;
		
		// The mission id is the text after the last dot, so x.y.MIS_3 gives MIS_3; a path without
		// a dot is used whole.
		int lastChar = contextPath.LastIndexOf('.');
		
		if (lastChar > -1)
		{
			missionName = contextPath.Substring(lastChar + 1);
		}

		if (mMissionController != null)
		{
			mMissionController.UpdateHasModuleTargetContext(missionName);
			mMissionController.UpdateHasDialogTargetContext(missionName);
		}
		else
		{
			log.Remote("ERROR.MissionDialogHH.SetDisplayContext", "Missions controller is null when setting display context");
		}

		mDisplay.gameObject.SetContext(contextPath);
		
		if (mRewardItem != null)
		{
			string rewardItem = Lib.Engine.GameData.Context.Root.Get(contextPath).GetValueOrElse("type.item", string.Empty);
		
			if (string.IsNullOrEmpty(rewardItem) == false)
			{
				// Only the part before the first colon names the reward object, so gem:5 binds
				// /objects.gem.
				string[] rewardType = rewardItem.Split(new char[]{':'});
			
				mRewardItem.SetContext(new StringBuilder().Append("/objects.").Append(rewardType[0]).ToString());
			}
		}
		
		OnAmberModifierBindUpdate(null);
		
		string lastSelectedMission;

		// If we haven't had anything in context here before, set it so that the analytics system
		// doesn't have to always sit and do a comparison
		if (!Context.Root.TryGetValue("hud.lastSelectedMission", out lastSelectedMission) || string.IsNullOrEmpty(lastSelectedMission))
		{			
			lastSelectedMission = "none";
		}

		Context.Root["/hud.lastSelectedMission"] = missionName;
		
		if (!Context.Root.TryGetValue("hud.lastSelectedMission", out lastSelectedMission) || string.IsNullOrEmpty(lastSelectedMission))
		{			
			lastSelectedMission = "none";
		}
	}
	
	private void SetMissionEmpty(bool empty)
	{
		mMissionName.enabled      = !empty;
		mEmptyMissionName.enabled = empty;
		mConditions.enabled 	  = !empty;
		mDescription.enabled      = !empty;
	}

	/// <summary>
	/// Unhooks the item, controller and bind events subscribed earlier and drops both dictionaries
	/// before the base teardown.
	/// </summary>
	protected override void OnTaldevexDestroy()
	{
		foreach (KeyValuePair<string, MissionHHItemController> item in mListActiveItems)
		{
			item.Value.OnRemoved -= OnTabRemoved;
		}

		if (mMissionController != null)
        {
            mMissionController.OnMissionsChanged -= LoadMissionList;
            mMissionController.OnMissionsClaimed -= ClearDisplay;
            mMissionController = null;
        }

		if (mListActiveItems != null)
		{
			mListActiveItems.Clear();
			mListActiveItems = null;
		}

		if (mListReplayableItems != null)
        {
            mListReplayableItems.Clear();
            mListReplayableItems = null;
        }
        
        if (m_BindDispatch != null)
        {
	        m_BindDispatch.OnBindUpdate -= RepositionTable;
        }
        
        if (m_AmberModifierBindDispatch != null)
        {
	        m_AmberModifierBindDispatch.OnBindUpdate -= OnAmberModifierBindUpdate;
        }
        
        base.OnTaldevexDestroy();
    }

	/// <summary>
	/// Resets alpha to 0 and replays the tween from its start, so each new selection fades in
	/// again. Nothing happens unless both components exist.
	/// </summary>
	private void FadeDisplayIn()
	{
		if (mDisplayWidget != null && mDisplayTween != null)
		{
			mDisplayWidget.alpha = 0.0f;
			
			mDisplayTween.ResetToBeginning();
			mDisplayTween.PlayForward();	
		}
	}
	
	/// <summary>
	/// After a claim, the detail panel is hidden by zero alpha only, without the tween.
	/// </summary>
	private void ClearDisplay()
	{
		if (mDisplayWidget != null && mDisplayTween != null)
		{
			mDisplayWidget.alpha = 0.0f;	
		}
	}
	
	/// <summary>
	/// Orders items by their packed names and staggers each fade-in and slide sound by 0.1 seconds,
	/// starting at 0.2. Item 0 starts at 0.2 s with a 200 ms sound delay, and item 3 at 0.5 s.
	/// </summary>
	private void FadeItemsIn()
	{
		mMissionList.Sort(new System.Comparison<MissionHHItemController>(SortByName));
		mSoundInitParams_MissionSlideIns = new List<SoundInitParams>();
		
        for (int i = 0; i < mMissionList.Count; i++)
        {
        	mMissionList[i].SetUpFade();
            mMissionList[i].FadeIn(FADE_DELAY * (i + 2));
            mSoundInitParams_MissionSlideIns.Add(Singleton<AudioEngine>.Inst.GetSoundFromBankName("uislidemissionsin"));
            mSoundInitParams_MissionSlideIns[i].DelayIncrease = Mathf.RoundToInt(FADE_DELAY * (i + 2) * 1000);
            Singleton<AudioEngine>.Inst.Play(mSoundInitParams_MissionSlideIns[i]);
        }
	}
	
	/// <summary>
	/// Bind updates only request a reposition; Update performs it one frame later.
	/// </summary>
	private void RepositionTable(Lib.Engine.GameData.Context obj)
	{
		mNeedsReposition = true;
		mFrameCounter = 0;
		this.enabled = true;
	}
	
	/// <summary>
	/// Uses the culture-sensitive string.Compare, unlike the case-insensitive invariant sort used
	/// for the default key, so the two orders can differ for names that differ only in case.
	/// </summary>
	protected static int SortByName(MissionHHItemController a, MissionHHItemController b)
    {
        // Sorts tabs alphabetically but takes into account case
        return string.Compare(a.name, b.name);
    }
}
