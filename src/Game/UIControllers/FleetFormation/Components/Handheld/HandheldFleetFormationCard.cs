/*
 * A scrolling card for one formation blueprint in the handheld fleet-formation dialog. Init takes
 * the fleet from the parent dialog and the formation type from the card's own context, then fills
 * the stat labels and the requirements panel and computes the card's visual state.
 * RefreshCardStates runs again each time the blueprint controller found in
 * RegisterControllerEvents reports completion. The dialog's SetupCardData calls SetEquipped, which
 * only changes the equip button. OnSelectClicked sends the formation change for the fleet and
 * closes the dialog.
 */
using Lib.Core.Utils;
using Lib.Engine.Components;
using Lib.Engine.GameData;
using Game.Controllers.Base;
using Game.Entity;
using Game.UIControllers.Common.MultiStateButton;
using Game.UIControllers.Common.ScrollingCardDialog;
using Game.Utils;
using System;
using UnityEngine;

namespace Game.UIControllers.FleetFormation.Components.Handheld
{
    public class HandheldFleetFormationCard : ScrollingCardController
    {
        #region Object references

        [SerializeField]
        private MultiStateButton mFormationCardButton = null;

        [SerializeField]
        private ContextStringSplitComponent mFlagShipStat = null;

        [SerializeField]
        private ContextStringSplitComponent mMaxFleetSizeStat = null;      

        [SerializeField]
        private MultiStateButton mEquipButton = null;

        [SerializeField]
        private FormationPositionMap mFormationPositionMap = null;

        [SerializeField]
        private FleetFormationRequirementsPanel mRequirementsPanel = null;
			
        #endregion

        #region Private variables

        /// <summary>
        /// Taken from the parent dialog in Init and left null when the parent is not a
        /// HandheldFleetFormationDialog; mFleetId then stays null too, so OnSelectClicked sends
        /// nothing.
        /// </summary>
        private BaseFleetController mFleetController;
        /// <summary>
        /// Kept so that UnregisterControllerEvents removes the same handler that
        /// RegisterControllerEvents added.
        /// </summary>
        private BlueprintController mCurrentBlueprintController;

        private string mFleetId;
        private string mFormationType;

        #endregion

        #region ScrollingCardController Interface

        /// <summary>
        /// Initializes the card.
        /// </summary>
        /// <param name="index">The index of the card within the dialog's item group.</param>
        /// <param name="contextPath">The context path for this object.</param>
        public override void Init(int index, string contextPath)
        {
            base.Init(index, contextPath);

            Context objContext = Context.Root.Get(mContextPath);
            HandheldFleetFormationDialog dialog = mParentDialogController as HandheldFleetFormationDialog;
            if (dialog != null)
            {
                mFleetController = dialog.FleetController;
				mFleetId = dialog.FleetController.Id;
			}
			// Empty when the context has no "type" value; OnSelectClicked sends nothing for an
			// empty type.
			mFormationType = objContext.GetValueOrElse("type", string.Empty);

            if (mFlagShipStat != null)
            {
                mFlagShipStat.SetText("[/s.stats_Fleet_MaxFlagships]");
            }

            if (mMaxFleetSizeStat != null)
            {
                mMaxFleetSizeStat.SetText("[/s.stats_Fleet_MaxFleetSize]");
            }

			if (mRequirementsPanel != null)
			{
				mRequirementsPanel.Init();
			}

            RefreshCardStates();
        }

        /// <summary>
        /// Registers events to handle when the portrait data loads.
        /// </summary>
        protected override void RegisterControllerEvents()
        {
            base.RegisterControllerEvents();

            // The blueprint id is "BLU_" plus the context path with "objects." removed, so the
            // path "objects.Wedge" looks up "BLU_Wedge".
            mCurrentBlueprintController = RootView.Inst.BaseControl.GetBlueprint(StringUtil.EmptyStringBuilder.Append("BLU_").Append(mContextPath.Replace("objects.", string.Empty)).ToString());
            if (mCurrentBlueprintController != null)
            {
                mCurrentBlueprintController.OnBlueprintComplete += OnBlueprintComplete;
            }
		}

		/// <summary>
		/// Unregisters events to handle when the portrait data loads.
		/// </summary>
		protected override void UnregisterControllerEvents()
		{
            if (mCurrentBlueprintController != null)
            {
                // Unsubscribing stops the blueprint controller from calling RefreshCardStates on
                // this card once its events are unregistered.
                mCurrentBlueprintController.OnBlueprintComplete -= OnBlueprintComplete;
            }
            
			base.UnregisterControllerEvents();
		}
				        
        #endregion

		/// <summary>
		/// The state starts as "equipped" when the card's type equals the fleet's current formation
		/// type and "unequipped" otherwise. It becomes "blueprint" when the blueprint controller's
		/// type.cur is below 1, with a missing value read as -1. Otherwise it becomes "unavailable"
		/// when both cb and cur in the card's context are below 1. The blueprint check comes first,
		/// so a matching type with type.cur 0 gives "blueprint" even when cb and cur are also 0.
		/// </summary>
		private void RefreshCardStates()
		{
            string currentFormation = string.Empty;

			if (mFleetController != null)
			{
				// The fleet stores a formation instance id, which is resolved under
				// "instances.base." to read its type; without a formation, currentFormation stays
				// empty.
				string formation = mFleetController.CurrentContext.GetValueOrElse("formation", string.Empty);
                if (!string.IsNullOrEmpty(formation))
                {
                    Context formationContext = Context.Root.Get(StringUtil.EmptyStringBuilder.Append("instances.base.").Append(formation).ToString());
                    currentFormation = formationContext.GetValueOrElse("type.type", "NO FORMATION");
                }
			}

            string state = mFormationType == currentFormation ? "equipped" : "unequipped";
            Context blueprintContext = Context.Root.Get(mContextPath);
            if (mCurrentBlueprintController != null && mCurrentBlueprintController.CurrentContext.GetValueOrElse("type.cur", -1) < 1)
            {
                state = "blueprint";
            }
            else if (blueprintContext != null && blueprintContext.GetValueOrElse("cb", -1) < 1 && blueprintContext.GetValueOrElse("cur", -1) < 1)
            {
                state = "unavailable";
            }

			if (mFormationCardButton != null)
			{
				mFormationCardButton.SetState(state);
			}

			if (mFormationPositionMap != null)
			{
				// The position map gets the same state string so that its look matches the card
				// button.
				mFormationPositionMap.Init(mFormationType, state, false);
			}
		}

        public void OnBlueprintComplete(string type)
        {
            RefreshCardStates();
        }

		/// <summary>
		/// Passing true disables the button and sets the equipped label; passing false only
		/// re-enables the button and keeps the text it already has.
		/// </summary>
		public void SetEquipped(bool equipped)
		{
			if (mEquipButton != null)
			{
				mEquipButton.ButtonEnabled = !equipped;
                
				if (equipped)
				{
                    mEquipButton.SetText("[/s.equipped:U]");
                }
			}
		}

		public void OnSelectClicked()
		{
			// The request is sent only when both the fleet id and the formation type are known,
			// but the dialog closes in every case.
			if (!string.IsNullOrEmpty(mFleetId) && !string.IsNullOrEmpty(mFormationType))
			{
				RootView.Inst.BaseComms.Formation(mFleetId, mFormationType);
			}

			mParentDialogController.Close();
		}
	}
}
