/*
 * Runs the dialog and notification flows for scrapping ships, opening mystery boxes, crafting,
 * core extraction, first-week retention, item splashes, maintenance notices and sale
 * notifications. Most public methods check a game state first, such as combat, feature flags,
 * tutorial state or whether a controller is alive. They then queue a prefab through UIManager with
 * a Call that carries their arguments to a private loaded handler, which finds the component and
 * calls Init. Scrapping runs from a confirmation dialog, through a capacity check and an optional
 * warning dialog, into ProcessScrapShip. Unbox-layer dialogs share the static
 * MysteryBoxController.BOX_PRIORITY counter, which most of them increment after queueing.
 */
using UnityEngine;

using Lib.Core.Utils;
using Lib.Core.Process;
using Lib.Core.Logging;
using Lib.Engine.GameData;
using Lib.Engine.UIManagement;
using Lib.Engine.Graphics;
using Lib.Engine.Audio;
using Lib.Engine.Script;
using System;

using com.belvora.net.proto;

using Game.Entity;
using Game.Comms;
using Game.Comms.Base;
using Game.Controllers;
using Game.Controllers.Base;
using Game.UIControllers.PlayerFeed;

namespace Game.UIControllers
{
	public partial class GameEventManager : Singleton<GameEventManager>
	{
		#region Scrap Ship
		/// <summary>
		/// Called when the scrap ship confirmation dialog is loaded.
		/// </summary>
		/// <param name="obj">Loaded dialog object.</param>
		/// <param name="shipID">Ship ID.</param>
		private void OnScrapShipConfirmationDialogLoaded(GameObject obj, string shipID)
		{
			// Runs when the confirmation popup prefab has loaded; shipID is bound into the button
			// callback so the later handlers know which ship to scrap.
			GameObject loadedObj = obj;
			GenericPopupDialogController popup = loadedObj.GetComponent<GenericPopupDialogController>();
			BaseShipController ship = BaseController.FindObj<BaseShipController>(shipID);
			string shipConfirmationDesc = "[/s.unity_scrap_ship_confirmation]";
			// Ships with a persistent component get different confirmation text. A ship that can't
			// be found still gets the default text rather than an early exit.
			if(ship != null && ship.HasPersistentComponent)
			{
				shipConfirmationDesc = "[/s.unity_scrap_ship_reusable_confirmation]";
			}
			// The accept and cancel buttons get the ids ok and cancel, which
			// OnScrapShipConfirmation compares against obj.name to tell which one was pressed.
			popup.Init("[/s.dialog_recmod_title]", shipConfirmationDesc, Call<GameObject>.Make(OnScrapShipConfirmation, shipID), 2, StringUtil.EmptyStringBuilder.Append("/instances.base.").Append(shipID).ToString(), false);
			popup.AddButton(GenericPopupDialogController.ButtonType.GenBlue, "[/s.dialog_recycleship_visual_accept_value]", string.Empty, "ok");
			popup.AddButton(GenericPopupDialogController.ButtonType.GenBlue, "[/s.dialog_recycleship_visual_cancel_value]", string.Empty, "cancel");
		}
		#endregion

