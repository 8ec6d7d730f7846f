/*
 * Manages the list of fleet tabs. Each tab is set up for one fleet controller and shares one
 * FleetDetails content object, and the tabs are named from each fleet's index, after which the
 * layout grid is told to reposition.
 */
using Game.Controllers.Base;
using Game.UIControllers.Common.Tab;
using Lib.Core.Utils;
using Lib.Engine.GameData;
using UnityEngine;
using System.Text;
using Game.Controllers;
using Game.UIControllers.Common.MultiStateButton;
using Game.UIControllers.FleetManagerDialog;
using Game.UIControllers.SpendConfirmation.InitData;

namespace Game.UIControllers.FleetManagerDialogV2.Components
{
	public class FleetManagerTabGroup : TabGroupManager
	{
		public TabContent mFleetDetails;

		public override void SortTabs()
		{
			for (int i = 0; i < mTabs.Length; i++)
			{
				int sortIndex;
				// Example: an index of 3 produces the GameObject name 3000.
				Context.Root.TryGetValue(mTabs[i].mContextPath.Path + ".index", out sortIndex);
				StringBuilder sb = StringUtil.EmptyStringBuilder;
				sb.Append(sortIndex);
				sb.Append("000");
				mTabs[i].gameObject.name = sb.ToString();

				// Assign sort index to on click script id for hand held tutorial
				FleetManagerFleetTab tab = mTabs[i] as FleetManagerFleetTab;
				if (tab != null && tab.mButton != null)
				{
					// The same index becomes the button's script id so that the handheld tutorial
					// can target it.
					tab.mButton.gameObject.SetScriptId(sortIndex.ToString());
				}
			}
			mLayouGrid.repositionNow = true;
		}

		protected override Tab SetUpTab(Tab tab, BaseObjectController controller)
		{
			// Assumes every tab is a FleetManagerFleetTab and every controller is a
			// BaseFleetController.
			FleetManagerFleetTab fleetManagerFleetTab = tab as FleetManagerFleetTab;
			fleetManagerFleetTab.SetContextPath(controller as BaseFleetController);

			tab.mTabId = controller.Id.ToString();

			// Register the fleet details as the tab content for this tab
			fleetManagerFleetTab.mTabContent = mFleetDetails.gameObject;

			return tab;
		}

		public void Refesh()
		{
			// Refreshes every tab's state with a null context, then refreshes the slot states of
			// the shared details panel.
			for(int i = 0; i < mTabs.Length; i++)
			{
				(mTabs[i] as FleetManagerFleetTab).UpdateState(null);
			}

			(mFleetDetails as FleetDetails).UpdateSlotStates();
		}
	}
}
