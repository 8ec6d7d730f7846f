/*
 * Declares loot tables as an ObjectContext with five string keys, three integer keys and one
 * context key, items, under the tag "loot-object". No parse step is added; the overridden
 * properties only return the shared static arrays.
 */
namespace Game {
	public class LootObjectContext : Data.ObjectContext {

		public LootObjectContext() : base() {}
		public LootObjectContext(string n) : base(n) {}
		public LootObjectContext(Lib.Core.Data.NOOP noop) : base(noop) {}

		static string[] stringKeys = { "type", "tag", "rootPath", "iconName", "tableTitle" };
		static string[] intKeys = { "rarity", "minimumProgressRequired", "isForLootTableOverride" };
		static string[] floatKeys = { };
		static string[] contextKeys = { "items" };

		public override string ObjectType { get { return "loot-object"; } }
        public override string[] StringKeys { get { return stringKeys; } }
        public override string[] IntKeys { get { return intKeys; } }
        public override string[] FloatKeys { get { return floatKeys; } }
        public override string[] ContextKeys { get { return contextKeys; } }
    }
}
