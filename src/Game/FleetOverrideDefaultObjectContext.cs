/*
 * Declares a minimal ObjectContext with one string key, type, and one integer key, isDefault, and
 * nothing else. Its ObjectType returns "fleetIconContext-object", the same string
 * FleetIconObjectContext returns. There is no custom parsing; the class only returns its shared
 * static key arrays.
 */
using Game.Data;

namespace Game
{
	public class FleetOverrideDefaultObjectContext : Data.ObjectContext
    {
        #region Constructors

        public FleetOverrideDefaultObjectContext() : base() {}
        public FleetOverrideDefaultObjectContext(string n) : base(n) {}
        public FleetOverrideDefaultObjectContext(Lib.Core.Data.NOOP noop) : base(noop) {}

        #endregion

        #region Static fields
        static string[] stringKeys = {
			"type"
		};
        static string[] intKeys = {
			"isDefault"
        };
        static string[] floatKeys = { };
        static string[] contextKeys = { };

        #endregion

        #region Properties

        public override string ObjectType { get { return "fleetIconContext-object"; } }
        public override string[] StringKeys { get { return stringKeys; } }
        public override string[] IntKeys { get { return intKeys; } }
        public override string[] FloatKeys { get { return floatKeys; } }
        public override string[] ContextKeys { get { return contextKeys; } }

        #endregion
    }
}
