using Lib.Core.Data;

namespace Game
{
    /// <summary>
    /// Item Market Category Theme Object
    /// </summary>
    public class ItemMarketCategoryThemeObjectContext : global::Game.Data.ObjectContext
    {
        #region C'tors

        /// <summary>
        /// Initializes a new instance of the <see cref="ItemMarketCategoryThemeObjectContext"/> class.
        /// </summary>
        public ItemMarketCategoryThemeObjectContext () {}

        /// <summary>
        /// Initializes a new instance of the <see cref="ItemMarketCategoryThemeObjectContext"/> class.
        /// </summary>
        /// <param name="n">new OBJ name</param>
        public ItemMarketCategoryThemeObjectContext(string n) : base(n) {}

        /// <summary>
        /// Initializes a new instance of the <see cref="ItemMarketCategoryThemeObjectContext"/> class.
        /// </summary>
        /// <param name="noop">Noop.</param>
        public ItemMarketCategoryThemeObjectContext(NOOP noop) : base(noop) {}

        #endregion

        #region ObjectContext

        /// <summary>
        /// Category text, image, colour, store info reference and a sound for each market action
        /// are all read as strings.
        /// </summary>
        private static string[] stringKeys    = { "type", "title", "description", "imagePath", "bgColour", "storeInfoRef", "openVoiceSfx", "openSfx", "closeSfx", "purchaseGenericSfx", "purchaseStrongboxSfx", "marketBuySfx" };
        private static string[] intKeys       = {};
        private static string[] floatKeys     = {};
        /// <summary>
        /// storeInfoRef is a string field rather than a context key, so it does not resolve to an
        /// object here.
        /// </summary>
        private static string[] contextKeys   = {};

        /// <summary> Return object type </summary>
        public override string ObjectType { get { return "itemmarketcategorytheme-object"; } }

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
