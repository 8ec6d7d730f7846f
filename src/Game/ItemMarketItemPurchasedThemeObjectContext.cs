using Lib.Core.Data;

namespace Game
{
    /// <summary>
    /// Theme for an item market purchase: notification lines, feed text and prefab.
    /// </summary>
    public class ItemMarketItemPurchasedThemeObjectContext : global::Game.Data.ObjectContext
    {
        #region C'tors

        /// <summary>
        /// Initializes a new instance of the <see cref="ItemMarketItemPurchasedThemeObjectContext"/> class.
        /// </summary>
        public ItemMarketItemPurchasedThemeObjectContext () {}

        /// <summary>
        /// Initializes a new instance of the <see cref="ItemMarketItemPurchasedThemeObjectContext"/> class.
        /// </summary>
        /// <param name="n">new OBJ name</param>
        public ItemMarketItemPurchasedThemeObjectContext(string n) : base(n) {}

        /// <summary>
        /// Initializes a new instance of the <see cref="ItemMarketItemPurchasedThemeObjectContext"/> class.
        /// </summary>
        /// <param name="noop">Noop.</param>
        public ItemMarketItemPurchasedThemeObjectContext(NOOP noop) : base(noop) {}

        #endregion

        #region ObjectContext

        /// <summary>
        /// All five fields are text; no ints, floats or references are read.
        /// </summary>
        private static string[] stringKeys    = { "type", "notifFirstLine", "notifSecondLine", "feedItemStr", "prefab" };
        private static string[] intKeys       = {};
        private static string[] floatKeys     = {};
        private static string[] contextKeys   = {};

        /// <summary> Return object type </summary>
        public override string ObjectType { get { return "itemmarketitempurchasedtheme-object"; } }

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
