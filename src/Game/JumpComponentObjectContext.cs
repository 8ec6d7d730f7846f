/*
 * Describes jump components as an ObjectContext named "jumpcomponent-object". Its string list
 * joins three local keys with CommonProps.COMP_STRING_KEYS, and its int list is the only one in
 * this document joining three arrays: CommonProps.COMP_INT_KEYS, CommonProps.JUMP_INT_KEYS and a
 * local list. The float list is empty, and the constructors only forward to the base.
 */
using Game.Data;
using Lib.Engine.GameData;
using Lib.Core.Data;
using Lib.Core.Utils;

namespace Game
{
    public class JumpComponentObjectContext : ObjectContext
    {
        public JumpComponentObjectContext() : base() { }
        public JumpComponentObjectContext(string n) : base(n) { }
        public JumpComponentObjectContext(NOOP noop) : base(noop) { }

        private static string[] stringKeys = ArrayUtils.Join<string>(new string[] {
            "carrierBoost",
            "carrierBoost_type",
			"stackingBonusType"
        }, CommonProps.COMP_STRING_KEYS);

        /// <summary>
        /// Holds both "carrierBoost_rangeMax" and "carrierBoostRange"; the second spelling is the
        /// one HullObjectContext also uses.
        /// </summary>
        private static string[] intKeys = ArrayUtils.Join<string>(
            CommonProps.COMP_INT_KEYS,
            CommonProps.JUMP_INT_KEYS,
            new string[]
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
			"xp",
			"carrierBoost_rangeMax",
			"carrierBoostRange",
			"stackingBonusCount"
        });

        /// <summary>
        /// Empty, so FloatKeys returns a zero-length array.
        /// </summary>
        private static string[] floatKeys = new string[]
        {

        };

        /// <summary>
        /// "abilities" is a context key only in this class.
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
            "abilities",
            "repair",
            "equipRestrictionType",
            "numEquipped",
            "numFree",
            "finalItemType",
            "completedItem",
            "modifiersArray",
            "stackingBonuses",
        };

        public override string ObjectType
        {
            get { return "jumpcomponent-object"; }
        }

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