		#region ScrapShip
		/// <summary>
		/// Called when we confirm to scrap ship.
		/// </summary>
		/// <param name="obj">Object.</param>
		/// <param name="shipID">Ship I.</param>
		private void OnScrapShipConfirmation(GameObject obj, string shipID)
		{
			BaseShipController ship = null;
			// Only the accept path checks refunds. Any other button goes straight to
			// ProcessScrapShip, which treats it as a cancel.
			if(obj.name == "ok")
			{
				ship = BaseController.FindObj<BaseShipController>(shipID);
                if (ship != null)
                {
                    // The refund amounts come from the ship's own context, while the current and
                    // maximum stock come from the root base context. All three resources are
                    // compared the same way.
                    int quantityToAddOre = -1;
                    int quantityToAddRads = -1;
                    int quantityToAddVoid = -1;
                    ship.CurrentContext.TryGetValue("type.refund.Ore", out quantityToAddOre);
                    ship.CurrentContext.TryGetValue("type.refund.Rads", out quantityToAddRads);
                    ship.CurrentContext.TryGetValue("type.refund.Void", out quantityToAddVoid);
                    
                    int current_Ore = -1;
                    int current_Rads = -1;
                    int current_Void = -1;
                    Context.Root.TryGetValue("instances.base.Ore.cur",out current_Ore);
                    Context.Root.TryGetValue("instances.base.Rads.cur",out current_Rads);
                    Context.Root.TryGetValue("instances.base.Void.cur",out current_Void);
                    
                    int max_Ore = -1;
                    int max_Rads = -1;
                    int max_Void = -1;
                    Context.Root.TryGetValue("instances.base.Ore.max",out max_Ore);
                    Context.Root.TryGetValue("instances.base.Rads.max",out max_Rads);
                    Context.Root.TryGetValue("instances.base.Void.max",out max_Void);
                    
                    // Warns if any single resource would go over its cap. Example: Ore max 1000,
                    // current 900, refund 150 gives 1050 > 1000, so the warning shows even if Rads
                    // and Void fit.
                    if((max_Void < current_Void + quantityToAddVoid) || (max_Ore < current_Ore + quantityToAddOre) || (max_Rads < current_Rads + quantityToAddRads))
                    {
                        SpawnScrapWarningDialog(shipID);
                        // Returns so the scrap waits for the player's choice in the warning
                        // dialog; OnShipRefundWarningLoaded then finishes the flow.
                        return;
                    }
                }
                else
                {
					// When the ship is missing, execution still falls through to ProcessScrapShip
					// with ok, which looks the ship up again and logs a second time.
					log.Info("Can't find ship with ID ",shipID," to scrap!");
                }
			}
			// Reached on cancel, on a missing ship, or when every refund fits within capacity.
			ProcessScrapShip(shipID, obj.name);
		}
		
		/// <summary>
		/// Spawns the scrap warning dialog since the refund would exceed the resource capacity.
		/// </summary>
		/// <param name="shipId">Ship identifier.</param>
		private void SpawnScrapWarningDialog(string shipId)
		{
			// Proceed keeps the id ok so ProcessScrapShip treats it as confirmation. Cancel is
			// also the back-button default, so backing out counts as a cancel.
			GenericPopupDialogController.ButtonSetup[] buttons = new GenericPopupDialogController.ButtonSetup[] { 
				new GenericPopupDialogController.ButtonSetup() {
					buttonType = GenericPopupDialogController.ButtonType.GenBlue,
					label = "[/s.proceed]",
					id = "ok"
				},
				new GenericPopupDialogController.ButtonSetup() {
					buttonType = GenericPopupDialogController.ButtonType.GenBlue,
					label = "[/s.contextbutton_cancel:U]",
					id = "cancel",
					isBackButtonDefault = true
				}
			};
			
			GameEventManager.Inst.AddPopupDialog("scraprefundloss",
			                                     "[/s.unity_recycle_warning_title]",
			                                     "[/s.unity_recycle_reduced_refund]",
			                                     buttons,
			                                     Call<GameObject>.Make<string>(OnShipRefundWarningLoaded, shipId),
			                                     true, false,
			                                     "UIAssets/Prefabs/UI/Popups/GenericPopupDialog.prefab");
		}

		/// <summary>
		/// On load of the scrap warning popup.
		/// </summary>
		/// <param name="obj">Object.</param>
		/// <param name="shipId">Ship identifier.</param>
		private void OnShipRefundWarningLoaded(GameObject obj, string shipId)
		{
			// Passes the pressed button's name straight through as the command, so the warning
			// dialog reuses the same ok/cancel handling as the first confirmation.
			ProcessScrapShip(shipId, obj.name);
		}

		/// <summary>
		/// Scraps the ship
		/// </summary>
		/// <param name="shipID">ship ID.</param>
		/// <param name="command">Command.</param>
		public void ProcessScrapShip(string shipID, string command)
		{
			bool isScrapped = false;
			BaseShipController ship = null;
			string shipName = string.Empty;
			// Any command other than the exact string ok is treated as a cancel.
			if (command == "ok")
			{
				ship = BaseController.FindObj<BaseShipController>(shipID);
				if (ship != null)
				{
					// The name is read and expanded through the ship's context before Dispose,
					// since the ship and its context are no longer used after that.
					ship.CurrentContext.TryGetValue("type.name", out shipName);
					shipName = ship.CurrentContext.Process(shipName);
					// send confirmation..
					RootView.Inst.BaseComms.Recycle(ship.Id);
					ship.Dispose();
					isScrapped = true;

					//Play UI scrap ship sound
					AudioEngine audioEngine = AudioEngine.Inst;
					audioEngine.Play(audioEngine.GetSoundFromBankName("uishipscrap", null));

					// Listeners get isScrapped true along with the display name captured before
					// disposal.
					BaseController.TriggerScrapShipEvent(isScrapped, shipID, shipName);
				}
				else
				{
					log.Info("Can't find ship with ID ", shipID, " to scrap!");
				}
			}
			else
			{
				// On cancel the scrap event still fires, with false and an empty name, but only if
				// the ship still exists.
				ship = BaseController.FindObj<BaseShipController>(shipID);
				if (ship != null)
				{
					BaseController.TriggerScrapShipEvent(isScrapped, ship.Id, shipName);
				}
			}
		}
		#endregion

