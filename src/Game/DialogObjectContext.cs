/*
 * Describes dialogs as an ObjectContext named "dialog-object", holding "id", "title", "message",
 * "image" and "defaultBtn" as strings and "ok", "cancel", "speedUp", "yes" and "no" as ints. The
 * float and context lists are empty arrays, so those properties return zero-length arrays rather
 * than null.
 */
using Lib.Engine.GameData;
using Lib.Core.Utils;
using Lib.Core.Data;
using Game.Data;
using Game.Data.GameState;

namespace Game
{
    public class DialogObjectContext : ObjectContext
    {
        public DialogObjectContext() : base() { }
        public DialogObjectContext(string n) : base(n) { }
        public DialogObjectContext(NOOP noop) : base(noop) { }

        private static string[] stringKeys = new string[]
        {
            "id",
            "title",
            "message",
            "image",
            "defaultBtn",
        };

        /// <summary>
        /// "cb" is an int key here, whereas the item contexts in this document list it among their
        /// context keys.
        /// </summary>
        private static string[] intKeys = new string[]
        {
            "objectorder",
            "cb",

            "ok",
            "cancel",
            "speedUp",
            "yes",
            "no",
        };

        private static string[] floatKeys = new string[]
        {

        };

        private static string[] contextKeys = new string[]
        {

        };

        public override string ObjectType
        {
            get { return "dialog-object"; }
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
