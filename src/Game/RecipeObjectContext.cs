/*
 * Describes recipes as an ObjectContext whose CustomParse acts only on records tagged "Recipe". It
 * links the product and expands the consecutive part1, part2, ... entries of the raw data into
 * RecipeIngredientObjectContext children of the parts list. It also picks one cost resource to
 * show as a single cost. Reads mix stored values (tag, product, type, the cost context) with raw
 * data keys, so it works only with values already stored when it runs.
 */
using System;
using System.Collections.Generic;
using Lib.Core.Utils;
using Lib.Engine.GameData;
using Game.Data;

namespace Game
{
    public class RecipeObjectContext : Data.ObjectContext, Data.GameState.IParseCustom {
    #region Constructors

        public RecipeObjectContext() : base()                   { }
        public RecipeObjectContext(string n) : base(n)          { }
        public RecipeObjectContext(Lib.Core.Data.NOOP noop) : base(noop) { }

    #endregion

    #region Static fields
        static string[] stringKeys = { 
			"type", "tag", "filter", "dependsOn",
			"product", "category",
			"description", "rootPath", "name", "nameAndLevel", "recipeDisplayItem",
			"invCategory"
		};
        static string[] intKeys = { 
			"objectorder", "softCap", "deprecated", "singleCostValue", "sortOrder",
			"productNum", "level"
		};
        static string[] floatKeys = { };
        static string[] contextKeys = { 
			"cur", "cb", "productType", "part1Type", "consumableInstance", "parts",
			"cost", "finalItemType", "invCategoryData", "singleCostAmount", "singleCostType", "creatorType", "baseCost"
		};

    #endregion

    #region Properties

        public override string ObjectType { get { return "recipe-object"; } }
        public override string[] StringKeys { get { return stringKeys; } }
        public override string[] IntKeys { get { return intKeys; } }
        public override string[] FloatKeys { get { return floatKeys; } }
        public override string[] ContextKeys { get { return contextKeys; } }

    #endregion

    #region Custom parse support

        public void CustomParse(Dictionary<string, object> data, Dictionary<string, Func<object, object>> modifiers) {
            // Any other tag, or a missing one, skips every step below.
            if (GetValueOrElse("tag", string.Empty) == "Recipe") {
                string product;
                if (TryGetValue("product", out product) && !string.IsNullOrEmpty(product)) {
                    this["productType"] = ">!/objects." + product;
                }

                // Parse part 1, 2, 3
                if (data.ContainsKey("part1")) {
                    // Get returns the existing parts list, or uses this factory to build an empty
                    // ContextList named "parts".
                    Func<Context> delProto = ()=>new ContextList("parts");
                    Context parts = Get("parts", delProto);

                    var i = 1;
                    // Parts must be numbered without gaps: with part1, part2 and part4, only the
                    // first two are read.
                    while(data.ContainsKey("part"+i)) {
                        // Children are keyed from "0", while a child created here is named from
                        // "1", so part1 lands at key "0".
                        var partInfoContext = parts.Get((i-1).ToString(), ()=>new RecipeIngredientObjectContext(i.ToString()));

                        // Each value must read name:count. "Iron:5" gives typeName "Iron", type
                        // ">!/objects.Iron" and quantity 5, while a missing or non-integer count
                        // makes this throw.
                        string part = data["part"+i].ToString();
                        string[] split = part.Split(':');
                        partInfoContext["typeName"] = split[0];
                        partInfoContext["type"] = StringUtil.EmptyStringBuilder.Append(">!/objects.").Append(split[0]).ToString();
                        partInfoContext["quantity"] = int.Parse( split[1] );

                        i++;
                    }
                }   
                
                if (data.ContainsKey("cost")) {
                    // By default the shown cost is Ore, pointing at the Ore entry of this record's
                    // own cost, and singleCostValue 0 marks that no non-zero cost was found.
                    string type = GetValueOrElse("type", string.Empty);
                    this["singleCostType"] = ">!/objects.Ore";
                    this["singleCostAmount"] = "[/objects." + type + ".cost.Ore]";
                    this["singleCostValue"] = 0;

                    Context cost = Get("cost");
                    var keys = cost.Keys;
                    // The first key other than Time with a non-zero value replaces the default and
                    // sets singleCostValue to 1, and later keys are ignored. With type "X" and
                    // cost Time 30, Ore 0, Crystal 50 enumerated in that order, the result is
                    // ">!/objects.Crystal" and "[/objects.X.cost.Crystal]".
                    foreach (var key in keys) {
                        if (key != "Time") {
                            int costValue = cost.GetValueOrElse(key, 0);
                            if (costValue != 0) {
                                this["singleCostType"] = ">!/objects." + key;
                                this["singleCostAmount"] = "[/objects." + type + ".cost." + key + "]";
                                this["singleCostValue"] = 1;
                                break;
                            }
                        }
                    }
                }
            }
        }

    #endregion
    }
}
