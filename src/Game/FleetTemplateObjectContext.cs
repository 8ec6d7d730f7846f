/*
 * Describes fleet templates as an ObjectContext with custom parsing. CustomParse makes sure
 * ppActivityCount holds a number, then turns two raw data entries, iconType and fleetTheme, into
 * link strings stored in fleetType and theme. fleetTheme is not among the declared keys, so this
 * class reads it only from the raw data dictionary.
 */
using System.Collections.Generic;
using Game.Data;
using Lib.Engine.GameData;

namespace Game {
	public class FleetTemplateObjectContext : Data.ObjectContext, Data.GameState.IParseCustom {
        #region Constructors

        public FleetTemplateObjectContext() : base() {}
        public FleetTemplateObjectContext(string n) : base(n) {}
        public FleetTemplateObjectContext(Lib.Core.Data.NOOP noop) : base(noop) {}

        #endregion

        #region Static fields
        static string[] stringKeys = {
			"type", "tag", "iconType", "loot", "name", "nameContext", "description", "defeatedDescription", "missionKey",
			"generalLoot", "encounterType", "attackSound", "victoryMessage", "findTargetOverride"
		};
        static string[] intKeys = {
			"rank", "maxAssistingPlayers", "playerIdOverride"
		};
        static string[] floatKeys = { };
        static string[] contextKeys = {
			"fleetType", "ppActivityList", "ppActivityCount", "theme"
		};

        #endregion

        #region Properties

        public override string ObjectType { get { return "fleetTemplateContext-object"; } }
        public override string[] StringKeys { get { return stringKeys; } }
        public override string[] IntKeys { get { return intKeys; } }
        public override string[] FloatKeys { get { return floatKeys; } }
        public override string[] ContextKeys { get { return contextKeys; } }

        #endregion

        public void CustomParse(Dictionary<string, object> data, Dictionary<string, System.Func<object, object>> modifiers) {
            // -1 stands for absent here: a missing ppActivityCount, or one stored as -1, becomes
            // 0, and any other value is kept.
            if (GetValueOrElse("ppActivityCount", -1) == -1) { this["ppActivityCount"] = 0; }

            if (data.ContainsKey("iconType")) {
                // The raw value is concatenated as it is, so iconType "Raider" gives
                // ">!/objects.Raider", and a null value leaves only the prefix.
                string iconTypePath = ">!/objects." + data["iconType"];
                this["fleetType"] = iconTypePath;
            }
            if (data.ContainsKey("fleetTheme")) {
                // Themes live under a different root: fleetTheme "Ice" gives ">!/fleetThemes.Ice".
                string path = ">!/fleetThemes." + data["fleetTheme"];
                this["theme"] = path;
            }
        }
    }
}
