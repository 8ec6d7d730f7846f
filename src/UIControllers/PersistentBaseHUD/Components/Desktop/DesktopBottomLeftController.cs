/*
 * Drives the desktop HUD's bottom-left button bar. Press handlers open dialogs, and hover handlers
 * write pre-resolved texts into one shared tooltip label. Each button's alpha and enabled state
 * follows base combat, and the ship factory button also follows the ship factory module's context
 * menu state. Init subscribes to construction changes, links the ship factory module, refreshes
 * the queue timer and breadcrumbs, resolves the texts, and calls base Init last. The module link
 * is held in mShipFactoryController, dropped on module dispose or destroy, and re-made on entering
 * the Base view or leaving base combat.
 */
using Game.Controllers;
using Game.Controllers.Base;
using Game.Entity;
using Game.UIControllers;
using Game.UIControllers.Blueprints.DynamicBlueprintsDialog;
using Game.UIControllers.Common.MultiStateButton;
using Game.UIControllers.Crafting.Web;
using Game.UIControllers.MultiStoreMenu;
using Game.UIControllers.PersistentBaseHUD.Components;
using Game.UIControllers.ShipFactoryDialog.InitData;
using Lib.Core.Utils;
using Lib.Engine.Audio;
using Lib.Engine.Components;
using Lib.Engine.Components.GUI;
using Lib.Engine.GameData;
using Lib.Engine.UIManagement;
using UIControllers.Breadcrumb;
using UnityEngine;

namespace UIControllers.PersistentBaseHUD.Components.Desktop
{
	public class DesktopBottomLeftController : BaseHUDComponent
	{
		#region Defines

		[SerializeField] private MultiStateButton mStoreButton;
		[SerializeField] protected MultiStateButton mShipFactoryButton;
		[SerializeField] private MultiStateButton mProcessButton;
		[SerializeField] private MultiStateButton mMissionsButton;
		[SerializeField] private MultiStateButton mBlueprintButton;
		[SerializeField] protected MultiStateButton mCraftingButton;
		[SerializeField] private MultiStateButton mItemMarketButton;
		[SerializeField] private MultiStateButton mInventoryButton;
		[SerializeField] private TypeWriterTextComponent mTooltipLabel;
		[SerializeField] private ContextPathComponent mQueueTimer;
		[SerializeField] protected BreadcrumbCounterController mBuildBreadcrumb;
		[SerializeField] protected BreadcrumbCounterController mMissionsBreadcrumb;
		[SerializeField] protected BreadcrumbCounterController mInventoryBreadcrumb;

		/// <summary>
		/// This is the main base's "ShipFactory" object. It is null when there is no base
		/// controller, no such module, or after the module is disposed. While it is null, the ship
		/// factory button stays dimmed and disabled.
		/// </summary>
		private ModuleController mShipFactoryController;
		/// <summary>
		/// The store, ship factory, blueprints and crafting handlers set this, but no code in this
		/// class reads or clears it.
		/// </summary>
		protected bool mButtonPressed;

		/// <summary>
		/// These tooltip texts stay empty until Init resolves them, so hovering before Init writes
		/// an empty label.
		/// </summary>
		private string mStoreText = string.Empty;
		private string mShipFactoryText = string.Empty;
		private string mBuildQueueText = string.Empty;
		private string mMissionsText = string.Empty;
		private string mBlueprintText = string.Empty;
		private string mCraftingText = string.Empty;
		private string mItemMarketText = string.Empty;
		private string mInventoryText = string.Empty;

		#endregion

		#region Init

