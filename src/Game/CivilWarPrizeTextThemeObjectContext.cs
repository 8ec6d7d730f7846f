using Lib.Core.Data;

namespace Game
{
    /// <summary>
    /// Text theme for a civil war prize; it declares the same fields as the prize theme under its
    /// own object type.
    /// </summary>
    public class CivilWarPrizeTextThemeObjectContext : global::Game.Data.ObjectContext
    {
        #region C'tors

        /// <summary>
        /// Initializes a new instance of the <see cref="CivilWarPrizeTextThemeObjectContext"/> class.
        /// </summary>
        public CivilWarPrizeTextThemeObjectContext () {}

        /// <summary>
        /// Initializes a new instance of the <see cref="CivilWarPrizeTextThemeObjectContext"/> class.
        /// </summary>
        /// <param name="n">new OBJ name</param>
        public CivilWarPrizeTextThemeObjectContext(string n) : base(n) {}

        /// <summary>
        /// Initializes a new instance of the <see cref="CivilWarPrizeTextThemeObjectContext"/> class.
        /// </summary>
        /// <param name="noop">Noop.</param>
        public CivilWarPrizeTextThemeObjectContext(NOOP noop) : base(noop) {}

        #endregion

        #region ObjectContext

        /// <summary>
        /// Same fifteen string fields as the prize theme, colours included as text.
        /// </summary>
        private static string[] stringKeys    = { "type", "title", "description", "shortDescription", "imageBackgroundSprite", "imageBackgroundColour", "cardTitle", "imagePath", "image", "backgroundColour", "backgroundSprite", "prefab", "bannerPath", "bannerImage", "imageType" };
        /// <summary>
        /// showProprietor is read as an int flag here too.
        /// </summary>
        private static string[] intKeys       = { "showProprietor" };
        private static string[] floatKeys     = {};
        private static string[] contextKeys   = {};

        /// <summary> Return object type </summary>
        public override string ObjectType { get { return "civilwarprizetexttheme-object"; } }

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
