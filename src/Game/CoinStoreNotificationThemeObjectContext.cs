using Lib.Core.Data;

namespace Game
{
    /// <summary>
    /// Theme for a coin store notification, with its text, timer text, icon and image.
    /// </summary>
    public class CoinStoreNotificationThemeObjectContext : global::Game.Data.ObjectContext
    {
        #region C'tors

        /// <summary>
        /// Initializes a new instance of the <see cref="CoinStoreNotificationThemeObjectContext"/> class.
        /// </summary>
        public CoinStoreNotificationThemeObjectContext () {}

        /// <summary>
        /// Initializes a new instance of the <see cref="CoinStoreNotificationThemeObjectContext"/> class.
        /// </summary>
        /// <param name="n">new OBJ name</param>
        public CoinStoreNotificationThemeObjectContext(string n) : base(n) {}

        /// <summary>
        /// Initializes a new instance of the <see cref="CoinStoreNotificationThemeObjectContext"/> class.
        /// </summary>
        /// <param name="noop">Noop.</param>
        public CoinStoreNotificationThemeObjectContext(NOOP noop) : base(noop) {}

        #endregion

        #region ObjectContext

        /// <summary>
        /// All eleven fields are text, including colours and image type.
        /// </summary>
        private static string[] stringKeys    = { "type", "title", "description", "timerDescription", "notifIcon", "notifIconPath", "imageType", "imageIcon", "imagePath", "imageBackgroundSprite", "imageBackgroundColour" };
        private static string[] intKeys       = {};
        private static string[] floatKeys     = {};
        private static string[] contextKeys   = {};

        /// <summary> Return object type </summary>
        public override string ObjectType { get { return "coinstorenotificationtheme-object"; } }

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
