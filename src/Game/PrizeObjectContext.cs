/*
 * Declares prize entries as an ObjectContext with three string keys, six integer keys covering
 * index, order, claim limits, cost and sort order, and one context key, instanceType, under the
 * tag "prize-object". It only returns these shared static arrays.
 */
namespace Game {
	public class PrizeObjectContext : Data.ObjectContext {

		public PrizeObjectContext() : base() {}
		public PrizeObjectContext(string n) : base(n) {}
		public PrizeObjectContext(Lib.Core.Data.NOOP noop) : base(noop) {}

		static string[] stringKeys = { "tag", "shipTemplate", "subHeading" };
		static string[] intKeys = { "index", "order", "maxClaim", "numPerClaim", "cost", "sortOrder" };
		static string[] floatKeys = { };
		static string[] contextKeys = { "instanceType" };

		public override string ObjectType { get { return "prize-object"; } }
        public override string[] StringKeys { get { return stringKeys; } }
        public override string[] IntKeys { get { return intKeys; } }
        public override string[] FloatKeys { get { return floatKeys; } }
        public override string[] ContextKeys { get { return contextKeys; } }

    }
}
