using Lib.Core.Data;
using Game.Data;
using Game.Params;
using Game.Data.GameState;
using Game.Entity;
using Lib.Core.Process;
using Lib.Core.Logging;

namespace Game.Controllers.Base
{
	/// <summary>
	/// TimedEncounterEventDelegate is used to notify subscribers of a TimedEncounter's state changes.
	/// </summary>
	public delegate void TimedEncounterEventDelegate(TimedEncounter controller, bool playSound);
}
