/*
 * Orders a list of context paths by looking each one up under Context.Root and comparing values
 * from that context and its finalItemType. The category sort order is compared first, smallest
 * first. On a tie, a chain of tie-breakers runs: one chain for upgrades and another for everything
 * else, each ordered largest first. The two dictionaries give faction and hull names their rank in
 * the upgrade chain.
 */
using System;
using System.Collections.Generic;
using Game.Descriptor;
using Lib;
using Lib.Core.Utils;
using Lib.Core.Process;
using Lib.Engine.GameData;
using Lib.Engine.UIManagement;

namespace Game.UIController.Crafting.Web
{
	public class RecipeTabSort : ITableSort
	{
		/// <summary>
		/// Higher values sort earlier because the final comparison is reversed. A missing faction
		/// counts as Rebel (1), while a faction not in this table ranks 0, after Rebel.
		/// </summary>
		public static readonly Dictionary<string, int> RACE_ORDER = new Dictionary<string, int>()
		{
			{ "AXIS", 7 },
			{ "VSpec", 6 },
			{ "VMil", 5 },
			{ "Merc", 4 },
			{ "VSec", 3 },
			{ "VEGA", 2 },
			{ "Rebel", 1 },
		};
		
		/// <summary>
		/// A missing hullCategory counts as frigate (1) and an unknown one as 0, so carriers (8)
		/// come first.
		/// </summary>
		public static readonly Dictionary<string, int> CLASS_ORDER = new Dictionary<string, int>()
		{
			{ "carrier", 8 },
			{ "specialist", 7 },
			{ "defender", 6 },
			{ "cutter", 5 },
			{ "battleship", 4 },
			{ "destroyer", 3 },
			{ "cruiser", 2 },
			{ "frigate", 1 },
		};
		
		public string Identifier
		{
			get { return "ReSort"; }
		}
		
		public string DisplayName
		{
			get { return "-NEW SORT-"; }
		}
		
		public bool DefaultSelectedState
		{
			get { return true; }
		}

		/// <summary>
		/// Sorts the given list in place with List.Sort and returns that same instance. List.Sort
		/// is not stable, so entries equal on every key may come out in any order.
		/// </summary>
		public List<string> Sort( List<string> list )
		{
			list.Sort((x, y) =>
				{
					Context xCtxt = Context.Root.Get(x);
					Context yCtxt = Context.Root.Get(y);
					
					Context xFinalCtxt = xCtxt.Get("finalItemType");
					Context yFinalCtxt = yCtxt.Get("finalItemType");				
					
					// sort by category
					int xSortOrder = xCtxt.GetValueOrElse("productType.invCategoryData.sortOrder", 0);
					int ySortOrder = yCtxt.GetValueOrElse("productType.invCategoryData.sortOrder", 0);
					// This is the only key compared in ascending order, and a difference here
					// returns before any tie-breaker is read.
					if(xSortOrder != ySortOrder)
					{
						return xSortOrder.CompareTo(ySortOrder);
					}
					
					string productInvCategory = xCtxt.GetValueOrElse("productType.invCategory", string.Empty);
					// Which tie-break chain runs depends only on x's product category.
					if(productInvCategory == "Upgrade")
					{
						// sort by rarity
						xSortOrder = xFinalCtxt.GetValueOrElse("rarity", 0);
						ySortOrder = yFinalCtxt.GetValueOrElse("rarity", 0);
						if(xSortOrder == ySortOrder)
						{
							// compare races
							xSortOrder = RACE_ORDER.GetValueOrElse(xFinalCtxt.GetValueOrElse("faction", "Rebel"), 0);
							ySortOrder = RACE_ORDER.GetValueOrElse(yFinalCtxt.GetValueOrElse("faction", "Rebel"), 0);
							if(xSortOrder == ySortOrder)
							{
								// compare ship classes
								xSortOrder = CLASS_ORDER.GetValueOrElse(xFinalCtxt.GetValueOrElse("hullCategory", "frigate"), 0);
								ySortOrder = CLASS_ORDER.GetValueOrElse(yFinalCtxt.GetValueOrElse("hullCategory", "frigate"), 0);
								if(xSortOrder == ySortOrder)
								{
									// sort by sortOrder
									xSortOrder = xFinalCtxt.GetValueOrElse("sortOrder", 0);
									ySortOrder = yFinalCtxt.GetValueOrElse("sortOrder", 0);
									if(xSortOrder == ySortOrder)
									{
										// sort by markLevel
										xSortOrder = xFinalCtxt.GetValueOrElse("markLevel", 0);
										ySortOrder = yFinalCtxt.GetValueOrElse("markLevel", 0);
									}
								}
							}
						}
					}					
					else
					{
						// sort by rarity
						xSortOrder = xFinalCtxt.GetValueOrElse("rarity", 0);
						ySortOrder = yFinalCtxt.GetValueOrElse("rarity", 0);
						if(xSortOrder == ySortOrder)
						{
							// sort by sortOrder
							xSortOrder = xFinalCtxt.GetValueOrElse("sortOrder", 0);
							ySortOrder = yFinalCtxt.GetValueOrElse("sortOrder", 0);
							if(xSortOrder == ySortOrder)
							{
								// sort objectorder
								xSortOrder = xFinalCtxt.GetValueOrElse("objectorder", 0);
								ySortOrder = yFinalCtxt.GetValueOrElse("objectorder", 0);
							}
						}
					}
					// Each branch leaves in the pair the first key that differed, or the last key
					// of its chain if all matched, and compares y to x. For example, rarity 3
					// against rarity 1 gives 1.CompareTo(3) = -1, which puts the rarity 3 entry
					// first.
					return ySortOrder.CompareTo(xSortOrder);
				});		
			
			return list;
		}
	}
}
