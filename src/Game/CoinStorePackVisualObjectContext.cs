using Lib.Core.Data;

namespace Game
{
    /// <summary>
    /// CoinStore Pack Visual Object
    /// </summary>
    public class CoinStorePackVisualObjectContext : global::Game.Data.ObjectContext
    {
        #region C'tors

        /// <summary>
        /// Initializes a new instance of the <see cref="CoinStorePackVisualObjectContext"/> class.
        /// </summary>
        public CoinStorePackVisualObjectContext () {}

        /// <summary>
        /// Initializes a new instance of the <see cref="CoinStorePackVisualObjectContext"/> class.
        /// </summary>
        /// <param name="n">new OBJ name</param>
        public CoinStorePackVisualObjectContext(string n) : base(n) {}

        /// <summary>
        /// Initializes a new instance of the <see cref="CoinStorePackVisualObjectContext"/> class.
        /// </summary>
        /// <param name="noop">Noop.</param>
        public CoinStorePackVisualObjectContext(NOOP noop) : base(noop) {}

        #endregion

        #region ObjectContext

        /// <summary>
        /// Only text fields: a type, an image path and icon, and a description for a coin store
        /// pack.
        /// </summary>
        private static string[] stringKeys    = { "type","imgPath","imgIcon","description" };
        private static string[] intKeys       = {};
        private static string[] floatKeys     = {};
        /// <summary>
        /// No context references, so this shape links to no other object.
        /// </summary>
        private static string[] contextKeys   = {};

        /// <summary> Return object type </summary>
        public override string ObjectType { get { return "coinstorepackvis-object"; } }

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
