/*
 * Popup showing one ship hull, with its paper-doll slot layout and buttons for refit, scrap, fleet
 * add/remove and upgrade. Init binds the ship controller, starts an asynchronous paper-doll load
 * and hides buttons in stats mode. It then subscribes to the base's ShipFactory and RepairYard
 * modules and finally runs UpdatePanel. Factory and repair-yard events call UpdateShipFactoryState
 * and SetRefit, which maintain mShipFactoryBusy, mRefitting and mCurrentBuildShipId. UpdatePanel
 * reads those fields to decide which buttons are enabled. Button handlers send requests through
 * RootView or open other dialogs, and most of them then close this popup. Destruction detaches
 * every subscription and sets mDisposing so later UpdatePanel calls do nothing.
 */
using System.Collections.Generic;
using Game.Controllers;
using Game.Controllers.Base;
using Game.Controllers.Fleet;
using Game.Controllers.Managers;
using Game.Entity;
using Game.UIControllers.HullSelector.Components;
using Game.UIControllers.ShipFactory.Components;
using Lib.Core.Data;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.ClientSettings;
using Lib.Engine.Components;
using Lib.Engine.GameData;
using Lib.Engine.UIManagement;
using UnityEngine;
using ShipUpgrade = Game.UIControllers.ShipUpgrade;
using HullSelectorController = Game.UIControllers.HullSelector.HullSelectorController;

namespace Game.UIControllers.Common.HullSelectorPopupDialog.Handheld
{
	public class HandheldHullSelectorPopupDialog : DialogController
	{
		/// <summary>
		/// Context path of the fleet manager dialog; UpdatePanel writes the ship's combined hull
		/// and armor health there under "health".
		/// </summary>
		private const string FLEET_MANAGER_DIALOG = "dialog.fleetmanager.ship";

		//
		// views
		//
		[SerializeField] private GameObject mPaperDollContainer = null;
		[SerializeField] private GameObject mEquipItemPrefab = null;
		[SerializeField] private GameObject mStatListPrefab = null;
		[SerializeField] private GameObject mBonusContainer = null;

		//
		// Labels
		//
		[SerializeField] private UILabel mFleetIndex;

		//
		// Buttons
		//
		[SerializeField] private MultiStateButton.MultiStateButton mRefitButton;
		[SerializeField] private MultiStateButton.MultiStateButton mScrapButton;
		[SerializeField] private MultiStateButton.MultiStateButton mAddRemoveButton;
		[SerializeField] private GameObject mAddRemove;

		[SerializeField] private ContextPathComponent mRefitContext = null;
		[SerializeField] private ContextPathComponent mRefittingContext = null;
		[SerializeField] private GameObject mUpgradeButton = null;
		[SerializeField] private ContextPathComponent mResProcess = null;
		[SerializeField] private ContextLabelComponent mActiveProcess = null;

		[SerializeField] private MultiStateButton.MultiStateButton mFlipButton = null;
		[SerializeField] private MultiStateButton.MultiStateButton mStatTab = null;
		[SerializeField] private MultiStateButton.MultiStateButton mModTab = null;

		[SerializeField] private GameObject mRepairingMessage = null;

		//
		// state variables
		//
		[SerializeField] private float mPaperDollLayoutImageAlpha = 0.45f;

		protected GameObject mCurrentPaperDoll = null;
		protected HullSlotGroup mLoadingGroup = null;
		protected ModuleController mShipFactoryController = null;
		protected ModuleController mRepairYard = null;
		/// <summary>
		/// True whenever the factory's state tag is anything other than "idle"; only
		/// UpdateShipFactoryState writes it.
		/// </summary>
		protected bool mShipFactoryBusy = false;
		/// <summary>
		/// Mirrors the argument of the last SetRefit call; UpdatePanel and OnRepairYardStateChange
		/// read it to keep button states consistent.
		/// </summary>
		protected bool mRefitting = false;
		/// <summary>
		/// Id of the ship the factory is building, set only in the "conship" state when the factory
		/// context has constructingId; null otherwise.
		/// </summary>
		protected string mCurrentBuildShipId = null;
		protected BaseShipController mBaseShipController = null;
		/// <summary>
		/// Cached id of the base's "EmptyHull" object. A Fleet reference ending in this id is not
		/// looked up as a fleet. It is also passed on when removing a ship from its fleet.
		/// </summary>
		protected string mEmptyHullId = null;
		/// <summary>
		/// Set from whether the ship context contains "passiveBoostStats.0"; the bonus container is
		/// only re-shown when this is true.
		/// </summary>
		protected bool mHasBonus = false;
		protected bool mIsStatsPopup = false;
		/// <summary>
		/// Set at the start of destruction so late callbacks into UpdatePanel return immediately.
		/// </summary>
		protected bool mDisposing = false;

