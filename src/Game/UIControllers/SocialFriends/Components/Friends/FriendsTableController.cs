/*
 * Keeps a table of the player's friendships in step with the social friends controller. Start
 * binds a new roster data view to the table and shows the loading widget. It then fills the table
 * once from the controller's Friendships list and subscribes to the added and changed events, both
 * of which go to the same handler. That handler adds or removes a single friendship according to
 * its state and re-sorts the table. OnTaldevexDestroy unsubscribes both events if the controller
 * still exists, and OnItemSelected separately records the selected item and its context path.
 */
using UnityEngine;
using Game.Entity;
using Lib.Core.Utils;
using Lib.Engine.Components;
using Lib.Engine.Components.GUI;
using Lib.Engine.Components.GUI.TaldevexTable;
using Game.Controllers;
using Game.Controllers.Social;

namespace Game.UIControllers.SocialFriends.Components.Friends
{

    public class FriendsTableController : DynamixTaldevexTableSelectedItemAction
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
        /// <summary>
        /// Holds the context path stored with the last selection; it is null until OnItemSelected
        /// runs.
        /// </summary>
        public string Path
        {
            get
            {
                return mPath;
            }
        }

        ContextPathComponent mPathComponent;
        /// <summary>
        /// Looks up the ContextPathComponent on first access and caches it, asserting if the
        /// GameObject has none.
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

            // The null check lets teardown run when the controller is already gone, while Start
            // subscribes without one.
            if(Singleton<RootView>.Inst.SocialFriendsController != null)
            {
                Singleton<RootView>.Inst.SocialFriendsController.OnFriendshipAdded -= onFriendshipChanged;
                Singleton<RootView>.Inst.SocialFriendsController.OnFriendshipChanged -= onFriendshipChanged;
            }
           
            base.OnTaldevexDestroy();
        }


        void Start()
        {
            mDataView = new RosterTaldevexTableDataView();
            Table.Data = mDataView;
            
            NGUITools.SetActive(Loading.gameObject, true);

            UpdateRows();

            Singleton<RootView>.Inst.SocialFriendsController.OnFriendshipAdded += onFriendshipChanged;
            Singleton<RootView>.Inst.SocialFriendsController.OnFriendshipChanged += onFriendshipChanged;
        }


        public override void OnItemSelected(object newItem, string path)
        {
			// Selecting the same item again with the same path leaves the selection state
			// untouched.
			if(CurrentSelectedData == newItem && path == Path)
			{
				return;
			}
			
			CurrentSelectedData = newItem;
			mPath = path;		
        }


        public void ItemRemoved(object i)
        {
        }

        public void onFriendshipChanged(SocialFriendship frnd)
        {
            if (DecideOnFriendship(frnd))
                RefreshTable();
        }

        /// <summary>
        /// Returns true only when the table changed. Pending or deleted friendships are removed
        /// only if they are present, and accepted or requested ones are added only if they are
        /// absent, so a repeated event for the same state does nothing. Example: an accepted
        /// friendship already shown returns false and no refresh follows.
        /// </summary>
        private bool DecideOnFriendship(SocialFriendship frnd)
        {
            if (frnd.IsPending || frnd.IsDeleted)
            {
                if (Table.Data.Contains(frnd))
                {
                    FriendshipRemoved(frnd);
                    return true;
                }
            }
            else if (frnd.IsAccepted || frnd.IsRequested)
            {
                if (!Table.Data.Contains(frnd))
                {
                    Table.AddItem(frnd);
                    RefreshTable();
                    return true;
                }
            }
            return false;
        }

        private void FriendshipRemoved(SocialFriendship frnd)
        {
            Table.ScrollPosition = Table.ScrollPosition;
            Table.RemoveItem(frnd);
            Table.Reposition();
        }

        private void RefreshTable()
        {
            // Sorts the data view before repositioning so rows are laid out in sorted order, then
            // tells the table its data changed.
            mDataView.SortItems();
            Table.Reposition();
            Table.ScrollPosition = Table.ScrollPosition;
            Table.OnDataUpdated(true);
        }


        public void UpdateRows()
        {
            // The table is filled only once, and later calls return at once; after that the
            // friendship events keep the rows current.
            if (Initialized) return;


            var data = Singleton<RootView>.Inst.SocialFriendsController.Friendships;

            foreach (var item in data)
            {
                Table.AddItem(item);
            }
            RefreshTable();
			
            // After the first fill, hides the loading widget and scrolls back to the top.
            NGUITools.SetActive(Loading.gameObject, false);
            Table.ScrollPosition = 0.0f;
            Initialized = true;
        }

    }
}
