/*
 * Describes commerce modules as an ObjectContext named "commerce-module-object", with four static
 * literal key lists grouped by value kind. Its lists match ProductionObjectContext except for the
 * extra string key "nameAndLevel" and the int keys "instantOnlyCost" and "requiredUpgradePoints",
 * so a change meant for both module kinds must be made in both classes. The constructors only
 * forward to the base.
 */
using Game.Data;
using Lib.Engine.GameData;
using Lib.Core.Data;
using Lib.Core.Utils;

namespace Game
{
    public class CommerceModuleObjectContext : ObjectContext
    {
        public CommerceModuleObjectContext() : base() { }
        public CommerceModuleObjectContext(string n) : base(n) { }
        public CommerceModuleObjectContext(NOOP noop) : base(noop) { }

        /// <summary>
        /// Includes layout entries such as "gridSize", "slots" and "slotTypes" that the component
        /// contexts do not list.
        /// </summary>
        private static string[] stringKeys = new string[] {
            "name",
			"nameAndLevel",
            "tag",
            "type",
            "dependsOn",
            "description",
            "shortDescription",
            "rootPath",
            "filter",
            "friendlyName",
            "descriptor",
            "rotateddescriptor",
            "techType",
            "category",
            "equipCategory",
            "slots",
            "gridSize",
            "slotTypes",
            "iconAtlas",
            "iconSprite",
            "largeIconAtlas",
            "largeIconSprite",
            "miniIconSprite",
            "stats",
            "upgradeNewSlots",
            "produces",
            "keyStats",
            "commonStats",
            "requiresGameFlag"
        };

        /// <summary>
        /// The numbered "max1" to "max5" entries are ints here, while a plain "max" is listed among
        /// the context keys instead.
        /// </summary>
        private static string[] intKeys = new string[]
        {
            "health",
            "healthMin",
            "healthMax",
            "maxFleetMass",
            "maxMass",
            "objectorder",
            "numSlots",
            "nodeAmount",
            "cargo_capacity",
            "rate",
            "mass",
            "max1",
            "max2",
            "max3",
            "max4",
            "max5",
            "level",
            "aoeDamage",
            "xp",
            "turretslots",
            "armorslots",
            "shieldslots",
            "specialslots",
            "hangarslots",
            "resistanceslots",
            "moduleVersion",
			"instantOnlyCost",
			"requiredUpgradePoints",
        };

        private static string[] floatKeys = new string[] 
        {
             "stealRatio",
        };

        /// <summary>
        /// Nested-context keys; "upgradeStats" and "upgradesTo" appear only in the two module
        /// contexts.
        /// </summary>
        private static string[] contextKeys = new string[] 
        {
            "cost",
            "repair",
            "refund",
            "upgradeStats",
            "upgradesTo",
            "cur",
            "cb",
            "max",
        };

        public override string ObjectType
        {
            get { return "commerce-module-object"; }
        }

        /// <summary>
        /// Returns the shared static array rather than a copy.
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
