using System;
using System.Collections.Generic;
using Lib.Core.Data;

namespace Game
{
	/// <summary>
	/// Description Data 
	/// </summary>
	public class DescriptionObjectContext : global::Game.Data.ObjectContext, global::Game.Data.GameState.IParseCustom
	{
		/// <summary>
		/// Data object holding one "description" string. Through IParseCustom it turns a missing,
		/// null or empty description into a single space, so readers of "description" get a
		/// non-empty string. Constructors all defer to ObjectContext.
		/// </summary>
		public DescriptionObjectContext() { }
		public DescriptionObjectContext(string n) : base(n) {}
	    public DescriptionObjectContext(NOOP noop) : base(noop) { }

		/// <summary>
		/// The exact (case sensitive) type of this object
		/// </summary>
		public override string ObjectType { get { return "description-object"; } }

		/// <summary>
		/// String keys
		/// </summary>
		private static string[] stringKeys = new string[] { "type", "description" };
		/// <summary>
		/// Int keys
		/// </summary>
		private static string[] intKeys = new string[] {  };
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

		/// <summary>
		/// Runs with the parsed data already on this object; it reads its own "description" and
		/// ignores the data and modifiers arguments.
		/// </summary>
		public void CustomParse(Dictionary<string, object> data, Dictionary<string, Func<object, object>> modifiers)
		{
			//protect against empty description
			if (String.IsNullOrEmpty(GetValueOrElse("description", String.Empty)))
			{
				// A single space, not an empty string, so that the IsNullOrEmpty check passes on
				// later reads. A description made only of whitespace is kept as given.
				this["description"] = " ";
			}
		}
	}
}
