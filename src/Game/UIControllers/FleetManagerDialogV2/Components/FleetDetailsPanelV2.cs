/*
 * Shows the detail panel for one fleet in the fleet manager dialog. It switches between the
 * damaged, deployed and ready sub-panels according to the fleet's state and enables the launch,
 * recall and repair buttons to match. Awake runs Init, which collects the panels and repair
 * buttons, subscribes to repair yard and formation events, and seeds a carrier boost value in the
 * dialog's context. Controller property changes, equipment changes, repair yard activity and
 * SetContext all lead to UpdatePanel, which does the actual refresh. Click handlers forward
 * actions to the FleetDetails controller or the base comms, and ask for spend confirmation first
 * whenever a coin cost is positive.
 */
using UnityEngine;
using System.Collections.Generic;
using Lib.Core;
using Lib.Core.Utils;
using Lib.Core.Process;
using Lib.Engine.Components;
using Lib.Engine.GameData;
using Lib.Engine.UIManagement;

using Game.UIControllers.Common.Tab;
using Game.UIControllers.Common.MultiStateButton;
using Game.UIControllers.FleetFormation.Components;
using Game.UIControllers.FleetManagerDialogV2.Components;
using Game.Entity;
using Game.Controllers;
using Game.Controllers.Base;
using Game.Controllers.Interfaces;
using Game.Controllers.Meta;
using Game.Controllers.Managers;
using Game.UIControllers.TBar.Components;
using Game.UIControllers.SpendConfirmation.InitData;

namespace Game.UIControllers.FleetManagerDialogV2.Components
{
	/// <summary>
	/// Members such as mCurrentController, mContextPath, mDisposing and mParentDialog are used here
	/// but not declared here, so they come from CostsPanel or its bases, as does the resource
	/// purchase flow overridden near the end.
	/// </summary>
	public class FleetDetailsPanelV2 : CostsPanel
	{
		public GameObject mDamagedPanel;
		public GameObject mDeployedPanel;
		public GameObject mReadyPanel;

		public GameObject mHeading;

		public TabContent mTabContent;

		public GameObject mRepairOverlay;

		public MultiStateButton mLaunchButton;
		public MultiStateButton mRecallButton;

		public FleetDetails mFleetController;

		[SerializeField]
		private FormationPositionMap mFormationMap;
		[SerializeField]
		private GameObject mFormationHeading;
		[SerializeField]
		private ContextBindDispatchComponent mFormationBind;

		// Peak spending event 
		[SerializeField]
		private GameObject mPeakSpendBanner;

		/// <summary>
		/// Holds the three state panels in a fixed order (damaged, deployed, ready) so that
		/// ShowPanel can toggle them together; Init fills it.
		/// </summary>
		private GameObject[] mPanels;

		/// <summary>
		/// Sets the length of mPanels and the count ShowPanel loops over, so it must match the
		/// number of entries Init assigns.
		/// </summary>
		private int mNumPanels = 3;

		protected MultiStateButton[] mRepairButtons;

		/// <summary>
		/// True while the repair yard is running a fleet repair; while it is set, UpdatePanel
		/// disables every repair button in the damaged panel.
		/// </summary>
		protected bool mCurrentRepair = false;

		protected ModuleController mRepairYardController;

		/// <summary>
		/// Makes Init run only once, whether it is first reached from Awake or from ShowPanel.
		/// </summary>
		private bool mInitialised;

		/// <summary>
		/// Context of the fleet manager dialog; the carrier boost display name is written into it
		/// under the key carrierBoost.
		/// </summary>
		private Context mCarrierBoostContext;

		private void Awake()
		{
			Init();
		}

