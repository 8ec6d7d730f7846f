/*
 * Shows a tab's feed of items from a FeedManager in two ways. Table rows are rebuilt from each
 * filtered list the manager sends. Separately, prefab-based items are loaded one at a time and
 * stacked by index. Start picks the manager from mFeedType and Init subscribes to its events.
 * Update asks the manager to display its filtered packages once after each ForceUpdate, and
 * OnListChanged routes the result into CreateList. Loaded prefab items are positioned by index and
 * fade in together once every requested load has returned. CloseAll tears down both the table and
 * the loaded items and resets all counters.
 */
#region

using System.Collections.Generic;
using UnityEngine;
using Lib.Core.Components;
using Lib.Core.Data;
using Lib.Core.Process;
using Lib.Core.Utils;
using Game.Entity;
using Game.UIControllers.Common.Tab;
using Game.UIControllers.PlayerFeed;
using Lib.Engine.Audio;
using Lib.Engine.Components.GUI;
using Lib.Core;

#endregion

namespace Game.UIControllers.PlayerSettingsDialog.Components.Feed
{
    public class PlayerFeedController : TabContent
    {
        /// <summary>
        /// Vertical gap added to the item height between stacked items; IndexToPos uses it.
        /// </summary>
        private const int POS_VERTICAL_BUFFER = 10;
        private const int POS_INDENT = 0;
        private const int POS_HEIGHT = 40;
        private const string FEED_PATH = "UIAssets/Prefabs/UI/Dialogs/PlayerSettings/PlayerFeedItem.prefab";
        /// <summary>
        /// Per-item delay step for FadeItemsIn: the item at position i gets 0.03 * (i + 1), so the
        /// third item gets 0.09.
        /// </summary>
        private const float FADE_IN_GAP = 0.03f;

        [SerializeField] private DynamicTaldevexTableComponent m_ItemTable;
        [SerializeField] private GenericUIPoolComponent mItemPool;
	    public GameObject mFeedRoot;
        [SerializeField] private GameObject mFeedUnavailableWarning; //Used to show the feed unavailable as only persistant events are currently sent in the current UI (see COO-9663)
        /// <summary>
        /// Rows keyed by package Id; a later package with the same Id replaces the entry here.
        /// </summary>
        private Dictionary<string, TaldevexRowWithItemPool> mTaldevexRows = new Dictionary<string, TaldevexRowWithItemPool>(); 

        private FeedManager mManager;
        /// <summary>
        /// FeedItem components created by OnFeedItemLoaded, in load-completion order; CloseAll
        /// destroys them.
        /// </summary>
        private List<FeedItem> mItems = new List<FeedItem>();
        /// <summary>
        /// Ids whose prefab load is in flight; a second request for the same Id does not start
        /// another load.
        /// </summary>
        private List<string> mPendingIds = new List<string>();
        /// <summary>
        /// Latest requested index per Id; OnFeedItemLoaded reads it, so the newest request decides
        /// where the item lands.
        /// </summary>
        private Dictionary<string, int> mPendingSlots = new Dictionary<string, int>();
        [SerializeField] private UIScrollBar mScrollbar;
        [SerializeField] private UIScrollView mScrollView;
        /// <summary>
        /// -1 means no depth computed yet for the current batch; CloseAll resets it.
        /// </summary>
        private int mDepth = -1;
        [SerializeField] private string mFeedType;
        /// <summary>
        /// Stays 0 until a loaded FeedItem supplies mOverideItemHeight.
        /// </summary>
        private int mItemHeight;
        /// <summary>
        /// Loads requested versus loads returned; the fade starts when the two are equal.
        /// </summary>
        private int mCurrentItemCount;
        private int mCurrentLoadedItems;
        /// <summary>
        /// While false, the next Update asks the manager to display again; ForceUpdate clears it.
        /// </summary>
        private bool mLoaded;
        private bool mHeightInitialised;

        public string FeedType
        {
            get { return mFeedType; }
        }

        /// <summary>
        /// Detaches and unsubscribes before dropping the manager, so manager events cannot reach
        /// this destroyed controller.
        /// </summary>
        protected override void OnTaldevexDestroy()
        {
            if (mManager != null)
            {
                mManager.DetachController();
                UnRegisterManager();
            }
            mManager = null;
            mTaldevexRows.Clear();
            base.OnTaldevexDestroy();
        }

