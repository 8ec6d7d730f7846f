/*
 * Drives one pooled table row for a crafting recipe, using the path in RecipeItemData.RecipePath.
 * OnCreate points the path components at the recipe and at the object it depends on. It then
 * builds a bind string, so the part-check dispatcher fires when a part count, the dependency's cur
 * or the single-cost currency changes, and subscribes both dispatchers to UpdateState. UpdateState
 * sets the right-panel button to "Crafting", "CantCraft" (with the item texture faded) or
 * "Normal". OnReturn removes the subscriptions and clears the bind string so the pool can reuse
 * the row.
 */
using Lib.Core.Utils;
using Lib.Engine.Components;
using Lib.Engine.Components.GUI;
using Lib.Engine.GameData;
using Game.Entity;
using Game.UIControllers.Common.MultiStateButton;
using UnityEngine;

namespace Game.UIControllers.Crafting.Common
{
	public class CraftingRecipeTableItem : DynamicTaldevexTableItem
	{
		[SerializeField] private RecipeIngredientsList 							m_IngredientsList;
		[SerializeField] private MultiStateButton 								m_RightPanelButton;
		[SerializeField] private UIWidget 										m_ItemTextureContainer;
		[SerializeField] private ContextPathComponent 							m_RequirementsPathComponent;
		[SerializeField] private GameObject 									m_DependsCheckOk;
		[SerializeField] private GameObject 									m_DependsCheckFailed;
		[SerializeField] private GameObject 									m_PartsCheckOk;
		[SerializeField] private GameObject										m_PartsCheckFailed;
		[SerializeField] private ContextBindDispatchComponent					m_PartCheckDispatchComponent;
		[SerializeField] private ContextBindDispatchComponent					m_CraftingCheckDispatchComponent;
		
		/// <summary>
		/// Alpha given to the item texture whenever the recipe can't be crafted; only the "Normal"
		/// path in UpdateState puts it back to 1.
		/// </summary>
		private float 															mFadeOutValue = 0.35f;

		
		public RecipeItemData ItemData
		{
			// Null when Data is not a RecipeItemData, yet the methods below read
			// ItemData.RecipePath without a check.
			get { return Data as RecipeItemData; }
		}

		/// <summary>
		/// Removes the handlers added in OnCreate so dispatchers stop calling back into a destroyed
		/// row.
		/// </summary>
		protected override void 												OnTaldevexDestroy()
		{
			if(m_PartCheckDispatchComponent != null)
			{
				m_PartCheckDispatchComponent.OnBindUpdate -= OnPartCheckUpdated;
			}

			if(m_CraftingCheckDispatchComponent != null)
			{
				m_CraftingCheckDispatchComponent.OnBindUpdate -= HandleOnCraftingCheck;
			}

			base.OnTaldevexDestroy();
		}

		protected override void 												OnCreate()
		{
			// Fills the pool only when the list has none; the list's getter still prefers its own
			// serialized pool.
			if(m_IngredientsList != null && m_IngredientsList.GenericPool == null)
			{
				m_IngredientsList.GenericPool = ItemData.ItemPool;
			}

			PathComponent.Path = ItemData.RecipePath;

			if(m_RequirementsPathComponent != null)
			{
				var dependsOnPath = Context.Root.GetValueOrElse(ItemData.RecipePath + ".dependsOn", string.Empty);

				// If the recipe names no dependency, the requirements path keeps whatever it
				// already had.
				if(!string.IsNullOrEmpty(dependsOnPath))
				{
					m_RequirementsPathComponent.Path = "/" + dependsOnPath;
				}
			}

			GeneratePartsBind();
			// Removing before adding keeps a single subscription when OnCreate runs again on a
			// reused row.
			m_PartCheckDispatchComponent.OnBindUpdate -= OnPartCheckUpdated;
			m_PartCheckDispatchComponent.OnBindUpdate += OnPartCheckUpdated;

			if(m_CraftingCheckDispatchComponent != null)
			{
				m_CraftingCheckDispatchComponent.OnBindUpdate -= HandleOnCraftingCheck;
				m_CraftingCheckDispatchComponent.OnBindUpdate += HandleOnCraftingCheck;
			}

			base.OnCreate();
			// Runs one state update straight away instead of waiting for a bind change; the null
			// context is ignored by the handler.
			OnPartCheckUpdated(null);
		}

