/*
 * Declares the typed keys of an ObjectContext for attackable-fleet level records: four integer
 * keys for the player fleet level range and the target offsets, and no string, float or context
 * keys, under the tag "attackablefleetlevel-object". The key arrays are static, so every instance
 * shares one set, and the overridden properties only return them.
 */
namespace Game {
	public class AttackableFleetLevelContext : Data.ObjectContext {
        #region Constructors

        public AttackableFleetLevelContext() : base() {}
        public AttackableFleetLevelContext(string n) : base(n) {}
        public AttackableFleetLevelContext(Lib.Core.Data.NOOP noop) : base(noop) {}

        #endregion

        #region Static fields
        static string[] stringKeys = { };
        static string[] intKeys = {
			"playerFleetMinLevel", "playerFleetMaxLevel", "targetMinOffset", "targetMaxOffset"
		};
        static string[] floatKeys = { };
        static string[] contextKeys = { };

        #endregion

        #region Properties

        public override string ObjectType { get { return "attackablefleetlevel-object"; } }
        public override string[] StringKeys { get { return stringKeys; } }
        public override string[] IntKeys { get { return intKeys; } }
        public override string[] FloatKeys { get { return floatKeys; } }
        public override string[] ContextKeys { get { return contextKeys; } }

        #endregion
    }
}
