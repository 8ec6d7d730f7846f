/*
 * Declares weapon records as an ObjectContext with long static lists of string, integer, float and
 * context keys, under the tag "weapon-object", and no custom parse step. Unlike the other contexts
 * here, its integer list is not a plain literal. It is built by joining a shared list from
 * CommonProps with the weapon's own names. All lists are static, so every instance returns the
 * same arrays.
 */
using Lib.Core.Data;
using Lib.Core.Utils;

namespace Game {
    public class WeaponObjectContext : Data.ObjectContext {
        #region Constructors

        public WeaponObjectContext() : base() {}
        public WeaponObjectContext(string n) : base(n) {}
        public WeaponObjectContext(NOOP noop) : base(noop) {}

        #endregion

        #region Static fields
        /// <summary>
        /// firingWarningString is the only string key here that PersistentWeaponObjectContext does
        /// not also declare.
        /// </summary>
        static string[] stringKeys = {
            "name", "tag", "type", "race", "filter", "category", "soundLookup", "targetted", "hitTargetOnly", "boostCategory", "visual",
            "visualFriendly", "equipSlotRestriction", "equipCategoryRestriction", "aoeType", "techType", "rootPath", "dependsOn", "charging",
            "upgradesTo", "weaponType", "description", "shortDescription", "descriptor", "blueprintType", "rotateddescriptor", "iconAtlas", "iconSprite",
            "blueprinticonSprite", "miniIconSprite", "stats", "keyStats", "commonStats", "nameAndLevel", "invCategory",
            "equipHullCategoryRestriction", "equipHullTypeRestriction", "equipFactionRestriction",
            "firingWarningString",

            "stackingBonusType",
        };
        /// <summary>
        /// This list is built once, when the type is initialized. Changing the shared
        /// CommonProps.COMP_INT_KEYS changes the integer keys of this class, but not those of
        /// PersistentWeaponObjectContext, whose integer list is a literal.
        /// </summary>
        static string[] intKeys = ArrayUtils.Join(CommonProps.COMP_INT_KEYS, "max", "mass", "level", "objectorder", "health", "healthMin", "healthMax", "maxFleetMass", "power", "rarity", "aoeSize", "rangeProj", "deviation", "fireAtWill", "dps", "expProximity", "expTargetRange", "minModuleLevel", "speed",
                                          "maxMass", "xp", "chainAmount", "piercingAmount",
                                          "armor_health", "armor_resistance",
                                          "stackingBonusCount");
        static string[] floatKeys = { "dpsRatio", "burstDuration", "damagePerShot", "shotsPerBurst", "delayBeforeFire", "delayAfterFire", "expRadiusModifier", "rangeMin", "rangeMax",
            "statusEffect_stasisAmountSpeed", "statusEffect_stasisAmountSideSpeed", "statusEffect_stasisAmountRearSpeed", "statusEffect_stasisAmountTurnSpeed",
            "statusEffect_statusDuration",
        };
        /// <summary>
        /// These context names match the first eleven and the last entry of
        /// PersistentWeaponObjectContext's list; that class adds four more in between.
        /// </summary>
        static string[] contextKeys = { "cost", "repair", "refund", "cur", "cb", "rarityType", "boostType", "consumableContext", "invCategoryData", "creatorType", "equipRestrictionType",
            "stackingBonuses",
        };

        #endregion

        #region Properties

        public override string ObjectType { get { return "weapon-object"; } }
        public override string[] StringKeys { get { return stringKeys; } }
        public override string[] IntKeys { get { return intKeys; } }
        public override string[] FloatKeys { get { return floatKeys; } }
        public override string[] ContextKeys { get { return contextKeys; } }

        #endregion
    }
}
