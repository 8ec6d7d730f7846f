using System;
using Lib.Core.Data;

namespace Game
{
	/// <summary>
	/// Damage Type Data 
	/// </summary>
	public class DamageTypeObjectContext : global::Game.Data.ObjectContext
	{
		/// <summary>
		/// Data object for a damage type, with "damageTypeVersion" and "sortOrder" as int keys. Its
		/// type string is "damagetypedata-object", which does not follow the class name the way the
		/// other types' strings do. Constructors all defer to ObjectContext.
		/// </summary>
		public DamageTypeObjectContext() { }
		public DamageTypeObjectContext(string n) : base(n) { }
	    public DamageTypeObjectContext(NOOP noop) : base(noop) { }

		/// <summary>
		/// The exact (case sensitive) type of this object
		/// </summary>
		public override string ObjectType { get { return "damagetypedata-object"; } }

		/// <summary>
		/// String keys
		/// </summary>
		private static string[] stringKeys = new string[] { "type", "tag", "dataName", "boostCategory", "damageTypeColour" };
		/// <summary>
		/// Int keys
		/// </summary>
		private static string[] intKeys = new string[] { "damageTypeVersion", "sortOrder" };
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
