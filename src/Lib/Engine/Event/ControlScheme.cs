using System.Collections.Generic;
using UnityEngine;
using Lib.Core.Math;

namespace Lib.Engine.Event {

	/// <summary>
	/// Control scheme - one viewport's mappings from actions to keys, contexts
	/// Register these in a stack to allow for dynamic control providing and swapping
	/// </summary>
	public struct ControlScheme {
		/// <summary>
		/// The control scheme identifier.
		/// </summary>
		public int schemeId;

		/// <summary>
		/// The control scheme context.
		/// </summary>
		public ControlSchemeContextData context;

		/// <summary>
		/// The control scheme key maps.
		/// </summary>
		public List<KeyMap> keyMaps;
	}

	/// <summary>
	/// Control scheme context data.
	/// </summary>
	public struct ControlSchemeContextData {
		/// <summary>
		/// This struct is held by value inside ControlScheme, so its strings are copied along with
		/// the scheme. keyMaps is different: it is a List, so copies of a scheme share the same
		/// list.
		/// </summary>
		public string strafeText;
		public string moveText;
		public string toStrafeText;
		public string attackText;
		public string platformClickText;
	}
}
