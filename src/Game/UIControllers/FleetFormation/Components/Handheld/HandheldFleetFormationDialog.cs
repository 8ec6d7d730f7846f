/*
 * A dialog that lists one formation card for each formation blueprint the player has discovered,
 * all for a single fleet. Init stores the fleet, puts the fleet name in the header, fetches the
 * formation blueprint ids and builds the cards. The cards read the fleet back through
 * FleetController in their own Init. SetupCardData, the base class's per-card setup hook, marks
 * the card whose type equals the fleet's current formation type as equipped. Init must run before
 * any card is built, since both the card list and the equipped check depend on the fleet.
 */
using Lib.Engine.GameData;
using Game.Controllers.Base;
using Game.Entity;
using Game.UIControllers.Common.ScrollingCardDialog;
using Game.Utils;
using Lib.Core.Utils;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Game.UIControllers.FleetFormation.Components.Handheld
{
    public class HandheldFleetFormationDialog : ScrollingCardDialogController
    {
        #region Object references

        [SerializeField]
        private UILabel mHeaderLabel;

        #endregion

        #region Private variables

        /// <summary>
        /// Exposed through FleetController so that each card can read the fleet id and current
        /// formation.
        /// </summary>
        private BaseFleetController mFleetController;

        private string[] mFleetFormationList;
        /// <summary>
        /// Stays null when the fleet has no formation; SetupCardData then marks no card as
        /// equipped, because card types default to an empty string rather than null.
        /// </summary>
        private string mFleetFormationType;
        #endregion

        #region Public properties

        public BaseFleetController FleetController
        {
            get
            {
                return mFleetController;
            }
        }

        #endregion


        public void Init(BaseFleetController controller)
        {
            mFleetController = controller;
            string fleetName = controller.CurrentContext.GetValueOrElse("name", string.Empty);
            if (!string.IsNullOrEmpty(fleetName) && mHeaderLabel != null)
            {
                // The fleet name is put in scratch slot s0 before Process runs, so the header text
                // is built with it.
                Context.Scratch["s0"] = fleetName;
                mHeaderLabel.text = Context.Scratch.Process("[/s.fleet_formation:U]");
            }
            mFleetFormationList = RootView.Inst.FleetFormationList();
            InitialiseFormations();
        }

        private void InitialiseFormations()
        {
            string formation = mFleetController.CurrentContext.GetValueOrElse("formation", string.Empty);
            if (!string.IsNullOrEmpty(formation))
            {
                Context formationContext = Context.Root.Get(StringUtil.EmptyStringBuilder.Append("instances.base.").Append(formation).ToString());
                mFleetFormationType = formationContext.GetValueOrElse("type.type", "NO FORMATION");
            }
            // Holds context paths, not controllers; these are the strings passed to
            // InitialiseCardsFromStrings.
            var formationControllers = new List<string>();
            foreach (string blueprintId in mFleetFormationList)
            {
                // The "objects." prefix matches the one the card strips in
                // RegisterControllerEvents to build its blueprint id.
                var context = StringUtil.EmptyStringBuilder.Append("objects.").Append(blueprintId).ToString();
                DependencyObjectState blueprintState = DependencyUtils.GetBlueprintState(context);
                // Blueprints in every state except undiscovered get a card, including ones the
                // card will later show as "blueprint" or "unavailable".
                if (blueprintState != DependencyObjectState.UndiscoveredBlueprint)
                {
                    formationControllers.Add(context);
                }
            }
            // When no blueprint is visible, no cards are initialised at all.
            if (formationControllers.Count > 0)
            {
                InitialiseCardsFromStrings(formationControllers, null, -1);
            }
        }

        protected override void SetupCardData(ScrollingCardController c, string contextStr = null)
        {
            var card = c as HandheldFleetFormationCard;
            if (card != null && card.CardContextPath != null)
            {
                Context contextInfo = Context.Root.Get(card.CardContextPath.FullContextPath);
                if (contextInfo != null)
                {
                    string formationType = contextInfo.GetValueOrElse("type", string.Empty);
                    card.SetEquipped(mFleetFormationType == formationType);
                }
            }
        }
    }
}
