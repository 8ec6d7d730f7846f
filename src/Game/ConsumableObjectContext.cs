/*
 * Defines consumable records as an ObjectContext that also implements IParseCustom, so it can
 * derive further fields from values already stored. CustomParse writes link strings prefixed
 * ">!/objects." for the product and the first part, gives consumableInstance a default link, and
 * zeroes the two market counters. The static key arrays list which names are strings, integers or
 * contexts, and every instance shares them.
 */
using System;
using System.Collections.Generic;
using Game.Data;

namespace Game {
	public class ConsumableObjectContext : Data.ObjectContext, Data.GameState.IParseCustom {

	public ConsumableObjectContext() : base() {}
	public ConsumableObjectContext(string n) : base(n) {}
	public ConsumableObjectContext(Lib.Core.Data.NOOP noop) : base(noop) { }
    static string[] stringKeys = { 
			"type", "tag", "filter", "dependsOn",
			"part1", "part2", "part3", "product",
			"name", "nameAndLevel", "description",
            "shortDescription", "rootPath", "invCategory", "discoverRecipes",
			"acquisitionInfo", "fleetShowType"
		};
        static string[] intKeys = { 
			"objectorder", "softCap", "rarity", "fleetShowTarget",
			"level", "deprecated", "equipToIcon"
		};
        static string[] floatKeys = { };
        static string[] contextKeys = { 
			"cur", "cb", "productType", "part1Type", 
			"consumableInstance", "rarityType", "finalItemType", "invCategoryData",
			"inMarketCount", "inMarketList", "inPeakPlayCount", "inPeakPlayList" 
		};

#region Properties

        public override string ObjectType { get { return "consumable-object"; } }
        public override string[] StringKeys { get { return stringKeys; } }
        public override string[] IntKeys { get { return intKeys; } }
        public override string[] FloatKeys { get { return floatKeys; } }
        public override string[] ContextKeys { get { return contextKeys; } }

#endregion

#region Custom parse support

        /// <summary>
        /// The product link comes from product when it is set and non-empty, otherwise from type;
        /// if both are missing or empty, productType is left untouched. Example: product "Shield"
        /// gives "&gt;!/objects.Shield".
        /// </summary>
        public void CustomParse(Dictionary<string, object> data, Dictionary<string, Func<object, object>> modifiers) {
            string productPath;
            if (TryGetValue("product", out productPath) && !string.IsNullOrEmpty(productPath)) {
                this["productType"] = ">!/objects." + productPath;
            } else {
                string productType;
                if (TryGetValue("type", out productType) && !string.IsNullOrEmpty(productType)) {
                    this["productType"] = ">!/objects." + productType;
                }
            }

            // Only the text before the first colon names the part, so "Alloy:4" gives part1Type
            // ">!/objects.Alloy"; a value with no colon is used whole.
            string part1 = GetValueOrElse("part1", string.Empty);
            if (!string.IsNullOrEmpty(part1)) {
                string[] split = part1.Split(':');
                string part1Type = split[0];
                this["part1Type"] = ">!/objects." + part1Type;
            }

            // The raw value is cast to string, so the default link is written when the field is
            // absent or holds an empty string.
            var instance = GetRawValue("consumableInstance");
            if (instance == null || string.IsNullOrEmpty((string)instance)) {
                this["consumableInstance"] = ">!/static.consumable";
            }

            // Both counters are reset to zero on every call, whatever was parsed before.
            this["inMarketCount"]   = 0;
            this["inPeakPlayCount"] = 0;
        }

#endregion
    }
}
