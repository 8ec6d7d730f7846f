/*
 * Keeps the ship factory's stats list in step with the hull being edited, and adds a derived
 * "totalHealth" stat. Attaching a controller fixes which stats can change, computes the total
 * health into the hull's context, and caches the list. Each later equip event on the hull
 * recomputes the total and refreshes the displayed stat changes.
 */
namespace Game.UIControllers.ShipFactoryDialog.Components
{
    using Lib.Core.Utils;

    using UnityEngine;

    using Controllers;
    using Controllers.Base;

    public class ShipFactoryStatsList : Common.ModifiableStatsList
    {
        EditHullController mShipController;

        public ShipFactoryStatsList()
        {
        }

        public override void SetController(BaseObjectController baseObjectController)
        {
            // The "as" cast leaves this null for any controller that is not an EditHullController,
            // so the event and health code below must tolerate null.
            mShipController = baseObjectController as EditHullController;

            // "totalHealth" is not read from the hull data; CalculateTotalHealth writes it into
            // the context, which is why it can appear in this list.
            mModifiableValues = new string[] {"dps", "speed", "mapSpeed", "totalHealth", "armor_health", 
                                              "shield_health", "rotation_speed", "strafe_speed", 
                                              "cargo_capacity", "fleetlvl6", "repair_time"};

            base.SetController(baseObjectController);

            // The total is written before CacheStatsList, so the cached list already holds the
            // combined value and not a missing or stale one.
            CalculateTotalHealth();
            CacheStatsList();
        }

        protected override void RegisterControllerEvents()
        {
            mShipController.OnNewComponentEquiped += OnEquipChange;
        }

        protected override void DeregisterControllerEvents()
        {
            if (mShipController != null)
            {
                mShipController.OnNewComponentEquiped -= OnEquipChange;
            }
        }

        void OnEquipChange(global::Game.Controllers.Interfaces.EquipedComponent component)
        {
            // The total is recomputed first so that the variation update compares against the new
            // sum.
            CalculateTotalHealth();
            UpdateStatsListVariation();
        }

        private void CalculateTotalHealth()
        {
            int baseHealth, armorHealth;
            // The context is written only when both values exist as ints; otherwise any earlier
            // "totalHealth" is left unchanged.
            if (mShipController != null &&
                mShipController.CurrentContext.TryGetValue<int>( "type.health", out baseHealth ) &&
                mShipController.CurrentContext.TryGetValue<int>( "armor_health", out armorHealth ))
            {
                // For example, a base health of 1200 and armor health of 300 store 1500.
                int totalHealth = baseHealth + armorHealth;
                mShipController.CurrentContext[ "totalHealth" ] = totalHealth;
            }
        }
    }
}