		protected override void 												OnReturn()
		{
			if(m_IngredientsList != null)
			{
				m_IngredientsList.ReturnAllToPool();
			}

			if(m_RequirementsPathComponent != null)
			{
				m_DependsCheckOk.SetActive(false);
				m_DependsCheckFailed.SetActive(false);
				m_PartsCheckOk.SetActive(false);
				m_DependsCheckFailed.SetActive(false);
			}

			// An empty bind string stops the dispatcher from watching this recipe's values while
			// the row sits in the pool.
			m_PartCheckDispatchComponent.SetBindString(string.Empty);
			m_PartCheckDispatchComponent.OnBindUpdate -= OnPartCheckUpdated;

			if(m_CraftingCheckDispatchComponent != null)
			{
				m_CraftingCheckDispatchComponent.OnBindUpdate -= HandleOnCraftingCheck;
			}
			
			base.OnReturn();
		}

		public void 														OnFinalItemPressed()
		{
			mTable.OnItemClicked(Data, PathComponent.FullContextPath);
		}

		/// <summary>
		/// Builds one bracketed term per watched value, e.g. two parts and dependsOn "forge" give
		/// "[parts.0.type.consumableInstance.displayCount][parts.1.type.consumableInstance.displayCount][/objects.forge.cur][singleCostType.instance.cur]";
		/// the last two kinds are added only with a right-panel button, as UpdateState checks them
		/// only then.
		/// </summary>
		private void 														GeneratePartsBind()
		{
			var parts = Context.Root.Exists(ItemData.RecipePath + ".parts") as Context;
			var bindString = StringUtil.EmptyStringBuilder;

			if(parts != null)
			{
				var count = parts.GetValueOrElse("count", 0);

				for(var i = 0; i < count; i++)
				{
					bindString.Append("[parts.").Append(i).Append(".type.consumableInstance.displayCount]");
				}
			}

			if(m_RightPanelButton != null)
			{
				var recipeContext = Context.Root.Get(ItemData.RecipePath);
				string dependsOn;

				if(recipeContext.TryGetValue("dependsOn", out dependsOn) && !string.IsNullOrEmpty(dependsOn))
				{
					bindString.Append("[/objects.").Append(dependsOn).Append(".cur]");
				}

				bindString.Append("[singleCostType.instance.cur]");
			}
			
			m_PartCheckDispatchComponent.SetBindString(bindString.ToString());
		}

		/// <summary>
		/// Both dispatcher handlers ignore their context and just re-evaluate the row.
		/// </summary>
		private void 														HandleOnCraftingCheck(Context context)
		{
			UpdateState();
		}

		private void 														OnPartCheckUpdated(Context context)
		{
			UpdateState();
		}

