namespace Game.UIControllers.ItemMarket
{
	/// <summary>
	/// One row of the item market table: a store front or an item, the category it belongs to and
	/// the id it stands for (the category key for store fronts, the pack id for items).
	/// </summary>
	public class ItemMarketRowData : TaldevexRowWithItemPool
	{
		public ItemMarketDisplayType DisplayType;
		public string CategoryId;
		public string TargetId;
	}
}
