/*
 * Shows a scrollable NGUI table with one row per entry in the "buildqueues" context. A queue
 * running on a powered, usable module gets an activity row; any other queue gets an "empty queue"
 * row with a message and a button action that suggests what to do next. Queue agent events drive
 * the updates. Finished processes slide their rows out. The tween's end destroys them, and then
 * the empty rows and any missing active rows are rebuilt. mSubscribedModules, mItemContexts,
 * mRemovingItems and mEmptyQueueItems are the shared state that stops rows being duplicated.
 * Nothing is built until full base data has loaded, and focus changes decide when active rows may
 * be regenerated.
 */
using UnityEngine;
using System.Collections;
using System;
using System.Collections.Generic;

using Game.Controllers.Base;
using Game.Entity;
using Lib.Core.Components;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Components;
using Lib.Engine.GameData;
using Lib.Engine.Graphics;
using Lib.Engine.UIManagement;
using Game.UIControllers.ResearchDialogV2.InitData;
using Game.UIControllers.ShipFactoryDialog.InitData;
using Game.UIControllers.Crafting.Web;
using Game.UIControllers.AllianceDialog.Components.Help.Handheld;
using Lib.Core;

namespace Game.UIControllers.PlayerSettingsDialog.Components.Profile
{
	/// <summary>
	/// Start wires events and builds the first list. Update runs only for a few frames after
	/// RepositionTable. Destruction unhooks the events. All list rebuilding comes from agent events
	/// and the focus calls, not from Update.
	/// </summary>
	public class CurrentActivitiesFeed : TaldevexBehaviour
	{
		private const string M_VOYAGER_CORVETTE_TYPE = "HUL_REB_LBR_MET_02";
		
		// these prefixes override the naming convention when needed
		private const string QUEUE_BUILD_PREFIX 	= "00_BUILD"; 
		/// <summary>
		/// These are assigned as GameObject names to both activity rows and empty rows of the same
		/// queue kind, so both kinds of row for one queue carry the same name.
		/// </summary>
		private const string QUEUE_EDIT_PREFIX 		= "07_EQUIP";
		private const string QUEUE_SHIP_PREFIX		= "01_SHIP";
		private const string QUEUE_RES_TAC_PREFIX	= "04_RES_TAC";
		private const string QUEUE_RES_NAV_PREFIX	= "06_RES_NAV";
		private const string QUEUE_RES_WEP_PREFIX	= "05_RES_WEP";
		private const string QUEUE_FLT_REP_PREFIX	= "08_FLT_REP";
		private const string QUEUE_CRAFT_PREFIX		= "02_CRAFT";
		
		#region editor vars
		/// <summary>
		/// Start points this at "/buildqueues", the same context node the list builders read queue
		/// keys from.
		/// </summary>
		[SerializeField] private ContextPathComponent mContextPath;
		/// <summary>
		/// The prefab needs a CurrentActivityItem and a UIWidget on its root, since
		/// CreateCurrentActivity reads both right after instantiating it.
		/// </summary>
		[SerializeField] private GameObject mCurActivityPrefab;
		/// <summary>
		/// The prefab needs an EmptyQueueItemController and a root UIWidget. The controller is
		/// initialised with an "/emptyQueue.&lt;key&gt;" context path, an action and the queue key.
		/// </summary>
		[SerializeField] private GameObject m_EmptyQueuePrefab;
		/// <summary>
		/// Parent of every row. Setting repositionNow asks NGUI to lay the children out again on
		/// its next update.
		/// </summary>
		[SerializeField] private UITable mLayoutTable;
		[SerializeField] private GameObject mNoProcesses;		
		/// <summary>
		/// Start reads this to work out the base depth, so it has to be assigned there. Elsewhere
		/// the rows fall back to the layout table as their stretch container when it is null.
		/// </summary>
		[SerializeField] private GameObject m_StretchContainer;
		/// <summary>
		/// Optional. Stretches are started while rows slide out and stopped once the rows are
		/// destroyed or the layout settles.
		/// </summary>
		[SerializeField] private HandheldAllianceHelp m_AllianceHelper;
		/// <summary>
		/// When set, active rows are shown only for queues whose "helpable" value is non-zero, and
		/// no empty-queue rows are ever created.
		/// </summary>
		[SerializeField] private bool m_HelpVersion;
		/// <summary>
		/// Shown instead of mMainDisplay while full base data has not loaded; UpdateDisplay toggles
		/// the pair.
		/// </summary>
		[SerializeField] private GameObject mQueueUnavailableWarning;
		[SerializeField] private GameObject mMainDisplay;		
		[SerializeField] private UIScrollView m_ScrollView;
		
		/// <summary>
		/// Lookup table from a queue key to a sprite name, searched in order by GetIconPathFromKey.
		/// </summary>
		[SerializeField] private List<StateIcons> mIcons;
		
		[Serializable]
		public struct StateIcons
		{
			/// <summary>
			/// Compared with exact string equality against keys such as "build", "edit", "repair",
			/// a full research queue key or a module state tag.
			/// </summary>
			public string Queue;
			public string SpriteName;
		}
		
		#endregion
		
		
		#region member vars
		
		//Subscribed touch events		
		private List<ModuleController> mSubscribedModules;
		
		/// <summary>
		/// Activity rows currently shown and not yet sliding out. ReloadList moves a row from here
		/// into mRemovingItems when its queue goes idle.
		/// </summary>
		private List<CurrentActivityItem> mItemContexts;
		/// <summary>
		/// Rows whose slide-out tween is playing. While this list is non-empty,
		/// ReloadFromInactiveList postpones any rebuild.
		/// </summary>
		private List<CurrentActivityItem> mRemovingItems;		
		
		/// <summary>
		/// Attached to each removing row's tween so that the end of the tween calls DestroyItem.
		/// </summary>
		private EventDelegate mOnTweenFinished;
		/// <summary>
		/// Offset added to every row's own widget depth. For example, prefab depth 2 with offset 10
		/// gives a row depth of 12.
		/// </summary>
		private int mNextAvailDepth;
		/// <summary>
		/// Counts Update frames since the last RepositionTable call; see Update.
		/// </summary>
		private int mRepositionCount;
		
		/// <summary>
		/// Every list-building method returns early while this is false. It is refreshed from
		/// RootView by UpdateDisplay.
		/// </summary>
		private bool mFullDataLoaded;
		
		/// <summary>
		/// While false, ReloadFromInactiveList rebuilds only empty rows, not active ones.
		/// </summary>
		private bool mHasFocus;	
		
		/// <summary>
		/// Empty rows currently shown. The whole list is destroyed and rebuilt on every
		/// ReloadFromInactiveList that is not postponed.
		/// </summary>
		private List<EmptyQueueItemController> mEmptyQueueItems;
				
		/// <summary>
		/// Queue agent captured once in Start. Its events drive every update, and its queries
		/// decide whether a queue counts as active or empty.
		/// </summary>
		private BaseQueueAgent mBaseAgent;
		
		#endregion
		
		
		#region overrides Methods
		
		private static Logger log = Log.GetLoggerForClass(typeof(CurrentActivitiesFeed));
		
		// Trigger resolution		
		private void Start() {
			
			//Start as disabled
			enabled = false;
					
			// This is taken before registering, because RegisterToBaseQueueAgent only hooks agent
			// events when this reference is non-null.
			mBaseAgent = RootView.Inst.QueueAgent;			
			
			// Unregisters first inside, so repeated calls do not stack duplicate handlers.
			RegisterToBaseQueueAgent();
			
			//When first initialized we don't want to
			//use a depth of 0, since that conflicts 
			//with other objects in the UI
			if (mNextAvailDepth == 0)
			{
				// NGUITools.CalculateNextDepth returns one more than the highest widget depth
				// under the container, so rows are drawn above everything already there.
				mNextAvailDepth = NGUITools.CalculateNextDepth(m_StretchContainer.gameObject);
			}
			
			// This sets mFullDataLoaded, which the InstantiateList check below depends on.
			UpdateDisplay();
			
			mContextPath.Path = "/buildqueues";
			
			mRemovingItems = new List<CurrentActivityItem>();
			// NGUI resolves this delegate by method name, so renaming DestroyItem silently breaks
			// the tween callback.
			mOnTweenFinished = new EventDelegate(this, "DestroyItem");
			
			// If data is not loaded yet, OnFullDataLoaded builds the list later instead.
			if(mFullDataLoaded)
			{
				InstantiateList();
			}
			
			//Assumption: We only match up to the Start event when the
			//Dialog is first opened
			mHasFocus = true;
			
		}
		
