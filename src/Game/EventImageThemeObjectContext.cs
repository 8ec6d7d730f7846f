using System;
using Lib.Core.Data;

namespace Game
{
	/// <summary>
	/// Event Theme Data 
	/// </summary>
	public class EventImageThemeObjectContext : global::Game.Data.ObjectContext
	{
		/// <summary>
		/// Data object for an event's image paths and banners; accepts only the string keys listed
		/// below, with no int, float or context keys. The parameterless, name and NOOP constructors
		/// all defer to ObjectContext, which decides what each leaves set.
		/// </summary>
		public EventImageThemeObjectContext() { }
		public EventImageThemeObjectContext(string n) : base(n) { }
	    public EventImageThemeObjectContext(NOOP noop) : base(noop) { }

		/// <summary>
		/// The exact (case sensitive) type of this object
		/// </summary>
		public override string ObjectType { get { return "eventimagetheme-object"; } }

		/// <summary>
		/// String keys
		/// </summary>
		private static string[] stringKeys = new string[] { "type", "imagePath", "rewardsBanner", "rewardsBannerMobile", "storeBanner", "storeBannerMobile", "notifBanner" };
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