	    /// <summary>
	    /// Runs at most once per reset of mLoaded, so several ForceUpdate calls in one frame cause
	    /// a single display.
	    /// </summary>
	    private void Update ()
	    {
		    if (!mLoaded && mManager != null)
            {
                mManager.DisplayFilteredPackages();
                mLoaded = true;
            }
	    }


	    /// <summary>
	    /// "alliance" and "social" pick those controllers' managers; any other mFeedType, including
	    /// empty, uses the root feed manager.
	    /// </summary>
	    private void Start ()
	    {
		    if (mFeedType == "alliance")
		    {
                Init(RootView.Inst.AllianceControl.FeedManager);
		    }
		    else if (mFeedType == "social")
		    {
                Init(RootView.Inst.SocialFriendsController.FeedManager);
		    }
		    else
		    {
                Init(RootView.Inst.FeedManager); 
		    }
	    }

        /// <summary>
        /// Unsubscribing first means calling Init again never adds the same handlers twice;
        /// removing a handler that was never added does nothing.
        /// </summary>
        private void RegisterManager()
        {
            UnRegisterManager();

            if (mManager != null)
            {
                mManager.OnListChanged += UpdateList;
                mManager.OnUpdateRequired += ForceUpdate;
                mManager.OnDestroyed += DestroyList;
            }
        }

        private void UnRegisterManager()
        {
            if (mManager != null)
            {
                mManager.OnListChanged -= UpdateList;
                mManager.OnUpdateRequired -= ForceUpdate;
                mManager.OnDestroyed -= DestroyList;
            }
        }

        /// <summary>
        /// Puts the scrollbar back to the top and subscribes to the given manager; the display
        /// itself waits for Update.
        /// </summary>
        public void Init(FeedManager manager)
        {   
            mManager = manager;
            mScrollbar.value = 0f;
		    RegisterManager();

            //Show unavailable warning if initial persistant events havent beem received. (COO-9663)
		    SetUnavailableWarning(!Singleton<GameEventManager>.Inst.InitialPersistentEventsReceived);
        }

        /// <summary>
        /// The warning object is optional; without it this does nothing.
        /// </summary>
        private void SetUnavailableWarning(bool show)
        {
            if (mFeedUnavailableWarning != null)
            {
                mFeedUnavailableWarning.SetActive(show);
            }
        }

        public void UpdateList(List<FeedItemPackage> filteredFeedList)
        {   
            CreateList(filteredFeedList);
        }

        /// <summary>
        /// Clears the table and the row dictionary, adds one row per package in list order, then
        /// notifies the table once after all rows are added.
        /// </summary>
        public void CreateList(List<FeedItemPackage> filteredFeedList)
        {
            m_ItemTable.Clear(true);
            ClearTaldevexList()
            ; foreach (var feedItemPackage in filteredFeedList)
            {
                TaldevexRowWithFeedData feedData = new TaldevexRowWithFeedData
                {
                    ContextPath = feedItemPackage.ContextString, 
                    ItemPool = mItemPool, 
                    DataPackage = feedItemPackage,
                    Controller = this
                };
                // On a duplicate Id both rows still go into the table, but only the last one is
                // kept in the dictionary.
                mTaldevexRows[feedItemPackage.Id] = feedData;
                m_ItemTable.AddItem(feedData);
            }

            m_ItemTable.OnDataUpdated(false);
        }

        /// <summary>
        /// Does nothing until the initial persistent events have arrived. If a load for this Id is
        /// already pending, only its slot is updated and the count is not raised again.
        /// </summary>
        public void CreateNotificationAtIndex(FeedItemPackage item, int index)
        {
            
            if (!Singleton<GameEventManager>.Inst.InitialPersistentEventsReceived)
            {
                return;
            }

            if (mPendingSlots.ContainsKey(item.Id))
            {
                mPendingSlots.Remove(item.Id);
            }
            mPendingSlots.Add(item.Id,index);

            if (mPendingIds.Contains(item.Id))
            {
                return;
            }

            // The package is passed as user data and comes back as the second argument of
            // OnFeedItemLoaded.
            Singleton<DataManager>.Inst.Load<FeedItemPackage>(FEED_PATH,
                                                              new Delegate<object, FeedItemPackage>(OnFeedItemLoaded),
                                                              item);
            mPendingIds.Add(item.Id);
            mCurrentItemCount++;
        }

