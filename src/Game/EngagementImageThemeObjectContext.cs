using Lib.Core.Data;

namespace Game
{
    /// <summary>
    /// Theme for engagement images: a main image and a feature image, each with its path.
    /// </summary>
    public class EngagementImageThemeObjectContext : global::Game.Data.ObjectContext
    {
        #region C'tors

        /// <summary>
        /// Initializes a new instance of the <see cref="EngagementImageThemeObjectContext"/> class.
        /// </summary>
        public EngagementImageThemeObjectContext () {}

        /// <summary>
        /// Initializes a new instance of the <see cref="EngagementImageThemeObjectContext"/> class.
        /// </summary>
        /// <param name="n">new OBJ name</param>
        public EngagementImageThemeObjectContext(string n) : base(n) {}

        /// <summary>
        /// Initializes a new instance of the <see cref="EngagementImageThemeObjectContext"/> class.
        /// </summary>
        /// <param name="noop">Noop.</param>
        public EngagementImageThemeObjectContext(NOOP noop) : base(noop) {}

        #endregion

        #region ObjectContext

        /// <summary>
        /// Image and path are kept as separate strings for both images; no ObjectType is declared
        /// here.
        /// </summary>
        private static string[] stringKeys    = { "type", "imagePath", "image", "featureImagePath", "featureImage" };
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
