using Lib.Core.Data;

namespace Game
{
    /// <summary>
    /// Ship Upgrade Object
    /// </summary>
    public class ShipUpgradeObjectContext : global::Game.Data.ObjectContext
    {
        #region C'tors

        /// <summary>
        /// Initializes a new instance of the <see cref="ShipUpgradeObjectContext"/> class.
        /// </summary>
        public ShipUpgradeObjectContext () {}

        /// <summary>
        /// Initializes a new instance of the <see cref="ShipUpgradeObjectContext"/> class.
        /// </summary>
        /// <param name="n">new OBJ name</param>
        public ShipUpgradeObjectContext(string n) : base(n) {}

        /// <summary>
        /// Initializes a new instance of the <see cref="ShipUpgradeObjectContext"/> class.
        /// </summary>
        /// <param name="noop">Noop.</param>
        public ShipUpgradeObjectContext(NOOP noop) : base(noop) {}

        #endregion

        #region ObjectContext

        /// <summary>
        /// No string or float fields are declared for this shape; its data lies in the int flags
        /// and the context references below.
        /// </summary>
        private static string[] stringKeys    = {};
        /// <summary>
        /// These three int fields are flags paired by name with the upgrade, research and recipe
        /// references declared in the context keys.
        /// </summary>
        private static string[] intKeys       = { "hasUpgrade", "hasUpgradeResearch", "hasUpgradeRecipe" };
        private static string[] floatKeys     = {};
        /// <summary>
        /// Context keys hold references to other objects rather than plain values, so the upgrade
        /// chain and token, recipe and research types resolve to objects.
        /// </summary>
        private static string[] contextKeys   = { "upgradesFrom", "upgradesTo", "tokenType", "recipeType", "upgradeResearchType" };

        /// <summary> Return object type </summary>
        public override string ObjectType { get { return "shipupgrade-object"; } }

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
