/*
 * Right-hand panel for a crafting recipe: it shows whether the recipe's parts are on hand, points
 * a requirements component at the recipe's dependency, applies craft cost modifiers, and sends
 * craft, purchase, accelerate and cancel requests. OnPathSet is the hub. For a non-empty path it
 * rebuilds the parts bind string, keeps one subscription each to the bind dispatcher and to the
 * base's ingredient changes, and reruns OnPartCheckUpdated. An empty path hides the indicators and
 * drops those subscriptions. The cost modifier follows the path, being cleared for the old recipe
 * before it is applied to the new one.
 */
using Game.Controllers;
using Game.Controllers.Base;
using Game.Entity;
using Game.UIControllers.Common;
using Game.UIControllers.Common.Crafting;
using Game.Utils;
using Lib.Core.Utils;
using Lib.Engine.Components;
using Lib.Engine.GameData;
using Lib.Engine.UIManagement;
using System.Text;
using UnityEngine;

namespace Game.UIControllers.Crafting.Common
{
	public class CraftingRecipeRightPanel : RightHandPanelComponent
	{
		[SerializeField] private ContextPathComponent m_RequirementsPathComponent;
		[SerializeField] private ContextBindDispatchComponent m_PartCheckDispatchComponent;
		[SerializeField] private GameObject m_DependsCheckOk;
		[SerializeField] private GameObject m_DependsCheckFailed;
		[SerializeField] private GameObject m_PartsCheckOk;
		[SerializeField] private GameObject m_PartsCheckFailed;

		private BuyBulkResourcesController mBulkResourcesStore;
		private string mCurrentContextPath = string.Empty;
		private CraftCostModifier mCraftCostModifier = new CraftCostModifier();

		protected override void Awake()
		{
			// All check indicators start hidden, so nothing shows before a recipe is selected.
			m_DependsCheckOk.SetActive(false);
			m_DependsCheckFailed.SetActive(false);
			m_PartsCheckOk.SetActive(false);
			m_PartsCheckFailed.SetActive(false);
			base.Awake();

			mCraftCostModifier.Init(FullPath);
		}

		protected override void OnPathSet(string path)
		{
			if (string.IsNullOrEmpty(path))
			{
				m_DependsCheckOk.SetActive(false);
				m_DependsCheckFailed.SetActive(false);
				m_PartsCheckOk.SetActive(false);
				m_PartsCheckFailed.SetActive(false);

				m_PartCheckDispatchComponent.SetBindString(string.Empty);
				m_PartCheckDispatchComponent.OnBindUpdateNoContext -= OnPartCheckUpdated;
				Singleton<RootView>.Inst.BaseControl.OnIngredientQuantityChanged -= OnPartCheckUpdated;
			}
			else
			{
				if (m_RequirementsPathComponent != null)
				{
					string depend = Context.Root.GetValueOrElse(path + ".dependsOn", string.Empty);
					if (!string.IsNullOrEmpty(depend))
					{
						// The dependency is prefixed with "/" before it is given to the
						// requirements component. Without a dependsOn value, that component keeps
						// its previous path.
						m_RequirementsPathComponent.Path = "/" + depend;
					}
				}

				GeneratePartsBind();
				// Removing before adding keeps a single handler on both events across repeated
				// path changes.
				m_PartCheckDispatchComponent.OnBindUpdateNoContext -= OnPartCheckUpdated;
				m_PartCheckDispatchComponent.OnBindUpdateNoContext += OnPartCheckUpdated;

				Singleton<RootView>.Inst.BaseControl.OnIngredientQuantityChanged -= OnPartCheckUpdated;
				Singleton<RootView>.Inst.BaseControl.OnIngredientQuantityChanged += OnPartCheckUpdated;

				// Runs the check once now, so the indicators match the new recipe without waiting
				// for a change event.
				OnPartCheckUpdated();
			}

			// Modifier info for the previous recipe is removed before mCurrentContextPath is
			// overwritten. The first selection has no previous path and skips the removal.
			if (!string.IsNullOrEmpty(mCurrentContextPath))
			{
				mCraftCostModifier.RemoveCostModifiedInfo();
			}

			mCurrentContextPath = path;

			if (!string.IsNullOrEmpty(mCurrentContextPath))
			{
				mCraftCostModifier.CheckAndApplyCostModifier(mCurrentContextPath);
			}

			base.OnPathSet(path);
		}

