/*
 * Dialog controller for the social friends window. Init must be called to set up the tab group and
 * choose the start tab, which is recent unless another tab id is given. Init then sorts the tabs,
 * hooks the feed-click and tab-selected events, resets the controller's RequestAndAccept counter
 * and updates its friend count. Feed clicks either open a player info popup or switch tabs, and
 * selecting the recent tab clears notifications of the social types. OnTaldevexDestroy removes
 * both event hooks.
 */
using UnityEngine;
using Game.Entity;
using Lib.Core.Utils;
using Lib.Engine.UIManagement;
using Game.Controllers;
using Game.Controllers.Social;
using Game.UIControllers.Common.Tab;
namespace Game.UIControllers.SocialFriends
{
    public class SocialFriendsDialogController : DialogController
    {
        #region consts

        public const string TAB_RECENT = "recent";
        public const string TAB_FRIENDS = "friends";
        public const string TAB_FOES = "foes";
        public const string TAB_REQUESTS = "requests";
		public const string TAB_ADD = "add";

        public const string OPEN_PLAYER_INFO = "playerinfo";

        /// <summary>
        /// These notification types are all cleared when the recent tab is selected.
        /// </summary>
        public static string[] SOCIAL_NOTIFICATION_TYPES = 
        {
		    "FriendReceive",
		    "FriendSend",
		    "Social"
        };

        #endregion consts

        public TabGroupManager mTabGroup;

        [SerializeField]
        RosterViewController View = null;
        [SerializeField]
        TabGroupManager TabManager = null;
        [SerializeField]
        UIWidget BusyScreen = null;

        public void Init(string desiredTab = null)
        {
            mTabGroup.Init();
            mTabGroup.SelectDefaultTabBool = false;

            // Both null and empty strings fall back to the recent tab.
            if (desiredTab != null && desiredTab != string.Empty)
            {
                mTabGroup.StartTab = desiredTab;
            }
            else
            {
                mTabGroup.StartTab = TAB_RECENT;
            }

            GetBasicData();
            RefreshTabs();

      
            // Removing the handler before adding it keeps a repeated Init from registering it
            // twice.
            SocialFriendsController.OnSocialFeedItemClicked -= HandleOnSocialFeedItemClicked;
            SocialFriendsController.OnSocialFeedItemClicked += HandleOnSocialFeedItemClicked;

            if (mTabGroup != null)
            {
                // The same remove-then-add pattern applies to the tab group's selection event.
                mTabGroup.OnTabSelectedEvent -= HandleOnTabSelected;
                mTabGroup.OnTabSelectedEvent += HandleOnTabSelected;
            }

            Singleton<RootView>.Inst.SocialFriendsController.RequestAndAccept = 0;
            Singleton<RootView>.Inst.SocialFriendsController.UpdateFriendsCount();
        }

        public void ArrayEnabledSet(bool enabled)
        {
            mTabGroup.SortTabs();
        }

        protected override void OnTaldevexDestroy()
        {
            SocialFriendsController.OnSocialFeedItemClicked -= HandleOnSocialFeedItemClicked;

            if (mTabGroup != null)
            {
                mTabGroup.OnTabSelectedEvent -= HandleOnTabSelected;
            }

            base.OnTaldevexDestroy();
        }

        /// <summary>
        /// The tab argument is either OPEN_PLAYER_INFO, in which case playerId names the player to
        /// show, or a tab id passed to SelectTabByString.
        /// </summary>
        void HandleOnSocialFeedItemClicked(string tab, string playerId)
        {
            if (tab == OPEN_PLAYER_INFO)
            {
                Singleton<GameEventManager>.Inst.SpawnPlayerInfoPopup(playerId, null, string.Empty);
            }
            else
            {
                mTabGroup.SelectTabByString(tab);
            }
        }

        void HandleOnTabSelected(Tab tab)
        {
            // Only the recent tab clears notifications, and only when a notification manager
            // exists; each type in SOCIAL_NOTIFICATION_TYPES is cleared.
            if (tab.mTabId == TAB_RECENT && Singleton<RootView>.Inst.NotificationManager != null)
            {
                for (int i = 0; i < SOCIAL_NOTIFICATION_TYPES.Length; ++i)
                {
                    Singleton<RootView>.Inst.NotificationManager.RemoveAllNotificationsByType(SOCIAL_NOTIFICATION_TYPES[i]);
                }
            }
        }



        public void GetBasicData()
        {
		
        }

        public void RefreshTabs()
        {
            mTabGroup.SortTabs();
        }
    }
}