		/// <summary>
		/// Init can run before Awake if ShowPanel is called first, and the flag stops the event
		/// subscriptions from being added twice.
		/// </summary>
		private void Init()
		{
			if (!mInitialised)
			{
				mPanels = new GameObject[mNumPanels];

				mPanels[0] = mDamagedPanel;
				mPanels[1] = mDeployedPanel;
				mPanels[2] = mReadyPanel;

				// The true argument includes inactive children, so the buttons are found even
				// while the damaged panel is hidden.
				mRepairButtons = mDamagedPanel.GetComponentsInChildren<MultiStateButton>(true);

				RegisterRepairYard();

				mFormationBind.OnBindUpdate += OnFormationBindUpdated;
				mFormationMap.OnFormationIconsLoaded += SetFormationIconsState;

				mCarrierBoostContext = Context.Root.Get(FleetDetails.FLEET_MANAGER_DIALOG);
				// Seeds the same fallback string that GetCarrierBoostName returns, so the label
				// has a value before any fleet has been evaluated.
				mCarrierBoostContext["carrierBoost"] = "[/s.fleetmanager_ship_nosupport_short]";

				// mCurrentController may not be set yet at this point, so the boost is only
				// computed when it is already a fleet controller.
				BaseFleetController fleetController = mCurrentController as BaseFleetController;
				if (fleetController != null)
				{
					DetermineCurrentFleetCarrierBoost(fleetController);
				}

				mInitialised = true;
			}
		}

		protected virtual void RegisterRepairYard()
		{
			// Looks up the RepairYard base object once; the two handlers attached here are removed
			// again in OnTaldevexDestroy.
			mRepairYardController = Singleton<RootView>.Inst.BaseControl.GetMainBaseObject("RepairYard") as ModuleController;

			mRepairYardController.OnBaseProperty += OnRepairYardProperty;
			mRepairYardController.OnActivityStart += OnRepairYardActivityStart;
			
			string repairs;
			// Sets the starting repair state: a non-empty repairs value means a repair is already
			// under way. If the key is absent, mCurrentRepair keeps its current value.
			if (mRepairYardController.CurrentContext.TryGetValue("repairs", out repairs))
			{
				mCurrentRepair = !string.IsNullOrEmpty(repairs);
			}
		}

		/// <summary>
		/// Only the repairfleet activity sets the repair flag, but the start of any activity
		/// triggers a refresh.
		/// </summary>
		public virtual void OnRepairYardActivityStart(string name)
		{
			if (name == "repairfleet")
			{
				mCurrentRepair = true;
			}
			UpdatePanel();
		}
		
		protected virtual void OnRepairYardProperty(string name, object value)
		{
            // The flag is cleared only when repairing reports None; any other value leaves the
            // flag alone and causes no refresh.
            if (name == "repairing")
            {
                string repairing = value.ToString();
                if (repairing == "None")
                {
                    mCurrentRepair = false;
                    UpdatePanel();
                }
            }
        }

        /// <summary>
        /// mDisposing is set first so that any event arriving during teardown makes UpdatePanel
        /// return early; after that the handlers are detached from the controller, the repair yard
        /// and the formation sources.
        /// </summary>
        protected override void OnTaldevexDestroy()
        {
			mDisposing = true;
			DeregisterControllerEvent();

			mRepairYardController.OnBaseProperty -= OnRepairYardProperty;
			mRepairYardController.OnActivityStart -= OnRepairYardActivityStart;

			mFormationBind.OnBindUpdate -= OnFormationBindUpdated;
			mFormationMap.OnFormationIconsLoaded -= SetFormationIconsState;
			base.OnTaldevexDestroy();
        }

		/// <summary>
		/// Stores the new path and refreshes the panel straight away.
		/// </summary>
		public override void SetContext(string context)
		{
			mContextPath.Path = context;
			UpdatePanel();
		}

		/// <summary>
		/// The casts are unchecked, so the current controller must be a BaseFleetController when
		/// events are registered.
		/// </summary>
		protected override void RegisterControllerEvents()
		{
			mCurrentController.OnBaseProperty += OnBaseProperty;
			
			(mCurrentController as BaseFleetController).OnEquip += OnFleetChanged;
			(mCurrentController as BaseFleetController).OnShipChangedInFleet += HandleOnShipChangedInFleet;
		}

