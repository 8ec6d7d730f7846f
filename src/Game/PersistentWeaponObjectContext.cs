/*
 * Declares persistent weapon records as an ObjectContext with long lists of string, integer, float
 * and context keys and no custom parse step. The lists closely track those of WeaponObjectContext
 * but are written out in full. Here the integer list is a literal rather than a join with
 * CommonProps.COMP_INT_KEYS, and the context list adds four entries. The arrays are static, so all
 * instances share them.
 */
using Game.Data;
using Lib.Core.Data;
using Lib.Engine.GameData;

namespace Game {
	public class PersistentWeaponObjectContext : Data.ObjectContext {
        #region Constructors

        public PersistentWeaponObjectContext() : base() {}
        public PersistentWeaponObjectContext(string n) : base(n) {}
        public PersistentWeaponObjectContext(NOOP noop) : base(noop) {}

        #endregion

        #region Static fields
        /// <summary>
        /// Compared with WeaponObjectContext, this list adds prefix and lacks firingWarningString;
        /// C# allows the trailing comma.
        /// </summary>
        static string[] stringKeys = {
            "name", "tag", "type", "race", "filter", "category", "soundLookup", 
			"targetted", "hitTargetOnly", "boostCategory", "visual", "visualFriendly", 
			"equipSlotRestriction", "equipCategoryRestriction", "aoeType", "techType", "rootPath", "dependsOn", "charging", 
			"upgradesTo", "weaponType", "description", "shortDescription", "descriptor", "blueprintType", "rotateddescriptor",
			"iconAtlas", "iconSprite", "blueprinticonSprite", "miniIconSprite", "stats", "keyStats", "commonStats", "nameAndLevel", 
			"invCategory", "equipHullCategoryRestriction", "equipHullTypeRestriction", "equipFactionRestriction", "prefix",
			
			"stackingBonusType",
        };
        /// <summary>
        /// Besides the weapon's own integer names, this list adds equipToIcon and sortOrder. The
        /// names WeaponObjectContext takes from CommonProps.COMP_INT_KEYS are not pulled in here.
        /// </summary>
        static string[] intKeys = {
			"max", "mass", "level", "objectorder", "health", "healthMin", "healthMax", "maxFleetMass", "power", "rarity", "aoeSize", "rangeProj", "deviation", "fireAtWill", "dps", 
			"expProximity", "expTargetRange", "minModuleLevel", "speed", "maxMass", "xp", "chainAmount", "piercingAmount",
			"equipToIcon", "armor_health", "armor_resistance", "sortOrder",
			"stackingBonusCount"
        };
        /// <summary>
        /// These names match WeaponObjectContext's float list one for one.
        /// </summary>
        static string[] floatKeys = { 
			"dpsRatio", "burstDuration", "damagePerShot", "shotsPerBurst", "delayBeforeFire", "delayAfterFire", "expRadiusModifier", "rangeMin", "rangeMax", 
			"statusEffect_stasisAmountSpeed", "statusEffect_stasisAmountSideSpeed", "statusEffect_stasisAmountRearSpeed", "statusEffect_stasisAmountTurnSpeed", "statusEffect_statusDuration"
        };
        /// <summary>
        /// The first eleven names and stackingBonuses match WeaponObjectContext's context list.
        /// </summary>
        static string[] contextKeys = { 
			"cost", "repair", "refund", "cur", "cb", "rarityType", "boostType", "consumableContext", "invCategoryData", "creatorType", "equipRestrictionType",
			// additions specific to PersistentWeaponObject
			"numEquipped", "numFree", "finalItemType",
			"completedItem",
			
			"stackingBonuses",
		};

        #endregion

        #region Properties

        public override string ObjectType { get { return "persistentweapon-object"; } }
        public override string[] StringKeys { get { return stringKeys; } }
        public override string[] IntKeys { get { return intKeys; } }
        public override string[] FloatKeys { get { return floatKeys; } }
        public override string[] ContextKeys { get { return contextKeys; } }

        #endregion
    }
}
