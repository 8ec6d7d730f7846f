/*
 * Describes techs as an ObjectContext named "tech-object" and implements IParseCustom to derive
 * the object references "finalItemType", "researchItem" and "completedItem". CustomParse reads
 * "type" and "discoverRecipes" from values already stored on this context rather than from the raw
 * data, so it sees only what is already stored there when it runs.
 */
using System;
using System.Collections.Generic;
using Game.Data;
using Lib.Engine.GameData;
using Lib.Core.Data;
using Lib.Core.Utils;
using Game.Data.GameState;

namespace Game
{
    public class TechObjectContext : ObjectContext, IParseCustom
    {
        public TechObjectContext() : base() { }
        public TechObjectContext(string n) : base(n) { }
        public TechObjectContext(NOOP noop) : base(noop) { }

        private static string[] stringKeys = new string[]
        {
            "name",
			"tag",
			"type",
			"race",
            "filter",
            "rootPath",
            "dependsOn",
            "level",
            "techType",
            "video",
            "descriptor",
            "researchGroup",
            "iconAtlas",
            "iconSprite",
            "stats",
            "miniIconSprite",
            "platforms",
			"nameAndLevel",
			"discoverRecipes",
			"researchTabCategory",
            "researchSubCategory",
        };

        private static string[] intKeys = new string[]
        {
			"level",
            "objectorder",
			"rarity",
			"max",
			"xp",
			"techVersion",
            "equipToIcon",
        };

        private static string[] floatKeys = new string[]
        {

        };

        private static string[] contextKeys = new string[]
        {
            "refund",
            "cost",
            "researchItem",
            "completedItem",
            "cur",
            "cb",
			"rarityType",
			"finalItemType",
			"baseCost",
			"discount"
        };

        public override string ObjectType
        {
            get { return "tech-object"; }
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

        public void CustomParse(Dictionary<string, object> data, Dictionary<string, Func<object, object>> modifiers)
        {
            string type = GetValueOrElse<string>("type", string.Empty);
            string finalItemType;
            string discoveredItem;
            // With a non-empty "discoverRecipes", say "Foo", finalItemType becomes
            // ">!/objects.Foo.finalItemType" while researchItem and completedItem get
            // ">!/objects.Foo" without the suffix.
            if (TryGetValue<string>("discoverRecipes", out discoveredItem) && !string.IsNullOrEmpty(discoveredItem))
            {
                finalItemType = ">!/objects." + discoveredItem;
				this["finalItemType"] = finalItemType + ".finalItemType";
            }
            else
            {
				// Drops the first four characters of type, so "abcdLaser" gives
				// ">!/objects.Laser"; a type shorter than four characters, including the empty
				// default when none is stored, makes Substring throw ArgumentOutOfRangeException.
				finalItemType = ">!/objects." + type.Substring(4);
				this["finalItemType"] = finalItemType;
            }

            // In this fallback branch all three keys end up with the same path.
            this["researchItem"] = finalItemType;
            this["completedItem"] = finalItemType;
        }
    }
}
