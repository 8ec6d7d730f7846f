using Lib.Core.Data;

namespace Game
{
    /// <summary>
    /// Text theme for engagement notifications, dialogs and award feed lines.
    /// </summary>
    public class EngagementTextThemeObjectContext : global::Game.Data.ObjectContext
    {
        #region C'tors

        /// <summary>
        /// Initializes a new instance of the <see cref="EngagementTextThemeObjectContext"/> class.
        /// </summary>
        public EngagementTextThemeObjectContext () {}

        /// <summary>
        /// Initializes a new instance of the <see cref="EngagementTextThemeObjectContext"/> class.
        /// </summary>
        /// <param name="n">new OBJ name</param>
        public EngagementTextThemeObjectContext(string n) : base(n) {}

        /// <summary>
        /// Initializes a new instance of the <see cref="EngagementTextThemeObjectContext"/> class.
        /// </summary>
        /// <param name="noop">Noop.</param>
        public EngagementTextThemeObjectContext(NOOP noop) : base(noop) {}

        #endregion

        #region ObjectContext

        /// <summary>
        /// Separate strings cover single, multiple, coin and blueprint award cases; no ObjectType
        /// is declared here.
        /// </summary>
        private static string[] stringKeys    = { "type", "notifFirstLine", "notifSecondLine", "dialogTitle", "dialogDesc", "awardNotifUpper", "awardNotifLowerMulti", "awardNotifLowerSingle", "awardNotifLowerBlueprint", "awardFeedCoins", "awardFeedBlueprintFull", "awardFeedBlueprintPiece", "awardFeedBlueprintPieces", "awardFeedMulti", "awardFeedSingle" };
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
