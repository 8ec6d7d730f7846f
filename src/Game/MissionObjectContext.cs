/*
 * Describes missions as an ObjectContext named "mission-object" and implements IParseCustom to
 * split a combined "item" entry into two derived values. The static lists hold mission settings,
 * with "item" declared as a string key and its two results, "itemType" and "itemCount", declared
 * as a context key and an int key. CustomParse reads "item" from the raw data dictionary, not from
 * this context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Game.Data;
using Game.Data.GameState;
using Lib.Core.Data;
using Lib.Core.Utils;
using Lib.Engine.GameData;

namespace Game
{
    public class MissionObjectContext : ObjectContext, IParseCustom
    {
        public MissionObjectContext() : base() { }
        public MissionObjectContext(string n) : base(n) { }
        public MissionObjectContext(NOOP noop) : base(noop) { }

        private static string[] stringKeys = new string[]
        {
            "category",
            "stringIdOverride",
            "missionId",
            "deprecated",
            "depends",
            "visualDepends",
            "ship",
            "missionType",
            "timedMissions",
            "moduleShowTarget",
            "moduleShowTag",
            "showDialog",
            "showDialogButtonText",
            "moduleContextCondition",
            "param1",
            "param2",
            "param3",
            "fleetShowType",
            "item",
        };

        private static string[] intKeys = new string[]
        {
            "version",
            "level",
            "objectorder",
            "order",
            "Rads",
            "Ore",
            "Zyn",
            "Void",
            "Amber",
            "Coins",
            "showScriptButton",
            "characterIdx",
            "timedLevelMin",
            "timedLevelMax",
            "timedCooldown",
            "fleetShowTarget",
            "itemCount",
        };

        private static string[] floatKeys = new string[]
        {

        };

        private static string[] contextKeys = new string[]
        {
            "cb",
            "itemType",
        };

        public override string ObjectType
        {
            get { return "mission-object"; }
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
            string item = data.GetAsTypeOrElse("item", string.Empty);
            if (!string.IsNullOrEmpty(item))
            {
                // Only a value with exactly one colon is split: "crate:3" sets itemType to
                // ">!/objects.crate" and itemCount to 3, while "crate" or "a:b:c" sets nothing.
                if (item.Count(c => c == ':') == 1)
                {
                    string[] parts = item.Split(':');
                    this["itemType"] = ">!/objects." + parts[0];
                    // int.Parse throws a FormatException when the text after the colon is not an
                    // integer, as with "crate:" or "crate:x", and an OverflowException when it
                    // lies outside the int range.
                    this["itemCount"] = int.Parse(parts[1]);
                }
            }
        }
    }
}
