using Lib.Core.Data;

namespace Game
{
    /// <summary>
    /// Sale Tag Theme Object
    /// </summary>
    public class SaleTagThemeObjectContext : global::Game.Data.ObjectContext
    {
        #region C'tors

        /// <summary>
        /// Initializes a new instance of the <see cref="SaleTagThemeObjectContext"/> class.
        /// </summary>
        public SaleTagThemeObjectContext () {}

        /// <summary>
        /// Initializes a new instance of the <see cref="SaleTagThemeObjectContext"/> class.
        /// </summary>
        /// <param name="n">new OBJ name</param>
        public SaleTagThemeObjectContext(string n) : base(n) {}

        /// <summary>
        /// Initializes a new instance of the <see cref="SaleTagThemeObjectContext"/> class.
        /// </summary>
        /// <param name="noop">Noop.</param>
        public SaleTagThemeObjectContext(NOOP noop) : base(noop) {}

        #endregion

        #region ObjectContext

        /// <summary>
        /// Banner message and both colours are read as strings.
        /// </summary>
        private static string[] stringKeys    = { "type", "bannerMessage", "textColour", "backgroundColour" };
        /// <summary>
        /// showBanner is an int flag that switches the banner on or off.
        /// </summary>
        private static string[] intKeys       = { "showBanner" };
        private static string[] floatKeys     = {};
        private static string[] contextKeys   = {};

        /// <summary> Return object type </summary>
        public override string ObjectType { get { return "saletagtheme-object"; } }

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
