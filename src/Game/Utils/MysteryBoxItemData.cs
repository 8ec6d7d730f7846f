/*
 * Mystery box item holding a type, a context path, a min and max, and a roll group.
 */
using Lib.Engine.GameData;

namespace Game.Utils
{
	public struct MysteryBoxItemData
	{
		public string ItemType;
		public string ContextPath;
		public int Min;
		public int Max;
		public int RollGroup;
	}
}
