using Lib.Core.Data;

namespace Game
{
    /// <summary>
    /// Text theme for a meta escalation, holding only a type and a name.
    /// </summary>
    public class MetaEscalationTextThemeObjectContext : global::Game.Data.ObjectContext
    {
        #region C'tors

        /// <summary>
        /// Initializes a new instance of the <see cref="MetaEscalationTextThemeObjectContext"/> class.
        /// </summary>
        public MetaEscalationTextThemeObjectContext () {}

        /// <summary>
        /// Initializes a new instance of the <see cref="MetaEscalationTextThemeObjectContext"/> class.
        /// </summary>
        /// <param name="n">new OBJ name</param>
        public MetaEscalationTextThemeObjectContext(string n) : base(n) {}

        /// <summary>
        /// Initializes a new instance of the <see cref="MetaEscalationTextThemeObjectContext"/> class.
        /// </summary>
        /// <param name="noop">Noop.</param>
        public MetaEscalationTextThemeObjectContext(NOOP noop) : base(noop) {}

        #endregion

        #region ObjectContext

        /// <summary>
        /// Two text fields; no ints, floats or references are read.
        /// </summary>
        private static string[] stringKeys    = { "type", "name" };
        private static string[] intKeys       = {};
        private static string[] floatKeys     = {};
        private static string[] contextKeys   = {};

        /// <summary> Return object type </summary>
        public override string ObjectType { get { return "metaescalationtexttheme-object"; } }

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