		#region Mystery Box / Mystery Box Uncommon
		/// <summary>
		/// Resolves the box by id. An unknown or disposed box is ignored without any log.
		/// </summary>
		public void SpawnMysteryUnboxingPopup(string controllerId, string openLocation)
		{
			MysteryBoxController controller = RootView.Inst.BaseControl.FindObj<MysteryBoxController>(controllerId);
			if (!Disposable.IsNullOrDisposed(controller))
			{
				SpawnMysteryUnboxingPopup(controller, openLocation);
			}
		}

		public void SpawnMysteryUnboxingPopup(MysteryBoxController controller, string openLocation)
		{
			// While the base is in combat, a message popup is shown in place of the unbox dialog.
			if (BaseInCombat)
			{
				AddPopupDialog("buam",
							   "/dialog.messagebox.buam",
							   null,
							   string.Empty,
							   string.Empty,
							   "UIAssets/Prefabs/UI/Popups/GenericPopupDialog.prefab");
				return;
			}

			// The tag includes the box id, so several different boxes can be queued at once. Each
			// one takes the current shared priority.
			UIManager.Inst.QueueDialog(
				"MysteryUnbox_" + controller.Id,
				"UIAssets/Prefabs/UI/Dialogs/MysteryBox/MysteryUnboxDialog.prefab",
				Call<GameObject>.Make<MysteryBoxController, string>(OnMysteryBoxPopup, controller, openLocation),
				RootView.LAYER_UNBOX_DIALOGS,
				MysteryBoxController.BOX_PRIORITY);

			// Incrementing after queueing gives the next unbox or splash dialog a different,
			// larger priority value than this one.
			MysteryBoxController.BOX_PRIORITY++;
		}

		/// <summary>
		/// Runs once the unbox prefab has loaded; it does nothing if the object or its
		/// MysteryUnboxPopup component is missing.
		/// </summary>
		private void OnMysteryBoxPopup(GameObject obj, MysteryBoxController controller, string openLocation)
		{
			if (obj != null)
			{
				UIControllers.MysteryBox.MysteryUnboxPopup unboxPopup = obj.GetComponent<UIControllers.MysteryBox.MysteryUnboxPopup>();
				if (unboxPopup != null)
				{
					unboxPopup.Init(controller, openLocation);
				}
			}
		}

		/// <summary>
		/// Overload for a live controller. A null or disposed controller is reported through the
		/// remote log and no dialog is queued.
		/// </summary>
		public void LoadMysteryBoxInfo(MysteryBoxController controller, string lootTablePath, int layer = RootView.LAYER_PRIMARY_DIALOGS, int priority = 0)
		{
			if (Disposable.IsNullOrDisposed(controller))
			{
				log.Remote("ERROR.GameEventManager.LoadMysteryBoxInfo", "Unable to get info for a null mystery box controller");
				return;
			}

			// Both info overloads queue under the same MysteryBoxInfo tag, which
			// CloseMysteryBoxInfo uses to close them.
			UIManager.Inst.QueueDialog(
				"MysteryBoxInfo",
				"UIAssets/Prefabs/MysteryBox/MysteryBoxInfoDialog.prefab",
				Call<GameObject>.Make<MysteryBoxController, string>(OnMysteryBoxInfoLoaded, controller, lootTablePath),
				layer, priority);
		}

		/// <summary>
		/// Overload keyed by box id. The loot table path defaults to empty, and a null or empty id
		/// is reported and rejected.
		/// </summary>
		public void LoadMysteryBoxInfo(string mysteryBoxId, string lootTablePath = "", int layer = RootView.LAYER_PRIMARY_DIALOGS, int priority = 0)
		{
			if (string.IsNullOrEmpty(mysteryBoxId))
			{
				log.Remote("ERROR.GameEventManager.LoadMysteryBoxInfo", "Unable to get info for a null or empty string mystery box");
				return;
			}

			UIManager.Inst.QueueDialog(
				"MysteryBoxInfo",
				"UIAssets/Prefabs/MysteryBox/MysteryBoxInfoDialog.prefab",
				Call<GameObject>.Make<string, string>(OnMysteryBoxInfoLoaded, mysteryBoxId, lootTablePath),
				layer, priority);
		}

