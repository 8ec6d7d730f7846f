using System;
using Lib.Core.Data;

namespace Game
{
	/// <summary>
	/// Event Theme Data 
	/// </summary>
	public class EventTextThemeObjectContext : global::Game.Data.ObjectContext
	{
		/// <summary>
		/// Data object for an event's texts and notification strings. "showPreviewOnlyBanner" is
		/// its only int key; every other key here is a string, and it accepts no float or context
		/// keys. Constructors all defer to ObjectContext.
		/// </summary>
		public EventTextThemeObjectContext() { }
		public EventTextThemeObjectContext(string n) : base(n) { }
	    public EventTextThemeObjectContext(NOOP noop) : base(noop) { }

		/// <summary>
		/// The exact (case sensitive) type of this object
		/// </summary>
		public override string ObjectType { get { return "eventtexttheme-object"; } }

		/// <summary>
		/// String keys
		/// </summary>
		private static string[] stringKeys = new string[] { "type", "name", "mainInstructions", "convertInstructions", "finishedInstructions", "shopClosedInstructions", "notifStartsIn", "notifTimeRemain", "notifEventClosed", "notifPoints", "cardBannerText", "cardBannerTextComplete", "cardBannerTextConvert", "factionSelectTitle", "npcBaseAttackLabel" };
		/// <summary>
		/// Int keys
		/// </summary>
		private static string[] intKeys = new string[] {"showPreviewOnlyBanner"  };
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
