/*
 * Chat channels, where Nearby aliases Planet and MaxChannels is 4, one past Alliance.
 */
using Game.Params;

namespace Game.UIControllers.ChatDialog.Data
{
	public enum ChatChannelType
	{
		None = -1,
		Group = 0,
		Planet = 1,
		Sector = 2,
		Alliance = 3,
		Nearby = Planet,
		MaxChannels = 4
	}
}
