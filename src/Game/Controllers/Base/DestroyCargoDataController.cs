using Foundation.Tasks;
using Game.Comms.MessageOut;
using Game.Data;
using Game.Data.GameState;
using Game.Entity;
using Game.Params;
using Game.UI.Converters;
using Lib.Core.Data;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Engine.GameData;
using Lib.Engine.GUI;

namespace Game.Controllers.Base
{
	/// <summary>
	/// Faction selected callback.
	/// </summary>
	public delegate void DestroyCargoFactionSelected(string faction);
	
	/// <summary>
	/// Prizes loaded callback.
	/// </summary>
	public delegate void DestroyCargoPrizesLoaded();
	
	/// <summary>
	/// Storage callback.
	/// </summary>
	public delegate void DestroyCargoStorageDelegate();
	
	/// <summary>
	/// Refund callback.
	/// </summary>
	public delegate void DestroyCargoRefundDelegate(int remainingPoints);
	
	/// <summary>
	/// Data callback.
	/// </summary>
	public delegate void DestroyCargoDataDelegate();
}