		public override void Init()
		{
			// Without a base controller, linking is skipped here. The link can still be made later
			// through OnViewSwitch(Base) or OnBaseCombat(false).
			if (Singleton<RootView>.Inst.BaseControl != null)
			{
				Singleton<RootView>.Inst.BaseControl.HandleOnConstructionStateChange += HandleOnConstructionStateChange;
				ConnectShipFactory();
			}

			UpdateQueueTimer();
			// Unlike the missions and inventory breadcrumbs, mBuildBreadcrumb is not null-checked.
			mBuildBreadcrumb.ForceFullRebind();
			if (mMissionsBreadcrumb != null)
			{
				mMissionsBreadcrumb.ForceFullRebind();
			}

			if (mInventoryBreadcrumb != null)
			{
				mInventoryBreadcrumb.ForceFullRebind();
			}

			mStoreText = Context.Root.Process("[/s.common_modules:U]");
			mShipFactoryText = Context.Root.Process("[/s.modules_MOD_REB_FAC_01_name:U]");
			mBuildQueueText = Context.Root.Process("[/s.gameobjects_buildqueue:U]");
			mMissionsText = Context.Root.Process("[/s.gameobjects_missions:U]");
			mBlueprintText = Context.Root.Process("[/s.dialog_blueprints_visual_title_value]");
			mCraftingText = Context.Root.Process("[/s.modules_MOD_REB_SCR_01_name:U]");
			mItemMarketText = Context.Root.Process("[/s.hud_shop:U]");
			mInventoryText = Context.Root.Process("[/s.crafting_inventory_heading:U]");

			// Runs after this class's own subscriptions, and subscribes to the base controller's
			// dispose and data-loaded events.
			base.Init();
		}

		#endregion

		#region MonoBehaviour

		protected override void OnTaldevexDestroy()
		{
			UnregisterShipFactory();

			// The root view may already be gone during teardown, hence the guard before
			// unsubscribing.
			BaseController baseController = Singleton<RootView>.Inst != null ? Singleton<RootView>.Inst.BaseControl : null;
			if (baseController != null)
			{
				baseController.HandleOnConstructionStateChange -= HandleOnConstructionStateChange;
			}

			base.OnTaldevexDestroy();
		}

		private void OnShipFactoryDispose()
		{
			// The button is not refreshed here. It changes on the next
			// HandleShipFactoryStateChange, such as a construction change, which dims it while
			// unlinked.
			UnregisterShipFactory();
		}

		private void UnregisterShipFactory()
		{
			if (mShipFactoryController != null)
			{
				mShipFactoryController.OnContextMenuStateChange -= HandleShipFactoryStateChange;
				mShipFactoryController.OnDisposed -= OnShipFactoryDispose;
				mShipFactoryController = null;
			}
		}

		private void HandleOnConstructionStateChange()
		{
			// A construction change can alter both the factory's menu state and the shortest
			// queue, so both are refreshed.
			HandleShipFactoryStateChange();
			UpdateQueueTimer();
		}

		private void HandleShipFactoryStateChange()
		{
			// With no linked module, the button is dimmed to alpha 0.2 and disabled.
			if (mShipFactoryController == null)
			{
				SetWidgetAlpha(mShipFactoryButton.gameObject, 0.2f);
				mShipFactoryButton.ButtonEnabled = false;
				return;
			}

			string state = mShipFactoryController.GetCurrentContextMenuState();
			// Only "normal" and "normalmax" enable the button; any other state string dims and
			// disables it.
			if (state == "normal" || state == "normalmax")
			{
				SetWidgetAlpha(mShipFactoryButton.gameObject, 1f);
				mShipFactoryButton.ButtonEnabled = true;
			}
			else
			{
				SetWidgetAlpha(mShipFactoryButton.gameObject, 0.2f);
				mShipFactoryButton.ButtonEnabled = false;
			}
		}

		private void UpdateQueueTimer()
		{
			// The queue timer is optional in the prefab.
			if (mQueueTimer == null)
			{
				return;
			}

			if (Singleton<RootView>.Inst.BaseControl == null)
			{
				NGUITools.SetActive(mQueueTimer.gameObject, false);
				return;
			}

			string queuePath = Singleton<RootView>.Inst.BaseControl.GetShortestQueue();
			// An empty or null path hides the timer. Otherwise the timer is shown and bound to the
			// returned path.
			if (string.IsNullOrEmpty(queuePath))
			{
				NGUITools.SetActive(mQueueTimer.gameObject, false);
			}
			else
			{
				NGUITools.SetActive(mQueueTimer.gameObject, true);
				mQueueTimer.Path = queuePath;
			}
		}
		#endregion

		#region Switching

