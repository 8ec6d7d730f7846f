using Lib.Core.Data;

namespace Game
{
    /// <summary>
    /// Visual and text theme for a civil war prize card, banner and background.
    /// </summary>
    public class CivilWarPrizeThemeObjectContext : global::Game.Data.ObjectContext
    {
        #region C'tors

        /// <summary>
        /// Initializes a new instance of the <see cref="CivilWarPrizeThemeObjectContext"/> class.
        /// </summary>
        public CivilWarPrizeThemeObjectContext () {}

        /// <summary>
        /// Initializes a new instance of the <see cref="CivilWarPrizeThemeObjectContext"/> class.
        /// </summary>
        /// <param name="n">new OBJ name</param>
        public CivilWarPrizeThemeObjectContext(string n) : base(n) {}

        /// <summary>
        /// Initializes a new instance of the <see cref="CivilWarPrizeThemeObjectContext"/> class.
        /// </summary>
        /// <param name="noop">Noop.</param>
        public CivilWarPrizeThemeObjectContext(NOOP noop) : base(noop) {}

        #endregion

        #region ObjectContext

        /// <summary>
        /// Image, sprite, colour, prefab and banner fields are all read as strings, including
        /// colours.
        /// </summary>
        private static string[] stringKeys    = { "type", "title", "description", "shortDescription", "imageBackgroundSprite", "imageBackgroundColour", "cardTitle", "imagePath", "image", "backgroundColour", "backgroundSprite", "prefab", "bannerPath", "bannerImage", "imageType" };
        /// <summary>
        /// showProprietor is the only int field and is read as a flag.
        /// </summary>
        private static string[] intKeys       = { "showProprietor" };
        private static string[] floatKeys     = {};
        private static string[] contextKeys   = {};

        /// <summary> Return object type </summary>
        public override string ObjectType { get { return "civilwarprizetheme-object"; } }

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
