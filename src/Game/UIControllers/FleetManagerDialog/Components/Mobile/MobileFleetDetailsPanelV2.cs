/*
 * The mobile version of the fleet details panel. It listens to the repair yard and picks the
 * visible sub-panel and the enabled buttons from the fleet's state. RegisterRepairYard subscribes
 * to the yard and records whether a repair is running; UpdatePanel reads that flag for the repair
 * buttons. A fleet with zero mass shows no panel. Repairing, ready, damaged and deployed fleets
 * each get their own panel and button rules, and any other state shows no panel.
 */
using Lib.Core.Process;
using Lib.Core.Utils;
using Game.Controllers.Base;
using Game.Entity;
using UnityEngine;
using Game.Controllers.Managers;
using Game.UIControllers.FleetManagerDialogV2.Components;

namespace Game.UIControllers.FleetManagerDialog.Components.Mobile
{
	public class MobileFleetDetailsPanelV2 : FleetDetailsPanelV2
    {
        protected override void RegisterRepairYard()
        {
            // The lines that follow use the result with no null check, so the main base must
            // contain a RepairYard module.
            mRepairYardController = RootView.Inst.BaseControl.GetMainBaseObject("RepairYard") as ModuleController;
            mRepairYardController.OnBaseProperty += OnRepairYardProperty;
            mRepairYardController.OnActivityStart += OnRepairYardActivityStart;
            string repairProperty;
            // mCurrentRepair becomes true when "repairs" is non-empty; when the property is
            // missing, the flag keeps its previous value.
            if (mRepairYardController.CurrentContext.TryGetValue("repairs", out repairProperty))
            {
                mCurrentRepair = !string.IsNullOrEmpty(repairProperty);
            }
        }

		protected override void UpdatePanel()
		{
			if (mDisposing || mCurrentController == null)
			{
				return;
			}
            
			BaseFleetController controller = mCurrentController as BaseFleetController;
			if (controller != null && controller.CurrentContext != null)
			{

                if (mHeading != null)
                {
                    mHeading.SetActive(true);
                }

                float mass = 0f;
                // mass stays 0 when the value is missing, so a fleet with no mass value is handled
                // like an empty fleet.
                controller.CurrentContext.TryGetValue("mass", out mass);
                if (mass == 0f)
				{
					if (mRepairOverlay != null)
					{
						NGUITools.SetActive(mRepairOverlay, false);
					}
					ShowPanel(null);
					return;
				}
				
				DetermineCurrentFleetCarrierBoost(controller);

				string state = controller.GetState();
				// While the fleet is repairing, the ready panel is shown under the repair overlay
				// and launching is blocked.
				if (state == BaseFleetController.STATE_REPAIRING)
				{
					ShowPanel(null);
					if (mRepairOverlay != null)
					{
						NGUITools.SetActive(mRepairOverlay, true);
                    }
                    ShowPanel(mReadyPanel);
                    EnableButton(mLaunchButton, false);
                }
				else
				{
					if (mRepairOverlay != null)
					{
						NGUITools.SetActive(mRepairOverlay, false);
					}

					if (state == BaseFleetController.STATE_READY)
					{
						ShowPanel(mReadyPanel);
						// Launch is enabled only when FleetManager allows this fleet to launch.
						if (FleetManager.Inst.CanLaunchFleet(controller.Id))
						{
							EnableButton(mLaunchButton, true);
						}
						else
						{
							EnableButton(mLaunchButton, false);
						}
					}
					else if (state == BaseFleetController.STATE_DAMAGED)
					{
						ShowPanel(mDamagedPanel);
						
						// Every repair button is disabled while the yard already has a repair
						// running.
						for (int i = 0; i < mRepairButtons.Length; i++)
						{
							EnableButton(mRepairButtons[i], !mCurrentRepair);
						}

						// The ready panel is also kept active for a damaged fleet so that its
						// launch button can still apply.
						if (mReadyPanel != null)
						{
							mReadyPanel.SetActive(true);
						}

						int launchProperty;
						// A damaged fleet can launch only when "launch" exists, equals 1, and
						// FleetManager also allows it; a missing or different value disables
						// launch.
						if (controller.CurrentContext.TryGetValue("launch", out launchProperty))
						{
							if (launchProperty == 1)
							{
								if (FleetManager.Inst.CanLaunchFleet(controller.Id))
								{
									EnableButton(mLaunchButton, true);
								}
								else
								{
									EnableButton(mLaunchButton, false);
								}
							}
							else
							{
								EnableButton(mLaunchButton, false);
							}
						}
						else
						{
							EnableButton(mLaunchButton, false);
						}
					}
					else if (state == BaseFleetController.STATE_DEPLOYED)
					{
						ShowPanel(mDeployedPanel);
						string fleetId = controller.Id;
						var metaFleet = FleetManager.Inst.GetFleetFromBaseId(fleetId).MetaFleet;						
						// Recall is enabled when there is no meta fleet, or when the meta fleet is
						// available for interaction.
						if (metaFleet != null)
						{
                            if (metaFleet.IsAvailableForInteraction())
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
                        // Any unknown state hides every sub-panel.
                        ShowPanel(null);
                        return;
                    }
				}

			}
		}
	}
}