		public override void OnViewSwitch(RootView.ViewType viewType)
		{
			// Same as the base class, except that entering Base also restores a ship factory link
			// that was lost, for example to disposal.
			switch (viewType)
			{
				case RootView.ViewType.Combat:
				case RootView.ViewType.BaseCombat:
				case RootView.ViewType.CombatReplay:
					NGUITools.SetActive(gameObject, false);
					break;

				case RootView.ViewType.Planet:
				case RootView.ViewType.Sector:
					NGUITools.SetActive(gameObject, true);
					break;

				case RootView.ViewType.Base:
					NGUITools.SetActive(gameObject, true);
					if (mShipFactoryController == null)
					{
						ConnectShipFactory();
					}
					break;
			}
		}

		#endregion

		public override void OnBaseCombat(bool isBaseCombat)
		{
			if (isBaseCombat)
			{
				// The store and ship factory buttons are required, while crafting, item market and
				// inventory are optional and null-checked.
				SetWidgetAlpha(mStoreButton.gameObject, 0.2f);
				mStoreButton.ButtonEnabled = false;
				SetWidgetAlpha(mShipFactoryButton.gameObject, 0.2f);
				mShipFactoryButton.ButtonEnabled = false;
				if (mCraftingButton != null)
				{
					SetWidgetAlpha(mCraftingButton.gameObject, 0.2f);
					mCraftingButton.ButtonEnabled = false;
				}
				if (mItemMarketButton != null)
				{
					SetWidgetAlpha(mItemMarketButton.gameObject, 0.2f);
					mItemMarketButton.ButtonEnabled = false;
				}
				if (mInventoryButton != null)
				{
					SetWidgetAlpha(mInventoryButton.gameObject, 0.2f);
					mInventoryButton.ButtonEnabled = false;
				}
			}
			else
			{
				// The store button is re-enabled unconditionally, with no check against
				// construction state.
				SetWidgetAlpha(mStoreButton.gameObject, 1f);
				mStoreButton.ButtonEnabled = true;

				// The ship factory button is not re-enabled directly; its state comes from
				// ConnectShipFactory, or from the current link's menu state.
				if (mShipFactoryController == null)
				{
					ConnectShipFactory();
				}
				else
				{
					HandleShipFactoryStateChange();
				}

				if (mCraftingButton != null)
				{
					SetWidgetAlpha(mCraftingButton.gameObject, 1f);
					mCraftingButton.ButtonEnabled = true;
				}
				if (mItemMarketButton != null)
				{
					SetWidgetAlpha(mItemMarketButton.gameObject, 1f);
					mItemMarketButton.ButtonEnabled = true;
				}
				if (mInventoryButton != null)
				{
					SetWidgetAlpha(mInventoryButton.gameObject, 1f);
					mInventoryButton.ButtonEnabled = true;
				}
			}
		}

		private void ConnectShipFactory()
		{
			if (Singleton<RootView>.Inst.BaseControl != null)
			{
				// The `as` cast yields null for a missing or non-ModuleController object, in which
				// case nothing is subscribed and the button keeps its current state.
				mShipFactoryController = Singleton<RootView>.Inst.BaseControl.GetMainBaseObject("ShipFactory") as ModuleController;
				if (mShipFactoryController != null)
				{
					mShipFactoryController.OnContextMenuStateChange += HandleShipFactoryStateChange;
					mShipFactoryController.OnDisposed += OnShipFactoryDispose;
					// Syncs the button with the module's current menu state right away, without
					// waiting for the next change event.
					HandleShipFactoryStateChange();
				}
			}
		}

		private void SetWidgetAlpha(GameObject obj, float value)
		{
			// Passing true includes inactive children, so currently hidden widgets also get the
			// new alpha.
			UIWidget[] widgets = obj.GetComponentsInChildren<UIWidget>(true);
			for (int i = 0; i < widgets.Length; i++)
			{
				widgets[i].alpha = value;
			}
		}

		#region Store Button
		public void OnStoreButtonPress()
		{
			mButtonPressed = true;

			// On desktop the store dialog opens on "modules" and the tooltip is cleared. Otherwise
			// the construct dialog opens and the tooltip is left as is.
			if (Singleton<GameEventManager>.Inst.IsDesktop)
			{
				Singleton<GameEventManager>.Inst.SpawnStoreDialog("modules", string.Empty);
				OnHoverOut();
			}
			else
			{
				Singleton<GameEventManager>.Inst.SpawnConstructDialog();
			}
		}

