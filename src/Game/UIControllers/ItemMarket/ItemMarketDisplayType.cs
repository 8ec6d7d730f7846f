/*
 * Item market display modes: an external or internal storefront, or a single item.
 */
namespace Game.UIControllers.ItemMarket
{
	public enum ItemMarketDisplayType 
	{
		StorefrontExternal,
		StorefrontInternal,
		Item
	}
}
