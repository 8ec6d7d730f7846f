using Game.Controllers;
using Game.Controllers.Base;
using Game.Entity;
using Game.UIControllers.Common.MultiStateButton;
using Game.UIControllers.HullSelector.Components;
using Game.UIControllers.TableSort;
using Lib.Core.Utils;
using Lib.Engine;
using Lib.Engine.ClientSettings;
using Lib.Engine.Components;
using Lib.Engine.Components.GUI;
using Lib.Engine.GameData;
using Lib.Engine.UIManagement;
using System.Collections.Generic;
using UnityEngine;

namespace Game.UIControllers.HullSelector
{
	/// <summary>
	/// Controller for the Dynamic Hull Selector
	/// </summary>
	public class DynamicHullSelectorController : DialogController
	{
		/// <summary>
		/// The RECEN t_ MODE.
		/// </summary>
		private const int RECENT_MODE = 0;
		/// <summary>
		/// The AL l_ HULL s_ MODE.
		/// </summary>
		private const int ALL_HULLS_MODE = 1;
		/// <summary>
		/// The barrier.
		/// </summary>
		[SerializeField] private GameObject m_WaitingBarrier;
		/// <summary>
		/// The title label.
		/// </summary>
		[SerializeField] private UILabel m_TitleLabel;
		/// <summary>
		/// The m number ship bind dispatch.
		/// </summary>
		[SerializeField] private ContextBindDispatchComponent m_NumShipBindDispatch;
		/// <summary>
		/// The m table.
		/// </summary>
		[SerializeField] private DynamicTaldevexTableComponent m_Table;
		/// <summary>
		/// The m dialog body.
		/// </summary>
		[SerializeField] private GameObject m_DialogBody;
		/// <summary>
		/// The m right panel.
		/// </summary>
		[SerializeField] private DynamicHullRightPanel m_RightPanel;
		/// <summary>
		/// The m recent hulls button.
		/// </summary>
		[SerializeField] private MultiStateButton m_RecentHullsButton;
		/// <summary>
		/// The m all button.
		/// </summary>
		[SerializeField] private MultiStateButton m_AllButton;
		/// <summary>
		/// The m sort component.
		/// </summary>
		[SerializeField] private TableSortComponent m_SortComponent;
		/// <summary>
		/// The m ship list.
		/// </summary>
		private List<string> mShipList;
		/// <summary>
		/// The m recent hulls list.
		/// </summary>
		private List<string> mRecentHullsList;
		/// <summary>
		/// The m tab identifier.
		/// </summary>
		private int mTabId = -1;
		/// <summary>
		/// The m initialised.
		/// </summary>
		private bool mInitialised;
		/// <summary>
		/// The m init countdown.
		/// </summary>
		private int mInitCountdown = 2;
		/// <summary>
		/// The m waiting.
		/// </summary>
		private bool mWaiting = false;
		/// <summary>
		/// The m wait time remaining.
		/// </summary>
		private float mWaitTimeRemaining = 30f;
		/// <summary>
		/// The mPendingScrapRequest hullid.
		/// </summary>
		private string mPendingScrapRequest;

		/// <summary>
		/// Initializes the hull selector controller with the specified fleet and slot
		/// </summary>
		/// <param name="selectedFleet"></param>
		/// <param name="selectedSlot"></param>
		public void Init(BaseFleetController selectedFleet, string selectedSlot) {
			SetLoadingVisibility(true,false);
			m_DialogBody.SetActive(false);
			m_RightPanel.SelectedFleet = selectedFleet;
			m_RightPanel.SelectedSlot = selectedSlot;
			m_RightPanel.ParentDialog = this;

			// The filter is registered on every Init call.
			m_SortComponent.AddCustomFilter(new ShowInFleetFilter());

			InitTitleLabel();

			// DelayedInit runs on the third Update after Init, which gives the other controllers a
			// frame to finish their own setup.
			mInitCountdown = 2;
			enabled = true;
		}

		/// <summary>
		/// Raises the update event.
		/// </summary>
		private void Update() {
			if (!mInitialised) {
				// After DelayedInit the component disables itself, so later waiting timeouts
				// depend on SetLoadingVisibility turning it back on.
				if (mInitCountdown <= 0) {
					DelayedInit();
					mInitialised = true;
					enabled = false;
				} else {
					mInitCountdown--;
				}
			}
			if (mWaiting) {
				mWaitTimeRemaining -= Time.deltaTime;
				// After 30 seconds without an answer the loading barrier is dropped, so the dialog
				// cannot stay blocked.
				if (mWaitTimeRemaining <= 0f) {
					SetLoadingVisibility(false, false);
					enabled = false;
				}
			}
		}