		protected override void DeregisterControllerEvent()
		{
			if (mCurrentController != null)
			{
				mCurrentController.OnBaseProperty -= OnBaseProperty;
				(mCurrentController as BaseFleetController).OnEquip -= OnFleetChanged;
				(mCurrentController as BaseFleetController).OnShipChangedInFleet -= HandleOnShipChangedInFleet;
			}
		}

		private void OnFleetChanged(EquipedComponent comp)
		{
			UpdatePanel();
		}

		/// <summary>
		/// Only state, mass and launch change what UpdatePanel shows, so other property changes are
		/// ignored.
		/// </summary>
		private void OnBaseProperty(string name, object value)
		{
			if (name == "state" || name == "mass" || name == "launch")
            {
				UpdatePanel();
			}
		}

		/// <summary>
		/// Each call first shows the heading and resets the repair overlay and the peak spend
		/// banner; only the branch for the current state turns them back on. It then picks the
		/// visible sub-panel from the fleet state and sets which buttons are enabled.
		/// </summary>
		protected virtual void UpdatePanel()
		{
			if (mDisposing || mCurrentController == null) return;

			BaseFleetController fleetController = mCurrentController as BaseFleetController;

			if (fleetController != null && fleetController.CurrentContext != null)
			{
				if (mHeading != null) mHeading.SetActive(true);
				if (mRepairOverlay != null) mRepairOverlay.SetActive(false);

				// Peak spending event
				if (mPeakSpendBanner != null)
				{
					mPeakSpendBanner.SetActive(false);
				}

				float mass;
				// A fleet whose mass reads as zero hides all three panels and returns before the
				// state branches and the formation widgets are reached.
				fleetController.CurrentContext.TryGetValue("mass", out mass);
				if (mass == 0)
				{
					ShowPanel(null);
					return;
				}

				DetermineCurrentFleetCarrierBoost(fleetController);
				string state = fleetController.GetState();
				// For a ready fleet, launch is enabled only when the FleetManager allows this
				// fleet id to launch.
				if (state == BaseFleetController.STATE_READY)
				{
					ShowPanel(mReadyPanel);
					if (Singleton<FleetManager>.Inst.CanLaunchFleet(fleetController.Id))
						EnableButton(mLaunchButton, true);
					else
						EnableButton(mLaunchButton, false);
				}
				else if (state == BaseFleetController.STATE_DAMAGED)
				{
					// The peak spend banner appears only in the damaged state, next to the damaged
					// panel.
					if (mPeakSpendBanner != null)
					{
						mPeakSpendBanner.SetActive(true);
					}

					ShowPanel(mDamagedPanel);

					// Repair buttons are disabled while a repair is already in progress.
					for (int i = 0; i < mRepairButtons.Length; i++)
					{
						EnableButton(mRepairButtons[i], !mCurrentRepair);
					}

					// Fleet damaged but still able to launch
					int launch;
					// When launch equals 1, the ready panel is switched on as well as the damaged
					// panel. ShowPanel cannot do this on its own because it leaves only one panel
					// active.
					if (fleetController.CurrentContext.TryGetValue("launch", out launch) && launch == 1)
					{
						if (mReadyPanel != null) mReadyPanel.SetActive(true);
						if (Singleton<FleetManager>.Inst.CanLaunchFleet(fleetController.Id))
							EnableButton(mLaunchButton, true);
						else
							EnableButton(mLaunchButton, false);
					}
				}
				else if (state == BaseFleetController.STATE_REPAIRING)
				{
					// A repairing fleet reuses the damaged panel and adds the repair overlay on
					// top of it.
					ShowPanel(mDamagedPanel);

					for (int i = 0; i < mRepairButtons.Length; i++)
					{
						EnableButton(mRepairButtons[i], !mCurrentRepair);
					}

					if (mRepairOverlay != null) mRepairOverlay.SetActive(true);
				}
				else if (state == BaseFleetController.STATE_DEPLOYED)
				{
					// Recall is enabled when there is no meta fleet, or when the meta fleet
					// reports that it is available for interaction.
					ShowPanel(mDeployedPanel);

					string id = fleetController.Id;
					MetaFleetController metaFleetController = Singleton<FleetManager>.Inst.GetFleetFromBaseId(id).MetaFleet;
					if (metaFleetController != null)
					{
						if (metaFleetController.IsAvailableForInteraction())
						{
							EnableButton(mRecallButton, true);
						}
						else
						{
							EnableButton(mRecallButton, false);
						}
					}
					else
					{
						EnableButton(mRecallButton, true);
					}
				}
				else
				{
					// Any other state hides every panel and returns before the formation widgets
					// are touched.
					ShowPanel(null);
					return;
				}

				if (mFormationMap != null)
				{
					// The formation map and its heading are visible only for ready and deployed
					// fleets; damaged and repairing fleets hide them.
					NGUITools.SetActive(mFormationMap.gameObject, state == BaseFleetController.STATE_READY || state == BaseFleetController.STATE_DEPLOYED);
				}

				if (mFormationHeading != null)
				{
					NGUITools.SetActive(mFormationHeading, state == BaseFleetController.STATE_READY || state == BaseFleetController.STATE_DEPLOYED);
				}
			}
		}

