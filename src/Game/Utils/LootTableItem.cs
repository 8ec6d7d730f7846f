/*
 * Loot table entry holding a blueprint name, a tier, and a minimum and maximum version.
 */
using Game.Data.GameState;
using Lib.Core.Data;
using Lib.Core.Worker;

namespace Game.Utils
{
	public struct LootTableItem
	{
		public string mBlueprint;
		public int mTier;
		public int mMinimumVersion;
		public int mMaximumVersion;
	}
}