		private void 														UpdateState()
		{
			// Does nothing while the row is inactive.
			if(!mActive)
			{
				return;
			}

			var crafting = Context.Root.Get("dialog.crafting");
			var recipe = Context.Root.Get(ItemData.RecipePath);

			// An active craft of this recipe's type wins over every other check, so "Crafting"
			// shows even when parts are short.
			if (crafting.GetValueOrElse("factoryState", string.Empty) == "craft" && crafting.GetValueOrElse("craftingRecipe", string.Empty) == recipe.GetValueOrElse("type",string.Empty))
			{
				m_RightPanelButton.SetState("Crafting");
				return;
			}

			var partsCtx = Context.Root.Exists(ItemData.RecipePath + ".parts") as Context;

			if(partsCtx != null)
			{
				var count = partsCtx.GetValueOrElse("count", 0);

				for(var i = 0; i < count; i++)
				{
					// Missing values read as 0; e.g. 3 in inventory against a quantity of 5 fails,
					// and a part with no inventory entry fails whenever its quantity is above 0.
					var invQuantity = partsCtx.GetValueOrElse(i + ".type.consumableInstance.displayCount", 0);
					var reqQuantity = partsCtx.GetValueOrElse(i + ".quantity", 0);

					if(invQuantity < reqQuantity)
					{
						if(m_PartsCheckOk != null)
						{
							m_PartsCheckOk.SetActive(false);
						}

						if(m_PartsCheckFailed != null)
						{
							m_PartsCheckFailed.SetActive(true);
						}

						if(m_RightPanelButton != null)
						{
							m_RightPanelButton.SetState("CantCraft");
						}

						if(m_ItemTextureContainer != null)
						{
							m_ItemTextureContainer.alpha = mFadeOutValue;
						}
						
						// The first short part ends the update; later parts aren't checked.
						return;
					}
				}
			}

			// Reached when every part is covered or the recipe has no parts context.
			if(m_PartsCheckOk != null)
			{
				m_PartsCheckOk.SetActive(true);
			}

			if(m_PartsCheckFailed != null)
			{
				m_PartsCheckFailed.SetActive(false);
			}
			
			if(m_RightPanelButton != null)
			{
				var recipeContext = Context.Root.Get(ItemData.RecipePath);
				string dependsOn;

				if(recipeContext.TryGetValue("dependsOn", out dependsOn) && !string.IsNullOrEmpty(dependsOn))
				{
					var dependsOnObject = Context.Root.Get("objects." + dependsOn);
					var quantity = 0;

					// A dependency object without a cur value passes; only a present cur of 0 or
					// less blocks crafting.
					if(dependsOnObject.TryGetValue("cur", out quantity) && quantity <= 0)
					{
						m_RightPanelButton.SetState("CantCraft");

						if(m_ItemTextureContainer != null)
						{
							m_ItemTextureContainer.alpha = mFadeOutValue;
						}
						
						return;
					}
				}

				// The cost is evaluated as a bind expression on the recipe, defaulting to 0; e.g.
				// a cost of 50 against 40 in hand gives "CantCraft", while 40 against 40 passes.
				var singleCost = recipeContext.ProcessOrElse("[singleCostAmount]", 0);

				if (singleCost > recipeContext.GetValueOrElse("singleCostType.instance.cur", 0))
				{
					if(m_ItemTextureContainer != null)
					{
						m_ItemTextureContainer.alpha = mFadeOutValue;
					}

					m_RightPanelButton.SetState("CantCraft");
					
					return;
				}

				if(m_ItemTextureContainer != null)
				{
					m_ItemTextureContainer.alpha = 1;
				}

				m_RightPanelButton.SetState("Normal");
			}
		}

		/// <summary>
		/// Sends a craft request for the recipe's type to the first workshop found; nothing is sent
		/// when the type is missing or empty, or no workshop exists.
		/// </summary>
		public void															OnCraftButtonPressed()
		{
			var recipe = Context.Root.Get(ItemData.RecipePath);
			string recipeType;

			if(recipe.TryGetValue("type", out recipeType) && !string.IsNullOrEmpty(recipeType))
			{
				var workshop = Singleton<RootView>.Inst.BaseControl.FindFirstObj<global::Game.Controllers.Base.WorkshopController>();

				if(workshop != null)
				{
					Singleton<RootView>.Inst.BaseComms.CraftItem(workshop.Id, recipeType, false);
				}
			}
		}

		/// <summary>
		/// Mirrors selection onto the right-panel button before the base class handles it.
		/// </summary>
		public override void													Select()
		{
			if(m_RightPanelButton != null)
			{
				m_RightPanelButton.Selected = true;
			}

			base.Select();
		}

		public override void 													Deselect()
		{
			if(m_RightPanelButton != null)
			{
				m_RightPanelButton.Selected = false;
			}

			base.Deselect();
		}
	}
}