		/// <summary>
		/// Once all controllers have had an update in order to be fully initialised you can't call the function
		/// </summary>
		private void DelayedInit() {
			m_DialogBody.SetActive(true);
			RegisterControllerEvents();
			SelectTab(RECENT_MODE);
			InitShipList();
			// The saved tab and scroll position are not restored while a script trigger is
			// running, so the scripted flow keeps the default view.
			if (!RootView.Inst.ScriptTriggerRunning) {
				SetScrollbarPosition();
			}
			SetLoadingVisibility(false, false);
		}

		/// <summary>
		/// Raises the taldevex destroy event.
		/// </summary>
		protected override void OnTaldevexDestroy() {
			DeregisterControllerEvents();
			// The tab and scroll position are kept for the session and restored by
			// SetScrollbarPosition the next time the dialog opens.
			ClientSettingsManager.Inst.SetSessionValue<int>("hull_selector_tab", mTabId);
			ClientSettingsManager.Inst.SetSessionValue<float>("hull_selector_position", m_Table.ScrollPosition);
			m_SortComponent.SaveSettings();
			base.OnTaldevexDestroy();
		}

		/// <summary>
		/// Sets the scrollbar position.
		/// </summary>
		private void SetScrollbarPosition() {
			int tabId = RECENT_MODE;
			float scrollPosition = 0f;
			// The saved state is applied only when both the tab and the position exist.
			if (ClientSettingsManager.Inst.TryGetSessionValue<int>("hull_selector_tab", out tabId) &&
				ClientSettingsManager.Inst.TryGetSessionValue<float>("hull_selector_position", out scrollPosition)) {
				SelectTab(tabId);
				m_Table.ScrollPosition = scrollPosition;
			}
		}

		/// <summary>
		/// Pulls all data into the ship list for display
		/// </summary>
		private void InitShipList() {
			BaseController baseController = RootView.Inst.BaseControl;
			// Close does not return from here, so the method returns after it when there is no
			// base controller.
			if (baseController == null) {
				Close();
				return;
			}
			mShipList = new List<string>();
			foreach (BaseShipController controller in baseController.FindAllObjectsOf<BaseShipController>()) {
				// Hulls under construction are listed alongside the available ones.
				if (controller.IsAvailableShip || controller.IsConstructing) {
					mShipList.Add(StringUtil.EmptyStringBuilder
						.Append("/instances.base.")
						.Append(controller.Id).ToString());
				}
			}
			PopulateRecentHulls();
			UpdateTable(false);
		}

		/// <summary>
		/// Registers to events from the controllers
		/// </summary>
		private void RegisterControllerEvents() {
			DeregisterControllerEvents();
			ClientSettingsManager.Inst.OnRecentHullAdded += OnRecentHullAdded;
			if (m_NumShipBindDispatch != null) {
				m_NumShipBindDispatch.OnBindUpdate += OnNumberShipsChanged;
			}
			BaseController baseController = RootView.Inst.BaseControl;
			if (baseController != null) {
				baseController.OnShipScrapped += HandleOnShipScrapped;
				baseController.OnShipUpgraded += HandleOnShipUpgraded;
				baseController.OnObjectRemoved += HandleOnObjectRemoved;
			}
			m_SortComponent.OnFiltersChanged += HandleOnFiltersChanged;
		}

		/// <summary>
		/// Deregisters from any events from the controllers
		/// </summary>
		private void DeregisterControllerEvents() {
			ClientSettingsManager.Inst.OnRecentHullAdded -= OnRecentHullAdded;
			if (m_NumShipBindDispatch != null) {
				m_NumShipBindDispatch.OnBindUpdate -= OnNumberShipsChanged;
			}
			BaseController baseController = RootView.Inst.BaseControl;
			if (baseController != null) {
				baseController.OnShipScrapped -= HandleOnShipScrapped;
				baseController.OnShipUpgraded -= HandleOnShipUpgraded;
				baseController.OnObjectRemoved -= HandleOnObjectRemoved;
				// The scrap-cost handler is only attached per request in OnScrapShipRequest, but
				// it is removed here as well, in case a request is still pending.
				baseController.OnShipScrapCosts -= HandleOnShipScrapCosts;
			}
			m_SortComponent.OnFiltersChanged -= HandleOnFiltersChanged;
		}

		/// <summary>
		/// Raises the number ships changed event.
		/// </summary>
		/// <param name="c">Context.</param>
		private void OnNumberShipsChanged(Context c) {
			InitTitleLabel();
		}

