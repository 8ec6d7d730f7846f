using Lib.Core.Data;

namespace Game
{
    /// <summary>
    /// Theme holding the loot description text for peak play.
    /// </summary>
    public class PeakPlayLootDescriptionThemeObjectContext : global::Game.Data.ObjectContext
    {
        #region C'tors

        /// <summary>
        /// Initializes a new instance of the <see cref="PeakPlayLootDescriptionThemeObjectContext"/> class.
        /// </summary>
        public PeakPlayLootDescriptionThemeObjectContext () {}

        /// <summary>
        /// Initializes a new instance of the <see cref="PeakPlayLootDescriptionThemeObjectContext"/> class.
        /// </summary>
        /// <param name="n">new OBJ name</param>
        public PeakPlayLootDescriptionThemeObjectContext(string n) : base(n) {}

        /// <summary>
        /// Initializes a new instance of the <see cref="PeakPlayLootDescriptionThemeObjectContext"/> class.
        /// </summary>
        /// <param name="noop">Noop.</param>
        public PeakPlayLootDescriptionThemeObjectContext(NOOP noop) : base(noop) {}

        #endregion

        #region ObjectContext

        /// <summary>
        /// Only type and lootDescription are read, and this class declares no ObjectType of its
        /// own.
        /// </summary>
        private static string[] stringKeys    = { "type", "lootDescription" };
        private static string[] intKeys       = {};
        private static string[] floatKeys     = {};
        private static string[] contextKeys   = {};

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
