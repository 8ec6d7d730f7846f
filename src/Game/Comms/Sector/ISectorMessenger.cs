using com.belvora.net.conn.tcp;
using Lib.Core.Data;
using com.belvora.net.tcp;

namespace Game.Comms.Sector
{
	public interface ISectorMessenger
	{
		/// <summary>
		/// Receives the message both whole and already split into tokens, together with its map id.
		/// </summary>
		void DispatchMeta(string fullMsg, string[] tokens, int mapId);
	}
}
