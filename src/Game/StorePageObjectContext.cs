using System;
using Lib.Core.Data;

namespace Game
{
	/// <summary>
	/// Store Page Data 
	/// </summary>
	public class StorePageObjectContext : global::Game.Data.ObjectContext
	{
		/// <summary>
		/// Data object for a store page: prefab, visual type, dialog tag and dialog open override
		/// as strings. "requiresAmber" is its only int key, and it accepts no float or context
		/// keys. Constructors all defer to ObjectContext.
		/// </summary>
		public StorePageObjectContext() { }
		public StorePageObjectContext(string n) : base(n) { }
	    public StorePageObjectContext(NOOP noop) : base(noop) { }

		/// <summary>
		/// The exact (case sensitive) type of this object
		/// </summary>
		public override string ObjectType { get { return "storepage-object"; } }

		/// <summary>
		/// String keys
		/// </summary>
		private static string[] stringKeys = new string[] { "type", "prefab", "visualType", "dialogTag", "dialogOpenOverride" };
		/// <summary>
		/// Int keys
		/// </summary>
		private static string[] intKeys = new string[] { "requiresAmber" };
		/// <summary>
		/// Float keys
		/// </summary>
		private static string[] floatKeys = new string[] { };
		/// <summary>
		/// Context keys
		/// </summary>
		private static string[] contextKeys = new string[]{  };


		// All valid String Keys for this object type
		public override string[] StringKeys { get { return stringKeys; } }
		// All valid Int Keys for this object type
		public override string[] IntKeys { get { return intKeys; } }
		// All valid Float Keys for this object type
		public override string[] FloatKeys { get { return floatKeys; } }
		// All valid Context Keys for this object type
		public override string[] ContextKeys { get { return contextKeys; } }
	}
}