		/// <summary>
		/// Builds one bind token per part: Consumable parts bind their displayCount, tags
		/// containing Persistent bind cur, and other tags add nothing. With a consumable at index 0
		/// and a persistent at index 1, the string is
		/// "[parts.0.type.consumableInstance.displayCount][parts.1.type.cur]"; no parts yields an
		/// empty string.
		/// </summary>
		private void GeneratePartsBind()
		{
			Context partsContext = Context.Root.Exists(Path + ".parts") as Context;
			StringBuilder builder = StringUtil.EmptyStringBuilder;
			if (partsContext != null)
			{
				int count = partsContext.GetValueOrElse("count", 0);
				for (int i = 0; i < count; i++)
				{
					string itemTagComplete = partsContext.GetValueOrElse(i + ".type.tag", string.Empty);
					if (itemTagComplete == "Consumable")
					{
						builder.Append("[parts.").Append(i).Append(".type.consumableInstance.displayCount]");
					}
					else if (itemTagComplete.Contains("Persistent"))
					{
						builder.Append("[parts.").Append(i).Append(".type.cur]");
					}
				}
			}

			m_PartCheckDispatchComponent.SetBindString(builder.ToString());
		}

		private void OnPartCheckUpdated()
		{
			Context partsContext = Context.Root.Exists(Path + ".parts") as Context;
			if (partsContext != null)
			{
				int count = partsContext.GetValueOrElse("count", 0);
				for (int i = 0; i < count; i++)
				{
					// quantity is what the recipe needs. need actually holds the amount available:
					// numFree for Persistent tags, displayCount otherwise. For example, quantity 3
					// with 2 available shows the failed mark.
					int quantity = partsContext.GetValueOrElse(i + ".quantity", 0);

					int need = 0;
					string itemTagComplete = partsContext.GetValueOrElse(i + ".type.tag", string.Empty);
					if (itemTagComplete.Contains("Persistent"))
					{
						need = partsContext.GetValueOrElse(i + ".type.numFree", 0);
					}
					else
					{
						need = partsContext.GetValueOrElse(i + ".type.consumableInstance.displayCount", 0);
					}

					if (need < quantity)
					{
						if (m_PartsCheckOk != null && m_PartsCheckFailed != null)
						{
							m_PartsCheckOk.SetActive(false);
							m_PartsCheckFailed.SetActive(true);
						}
						// The first part short on stock decides the result, so later parts are not
						// checked.
						return;
					}
				}
			}
			// Reached when every part has enough, or when the recipe has no parts context or zero
			// parts.
			if (m_PartsCheckOk != null && m_PartsCheckFailed != null)
			{
				m_PartsCheckOk.SetActive(true);
				m_PartsCheckFailed.SetActive(false);
			}
			
		}

		private void CraftItem()
		{
			if (Singleton<RootView>.Inst.BaseControl == null)
			{
				return;
			}

			string type = Context.Root.Get(Path).GetValueOrElse("type", string.Empty);
			if (!string.IsNullOrEmpty(type))
			{
				// Crafting targets the first workshop found; without one, no request is sent.
				WorkshopController workShopController = Singleton<RootView>.Inst.BaseControl.FindFirstObj<WorkshopController>();
				if (workShopController != null)
				{
					Singleton<RootView>.Inst.BaseComms.CraftItem(workShopController.Id, type, false);
				}
			}
		}

		public void OnCraftButtonPressed()
		{
			CraftItem();
		}

		public void OnBuyResourcesButtonClicked()
		{
			BaseController baseController = Singleton<RootView>.Inst.BaseControl;
			if (baseController != null)
			{
				SendPurchaseResourcesCommand(baseController);
			}
		}

		/// <summary>
		/// Returns true only when a purchase-and-craft request was sent, which needs a non-empty
		/// type and a workshop.
		/// </summary>
		protected bool SendPurchaseResourcesCommand(BaseController baseControl)
		{
			string type = Context.Root.Get(Path).GetValueOrElse("type", string.Empty);
			if (!string.IsNullOrEmpty(type))
			{
				WorkshopController workShopController = Singleton<RootView>.Inst.BaseControl.FindFirstObj<WorkshopController>();
				if (workShopController != null)
				{
					Singleton<RootView>.Inst.BaseComms.PurchaseResourcesAndCraft(workShopController.Id, type);
					return true;
				}
			}
			return false;
		}