		/// <summary>
		/// Optional scene object that opened this popup; if it has a Hull component, OnRefitClick
		/// marks it queued for refit.
		/// </summary>
		private GameObject mTriggerObject = null;

		public GameObject TriggerObject
		{
			get { return mTriggerObject; }
			set { mTriggerObject = value; }
		}

		/// <summary>
		/// Order matters here. All action buttons start disabled, and stats popups hide them. The
		/// factory subscription then sets the busy and refit flags, and UpdatePanel runs last to
		/// enable whatever the current state allows.
		/// </summary>
		public virtual void Init(BaseShipController controller, bool isStatsPopup = false)
		{
			enabled = false;

			mBaseShipController = controller;
			mIsStatsPopup = isStatsPopup;

			gameObject.SetContext(controller.FullContextStr);
			if (mBaseShipController != null)
			{
				LoadPaperDoll(mBaseShipController);
			}

			// show/hide buttons if showing stat popup
			if (mRefitButton != null)
			{
				mRefitButton.gameObject.SetActive(!isStatsPopup);
				mRefitButton.ButtonEnabled = false;
			}
			if (mScrapButton != null)
			{
				mScrapButton.gameObject.SetActive(!isStatsPopup);
				mScrapButton.ButtonEnabled = false;
			}
			if (mUpgradeButton != null)
			{
				mUpgradeButton.SetActive(!isStatsPopup);
			}
			if (mAddRemoveButton != null)
			{
				mAddRemoveButton.gameObject.SetActive(!isStatsPopup);
				mAddRemoveButton.ButtonEnabled = false;
			}
			if (mRepairingMessage != null)
			{
				mRepairingMessage.SetActive(false);
			}

			// mBaseShipController.CurrentContext should be valid at this point
			// check for passive bonus data
			string value = string.Empty;
			// Only the presence of the key matters; the value read into value is not used.
			mHasBonus = controller.CurrentContext.TryGetValue("passiveBoostStats.0", out value);

			// The repair yard may be absent; every later use except the fleet removal path checks
			// it for null.
			mRepairYard = (RootView.Inst.BaseControl.GetMainBaseObject("RepairYard") as ModuleController);

			// Runs before UpdatePanel so mShipFactoryBusy and mRefitting already reflect the
			// factory's current state when buttons are evaluated.
			RegisterShipFactory();

			UpdatePanel();
		}

		protected override void OnTaldevexDestroy()
		{
			// Set before unsubscribing so any update triggered during teardown is ignored.
			mDisposing = true;
			if (mLoadingGroup != null)
			{
				// The paper-doll load can finish after this popup is gone, so its completion
				// handler is detached here.
				mLoadingGroup.OnInitComplete -= SetSlotContent;
			}

			UnregisterControllerEvents();
			base.OnTaldevexDestroy();
		}

		/// <summary>
		/// Removes exactly the handlers RegisterShipFactory attached; called during destruction.
		/// </summary>
		protected virtual void UnregisterControllerEvents()
		{
			if (mShipFactoryController != null)
			{
				mShipFactoryController.OnContextMenuStateChange -= OnShipFactoryStateChange;
				mShipFactoryController.OnConstructionComplete -= OnConstructionComplete;
			}

			if (mRepairYard != null)
			{
				mRepairYard.OnStateChanged -= OnRepairYardStateChange;
			}
		}

