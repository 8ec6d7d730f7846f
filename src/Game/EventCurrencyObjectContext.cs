using Lib.Core.Data;

namespace Game
{
    /// <summary>
    /// Theme for an event currency's points name, icon and text.
    /// </summary>
    public class EventCurrencyObjectContext : global::Game.Data.ObjectContext
    {
        #region C'tors

        /// <summary>
        /// Initializes a new instance of the <see cref="EventCurrencyObjectContext"/> class.
        /// </summary>
        public EventCurrencyObjectContext () {}

        /// <summary>
        /// Initializes a new instance of the <see cref="EventCurrencyObjectContext"/> class.
        /// </summary>
        /// <param name="n">new OBJ name</param>
        public EventCurrencyObjectContext(string n) : base(n) {}

        /// <summary>
        /// Initializes a new instance of the <see cref="EventCurrencyObjectContext"/> class.
        /// </summary>
        /// <param name="noop">Noop.</param>
        public EventCurrencyObjectContext(NOOP noop) : base(noop) {}

        #endregion

        #region ObjectContext

        /// <summary>
        /// currentPoints and pointsEarnedSplash are read as text rather than numbers.
        /// </summary>
        private static string[] stringKeys    = { "type", "pointsName", "pointsIconRootPath", "pointsIcon", "currentPoints", "pointsEarnedSplash" };
        private static string[] intKeys       = {};
        private static string[] floatKeys     = {};
        /// <summary>
        /// No context references, so the currency links to no other object.
        /// </summary>
        private static string[] contextKeys   = {};

        /// <summary> Return object type </summary>
        public override string ObjectType { get { return "eventcurrency-object"; } }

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
