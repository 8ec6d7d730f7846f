/*
 * Describes production modules as an ObjectContext named "production-module-object", with four
 * static literal key lists grouped by value kind and returned as-is by the overridden properties.
 * The lists are those of CommerceModuleObjectContext minus "nameAndLevel", "instantOnlyCost" and
 * "requiredUpgradePoints", so a key meant for both module kinds has to be added in both classes.
 * The constructors only forward to the base.
 */
using Game.Data;
using Lib.Engine.GameData;
using Lib.Core.Data;
using Lib.Core.Utils;

namespace Game
{
    public class ProductionObjectContext : ObjectContext
    {
        public ProductionObjectContext() : base() { }
        public ProductionObjectContext(string n) : base(n) { }
        public ProductionObjectContext(NOOP noop) : base(noop) { }

        private static string[] stringKeys = new string[] {
            "name",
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
            "requiresGameFlag",
		};

        /// <summary>
        /// Slot counts such as "turretslots" and "hangarslots" are ints here, matching the names
        /// HullObjectContext uses.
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
        };

        private static string[] floatKeys = new string[] 
        {
            "stealRatio",
        };

        /// <summary>
        /// A plain "max" is a context key here while "max1" to "max5" are ints; "upgradeStats" and
        /// "upgradesTo" are context-valued too.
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
            get { return "production-module-object"; }
        }

        /// <summary>
        /// Each property returns the static array itself, shared by every instance.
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
