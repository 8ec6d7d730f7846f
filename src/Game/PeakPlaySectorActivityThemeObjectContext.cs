using Lib.Core.Data;

namespace Game
{
    /// <summary>
    /// Theme for a peak play sector activity, covering its audio, dialog background, names, fleet
    /// icon and notification behaviour.
    /// </summary>
    public class PeakPlaySectorActivityThemeObjectContext : global::Game.Data.ObjectContext
    {
        #region C'tors

        /// <summary>
        /// Initializes a new instance of the <see cref="PeakPlaySectorActivityThemeObjectContext"/> class.
        /// </summary>
        public PeakPlaySectorActivityThemeObjectContext () {}

        /// <summary>
        /// Initializes a new instance of the <see cref="PeakPlaySectorActivityThemeObjectContext"/> class.
        /// </summary>
        /// <param name="n">new OBJ name</param>
        public PeakPlaySectorActivityThemeObjectContext(string n) : base(n) {}

        /// <summary>
        /// Initializes a new instance of the <see cref="PeakPlaySectorActivityThemeObjectContext"/> class.
        /// </summary>
        /// <param name="noop">Noop.</param>
        public PeakPlaySectorActivityThemeObjectContext(NOOP noop) : base(noop) {}

        #endregion

        #region ObjectContext

        /// <summary>
        /// Audio, background paths, colours and names are read as strings.
        /// </summary>
        private static string[] stringKeys    = { "type", "audioPlayOnStart", "audioPlayOnEnd", "dialogItemBackgroundPath", "dialogItemBackgroundColour", "activityName", "activityDescription", "activityShortName", "fleetIconPath" };
        /// <summary>
        /// The notification settings are int flags covering whether it shows, whether it can be
        /// dismissed, and whether it links to the activity's own dialog.
        /// </summary>
        private static string[] intKeys       = { "showNotification", "notifDismissable", "notifLinksActivitySpecificDialog" };
        private static string[] floatKeys     = {};
        private static string[] contextKeys   = {};

        /// <summary> Return object type </summary>
        public override string ObjectType { get { return "peakplaysectoractivitytheme-object"; } }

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