		// Obtains the current contexts of the Build Queues and only instantiates those that are not empty
		private void InstantiateList()
		{	
			
			//make a copy here so we can use the context library without damaging the original data
			Context buildQueues = Context.Root.Get("buildqueues");
			
			// Keys are queue names such as "build", "edit", "repair", "craft", "shipconstruction"
			// or research lab queue keys. Each key's state is read from "<key>.type".
			foreach (string path in buildQueues.Keys)
			{				
				string type;
				// A missing or empty type skips the queue entirely; "none" means the queue exists
				// but nothing is running in it.
				if( buildQueues.TryGetValue( path  + ".type",out type) && !string.IsNullOrEmpty(type))
				{
					if (type != "none")
					{
						//module is in an active queue, need to check against help version flag if this is the alliance dialog
						if (m_HelpVersion && buildQueues.GetValueOrElse(path + ".helpable",0)==0)
						{
							// In the help version, a running queue that is not helpable gets no
							// row at all, not even an empty one.
							continue;
						}
						
						// Looks up the module doing the work for this queue. The result decides
						// between an activity row and an empty row blocked by that module.
						ModuleController module = RootView.Inst.BaseControl.GetCurrentBuildingModule(path);
						
						//this shouldn't happen, but kept here as a sanity check and add error logging to catch it
						if (null == module)
						{
							log.Error("Attempted to get module expected for [",path," ] queue but module is null");
							
							// Falls back to an empty row with no blocking module, so the queue
							// still shows as available.
							CreateEmptyQueue(path);
						}
						else if ( module.IsPowered && (!mBaseAgent.IsDamagedOrRepairing(module) || (mBaseAgent.IsShipRepairQueue(path) && mBaseAgent.AllowRepairShipIfRepairYardDamaged())) )
						{
							// A running queue gets an activity row when its module is powered and
							// either undamaged, or it is the ship repair queue and the agent
							// allows repairs while the repair yard is damaged.
							CreateCurrentActivity(path, module);
							if (null == mSubscribedModules)
							{
								// Created on first use; later code checks for null before reading
								// it.
								mSubscribedModules = new List<ModuleController>();
							}	
							// A ship repair queue shown while its yard is damaged is subscribed too,
							// so GenerateActiveQueueList does not add it again on a later rebuild.
							mSubscribedModules.Add(module);
						}
						else
						{						
							// Passing the module makes CreateEmptyQueue word the message as
							// blocked by this unpowered or damaged module.
							CreateEmptyQueue(path, module);
						}
					}
					else
					{
						//no Module, create default empty queue
						CreateEmptyQueue(path);
					}
				}
			}
			
			// Enables Update so the table is repositioned a few frames after the new rows are
			// added.
			RepositionTable();
		}	
		
		private void UpdateDisplay()
		{
			
			// Recomputed on each call, so OnFullDataLoaded can compare the old and new values
			// around it.
			mFullDataLoaded = RootView.Inst.HasFullBaseDataLoaded;
			
			// Either display object may be unassigned, so each is toggled only when present.
			if (null != mMainDisplay)
			{
				mMainDisplay.SetActive(mFullDataLoaded);
			}
			
			if (null != mQueueUnavailableWarning)
			{
				mQueueUnavailableWarning.SetActive(!mFullDataLoaded);
			}
		}
		
		
		// Check to reposition table. Limits times Table is repositioned to 2
		// NGUI repositions the table automatically when the widgets are instantiated
		// Then repositioning reacalculates its display without widgets being deleted.		
		private void Update()
		{
			// RepositionTable resets the counter to 0. The first two Update calls raise it to 1
			// and then 2, and the third repositions the table and disables this component again.
			if (mRepositionCount > 1)
			{
				mLayoutTable.repositionNow =  true;
				enabled = false;
				
				if (null!= m_AllianceHelper)
				{
					// Layout has settled at this point, so the helper's stretching stops with the
					// last reposition.
					m_AllianceHelper.StopStretches();
				}
			}
			else
			{
				mRepositionCount++;
			}
		}
		
		// clear subscribed events and clean up references
		protected override void OnTaldevexDestroy() 
		{
			// Unhooks the queue agent and RootView events so no handler runs on a destroyed feed.
			ClearAllEvents();	
			
			if( null != mSubscribedModules )
			{
				// Clears the list without touching the modules themselves.
				mSubscribedModules.Clear();
			}
			
			base.OnTaldevexDestroy();
		}		
		
		#endregion

		
		/// ////////////////////////////////////
		/// Methods
		/// ////////////////////////////////////
		private void RepositionTable()
		{
			// Re-enables Update for the frame-counted reposition.
			enabled = true;
			
			// Restarts the count so the reposition lands on the third frame from now.
			mRepositionCount = 0;
		}		
		
		//Removes an activity from the list when it's change event is triggered
		private void ReloadList()
		{			
			//list not used when full data hasn't loaded
			if (!mFullDataLoaded)
			{
				return;	
			}
			
			//make a copy here because we need to use the context library without damaging the original data
			Context activities = Context.Root.Get("buildqueues");
			
			// Null until the first activity row is created, so there is nothing to remove before
			// then.
			if (null != mItemContexts)
			{
				//we odn't want to remove from this list unless we are zoomed out
				//iterate backwards because when the item closes, removes itself from root list
				for(int i = mItemContexts.Count - 1; i >= 0; i--)
				{
					string type;
					// A row is removed when its queue key has vanished, has an empty type, or has
					// gone back to "none", which means its process completed.
					if(!activities.TryGetValue(mItemContexts[i].mContextPath.Path + ".type",out type) 
						|| string.IsNullOrEmpty(type) || type == "none" )
					{						
						//Do close and destroy events
						Vector3 itemAt = mItemContexts[i].transform.localPosition;
						// The tween slides the row 830 units to the right of where it sits. For
						// example, x = 20 tweens to x = 850 with y and z unchanged.
						mItemContexts[i].mTween.from = itemAt;
						mItemContexts[i].mTween.to = new Vector3( itemAt.x + 830,itemAt.y,itemAt.z);
						// The shared delegate makes the end of the tween call DestroyItem, which
						// destroys every row then pending, not just this one.
						mItemContexts[i].mTween.onFinished.Add(mOnTweenFinished);
						
						CurrentActivityItem item = mItemContexts[i];
						
						// A row already pending is not added twice, so DestroyItem never handles
						// it twice.
						if (mRemovingItems.Contains(item))
						{
							log.Warn("Attempting to remove duplicate item from queue: ",item.mContextPath.Path);
						}
						else
						{
							mRemovingItems.Add(item);
						}
						
						// Taking the row out of the active list here stops a later ReloadList from
						// tweening it again.
						mItemContexts.Remove(item);
						
						// Plays from `from` to `to`. Destruction waits for the onFinished
						// callback.
						item.mTween.PlayForward();
						
						if (null!= m_AllianceHelper)
						{
							m_AllianceHelper.StartStretches();
						}
					}
				}
			}

			// Relays out the remaining rows while the removed ones slide away.
			mLayoutTable.repositionNow = true;
		}
		
