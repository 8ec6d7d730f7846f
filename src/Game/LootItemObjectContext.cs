/*
 * Declares loot item entries as an ObjectContext: one string key, three integer keys including a
 * minVersion and maxVersion pair, one float key and one context key, type, under the tag
 * "lootitem-object". It adds no parse step.
 */
namespace Game {
	public class LootItemObjectContext : Data.ObjectContext {

		public LootItemObjectContext() : base() {}
		public LootItemObjectContext(string n) : base(n) {}
		public LootItemObjectContext(Lib.Core.Data.NOOP noop) : base(noop) {}

		static string[] stringKeys = { "category" };
		static string[] intKeys = { "minVersion", "maxVersion", "tier" };
		static string[] floatKeys = { "highlighted" };
		static string[] contextKeys = { "type" };

		public override string ObjectType { get { return "lootitem-object"; } }
        public override string[] StringKeys { get { return stringKeys; } }
        public override string[] IntKeys { get { return intKeys; } }
        public override string[] FloatKeys { get { return floatKeys; } }
        public override string[] ContextKeys { get { return contextKeys; } }

    }
}
