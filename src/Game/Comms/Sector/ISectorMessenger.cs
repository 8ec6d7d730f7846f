/*
 * Hands on a meta message, both whole and split into tokens, for a map.
 */
using Lib.Core.Data;

namespace Game.Comms.Sector
{
	public interface ISectorMessenger
	{
		void DispatchMeta(string fullMsg, string[] tokens, int mapId);
	}
}
