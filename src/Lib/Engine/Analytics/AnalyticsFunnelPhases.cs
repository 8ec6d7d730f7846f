using Game.Data;


using Game.Params;
using Game.Descriptor;
using Game.Data;
using Game.Data.GameState;
using Lib.Core.Data;
using UnityEngine;
using Lib.Core.Logging;
using UnityEngine;
using Game.Data;
using Game.Data.GameState;
using Game.Descriptor;
using Lib.Core.Data;
using Lib.Core.Process;
using Game.Comms;

using Game.UIControllers;
using UnityEngine;
using Game.Data;
using Lib.Engine.Event;
using Lib.Core.Data;
using Lib.Core.Logging;
using Lib.Engine.Entity;
using Game.Data.GameState;

using Lib.Engine.GameData;


using Lib.Core.Logging;
using Game.Data;
using Game.Data;
using Lib.Engine.Event;


namespace Lib.Engine.Analytics
{
	/// <summary>
	/// Defines a log event for an analytics funnel tag and phase during the phase.
	/// </summary>
	public struct AnalyticsFunnelPhases
	{
		/// <summary>
		/// These lowercase strings are the phase names put into log events, so renaming a value
		/// changes what the logs contain.
		/// </summary>
		public const string PHASE_NONE   = "none";   // no phase
		public const string PHASE_START  = "start";  // at the beginning of a funnel
		public const string PHASE_END    = "end";    // at the end of a funnel
		public const string PHASE_STEP   = "step";   // during a funnel, used to show progress
		public const string PHASE_CANCEL = "cancel"; // when a funnel is cancelled
	}
}
