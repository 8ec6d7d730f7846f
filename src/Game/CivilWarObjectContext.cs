/*
 * Describes civil-war records as an ObjectContext with three string keys and no integer, float or
 * context keys. Its ObjectType returns "event-object", the same string EventObjectContext returns.
 */
namespace Game
{
    public class CivilWarObjectContext : Data.ObjectContext 
    {
#region Constructors

        public CivilWarObjectContext() : base()                 { }
        public CivilWarObjectContext(string n) : base(n)        { }
        public CivilWarObjectContext(Lib.Core.Data.NOOP noop) : base(noop) { }

#endregion

#region Static fields
        /// <summary>
        /// Static, so one array is shared by all instances, and the StringKeys property returns
        /// this array itself rather than a copy.
        /// </summary>
        static string[] stringKeys = { 
            "type", "tag",
            "name"
        };
        static string[] intKeys = { };
        static string[] floatKeys = { };
        static string[] contextKeys = { };

#endregion

#region Properties
        public override string ObjectType { get { return "event-object"; } }
        public override string[] StringKeys { get { return stringKeys; } }
        public override string[] IntKeys { get { return intKeys; } }
        public override string[] FloatKeys { get { return floatKeys; } }
        public override string[] ContextKeys { get { return contextKeys; } }

#endregion
    }
}