		/// <summary>
		/// Does nothing until Init has fetched the dialog context.
		/// </summary>
		protected void DetermineCurrentFleetCarrierBoost(BaseFleetController fleetController)
		{
			if (mCarrierBoostContext != null)
			{
				mCarrierBoostContext["carrierBoost"] = GetCarrierBoostName(fleetController);
			}
		}

		/// <summary>
		/// The leadship's carrierBoost value takes priority. Otherwise the name comes from the
		/// first carrier-hull ship that has an equipped component naming a boost type with an
		/// existing objects entry. If nothing matches, the no-support fallback string is returned.
		/// </summary>
		private string GetCarrierBoostName(BaseFleetController fleetController)
		{
			string questVariantCarrierBoost = fleetController.CurrentContext.GetValueOrElse("leadship.type.carrierBoost", string.Empty);
			
			if (string.IsNullOrEmpty(questVariantCarrierBoost))
			{
				foreach (BaseShipController shipController in fleetController.getFleetShips().Values)
				{
					if (shipController.CurrentContext.GetValueOrElse("type.hullCategory", string.Empty) == "carrier")
					{
						foreach (EquipedComponent equipedComponent in shipController.Equipment)
						{
							string carrierBoostType = equipedComponent.Component.CurrentContext.GetValueOrElse("type.carrierBoost_type", string.Empty);
							if (!string.IsNullOrEmpty(carrierBoostType))
							{
								// Example: a component whose carrierBoost_type is X is looked up
								// at objects.X; if that entry is missing, the search moves on to
								// the next component.
								Context componentContext = Context.Root.Exists("objects." + carrierBoostType) as Context;
								if (componentContext != null)
								{
									return componentContext.GetValueOrElse("name", "[/s.fleetmanager_ship_nosupport_short]");
								}
							}
						}
					}
				}
				return "[/s.fleetmanager_ship_nosupport_short]";
			}
			
			return questVariantCarrierBoost;
		}

		protected virtual void EnableButton(MultiStateButton button, bool value)
		{
			button.ButtonEnabled = value;
		}

		/// <summary>
		/// Passing null hides all three panels; otherwise only the panel equal to visiblePanel
		/// stays active, and null slots are skipped. Init is called first if needed because mPanels
		/// is created there.
		/// </summary>
		protected virtual void ShowPanel(GameObject visiblePanel)
		{
			if (!mInitialised) Init();

			for (int i = 0; i < mNumPanels; i++)
			{
				if (mPanels[i] != null)
				{
					if(visiblePanel == null)
					{
						mPanels[i].SetActive(false);
					}
					else
					{
						mPanels[i].SetActive(mPanels[i] == visiblePanel);
					}
				}
			}
		}

		/// <summary>
		/// During an active tutorial the launch call is skipped, but the parent dialog still
		/// closes.
		/// </summary>
		public void OnLaunchClick()
		{
			if (Singleton<RootView>.Inst.TutorialState != RootView.TutorialStateType.Active)
			{
				mFleetController.LaunchFleet();
			}
			mParentDialog.Close();
		}

