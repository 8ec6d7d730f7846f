/*
 * Describes shield components as an ObjectContext named "shield-component-object". Its string list
 * is written out in full, its int list joins CommonProps.COMP_INT_KEYS with shield keys through
 * ArrayUtils.Join, and its float and context lists are short literals. All four are static and
 * returned as-is, so every instance shares them, and the three constructors only forward to
 * ObjectContext.
 */
using Game.Data;
using Lib.Engine.GameData;
using Lib.Core.Data;
using Lib.Core.Utils;

namespace Game
{
    public class ShieldComponentObjectContext : ObjectContext
    {
        /// <summary>
        /// Constructors only forward their argument to ObjectContext.
        /// </summary>
        public ShieldComponentObjectContext() : base() { }
        public ShieldComponentObjectContext(string n) : base(n) { }
        public ShieldComponentObjectContext(NOOP noop) : base(noop) { }

        /// <summary>
        /// Adds "shield_massType", "shield_category", "visual" and the "specialCategory" pair to
        /// the general component keys.
        /// </summary>
        private static string[] stringKeys = new string[] {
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
            "blueprintType",
            "iconAtlas",
            "iconSprite",
            "blueprinticonSprite",
            "miniIconSprite",
            "stats",
            "shield_massType",
			"shield_category",
			"specialCategory",
			"specialCategorySubType",
			"blueprintType",
            "keyStats",
            "commonStats",
            "nameAndLevel",
			"visual",
            "invCategory",
            "equipHullCategoryRestriction",
            "equipHullTypeRestriction",
			"equipFactionRestriction",
            "modifiers",
            "stackingBonusType"
        };

        /// <summary>
        /// The "shield_" entries are whole numbers here: health, recharge rate and delay, and the
        /// overload hit count, time and duration.
        /// </summary>
        private static string[] intKeys = ArrayUtils.Join<string>(CommonProps.COMP_INT_KEYS, new string[] {
            "canStackSpecial",
            "shield_health",
            "shield_rechargeRate",
            "shield_rechargeDelay",
            "shield_overloadHits",
            "shield_overloadTime",
            "shield_overloadedDuration",
            "level",
			"objectorder",
			"minModuleLevel",
			"rarity",
			"mass",
            "max",
            "power",
            "health",
            "healthMin",
            "healthMax",
			"xp",
			"stackingBonusCount"
        });

        /// <summary>
        /// Only "stealRatio"; none of the shield figures is a float.
        /// </summary>
        private static string[] floatKeys = new string[]
        {
            "stealRatio",
        };

        /// <summary>
        /// "shield_damageratio" is context-valued, unlike the other "shield_" keys.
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
            "shield_damageratio",
            "repair",
            "stackingBonuses",
        };

        public override string ObjectType
        {
            get { return "shield-component-object"; }
        }

        /// <summary>
        /// Returns the shared array, not a copy.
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
