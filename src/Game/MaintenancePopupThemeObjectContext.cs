using Lib.Core.Data;

namespace Game
{
    /// <summary>
    /// Theme for a maintenance popup, holding a title and a message.
    /// </summary>
    public class MaintenancePopupThemeObjectContext : global::Game.Data.ObjectContext
    {
        #region C'tors

        /// <summary>
        /// Initializes a new instance of the <see cref="MaintenancePopupThemeObjectContext"/> class.
        /// </summary>
        public MaintenancePopupThemeObjectContext () {}

        /// <summary>
        /// Initializes a new instance of the <see cref="MaintenancePopupThemeObjectContext"/> class.
        /// </summary>
        /// <param name="n">new OBJ name</param>
        public MaintenancePopupThemeObjectContext(string n) : base(n) {}

        /// <summary>
        /// Initializes a new instance of the <see cref="MaintenancePopupThemeObjectContext"/> class.
        /// </summary>
        /// <param name="noop">Noop.</param>
        public MaintenancePopupThemeObjectContext(NOOP noop) : base(noop) {}

        #endregion

        #region ObjectContext

        /// <summary>
        /// Only three text fields are read: type, title and message.
        /// </summary>
        private static string[] stringKeys    = { "type", "title", "message" };
        private static string[] intKeys       = {};
        private static string[] floatKeys     = {};
        private static string[] contextKeys   = {};

        /// <summary> Return object type </summary>
        public override string ObjectType { get { return "maintenancepopuptheme-object"; } }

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
