using Lib.Core.Data;

namespace Game
{
    /// <summary>
    /// Text theme for a first week retention day: its day name, descriptions and tooltip.
    /// </summary>
    public class FirstWeekRetetionThemeObjectContext : global::Game.Data.ObjectContext
    {
        #region C'tors

        /// <summary>
        /// Initializes a new instance of the <see cref="FirstWeekRetetionThemeObjectContext"/> class.
        /// </summary>
        public FirstWeekRetetionThemeObjectContext () {}

        /// <summary>
        /// Initializes a new instance of the <see cref="FirstWeekRetetionThemeObjectContext"/> class.
        /// </summary>
        /// <param name="n">new OBJ name</param>
        public FirstWeekRetetionThemeObjectContext(string n) : base(n) {}

        /// <summary>
        /// Initializes a new instance of the <see cref="FirstWeekRetetionThemeObjectContext"/> class.
        /// </summary>
        /// <param name="noop">Noop.</param>
        public FirstWeekRetetionThemeObjectContext(NOOP noop) : base(noop) {}

        #endregion

        #region ObjectContext

        /// <summary>
        /// All fields are text; there are no int, float or context fields for this theme.
        /// </summary>
        private static string[] stringKeys    = { "type", "dayName", "shortDesc", "fullDesc", "tooltip" };
        private static string[] intKeys       = {};
        private static string[] floatKeys     = {};
        private static string[] contextKeys   = {};

        /// <summary> Return object type </summary>
        public override string ObjectType { get { return "firstweekretentiontheme-object"; } }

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
