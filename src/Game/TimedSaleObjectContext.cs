/*
 * Declares timed sale records as an ObjectContext with four string keys, six integer keys covering
 * cost, ship count and displayed discount values, and one context key, leadShip, under the tag
 * "timedsale-object". Unlike the weapon and consumable contexts, it lists cur and cb as integer
 * keys.
 */
namespace Game {
	public class TimedSaleObjectContext : Data.ObjectContext {

		public TimedSaleObjectContext() : base() {}
		public TimedSaleObjectContext(string n) : base(n) {}
		public TimedSaleObjectContext(Lib.Core.Data.NOOP noop) : base(noop) {}

		static string[] stringKeys = { "type", "tag", "name", "equippedList" };
		static string[] intKeys = { "cost", "shipCount", "dispPercDiscount", "dispOrigCost", "cur", "cb" };
		static string[] floatKeys = { };
		static string[] contextKeys = { "leadShip" };

		public override string ObjectType { get { return "timedsale-object"; } }
        public override string[] StringKeys { get { return stringKeys; } }
        public override string[] IntKeys { get { return intKeys; } }
        public override string[] FloatKeys { get { return floatKeys; } }
        public override string[] ContextKeys { get { return contextKeys; } }

    }
}