		/// <summary>
		/// After subscribing, it syncs the factory state once so the popup does not wait for the
		/// first state-change event.
		/// </summary>
		private void RegisterShipFactory()
		{
			mShipFactoryController = RootView.Inst.BaseControl.GetMainBaseObject("ShipFactory") as ModuleController;
			mShipFactoryController.OnContextMenuStateChange += OnShipFactoryStateChange;
			mShipFactoryController.OnConstructionComplete += OnConstructionComplete;

			if (mRepairYard != null)
			{
				mRepairYard.OnStateChanged += OnRepairYardStateChange;
			}

			UpdateShipFactoryState();
		}

		private void OnShipFactoryStateChange()
		{
			UpdateShipFactoryState();
		}

		/// <summary>
		/// Only the transition to "idle" has an effect. It hides the repairing message, restores
		/// the scrap button and re-applies the current refit flag to all controls. It then re-reads
		/// the factory state.
		/// </summary>
		private void OnRepairYardStateChange(string state)
		{
			if (state == "idle")
			{
				if (mRepairingMessage != null)
				{
					mRepairingMessage.SetActive(false);
				}

				if (mScrapButton != null)
				{
					mScrapButton.gameObject.SetActive(true);
				}

				SetRefit(mRefitting);
				UpdateShipFactoryState();
			}
		}

		private void OnConstructionComplete(string id)
		{
			// The controller is fetched again from the base by the same id, the paper doll is
			// rebuilt for it, and refit mode is cleared.
			if (id == mBaseShipController.Id)
			{
				mBaseShipController = RootView.Inst.BaseControl.FindObj(id) as BaseShipController;
				LoadPaperDoll(mBaseShipController);

				SetRefit(false); // if this was a refit coming back here; pretend the refit mode was completed
			}

			// this means we are done building and we may have to update meters
			if (!mShipFactoryBusy && mBaseShipController != null && mBaseShipController.IsMassOk)
			{
				UpdatePanel();
			}
		}

		/// <summary>
		/// Translates the factory's state tag into the popup's busy and refit flags and visible
		/// controls.
		/// </summary>
		private void UpdateShipFactoryState()
		{
			string state = mShipFactoryController.GetCurrentStateTag();
			if (state == "idle")
			{
				mShipFactoryBusy = false;
				mCurrentBuildShipId = null;

				SetRefit(false); // when idle, we are not refitting

				if (mBonusContainer != null && mHasBonus)
				{
					mBonusContainer.SetActive(true);
				}

				if (mScrapButton.transform.parent != null)
					mScrapButton.transform.parent.gameObject.SetActive(!mRefitting);
			}
			else
			{
				// Any non-idle state marks the factory busy. In that case refit is disabled if
				// there is no ship, the ship IsMassOk, the factory is in "repair", or the
				// factory's health is below 1.
				mShipFactoryBusy = true;
				if (state == "conship")
				{
					if (mShipFactoryController.CurrentContext.TryGetValue("constructingId", out mCurrentBuildShipId))
					{
						BaseShipController cont = RootView.Inst.BaseControl.FindObj<BaseShipController>(mCurrentBuildShipId);
						// When no ship controller has the constructing id, the first
						// EditHullController in the base stands in and its id replaces
						// mCurrentBuildShipId.
						if (cont == null)
						{
							cont = RootView.Inst.BaseControl.FindFirstObj<EditHullController>();
							this.mCurrentBuildShipId = cont.Id;
						}

						if (mRefittingContext != null)
						{
							mRefittingContext.Path = "/" + mShipFactoryController.FullContextStr;
							NGUITools.SetActive(mRefittingContext.gameObject, true);
						}

						// If the hull being built is the one in view, the popup switches into
						// refit mode. Otherwise it shows a label describing the other
						// construction.
						SetCurrentConstruction(mBaseShipController.Id == mCurrentBuildShipId);

						if (mBaseShipController.Id == mCurrentBuildShipId)
						{
							SetRefit(true); // if current construction is the hull in view, we're refitting			
						}
						else
						{
							if (mRefitContext != null && mBaseShipController.IsMassOk)
								mRefitContext.gameObject.SetActive(false);

							// Looks up the other ship's context at "instances.base.<id>". The
							// label says refitting if that ship has activeHull or a non-empty
							// Fleet.name, and constructing otherwise. For example, a ship with
							// Fleet.name "Alpha" shows the refitting text.
							string constructingShipContext = StringUtil.EmptyStringBuilder.Append("instances.base.").Append(mCurrentBuildShipId).ToString();
							Context constructingShip = Context.Root.Get(constructingShipContext);
							string activeHull;
							string fleetName;
							if (constructingShip.TryGetValue("activeHull", out activeHull) ||
								(constructingShip.TryGetValue("Fleet.name", out fleetName) && !string.IsNullOrEmpty(fleetName)))
							{
								mActiveProcess.SetText("[/s.hullselector_refitting_name_level]");
							}
							else
							{
								mActiveProcess.SetText("[/s.hullselector_constructing_name_level]");
							}
						}
					}
					else
					{
						mCurrentBuildShipId = null;
					}
				}

				// check refit state
				if (mBaseShipController == null ||
					mBaseShipController.IsMassOk ||
					state == "repair" ||
					mShipFactoryController.Health < 1f)
				{
					// can't refit/recycle while busy with a promotion or a different refit
					mRefitButton.ButtonEnabled = false;
				}
			}
		}

