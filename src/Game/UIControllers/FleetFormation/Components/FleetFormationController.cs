/*
 * Drives a dialog for choosing a fleet's formation. Init must run first: it records the fleet
 * controller, subscribes to the static switch events, works out which formation type the fleet has
 * equipped, and fills mFormationGroup with one switch per discovered formation. Clicking a switch
 * updates the selection, the equip button, the position map and the requirements panel.
 * Double-clicking a usable formation, or pressing the equip button, sends the selection to the
 * base comms and closes the dialog. Throughout, mFleetFormationType (the equipped type) is
 * compared with mCurrentSelectedFormation (the selected type) to choose between "equipped" and
 * "unequipped" visuals.
 */
using Lib.Core.Utils;
using UnityEngine;
using Game.Entity;
using Game.UIControllers.Common.ContextSwitch;
using Lib.Engine.GameData;
using Game.Controllers.Base;
using Lib.Engine.UIManagement;

namespace Game.UIControllers.FleetFormation.Components
{
	public class FleetFormationController : DialogController
	{
		[SerializeField] private UILabel mHeaderLabel							= null;
		[SerializeField] private Common.ContextSwitch.SwitchGroup mFormationGroup = null;
		[SerializeField] private Common.MultiStateButton.MultiStateButton mEquipButton = null;
		[SerializeField] private FormationPositionMap mFormationPositionMap = null;
		[SerializeField] private FleetFormationRequirementsPanel mRequirementsPanel = null;

		private BaseFleetController mFleetController = null;
		private string[] mFleetFormationList = null;
		/// <summary>
		/// Formation type the fleet has equipped, read from "type.type" of its base instance; stays
		/// null when the fleet context has no "formation" value.
		/// </summary>
		private string mFleetFormationType = null;

		private string mCurrentSelectedFormation = null;
		
		private bool mInitialised						= false;

		/// <summary>
		/// The handlers are attached to static events, so they must be removed here or the events
		/// would keep calling into this destroyed dialog.
		/// </summary>
		protected override void OnTaldevexDestroy()
		{
			base.OnTaldevexDestroy();
			
			SwitchGroup.OnSwitchClicked -= HandleOnSwitchClicked;
			ContextSwitch.OnSwitchDoubleClickedEvent -= HandleOnSwitchDoubleClicked;
		}
		
		public void Init(BaseFleetController controller)
		{
			mFleetController = controller;
			mFleetFormationList = Singleton<RootView>.Inst.FleetFormationList();
			
			// Removing before adding keeps a single subscription when Init runs more than once.
			SwitchGroup.OnSwitchClicked -= HandleOnSwitchClicked;
			SwitchGroup.OnSwitchClicked += HandleOnSwitchClicked;
			
			ContextSwitch.OnSwitchDoubleClickedEvent -= HandleOnSwitchDoubleClicked;
			ContextSwitch.OnSwitchDoubleClickedEvent += HandleOnSwitchDoubleClicked;
			
			string formation = mFleetController.CurrentContext.GetValueOrElse ("formation", string.Empty);
			
			if (!string.IsNullOrEmpty (formation))
			{
				// For example a formation value "f1" is looked up at "instances.base.f1"; a
				// missing type gives the placeholder "NO FORMATION".
				var formationContext  = Context.Root.Get (StringUtil.EmptyStringBuilder.Append ("instances.base.").Append (formation).ToString ());
				mFleetFormationType = formationContext.GetValueOrElse ("type.type", "NO FORMATION");
			}
			
			string fleetName = controller.CurrentContext.GetValueOrElse ("name", string.Empty);
			if (!string.IsNullOrEmpty (fleetName) && mHeaderLabel != null)
			{
				// The fleet name is stored in scratch slot "s0" before the header template is
				// processed on that same scratch context.
				Context.Scratch["s0"] = fleetName;
				mHeaderLabel.text	  = Context.Scratch.Process ("[/s.fleet_formation:U]");
			}
			
			InitialiseFormations();
			// Set only after InitialiseFormations, so a click handled during initialisation skips
			// the map and panel refresh that InitialiseFormations does itself.
			mInitialised = true;
		}
		
