/*
 * Builds six groups, FIRST through SIXTH, at Start. Each group is paired by position with a tab
 * component, and every tab is hidden first. Membership changes by ship index are then routed to
 * the matching group by GROUPS key. Adding a ship shows its group's tab and switches to the large
 * tab once the group holds more than one member; removing switches back to the small tab at one
 * member or fewer. Add and remove log bad keys locally and remotely and return false, while the
 * other accessors index the dictionary directly, so they need Start to have run and a key it
 * created.
 */
using UnityEngine;
using System.Collections.Generic;
using Lib.Core.Components;
using Game.UIControllers;
using Game.UIControllers.Common;
using System.Text;
using Lib.Core.Logging;
using Lib.Core;

namespace Game.UIControllers.CombatHUD.Components
{
    /// <summary>
    /// Interacts with/Manages single CombatCardGroup instances.
    /// </summary>
    public class CombatCardGroupManager : TaldevexBehaviour
    {
        /// <summary>
        /// START is an alias of FIRST, so both are 0. NONE is 6 and stands for "no group"; Start
        /// only creates entries for 0 through SIXTH (5), so NONE is never a dictionary key.
        /// </summary>
        public enum GROUPS
        {
            FIRST = 0,
            START = FIRST,
            SECOND,
            THIRD,
            FOURTH,
            FIFTH,
            SIXTH,
            NONE
        };

        // Properties ...........................
		public int MaxGroups
		{
			get { return mMaxGroups; }
			// Start adds one per group it creates without resetting this value first, so a value
			// set earlier ends up 6 higher.
			set{ mMaxGroups = value; }
		}

        // Monobehaviour Interface ...............
		private void Start()
		{
			mGroups = new Dictionary<GROUPS, CombatCardGroup>();
			if( mTabs == null || mTabs.Length == 0 )
			{
				// This fallback is used only when no tabs were assigned. The true argument also
				// collects tabs on inactive children.
				mTabs = mTabCollection.GetComponentsInChildren<CombatCardGroupTab>(true);
			}
			for( int j = mTabs.Length, i = 0; i < j; i++)
			{
				mTabs[i].EnableTab(false);
			}

			// The inclusive bound gives six groups, 0 through 5. mTabs needs at least six entries,
			// or mTabs[i] throws.
			for (int i = 0; i <= (int)GROUPS.SIXTH; i++)
			{
				CombatCardGroup group = new CombatCardGroup();
				group.Init((GROUPS)i, mTabs[i]);
				mGroups.Add((GROUPS)i, group);
				mMaxGroups++;
			}
		}

		// Operations ...........................
		private string GetAvailableGroupsDebugString() {
			if (mGroups == null) {
				return "mGroups is null";
			}

			if (mGroups.Count == 0) {
				return "Groups collection is empty";
			}
		
			var sb = new StringBuilder("Available Groups: ");
			foreach (GROUPS key in mGroups.Keys)
			{
				sb.Append(key).Append(", ");
			}
			// Drops the trailing ", " left by the last key. The empty check above guarantees at
			// least one key was appended.
			sb.Length -= 2;
			return sb.ToString();
		}

        public bool AddShipToGroup( CombatCardGroupManager.GROUPS group, int shipIndex )
        {
            CombatCardGroup cGroup;
            if (mGroups.TryGetValue(group, out cGroup))
            {
                cGroup.addMember(shipIndex);
                cGroup.EnableTabForGroup(true);
                // Only a second or later member switches the group to the large tab. A first
                // member leaves the tab size as it was.
                if (cGroup.MemberCount() > 1)
                {
                    cGroup.UpdateSoloTab(false);
                }
                // When the key is found, this is always true, because addMember has just ensured
                // the ship is a member.
                return cGroup.MemberCount() > 0;
            }

			log.Error("Requested to add a ship to an invalid group: ", group, ". ", GetAvailableGroupsDebugString());
		   	log.Remote("ERROR.CombatCardGroupManager.AddShipToGroup", "Requested to add a ship to an invalid group");

            return false;
        }

        public bool RemoveShipFromGroup( CombatCardGroupManager.GROUPS group, int shipIndex )
        {
            CombatCardGroup cGroup;
            if (mGroups.TryGetValue(group, out cGroup))
            {
                cGroup.RemoveMember(shipIndex);
                // The group returns to the small tab when one ship or none remains. It still
                // returns false when the group is empty.
                if (cGroup.MemberCount() <= 1)
                {
                    cGroup.UpdateSoloTab(true);
                }
                return cGroup.MemberCount() > 0;
            }

			log.Error("Requested to remove a ship to an invalid group: ", group, ". ", GetAvailableGroupsDebugString());
			log.Remote("ERROR.CombatCardGroupManager.AddShipToGroup", "Requested to remove a ship to an invalid group");

            return false;
        }

		public void UpdateTabAnchors( CombatCardGroupManager.GROUPS group, Transform t, CombatCard.CARD_GROUP_POS pos )
		{
			mGroups[group].updateTabAnchorTarget(t, pos);
		}

		/// <summary>
		/// Takes the first group with no members, in the dictionary's enumeration order. Unlike
		/// AddShipToGroup, it neither enables nor resizes the tab. It returns NONE when all six
		/// groups are occupied.
		/// </summary>
		public CombatCardGroupManager.GROUPS AddToEmptyGroup( int shipIndex, Transform t = null )
		{
			foreach(var kvp in mGroups)
			{
				if( kvp.Value.MemberCount() == 0)
				{
					// Add to the empty group
					kvp.Value.addMember(shipIndex);
					return kvp.Key;
				}
			}
			return GROUPS.NONE;
		}

		public void DraggingTabForGroup( CombatCardGroupManager.GROUPS group, bool enable )
		{
			// Only a one-member group has its tab toggled while dragging. Larger groups keep their
			// tab.
			if (mGroups[group].MemberCount() == 1)
			{
				mGroups[group].EnableTabForGroup(enable);
			}
		}

		public void EnableTabForGroup( CombatCardGroupManager.GROUPS group, bool enable )
		{
			mGroups[group].EnableTabForGroup(enable);
		}

		// Data Access .........................
		public int[] GetShipsInGroup( CombatCardGroupManager.GROUPS group) 
		{
			// ToArray hands back a copy, so changing the array does not alter membership.
			return mGroups[group].MembersArray();
		}

		public List<int> GetShipsInGroupList( CombatCardGroupManager.GROUPS group )
		{
			// This is the group's own list, so changes made by the caller change membership
			// directly.
			return mGroups[group].Members();
		}

		public int GetNumberInGroup( CombatCardGroupManager.GROUPS group )
		{
			return mGroups[group].Members().Count;
		}
        
		// Member Data ..........................
		public GameObject mTabCollection;
		public CombatCardGroupTab[] mTabs;
		private Dictionary<CombatCardGroupManager.GROUPS, CombatCardGroup> mGroups;
		private int mMaxGroups;
		private static Logger log = Log.GetLoggerForClass(typeof(CombatCardGroupManager));
	}
}
