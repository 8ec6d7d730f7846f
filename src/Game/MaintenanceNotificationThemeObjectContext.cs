using Lib.Core.Data;

namespace Game
{
    /// <summary>
    /// Theme for a maintenance notification, with separate lines for before combat and otherwise.
    /// </summary>
    public class MaintenanceNotificationThemeObjectContext : global::Game.Data.ObjectContext
    {
        #region C'tors

        /// <summary>
        /// Initializes a new instance of the <see cref="MaintenanceNotificationThemeObjectContext"/> class.
        /// </summary>
        public MaintenanceNotificationThemeObjectContext () {}

        /// <summary>
        /// Initializes a new instance of the <see cref="MaintenanceNotificationThemeObjectContext"/> class.
        /// </summary>
        /// <param name="n">new OBJ name</param>
        public MaintenanceNotificationThemeObjectContext(string n) : base(n) {}

        /// <summary>
        /// Initializes a new instance of the <see cref="MaintenanceNotificationThemeObjectContext"/> class.
        /// </summary>
        /// <param name="noop">Noop.</param>
        public MaintenanceNotificationThemeObjectContext(NOOP noop) : base(noop) {}

        #endregion

        #region ObjectContext

        /// <summary>
        /// Image, path and both pairs of text lines are strings.
        /// </summary>
        private static string[] stringKeys    = { "type", "imagePath", "image", "preCombatFirstLine", "preCombatSecondLine", "firstLine", "secondLine" };
        /// <summary>
        /// useNormalBackground is an int flag.
        /// </summary>
        private static string[] intKeys       = { "useNormalBackground" };
        private static string[] floatKeys     = {};
        private static string[] contextKeys   = {};

        /// <summary> Return object type </summary>
        public override string ObjectType { get { return "maintenancenotificationtheme-object"; } }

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