		/// <summary>
		/// The two loaded handlers differ only in which Init overload they forward to. Neither one
		/// checks the component for null.
		/// </summary>
		private void OnMysteryBoxInfoLoaded(GameObject obj, MysteryBoxController controller, string lootTablePath)
		{
			if (obj != null)
			{
				UIControllers.MysteryBox.MysteryBoxInfoPopup infoPopup = obj.GetComponent<UIControllers.MysteryBox.MysteryBoxInfoPopup>();
				infoPopup.Init(controller, lootTablePath);
			}
		}

		private void OnMysteryBoxInfoLoaded(GameObject obj, string mysteryBoxId, string lootTablePath)
		{
			if (obj != null)
			{
				UIControllers.MysteryBox.MysteryBoxInfoPopup infoPopup = obj.GetComponent<UIControllers.MysteryBox.MysteryBoxInfoPopup>();
				infoPopup.Init(mysteryBoxId, lootTablePath);
			}
		}

		public void CloseMysteryBoxInfo()
		{
			UIManager.Inst.CloseDialogWithTag("MysteryBoxInfo");
		}

		/// <summary>
		/// Does nothing while the base is in combat, without showing a message.
		/// </summary>
		public void SpawnOpenAllBoxesPopup()
		{
			if (RootView.Inst.BaseInCombat)
			{
				return;
			}

			// Shares the MysteryBoxInfo tag with the info dialog and uses the current box
			// priority, but does not increment the counter.
			UIManager.Inst.QueueDialog(
				"MysteryBoxInfo",
				"UIAssets/Prefabs/UI/Dialogs/MysteryBox/OpenAllBoxesPopup.prefab",
				Call<GameObject>.Make((GameObject obj) =>
				{
					UIControllers.MysteryBox.MysteryUnboxAllPopup unboxAllPopup = obj.GetComponent<UIControllers.MysteryBox.MysteryUnboxAllPopup>();
					if (unboxAllPopup != null)
					{
						unboxAllPopup.Init();
					}
				}),
				RootView.LAYER_UNBOX_DIALOGS,
				MysteryBoxController.BOX_PRIORITY
			);
		}
		#endregion

		#region Crafting
		/// <summary>
		/// Spawns the default crafting dialog
		/// </summary>
		public void SpawnCraftingDialog(UIControllers.Crafting.Web.CraftingDialog.OPEN_TO_TAB section, string specificRecipe)
		{
			// Convenience overload that treats the recipe as a single specific one, so the recipe
			// checks below apply.
			SpawnCraftingDialog(section, specificRecipe, false);
		}