		private void SetCurrentConstruction(bool isCurrent)
		{
			// When the viewed ship is under construction, the process path is shown and the bonus
			// and stat list are hidden. Otherwise the active-process label appears only for ships
			// reporting IsMassOk.
			NGUITools.SetActive(mResProcess.gameObject, isCurrent);
			NGUITools.SetActive(mActiveProcess.gameObject, !isCurrent && mBaseShipController.IsMassOk);

			if (mBonusContainer != null)
			{
				mBonusContainer.SetActive(!isCurrent);
			}

			if (mStatListPrefab != null)
			{
				mStatListPrefab.SetActive(!isCurrent);
			}
		}

		/// <summary>
		/// Recomputes button states from the ship context, fleet state and factory state. It leaves
		/// refit mode and the busy flag untouched, since those come from SetRefit and
		/// UpdateShipFactoryState.
		/// </summary>
		public virtual void UpdatePanel()
		{
			if (mDisposing)
			{
				return;
			}

			string fleetString = string.Empty;
			string fleetId = string.Empty;
			ProxyFleet fleet = null;

			// use this to generate the fleet ID
			if (string.IsNullOrEmpty(mEmptyHullId))
			{
				// Resolved lazily once and reused on later calls.
				mEmptyHullId = RootView.Inst.BaseControl.GetMainBaseObject("EmptyHull").Id;
			}

			if (mBaseShipController != null && mBaseShipController.CurrentContext != null)
			{
				int totalHealth = 0;
				int health;
				// The two values are summed into one figure. For example, type.health 300 and
				// armor_health 50 write 350 into the fleet manager dialog context.
				mBaseShipController.CurrentContext.TryGetValue("type.health", out health);
				totalHealth += health;

				int armorHealth;
				mBaseShipController.CurrentContext.TryGetValue("armor_health", out armorHealth);
				totalHealth += armorHealth;

				Context dialogContext = Context.Root.Get(FLEET_MANAGER_DIALOG);
				dialogContext["health"] = totalHealth;

				fleetString = mBaseShipController.CurrentContext.GetRawValue("Fleet") as string;
				if (!string.IsNullOrEmpty(fleetString))
				{
					// Only the last dot-separated segment is used as the fleet id, so a Fleet
					// value "a.b.42" gives "42".
					string[] splitFleetString = fleetString.Split('.');
					fleetId = splitFleetString[splitFleetString.Length - 1];

					if (!string.IsNullOrEmpty(fleetId) && !string.IsNullOrEmpty(mEmptyHullId) && fleetId != mEmptyHullId)
					{
						fleet = FleetManager.Inst.GetFleetFromBaseId(fleetId);

						if (fleet != null)
						{
							string fleetState = fleet.GetSimpleState();
							// In battle, destroyed, normal or repairing fleet states, refit, scrap
							// and add/remove are disabled and the method returns early. The
							// repairing state additionally hides the refit and scrap controls and
							// shows the repairing message.
							if (fleetState == "battle" ||
								fleetState == "destroyed" ||
								fleetState == "normal" ||
								fleetState == "repairing")
							{
								// disable refit if ship is in combat
								if (mRefitContext != null)
								{
									mRefitButton.ButtonEnabled = false;
								}
								if (mScrapButton != null)
								{
									mScrapButton.ButtonEnabled = false;
								}

								if (mShipFactoryBusy && mRefitContext != null)
								{
									mRefitContext.gameObject.SetActive(false);
								}

								// if the fleet is repairing, hide all refit buttons
								if (fleetState == "repairing")
								{
									if (mRefitContext != null)
									{
										mRefitContext.gameObject.SetActive(false);
									}

									if (mScrapButton != null)
									{
										mScrapButton.gameObject.SetActive(false);
									}

									if (mRefittingContext != null)
									{
										mRefittingContext.gameObject.SetActive(false);
									}

								}

								// disable add/remove
								if (mAddRemoveButton != null)
								{
									mAddRemoveButton.ButtonEnabled = false;
								}

								if (mRepairingMessage != null)
								{
									// show repairing message if repairing
									mRepairingMessage.SetActive(fleetState == "repairing");
								}

								// return here because in combat no more information should be displayed
								return;
							}
						}
					}

					float healthPercent;

					// claim the ship is damaged and can't do refit
					if (mBaseShipController.CurrentContext.TryGetValue("health", out healthPercent) && healthPercent < 1f)
					{
						mRefitButton.ButtonEnabled = false;

						// hide refit button no-shipfactory is busy take it over
						if (mShipFactoryBusy && mRefitContext != null)
						{
							NGUITools.SetActive(mRefitContext.gameObject.gameObject, false);
						}

						mScrapButton.ButtonEnabled = false;
					}
					else
					{
						// A ship whose fleet is the empty hull has its fleet index hidden unless
						// refitting. Otherwise Fleet.index is shown when present.
						if (!string.IsNullOrEmpty(fleetId) &&
							!string.IsNullOrEmpty(mEmptyHullId) &&
							fleetId == mEmptyHullId &&
							!mRefitting &&
							mFleetIndex != null)
						{
							NGUITools.SetActive(mFleetIndex.gameObject, false);
						}
						else
						{
							string fleetIndex;
							if (mBaseShipController.CurrentContext.TryGetValue("Fleet.index", out fleetIndex) && mFleetIndex != null)
							{
								mFleetIndex.text = fleetIndex;
								NGUITools.SetActive(mFleetIndex.gameObject, true);
							}
						}

						if (mShipFactoryController.GetCurrentStateTag() == "repair")
						{
							mScrapButton.ButtonEnabled = false;
						}
						else
						{
							// A missing type.noRecycle counts as 0, so the ship can be scrapped
							// unless that value is nonzero.
							mScrapButton.ButtonEnabled = mBaseShipController.CurrentContext.GetValueOrElse("type.noRecycle", 0) == 0;
						}

						if (mScrapButton.transform.parent != null)
						{
							mScrapButton.transform.parent.gameObject.SetActive(!mRefitting);
						}

						// refitting is available/or not
						if (mShipFactoryController != null && mShipFactoryController.Health < 1f)
						{
							// can't refit/recycle while busy being damage by repair mod
							mRefitButton.ButtonEnabled = false;
						}
						else
						{
							if (mShipFactoryBusy && (mBaseShipController.IsMassOk || mShipFactoryController.GetCurrentStateTag() == "repair"))
							{
								mRefitButton.ButtonEnabled = false;

								// hide refit button no ship is not busy with this hull
								if (mRefitContext != null)
								{
									NGUITools.SetActive(mRefitContext.gameObject.gameObject, false);
								}
							}
							else
							{
								mRefitButton.ButtonEnabled = true;
							}
						}

						if (mAddRemoveButton != null)
						{
							// Add/remove stays available only outside refit mode; stats popups
							// never show the add/remove group.
							mAddRemoveButton.ButtonEnabled = !mRefitting;
						}

						if (!mIsStatsPopup)
						{
							NGUITools.SetActive(mAddRemove, !mRefitting);
						}
					}
				}
				else
				{
					// A ship context without a Fleet value gets refit, scrap and add/remove all
					// disabled.
					mRefitButton.ButtonEnabled = false;
					mScrapButton.ButtonEnabled = false;
					if (mAddRemoveButton != null)
					{
						mAddRemoveButton.ButtonEnabled = false;
					}
				}
			}
			else
			{
				// With no ship or no ship context there is nothing to act on, so every action
				// button is disabled.
				mRefitButton.ButtonEnabled = false;
				mScrapButton.ButtonEnabled = false;
				if (mAddRemoveButton != null)
				{
					mAddRemoveButton.ButtonEnabled = false;
				}

				return;
			}
		}

