using Lib.Core.Data;
using Lib.Core.Utils;

namespace Game
{
    /// <summary>
    /// Ship template shape. CustomParse derives completedItem from the first field of a comma
    /// separated template string in the raw data.
    /// </summary>
    public class ShipTemplateDefObjectContext : global::Game.Data.ObjectContext, global::Game.Data.GameState.IParseCustom
    {
        #region C'tors

        /// <summary>
        /// Initializes a new instance of the <see cref="ShipTemplateDefObjectContext"/> class.
        /// </summary>
        public ShipTemplateDefObjectContext () {}

        /// <summary>
        /// Initializes a new instance of the <see cref="ShipTemplateDefObjectContext"/> class.
        /// </summary>
        /// <param name="n">new OBJ name</param>
        public ShipTemplateDefObjectContext(string n) : base(n) {}

        /// <summary>
        /// Initializes a new instance of the <see cref="ShipTemplateDefObjectContext"/> class.
        /// </summary>
        /// <param name="noop">Noop.</param>
        public ShipTemplateDefObjectContext(NOOP noop) : base(noop) {}

        #endregion

        #region ObjectContext

        /// <summary>
        /// String fields for naming, description, icon location and inventory category.
        /// </summary>
        private static string[] stringKeys    = { "type", "tag", "name", "shortDescription", "iconRootPath", "icon", "nameAndLevel", "description", "invCategory" };
        private static string[] intKeys       = {};
        private static string[] floatKeys     = {};
        /// <summary>
        /// completedItem is set by CustomParse when a usable template string is present; otherwise
        /// it keeps any parsed value.
        /// </summary>
        private static string[] contextKeys   = { "completedItem", "invCategoryData" };

        /// <summary> Return object type </summary>
        public override string ObjectType { get { return "shiptemplatedef-object"; } }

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
        /// Reads "shipTemplateString" from the raw data, which is not one of the declared keys, so
        /// only this method looks at it.
        /// </summary>
        public void CustomParse(
              System.Collections.Generic.Dictionary<string, object> data
            , System.Collections.Generic.Dictionary<string, System.Func<object, object>> modifiers
        )
        {
            if (data.ContainsKey("shipTemplateString"))
            {
                string st = data.GetAsTypeOrElse<string, object, string>("shipTemplateString", string.Empty);
                // A missing, non-string or empty value falls back to an empty string and changes
                // nothing.
                if (!string.IsNullOrEmpty(st))
                {
                    int splitPos = st.IndexOf(',');
                    // A comma at index 0 or no comma at all is skipped, so a template with no
                    // leading name sets no completedItem.
                    if (splitPos > 0)
                    {
                        // Example: "shipX,3,4" gives objName "shipX" and the reference
                        // ">!/objects.shipX".
                        string objName = st.Substring(0, splitPos);
                        this["completedItem"] = Lib.Core.Utils.StringUtil.EmptyStringBuilder
                            .Append(">!/objects.")
                            .Append(objName)
                            .ToString()
                        ;
                    }
                }
            }
        }

        #endregion
    }
}
