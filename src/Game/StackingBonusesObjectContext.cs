using System;
using Lib.Core.Data;

namespace Game
{
	/// <summary>
	/// Stacking Bonuses Data 
	/// </summary>
	public class StackingBonusesObjectContext : global::Game.Data.ObjectContext
	{
		/// <summary>
		/// Data object for a stacking bonus. Its names, stats, effects, tags and fleet stat changes
		/// are all held as strings, and its stack counts as the int keys "bonusMinStacks" and
		/// "bonusMaxStacks". "bonusEffectRedirect" and "fullStackBonusRedirect" are context keys,
		/// and no float keys are accepted.
		/// </summary>
		public StackingBonusesObjectContext() { }
		public StackingBonusesObjectContext(string n) : base(n) { }
	    public StackingBonusesObjectContext(NOOP noop) : base(noop) { }

		/// <summary>
		/// The exact (case sensitive) type of this object
		/// </summary>
		public override string ObjectType { get { return "stackingbonuses-object"; } }

		/// <summary>
		/// String keys
		/// </summary>
		private static string[] stringKeys = new string[] { "type", "tag", "bonusNameString", "bonusStatString", "bonusSubheadingString", "bonusPassiveBoostStat", "bonusDescString", "bonusEffectType", "bonusEffectContextPath", "bonusTag", "compatibleBonusTags", "fullStackBonusType", "fullStackBonusContextPath", "bonusColour", "bonusIcon", "fleetStatMultiply", "fleetStatAdd" };
		/// <summary>
		/// Int keys
		/// </summary>
		private static string[] intKeys = new string[] { "bonusMinStacks", "bonusMaxStacks" };
		/// <summary>
		/// Context keys
		/// </summary>
		private static string[] contextKeys = new string[] { "bonusEffectRedirect", "fullStackBonusRedirect" };

		// All valid String Keys for this object type
		public override string[] StringKeys { get { return stringKeys; } }
		// All valid Int Keys for this object type
		public override string[] IntKeys { get { return intKeys; } }
		// All valid Float Keys for this object type
        private static string[] floatKeys = new string[] { };
        /// <summary>
        /// This float key list is declared here, after the other lists, but works the same as in
        /// the other types: the array is empty, so no float keys are accepted.
        /// </summary>
        public override string[] FloatKeys { get { return floatKeys; } }
		// All valid Context Keys for this object type
		public override string[] ContextKeys { get { return contextKeys; } }
	}
}
