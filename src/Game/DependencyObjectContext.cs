/*
 * Declares the keys of dependency records as an ObjectContext: six string keys, two integer keys
 * including purchasable, and three context keys including cost, under the tag "dependency-object".
 * It adds no custom parse step; it only returns these shared static arrays and the tag.
 */
namespace Game {
	public class DependencyObjectContext : Data.ObjectContext {

		public DependencyObjectContext() : base() {}
		public DependencyObjectContext(string n) : base(n) {}
		public DependencyObjectContext(Lib.Core.Data.NOOP noop) : base(noop) {}

		static string[] stringKeys = { "type", "tag", "name", "cancelMission", "nameAndLevel", "rootPath" };
		static string[] intKeys = { "objectorder", "purchasable" };
		static string[] floatKeys = { };
		static string[] contextKeys = { "cur", "cb", "cost" };

		public override string ObjectType { get { return "dependency-object"; } }
        public override string[] StringKeys { get { return stringKeys; } }
        public override string[] IntKeys { get { return intKeys; } }
        public override string[] FloatKeys { get { return floatKeys; } }
        public override string[] ContextKeys { get { return contextKeys; } }

    }
}
