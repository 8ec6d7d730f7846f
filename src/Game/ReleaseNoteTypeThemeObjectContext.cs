using Lib.Core.Data;

namespace Game
{
    /// <summary>
    /// Theme for a release note type: its prefab, opening audio and dialog background.
    /// </summary>
    public class ReleaseNoteTypeThemeObjectContext : global::Game.Data.ObjectContext
    {
        #region C'tors

        /// <summary>
        /// Initializes a new instance of the <see cref="ReleaseNoteTypeThemeObjectContext"/> class.
        /// </summary>
        public ReleaseNoteTypeThemeObjectContext () {}

        /// <summary>
        /// Initializes a new instance of the <see cref="ReleaseNoteTypeThemeObjectContext"/> class.
        /// </summary>
        /// <param name="n">new OBJ name</param>
        public ReleaseNoteTypeThemeObjectContext(string n) : base(n) {}

        /// <summary>
        /// Initializes a new instance of the <see cref="ReleaseNoteTypeThemeObjectContext"/> class.
        /// </summary>
        /// <param name="noop">Noop.</param>
        public ReleaseNoteTypeThemeObjectContext(NOOP noop) : base(noop) {}

        #endregion

        #region ObjectContext

        /// <summary>
        /// All five fields are text, the colour included; no ObjectType is declared here.
        /// </summary>
        private static string[] stringKeys    = { "type", "prefab", "audioPlayOnOpen", "dialogItemBackgroundPath", "dialogItemBackgroundColour" };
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
