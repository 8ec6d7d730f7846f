using System;
using Lib.Core.Data;

namespace Game
{
	/// <summary>
	/// Event Info Popup Data 
	/// </summary>
	public class EventInfoPopupObjectContext : global::Game.Data.ObjectContext
	{
		/// <summary>
		/// Data object for an event's info popup: image root path, image file, logo, title and
		/// description as strings. "wideAspect" is its only int key, and it accepts no float or
		/// context keys. Constructors all defer to ObjectContext.
		/// </summary>
		public EventInfoPopupObjectContext() { }
		public EventInfoPopupObjectContext(string n) : base(n) { }
	    public EventInfoPopupObjectContext(NOOP noop) : base(noop) { }

		/// <summary>
		/// The exact (case sensitive) type of this object
		/// </summary>
		public override string ObjectType { get { return "eventinfopopup-object"; } }

		/// <summary>
		/// String keys
		/// </summary>
		private static string[] stringKeys = new string[] { "type", "infoPopupImgRootPath", "infoPopupImageFile", "infoPopupLogo", "infoPopupTitle", "infoPopupDescription" };
		/// <summary>
		/// Int keys
		/// </summary>
		private static string[] intKeys = new string[] { "wideAspect" };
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
