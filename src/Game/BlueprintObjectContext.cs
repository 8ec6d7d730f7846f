/*
 * Describes blueprint objects as an ObjectContext with the type name "blueprint-object" and four
 * static key lists sorted by value kind. Unlike the component contexts, each list is a plain
 * literal with no CommonProps array joined in, so every key a blueprint declares is visible in
 * this class. The constructors only forward to the base.
 */
using Game.Data;
using Lib.Engine.GameData;
using Lib.Core.Data;
using Lib.Core.Utils;

namespace Game
{
	public class BlueprintObjectContext : ObjectContext
	{
		public BlueprintObjectContext() : base() { }
        public BlueprintObjectContext(string n) : base(n) { }
        public BlueprintObjectContext(NOOP noop) : base(noop) { }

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
			"researchGroup",
            "blueprintType",
            "blueprintTypeStr",
            "iconAtlas",
			"iconSprite",
            "miniIconSprite",
            "nameAndLevel",
            "invCategory",
            "modifiers",
        };

		/// <summary>
		/// Besides the shared item stats, this list holds "pieces", "equipToIcon" and
		/// "blueprintVersion".
		/// </summary>
		private static string[] intKeys = new string[]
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
            "equipToIcon",
            "blueprintVersion",
		};

		private static string[] floatKeys = new string[]
		{
			"stealRatio",
		};

		/// <summary>
		/// Context-valued keys; "instance" appears only in this class among the contexts in this
		/// document.
		/// </summary>
		private static string[] contextKeys = new string[]
		{
			"cost",
			"completedItem",
            "cur",
            "cb",
            "rarityType",
            "instance",
            "invCategoryData",
            "finalItemType",
            "equipRestrictionType",
            "modifiersArray",
		};

		public override string ObjectType 
		{
			get { return "blueprint-object"; }
		}

		/// <summary>
		/// Hands back the shared static array, not a copy.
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
