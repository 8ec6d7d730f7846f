using Lib.Core.Data;

namespace Game
{
    /// <summary>
    /// Holds a single item pack description text keyed by type.
    /// </summary>
    public class ItemPackDescriptionObjectContext : global::Game.Data.ObjectContext
    {
        #region C'tors

        /// <summary>
        /// Initializes a new instance of the <see cref="ItemPackDescriptionObjectContext"/> class.
        /// </summary>
        public ItemPackDescriptionObjectContext () {}

        /// <summary>
        /// Initializes a new instance of the <see cref="ItemPackDescriptionObjectContext"/> class.
        /// </summary>
        /// <param name="n">new OBJ name</param>
        public ItemPackDescriptionObjectContext(string n) : base(n) {}

        /// <summary>
        /// Initializes a new instance of the <see cref="ItemPackDescriptionObjectContext"/> class.
        /// </summary>
        /// <param name="noop">Noop.</param>
        public ItemPackDescriptionObjectContext(NOOP noop) : base(noop) {}

        #endregion

        #region ObjectContext

        /// <summary>
        /// Only type and itemPackDescription are read.
        /// </summary>
        private static string[] stringKeys    = { "type", "itemPackDescription" };
        private static string[] intKeys       = {};
        private static string[] floatKeys     = {};
        private static string[] contextKeys   = {};

        /// <summary> Return object type </summary>
        public override string ObjectType { get { return "itempackdescription-object"; } }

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