		private void ReloadFromInactiveList()
		{
			//list not used when full data hasn't loaded
			if (!mFullDataLoaded)
			{
				return;	
			}
			
			// Refreshes the agent's module data before any queue state is examined, so the empty
			// and active checks below see current values.
			mBaseAgent.UpdateModuleData();			
			
			// A pending slide-out postpones the rebuild. DestroyItem and CloseRemoved empty
			// mRemovingItems first and then call back into this method.
			if (mRemovingItems.Count < 1)
			{
				if (null != mEmptyQueueItems)
				{
					//we odn't want to remove from this list unless we are zoomed out
					//iterate backwards because when the item closes, removes itself from root list
					for(int i = mEmptyQueueItems.Count - 1; i >= 0; i--)
					{
						EmptyQueueItemController item =  mEmptyQueueItems[i];
						if (null != item)
						{
							// Backwards iteration keeps lower indices valid while items are taken
							// out of the list.
							mEmptyQueueItems.Remove(item);
							
							if (null != item.gameObject)
							{
								// Every empty row is destroyed, and GenerateEmptyQueueList below
								// creates the current set again from scratch.
								NGUITools.Destroy(item.gameObject);
							}
						}
					}
				}
				
				if( mHasFocus )
				{
					// Adds rows only for modules not already in mSubscribedModules, so existing
					// activity rows are not duplicated.
					GenerateActiveQueueList();
				}
				
				// Runs after the active pass. Each queue ends up either active or empty, depending
				// on the same power and damage tests.
				GenerateEmptyQueueList();
				
				mLayoutTable.repositionNow = true;
			}
		}		
		
		//Removes an activity from the list when it's change event is triggered
		private void DestroyItem()
		{
			
			//list not used when full data hasn't loaded
			if (!mFullDataLoaded)
			{
				return;	
			}
			
			List<String> contextPaths = new List<string>();
			
			//remove all triggered events that are done tweening
			for(int i = mRemovingItems.Count -1; i >= 0; i--)
			{
				// Removing the delegate before destroying keeps the tween from holding a callback
				// into this feed.
				CurrentActivityItem item = mRemovingItems[i];
				item.mTween.onFinished.Remove(mOnTweenFinished);
				
				contextPaths.Add(item.mContextPath.Path);
				
				// All pending rows are destroyed together, so one tween finishing also ends any
				// other slide-outs still in progress.
				mRemovingItems.Remove(item);
				
				NGUITools.Destroy(item.gameObject);
				
				mLayoutTable.repositionNow = true;
				
				if (null!= m_AllianceHelper)
				{
					m_AllianceHelper.StopStretches();
				}
			}
			
			// Drops modules whose queues are no longer running, so a later active pass can add
			// them again when they restart.
			CleanSubscribedModules();
			
			// mRemovingItems is empty now, so the postponed rebuild actually runs.
			ReloadFromInactiveList();
		}
		
		private void CleanSubscribedModules()
		{
			// Nothing to prune when no module has been subscribed yet.
			if (null != mSubscribedModules && mSubscribedModules.Count > 0)
			{
				Context buildQueues = Context.Root.Get("buildqueues");
				List<ModuleController> builtList = new List<ModuleController>();
				List<ModuleController> unbuiltList = new List<ModuleController>();
				
				//detect any building that are still in the in active state first
				foreach (string path in buildQueues.Keys)
				{				
					string type;
					// These are the same active tests InstantiateList uses. A module passes only
					// if its queue is running, it is powered, and it is usable or is the allowed
					// ship repair case.
					if( buildQueues.TryGetValue( path  + ".type",out type) && !string.IsNullOrEmpty(type) && type != "none")
					{
						ModuleController module = RootView.Inst.BaseControl.GetCurrentBuildingModule(path);
						
						// The lookup result is used without a null check; the earlier null case in
						// InstantiateList is not mirrored here.
						if(module.IsPowered)
						{ 
							if(!mBaseAgent.IsDamagedOrRepairing( module ) || (mBaseAgent.IsShipRepairQueue(path) && mBaseAgent.AllowRepairShipIfRepairYardDamaged()) )
							{
								builtList.Add(module);
							}
						}
					}
				}
				
				// Example: subscribed [A, B] where only B's queue still runs gives builtList [B]
				// and unbuiltList [A], so A is removed below.
				foreach( ModuleController con in mSubscribedModules )
				{					
					if (!builtList.Contains(con))
					{
						unbuiltList.Add(con);
					}
				}
				
				// Removal happens in a separate loop because removing from mSubscribedModules
				// while iterating it with foreach would throw.
				foreach (ModuleController con in unbuiltList)
				{
					if (!builtList.Contains(con))
					{
						mSubscribedModules.Remove(con);
					}
				}
			}       
		}
		
		private void CloseRemoved()
		{
			// Pruning here, before destroying the rows, is the reverse of DestroyItem's order. The
			// rebuild at the end sees the same list either way.
			CleanSubscribedModules();
			
			// Unlike DestroyItem, this runs even before full data has loaded, since it only
			// handles rows already pending.
			for(int i = mRemovingItems.Count -1; i >= 0; i--)
			{
				CurrentActivityItem item = mRemovingItems[i];
				item.mTween.onFinished.Remove(mOnTweenFinished);
				
				mRemovingItems.Remove(item);
				NGUITools.Destroy(item.gameObject);
				
				mLayoutTable.repositionNow = true;
				
				if (null!= m_AllianceHelper)
				{
					m_AllianceHelper.StopStretches();
				}
			}
			
			// Runs with mHasFocus already true (set by OnRegainFocus), so active rows skipped
			// while unfocused are generated now.
			ReloadFromInactiveList();			
		}
		
		
		// Instantiates a activity display with a designated path and ModuleController
		private void CreateCurrentActivity(string path, ModuleController module)
		{			
			//no display if full data hasn't been loaded
			if (!mFullDataLoaded)
			{
				return;
			}
			
			// The row is parented under the table so NGUI includes it in layout and repositioning.
			GameObject activeActivety = NGUITools.AddChild(mLayoutTable.gameObject, mCurActivityPrefab);
			CurrentActivityItem item = activeActivety.GetComponent<CurrentActivityItem>();
			
			// Raises the row and its children by the base depth from Start. AdjustDepth takes a
			// delta, and the row's own widget depth is added to it here.
			NGUITools.AdjustDepth(activeActivety, activeActivety.GetComponent<UIWidget>().depth + mNextAvailDepth);
			
			// Rows stretch to the configured container, or to the table when none is set.
			item.mStretch.container = (null == m_StretchContainer)? mLayoutTable.gameObject : m_StretchContainer;
			item.mStretch.enabled = true;
			
			if (null != item)
			{	
				// ReloadList later reads this path to check whether the queue is still running.
				item.mContextPath.Path = path;
				
				// For example, path "build" gives "/buildqueues.build". The icon sprite name is
				// written into that node.
				string contextPath = StringUtil.EmptyStringBuilder.Append("/buildqueues.").Append(path).ToString();
				Context queueContext = Context.Root.Get(contextPath);
				
				string processName = string.Empty;
				
				// Substring tests run in order, and the first match wins. A path that matches none
				// of them keeps an empty process name and the prefab's own GameObject name.
				if ( path.Contains("build") )
				{
					// An upgrade shows the building's upgrade target as its icon context and uses
					// the upgrade icon; anything else counts as construction.
					if (module.GetCurrentStateTag() == "upgrade")
					{
						processName = "[/s.activity_upgrade]";
						item.mIconContext.Path = "building.type.upgradesTo";
						
						queueContext["icon"] = GetIconPathFromKey(BaseQueueAgent.CTA_UPGRADE);
					}
					else
					{
						processName = "[/s.activity_construct]";
						item.mIconContext.Path = "building.type"; 
						queueContext["icon"] = GetIconPathFromKey("build");
					}
					
					item.name = QUEUE_BUILD_PREFIX;
				}
				else if ( path.Contains("edit") )
				{
					processName = "[/s.activity_equip]";
					item.mIconContext.Path = "building.type";
					item.name = QUEUE_EDIT_PREFIX;
					queueContext["icon"] = GetIconPathFromKey("edit");
				}				
				else if ( path.Contains("research") )
				{
					processName = "[/s.activity_research]";
					item.mIconContext.Path = "building.researching";
					// A research path that contains none of the three lab tags keeps the prefab
					// name and gets no icon.
					if (path.Contains("TAL"))
					{
						item.name = QUEUE_RES_TAC_PREFIX;
						queueContext["icon"] = GetIconPathFromKey("research_TAL");
					}
					else if (path.Contains("WEL"))
					{
						item.name = QUEUE_RES_WEP_PREFIX;
						queueContext["icon"] = GetIconPathFromKey("research_WEL");
					}
					else if (path.Contains("NAL"))
					{
						item.name = QUEUE_RES_NAV_PREFIX;
						queueContext["icon"] = GetIconPathFromKey("research_NAL");
					}
				}
				else if ( path.Contains("shipconstruction") )
				{
					processName = "[/s.activity_construct_ship]";
					item.mIconContext.Path = "building.constructing";
					item.name = QUEUE_SHIP_PREFIX;
					queueContext["icon"] = GetIconPathFromKey("shipconstruction");
				}
				else if ( path.Contains("repair") )
				{
					processName = "[/s.activity_repair]";
					item.mIconContext.Path = "building.repairing.leadship.type";
					item.name = QUEUE_FLT_REP_PREFIX;
					queueContext["icon"] = GetIconPathFromKey("repair");
				}
				else if ( path.Contains("craft") )
				{
					processName = "[/s.activity_crafting]";
					item.mIconContext.Path = "building.crafting.finalItemType";
					item.mLabelPath.Path = "building.crafting.productType";
					item.name = QUEUE_CRAFT_PREFIX;
					// Crafting picks its icon by the module's current state tag, so mIcons needs
					// an entry keyed by that tag.
					queueContext["icon"] = GetIconPathFromKey(module.GetCurrentStateTag());
				}
			
				// The label takes a template string; other row bindings use the icon and label
				// context paths set above.
				item.mProcessNameLabel.SetText(processName);
				
				if (null == mItemContexts)
				{
					mItemContexts = new List<CurrentActivityItem>();
				}
				// Tracked so ReloadList can slide the row out when its queue goes idle.
				mItemContexts.Add(item);
			}			
			
			// Asks NGUI to lay out the new row on its next update.
			mLayoutTable.repositionNow = true;
		}		
		
