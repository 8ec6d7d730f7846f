using Lib.Core.Data;

namespace Game
{
    /// <summary>
    /// Mystery box shape. CustomParse derives its product reference from its own type and resets
    /// two counters on every parse.
    /// </summary>
    public class MysteryBoxObjectContext : global::Game.Data.ObjectContext, global::Game.Data.GameState.IParseCustom
    {
        #region C'tors

        /// <summary>
        /// Initializes a new instance of the <see cref="MysteryBoxObjectContext"/> class.
        /// </summary>
        public MysteryBoxObjectContext () {}

        /// <summary>
        /// Initializes a new instance of the <see cref="MysteryBoxObjectContext"/> class.
        /// </summary>
        /// <param name="n">new OBJ name</param>
        public MysteryBoxObjectContext(string n) : base(n) {}

        /// <summary>
        /// Initializes a new instance of the <see cref="MysteryBoxObjectContext"/> class.
        /// </summary>
        /// <param name="noop">Noop.</param>
        public MysteryBoxObjectContext(NOOP noop) : base(noop) {}

        #endregion

        #region ObjectContext

        /// <summary>
        /// String fields for the box's naming, paths, inventory category and the titles and
        /// subtitles used when listing its contents.
        /// </summary>
        private static string[] stringKeys    = { "type", "name", "nameAndLevel", "tag", "rootPath", "description", "filter", "staticDescription", "boxPath", "invCategory", "contentsTitleNormal", "contentsTitleWithSubtitles", "contentsAlwaysSubtitle", "contentsFirstGroupSubtitle", "contentsRemainingGroupSubtitle" };
        /// <summary>
        /// Int fields; inMarketCount is always reset to 0 in CustomParse, so any value in the data
        /// is discarded.
        /// </summary>
        private static string[] intKeys       = { "useGenericName", "rarity", "max", "inMarketCount", "adminPanelBox" };
        private static string[] floatKeys     = {};
        /// <summary>
        /// Context references; productType is filled in by CustomParse from "type" rather than read
        /// as given.
        /// </summary>
        private static string[] contextKeys   = { "productType", "finalItemType", "invCategoryData", "rarityType", "cur", "inPeakPlayCount", "inPeakPlayList", "contents" };

        /// <summary> Return object type </summary>
        public override string ObjectType { get { return "mysterybox-object"; } }

        /// <summary> Return list of string keys </summary>
        public override string[] StringKeys { get { return stringKeys; } }
        /// <summary> Return list of int keys </summary>
        public override string[] IntKeys { get { return intKeys; } }
        /// <summary> Return list of float keys </summary>
        public override string[] FloatKeys { get { return floatKeys; } }
        /// <summary> Return list of context keys </summary>
        public override string[] ContextKeys { get { return contextKeys; } }

        #endregion

        #region IParseCustom

        /// <summary>
        /// Runs after the keyed fields are read, since it reads "type" back from this object
        /// instead of from the raw data.
        /// </summary>
        public void CustomParse(
              System.Collections.Generic.Dictionary<string, object> data
            , System.Collections.Generic.Dictionary<string, System.Func<object, object>> modifiers
        )
        {
            string type;
            // An absent or empty type leaves productType as it was parsed, so a box with no type
            // keeps any explicit productType.
            if (TryGetValue("type", out type) && !string.IsNullOrEmpty(type))
            {
                // Example: type "boxA" becomes the reference ">!/objects.boxA", pointing the
                // product at the object of that name.
                this["productType"] = ">!/objects." + type;
            }

            // Both counters start at zero on each parse, so reparsing never carries over a
            // previous count.
            this["inMarketCount"] = 0;
            this["inPeakPlayCount"] = 0;
        }

        #endregion
    }
}
