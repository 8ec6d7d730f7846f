using Lib.Core.Data;

namespace Game
{
    /// <summary>
    /// Theme that names a consumable cost and says whether it is shown.
    /// </summary>
    public class ConsumableCostThemeObjectContext : global::Game.Data.ObjectContext
    {
        #region C'tors

        /// <summary>
        /// Initializes a new instance of the <see cref="ConsumableCostThemeObjectContext"/> class.
        /// </summary>
        public ConsumableCostThemeObjectContext () {}

        /// <summary>
        /// Initializes a new instance of the <see cref="ConsumableCostThemeObjectContext"/> class.
        /// </summary>
        /// <param name="n">new OBJ name</param>
        public ConsumableCostThemeObjectContext(string n) : base(n) {}

        /// <summary>
        /// Initializes a new instance of the <see cref="ConsumableCostThemeObjectContext"/> class.
        /// </summary>
        /// <param name="noop">Noop.</param>
        public ConsumableCostThemeObjectContext(NOOP noop) : base(noop) {}

        #endregion

        #region ObjectContext

        /// <summary>
        /// The name is text.
        /// </summary>
        private static string[] stringKeys    = { "type", "name" };
        /// <summary>
        /// showConsumableCost is an int flag.
        /// </summary>
        private static string[] intKeys       = { "showConsumableCost" };
        private static string[] floatKeys     = { };
        private static string[] contextKeys   = {};

        /// <summary> Return object type </summary>
        public override string ObjectType { get { return "consumablecosttheme-object"; } }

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