		/// <summary>
		/// Loads the paper doll for the inventory dialog and assigns the context
		/// </summary>
		private void LoadPaperDoll(BaseShipController shipcont)
		{
			if (mCurrentPaperDoll != null)
			{
				// Destroying the previous copy first keeps reloads, such as after a construction
				// completes, from stacking paper dolls.
				NGUITools.Destroy(mCurrentPaperDoll);
				mCurrentPaperDoll = null;
			}

			string type;
			// Without a "type.type" value no prefab is loaded, and the container stays empty.
			if (shipcont.CurrentContext.TryGetValue("type.type", out type))
			{
				// The load is asynchronous. OnHullLoaded receives the prefab together with the
				// ship passed here.
				DataManager.Inst.Load<BaseShipController>("GameAssets/UI/Prefabs/Shared/HullLayouts/Flipped/" + type + ".prefab", OnHullLoaded, shipcont);
			}
		}

		/// <summary>
		/// Instantiates the prefab under the container and adjusts its depth to the container
		/// widget's depth. The slot group is then set up from mBaseShipController.
		/// </summary>
		protected virtual void OnHullLoaded(object obj, BaseShipController ship)
		{
			GameObject prefab = obj as GameObject;
			GameObject copy = NGUITools.AddChild(mPaperDollContainer.gameObject, prefab);
			NGUITools.AdjustDepth(copy, mPaperDollContainer.GetComponent<UIWidget>().depth);

			mCurrentPaperDoll = copy;

			mLoadingGroup = mCurrentPaperDoll.GetComponent<HullSlotGroup>();
			if (mLoadingGroup != null)
			{
				mLoadingGroup.LayoutImage.alpha = mPaperDollLayoutImageAlpha;
				mLoadingGroup.PaperDoll = true;
				// Slot widgets get depths above everything already in this popup.
				mLoadingGroup.NextAvailDepth = NGUITools.CalculateNextDepth(gameObject);
				mLoadingGroup.InitPaperDollSlots(mBaseShipController, mEquipItemPrefab);

				// make sure the paper doll content is set
				mLoadingGroup.OnInitComplete -= SetSlotContent;
				mLoadingGroup.OnInitComplete += SetSlotContent;
			}
		}