		/// <summary>
		/// Inits the title label.
		/// </summary>
		private void InitTitleLabel() {
			if (m_TitleLabel == null) {
				return;
			}

			Context root = Context.Root;
			Context scratch = Context.Scratch;

			// A max_hulls value of 0 or less means there is no hull limit, and the plain title is
			// used.
			int maxHulls = RootView.Inst.GameFeatures.GetVersion("max_hulls");
			if (maxHulls <= 0) {
				m_TitleLabel.text = root.Process("[/s.hull_selector:U]");
			}
			else {
				// The title keeps its own colour as hex, e.g. pure white becomes "#FFFFFF". It
				// turns red when the ship count is over the limit.
				string color = string.Format("#{0:X2}{1:X2}{2:X2}", (int)(m_TitleLabel.color.r * 255), (int)(m_TitleLabel.color.g * 255), (int)(m_TitleLabel.color.b * 255));
				if (root.GetValueOrElse("/hud.numShips", -1) > maxHulls) {
					color = "#ff5959";
				}
				scratch["s0"] = color;
				m_TitleLabel.text = scratch.Process("[/s.hull_selector_with_limit:U]");
			}
		}

		/// <summary>
		/// Sets the loading visibility.
		/// </summary>
		/// <param name="isVisible">If set to <c>true</c> is visible.</param>
		/// <param name="startTimer">If set to <c>true</c> start timer.</param>
		public void SetLoadingVisibility(bool isVisible, bool startTimer) {
			m_WaitingBarrier.SetActive(isVisible);
			if (isVisible && startTimer) {
				mWaiting = true;
				mWaitTimeRemaining = 30f;
				enabled = true;
			}
			else {
				mWaiting = false;
			}
		}

		/// <summary>
		/// Raises the scrap ship request event.
		/// </summary>
		/// <param name="id">Identifier.</param>
		public void OnScrapShipRequest(string id) {
			// The first argument is false, so the barrier is hidden, and mWaiting stays false for
			// this request.
			SetLoadingVisibility(false, true);
			mPendingScrapRequest = id;
			if(RootView.Inst.BaseControl != null)
			{
				// The handler is removed before it is added, so repeated requests leave exactly
				// one subscription.
				RootView.Inst.BaseControl.OnShipScrapCosts -= HandleOnShipScrapCosts;
				RootView.Inst.BaseControl.OnShipScrapCosts += HandleOnShipScrapCosts;
			}
		}

		/// <summary>
		/// Handles the on ship scrap costs.
		/// </summary>
		/// <param name="shipId">Ship identifier.</param>
		private void HandleOnShipScrapCosts(string shipId) {
			if(shipId == mPendingScrapRequest)
			{
				SetLoadingVisibility(false, false);
			}
			if(RootView.Inst.BaseControl != null)
			{
				RootView.Inst.BaseControl.OnShipScrapCosts -= HandleOnShipScrapCosts;
			}
		}

		/// <summary>
		/// Pulls data for the recent hulls list
		/// </summary>
		private void PopulateRecentHulls() {
			BaseController baseController = RootView.Inst.BaseControl;
			if (baseController == null) {
				return;
			}
			mRecentHullsList = new List<string>();
			string[] recentHulls = ClientSettingsManager.Inst.GetRecentHulls();
			if (recentHulls.Length > 0) {
				for (int i = 0; i < recentHulls.Length; i++ ) {
					BaseShipController ship = baseController.FindObj<BaseShipController>(recentHulls[i]);
					if (ship != null) {
						// A recent hull that has since joined a fleet is dropped from the saved
						// list, not shown.
						if (ship.IsInFleet) {
							ClientSettingsManager.Inst.RemoveHull(recentHulls[i]);
						}
						else {
							mRecentHullsList.Add(StringUtil.EmptyStringBuilder
								.Append("/instances.base.")
								.Append(recentHulls[i]).ToString());
						}
					}
				}
			}
			// The saved order is reversed, so the most recent hull is listed first.
			mRecentHullsList.Reverse();
			UpdateRecentHullsButton(true);
		}

		/// <summary>
		/// Updates the recent hulls button based on if there are any hulls that can be added
		/// </summary>
		/// <param name="forceSwitch">If set to <c>true</c> force switch to the Recent tab if empty</param>
		private void UpdateRecentHullsButton(bool forceSwitch) {
			if (mRecentHullsList.Count == 0) {
				m_RecentHullsButton.ButtonEnabled = false;
				// An empty recent list moves the view to all hulls. This happens only when forced
				// and only while the recent tab is open.
				if (forceSwitch && mTabId == RECENT_MODE) {
					SelectTab(ALL_HULLS_MODE);
				}
			}
			else {
				m_RecentHullsButton.ButtonEnabled = true;
			}
		}

