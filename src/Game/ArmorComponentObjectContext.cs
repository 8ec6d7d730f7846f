/*
 * Describes armor components as an ObjectContext: a fixed object-type name plus four static key
 * lists, grouped by the kind of value each key holds (string, int, float, nested context). The
 * three constructors only forward to the base, and the overridden properties return the shared
 * lists, so every instance reports the same keys. Two of the lists are built from CommonProps
 * arrays through ArrayUtils.Join when the class's static fields initialize.
 */
using Game.Data;
using Lib.Engine.GameData;
using Lib.Core.Data;
using Lib.Core.Utils;

namespace Game
{
    public class ArmorComponentObjectContext : ObjectContext
	{
        public ArmorComponentObjectContext() : base() { }
        public ArmorComponentObjectContext(string n) : base(n) { }
        public ArmorComponentObjectContext(NOOP noop) : base(noop) { }

		/// <summary>
		/// Written out in full, with no CommonProps array merged in; it carries the armor-specific
		/// "armor_category" next to the general item keys.
		/// </summary>
		private static string[] stringKeys = new string[]
		{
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
            "armor_category",
            "keyStats",
            "commonStats",
            "nameAndLevel",
            "invCategory",
            "boostCategory",
            "equipHullCategoryRestriction",
            "equipHullTypeRestriction",
			"equipFactionRestriction",
            "modifiers",
            "stackingBonusType"
        };

		/// <summary>
		/// Combines CommonProps.COMP_INT_KEYS with the armor list; "armor_health" is the
		/// armor-specific int key.
		/// </summary>
		private static string[] intKeys = ArrayUtils.Join<string>(CommonProps.COMP_INT_KEYS, new string[]
		{
			"level",
			"objectorder",
			"mass",
			"minModuleLevel",
			"max",
			"power",
			"health",
            "healthMin",
            "healthMax",
			"rarity",
			"armor_health",
			"cargo_capacity",
			"xp",
			"stackingBonusCount"
        });

        private static string[] floatKeys = ArrayUtils.Join<string>(new string[] {
			"stealRatio",
			"damageResist_stasisResist"
        }, CommonProps.BONUS_RES_FLOAT_KEYS);

		/// <summary>
		/// Keys whose values are nested contexts; "armor_resistance" and "damageResist_resistance"
		/// are listed here rather than among the float keys.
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
            "armor_resistance",
            "repair",
            "stackingBonuses",
        };

		public override string ObjectType 
		{
            get { return "armor-component-object"; }
		}

		/// <summary>
		/// Returns the static array itself, not a copy, so all instances share it.
		/// </summary>
		public override string[] StringKeys
		{
			get
			{
				return stringKeys;
			}
		}

		public override string[] IntKeys
		{
			get
			{
				return intKeys;
			}
		}

		public override string[] FloatKeys
		{
			get
			{
                return floatKeys;
			}
		}

		public override string[] ContextKeys
		{
			get 
			{
				return contextKeys;
			}
		}
	}
}