		/// <summary>
		/// Runs when the slot group reports its init is complete, filling the paper-doll slots with
		/// equipment items.
		/// </summary>
		private void SetSlotContent()
		{
			if (mLoadingGroup != null)
			{
				mLoadingGroup.InitSlots();
				mLoadingGroup.SetPaperDollsSlotsContent(mEquipItemPrefab);
			}
		}


		/// <summary>
		/// Toggles fleet membership. A ship in a fleet is removed from it and added to the client
		/// hull list. A ship outside a fleet is added through an open "Hull Selector" dialog, and
		/// it is removed from the client hull list.
		/// </summary>
		public void OnFleetClick()
		{
			if (mBaseShipController != null && mBaseShipController.CurrentContext != null)
			{
				if (mBaseShipController.IsInFleet)
				{
					string fleetKUID;
					if (RootView.Inst.CurrentController != null &&
						mBaseShipController.CurrentContext.TryGetValue("Fleet.Id", out fleetKUID))
					{
						BaseFleetController fleet = RootView.Inst.BaseControl.FindObj(fleetKUID) as BaseFleetController;
						if (fleet != null)
						{
							// Scans the fleet's slot map for this ship. The matching key becomes
							// the slot argument, so slot 2 is passed as "2".
							Dictionary<int, BaseShipController> fleetShips = fleet.getFleetShips();
							foreach (KeyValuePair<int, BaseShipController> kvp in fleetShips)
							{
								DebugUtils.Assert(kvp.Value != null, "kvp.Value is null");
								if (kvp.Value != null && kvp.Value.Id == mBaseShipController.Id)
								{
									fleet.RemoveShipFromFleet(mRepairYard.Id, fleet.Id, kvp.Key.ToString(), mEmptyHullId);
									// The local controller is marked fleetless right away, and the
									// popup closes after the first match.
									mBaseShipController.SetInFleet(BaseShipController.NO_FLEET);

									ClientSettingsManager.Inst.AddHull(mBaseShipController.Id);
									
									Close();
									return;
								}
							}
						}
					}
				}
				else if (mRepairYard != null)
				{
					// Adding works only while a Hull Selector dialog is open; both dialogs close
					// afterwards. Otherwise nothing happens.
					DialogPackage dp = UIManager.Inst.GetDialogPackageWithTag("Hull Selector");
					if (dp != null && dp.IsOpen)
					{
						HullSelectorController hullDialog = dp.Dialog as HullSelectorController;
						if (hullDialog != null)
						{
							ClientSettingsManager.Inst.RemoveHull(mBaseShipController.Id);
							hullDialog.AddShipToFleet(mRepairYard.Id, mBaseShipController);
							hullDialog.Close();
							Close();
						}
					}
				}
				else
				{
					DebugUtils.Assert(mRepairYard != null, "mRepairYard is null");
				}
			}
			else
			{
				DebugUtils.Assert(mBaseShipController != null, "mBaseShipController is null");
				DebugUtils.Assert(mBaseShipController.CurrentContext != null, "mBaseShipController context is null");
			}
		}

