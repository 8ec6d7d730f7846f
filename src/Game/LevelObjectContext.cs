/*
 * Declares per-level records as an ObjectContext with four integer keys, level, attackThreshold,
 * moreMedalsAttackThreshold and xp, and no string, float or context keys, under the tag
 * "level-object". The static arrays are shared by all instances, and the class adds no parsing
 * logic.
 */
namespace Game {
	public class LevelObjectContext : Data.ObjectContext {
        #region Constructors

        public LevelObjectContext() : base() {}
        public LevelObjectContext(string n) : base(n) {}
        public LevelObjectContext(Lib.Core.Data.NOOP noop) : base(noop) {}

        #endregion

        #region Static fields
        static string[] stringKeys = { };
        static string[] intKeys = {
			"level", "attackThreshold", "moreMedalsAttackThreshold", "xp"
		};
        static string[] floatKeys = { };
        static string[] contextKeys = { };

        #endregion

        #region Properties

        public override string ObjectType { get { return "level-object"; } }
        public override string[] StringKeys { get { return stringKeys; } }
        public override string[] IntKeys { get { return intKeys; } }
        public override string[] FloatKeys { get { return floatKeys; } }
        public override string[] ContextKeys { get { return contextKeys; } }

        #endregion
    }
}
