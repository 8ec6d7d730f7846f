/*
 * Sets up a workshop's crafting context and decides which crafting dialog tab to open. Init sets
 * default context values, and a "craftingRecipe" property rewrites the "crafting" entry. For
 * adjacency, ship factories are the preferred placement targets.
 */
namespace Game.Controllers.Base
{
	using global::Game.UIControllers.Crafting.Web;
	using System.Collections.Generic;
	using Lib.Engine.GameData;


	using UnityEngine;
	
	public class WorkshopController : ModuleController
	{
		#region Public

		public override void Init(BaseController controller, string context, bool isPlacement)
		{
			base.Init (controller, context, isPlacement);
			CurrentContext ["crafting"] = "static.consumable";
			CurrentContext ["craftingRecipe"] = string.Empty;
			CurrentContext ["hasAdjacent"] = 1;
		}
		

		public override void OnBasePropertySet(string name, object value)
		{
			if (name == "craftingRecipe") 
			{
				// For example, a recipe value "anvil" makes "crafting" become ">!/objects.anvil".
				CurrentContext["crafting"] = ">!/objects." + value.ToString();
			}
			base.OnBasePropertySet (name, value);
		}
		
		#endregion Public
		#region Adjacency
		public override IEnumerable<BaseGridPositionableController> GetPreferredAdjacentPlacementTargets()
		{
			// Every ship factory currently present is offered as a preferred neighbour.
			foreach (ShipFactoryController ctrl in Controller.FindAllObjectsOf<ShipFactoryController>())
			{
				yield return ctrl;
			}
		}
		#endregion Adjacency

		public bool CanOpenCrafting()
		{
			// Crafting can open only while the "crafting" game feature is enabled.
			if(!Controller.GameFeatures.IsEnabled("crafting")){
				return false;
			}

			return true;
		}

		public static CraftingDialog.OPEN_TO_TAB DetermineWorkshopTab(Context c)
		{
			// A missing "invCategory" reads as empty, which selects the crafting tab.
			return DetermineWorkshopTab(c.GetValueOrElse<string>("invCategory", string.Empty));
		}

		/// <summary>
		/// An empty or null category selects CRAFTING, a crafting-material category selects
		/// MATERIALS, and any other category selects INVENTORY.
		/// </summary>
		public static CraftingDialog.OPEN_TO_TAB DetermineWorkshopTab(string invCategory)
		{
			if(string.IsNullOrEmpty(invCategory))
			{
				return CraftingDialog.OPEN_TO_TAB.CRAFTING;
			}
			else
			{
				if(ConsumableController.IsCraftingMaterial(invCategory))
				{
					return CraftingDialog.OPEN_TO_TAB.MATERIALS;
				}
				else
				{
					return CraftingDialog.OPEN_TO_TAB.INVENTORY;
				}
			}
		}
	}
}
