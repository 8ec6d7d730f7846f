using Game.Comms.MessageOut;

namespace Game.Controllers
{
	/// <summary>
	/// Reports which reset id, map and connection type the disposed handle belonged to.
	/// </summary>
	public delegate void MetaConnectionHandleDisposedDelegate(int resetId, int mapId, MetaConnectionType type);
	
	public enum MetaConnectionType
	{
		Fleet,
		FleetExtended,
		Spectator,
	}
}
