/*
 * Drives one fleet's tab in the fleet manager list. The tab binds to a ProxyFleet from the
 * FleetManager, shows the fleet's simple state on a multi-state button, and while the fleet is in
 * battle replaces the health bar and details with a join-battle button. SetContextPath has to run
 * before the tab is selected or deselected, since SelectTab reads mController without a check, and
 * UpdateState does nothing until mProxyFleet is set. Selecting the tab sets the controller's
 * selected-context key and hands the fleet to the shared FleetDetails content.
 */
using Lib.Core.Utils;
using Lib.Engine.Components;
using Lib.Engine.GameData;
using Lib.Engine.Audio;
using UnityEngine;
using Game.Entity;
using Game.Controllers;
using Game.Controllers.Base;
using Game.Controllers.Managers;
using Game.UIControllers.Common;
using Game.UIControllers.Common.MultiStateButton;
using Game.UIControllers.FleetFormation.Components;
using Game.UIControllers.Common.Tab;
using Game.Controllers.Fleet;

namespace Game.UIControllers.FleetManagerDialogV2.Components
{
	public class FleetManagerFleetTab : Tab
	{
		/// <summary>
		/// Button state names; their ToString values are compared with the proxy fleet's simple
		/// state.
		/// </summary>
		private enum STATES
		{
			normal,
			battle,
			destroyed,
			dockedanddestroyed,
			docked,
			repairing,
			empty
		}
		public ContextPathComponent mPath;
		public ContextBindDispatchComponent mBindUpdate;
		public GameObject mItemPrefab;
		public ContextPathComponent mRepairing;
		public GameObject mHealthBarObject;
		public SimpleButton mJoinButton;
		public GameObject mDetailInfo;
		
		private BaseFleetController mController;

		public BaseFleetController Controller { get { return mController; } }
		
		/// <summary>
		/// The state seen on the last UpdateState call, so the tab can react only when the state
		/// changes.
		/// </summary>
		private string mOldState = STATES.normal.ToString();

		private ProxyFleet mProxyFleet;

		protected virtual void Start()
		{
			mBindUpdate.OnBindUpdate += UpdateState;
			mJoinButton.gameObject.SetActive(false);
		}

		public MultiStateButton mButton;

		/// <summary>
		/// Moves the redirect-binds subscription from any previous proxy fleet to the new one;
		/// removing before adding stops a repeated call from subscribing twice.
		/// </summary>
		public void SetContextPath(BaseFleetController s)
		{
			if (mProxyFleet != null)
			{
				mProxyFleet.OnRedirectBindsUpdated -= HandleOnRedirectBindsUpdated;
			}

			mProxyFleet = Singleton<FleetManager>.Inst.GetFleetFromBaseId(s.Id);

			mProxyFleet.OnRedirectBindsUpdated -= HandleOnRedirectBindsUpdated;
			mProxyFleet.OnRedirectBindsUpdated += HandleOnRedirectBindsUpdated;

			mPath.Path = mProxyFleet.FullContextStr;		
			mController = s;

			// Set the tabs to be closed (false)
			// This is to make sure the Combat version of the object is opened as opposed to the base version of the tab being opened.
			mController.CurrentContext[OBJECT_SELECTED_CONTEXT] = 0;
		}

		/// <summary>
		/// Forces the tab's bound context to refresh whenever the proxy fleet redirects its binds.
		/// </summary>
		private void HandleOnRedirectBindsUpdated()
		{
			gameObject.ForceUpdateContext();
		}

		protected override void OnTaldevexDestroy()
		{
			if (mController != null && mController.CurrentContext != null)
			{
				mController.CurrentContext.ClearData(OBJECT_SELECTED_CONTEXT);
			}

			mBindUpdate.OnBindUpdate -= UpdateState;
			mProxyFleet.OnRedirectBindsUpdated -= HandleOnRedirectBindsUpdated;
			base.OnTaldevexDestroy();
		}

		private FleetDetails mFleetDetails;
		/// <summary>
		/// When true, the next UpdateState call does nothing except reset it to false.
		/// </summary>
		private bool mForceUpdate = false;

		/// <summary>
		/// States the button does not have fall back to the normal look. Entering battle shows the
		/// join button and hides the health bar and details; leaving battle restores them. Entering
		/// repairing points mRepairing at the repair yard's repairfleet path. If this tab is
		/// selected, FleetDetails is told to update its slots later.
		/// </summary>
		public void UpdateState(Context context)
		{
			if (mProxyFleet != null && !mForceUpdate)
			{
				string state = mProxyFleet.GetSimpleState();

				if (mButton.HasState(state))
				{
					mButton.SetState(state);
				}
				else
				{
					mButton.SetState(STATES.normal.ToString());
				}
				if (mOldState != state)
				{
					if (state == STATES.battle.ToString())
					{
						mJoinButton.gameObject.SetActive(true);
						mHealthBarObject.SetActive(false);
						mDetailInfo.SetActive(false);
					}
					else if (mOldState == STATES.battle.ToString())
					{
						mJoinButton.gameObject.SetActive(false);
						mHealthBarObject.SetActive(true);
						mDetailInfo.SetActive(true);
					}
					else if (state == STATES.repairing.ToString())
					{
						mRepairing.Path = "/instances.base.RepairYard.repairfleet";
					}
				}

				mOldState = state;
				
				if (mSelected.Selected && mTabContentScript != null)
				{
					if (mFleetDetails == null)
					{
						mFleetDetails = mTabContent.GetComponent<FleetDetails>();
					}
					mFleetDetails.DelayedSlotUpdate = true;

				}
			}
			else if (mForceUpdate)
			{
				mForceUpdate = false;
			}
		}

		/// <summary>
		/// When the tab is deselected, the selected-context key is reset to 0.
		/// </summary>
		public override void SelectTab(bool selected)
		{
			mSelected.Selected = selected;

			if (selected)
			{
				// Set the tabs to be opened (true)
				// This is to make sure the Combat version of the object is opened as opposed to the base version of the tab being opened.
				mController.CurrentContext[OBJECT_SELECTED_CONTEXT] = 1;

				if (mTabContentScript == null)
				{
					mTabContentScript = mTabContent.GetComponent<TabContent>();
				}

				if (mTabContentScript != null)
				{
					if (mFleetDetails == null)
					{
						mFleetDetails = mTabContent.GetComponent<FleetDetails>();
					}
					mFleetDetails.SetFleet(mController);
				}
			}
			else
			{
				// Always reselect the base tab when closing this tab
				mController.CurrentContext[OBJECT_SELECTED_CONTEXT] = 0;
			}
		}

		public void OnJoinBattle()
		{
			// Joins combat with this tab's proxy fleet through the FleetManager.
			Singleton<FleetManager>.Inst.JoinCombat(mProxyFleet);
		}
	}
}
