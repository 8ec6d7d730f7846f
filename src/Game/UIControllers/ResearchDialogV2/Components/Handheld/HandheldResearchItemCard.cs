/*
 * Wraps a HandheldResearchItem as a card in a scrolling list. Init stores the lab, forwards the
 * manage-module controller when one is given, initialises the item with the card's path, and
 * starts a separate cost modifier on the base mContextPath, which is disposed on destroy. The
 * equip button raises OnEquipEvent with this card.
 */
using System;
using UnityEngine;

namespace Game.UIControllers.ResearchDialogV2.Components.Handheld
{
    using global::Game.Controllers.Base;
    using Common.ScrollingCardDialog;
    using global::Game.UIControllers.ShipFactory.Components;
    using global::Game.UIControllers.ManageModuleDialog;
    using Utils;

    public class HandheldResearchItemCard : ScrollingCardController
    {
        [SerializeField] private HandheldResearchItem mResearch;

        public event Action<ScrollingCardController> OnEquipEvent;

        private ModuleController mLabController;

        public ModuleController Lab
        {
            get { return mLabController; }
        }

        private ResearchCostModifier mResearchCostModifier = new ResearchCostModifier();        

        public void Init(int index,
                string contextPath, ModuleController lab, ManageModuleV2Controller mm = null)
        {
            base.Init(index, contextPath);

            mLabController = lab;

            // A null argument keeps whatever controller the item already had.
            if (mm != null)
            {
                mResearch.ManageModuleController = mm;
            }
            
            mResearch.Init(contextPath);

            mResearchCostModifier.Init(mContextPath);
            mResearchCostModifier.CheckAndApplyCostModifier(mContextPath);
        }

        protected override void OnTaldevexDestroy()
        {
            mResearchCostModifier.Dispose();
            base.OnTaldevexDestroy();
        }
        
        /// <summary>
        /// Forwards to the item's setter, which also shows or hides the equip button container.
        /// </summary>
        public void SetCardMode(HandheldResearchItem.CardMode mode)
        {
            mResearch.ResearchCardMode = mode;
        }

        public void OnEquipButtonPressed()
        {
            if(OnEquipEvent != null)
            {
                OnEquipEvent(this);
            }
        }
    }
}