		private void GenerateEmptyQueueList()
		{
			// The help version shows helpable active queues only, so empty rows are never
			// generated for it.
			if(m_HelpVersion)
			{
				return;
			}
			
			if (!mFullDataLoaded)
			{
				return;
			}
			
			// The same "buildqueues" keys and type tests as InstantiateList, inverted to find
			// queues that are not active.
			Context buildQueues = Context.Root.Get("buildqueues");
			
			foreach (string path in buildQueues.Keys)
			{				
				string type;
				if( buildQueues.TryGetValue( path  + ".type",out type) && !string.IsNullOrEmpty(type) )
				{
					// An idle queue gets a suggestion row with no blocking module.
					if (type == "none")
					{
						CreateEmptyQueue(path);
					}
					else
					{
						ModuleController module = RootView.Inst.BaseControl.GetCurrentBuildingModule(path);
						// Unpowered modules block their queue and are named as the blocker.
						if (!module.IsPowered)
						{
							CreateEmptyQueue(path, module);
						}
						else if( mBaseAgent.IsDamagedOrRepairing( module ) )
						{
							// A damaged module blocks its queue except for the ship repair queue
							// when the agent allows repairs while the yard is damaged, which
							// matches the active test elsewhere.
							if( !mBaseAgent.AllowRepairShipIfRepairYardDamaged() || !mBaseAgent.IsShipRepairQueue(path) )
							{
								CreateEmptyQueue(path, module);
							}
						}
					}
				}
			}
			
			// Requests layout once after all empty rows are added.
			mLayoutTable.repositionNow = true;
		}
		
		//We need this second method to now get active queues after clearing all endless queues
		//Otherwise the rebuilding of endless queue list fails as the queue doesnt exist till
		//we rebuild it from the queue agent method
		private void GenerateActiveQueueList()
		{
			
			//list not used when full data hasn't loaded
			if (!mFullDataLoaded)
			{
				return;	
			}
			
			//make a copy here so we can use the context library without damaging the original data
			Context buildQueues = Context.Root.Get("buildqueues");
			
			foreach (string path in buildQueues.Keys)
			{				
				string type;
				if( buildQueues.TryGetValue( path  + ".type",out type) && !string.IsNullOrEmpty(type) && type != "none" )
				{
					// The membership check comes before the power and damage tests, so a module
					// already shown is skipped without being re-examined.
					ModuleController module = RootView.Inst.BaseControl.GetCurrentBuildingModule(path);
					
					//Check whether the controller is already in our process list, if it is, no need to add again
					if (null == mSubscribedModules || !mSubscribedModules.Contains(module))
					{
					
						if( module.IsPowered )
						{ 
						       
							if(!mBaseAgent.IsDamagedOrRepairing( module ) || (mBaseAgent.IsShipRepairQueue(path) && mBaseAgent.AllowRepairShipIfRepairYardDamaged()) )
							{
								// Applied per queue, so in the help version a running but
								// non-helpable queue is neither subscribed nor shown.
								if (m_HelpVersion && buildQueues.GetValueOrElse(path + ".helpable",0)==0)
								{
									continue;
								}
								
								// Just add all controllers since we are regenerating the entire list
								if (null == mSubscribedModules)
								{
									mSubscribedModules = new List<ModuleController>();
								}
								// Subscribing before creating the row means that a skipped
								// CreateCurrentActivity, when data is not loaded, still records
								// the module.
								mSubscribedModules.Add(module);
								
								CreateCurrentActivity(path, module);	
							}
						}
					}						
				}
			}
		}
		
