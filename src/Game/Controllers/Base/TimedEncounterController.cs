using Game.Comms.MessageOut;
using Game.UI.Converters;
using Lib.Core.Data;
using Game.Comms.MessageIn;
using Game.Data;
using Game.Params;
using Game.Data.GameState;
using Foundation.Tasks;
using Game.Entity;
using Lib.Core.Process;
using Lib.Core.Logging;
using Game.Tables;
using Lib.Engine.GUI;

namespace Game.Controllers.Base
{
	/// <summary>
	/// TimedEncounterEventDelegate is used to notify subscribers of a TimedEncounter's state changes.
	/// </summary>
	public delegate void TimedEncounterEventDelegate(TimedEncounter controller, bool playSound);
}