		/// <summary>
		/// Spawns the crafting dialog.
		/// </summary>
		public void SpawnCraftingDialog(UIControllers.Crafting.Web.CraftingDialog.OPEN_TO_TAB section, string specificRecipe, bool multipleRecipes)
		{
			// The whole crafting flow is skipped when the crafting feature is disabled.
			if (!RootView.Inst.IsFeatureEnabled("crafting"))
				return;

			//Send a message to PeakPlay to get their latest active items
			PeakPlayController peakPlayController = RootView.Inst.BaseControl.PeakPlay;
			// Asks PeakPlay to refresh its active mystery items before any other checks, so the
			// request goes out even when no dialog ends up opening.
			if (!Disposable.IsNullOrDisposed(peakPlayController))
			{
				peakPlayController.RequestActiveActivityMysteryItems();	
			}

			WorkshopController workshop = RootView.Inst.BaseControl.Workshop;
			if (workshop == null)
			{
				// With no workshop, the player is steered toward building one. The workshop's ore
				// cost is compared with current ore, and a missing value counts as 0.
				Context workshopContext = Context.Root.Get("objects.MOD_REB_WOR_01");

				if (workshopContext.GetValueOrElse("cost.Ore", 0) <= Context.Root.GetValueOrElse("/instances.base.Ore.cur", 0))
				{
					// If the player can afford it, the rw dialog is shown when the build queue is
					// empty and the base is not in combat. Otherwise rwb is shown. Both close into
					// OnCloseRequiresWorkshopDialog.
					if (RootView.Inst.QueueAgent.IsQueueEmpty("build") && !RootView.Inst.BaseInCombat)
					{
						GameEventManager.Inst.AddPopupDialog("rw", "/dialog.messagebox.rw", Call<GameObject>.Make(OnCloseRequiresWorkshopDialog), string.Empty, string.Empty, "UIAssets/Prefabs/UI/Popups/GenericPopupDialog.prefab");
					}
					else
					{
						GameEventManager.Inst.AddPopupDialog("rwb", "/dialog.messagebox.rwb", Call<GameObject>.Make(OnCloseRequiresWorkshopDialog), string.Empty, string.Empty, "UIAssets/Prefabs/UI/Popups/GenericPopupDialog.prefab");
					}
				}
				else if (!RootView.Inst.BaseInCombat)
				{
                    //If desktop, spawn the store to the modules page, otherwise spawn the old construction dialog
                    if (Inst.IsDesktop)
                    {
                        Inst.SpawnStoreDialog("modules", string.Empty);
                    }
                    else
                    {
                        Inst.SpawnConstructDialog();
                    }
				}
				// Without a workshop the flow always stops here, whichever branch ran.
				return;
			}

			if (RootView.Inst.BaseInCombat || !workshop.CanOpenCrafting())
				return;

			// The recipe checks only run for a single named recipe. Multi-recipe or empty requests
			// go straight to the crafting dialog.
			if(!multipleRecipes && !string.IsNullOrEmpty(specificRecipe))
			{
				Context typeContext = Context.Root.Get("/objects." + specificRecipe);
				// creatorType is looked up with Exists, so a recipe without one skips the research
				// redirect.
				Context creatorType = typeContext.Exists("creatorType") as Context;

				// A Tech creator that is not yet researched (cur not 1) and whose techVersion is
				// no higher than the enabled tech version redirects to research instead of
				// crafting.
				if(creatorType != null && creatorType.GetValueOrElse("tag", string.Empty) == "Tech"
				   && creatorType.GetValueOrElse("cur", 0) != 1
				   && creatorType.GetValueOrElse("techVersion", 0) <= RootView.Inst.GameFeatures.GetVersion("tech"))
				{
					if(GfxQualitySettings.Inst.CurrentDevice == DeviceTypes.DESKTOP)
					{
						string researchModuleID = string.Empty;
						// The research type id is the recipe id prefixed with RES_.
						string deviceType = "RES_" + specificRecipe;

						// Looks for the first research module whose techType is NAL. If there is
						// none, the dialog is queued with an empty module id.
						foreach (ResearchModuleController resMod in RootView.Inst.BaseControl.FindAllObjectsOf<ResearchModuleController>())
						{
							if (resMod.CurrentContext.GetValueOrElse("type.techType", string.Empty) == "NAL")
							{
								researchModuleID = resMod.Id;
								break;
							}
						}

						UIManager.Inst.QueueDialog(
							new UIControllers.ResearchDialogV2.InitData.ResearchDialogInitData(researchModuleID)
							{
								ResearchType = deviceType,
								DialogLayerOverride = new DialogInitLayerOverride(RootView.LAYER_PRIMARY_DIALOGS, 0)
							});
					}
					else
					{
						// Handheld path: the popup shows stats for the creator's final item type
						// and is initialised from the creatorType path.
						string contentPath = "/objects." + specificRecipe;
						UIManager.Inst.QueueDialog(
							"ResearchPopup",
							"GameAssets/UI/Prefabs/Handheld/Research/Handheld-ResearchPopupDialog.prefab",
							Call<GameObject>.Make((GameObject obj) =>
							{
								var popup = obj.GetComponent<UIControllers.Common.ResearchPopupDialog.Handheld.HandheldStatsPopupDialog>();
								if(popup != null)
								{
									popup.SetContentPath(contentPath + ".creatorType.finalItemType");
									popup.Init(contentPath + ".creatorType");
									popup.CloseOnComplete = true;
								}
							}),
							RootView.LAYER_PRIMARY_SUB_DIALOGS,
							0);
					}
					return;
				}
				
				// Deprecated recipes open nothing at all.
				if(typeContext.GetValueOrElse("deprecated", 0) == 1)
				{
					return;
				}
				
				// A recipe the player doesn't own (cur 0) shows a no-recipe message. The item name
				// is passed through the scratch key s0, which the localised text reads through
				// Process.
				if(typeContext.GetValueOrElse("cur", 0) == 0)
				{
					Context.Scratch["s0"] = typeContext.GetValueOrElse("finalItemType.nameAndLevel", string.Empty);
					
					GameEventManager.Inst.AddPopupDialog("NO_RECIPE_POPUP","[/s.dialog_mr_title]",Context.Scratch.Process("[/s.no_upgrade_recipe]"),
					                                     GenericPopupDialogController.OkButtonSetup(GenericPopupDialogController.ButtonType.GenBlue),
					                                     null, true, false, 
					                                     "UIAssets/Prefabs/UI/Popups/GenericPopupDialog.prefab");
					return;
				}
			}

			// Reached only when a workshop exists and can open crafting, the base is not in
			// combat, and no recipe check returned early.
			UIManager.Inst.QueueDialog(
				"Crafting",
				"UIAssets/Prefabs/UI/Dialogs/Crafting/WebCraftingDialog.prefab",
				Call<GameObject>.Make<UIControllers.Crafting.Web.CraftingDialog.OPEN_TO_TAB, string>(OnCraftingDialogLoaded, section, specificRecipe),
				RootView.LAYER_PRIMARY_DIALOGS,
				0);

			//Mandatory Increase
			MysteryBoxController.BOX_PRIORITY++;
		}