		private void CreateEmptyQueue(string key, ModuleController blockingModule = null)
		{			
			
			// These guards return before any context is written, so a rejected call leaves no
			// trace in "/emptyQueue".
			if(m_HelpVersion)
			{
				return;
			}
			
			if (!mFullDataLoaded)
			{
				return;
			}			
			
			// An empty key would build the context path "/emptyQueue." and match no queue case.
			if( string.IsNullOrEmpty(key) )
			{
				log.Warn("FAILED to create empty queue, key is null or empty");
				return;
			}
			
			if( null == mBaseAgent )
			{
				log.Warn("FAILED to create empty queue, BaseAgent is null.");
				return;
			}
			
			// Logged only; whether a blocker is present changes the message and action further
			// down.
			if( null != blockingModule )
			{
				log.Info("Create emmpty queue called for process ",key, " with blocking module ", blockingModule.CurrentContext.GetValueOrElse( "type.tag",blockingModule.Id) );
			}
			else
			{
				log.Info("Create emmpty queue called for process ",key, " with NO blocking module " );
			}
			
			// The table can be disposed during teardown while agent events are still arriving.
			if (null == mLayoutTable || mLayoutTable.IsDisposed)
			{
				log.Warn("Attempted to create empty queue but mLayoutTable is null or has been disposed.");
				return;
			}
			
			string targetType = string.Empty;
			string message = string.Empty;
			Call action = null;
			
			// For example, key "build" gives "/emptyQueue.build". The row binds to this node, so
			// icon, target, buttonLabel and label are written into it.
			string contextPath = StringUtil.EmptyStringBuilder.Append("/emptyQueue").Append(".").Append(key).ToString();
			Context queueContext = Context.Root.Get(contextPath);
			
			string itemName = string.Empty;
			// Research keys carry their lab type after the last underscore. Every other key is
			// matched exactly in the switch below.
			if ( key.Contains ("research") )
			{
				//parse out the lab type expecting the format ??_RES[_SCM][_??]_TAL|_NAL|_WEL at the end of the path string
				string labType = key.Remove(0,key.LastIndexOf("_")+1);
				// The full research key is used as the icon key here, whereas the active row uses
				// "research_" plus the lab tag.
				queueContext["icon"] = GetIconPathFromKey(key);
				if (key.Contains("TAL"))
				{
					itemName = QUEUE_RES_TAC_PREFIX;
				}
				else if (key.Contains("WEL"))
				{
					itemName = QUEUE_RES_WEP_PREFIX;
				}
				else if (key.Contains("NAL"))
				{
					itemName = QUEUE_RES_NAV_PREFIX;
				}
				

				// An empty lab type comes from a key ending in "_". A key with no underscore
				// yields the whole key, because LastIndexOf returns -1 and the Remove count
				// becomes 0.
				if (string.IsNullOrEmpty(labType))
				{
					log.Error("Invalid lab type: ", labType, " derived from key: ",key);
					return;
				}
				
				// The agent's answer selects the case: empty or "terminate" produce no row, "none"
				// suggests building a lab, and "target,state" describes an existing lab.
				string optimalItem = mBaseAgent.RecommendOptimalLabItem(labType);
				
				targetType = string.Empty;
				
				if (!string.IsNullOrEmpty(optimalItem))
				{										
					
					if (optimalItem == "none")
					{
						// For example, lab type "TAL" gives targetType "MOD_REB_TAL_01" and
						// optPath "objects.MOD_REB_TAL_01"; strings are processed against that
						// object's context.
						targetType = StringUtil.EmptyStringBuilder.Append("MOD_REB_").Append(labType).Append("_01").ToString();
						string optPath = StringUtil.EmptyStringBuilder.Append("objects.").Append(targetType).ToString();
						Context target = Context.Root.Get(optPath);
						
						message = target.Process("[/s.empty_queue_lab_nonexistant]");
						queueContext["target.type"] = StringUtil.EmptyStringBuilder.Append(">/").Append(optPath).ToString();
						queueContext["buttonLabel"] = target.Process("[/s.empty_queue_lab_nonexistant_btn:U]");
					}
					else if (optimalItem == "terminate" )
					{
						// An empty targetType makes the final check return, so no row is created
						// for this queue.
						targetType = string.Empty;
					}
					else
					{
	                    //fount a suboptimal module
	                    string[] result = optimalItem.Split(',');
						// An answer without a comma falls through with targetType still empty, so
						// no row is created.
						if ( result.Length > 1 )
						{
							// The first field is a context path to the lab. The second field, the
							// state, chooses the message and action in the switch.
							targetType		= result[0];
							
							string contextPathAI = StringUtil.EmptyStringBuilder.Append(targetType).Append(".type").ToString();
							string opt = StringUtil.EmptyStringBuilder.Append(">/").Append(result[0]).ToString();
							
							Context target = Context.Root.Get(contextPathAI);
							
							queueContext["target"] = opt;
							
							queueContext["buttonLabel"] = target.Process("[/s.empty_queue_lab_nonexistant_btn:U]");
							
							// An unrecognised state leaves message and action unset, but the row
							// is still created because targetType is set.
							switch ( result[1] )
							{
							case "idle":
								// Without tech ready to research, the idle lab still gets a row,
								// with no message and no action.
								if  (mBaseAgent.UnresearchedTechReadyForLabType(labType) )
								{
									message = target.Process("[/s.empty_queue_lab_ready]");
									// Keeps the text after the last dot of the lab path. For
									// example, "a.b.C" gives "C", which becomes the research
									// dialog key.
									string ttype =  targetType.Remove(0,targetType.LastIndexOf(".") + 1);
									action = Call.Make(this.SpawnResearchDialogOfType, ttype, labType);
									
								}
								break;
							case "upgradeOp":
								message = target.Process("[/s.empty_queue_lab_outpost_needs_upgrade]");
								break;
								
							case "upgradeLab":
								message = target.Process("[/s.empty_queue_lab_needs_upgrade]");
								break;
							case "repair":
								if( null != blockingModule)
								{
									message = blockingModule.CurrentContext.Process("[/s.empty_queue_lab_damaged_busy]");
								}
								else
								{
									message = target.Process("[/s.empty_queue_damaged]");
								}
								queueContext["buttonLabel"] = target.Process("[/s.empty_queue_build_unpowered_btn:U]");
								// The locate button targets the lab the agent maps to this lab
								// type, not necessarily the blocking module.
								action = Call.Make(OnLocateModuleClick, mBaseAgent.GetLabControllerWithTechType(labType).Id);
								break;
							case "unpowered":
								message = target.Process("[/s.empty_queue_unpowered]");
								action = Call.Make(OnLocateModuleClick, mBaseAgent.GetLabControllerWithTechType(labType).Id);
								queueContext["buttonLabel"] = target.Process("[/s.empty_queue_build_unpowered_btn:U]");
								break;
							case "upgrade":
								//refitting or upgrading					
								Context.Scratch["s0"] = target.Process("[name]");
								Context.Scratch["s1"] = "[/s.upgrading]";
								message = Context.Scratch.Process("[/s.empty_queue_lab_busy]");
								break;
							case "concomp":
								//refitting or upgrading					
								Context.Scratch["s0"] = target.Process("[name]");
								Context.Scratch["s1"] = "[/s.refitting]";
								message = Context.Scratch.Process("[/s.empty_queue_lab_busy]");
								
								break;
							case "research":
								if( null != blockingModule)
								{
									message = blockingModule.CurrentContext.Process("[/s.empty_queue_lab_damaged_busy]");
								}
								else
								{
									message = target.Process("[/s.activity_research]");
								}								
								break;
							}
						}
					}
				}
				
			}
			//do the rest of the queues
			else
			{
				
				switch ( key )
				{
					
				case "build":
					// The build icon is shown when new modules can be built or when nothing can be
					// upgraded; otherwise the upgrade icon is shown.
					if ( mBaseAgent.CanBuildModules() || mBaseAgent.UpgradableModulesExist() == "none")
					{
						queueContext["icon"] = GetIconPathFromKey("build");	
					}
					else
					{
						queueContext["icon"] = GetIconPathFromKey(BaseQueueAgent.CTA_UPGRADE);
					}
					itemName = QUEUE_BUILD_PREFIX;
					
					//
					// Damaged Module Build Queue Cases
					//
					if( null != blockingModule )
					{
						// A blocked build queue points at the blocking module and offers to locate
						// it; the message depends on whether it is unpowered or damaged.
						targetType = blockingModule.FullContextStr;
						action = Call.Make(this.OnLocateModuleClick, blockingModule.Id);
						queueContext["target"] = StringUtil.EmptyStringBuilder.Append(">/").Append(targetType).ToString();
						queueContext["buttonLabel"] = Context.Root.Process("[/s.empty_queue_build_unpowered_btn:U]");
						
						if( blockingModule.IsPowered )
						{
							message = blockingModule.CurrentContext.Process("[/s.empty_queue_build_damaged]");
						}
						else
						{
							message = blockingModule.CurrentContext.Process("[/s.empty_queue_build_unpowered]");
						}
						
					}
					else
					{
						// pick something to build
						targetType = mBaseAgent.RecommendOptimalBuildItem();
						
						//
						// There is something available to build
						//
						if( targetType == "build" )
						{
							// The message and button label are stored as unprocessed templates in
							// this branch, while most other branches call Process first.
							targetType = "instances.base.Outpost";
							action = Call.Make(SpawnBuildModuleDialog);
							queueContext["buttonLabel"] = "[/s.empty_queue_build_btn_construct:U]";
							queueContext["target"] = StringUtil.EmptyStringBuilder.Append(">/").Append(targetType).ToString();
							message = "[/s.empty_queue_build]";
						}
						else
						{
							// Try Upgrade
							//
							//May need a way to differantiate between Buildings and outposts in the 
							//externalize here to know what to do
							targetType = mBaseAgent.UpgradableModulesExist();
							// The upgrade button label is set before the switch, so it remains
							// even for "none", where no row is created.
							queueContext["buttonLabel"] = "[/s.empty_queue_build_btn_upgrade:U]";
							// The agent's upgrade status picks the message. Only "upgrade" offers
							// a locate action, aimed at the agent's recommended upgrade target.
							switch(targetType)
							{
							case "upgrade":
								message = "[/s.empty_queue_upgrade_available]";
								targetType = "instances.base.Outpost";
								queueContext["target"] = StringUtil.EmptyStringBuilder.Append(">/").Append(targetType).ToString();
								action = Call.Make(OnLocateModuleClick, mBaseAgent.RecommendUpgradeTarget(false).Id);
								break;
							case "busy":
								message = "[/s.empty_queue_upgrade_busy]";
								targetType = "instances.base.Outpost";
								queueContext["target"] = StringUtil.EmptyStringBuilder.Append(">/").Append(targetType).ToString();
								break;
							case "damaged":
								message = "[/s.empty_queue_upgrade_busy]";
								targetType = "instances.base.Outpost";
								queueContext["target"] = StringUtil.EmptyStringBuilder.Append(">/").Append(targetType).ToString();
								break;
							case "unpowered":
								message = "[/s.empty_queue_upgrade_unpowered]";
								targetType = "instances.base.Outpost";
								queueContext["target"] = StringUtil.EmptyStringBuilder.Append(">/").Append(targetType).ToString();
								break;
							// "none" and unknown statuses clear targetType, so the build queue
							// shows no row.
							case "none":
								targetType = string.Empty;
								break;
							default:
								targetType = string.Empty;
								break;
							}
							
							
						}
					}
					break;
					
				case "repair":
					
					itemName = QUEUE_FLT_REP_PREFIX;
					queueContext["icon"] = GetIconPathFromKey("repair");
					
					// targetType is set before any branch, so the repair queue produces a row
					// whichever branch follows, even when no repair yard is found.
					targetType = "instances.base.RepairYard";
					queueContext["target"] = StringUtil.EmptyStringBuilder.Append(">/").Append(targetType).ToString();
					
					if( null != blockingModule )
					{
						action = Call.Make(OnLocateModuleClick, blockingModule.Id);					
						queueContext["buttonLabel"] = Context.Root.Process("[/s.empty_queue_build_unpowered_btn:U]");
						Context blockingType = blockingModule.CurrentContext.Get("type");
						
						if( blockingModule.IsPowered )
						{
							message = blockingType.Process("[/s.empty_queue_repair_busy]");
						}
						else
						{
							message = blockingType.Process("[/s.empty_queue_unpowered]");
						}
					}
					else
					{						
						// With no blocker given, the first repair yard decides between unpowered,
						// damaged and ready messages.
						ModuleController repair = mBaseAgent.GetFirstModuleWithTag("RepairYard");
						
						//make sure the repair yard exists
						if( null != repair )
						{
							Context repairType = repair.CurrentContext.Get("type");
							
							//make sure it is powered
							if( !repair.IsPowered )
							{
								message = repairType.Process("[/s.empty_queue_unpowered]");
								
								queueContext["buttonLabel"] = Context.Root.Process("[/s.empty_queue_build_unpowered_btn:U]");
								action = Call.Make(OnLocateModuleClick, repair.Id);
							}
							//make sure it isn't damaged
							else if( mBaseAgent.IsDamagedOrRepairing( repair ) && !mBaseAgent.AllowRepairShipIfRepairYardDamaged() )
							{
								message = repairType.Process("[/s.empty_queue_damaged]");
								
								queueContext["buttonLabel"] = Context.Root.Process("[/s.empty_queue_build_unpowered_btn:U]");
								action = Call.Make(OnLocateModuleClick, repair.Id);
							}
							else//otherwise offer spawn dialog	/s.activity_repair					
							{
								action = Call.Make(SpawnShipYard);
								queueContext["buttonLabel"] = Context.Root.Process("[/s.modules_MOD_REB_REP_01_name:U]");
								message = repairType.Process("[/s.empty_queue_repair]");
							}
						}
					}					
					break;
					
				case "edit":
					itemName = QUEUE_EDIT_PREFIX;
					queueContext["icon"] = GetIconPathFromKey("edit");
					
					if( null != blockingModule )
					{
						targetType = blockingModule.FullContextStr;
						action = Call.Make(OnLocateModuleClick, blockingModule.Id);					
						queueContext["target"] = StringUtil.EmptyStringBuilder.Append(">/").Append(targetType).ToString();
						queueContext["buttonLabel"] = Context.Root.Process("[/s.empty_queue_build_unpowered_btn:U]");
						
						if( blockingModule.IsPowered )
						{
							message = blockingModule.CurrentContext.Process("[/s.empty_queue_refit_damaged]");
						}
						else
						{
							message = blockingModule.CurrentContext.Process("[/s.empty_queue_refit_unpowered]");
						}
					}
					else
					{
						// A null result means no module can be refitted; the row then points at
						// the first outpost instead.
						ModuleController optModule = mBaseAgent.RecommendOptimalRefitItem();
						//The ship type used here needs to reference the state of the Controller module
						//so that is's proper for the treatment of a damaged item
						
						queueContext["buttonLabel"] = Context.Root.Process("[/s.empty_queue_refit_btn:U]");
						
						if( null != optModule )
						{
							message = "[/s.empty_queue_refit]";
							
							action = Call.Make(OnLocateModuleClick, optModule.Id);
							targetType = optModule.FullContextStr;
							queueContext["target"] = StringUtil.EmptyStringBuilder.Append(">/").Append(targetType).ToString();
						}
						else
						{
							message = "[/s.empty_queue_refit_unavailable]";
							// The first outpost is dereferenced directly, so a base is expected to
							// have one when no refit candidate exists.
							targetType = mBaseAgent.GetFirstModuleWithTag("Outpost").FullContextStr;
							queueContext["target"] = StringUtil.EmptyStringBuilder.Append(">/").Append(targetType).ToString();
						}
					}
					break;
					
				case "shipconstruction":
					itemName = QUEUE_SHIP_PREFIX;
					queueContext["icon"] = GetIconPathFromKey("shipconstruction");
					
					// As with repair, targetType is fixed up front, so this queue produces a row
					// in every branch.
					targetType = "instances.base.ShipFactory";
					queueContext["target"] = StringUtil.EmptyStringBuilder.Append(">/").Append(targetType).ToString();
					
					if( null != blockingModule )
					{
						action = Call.Make(OnLocateModuleClick, blockingModule.Id);					
						queueContext["buttonLabel"] = Context.Root.Process("[/s.empty_queue_build_unpowered_btn:U]");
						Context blockingType = blockingModule.CurrentContext.Get("type");
						
						if( blockingModule.IsPowered )
						{
							message = blockingType.Process("[/s.empty_queue_shipfactory_busy_damaged]");	
						}
						else
						{
							message = blockingType.Process("[/s.empty_queue_unpowered]");
						}
					}
					else
					{						
						ModuleController shipfac = mBaseAgent.GetFirstModuleWithTag("ShipFactory");
						
						//make sure the ship factory exists
						if( null != shipfac )
						{
							Context shipfacType = shipfac.CurrentContext.Get("type");
							
							//make sure it is powered
							if( !shipfac.IsPowered )
							{
								queueContext["buttonLabel"] = Context.Root.Process("[/s.empty_queue_build_unpowered_btn:U]");
								message = shipfacType.Process("[/s.empty_queue_unpowered]");
								
								action = Call.Make(OnLocateModuleClick, shipfac.Id);
							}
							//make sure it isn't damaged
							else if( mBaseAgent.IsDamagedOrRepairing( shipfac ) )
							{
								queueContext["buttonLabel"] = Context.Root.Process("[/s.empty_queue_build_unpowered_btn:U]");
								message = shipfacType.Process("[/s.empty_queue_damaged]");
								
								action = Call.Make(OnLocateModuleClick, shipfac.Id);
							}
							else if( shipfac.GetCurrentStateTag() != "idle" )
							{
								//refitting or upgrading
								if( shipfac.GetCurrentStateTag() == "concomp" )
								{
									// The slots are filled in the opposite order from the research
									// busy case: s0 holds the activity and s1 the factory name.
									Context.Scratch["s0"] = "[/s.equipping]";
								}
								else
								{
									Context.Scratch["s0"] = "[/s.upgrading]";
								}								
								Context.Scratch["s1"] = shipfacType.Process("[name]");
								
								queueContext["buttonLabel"] = Context.Root.Process("[/s.empty_queue_build_unpowered_btn:U]");
								message = Context.Scratch.Process("[/s.empty_queue_shipfactory_busy]");
								
								action = Call.Make(OnLocateModuleClick, shipfac.Id);
							}
							else//otherwise offer spawn dialog							
							{
								action = Call.Make(SpawnShipFactory);
								queueContext["buttonLabel"] = Context.Root.Process("[/s.modules_MOD_REB_FAC_01_name:U]");
								message = shipfacType.Process("[/s.empty_queue_shipfactory_ready]");
							}
						}
						else
						{
							action = Call.Make(SpawnShipFactory);
							queueContext["buttonLabel"] = Context.Root.Process("[/s.modules_MOD_REB_FAC_01_name:U]");
						}
					}					
					break;
					
				case "craft":
					// Fetched before the feature check; when crafting is disabled the method
					// returns without creating a row.
					ModuleController wshop = mBaseAgent.GetFirstModuleWithTag("Workshop");
					
					
					if (!RootView.Inst.GameFeatures.IsEnabled ("crafting"))
					{
						return;
					}
					
					
					itemName = QUEUE_CRAFT_PREFIX;
					queueContext["icon"] = GetIconPathFromKey("craft");
					
					targetType = "instances.base.Workshop";
					
					// With no workshop, the row points at the workshop object definition and
					// suggests building one.
					if (null == wshop)
					{
						message = Context.Root.Process("[/s.empty_queue_crafting_no_workshop]");
						queueContext["target.type"] = ">/objects.MOD_REB_WOR_01";
						queueContext["buttonLabel"] = Context.Root.Process("[/s.empty_queue_build_btn_construct:U]");
						
						// The build-workshop action is offered only while the build queue is free
						// to take it.
						if (mBaseAgent.IsQueueEmpty("build"))
						{
							action = Call.Make(this.OnBuildWorkshopClick);
						}
					}
					else
					{
						queueContext["target"] = StringUtil.EmptyStringBuilder.Append(">/").Append(targetType).ToString();
						
						if( null != blockingModule )
						{
							action = Call.Make(OnLocateModuleClick, blockingModule.Id);					
							queueContext["buttonLabel"] = Context.Root.Process("[/s.empty_queue_build_unpowered_btn:U]");
							Context blockingType = blockingModule.CurrentContext.Get("type");
							
							if( blockingModule.IsPowered )
							{
								message = blockingType.Process("[/s.empty_queue_workshop_busy_damaged]");	
							}
							else
							{
								message = blockingType.Process("[/s.empty_queue_unpowered]");
							}
						}
						else
						{
							if( wshop != null )
							{
								Context workshopType = wshop.CurrentContext.Get("type");
								//make sure it is powered
								if( !wshop.IsPowered )
								{
									queueContext["buttonLabel"] = Context.Root.Process("[/s.empty_queue_build_unpowered_btn:U]");
									message = workshopType.Process("[/s.empty_queue_unpowered]");
									
									action = Call.Make(OnLocateModuleClick, wshop.Id);
								}
								else if( mBaseAgent.IsDamagedOrRepairing( wshop ) )//make sure it isn't damaged
								{
									queueContext["buttonLabel"] = Context.Root.Process("[/s.empty_queue_build_unpowered_btn:U]");
									message = workshopType.Process("[/s.empty_queue_damaged]");
									
									action = Call.Make(OnLocateModuleClick, wshop.Id);
								}
								else if( wshop.GetCurrentStateTag() != "idle" )
								{
									//refitting or upgrading
									if( wshop.GetCurrentStateTag() == "concomp" )
									{
										Context.Scratch["s0"] = "[/s.equipping]";
									}
									else
									{
										Context.Scratch["s0"] = "[/s.upgrading]";
									}								
									Context.Scratch["s1"] = workshopType.Process("[name]");
									
									queueContext["buttonLabel"] = Context.Root.Process("[/s.empty_queue_build_unpowered_btn:U]");
									message = Context.Scratch.Process("[/s.empty_queue_workshop_busy]");
									
									action = Call.Make(OnLocateModuleClick, wshop.Id);
								}
								else//otherwise offer spawn dialog						
								{
									action = Call.Make(SpawnWorkshop);
									queueContext["buttonLabel"] = Context.Root.Process("[/s.modules_MOD_REB_SCR_01_name:U]");
									message = workshopType.Process("[/s.empty_queue_workshop_ready]");
								}
							}
							else
							{
								action = Call.Make(SpawnWorkshop);
								queueContext["buttonLabel"] = Context.Root.Process("[/s.modules_MOD_REB_SCR_01_name:U]");
							}
						}
					}
					break;
					
				default:
					break;
				}				
			}
			
			// Cases that found nothing to suggest leave targetType empty, and no row is created
			// for them.
			if (string.IsNullOrEmpty(targetType))
			{
				return;
			}
			
			// The message is stored in the queue context, where the row reads it.
			queueContext["label"] = message;
			
			// The empty row is created under the same table as the activity rows, so they share
			// one layout.
			GameObject emptyQueue = NGUITools.AddChild(mLayoutTable.gameObject, m_EmptyQueuePrefab);
			EmptyQueueItemController item = emptyQueue.GetComponent<EmptyQueueItemController>();
			
			if( null != item )
			{
				// Depth is offset by the same amount as the activity rows.
				NGUITools.AdjustDepth(emptyQueue, emptyQueue.GetComponent<UIWidget>().depth + mNextAvailDepth);
				
				item.mStretch.container = (null == m_StretchContainer)? mLayoutTable.gameObject : m_StretchContainer;
				item.mStretch.enabled = true;
				
				// An empty itemName leaves the prefab's GameObject name unchanged, for example for
				// a research key without a lab tag.
				if(itemName != string.Empty)
					item.name = itemName;
				
				// The row receives its context path, the button action (which may be null) and the
				// queue key.
				item.Init(contextPath,action,key);
				
				if (null == mEmptyQueueItems)
				{
					mEmptyQueueItems = new List<EmptyQueueItemController>();
				}
				// Tracked so ReloadFromInactiveList can destroy every empty row before rebuilding.
				mEmptyQueueItems.Add(item);
			}
			
			// Requests layout for the newly added row.
			mLayoutTable.repositionNow = true;
		}
		
