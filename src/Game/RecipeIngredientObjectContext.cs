/*
 * Declares one recipe ingredient as an ObjectContext holding typeName, quantity and a type
 * context. RecipeObjectContext.CustomParse creates these under its parts list and fills all three
 * from a "name:count" part string. typeName gets the name, type gets the link ">!/objects.<name>",
 * and quantity gets the parsed count.
 */
namespace Game {
	public class RecipeIngredientObjectContext : Data.ObjectContext {

        #region Constructors

        public RecipeIngredientObjectContext() : base()             { }
        public RecipeIngredientObjectContext(string n) : base(n)    { }
        public RecipeIngredientObjectContext(Lib.Core.Data.NOOP noop) : base(noop) { }

        #endregion

        #region Static fields
        static string[] stringKeys = { "typeName" };
        static string[] intKeys = { "quantity" };
        static string[] floatKeys = { };
        static string[] contextKeys = { "type" };

        #endregion

        #region Properties

        public override string ObjectType { get { return "recipeIngredient-object"; } }
        public override string[] StringKeys { get { return stringKeys; } }
        public override string[] IntKeys { get { return intKeys; } }
        public override string[] FloatKeys { get { return floatKeys; } }
        public override string[] ContextKeys { get { return contextKeys; } }

        #endregion

    }
}
