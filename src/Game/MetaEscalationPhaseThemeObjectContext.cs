using Lib.Core.Data;

namespace Game
{
    /// <summary>
    /// Phase theme for a meta escalation, with the same two text fields as the escalation text
    /// theme.
    /// </summary>
    public class MetaEscalationPhaseThemeObjectContext : global::Game.Data.ObjectContext
    {
        #region C'tors

        /// <summary>
        /// Initializes a new instance of the <see cref="MetaEscalationPhaseThemeObjectContext"/> class.
        /// </summary>
        public MetaEscalationPhaseThemeObjectContext () {}

        /// <summary>
        /// Initializes a new instance of the <see cref="MetaEscalationPhaseThemeObjectContext"/> class.
        /// </summary>
        /// <param name="n">new OBJ name</param>
        public MetaEscalationPhaseThemeObjectContext(string n) : base(n) {}

        /// <summary>
        /// Initializes a new instance of the <see cref="MetaEscalationPhaseThemeObjectContext"/> class.
        /// </summary>
        /// <param name="noop">Noop.</param>
        public MetaEscalationPhaseThemeObjectContext(NOOP noop) : base(noop) {}

        #endregion

        #region ObjectContext

        /// <summary>
        /// Only type and name are read; every other field list is empty.
        /// </summary>
        private static string[] stringKeys    = { "type", "name" };
        private static string[] intKeys       = {};
        private static string[] floatKeys     = {};
        private static string[] contextKeys   = {};

        /// <summary> Return object type </summary>
        public override string ObjectType { get { return "metaescalationphasetheme-object"; } }

        /// <summary> Return list of string keys </summary>
        public override string[] StringKeys { get { return stringKeys; } }
        /// <summary> Return list of int keys </summary>
        public override string[] IntKeys { get { return intKeys; } }
        /// <summary> Return list of float keys </summary>
        public override string[] FloatKeys { get { return floatKeys; } }
        /// <summary> Return list of context keys </summary>
        public override string[] ContextKeys { get { return contextKeys; } }

        #endregion
    }
}
