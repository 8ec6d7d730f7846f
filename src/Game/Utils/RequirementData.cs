using Lib.Core.Logging;
using Lib.Core.Worker;
using UnityEngine;

namespace Game.Utils
{
	/// <summary>
	/// Contains requirements for each tag when searching for more requirements.
	/// </summary>
	public struct RequirementData
	{
		/// <summary>
		/// i.e. "risk_capacity_3"
		/// </summary>
		public string Tag;

		/// <summary>
		/// i.e. "playerObject.context.starting_lab.risk_capacity3"
		/// </summary>
		public string Context;

		/// <summary>
		/// i.e. NOOP
		/// </summary>
		public string Details;
	}
}