		#region Spawn Methods
		
		private void SpawnShipFactory()
		{	
			// Queued through UIManager rather than shown immediately, so it waits behind any open
			// dialog.
			UIManager.Inst.QueueDialog(new EditNewShipInitData ());
		}
		
		private void SpawnWorkshop()
		{
			// During base combat, a warning popup is shown and no dialog opens.
			if(RootView.Inst.BaseInCombat)
			{
				GameEventManager.Inst.AddPopupDialog(
					"buap",
					"/dialog.messagebox.buap",
					null,
					string.Empty,
					string.Empty,
					"UIAssets/Prefabs/UI/Popups/GenericPopupDialog.prefab", 
					RootView.LAYER_WARNING_DIALOGS,
					0);
			}
			else
			{
				GameEventManager.Inst.SpawnCraftingDialog(CraftingDialog.OPEN_TO_TAB.DONT_CARE,string.Empty);
			}
		}
		
		//Ask for no confirmation as this is just a shortcut to the store
		private void SpawnBuildModuleDialog()
		{
			//Disallow the spawn dialog if the base is in combat
			if(RootView.Inst.BaseInCombat)
			{
				GameEventManager.Inst.AddPopupDialog(
					"buap",
					"/dialog.messagebox.buap",
					null,
					string.Empty,
					string.Empty,
					"UIAssets/Prefabs/UI/Popups/GenericPopupDialog.prefab", 
					RootView.LAYER_WARNING_DIALOGS,
					0);
			}
			else
			{
				// Tablets open the construction dialog directly. Other platforms go to the modules
				// store and close the settings dialog.
				if (Gfx.Inst.QualitySettings.IsAnyTabletPlatform())
				{
					GameEventManager.Inst.SpawnConstructDialog();
				}
				else
				{
					GameEventManager.Inst.SpawnStoreDialog("modules", string.Empty);
					// Closes the dialog that hosts this feed so the store is not covered.
					UIManager.Inst.CloseDialogWithTag("PlayerSettings");
				}
			}
		}
		
