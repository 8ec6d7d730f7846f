using Lib.Core.Data;

namespace Game
{
    /// <summary>
    /// Theme holding the loot type text for peak play.
    /// </summary>
    public class PeakPlayLootTypeThemeObjectContext : global::Game.Data.ObjectContext
    {
        #region C'tors

        /// <summary>
        /// Initializes a new instance of the <see cref="PeakPlayLootTypeThemeObjectContext"/> class.
        /// </summary>
        public PeakPlayLootTypeThemeObjectContext () {}

        /// <summary>
        /// Initializes a new instance of the <see cref="PeakPlayLootTypeThemeObjectContext"/> class.
        /// </summary>
        /// <param name="n">new OBJ name</param>
        public PeakPlayLootTypeThemeObjectContext(string n) : base(n) {}

        /// <summary>
        /// Initializes a new instance of the <see cref="PeakPlayLootTypeThemeObjectContext"/> class.
        /// </summary>
        /// <param name="noop">Noop.</param>
        public PeakPlayLootTypeThemeObjectContext(NOOP noop) : base(noop) {}

        #endregion

        #region ObjectContext

        /// <summary>
        /// Only type and lootType are read; no ObjectType is declared in this class.
        /// </summary>
        private static string[] stringKeys    = { "type", "lootType" };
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