		/// <summary>
		/// Re-checks every condition when the dialog closes, since the workshop, combat, feature
		/// flag or build queue may have changed while it was open. It builds only when the pressed
		/// button is named yes.
		/// </summary>
		public void OnCloseRequiresWorkshopDialog(GameObject obj)
		{
			WorkshopController workshop = RootView.Inst.BaseControl.Workshop;
			if (workshop == null && 
			    !RootView.Inst.BaseInCombat && 
			    RootView.Inst.IsFeatureEnabled("crafting") && 
			    obj.name == "yes" && 
			    RootView.Inst.QueueAgent.IsQueueEmpty("build"))
			{
				RootView.Inst.BaseComms.Build("MOD_REB_WOR_01", true);
				// All dialogs are closed and the player is returned to the base view so the new
				// workshop build is visible.
				UIManager.Inst.CloseAll();
				if (RootView.Inst.CurrentViewType != RootView.ViewType.Base)
				{
					RootView.Inst.RequestBaseView();
				}
			}
		}

		private void OnCraftingDialogLoaded(GameObject obj, UIControllers.Crafting.Web.CraftingDialog.OPEN_TO_TAB section, string specificRecipe)
		{
			if (obj != null)
			{
				UIControllers.Crafting.Web.CraftingDialog craftingPopup = obj.GetComponent<UIControllers.Crafting.Web.CraftingDialog>();
				if (craftingPopup != null)
				{
					// A specific recipe takes precedence over the requested tab.
					if (!string.IsNullOrEmpty(specificRecipe))
					{
						craftingPopup.Init(specificRecipe);
					}
					else
					{
						craftingPopup.Init(section);
					}
				}
			}
		}
		#endregion

		#region Core Extraction
		/// <summary>
		/// Queues the core extraction dialog without any state checks and hands coreType to it on
		/// load.
		/// </summary>
		public void SpawnCoreExtractionDialog(string coreType)
		{
			UIManager.Inst.QueueDialog(
				"CoreExtraction",
				"UIAssets/Prefabs/UI/Dialogs/CoreExtraction/CoreExtractionDialog.prefab",
				Call<GameObject>.Make<string>(OnCoreExtractionDialogLoaded, coreType),
				RootView.LAYER_PRIMARY_DIALOGS,
				0
			);
		}

		private void OnCoreExtractionDialogLoaded(GameObject obj, string coreType)
		{
			if (obj != null)
			{
				UIControllers.CoreExtraction.Common.CoreExtractionDialogController coreUI = obj.GetComponent<UIControllers.CoreExtraction.Common.CoreExtractionDialogController>();
				if (coreUI != null)
				{
					coreUI.Init(coreType);
				}
			}
		}

		#endregion

		#region First Week Retention
		public void OnFWROpen(FWRController controller)
		{
			// Outside the base view nothing happens, and PendingFWRRequest keeps its value.
			if (CurrentView is BaseView)
			{
				controller.PendingFWRRequest = false;

				// While a script trigger runs, the open is deferred by registering this same
				// method as the callback for when the trigger concludes. This replaces any
				// callback set before.
				if (RootView.Inst.ScriptTriggerRunning)
				{
					RootView.Inst.CallOnScriptTriggerConcluded = Call.Make<FWRController>(OnFWROpen, controller);
				}
				else
				{
					// Close any currently open FWR popup
					UIManager.Inst.CloseDialogWithInitData<UIControllers.FWRetention.InitData.FWRDialogInitData>();
					// The existing FWR dialog is closed first so only one retention dialog is open
					// at a time.
					UIManager.Inst.QueueDialog(new UIControllers.FWRetention.InitData.FWRDialogInitData(controller));
				}
			}
		}

