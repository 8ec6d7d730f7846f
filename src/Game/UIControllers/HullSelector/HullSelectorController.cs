/*
 * Lists the player's ships as hull switches grouped by UI category, with an extra "Recent Hulls"
 * group built from the client settings' recent-hull list, and lets the player add one to the fleet
 * slot given through Init. Awake keeps the panel nearly transparent and subscribes to base events.
 * Update waits a few frames and then runs OnDialogReady, which fills the list and applies the
 * in-fleet filter. Every filter change calls Reposition, and Update runs the layout two frames
 * later. Scrap, refit, upgrade and recent-hull events update the switches in place, and
 * OnTaldevexDestroy saves the switch state and removes every handler.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

using Lib.Core;
using Lib.Core.Logging;
using Lib.Core.Utils;
using Lib.Core.Process;
using Lib.Engine;
using Lib.Engine.Audio;
using Lib.Engine.Components;
using Lib.Engine.ClientSettings;
using Lib.Engine.UIManagement;
using Lib.Engine.GameData;

using Game.Entity;
using Game.Controllers;
using Game.Controllers.Base;
using Game.UIControllers.Common;
using Game.UIControllers.Common.MultiStateButton;
using Game.UIControllers.Common.ContextSwitch;
using Game.UIControllers.HullSelector.Components;
using Game.UIControllers.FleetManagerDialogV2;

namespace Game.UIControllers.HullSelector
{
	public class HullSelectorController : DialogController
	{
		/// <summary>
		/// Category key for the recent group; every lookup of a recent switch uses it together with
		/// the ship id.
		/// </summary>
		public const string RECENT_HULL_CATEGORY = "Recent Hulls";
		public const string RECENT_HULL_LABEL = "[/s.recent_hulls]";
		public const string IN_FLEET_SWITCH = "in_fleet_switch";

		[SerializeField]
		private GameObject mLoadingContainer;
		
        public HullCategoryManager mHullList;
		public MultiStateButton mInFleetSwitch;

		public UIAnchor mContentAnchor;
		
		[SerializeField]
		private UIPanel mPanel;
		
		[SerializeField]
		private UILabel mTitleLabel;

        [SerializeField]
        private ContextBindDispatchComponent mNumShipsBindDispatch;

        private BaseController mBaseController;

		/// <summary>
		/// Becomes true only at the end of OnDialogReady; until then Update counts down instead of
		/// repositioning.
		/// </summary>
		private bool mInitialised;

		private BaseFleetController mSelectedFleet;
		private string mSelectedSlot;

        private FleetManagerControllerV2 mFleetDialog;

		private List<string> mRecentHulls;

		/// <summary>
		/// Frames waited since the last Reposition call; reset to 0 there and checked against 2 in
		/// Update.
		/// </summary>
		private int mWait;
		private bool mReposition;

		private static Lib.Core.Logging.Logger log = Log.GetLoggerForClass(typeof(HullSelectorController));
        /// <summary>
        /// Frames to wait after the first Update before OnDialogReady runs.
        /// </summary>
        private int mStartCountdown = 5;
		
		/// <summary>
		/// Drives both the delayed first load and the deferred layout pass.
		/// </summary>
		private void Update()
		{
			if( mInitialised )
			{
				if( mReposition )
				{
					// After Reposition sets mWait to 0, the first two Updates raise it to 1 and 2,
					// and the third runs the layout.
					if( mWait >= 2 )
					{
						mHullList.SetTweenData();
						mHullList.ExecuteReposition();
						mReposition = false;
						
						// The panel becomes fully visible only after the first layout pass, so the
						// list is not shown before it is positioned.
						mContentAnchor.enabled = true;
						if( mPanel != null )
						{
							mPanel.alpha = 1;
						}
					}
					else
					{
						mWait++;
					}
				}
			}
			else
			{
                // Predecrement: from 5, the fifth Update reaches 0 and loads the list; later calls
                // before the flag is set would retry, but OnDialogReady guards itself.
                if (--mStartCountdown <= 0)
                {
                    OnDialogReady();
                }
			}
		}

        /// <summary>
        /// The panel is set to alpha 0.01 and the loading indicator is shown until OnDialogReady
        /// and the first reposition finish.
        /// </summary>
        protected override void Awake()
        {
            base.Awake();

            InitTitleLabel();

			if( mPanel != null )
			{
				mPanel.alpha = 0.01f;
			}

			if( mLoadingContainer != null )
			{
				mLoadingContainer.SetActive(true);
			}

			mInFleetSwitch.OnSelectedChanged += ToggleShowInFleet;

            mBaseController = Singleton<RootView>.Inst.BaseControl;
            mBaseController.OnShipScrapped += ShipScrapped;
            mBaseController.OnShipUpgraded += HandleOnShipUpgraded;

            if (mNumShipsBindDispatch != null)
            {
                mNumShipsBindDispatch.OnBindUpdate += OnNumberShipsChanged;
            }
        }

        /// <summary>
        /// Builds every category from ships that are available or under construction, then the
        /// recent group, then restores the in-fleet switch from the session and applies the filter.
        /// </summary>
        private void OnDialogReady()
        {
            if (mInitialised)
            {
                return;
            }

            // InitLoad is true only while switches are added in bulk here and is cleared before
            // the filter is applied.
            mHullList.InitLoad = true;
            ContextSwitch.OnSwitchDoubleClickedEvent += HandleOnSwitchDoubleClickedEvent;
            int count = 0;
            foreach (BaseShipController controller in mBaseController.FindAllObjectsOf<BaseShipController>())
            {
                if (controller.IsAvailableShip || controller.IsConstructing)
                {
                    // A ship without a uiCategory gets an empty category, and its label is looked
                    // up at "/objects..name".
                    string category = controller.CurrentContext.GetValueOrElse("type.uiCategory", string.Empty);
                    string catName = Context.Root.GetValueOrElse(StringUtil.EmptyStringBuilder.Append("/objects.")
                        .Append(category).Append(".name").ToString(), string.Empty);

                    mHullList.AddSwitch(category, controller, catName);
                    count++;
                }
            }

            Singleton<ClientSettingsManager>.Inst.OnRecentHullAdded += OnRecentHullAdded;
            string[] hulls = Singleton<ClientSettingsManager>.Inst.GetRecentHulls();
            mRecentHulls = new List<string>();

            if (hulls.Length > 0)
            {
                for (int i = 0; i < hulls.Length; ++i)
                {
                    var ship = Singleton<RootView>.Inst.CurrentController.FindObj<global::Game.Controllers.Base.BaseShipController>(hulls[i]);

                    if (ship != null)
                    {
                        // Recent hulls that are already in a fleet are removed from client
                        // settings instead of being listed.
                        if (ship.IsInFleet)
                        {
                            Singleton<ClientSettingsManager>.Inst.RemoveHull(ship.Id);
                        }
                        else
                        {
                            mHullList.AddSwitch(RECENT_HULL_CATEGORY, ship, RECENT_HULL_LABEL);

                            var recentHull = mHullList.GetSwitch(RECENT_HULL_CATEGORY, ship.Id) as Hull;

                            if (recentHull != null)
                            {
                                // The index prefix keeps the recent-hull order in the object name;
                                // for i = 3 and id "42" the name is "100000003_42".
                                recentHull.gameObject.name = StringUtil.EmptyStringBuilder.Append(100000000 + i)
                                            .Append('_').Append(ship.Id).ToString();
                            }
                            mRecentHulls.Add(ship.Id);
                        }
                    }
                }
            }

            mHullList.InitLoad = false;

            bool inFleet = false;
            // The switch keeps its current state when no session value was stored.
            if(Singleton<ClientSettingsManager>.Inst.TryGetSessionValue(IN_FLEET_SWITCH, out inFleet))
            {
                mInFleetSwitch.Selected = inFleet;
            }

            ToggleShowInFleet();

			if( mLoadingContainer != null )
			{
				mLoadingContainer.SetActive(false);
			}

			mInitialised = true;
            // The dialog can only be dismissed once loading has finished.
            IsDismissable = true;
        }

		/// <summary>
		/// Saves the in-fleet switch for the session and unsubscribes from every event, including
		/// the fleet-configuration handler that a double-click may have left subscribed.
		/// </summary>
		protected override void OnTaldevexDestroy()
		{
			if( mInFleetSwitch != null )
			{
				Singleton<ClientSettingsManager>.Inst.SetSessionValue(IN_FLEET_SWITCH,
				                                                      mInFleetSwitch.Selected);
				
				mInFleetSwitch.OnSelectedChanged -= ToggleShowInFleet;
			}
			
			if( mBaseController != null )
			{
				mBaseController.OnShipScrapped -= ShipScrapped;
                mBaseController.OnShipUpgraded -= HandleOnShipUpgraded;
            }

            Singleton<ClientSettingsManager>.Inst.OnRecentHullAdded -= OnRecentHullAdded;

			if( mFleetDialog != null )
			{
				mFleetDialog.RefreshDialogStates();
			}
            ContextSwitch.OnSwitchDoubleClickedEvent -= HandleOnSwitchDoubleClickedEvent;
            BaseFleetController.OnFleetConfigurationChanged -= HandleOnFleetConfigurationChanged;

            if (mNumShipsBindDispatch != null)
            {
                mNumShipsBindDispatch.OnBindUpdate -= OnNumberShipsChanged;
            }

            base.OnTaldevexDestroy();
		}

		/// <summary>
		/// Must run before AddShipToFleet can do anything: it supplies the target fleet and slot,
		/// and the fleet dialog to refresh on close.
		/// </summary>
		public void Init(FleetManagerControllerV2 fleetDialog, BaseFleetController SelectedFleet, string slotId)
		{
			mSelectedFleet = SelectedFleet;
			mSelectedSlot = slotId;
			mFleetDialog = fleetDialog;
		}

        /// <summary>
        /// Called from Awake and again whenever the bound ship count changes.
        /// </summary>
        private void InitTitleLabel()
        {
            if (mTitleLabel == null) { return; }

            int maxAllowedHulls = Singleton<RootView>.Inst.GameFeatures.GetVersion("max_hulls");

            // Max number of hulls is not enabled, so show the plain title without the limit.
            if (maxAllowedHulls <= 0)
            {
                mTitleLabel.text = Context.Root.Process("[/s.hull_selector:U]");
            }
            else
            {
                // Turns the label colour into a hex string by truncating each channel; white
                // (1,1,1) gives "#FFFFFF".
                string colorString = string.Format("#{0:X2}{1:X2}{2:X2}", (int)(mTitleLabel.color.r * 255),
                    (int)(mTitleLabel.color.g * 255),
                    (int)(mTitleLabel.color.b * 255));

                // Color for the number of ships. Default is the same color of the original title.
                string numColor = StringUtil.EmptyStringBuilder.Append(colorString).ToString();

                // Display number of ships owned in red when exceeding the max allowed ships.
                if (Context.Root.GetValueOrElse<int>("/hud.numShips", -1) > maxAllowedHulls)
                {
                    numColor = "#ff5959";
                }

                // The colour goes into the scratch context before the title template is processed
                // through it.
                Context.Scratch["s0"] = numColor;

                mTitleLabel.text = Context.Scratch.Process("[/s.hull_selector_with_limit:U]");
            }
        }

		/// <summary>
		/// Applies the in-fleet filter with false as the second argument and schedules a layout
		/// pass.
		/// </summary>
		public void ToggleShowInFleet()
		{
			mHullList.ToggleShowInFleet(mInFleetSwitch.Selected, false);
			
			mContentAnchor.enabled = true;
			Reposition();
		}
		
		private void Reposition()
		{
			mReposition = true;
			mWait = 0;
		}

		/// <summary>
		/// Same as ToggleShowInFleet, but passes true to the hull list.
		/// </summary>
		private void ToggleShowInFleetConfirm()
		{
			mHullList.ToggleShowInFleet(mInFleetSwitch.Selected, true);
			
			mContentAnchor.enabled = true;
			Reposition();
		}
		
		/// <summary>
		/// Adds a newly recent ship to its own category and to the recent group, renames every
		/// recent switch by its current index in the settings list, tells the recent group that all
		/// switches are added, and reapplies the filter.
		/// </summary>
		private void OnRecentHullAdded(string objectId)
		{
			var ship = Singleton<RootView>.Inst.CurrentController.FindObj<global::Game.Controllers.Base.BaseShipController>(objectId);

			if (ship != null)
			{
				// A ship that is already in a fleet is dropped from the recent list instead of
				// being shown.
				if(ship.IsInFleet)
				{
					Singleton<ClientSettingsManager>.Inst.RemoveHull(ship.Id);
				}
				else if (ship.IsAvailableShip || ship.IsConstructing)
				{		
					string category = ship.CurrentContext.GetValueOrElse("type.uiCategory", string.Empty);
					string catName = Context.Root.GetValueOrElse(StringUtil.EmptyStringBuilder.Append("/objects.")
					                                             .Append(category).Append(".name").ToString(), string.Empty);
					
					mHullList.AddSwitch(category, ship, catName);
					mHullList.AddSwitch(RECENT_HULL_CATEGORY, ship, RECENT_HULL_LABEL);
					mRecentHulls.Add(ship.Id);				
				}

                mHullList.DeselectAll();
			}

            string[] hulls = Singleton<ClientSettingsManager>.Inst.GetRecentHulls();

            if (hulls.Length > 0)
            {
                for (int i = 0; i < hulls.Length; ++i)
                {
                    var recentHull = mHullList.GetSwitch(RECENT_HULL_CATEGORY, hulls[i]) as Hull;

                    if (recentHull != null)
                    {
                        recentHull.gameObject.name = StringUtil.EmptyStringBuilder.Append(100000000 + i)
                                    .Append('_').Append(hulls[i]).ToString();

                    }
                }

                var cat = mHullList.GetCategory(RECENT_HULL_CATEGORY);

                if(cat != null)
                {
                    cat.mSwitchGroup.AllSwitchesAdded();
                }
            }

			ToggleShowInFleet();
		}

        /// <summary>
        /// Does nothing unless Init supplied both a fleet and a non-empty slot. The ship is marked
        /// in-fleet, the fleet request is sent, and the dialog closes.
        /// </summary>
        public void AddShipToFleet(string repairYardId, BaseShipController ship)
        {
            if (mSelectedFleet != null && !string.IsNullOrEmpty(mSelectedSlot))
            {
				ship.SetInFleet(Convert.ToInt32(mSelectedFleet.Id));
                mSelectedFleet.AddShipToFleet(repairYardId, mSelectedFleet.Id, mSelectedSlot, ship.Id);

                Close();
            }
        }

        /// <summary>
        /// Only ships in mRecentHulls get their recent switch and their category switch marked as
        /// queued for scrap. The filter, deselection and layout pass apply to every scrap.
        /// </summary>
        public void ShipScrapped(bool confirmed, string hullId, string cat)
        {
            if (mRecentHulls.Contains(hullId))
            {
                var hull1 = mHullList.GetSwitch(RECENT_HULL_CATEGORY, hullId) as Hull;

                if (hull1 != null)
                {
                    hull1.QuedForScrap = true;
                }

                var hull2 = mHullList.GetSwitch(cat, hullId) as Hull;

                if (hull2 != null)
                {
                    hull2.QuedForScrap = true;
                }
            }

			// The confirmed flag is passed straight through as the hull list's second filter
			// argument.
			mHullList.ToggleShowInFleet(mInFleetSwitch.Selected, confirmed);
			mContentAnchor.enabled = true;
			mHullList.DeselectAll();
			Reposition();
        }

		/// <summary>
		/// Reapplies the filter with the started flag and clears the selection.
		/// </summary>
		public void ShipRefit(bool started)
		{
			mHullList.ToggleShowInFleet(mInFleetSwitch.Selected, started);
			mContentAnchor.enabled = true;
			mHullList.DeselectAll();
		}

		public void ShipRefitInstant()
		{
			mHullList.DeselectAll();
		}
		
		/// <summary>
		/// When canceled is true, the current and recent builds whose ships are still constructing
		/// are marked for scrap before the refit is cancelled and the list refreshed.
		/// </summary>
		public void CancelShipRefit(bool canceled)
		{
			if( canceled )
			{
				if( mHullList.CurrentBuild != null )
				{
					BaseShipController controller = mHullList.CurrentBuild.Controller as BaseShipController;
					if( controller != null && controller.IsConstructing )
					{
						mHullList.CurrentBuild.QuedForScrap = true;
					}
				}
				
				if( mHullList.RecentBuild != null )
				{
					BaseShipController controller = mHullList.RecentBuild.Controller as BaseShipController;
					if( controller != null && controller.IsConstructing )
					{
						mHullList.RecentBuild.QuedForScrap = true;
					}
				}

				mHullList.CancelRefit();
				mHullList.DeselectAll();
				ToggleShowInFleetConfirm();
			}
		}

        public void RemoveShipFromFleet(string fleetId, int slot)
        {

        }

		/// <summary>
		/// Ignored while a script trigger runs or the dialog is hidden. For a ship already in a
		/// fleet, it first registers a one-shot listener so OnFleetClick runs again once the fleet
		/// change arrives.
		/// </summary>
		private void HandleOnSwitchDoubleClickedEvent(int switchIndex, SwitchGroup.SWITCH_GROUP level, string category)
        {
            if (Singleton<RootView>.Inst.ScriptTriggerRunning || HiddenByUIManager)
            {
                return;
            }

            if(mHullList.mShipDetails.CurrentShipInFleet())
            {
                BaseFleetController.OnFleetConfigurationChanged += HandleOnFleetConfigurationChanged;
            }

            mHullList.mShipDetails.OnFleetClick();
        }
		
		private void HandleOnFleetConfigurationChanged(string equipId)
        {
            // Reacts only when the changed equipment id matches the base's "EmptyHull" object,
            // then unsubscribes so it fires once per double-click.
            if (equipId == Singleton<RootView>.Inst.BaseControl.GetMainBaseObject("EmptyHull").Id)
            {
                BaseFleetController.OnFleetConfigurationChanged -= HandleOnFleetConfigurationChanged;
                mHullList.mShipDetails.OnFleetClick();        
            }
        }

        /// <summary>
        /// Looks up the recent switch by the upgraded controller's id. If found, the switch is
        /// clicked and pulsed, and the list is repositioned; otherwise the upgrade is only logged.
        /// </summary>
        private void HandleOnShipUpgraded(BaseShipController controller, string previousId)
        {
            if (mRecentHulls.Contains(controller.Id))
            {
                Hull currentHull = mHullList.GetSwitch(RECENT_HULL_CATEGORY, controller.Id) as Hull;
		
                if (currentHull != null)
                {
                    SwitchCategory cat = mHullList.GetCategory(RECENT_HULL_CATEGORY);

                    if (cat != null && cat.Collapsed)
                    {
                        cat.Collapse();
                    }

                    currentHull.OnSwitchClicked();
					currentHull.PlayPulseAnimation();
                }

                Reposition();
            }
            else
            {
                log.Info("HullSelectorController.HandleOnShipUpgraded : Can't find hull item for ", controller.Id);
            }
        }

        /// <summary>
        /// Rebuilds the title so the ship count and its limit colour stay current.
        /// </summary>
        private void OnNumberShipsChanged(Context c)
        {
            InitTitleLabel();
        }
    }
}
