using Game.Data;
using Game.Data.GameState;
using Game.Entity;
using Game.Params;
using Lib.Core.Data;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Engine.GameData;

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
