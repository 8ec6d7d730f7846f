/*
 * Describes generic components as an ObjectContext named "component-object". The string and int
 * lists start from CommonProps arrays and add component keys through ArrayUtils.Join, while the
 * float and context lists are plain literals. All four are static, built once when the class's
 * static fields initialize, and returned as-is by the overridden properties, so every instance
 * shares them; the constructors only forward to ObjectContext.
 */
using Game.Data;
using Lib.Engine.GameData;
using Lib.Core.Data;
using Lib.Core.Utils;

namespace Game
{
    public class ComponentObjectContext : ObjectContext
    {
        public ComponentObjectContext() : base() { }
        public ComponentObjectContext(string n) : base(n) { }
        public ComponentObjectContext(NOOP noop) : base(noop) { }

        /// <summary>
        /// CommonProps.COMP_STRING_KEYS joined with keys for research grouping, blueprints,
        /// inventory, carrier boosts, equip restrictions and stacking bonuses.
        /// </summary>
        private static string[] stringKeys = ArrayUtils.Join<string>(CommonProps.COMP_STRING_KEYS, new string[] {
            "researchGroup",
            "blueprintType",
            "invCategory",
            "carrierBoost_type",
            "equipHullCategoryRestriction",
            "equipHullTypeRestriction",
			"equipFactionRestriction",
            "stackingBonusType"
        });

        /// <summary>
        /// CommonProps.COMP_INT_KEYS joined with the local list, which adds "pieces",
        /// "maxFleetMass" and "carrierBoost_rangeMax" to the usual item stats.
        /// </summary>
        private static string[] intKeys = ArrayUtils.Join<string>(CommonProps.COMP_INT_KEYS, new string[]
        {
            "max",
            "level",
            "minModuleLevel",
            "objectorder",
            "mass",
            "rarity",
            "power",
            "health",
            "healthMin",
            "healthMax",
            "cargo_capacity",
            "pieces",
            "xp",
            "maxFleetMass",
            "carrierBoost_rangeMax",
            "stackingBonusCount"
        });

        /// <summary>
        /// Passive bonus multipliers; the four "passiveBonus_percent...Mass" entries are listed
        /// here but not in BoostComponentObjectContext, and the blank line only separates
        /// "stealRatio" visually.
        /// </summary>
        private static string[] floatKeys = new string[]
        {
            "stealRatio",

            "passiveBonus_rangeBoost",
            "passiveBonus_thrusterBoost",
            "passiveBonus_armorBoost",
            "passiveBonus_dpsBoost",
            "passiveBonus_moduleDamageBoost",
            "passiveBonus_shipDamageBoost",
            "passiveBonus_percentSpeedBoostMass",
            "passiveBonus_percentWeaponMass",
            "passiveBonus_percentArmorMass",
            "passiveBonus_percentShieldMass",
            "passiveBonus_ionBoost",
            "passiveBonus_phasedBoost",
            "passiveBonus_repairTime",
            "passiveBonus_shieldBoost",
            "passiveBonus_bonusDmg_corvette",
            "passiveBonus_bonusDmg_frigate",
            "passiveBonus_bonusDmg_cruiser",
            "passiveBonus_bonusDmg_destroyer",
            "passiveBonus_bonusDmg_battleship",
            "passiveBonus_bonusDmg_cutter",
            "passiveBonus_bonusDmg_carrier",
            "damageResist_stasisResist",
            "passiveBonus_multiTargetAmount",
        };

        /// <summary>
        /// Context-valued keys, including "weaponBoost_damageMatrix" and "passiveBonus_boost",
        /// which BoostComponentObjectContext also lists.
        /// </summary>
        private static string[] contextKeys = new string[]
        {
            "cost",
            "refund",
            "cur",
            "cb",
            "rarityType",
            "consumableContext",
            "invCategoryData",
            "creatorType",
            "equipRestrictionType",
            "numEquipped",
            "numFree",
            "finalItemType",
            "completedItem",
            "modifiersArray",
            "damageResist_resistance",
            "passiveBonus_boost",
            "weaponBoost_damageMatrix",
            "stackingBonuses",
        };

        public override string ObjectType
        {
            get { return "component-object"; }
        }

        /// <summary>
        /// Shared static array, not a copy.
        /// </summary>
        public override string[] StringKeys
        {
            get { return stringKeys; }
        }

        public override string[] IntKeys
        {
            get { return intKeys; }
        }

        public override string[] FloatKeys
        {
            get { return floatKeys; }
        }

        public override string[] ContextKeys
        {
            get { return contextKeys; }
        }
    }
}