        /// <summary>
        /// A load whose Id has no slot is dropped without touching the counters; this happens after
        /// CloseAll clears the slots. A result that is not a GameObject still counts as loaded, so
        /// the fade is not held back.
        /// </summary>
        private void OnFeedItemLoaded(object obj, FeedItemPackage item)
        {
            int index;
            if (!mPendingSlots.TryGetValue(item.Id, out index))
            {
                return;
            }
            if (obj is GameObject)
            {
                GameObject gObj = obj as GameObject;
                var newObj = NGUITools.AddChild(mFeedRoot.gameObject, gObj);

                var comp = newObj.GetComponent<FeedItem>();
                // Only the first item whose override differs from the current height sets it; one
                // that matches 0 leaves the flag unset for later items.
                if(!mHeightInitialised && comp.mOverideItemHeight != mItemHeight)
                {
                    mItemHeight = comp.mOverideItemHeight;
                    mHeightInitialised = true;
                }

                comp.Init(this, item);
                // With mItemHeight 40 and index 2: -(10 + 40) * 2 = -100, so items stack downward.
                Vector3 pos = new Vector3(0f, IndexToPos(index), 0f);
                comp.transform.localPosition = pos;

                // Computed once per batch so all items share one depth.
                if (mDepth == -1)
                {
                    mDepth = NGUITools.CalculateNextDepth(gameObject);
                }
				NGUITools.AdjustDepth(comp.gameObject,mDepth);

                mItems.Add(comp);
            }

            mPendingIds.Remove(item.Id);
            mPendingSlots.Remove(item.Id);
            mCurrentLoadedItems++;
            // The fade replays over every item in mItems, including ones added in earlier batches.
            if (mCurrentLoadedItems == mCurrentItemCount)
            {
                FadeItemsIn();
            }
            mScrollbar.value = 0f;
        }

        private void FadeItemsIn()
        {
            for (int i = 0; i < mItems.Count; i++)
            {
                mItems[i].FadeIn(FADE_IN_GAP * (i + 1));
            }
        }

        private void ClearTaldevexList()
        {
            if (null != mTaldevexRows)
            {
                mTaldevexRows.Clear();
            }
        }

        private void ClearList()
        {
            CloseAll();
        }

		/// <summary>
		/// Handler for the manager's OnDestroyed event; mManager itself is kept.
		/// </summary>
		private void DestroyList()
		{
		    UnRegisterManager();
			CloseAll();
		}
		
        /// <summary>
        /// Items are deactivated before Destroy so they vanish at once, because Destroy takes
        /// effect later in the frame. Clearing the pending sets makes loads still in flight get
        /// dropped when they arrive.
        /// </summary>
        public void CloseAll()
        {
            if(m_ItemTable != null)
            {
                m_ItemTable.Clear(true);
            }

            while (mItems.Count > 0)
            {
                FeedItem item = mItems[0];
                mItems.RemoveAt(0);
                item.mAvatar = null;
                item.mFilterButton = null;
                item.mTimeStamp = null;
                item.mMessage = null;
                if (item.gameObject != null)
                {
                    item.gameObject.SetActive(false);
                    Destroy(item.gameObject);
                }
                item = null;
            }
            mCurrentLoadedItems = 0;
            mCurrentItemCount = 0;
            mPendingIds.Clear();
            mPendingSlots.Clear();
            mDepth = -1;
        }

        private float IndexToPos(int index)
        {
            return (-1*((POS_VERTICAL_BUFFER + mItemHeight)*index));
        }

        /// <summary>
        /// Toggle: when any filter is set, a click clears them all instead of switching to the
        /// clicked filter.
        /// </summary>
        public void OnFilterClick(string filter)
        {
            if (mManager.FilterIsSet())
            {
                mManager.ClearFilters();
            }
            else
            {
                mManager.AddFilter(filter);
            }
        }


        public void ForceUpdate()
        {
            mLoaded = false;
        }
    }
}