		/// <summary>
		/// Clicking the timer notification opens the retention dialog directly, without the
		/// base-view or script checks.
		/// </summary>
		private void OnFWRTimerNotifClicked(FWRController controller)
		{
			UIManager.Inst.QueueDialog(new UIControllers.FWRetention.InitData.FWRDialogInitData(controller));
		}

		public void OnFWRTimerUpdated(FWRController controller)
		{
			// The HUD notification is created once and kept in mFWRTimerNotification. Later timer
			// updates do nothing while it exists.
			if (mFWRTimerNotification == null)
			{
				mFWRTimerNotification = HUDNotificationManager.AddNotification("FirstWeekRetentionTimer",
				                                                               "FirstWeekRetentionTimer",
				                                                               null,
				                                                               null,
				                                                               true,
				                                                               false,
				                                                               true,
				                                                               false,
				                                                               UnityEngine.Time.time, "Base", 1,
				                                                               Call.Make<FWRController>(OnFWRTimerNotifClicked, controller),
				                                                               "UIAssets/Prefabs/UI/HUD/NotificationItemFWRTimer.prefab",
				                                                               controller.FullContextStr);
				
				if (mFWRTimerNotification != null)
				{
					// When the notification closes, the field is cleared so the next timer update
					// can create a new one.
					mFWRTimerNotification.OnClose += OnFWRTimerNotificationClosed;
				}
			}
		}

		private void OnFWRTimerNotificationClosed(HUDNotificationItem obj)
		{
			mFWRTimerNotification = null;
		}

		public void OnFWRTimerCompleted(FWRController controller)
		{
			// The notification is force-closed only if the HUD manager is still alive, but the
			// field is cleared in either case.
			if (mFWRTimerNotification != null &&
			    Disposable.IsAlive(HUDNotificationManager))
			{
				HUDNotificationManager.ForceCloseItem(mFWRTimerNotification);
			}
			
			mFWRTimerNotification = null;
		}
		#endregion

		#region Offer Splash
		/// <summary>
		/// Spawns the generic item splash.
		/// </summary>
		/// <param name="objectContext">Context of the item type.</param>
		/// <param name="typeContextPath">Path of the object within the context.</param>
		/// <param name="quantity"></param>
		public void DisplayGenericItemSplash(Context objectContext, string typeContextPath, int quantity)
		{
			string categoryOverride = string.Empty;

			// A blueprint with a completedItem and enough pieces is shown as the finished item.
			// For example, pieces 5 and quantity 5 gives path X.completedItem, count 1 and
			// category BlueprintFull. A missing pieces value reads as 0.
			if(objectContext.GetValueOrElse("tag", string.Empty) == "Blueprint"
			   && objectContext.Exists("completedItem") != null
			   && quantity >= objectContext.GetValueOrElse("pieces", 0))
			{
				categoryOverride = "BlueprintFull";
				typeContextPath += ".completedItem";
				quantity = 1;
			}

			// Like the unbox popup, the splash goes on the unbox layer, takes the shared box
			// priority and increments it afterwards.
			UIManager.Inst.QueueDialog(
				"MysteryUnbox_" + typeContextPath,
				"UIAssets/Prefabs/ItemSplash/ItemSplashDialog.prefab",
				Call<GameObject>.Make<string, int, string>(OnGenericItemSplashLoaded, typeContextPath, quantity, categoryOverride),
				RootView.LAYER_UNBOX_DIALOGS,
				MysteryBoxController.BOX_PRIORITY);

			MysteryBoxController.BOX_PRIORITY++;
		}

		private void OnGenericItemSplashLoaded(GameObject obj, string typeContext, int count, string categoryOverride)
		{
			if (obj != null)
			{
				// The ItemSplashDialogController component is not checked for null before Init.
				obj.GetComponent<UIControllers.ItemSplash.ItemSplashDialogController>().Init(typeContext, count, categoryOverride);
			}
		}
		#endregion