		public void OnEquipTokenButtonPressed()
		{
			// Unlike the inventory panel, this panel reads the hull reference under
			// productType.part1Type on every platform.
			string hullPath = StringUtil.EmptyStringBuilder.Append(Path).Append(".productType").Append(".part1Type").ToString();
			string hullType = Context.Root.Get(hullPath).GetValueOrElse("type", string.Empty);

			Singleton<GameEventManager>.Inst.SpawnHullTokenEquipHullDialog(hullType);
		}

		public void OnInstantButtonPressed()
		{
			if (Singleton<RootView>.Inst.BaseControl == null)
			{
				return;
			}
			// A positive instant cost from the workshop's active process goes through a spend
			// confirmation that calls OnInstantRecipeConfirmed. A zero or missing cost accelerates
			// the process right away.
			int cost = Context.Root.GetValueOrElse("instances.base.Workshop.activeProcess.instCost", 0);

			if (cost > 0)
			{
				Singleton<UIManager>.Inst.QueueDialog(new global::Game.UIControllers.SpendConfirmation.InitData.SpendConfirmInitData(cost, Lib.Core.Process.Call.Make(OnInstantRecipeConfirmed), gameObject, "craftingrecipe_accelerateblocker"));
			}
			else
			{
				ModuleController moduleController = Singleton<RootView>.Inst.BaseControl.GetMainBaseObject("Workshop") as ModuleController;
				if (moduleController != null)
				{
					Singleton<RootView>.Inst.BaseControl.BaseComms.AccelProcess(moduleController.Id, moduleController.GetCurrentStateTag());
				}
			}
		}

		public void OnInstantRecipeConfirmed()
		{
			// Checked again because this runs later, after the confirmation dialog.
			if (Singleton<RootView>.Inst.BaseControl == null)
			{
				return;
			}
			ModuleController moduleController = Singleton<RootView>.Inst.BaseControl.GetMainBaseObject("Workshop") as ModuleController;
			if (moduleController != null)
			{
				Singleton<RootView>.Inst.BaseControl.BaseComms.AccelProcess(moduleController.Id, moduleController.GetCurrentStateTag());
			}
		}

		public void OnCancelButtonPressed()
		{
			if (Singleton<RootView>.Inst.BaseControl == null)
			{
				return;
			}
			ModuleController moduleController = Singleton<RootView>.Inst.BaseControl.GetMainBaseObject("Workshop") as ModuleController;
			if (moduleController != null)
			{
				Singleton<RootView>.Inst.OnCancelProcess(moduleController, null);
			}
		}

		public void OnInfoButtonPressed()
		{
			Context context = Context.Root.Get(Path);
			// Non-consumables open the item info popup for productType. Consumables open the
			// crafting inventory popup, in stats mode unless the inventory category is Core, Part
			// or Scrap.
			if (context.GetValueOrElse("productType.tag", string.Empty) != "Consumable")
			{
				Singleton<GameEventManager>.Inst.SpawnItemInfoPopup(Path + ".productType", RootView.LAYER_PRIMARY_DIALOGS, 0);
			}
			else
			{
				string invCategory = context.GetValueOrElse("productType.invCategory", string.Empty);
				bool isStatsPopup = true;
				if (invCategory == "Core" || invCategory == "Part" || invCategory == "Scrap")
				{
					isStatsPopup = false;
				}

				Singleton<UIManager>.Inst.QueueDialog("StatsPopup", "UIAssets/Prefabs/Platforms/HandheldDevice/Crafting/Handheld-CraftingInventoryItemPopup.prefab", Lib.Core.Process.Call<GameObject>.Make<bool>(OnStatsPopupLoaded, isStatsPopup), RootView.LAYER_PRIMARY_SUB_DIALOGS, 0);
			}
		}

		private void OnStatsPopupLoaded(GameObject obj, bool isStatsPopup)
		{
			CraftingInventoryItemPopupDialog popup = obj.GetComponent<CraftingInventoryItemPopupDialog>();
			if (popup != null)
			{
				if (this == null)
				{
					//We have already been closed, don't try to initialize the popup
					popup.Close();
					return;
				}
				// The popup receives this panel's productType path as it stands when the load
				// finishes, along with the isStatsPopup flag chosen in OnInfoButtonPressed.
				popup.Init(Path + ".productType", isStatsPopup);
			}
		}
	}
}