		/// <summary>
		/// Raises the recent hull added event meaning that one of the recently scrapped hulls has had a new hull constructed
		/// </summary>
		/// <param name="shipId">Ship identifier.</param>
		private void OnRecentHullAdded(string shipId) {
			string shipPath = StringUtil.EmptyStringBuilder.Append("/instances.base.").Append(shipId).ToString();
			if (!mShipList.Contains(shipPath)) {
				mShipList.Add(shipPath);
				if (mTabId == ALL_HULLS_MODE) {
					UpdateTable(true);
				}
			}
			PopulateRecentHulls();
		}

		/// <summary>
		/// Raises the on ship scrapped event.
		/// </summary>
		/// <param name="confirmed">If set to <c>true</c> confirmed.</param>
		/// <param name="hullId">Hull identifier.</param>
		/// <param name="cat">Cat.</param>
		private void HandleOnShipScrapped(bool confirmed, string hullId, string cat) {
			SetLoadingVisibility(false, false);
			if (confirmed) {
				string shipPath = StringUtil.EmptyStringBuilder.Append("/instances.base.").Append(hullId).ToString();
				RemoveHull(shipPath);
			}
		}

		/// <summary>
		/// Handles the on ship upgraded event, and selects the fleet tab to view the repositioned hull and force refresh for the new hull
		/// </summary>
		/// <param name="controller">Controller.</param>
		/// <param name="previousId">Previous Ship Id.</param>
		private void HandleOnShipUpgraded(BaseShipController controller, string previousId) {
			SelectTab(RECENT_MODE);
			m_Table.FlagObjectWithData(StringUtil.EmptyStringBuilder.Append("/instances.base.").Append(controller.Id).ToString());
		}

		/// <summary>
		/// Raises the object removed event.
		/// </summary>
		/// <param name="controller">Controller.</param>
		private void HandleOnObjectRemoved(ObjectController controller) {
			string shipPath = StringUtil.EmptyStringBuilder.Append("/instances.base.").Append(controller.Id).ToString();
			RemoveHull(shipPath);
		}
		
		/// <summary>
		/// Removes a hull from the table
		/// </summary>
		/// <param name="shipPath">Ship path.</param>
		private void RemoveHull(string shipPath) {
			if (mShipList.Contains(shipPath)) {
				mShipList.Remove(shipPath);
				if (mTabId == ALL_HULLS_MODE) {
					UpdateTable(true);
				}
			}
			if (mRecentHullsList.Contains(shipPath)) {
				mRecentHullsList.Remove(shipPath);
			}
			UpdateRecentHullsButton(false);
			if (mTabId == RECENT_MODE) {
				UpdateTable(true);
				if (mRecentHullsList.Count == 0) {
					SelectTab(ALL_HULLS_MODE);
				}
			}
		}

		/// <summary>
		/// Selects the tab based on the passed in tab identifier.  Also forces change if the tab id is empty
		/// </summary>
		/// <param name="tabId">Tab identifier.</param>
		public void SelectTab(int tabId) {
			if (mTabId == tabId) {
				return;
			}
			// Asking for the recent tab while it is empty falls back to all hulls. A null list is
			// not treated as empty.
			if (mRecentHullsList != null && tabId == RECENT_MODE && mRecentHullsList.Count == 0) {
				tabId = ALL_HULLS_MODE;
			}
			mTabId = tabId;
			m_RecentHullsButton.Selected = mTabId == RECENT_MODE;
			m_AllButton.Selected = mTabId == ALL_HULLS_MODE;
			// Sorting and filtering apply only to the all-hulls tab. The recent tab keeps its
			// reversed, most-recent-first order.
			m_SortComponent.ToggleSort(mTabId == ALL_HULLS_MODE);
			UpdateTable(false);
		}

		/// <summary>
		/// Raises the on filters changed event.
		/// </summary>
		/// <param name="isManualTrigger">If set to <c>true</c> is manual trigger.</param>
		private void HandleOnFiltersChanged(bool isManualTrigger) {
			UpdateTable(isManualTrigger);
		}

		/// <summary>
		/// Updates the table display
		/// </summary>
		/// <param name="manualUpdate">If set to <c>true</c> manual update.</param>
		private void UpdateTable(bool manualUpdate) {
			m_Table.Clear(true);
			if (mTabId == RECENT_MODE) {
				if (mRecentHullsList != null) {
					m_Table.AddItems(mRecentHullsList, false);
				}
			} else if (mTabId == ALL_HULLS_MODE) {
				if (mShipList != null) {
					// The total is taken before filtering, so the table can show how many hulls
					// the filters hide.
					m_Table.TotalNonFilteredItems = mShipList.Count;
					m_SortComponent.ScrapeFilters(mShipList);
					m_Table.AddItems(m_SortComponent.SortList(mShipList), false);
				}
			}
			m_Table.OnDataUpdated(manualUpdate);
		}
	}
}
