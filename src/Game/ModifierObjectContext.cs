/*
 * Describes modifiers as an ObjectContext named "modifier-object" and implements IParseCustom to
 * turn the comma-separated "operators" string into a list of object references under
 * "operatorsArray". Apart from "maxStacks", every scalar key is a string, including values such as
 * "canStack" and "combatDuration".
 */
using System;
using System.Collections.Generic;
using Game.Data;
using Game.Data.GameState;
using Lib.Core.Data;
using Lib.Core.Utils;
using Lib.Engine.GameData;

namespace Game
{
    public class ModifierObjectContext : ObjectContext, IParseCustom
    {
        public ModifierObjectContext() : base() { }
        public ModifierObjectContext(string n) : base(n) { }
        public ModifierObjectContext(NOOP noop) : base(noop) { }

        private static string[] stringKeys = new string[]
        {
            "description",
            "triggerType",
			"triggerCondition",
			"globalEndCondition",
            "globalDuration",
            "maxGlobalDuration",
            "applicationTaget",
			"terminationConditions",
            "operators",
			"visualEffectMeta",
            "visualEffectCombat",
			"audioEffecctCombat",
			"durationRefresh",
			"canStack",
			"exclusiveWith",
			"operators",
			"icon",
			"name",
            "combatDuration",
		};

        private static string[] intKeys = new string[]
        {
            "maxStacks",
        };

        private static string[] floatKeys = new string[]
        {

        };

        private static string[] contextKeys = new string[]
        {
            "operatorsArray",
        };

        public override string ObjectType
        {
            get { return "modifier-object"; }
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
            object o;
            // Nothing happens unless "operators" in the raw data is a non-empty string.
            if (data.TryGetValue("operators", out o) && o != null && o is string && !string.IsNullOrEmpty((string)o))
            {
                // Get supplies the "operatorsArray" context, with a factory that builds a new
                // ContextList of that name.
                Context opList = Get<Context>("operatorsArray", () => { return new ContextList("operatorsArray");});
                // Split does not trim, so "a, b" gives " b" and the reference ">!/objects. b";
                // "a,,b" gives an empty entry and ">!/objects.".
                string[] ops = ((string)o).Split(',');
                foreach (string op in ops)
                {
                    // One write under the "NEW" key per entry; "a,b" makes two writes,
                    // ">!/objects.a" then ">!/objects.b".
                    opList["NEW"] = (">!/objects." + op);
                }
            }
        }
    }
}