		public void OnStoreButtonHover()
		{
			WriteText(mStoreText);
		}

		public void OnHoverOut()
		{
			WriteText(string.Empty);
		}
		#endregion

		#region Ship Factory Button
		public void OnShipFactoryButtonPress()
		{
			mButtonPressed = true;
			Singleton<UIManager>.Inst.QueueDialog(new EditNewShipInitData());
			OnHoverOut();
		}

		public void OnShipFactoryButtonHover()
		{
			WriteText(mShipFactoryText);
		}
		#endregion

		#region Queue Button
		public void OnQueueButtonPress()
		{
			// Plays the "uibuttonqueue" bank sound, then opens player settings rather than a queue
			// dialog.
			Singleton<AudioEngine>.Inst.Play(Singleton<AudioEngine>.Inst.GetSoundFromBankName("uibuttonqueue", null));
			Singleton<GameEventManager>.Inst.SpawnPlayerSettings(string.Empty);
			OnHoverOut();
		}

		public void OnQueueButtonHover()
		{
			WriteText(mBuildQueueText);
		}
		#endregion

		#region Mission Button
		public void OnMissionButtonPress()
		{
			Singleton<GameEventManager>.Inst.SpawnMissionsDialog(string.Empty);
			OnHoverOut();
		}

		public void OnMissionButtonHover()
		{
			WriteText(mMissionsText);
		}
		#endregion

		#region Blueprint Button
		public void OnBlueprintButtonHover()
		{
			WriteText(mBlueprintText);
		}
		public void WriteText(string label)
		{
			mTooltipLabel.Write(label);
		}

		public void OnBlueprintsButtonPress()
		{
			mButtonPressed = true;
			// During base combat before the full base data has loaded, a warning popup is shown on
			// the warning layer instead of the blueprints dialog.
			if (Singleton<RootView>.Inst.BaseInCombat && !Singleton<RootView>.Inst.HasFullBaseDataLoaded)
			{
				Singleton<GameEventManager>.Inst.AddPopupDialog(
					"buabp",
					"/dialog.messagebox.buabp",
					null,
					string.Empty,
					string.Empty,
					"UIAssets/Prefabs/UI/Popups/GenericPopupDialog.prefab",
					RootView.LAYER_WARNING_DIALOGS,
					0);
			}
			else
			{
				Singleton<UIManager>.Inst.QueueDialog(new BlueprintsInitData());
			}
		}
		#endregion

		#region Crafting Button
		public void OnCraftingButtonHover()
		{
			WriteText(mCraftingText);
		}

		public void OnCraftingButtonPress()
		{
			mButtonPressed = true;
			// The tooltip is cleared only on desktop; the crafting dialog opens in either case.
			if (Singleton<GameEventManager>.Inst.IsDesktop)
			{
				OnHoverOut();
			}

			Singleton<GameEventManager>.Inst.SpawnCraftingDialog(CraftingDialog.OPEN_TO_TAB.DONT_CARE, string.Empty);
		}
		#endregion

		#region Item Market Button
		public void OnItemMarketStoreButtonHover()
		{
			WriteText(mItemMarketText);
		}

		public void OnItemMarketStoreButtonPress()
		{
			// Unlike the store, ship factory, blueprints and crafting handlers, this one does not
			// set mButtonPressed.
			Singleton<UIManager>.Inst.QueueDialog(new StoreMenuInitData());
			OnHoverOut();
		}
		#endregion

		#region Inventory Button
		public void OnInventoryButtonHover()
		{
			WriteText(mInventoryText);
		}

		public void OnInventoryButtonPress()
		{
			if (Singleton<GameEventManager>.Inst.IsDesktop)
			{
				OnHoverOut();
			}

			// Opens the crafting dialog directly on the INVENTORY tab, whereas the crafting button
			// passes DONT_CARE.
			Singleton<GameEventManager>.Inst.SpawnCraftingDialog(CraftingDialog.OPEN_TO_TAB.INVENTORY, string.Empty);
		}
		#endregion
	}
}