		public void TryLaunchMaintenanceAnnnouncement(bool forceShow = false)
		{
			LoadingScreen loader = RootView.Inst.LoadingScreen;
			BaseController controller = RootView.Inst.BaseControl;
			// A null or disposed base controller leaves maintenance null, which fails the
			// onController check below.
			MaintenanceAnnouncerController maintenance = Disposable.IsNullOrDisposed(controller) ? null :controller.MaintenanceAnnouncer;

			// The loading screen counts as done once its object is no longer active in the
			// hierarchy.
			bool isLoaderDone = (loader != null && loader.gameObject != null && !loader.gameObject.activeInHierarchy);
			bool onController = Disposable.IsAlive(maintenance);
			// Despite its name, inTutorial is true only when the tutorial is inactive and no
			// script trigger or script is running. That is the condition needed to show a popup.
			bool inTutorial = TutorialState == RootView.TutorialStateType.Inactive && !RootView.Inst.ScriptTriggerRunning && !ScriptManager.Inst.HasRunningScript;

			if(isLoaderDone && onController && inTutorial)
			{
				switch(maintenance.CurrentState)
				{
					case MaintenanceAnnouncerController.State.Announced:
					{
						// The announcement shows when the controller allows it, or when it is
						// forced and an announce theme has been set. The title and message come
						// from that theme's data.
						if(maintenance.CanShowAnnouncePopup || (forceShow && maintenance.AnnounceThemeSet))
						{
							// The pending announce popup is cleared before the dialog is added.
							maintenance.ClearAnnouncePopup();

							string title = maintenance.CurrentContext.Process("[announcePopupThemeData.title]");
							string message = maintenance.CurrentContext.Process("[announcePopupThemeData.message]");

							GameEventManager.Inst.AddPopupDialog("MAINTAINENCE_ANNOUNCE",
							                                     title,
							                                     message,
							                                     GenericPopupDialogController.OkButtonSetup(GenericPopupDialogController.ButtonType.GenBlue),
							                                     null, true, false,
							                                     "UIAssets/Prefabs/UI/Popups/GenericPopupDialog.prefab");
						}
					} break;
					case MaintenanceAnnouncerController.State.CombatDisabled:
					{
						// Same pattern for the combat-disabled state, using the combat theme data
						// and its own show flag.
						if(maintenance.CanShowCombatPopup || (forceShow && maintenance.CombatThemeSet))
						{
							maintenance.ClearCombatPopup();
							
							string title = maintenance.CurrentContext.Process("[combatPopupThemeData.title]");
							string message = maintenance.CurrentContext.Process("[combatPopupThemeData.message]");

							GameEventManager.Inst.AddPopupDialog("MAINTAINENCE_COMBAT",
							                                     title,
							                                     message,
							                                     GenericPopupDialogController.OkButtonSetup(GenericPopupDialogController.ButtonType.GenBlue),
							                                     null, true, false,
							                                     "UIAssets/Prefabs/UI/Popups/GenericPopupDialog.prefab");
						}
					} break;
				}
			}
		}

		public void OnMaintenanceAnnoucementChanged(MaintenanceAnnouncerController controller)
		{
			// The notification and popup only appear while an announcement is active and the
			// tutorial is inactive. Any other change removes an existing notification.
			if(controller.IsAnnounced && TutorialState == RootView.TutorialStateType.Inactive)
			{		
				if(mMaintenanceNotification == null)
				{
					// The notification is created once and is visible across base, planet, sector
					// and combat views. Clicking it calls TryLaunchMaintenanceAnnnouncement with
					// forceShow true.
					mMaintenanceNotification = HUDNotificationManager.AddNotification("MaintenanceAnnounce",
						"MaintenanceAnnounce",
						null,
						null,
						false, 
						false,
						false,
						true,
						UnityEngine.Time.time, 
						"Base,Planet,Sector,Combat,BaseCombat,CombatReplay",
						0,
						Call.Make<bool>(TryLaunchMaintenanceAnnnouncement, true),
						"UIAssets/Prefabs/UI/HUD/NotificationMaintenance.prefab",
						controller.FullContextStr);
				}

				// Also tries an unforced popup straight away, which only shows if the controller's
				// show flag allows it.
				TryLaunchMaintenanceAnnnouncement(false);
			}
			else if(mMaintenanceNotification != null)
			{
				HUDNotificationManager.ForceCloseItem(mMaintenanceNotification);
				mMaintenanceNotification = null;
			}
		}
		
		public void OnPurchaseManagerOfferNotifTypeChanged(PurchaseManagerController controller)
		{
			log.Info("OnPurchaseManagerOfferNotifTypeChanged: ", controller.CurrentNotifType);
			
			// The current notification is always closed first, so a type change to NONE just
			// removes it and any other type replaces it.
			CloseNUSNotification();
			
			if(controller.CurrentNotifType != PurchaseManagerController.NOTIF_TYPE.NONE)
			{
				SpawnDynamicSaleNotification(controller);
			}
		}
	}
}
