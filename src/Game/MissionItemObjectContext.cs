/*
 * Describes mission items as an ObjectContext named "missionitem-object" that carries just three
 * string keys: "item", "name" and "icon". The int, float and context lists are empty arrays, so
 * those properties return zero-length arrays, and the constructors only forward to the base.
 */
using Game.Data;
using Lib.Core.Data;
using Lib.Core.Utils;
using Lib.Engine.GameData;

namespace Game
{
    public class MissionItemObjectContext : ObjectContext
    {
        public MissionItemObjectContext() : base() { }
        public MissionItemObjectContext(string n) : base(n) { }
        public MissionItemObjectContext(NOOP noop) : base(noop) { }

        /// <summary>
        /// The only non-empty list; every key this context declares is a string.
        /// </summary>
        private static string[] stringKeys = new string[]
        {
            "item",
            "name",
            "icon",
        };

        private static string[] intKeys = new string[]
        {

        };

        private static string[] floatKeys = new string[]
        {

        };

        private static string[] contextKeys = new string[]
        {

        };

        public override string ObjectType
        {
            get { return "missionitem-object"; }
        }

        public override string[] StringKeys
        {
            get { return stringKeys; }
        }

        public override string[] IntKeys
        {
            get { return intKeys; }
        }

        public override string[] FloatKeys
        {
            get { return floatKeys; }
        }

        public override string[] ContextKeys
        {
            get { return contextKeys; }
        }
    }
}
