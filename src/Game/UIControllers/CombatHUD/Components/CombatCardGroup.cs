using UnityEngine;
using System;
using System.Collections.Generic;
using Lib.Core.Components;
using Lib.Core;
using Game.UIControllers;
using Game.UIControllers.Common;

namespace Game.UIControllers.CombatHUD.Components
{
	/// <summary>
    /// Combat Card Group - A group of combat cards that are represented by indexes
    /// of the CombatCardManager's List of Cards indicating which cards are members
    /// of this particular Group.
    /// </summary>
	public class CombatCardGroup : SyviTia
	{
		// Properties ........................................
        public CombatCardGroupManager.GROUPS Group
        {
            get { return mGroup; }
        }

		// Data Access .......................................
		public void Init(CombatCardGroupManager.GROUPS g, CombatCardGroupTab tab)
		{
			// Lists are created only when missing, so calling Init again keeps the existing
			// members and only rebinds the group and tab.
			if (mMemberShipIndexes == null)
			{
				mMemberShipIndexes = new List<int>();
			}
			if (mMemberSlotIndexes == null)
			{
				mMemberSlotIndexes = new List<int>();
			}
			mGroup = g;
			mTab = tab;
			// Setting the tab's Group also rewrites its label, so group FIRST shows "1" and SIXTH
			// shows "6".
			mTab.Group = g;
		}

		// Operations ........................................
		public void addMember( int shipIndex )
		{
			// addMember can run before Init, so it creates the lists itself instead of relying on
			// Init.
			if (mMemberShipIndexes == null)
			{
				mMemberShipIndexes = new List<int>();
			}
			if (mMemberSlotIndexes == null)
			{
				mMemberSlotIndexes = new List<int>();
			}
			// Duplicates are ignored, so adding the same ship twice leaves MemberCount unchanged.
			if (!mMemberShipIndexes.Contains(shipIndex))
			{
				mMemberShipIndexes.Add(shipIndex);
			}
		}

		/// <summary>
		/// NONE points both edges of the tab at the same transform, which fits a group with one
		/// card.
		/// </summary>
		public void updateTabAnchorTarget( Transform t, CombatCard.CARD_GROUP_POS position = CombatCard.CARD_GROUP_POS.NONE )
		{
			if (t != null)
			{
				if (position == CombatCard.CARD_GROUP_POS.LEFT)
				{
					mTab.UpdateLeftMostAnchorTarget(t);
				}
				else if (position == CombatCard.CARD_GROUP_POS.RIGHT)
				{
					mTab.UpdateRightMostAnchorTarget(t);
				}
				else if (position == CombatCard.CARD_GROUP_POS.NONE)
				{
					mTab.UpdateRightMostAnchorTarget(t);
					mTab.UpdateLeftMostAnchorTarget(t);
				}
			}
		}

        public void RemoveMember( int shipIndex)
        {
			// A group that has never been initialised has nothing to remove, so this returns
			// quietly.
			if (mMemberShipIndexes == null || mMemberSlotIndexes == null)
			{
				return;
			}

			if (mMemberShipIndexes.Contains(shipIndex))
			{
				mMemberShipIndexes.Remove(shipIndex);
			}
        }

		public void EnableTabForGroup( bool enable )
		{
			mTab.EnableTab(enable);
		}

		/// <summary>
		/// Updates the height of the tab with size depending on solo status
		/// </summary>
		/// <param name="solo">True for the small tab, false for the large tab</param>
		public void UpdateSoloTab( bool solo )
		{
			mTab.UpdateHeightForSoloGroups(solo);
		}

		/// <summary>
		/// Throws if called before Init or addMember has created the list.
		/// </summary>
		public int MemberCount()
		{
			return mMemberShipIndexes.Count;
		}

		public int[] MembersArray()
		{
			return mMemberShipIndexes.ToArray();
		}

		/// <summary>
		/// Returns the live list, not a copy, so callers that change it change the group's
		/// membership.
		/// </summary>
		public List<int> Members()
		{
			return mMemberShipIndexes;
		}

		// Member Data .......................................
		private CombatCardGroupManager.GROUPS mGroup;
		private List<int> mMemberShipIndexes;
		private CombatCardGroupTab mTab;
		private int mLeftMostSlotIndex;
		private int mRightMostSlotIndex;
		private List<int> mMemberSlotIndexes;
	}
}