		/// <summary>
		/// Acts only in BaseView or MetaView. A powered factory queues the refit dialog, and an
		/// unpowered one gets the unpowered-module dialog. The popup closes in both cases. In other
		/// views the click does nothing.
		/// </summary>
		public void OnRefitClick()
		{
			// only in base scene can you refit ships
			if (RootView.Inst.CurrentView is BaseView || RootView.Inst.CurrentView is MetaView)
			{
				if (mTriggerObject != null)
				{
					Hull hull = mTriggerObject.GetComponent<Hull>();
					if (hull != null)
					{
						hull.QuedForRefit = true;
					}
				}

				if (mShipFactoryController.IsPowered)
				{
					UIManager.Inst.QueueDialog(new ShipFactoryDialog.InitData.RefitShipInitData(mBaseShipController));
				}
				else
				{
					RootView.Inst.SpawnModuleUnpoweredDialog(mShipFactoryController.FullContextStr, true);
				}

				Close();
			}
		}

		/// <summary>
		/// Sends the recycle request and closes immediately, without waiting for a reply.
		/// </summary>
		public void OnScrapClick()
		{
			if (mBaseShipController != null)
			{
				RootView.Inst.BaseComms.RecycleRequest(mBaseShipController.Id);
				Close();
			}
		}

		/// <summary>
		/// Refit mode disables refit, scrap, add/remove and both tabs, and hides the stat list.
		/// Outside stats popups it also swaps the refit control for the refitting one and hides the
		/// upgrade button.
		/// </summary>
		private void SetRefit(bool isRefit)
		{
			mRefitButton.ButtonEnabled = !isRefit;
			mScrapButton.ButtonEnabled = !isRefit;
			if (mAddRemoveButton != null)
			{
				mAddRemoveButton.ButtonEnabled = !isRefit;
			}
			NGUITools.SetActive(mStatListPrefab, !isRefit);


			// if its a stats popup, we don't need these controls
			if (!mIsStatsPopup)
			{
				NGUITools.SetActive(mAddRemove, !isRefit);

				if (mRefittingContext != null)
				{
					NGUITools.SetActive(mRefittingContext.gameObject, isRefit);
				}

				if (mRefitContext != null)
				{
					NGUITools.SetActive(mRefitContext.gameObject.gameObject, !isRefit);
				}

				if (mUpgradeButton != null)
				{
					NGUITools.SetActive(mUpgradeButton.gameObject.gameObject, !isRefit);
				}
			}

			if (mStatTab != null)
			{
				mStatTab.ButtonEnabled = !isRefit;
			}
			if (mModTab != null)
			{
				mModTab.ButtonEnabled = !isRefit;
			}

			// Stored last, after the controls are updated; later checks of mRefitting in
			// UpdatePanel depend on it.
			mRefitting = isRefit;
		}

