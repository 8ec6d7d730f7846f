/*
 * Declares fleet theme records as an ObjectContext with five string keys for type, names and
 * descriptions, and no integer, float or context keys, under the tag "fleetThemeContext-object".
 * It has no custom parse step and only returns its shared static arrays.
 */
using Game.Data;

namespace Game {
	public class FleetThemeObjectContext : Data.ObjectContext
	{
        #region Constructors

        public FleetThemeObjectContext() : base() {}
        public FleetThemeObjectContext(string n) : base(n) {}
        public FleetThemeObjectContext(Lib.Core.Data.NOOP noop) : base(noop) {}

        #endregion

        #region Static fields
        static string[] stringKeys = {
			"type", "name", "nameContext", 
			"description", "defeatedDescription"
		};
        static string[] intKeys = {
        };
        static string[] floatKeys = { };
        static string[] contextKeys = {

		};

        #endregion

        #region Properties

        public override string ObjectType { get { return "fleetThemeContext-object"; } }
        public override string[] StringKeys { get { return stringKeys; } }
        public override string[] IntKeys { get { return intKeys; } }
        public override string[] FloatKeys { get { return floatKeys; } }
        public override string[] ContextKeys { get { return contextKeys; } }

        #endregion
    }
}
