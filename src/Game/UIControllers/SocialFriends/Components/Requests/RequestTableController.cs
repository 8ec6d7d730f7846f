/*
 * Keeps a table of pending friend requests in step with the social friends controller. Start binds
 * a new roster data view and shows the loading widget. It then subscribes to the added and changed
 * events and fills the table once with the pending friendships. A new friendship is added only
 * while pending, and a change to any non-pending or deleted state removes the row.
 * OnTaldevexDestroy unsubscribes both handlers if the controller still exists, and later
 * UpdateRows calls from the requests tab do nothing after the first fill.
 */
using UnityEngine;
using Game.Entity;
using Lib.Core.Utils;
using Lib.Engine.Components;
using Lib.Engine.Components.GUI;
using Lib.Engine.Components.GUI.TaldevexTable;
using Game.Controllers;
using Game.Controllers.Social;

namespace Game.UIControllers.SocialFriends.Components.Requests
{

    public class RequestTableController : DynamixTaldevexTableSelectedItemAction
    {
        [SerializeField]
        DynamicMultiTaldevexTableComponent Table = null;
        [SerializeField]
        UIScrollBar Scrollbar = null;
        [SerializeField]
        UIWidget Loading = null;

        RosterTaldevexTableDataView mDataView;
        bool Initialized = false;

        string mPath;
        public string Path
        {
            get
            {
                return mPath;
            }
        }

        ContextPathComponent mPathComponent;
        /// <summary>
        /// Cached on first use; asserts when the component is missing.
        /// </summary>
        public ContextPathComponent PathComponent
        {
            get
            {
                if (mPathComponent == null)
                {
                    mPathComponent = GetComponent<ContextPathComponent>();
                }

                DebugUtils.Assert(mPathComponent != null, "ConversationButtonController: Unable to find path component");
                return mPathComponent;
            }
        }

		protected override void OnTaldevexDestroy()
		{

            // The null check lets teardown run when the controller is already gone.
            if(Singleton<RootView>.Inst.SocialFriendsController != null)
            {
                Singleton<RootView>.Inst.SocialFriendsController.OnFriendshipAdded -= NewFriendshipAdded;
                Singleton<RootView>.Inst.SocialFriendsController.OnFriendshipChanged -= onFriendshipChanged;
        
            }

            base.OnTaldevexDestroy();
		}
		
		void Start()
		{
			mDataView = new RosterTaldevexTableDataView();
			Table.Data = mDataView;
			
			NGUITools.SetActive(Loading.gameObject, true);
            Singleton<RootView>.Inst.SocialFriendsController.OnFriendshipAdded += NewFriendshipAdded;
            Singleton<RootView>.Inst.SocialFriendsController.OnFriendshipChanged += onFriendshipChanged;

            UpdateRows();
		}


        public override void OnItemSelected(object newItem, string path)
        {
			if(CurrentSelectedData == newItem && path == Path)
			{
				return;
			}
			
			CurrentSelectedData = newItem;
			mPath = path;		
        }


		public void NewFriendshipAdded(SocialFriendship frnd)
		{
			// Only pending friendships belong in this table, so other added friendships are
			// ignored.
			if (frnd.IsPending)
			{
				Table.AddItem(frnd);
				RefreshTable();
			}
		}

		public void onFriendshipChanged(SocialFriendship frnd)
		{
			// Any state other than pending, for example accepted, removes the row, and a deleted
			// friendship is removed as well.
			if (!frnd.IsPending ||  frnd.IsDeleted)
			{
				FriendshipRemoved(frnd);
			}	
		}


        private void FriendshipRemoved(SocialFriendship frnd)
        {
            Table.ScrollPosition = Table.ScrollPosition;
            Table.RemoveItem(frnd);
            Table.Reposition();
        }
	
		private void RefreshTable()
		{
			// Sorts the view, then signals the table that its data changed.
			mDataView.SortItems();  
			Table.ScrollPosition = Table.ScrollPosition;
			Table.OnDataUpdated(true);
		}


        public void UpdateRows()
        {
			// The guard makes the fill happen once, so repeated calls from tab opens return at
			// once.
			if (Initialized) return;
 

            var data = Singleton<RootView>.Inst.SocialFriendsController.Friendships;

            foreach (var item in data)
            {
                // Filters the controller's full friendship list down to pending requests.
                if (item.IsPending)
                {
                    Table.AddItem(item);
                }
            }
			RefreshTable();
			
            // After the first fill, hides the loading widget and resets the scroll to the top.
            NGUITools.SetActive(Loading.gameObject, false);
            Table.ScrollPosition = 0.0f;
            Initialized = true;
        }

    }
}