		public void OnRefitAccelClick()
		{
			// Accelerates whatever process the factory is currently running, identified by its
			// state tag.
			RootView.Inst.BaseComms.AccelProcess(mShipFactoryController.Id, mShipFactoryController.GetCurrentStateTag());
		}

		public void OnCancelRefitClick()
		{
			// The popup closes only if the viewed ship still reports IsConstructing after the
			// cancel call.
			RootView.Inst.OnCancelProcess(mShipFactoryController, mShipFactoryController.GetCurrentStateTag());

			if (mBaseShipController.IsConstructing)
			{
				Close();
			}
		}

		public void OnUpgradeClick()
		{
			GameEventManager.Inst.SpawnShipUpgradePopupDialog(mBaseShipController);
			if (RootView.Inst.BaseControl != null)
			{
				RootView.Inst.BaseControl.OnShipUpgraded -= OnShipUpgraded;
				// Remove-then-add keeps a single subscription when the upgrade button is clicked
				// repeatedly.
				RootView.Inst.BaseControl.OnShipUpgraded += OnShipUpgraded;
			}
		}

		/// <summary>
		/// One-shot handler: it unsubscribes and closes on the first upgrade event, whichever ship
		/// it reports.
		/// </summary>
		private void OnShipUpgraded(BaseShipController ship, string lastShipId)
		{
			if (RootView.Inst.BaseControl != null)
			{
				RootView.Inst.BaseControl.OnShipUpgraded -= OnShipUpgraded;
			}

			Close();
		}

		private void OnUpgradeShipPopupLoaded(GameObject dialog)
		{
			ShipUpgrade.ShipUpgradeDialog shipUpgradeDialog = dialog.GetComponent<ShipUpgrade.ShipUpgradeDialog>();
			if (shipUpgradeDialog != null)
			{
				// The upgrade dialog is initialised only when the ship type names a consumable
				// product; a successful upgrade closes this popup.
				string productType = mBaseShipController.CurrentContext.GetValueOrElse("type.consumableContext.type.product" , string.Empty);

				if (!string.IsNullOrEmpty(productType))
				{
					shipUpgradeDialog.Init(this.mBaseShipController, productType);
					shipUpgradeDialog.SuccessCallback = Call.Make(OnUpgradeSuccess);
				}
			}
		}
	


		private void OnUpgradeSuccess()
		{
			Close();
		}

		public void OnDisplayInternalSlots()
		{
			// Internal slots are shown only when the hull actually has some; with none the click
			// does nothing.
			if (mLoadingGroup != null && mLoadingGroup.InternalSlotSCount != 0)
				mLoadingGroup.OnDisplayInternalSlots(false);
		}

		public void OnDisplayHullSlots()
		{
			if (mLoadingGroup != null)
				mLoadingGroup.OnDisplayHullSlots(false);
		}


		public void OnToggleView()
		{
			if (mFlipButton != null)
			{
				// A selected flip button switches to the "alternate" state and internal slots.
				// Otherwise it returns to "normal" and the hull slots.
				if (mFlipButton.Selected)
				{
					mFlipButton.SetState("alternate");
					OnDisplayInternalSlots();
				}
				else
				{
					mFlipButton.SetState("normal");
					OnDisplayHullSlots();
				}
			}
		}
	}
}