		private void SpawnResearchDialogOfType(string key, string labType)
		{			
			//Disallow the spawn dialog if the base is in combat
			if(RootView.Inst.BaseInCombat)
			{
				GameEventManager.Inst.AddPopupDialog(
					"buap",
					"/dialog.messagebox.buap",
					null,
					string.Empty,
					string.Empty,
					"UIAssets/Prefabs/UI/Popups/GenericPopupDialog.prefab", 
					RootView.LAYER_WARNING_DIALOGS,
					0);
			}
			else
			{
				// The dialog opens on the research item given by key; labType is accepted but not
				// passed on.
				UIManager.Inst.QueueDialog(
					new ResearchDialogInitData(key));
			}
		}
		
		private void SpawnShipYard()
		{
			if(RootView.Inst.BaseInCombat)
			{
				GameEventManager.Inst.AddPopupDialog(
					"buap",
					"/dialog.messagebox.buap",
					null,
					string.Empty,
					string.Empty,
					"UIAssets/Prefabs/UI/Popups/GenericPopupDialog.prefab", 
					RootView.LAYER_WARNING_DIALOGS,
					0);
			}
			else
			{
				// An empty fleet argument is passed through as given.
				GameEventManager.Inst.SpawnRepairYardAtFleet(string.Empty);
			}
		}
		
