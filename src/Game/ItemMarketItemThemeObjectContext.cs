using Lib.Core.Data;

namespace Game
{
    /// <summary>
    /// Theme for an item market entry; its file name differs from the class name.
    /// </summary>
    public class ItemMarketItemThemeObjectContext : global::Game.Data.ObjectContext
    {
        #region C'tors

        /// <summary>
        /// Initializes a new instance of the <see cref="ItemMarketItemThemeObjectContext"/> class.
        /// </summary>
        public ItemMarketItemThemeObjectContext () {}

        /// <summary>
        /// Initializes a new instance of the <see cref="ItemMarketItemThemeObjectContext"/> class.
        /// </summary>
        /// <param name="n">new OBJ name</param>
        public ItemMarketItemThemeObjectContext(string n) : base(n) {}

        /// <summary>
        /// Initializes a new instance of the <see cref="ItemMarketItemThemeObjectContext"/> class.
        /// </summary>
        /// <param name="noop">Noop.</param>
        public ItemMarketItemThemeObjectContext(NOOP noop) : base(noop) {}

        #endregion

        #region ObjectContext

        /// <summary>
        /// Only the theme image path is text.
        /// </summary>
        private static string[] stringKeys    = { "type", "themeImagePath" };
        /// <summary>
        /// Both int fields are flags, one for the premium background and one for multiple items.
        /// </summary>
        private static string[] intKeys       = { "usePremiumBackground", "supportsMultipleItems" };
        private static string[] floatKeys     = {};
        private static string[] contextKeys   = {};

        /// <summary> Return object type </summary>
        public override string ObjectType { get { return "itemmarketitemtheme-object"; } }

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