		private void InitialiseFormations()
		{
			// Formations whose blueprint is still undiscovered get no switch; each other entry
			// gets one, and FormationButton switches are told whether they show the equipped type.
			for (int i = 0; i < mFleetFormationList.Length; ++i)
			{
				string blueprintString = StringUtil.EmptyStringBuilder.Append ("objects.").Append (mFleetFormationList[i]).ToString();
				Utils.DependencyObjectState bpState = Utils.DependencyUtils.GetBlueprintState (blueprintString);
				
				if (bpState != Utils.DependencyObjectState.UndiscoveredBlueprint)
				{
					mFormationGroup.AddSwitch (mFleetFormationList[i]);
					
					ContextSwitch cSwitch = mFormationGroup.GetSwitchByString (mFleetFormationList[i]);
					FormationButton fButton = cSwitch as FormationButton;
					if (fButton != null)
					{
						fButton.InitFormation (mFleetFormationType == mFleetFormationList[i]);
					}
				}
			}
			
			mFormationGroup.AllSwitchesAdded();
			// Preselects the equipped formation; if no switch is selected afterwards, the
			// selection becomes empty, which OnEquipClicked treats as nothing to send.
			mFormationGroup.SelectSwitchByString (mFleetFormationType);

			if (mFormationGroup.GetSelectedSwitch () != null)
			{
				mCurrentSelectedFormation = mFormationGroup.GetSelectedSwitch ().SwitchId;
			}
			else
			{
				mCurrentSelectedFormation = string.Empty;
			}
			
			if (mFormationPositionMap != null)
			{
				string state = mFleetFormationType == mCurrentSelectedFormation ? "equipped" : "unequipped";
				mFormationPositionMap.Init (mCurrentSelectedFormation, state);
			}
			
			if (mRequirementsPanel != null)
			{
				mRequirementsPanel.Init();
			}
		}

		/// <summary>
		/// The equip button is disabled and reads "equipped" when the clicked formation is the one
		/// already equipped; otherwise it is enabled and reads "equip".
		/// </summary>
		private void HandleOnSwitchClicked (ContextSwitch cSwitch)
		{
			mCurrentSelectedFormation = cSwitch.SwitchId;
			
			if (mEquipButton != null)
			{
				bool equipped = (mFleetFormationType == cSwitch.SwitchId);
				mEquipButton.ButtonEnabled = !equipped;
			
				if (equipped)
				{
					mEquipButton.SetText (Context.Root.Process ("[/s.equipped:U]"));
				}
				else
				{
					mEquipButton.SetText (Context.Root.Process ("[/s.equip:U]"));
				}
			}
			
			if (mFormationPositionMap != null && mInitialised)
			{
			    string state = mFleetFormationType == mCurrentSelectedFormation ? "equipped" : "unequipped";
			    mFormationPositionMap.Init (mCurrentSelectedFormation, state);
			}
			
			if (mRequirementsPanel != null && mInitialised)
			{
				mRequirementsPanel.Init ();
			}
		}
		
		private void HandleOnSwitchDoubleClicked (int switchIndex, SwitchGroup.SWITCH_GROUP level, string category)
		{
			// Reads the group's selected switch rather than switchIndex, so a switch must be
			// selected when this runs.
			mCurrentSelectedFormation = mFormationGroup.GetSelectedSwitch ().SwitchId;
			
			var formationContext = Context.Root.Get (StringUtil.EmptyStringBuilder.Append ("objects.").Append (mCurrentSelectedFormation).ToString ());
			if ((formationContext.GetValueOrElse ("cb", -1) > 0) ||			// Need to check if it is researched
				(formationContext.GetValueOrElse ("cur", -1) > 0))				// or if it's given at tutorial
			{
				OnEquipClicked ();									// If it is, equip
			}
		}

		/// <summary>
		/// Sends the formation only when there is a fleet controller and a non-empty selection, but
		/// closes the dialog in every case.
		/// </summary>
		public void OnEquipClicked ()
		{
			if (mFleetController != null && !string.IsNullOrEmpty (mCurrentSelectedFormation))
			{
				Singleton<RootView>.Inst.BaseComms.Formation (mFleetController.Id, mCurrentSelectedFormation);
			}
			
			Close();
		}
	}
}