		private void OnLocateModuleClick(string id)
		{
			// Already in the base view: the module is located immediately and the settings dialog
			// is closed.
			if (RootView.Inst.CurrentViewType == RootView.ViewType.Base && RootView.Inst.CurrentView is BaseView)
			{
				GameEventManager.Inst.LocateModule(id);
				UIManager.Inst.CloseDialogWithTag("PlayerSettings");
				
			}
			else if (RootView.Inst.BaseInCombat)
			{
				GameEventManager.Inst.AddPopupDialog(
					"buap",
					"/dialog.messagebox.buap",
					null,
					string.Empty,
					string.Empty,
					"UIAssets/Prefabs/UI/Popups/GenericPopupDialog.prefab", 
					RootView.LAYER_WARNING_DIALOGS,
					0);
			}
			else
			{
				// Outside the base and not in combat, the user confirms a return to base, and the
				// locate call runs after the return.
				GameEventManager.Inst.SpawnConfirmBaseReturnDialog(Call.Make(GameEventManager.Inst.LocateModule, id));
			}
		}
		
		private void OnBuildWorkshopClick()
		{
			
			// Combat is checked first, so the later branches run only outside combat.
			if(RootView.Inst.BaseInCombat)
			{
				GameEventManager.Inst.AddPopupDialog(
					"buap",
					"/dialog.messagebox.buap",
					null,
					string.Empty,
					string.Empty,
					"UIAssets/Prefabs/UI/Popups/GenericPopupDialog.prefab", 
					RootView.LAYER_WARNING_DIALOGS,
					0);
			}
			else if(RootView.Inst.QueueAgent.IsQueueEmpty("build") && 
			   !RootView.Inst.BaseInCombat)			
			{
				// The two popups differ by whether the build queue is free; both call back when
				// they close.
				GameEventManager.Inst.AddPopupDialog(
					"rw",
					"/dialog.messagebox.rw",
					Call<UnityEngine.GameObject>.Make(GameEventManager.Inst.OnCloseRequiresWorkshopDialog),
					string.Empty,
					string.Empty,
					"UIAssets/Prefabs/UI/Popups/GenericPopupDialog.prefab", 
					RootView.LAYER_WARNING_DIALOGS,
					0);
			}
			else
			{
				GameEventManager.Inst.AddPopupDialog(
					"rwb",
					"/dialog.messagebox.rwb",
					Call<UnityEngine.GameObject>.Make(GameEventManager.Inst.OnCloseRequiresWorkshopDialog),
					string.Empty,
					string.Empty,
					"UIAssets/Prefabs/UI/Popups/GenericPopupDialog.prefab", 
					RootView.LAYER_WARNING_DIALOGS,
					0);
			}
			
		}
		
		#endregion
		
		#region event handlers
		
		private void OnModuleStateChanged()
		{
			
			//list not used when full data hasn't loaded
			if (!mFullDataLoaded)
			{
				// This guard repeats the one inside ReloadFromInactiveList.
				return;	
			}
			
			// A process starting or a queue becoming unblocked can change which queues are active,
			// so the lists are rebuilt.
			ReloadFromInactiveList();
		}
		
		#endregion
		
		#region RootView event management
		
		private void ClearAllEvents()
		{
			// Agent and RootView events are the only subscriptions this feed holds.
			UnregisterFromBaseQueueAgent();
		}
		
		public void OnRegainFocus()
		{
			// Set before CloseRemoved so its rebuild includes active rows.
			mHasFocus = true;
			
			if (null != mRemovingItems)
			{
				// Null only before Start has run; in that case there is nothing pending to close.
				CloseRemoved();
			}
		}
		
		public void OnLoseFocus()
		{
			
			// Runs only on the transition from focused to unfocused, so pending slide-outs are
			// destroyed once rather than waiting for their tweens.
			if (null != mRemovingItems && mHasFocus)
			{
				DestroyItem();
			}
			
			// From now on, rebuilds skip active rows until OnRegainFocus.
			mHasFocus = false;
		}
		
		//We need to update the feed to allow live play if full data loads after the feed is instantiated
		private void OnFullDataLoaded()
		{
			// Acts only on the first transition to loaded; later notifications are ignored.
			if (!mFullDataLoaded)
			{
				UpdateDisplay();
				
				//make sure we don't make changes in  the event that the user is playing
				//live at home base, then go kobiyashi into combat which would readjust the 
				//building menu early forcing the user to leave thier base
				if (mFullDataLoaded)
				{
					// Module data and unbuilt counts are refreshed before the list is built, so
					// the active and empty tests use current state.
					mBaseAgent.UpdateModuleData();					
					RootView.Inst.BaseControl.CalculateUnbuiltModuleCount();
					InstantiateList();
				}
			}
		}
		
		private void RemoveController(ModuleController m)
		{
			// Only forgets the subscription; the module's row is handled by the list events.
			if(null != mSubscribedModules && mSubscribedModules.Contains(m))
			{
				mSubscribedModules.Remove(m);
			}	
		}
		
		
		private void AddController(ModuleController m)
		{
			// The added module is not inspected; the whole inactive list is rebuilt instead.
			ReloadFromInactiveList();
		}
		
		private void RegisterToBaseQueueAgent()
		{
			// Removing handlers that are not attached does nothing in C#, so this clears any
			// earlier registration before adding fresh ones.
			UnregisterFromBaseQueueAgent();
			
			if( null != mBaseAgent )
			{
				// Added modules trigger a rebuild, removed ones are unsubscribed, completed
				// processes slide rows out, and unblocked or started processes trigger a rebuild.
				mBaseAgent.OnModuleAdded += AddController;
				mBaseAgent.OnModuleRemoved += RemoveController;
				mBaseAgent.OnProcessComplete += ReloadList;
				mBaseAgent.OnUnblocked += OnModuleStateChanged;
				mBaseAgent.OnProcessCommence += OnModuleStateChanged;
			}
			
			// Registered even when the agent is null, so a late data load still builds the list.
			RootView.Inst.OnFullBaseDataLoaded += OnFullDataLoaded;
		}		
		
		private void UnregisterFromBaseQueueAgent()
		{
			// Pairs each += from registration with a matching -=.
			if( null != mBaseAgent )
			{
				mBaseAgent.OnModuleAdded -= AddController;
				mBaseAgent.OnModuleRemoved -= RemoveController;
				mBaseAgent.OnProcessComplete -= ReloadList;
				mBaseAgent.OnUnblocked -= OnModuleStateChanged; 
				mBaseAgent.OnProcessCommence -= OnModuleStateChanged;
			}
			
			RootView.Inst.OnFullBaseDataLoaded -= OnFullDataLoaded;
		}
		
		//can be used to add and load icons from pack as needed
		private string GetIconPathFromKey(string key)
		{
			// Linear search in list order, so with duplicate keys the first entry wins.
			for (int i = 0; i < mIcons.Count; i++)
			{
				if (mIcons[i].Queue == key)
				{
					return mIcons[i].SpriteName;
				}
			}
			
			
			// Unknown keys give an empty sprite name rather than an error.
			return string.Empty;
		}
		
		#endregion
	}
}
