using System;
using Lib.Core.Data;

namespace Game
{
	/// <summary>
	/// Event Theme Data 
	/// </summary>
	public class EventSoundThemeObjectContext : global::Game.Data.ObjectContext
	{
		/// <summary>
		/// Data object for an event's start and end sounds, held as the string keys
		/// "eventStartSound" and "eventEndSound". No int, float or context keys are accepted.
		/// Constructors all defer to ObjectContext.
		/// </summary>
		public EventSoundThemeObjectContext() { }
		public EventSoundThemeObjectContext(string n) : base(n) { }
	    public EventSoundThemeObjectContext(NOOP noop) : base(noop) { }

		/// <summary>
		/// The exact (case sensitive) type of this object
		/// </summary>
		public override string ObjectType { get { return "eventsoundtheme-object"; } }

		/// <summary>
		/// String keys
		/// </summary>
		private static string[] stringKeys = new string[] { "type", "eventStartSound", "eventEndSound" };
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
	}
}
