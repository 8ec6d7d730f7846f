/*
 * Holds fleet icon definitions as an ObjectContext whose CustomParse turns the raw iconDefinitions
 * string into the iconList context. Each comma-separated id becomes a link ">!/objects.<id>" that
 * is written into the list in string order. A missing, null, non-string or empty iconDefinitions
 * leaves iconList untouched.
 */
using System.Collections.Generic;
using Game.Data;
using Lib.Core.Utils;
using Lib.Engine.GameData;

namespace Game {
	public class FleetIconObjectContext : Data.ObjectContext, Data.GameState.IParseCustom {
        #region Constructors

        public FleetIconObjectContext() : base()            { }
        public FleetIconObjectContext(string n) : base(n)   { }
        public FleetIconObjectContext(Lib.Core.Data.NOOP noop) : base(noop) { }

        #endregion

        #region Static fields
        static string[] stringKeys = {
			"type", "iconDefinitions"
		};
        static string[] intKeys = {
        };
        static string[] floatKeys = { };
        static string[] contextKeys = {
			"iconList"
		};

        #endregion

        #region Properties

        public override string ObjectType { get { return "fleetIconContext-object"; } }
        public override string[] StringKeys { get { return stringKeys; } }
        public override string[] IntKeys { get { return intKeys; } }
        public override string[] FloatKeys { get { return floatKeys; } }
        public override string[] ContextKeys { get { return contextKeys; } }

        #endregion

        public void CustomParse(Dictionary<string, object> data, Dictionary<string, System.Func<object, object>> modifiers) {
            object oIconDefinitions;
			if (data.TryGetValue("iconDefinitions", out oIconDefinitions) && oIconDefinitions != null && oIconDefinitions is string && !string.IsNullOrEmpty( (string)oIconDefinitions )) {
                // Split keeps empty pieces, so "a,,b" gives three ids, and the middle one yields
                // the bare prefix ">!/objects.".
                string[] iconTypeIDs = ( (string)oIconDefinitions ).Split(',');
                
                // The list is not cleared first, so any entries already in iconList stay, and each
                // new link is written through the "NEW" key.
                Context iconListContext = Get("iconList", ()=>new ContextList("iconList"));
                foreach (string iconTypeID in iconTypeIDs) {
                    var iconTypePath = ">!/objects." + iconTypeID;
                    iconListContext["NEW"] = iconTypePath;
                }
            }
        }
    }
}
