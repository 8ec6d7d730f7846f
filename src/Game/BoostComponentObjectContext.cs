/*
 * Describes boost components, the widest key set among the component contexts here: besides the
 * general item keys it covers speed, weapon and carrier boosts, passive bonuses, stasis effects
 * and death effects. Each of the four lists is built once through ArrayUtils.Join, which combines
 * a local literal with a CommonProps array. The overridden properties return these shared static
 * arrays, and the three constructors only forward to ObjectContext, so construction does no
 * per-instance key work.
 */
using Game.Data;
using Lib.Engine.GameData;
using Lib.Core.Data;
using Lib.Core.Utils;

namespace Game
{
    public class BoostComponentObjectContext : ObjectContext
    {
        /// <summary>
        /// Each constructor only passes its argument to the matching ObjectContext constructor.
        /// </summary>
        public BoostComponentObjectContext() : base() { }
        public BoostComponentObjectContext(string n) : base(n) { }
        public BoostComponentObjectContext(NOOP noop) : base(noop) { }

        /// <summary>
        /// Local keys followed by CommonProps.DEATH_EFFECT_STRING_KEYS; the "speedBoost_",
        /// "weaponBoost_" and "carrierBoost_" prefixes group keys by boost family, and the same
        /// prefixes recur in the int, float and context lists.
        /// </summary>
        private static string[] stringKeys = ArrayUtils.Join<string>(new string[] {
            "name",
            "tag",
            "type",
            "race",
            "filter",
            "rootPath",
            "dependsOn",
            "descriptor",
            "techType",
            "category",
            "equipSlotRestriction",
            "equipCategoryRestriction",
            "visible",
            "effects",
            "description",
            "shortDescription",
            "iconAtlas",
            "iconSprite",
            "blueprinticonSprite",
            "miniIconSprite",
            "stats",
            "boostCategory",
            "statusModifier",
            "speedBoost_massType",
            "weaponBoost_massType",
            "carrierBoost_type",
			"specialCategory",
			"specialCategorySubType",
            "keyStats",
            "commonStats",
            "nameAndLevel",
            "invCategory",
            "equipHullCategoryRestriction",
            "equipHullTypeRestriction",
			"equipFactionRestriction",
            "modifiers",
            "stackingBonusType"
        }, CommonProps.DEATH_EFFECT_STRING_KEYS);

        /// <summary>
        /// Whole-number boost amounts live here, for example "speedBoost_speed"; each speedBoost_
        /// and weaponBoost_ int key has a float counterpart ending in "Percent" in floatKeys, so a
        /// boost can carry both an absolute and a percentage figure.
        /// </summary>
        private static string[] intKeys = ArrayUtils.Join<string>(CommonProps.COMP_INT_KEYS, new string[]
		{
            "speedBoost_speed",
            "speedBoost_sideSpeed",
            "speedBoost_rearSpeed",
            "speedBoost_accel",
            "speedBoost_rotation",
            "weaponBoost_rangeMin",
            "weaponBoost_rangeMax",
            "weaponBoost_speed",
            "weaponBoost_delayBeforeFire",
            "weaponBoost_delayAfterFire",
            "weaponBoost_shotsPerBurst",
            "weaponBoost_burstDuration",
            "weaponBoost_aoeSize",
            "weaponBoost_deviation",
            "carrierBoost_rangeMax",
            "canStackSpecial",
            "level",
            "objectorder",
			"minModuleLevel",
			"globalStorage",
			"globalAmberStorage",
			"rarity",
			"power",
			"mass",
			"health",
			"healthMin",
            "healthMax",
            "max",
			"xp",
			"maxFleetMass",
			"armor_health",
			"stackingBonusCount"
        });

        /// <summary>
        /// Percent variants, passive bonus multipliers, the "passiveBonus_bonusDmg_" entries (one
        /// per listed name such as corvette or carrier) and stasis figures, followed by
        /// CommonProps.DEATH_EFFECT_FLOAT_KEYS; "weaponBoost_damagePerShot" and
        /// "weaponBoost_penetrationMod" are float-only with no int partner.
        /// </summary>
        private static string[] floatKeys = ArrayUtils.Join<string>(new string[] {
            "stealRatio",
            "speedBoost_speedPercent",
            "speedBoost_sideSpeedPercent",
            "speedBoost_rearSpeedPercent",
            "speedBoost_accelPercent",
            "speedBoost_rotationPercent",
            "weaponBoost_damagePerShot",
			"weaponBoost_penetrationMod",
            "weaponBoost_rangeMinPercent",
            "weaponBoost_rangeMaxPercent",
            "weaponBoost_speedPercent",
            "weaponBoost_damagePerShotPercent",
            "weaponBoost_delayBeforeFirePercent",
            "weaponBoost_delayAfterFirePercent",
            "weaponBoost_shotsPerBurstPercent",
            "weaponBoost_burstDurationPercent",
            "weaponBoost_aoeSizePercent",
            "weaponBoost_deviationPercent",
			"passiveBonus_rangeBoost",
			"passiveBonus_thrusterBoost",
			"passiveBonus_armorBoost",
			"passiveBonus_dpsBoost",
			"passiveBonus_moduleDamageBoost",
			"passiveBonus_shipDamageBoost",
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
            "passiveBonus_multiTargetAmount",
            "damageResist_stasisResist",
            "statusEffect_stasisAmountSpeed",
            "statusEffect_stasisAmountSideSpeed",
            "statusEffect_stasisAmountRearSpeed",
            "statusEffect_stasisAmountTurnSpeed",
            "statusEffect_statusDuration",
        }, CommonProps.DEATH_EFFECT_FLOAT_KEYS);

        /// <summary>
        /// Nested-context keys plus CommonProps.DEATH_EFFECT_CONTEXT_KEYS;
        /// "weaponBoost_damageMatrix", "passiveBonus_boost" and "carrierBoostItem" are the
        /// boost-specific entries.
        /// </summary>
        private static string[] contextKeys = ArrayUtils.Join<string>(new string[] {
            "cost",
            "refund",
            "weaponBoost_damageMatrix",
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
            "passiveBonus_boost",
            "damageResist_resistance",
            "repair",
            "armor_resistance",
            "carrierBoostItem",
            "stackingBonuses",
        }, CommonProps.DEATH_EFFECT_CONTEXT_KEYS);

        /// <summary>
        /// A type name distinct from the generic "component-object", so boosts report their own
        /// kind.
        /// </summary>
        public override string ObjectType
        {
            get { return "boost-component-object"; }
        }

        /// <summary>
        /// Each property returns the static array itself, so all boost instances see one shared
        /// list.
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