		public void OnRepairClick()
		{
			// Passes 0, while both instant repair paths pass 1.
			mFleetController.RepairFleet(0);
		}

		public void OnRepairInstantClick()
		{
			// Reads the coin cost from the fleet's repair.cost context. A positive cost queues a
			// spend confirmation whose callback, OnSpendConfirmed, performs the repair; a zero
			// cost or a missing context repairs at once.
			Context repairContext = Context.Root.Exists(mFleetController.mContextPath.Path + ".repair.cost") as Context;
			int totalCost = 0;
			if (repairContext != null)
			{
				totalCost = repairContext.GetValueOrElse("Coins.cost", 0);
				if (totalCost > 0)
				{
					Singleton<UIManager>.Inst.QueueDialog(new SpendConfirmInitData(totalCost, Call.Make(OnSpendConfirmed), gameObject, "repairfleet_instant"));
					return;
				}
			}

			mFleetController.RepairFleet(1);
		}

		private void OnSpendConfirmed()
		{
			mFleetController.RepairFleet(1);
		}

		public void OnRecallClick()
		{
			mFleetController.RecallFleet();
		}

		public void OnInstantCompleteRepairClick()
		{
			// Follows the same confirm-then-act pattern as instant repair, but uses instCost from
			// the repair build queue; with no cost it accelerates the repairfleet process
			// directly.
			Context buildContext = Context.Root.Exists("buildqueues.repair.build") as Context;
			int totalCost = 0;
			if (buildContext != null)
			{
				totalCost = buildContext.GetValueOrElse("instCost", 0);
				if (totalCost > 0)
				{
					Singleton<UIManager>.Inst.QueueDialog(new SpendConfirmInitData(totalCost, Call.Make(OnInstCompleteSpendConfirmed), gameObject, "fleetrepair_accelerate"));
					return;
				}
			}

			Singleton<RootView>.Inst.BaseComms.AccelProcess(Singleton<RootView>.Inst.BaseControl.GetMainBaseObject("RepairYard").Id, "repairfleet");
		}

		private void OnInstCompleteSpendConfirmed()
		{
			Singleton<RootView>.Inst.BaseComms.AccelProcess(Singleton<RootView>.Inst.BaseControl.GetMainBaseObject("RepairYard").Id, "repairfleet");
		}

		public void OnCancelRepairClick()
		{
			// Cancels the repairfleet process on the RepairYard base object.
			Singleton<RootView>.Inst.BaseComms.CancelProcess(Singleton<RootView>.Inst.BaseControl.GetMainBaseObject("RepairYard").Id, "repairfleet");
		}
		
		protected override bool SendPurchaseResourcesCommand(BaseController baseControl)
		{
			// Routes the resource purchase through the fleet controller's repair purchase and
			// reports it as sent.
			mFleetController.BuyResourcesForRepair(baseControl);
			return true;
		}

		protected override void BulkBuyResourcesCompleted()
		{
			// Keeps the parent dialog open after a bulk resource purchase; the flag is set before
			// the base completion runs so that the base completion sees it.
			mCloseParentDialogOnResourcePurchase = false;
			base.BulkBuyResourcesCompleted();
		}
		
		/// <summary>
		/// Rebuilds the formation map only when the fleet's state is neither missing nor the string
		/// empty.
		/// </summary>
		private void OnFormationBindUpdated(Context c)
		{
			if (mCurrentController != null)
			{
				string state = mCurrentController.CurrentContext.GetValueOrElse("state", string.Empty);
				if (!string.IsNullOrEmpty(state) && state != "empty")
				{
					SetFormationMap();
				}
			}
		}

		private void SetFormationMap()
		{
			// Uses the fleet's formation id to read instances.base.<formation>; the map is given
			// NO FORMATION when that context has no type.type value.
			string formation = mCurrentController.CurrentContext.GetValueOrElse("formation", string.Empty);
			if (!string.IsNullOrEmpty(formation))
			{
				Context formationContext = Context.Root.Get("instances.base." + formation);
				if (mFormationMap != null)
				{
					mFormationMap.Init(
						formationContext.GetValueOrElse("type.type", "NO FORMATION"),
						"unequipped",
						true);
				}
			}
		}

