/*
 * Declares fleet records as an ObjectContext with six string keys, among them an icon root path
 * and an icon name, and one integer key, minFleetLevel, under the tag "fleetObjectContext-object".
 * No float or context keys are declared and there is no custom parse step. The static arrays are
 * shared by every instance.
 */
using Game.Data;
using Lib.Engine.GameData;

namespace Game
{
    public class FleetObjectContext : Data.ObjectContext {
        #region Constructors

        public FleetObjectContext() : base() {}
        public FleetObjectContext(string n) : base(n) {}
        public FleetObjectContext(Lib.Core.Data.NOOP noop) : base(noop) {}

        #endregion

        #region Static fields
        static string[] stringKeys = {
			"type", "tag", "descriptor", "rootPath", "uiIconPath", "uiIcon"
		};
        static string[] intKeys = {
			"minFleetLevel"
        };
        static string[] floatKeys = { };
        static string[] contextKeys = { };

        #endregion

        #region Properties

        public override string ObjectType { get { return "fleetObjectContext-object"; } }
        public override string[] StringKeys { get { return stringKeys; } }
        public override string[] IntKeys { get { return intKeys; } }
        public override string[] FloatKeys { get { return floatKeys; } }
        public override string[] ContextKeys { get { return contextKeys; } }

        #endregion
    }
}