		/// <summary>
		/// Opens the fleet formation dialog prefab and binds the current fleet controller into the
		/// load callback.
		/// </summary>
		public void OnFormationClick()
		{
			Singleton<UIManager>.Inst.QueueDialog(
				"Fleet Formation",
				"GameAssets/UI/Prefabs/Desktop/FleetFormation/FleetFormationDialog.prefab",
				Call<GameObject>.Make(OnFleetFormationLoaded, mFleetController.FleetController),
				RootView.LAYER_PRIMARY_DIALOGS,
				7);
		}

		/// <summary>
		/// The loaded prefab may carry the desktop formation component, the handheld one, or both;
		/// each one present is initialised with the same controller.
		/// </summary>
		private void OnFleetFormationLoaded(GameObject g, BaseFleetController controller)
		{
			FleetFormationController fleetFormationController = g.GetComponent<FleetFormationController>();

			if (fleetFormationController != null)
			{
				fleetFormationController.Init(controller);
			}

			FleetFormation.Components.Handheld.HandheldFleetFormationDialog handheldFleetFormationDialog = g.GetComponent<FleetFormation.Components.Handheld.HandheldFleetFormationDialog>();

			if (handheldFleetFormationDialog != null)
			{
				handheldFleetFormationDialog.Init(controller);
			}
		}

		/// <summary>
		/// Runs once the formation map's icons have loaded. For each ship, keyed by its index in
		/// the fleet, it marks the slot as equipped when the ship is available and sets the
		/// flagship and alliance flagship marks when those values equal 1.
		/// </summary>
		private void SetFormationIconsState()
		{
			BaseFleetController fleetController = mCurrentController as BaseFleetController;

			if (fleetController != null)
			{
				Dictionary<int, BaseShipController> fleetShips = fleetController.getFleetShips();

				foreach (KeyValuePair<int, BaseShipController> kvp in fleetShips)
				{
					int flagshipType = kvp.Value.CurrentContext.GetValueOrElse("type.flagship", 0);
					int isAllianceFlagship = kvp.Value.CurrentContext.GetValueOrElse("type.isAllianceFlagship", 0);

					mFormationMap.SetEquipped(kvp.Key, kvp.Value.IsAvailableShip);
					mFormationMap.SetFlag(kvp.Key, flagshipType == 1, isAllianceFlagship == 1);
				}
			}
		}

		/// <summary>
		/// A null shipController clears the slot, leaving it not equipped and without flags.
		/// </summary>
		private void ChangeFormationIconState(int index, BaseShipController shipController)
		{
			bool isAvailableForInteraction = false;
			int flagshipType = 0;
			int isAllianceFlagship = 0;
			if (shipController != null)
			{
				isAvailableForInteraction = shipController.IsAvailableShip;
				flagshipType = shipController.CurrentContext.GetValueOrElse("type.flagship", 0);
				isAllianceFlagship = shipController.CurrentContext.GetValueOrElse("type.isAllianceFlagship", 0);
			}

			mFormationMap.SetEquipped(index, isAvailableForInteraction);
			mFormationMap.SetFlag(index, flagshipType == 1, isAllianceFlagship == 1);

		}

		/// <summary>
		/// Plays the add sound when the new ship is available and the remove sound otherwise,
		/// including for null, then updates that slot's icon.
		/// </summary>
		private void HandleOnShipChangedInFleet(int index, BaseShipController shipController)
		{
			bool isAvailableForInteraction = false;
			if (shipController != null)
			{
				isAvailableForInteraction = shipController.IsAvailableShip;
			}
			// set the sound string
			string sound = isAvailableForInteraction ? "uifleetshipadd" : "uifleetshipremove";
			Singleton<Lib.Engine.Audio.AudioEngine>.Inst.Play(Singleton<Lib.Engine.Audio.AudioEngine>.Inst.GetSoundFromBankName(sound, null));

			ChangeFormationIconState(index, shipController);
		}
	}
}
