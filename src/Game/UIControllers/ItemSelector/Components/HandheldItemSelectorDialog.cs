/*
 * Builds a two-level equipment picker on top of the scrolling card dialog. The first level shows
 * one card per equipment category, filtered from the game's object data. Picking a category swaps
 * in the research or blueprint level cards for it, and the back button returns to the categories.
 * Init must run first: it snapshots blueprints, subscribes to research labs and builds the
 * category cards. Equip and quick-equip events from cards go to the open ship factory or manage
 * module dialog, which spawns the slot's item list and may equip the item, and then this dialog
 * closes. mCurrentLevel is the shared state that decides how loading cards, the saved category and
 * the scroll position are handled.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Lib.Core.Utils;
using Lib.Engine.GameData;
using Lib.Engine.ClientSettings;
using Game.Entity;
using Game.Controllers.Base;
using Lib.Engine.UIManagement;
using Game.UIControllers.Common.SingleI;
using Game.UIControllers.Common.ScrollingCardDialog;
using Game.UIControllers.ResearchDialogV2.Components.Handheld;
using Game.UIControllers.ManageModuleDialog;
using Game.UIControllers.ShipFactoryDialog.Components.Handheld;
using Game.Utils;
using Game.UIControllers.Blueprints.Components.Handheld;

namespace Game.UIControllers.ItemSelector.Components
{
	public class HandheldItemSelectorDialog : ScrollingCardDialogController
	{
		#region Private Data

		/// <summary>
		/// These three keys make up the client settings path, e.g. a Ship selector for slot "AM" at
		/// category level uses "itemselector.s_arm.cat".
		/// </summary>
		private const string ITEMSELECTOR_KEY = "itemselector";
		private const string CATEGORY_KEY = "cat";
		private const string ITEM_KEY = "item";

		/// <summary>
		/// Shown only when the filtered category list is empty.
		/// </summary>
		[SerializeField] private GameObject mNoAvail;
		/// <summary>
		/// Prefabs used only for item-level cards; the category level builds its cards without a
		/// custom prefab.
		/// </summary>
		[SerializeField] private GameObject mResearchPrefab;
		[SerializeField] private GameObject mBlueprintsPrefab;

		private enum Level { Category, Item };

		private DialogController mParentDialog;
		private HandheldSingleIBar.IBarType mEquipType;
		private string mCategory;
		private bool mInsertItemOnSelect;

		/// <summary>
		/// Starts at Category; InitLevelItems switches it to Item and ReloadCategoryList switches
		/// it back.
		/// </summary>
		private Level mCurrentLevel = Level.Category;
		/// <summary>
		/// Labs whose OnResearchComplete this dialog has subscribed to; OnTaldevexDestroy
		/// unsubscribes them.
		/// </summary>
		private List<ModuleController> mLabControllers;
		private string[] mResearchTechnology;

		private string mTechType;
		/// <summary>
		/// "BLU" or "RES", set by the string[] card builder and read when loading cards are swapped
		/// for real ones.
		/// </summary>
		private string mItemType;

		/// <summary>
		/// One "objects.&lt;type&gt;" path per distinct category key, kept so the category level
		/// can be rebuilt without filtering again.
		/// </summary>
		private List<string> equipmentCategoryList;
		private string mEquipTypeString;
		private string mSlotTypeString;

		private List<BlueprintController> mBlueprintControllers;

		/// <summary>
		/// When this is a ship, its CheckEquipRestrictions also filters the categories.
		/// </summary>
		private BaseObjectController mEquipToController;

		#endregion

		#region Lifecycle


		/// <summary>
		/// Removes the lab subscriptions so that research completing after this dialog is destroyed
		/// no longer reaches it.
		/// </summary>
		protected override void OnTaldevexDestroy()
		{
			if(mLabControllers != null)
			{
				foreach(ModuleController MC in mLabControllers)
				{
					MC.OnResearchComplete -= HandleOnResearchComplete;
				}
			}
			base.OnTaldevexDestroy();
		}

		/// <summary>
		/// Stores the equip target and options, snapshots every blueprint for BlueprintExists, then
		/// builds the category level.
		/// </summary>
		public void Init(HandheldSingleIBar.IBarType equipType, string itemSlot, string equipCategory, bool insertItemOnSelect, BaseObjectController equipToController, DialogController parentDialog = null)
		{
			mEquipType = equipType;
			mInsertItemOnSelect = insertItemOnSelect;
			mParentDialog = parentDialog;
			mEquipToController = equipToController;

			mBlueprintControllers = new List<BlueprintController>();
			foreach(BlueprintController BPC in Singleton<RootView>.Inst.BaseControl.FindAllObjectsOf<BlueprintController>())
			{
				mBlueprintControllers.Add(BPC);
			}

			InitialiseItems(equipType, itemSlot, equipCategory);
		}

		/// <summary>
		/// Walks the ship or module type table and keeps a type only if it passes each filter in
		/// turn: tech version, dependsOn, ownership or research progress, blueprint, slot
		/// restriction, category restriction and ship restriction.
		/// </summary>
		private void InitialiseItems(HandheldSingleIBar.IBarType equipType, string itemSlot, string equipCategory)
		{
			// First letter of the enum name, lower-cased, e.g. Ship gives "s".
			mEquipTypeString = equipType.ToString().Substring(0, 1).ToLower();
			mSlotTypeString = DetermineEquipmentCategory(itemSlot);

			// Labs are subscribed before the list is built, so a research completion can trigger a
			// rebuild of the category list.
			GetResearchLabs();

			mDialogKeyRef = StringUtil.EmptyStringBuilder.Append(ITEMSELECTOR_KEY).Append(".").Append(mEquipTypeString).Append("_").Append(mSlotTypeString).Append(".").Append(CATEGORY_KEY).ToString();

			string[] compareTable;
			List<string> uniqueEquipmentCategories = new List<string>();
			equipmentCategoryList = new List<string>();

			// Ship uses the ship equipment table; every other equip type uses the module component
			// table.
			if (equipType == HandheldSingleIBar.IBarType.Ship)
			{
				compareTable = RootView.Inst.ShipEquipmentTypeList();
			}
			else
			{
				compareTable = RootView.Inst.ModuleComponentTypeList();
			}

			BaseShipController shipController = null;
			if (mEquipToController is BaseShipController)
			{
				shipController = mEquipToController as BaseShipController;
			}

			Context objectsContext = Context.Root.Get("objects");
			int techVersion = RootView.Inst.GetFeatureVersion("tech");

			for(int count = 0; count < compareTable.Length; count++)
			{
				// Each type has an object context and a research context under "RES_" plus the
				// type.
				Context contextForCount = objectsContext.Get(compareTable[count]);
				Context techContext = objectsContext.Get("RES_" + compareTable[count]);

				bool displayCount = contextForCount.GetValueOrElse("consumableContext.displayCount", 0) != 0;
				bool isPersistent = PersistentComponentController.IsPersistentComponent(contextForCount);
				// A minVersion of -1 means no gate; e.g. with minVersion 3 and feature version 2
				// the type is skipped.
				var minVersion = techContext.GetValueOrElse("techVersion", -1);
				if (minVersion >= 0 && techVersion < minVersion)
				{
					continue;
				}

				if (contextForCount.GetValueOrElse<string>("dependsOn", string.Empty).Contains("Unobtainium"))
				{
					continue;
				}

				// Persistent components are listed only if the player owns one.
				if (isPersistent)
				{
					if(!PersistentComponentController.PlayerHasComponent(contextForCount))
						continue;
				}
				else
				{

				int curr;
				int cb;
					
					// A non-persistent type is skipped when its research context has both cur and
					// cb below 1 and it has no displayCount; if either key is missing, this check
					// does not skip it.
					if (techContext.TryGetValue("cur", out curr) && curr < 1 && techContext.TryGetValue("cb", out cb) && cb < 1 && !displayCount)
				{
					continue;
				}

				string itemType;
				// Items made by blueprint, without displayCount, need a blueprint with at least
				// one piece, and are skipped when there is no base controller.
				if(!displayCount && contextForCount.TryGetValue("type", out itemType) && !string.IsNullOrEmpty(itemType) && BlueprintHelper.IsBlueprintOrCreatedByBlueprint(itemType))
				{
					if (RootView.Inst.BaseControl == null) continue;
					BlueprintController blueprint = RootView.Inst.BaseControl.GetBlueprint("BLU_" + itemType);
					if(blueprint == null || blueprint.NumberOfPieces < 1)
					{
						continue;
					}
				}

				}

				string equipRestrictions;
				// This is a substring test: the restriction string must contain itemSlot.
				if(contextForCount.TryGetValue("equipSlotRestriction", out equipRestrictions))
				{
					if (!equipRestrictions.Contains(itemSlot))
					{
						continue;
					}
				}

				string categoryRestrictions;
				if(contextForCount.TryGetValue("equipCategoryRestriction", out categoryRestrictions))
				{
					// A null equipCategory excludes every type that carries a category
					// restriction.
					if (equipCategory == null || categoryRestrictions.IndexOf(equipCategory) == -1)
					{
						continue;
					}
				}

				if(shipController != null && !shipController.CheckEquipRestrictions(contextForCount))
				{
					continue;
				}

				// Drops the last three characters, so "weap_laser_mc1_c3_01" gives
				// "weap_laser_mc1_c3"; all levels of one item share a key, and the first one to
				// pass the filters in table order stands for the category.
				string key = compareTable[count].Substring(0, compareTable[count].Length - 3);

				int level;
				contextForCount.TryGetValue("level", out level);

				if (uniqueEquipmentCategories.Contains(key) == false)
				{
						uniqueEquipmentCategories.Add(key);
						equipmentCategoryList.Add(StringUtil.EmptyStringBuilder.Append("objects.").Append(compareTable[count]).ToString());
				}
			}

			if (mNoAvail != null)
			{
				NGUITools.SetActive(mNoAvail, equipmentCategoryList.Count == 0);
			}

			// The category level goes through a different InitialiseCardsFromStrings overload,
			// with a null prefab and -1.
			InitialiseCardsFromStrings(equipmentCategoryList, null, -1);
		}

		/// <summary>
		/// DestroyCardList runs while the level is still Category, so no category is saved on the
		/// way in; the saved-category path is taken only on the way back.
		/// </summary>
		private void InitLevelItems(string[] objects, bool isBlueprint)
		{
			DestroyCardList();
			// Same key as the category level but ending in ".item", so each level restores its own
			// scroll position.
			mDialogKeyRef = StringUtil.EmptyStringBuilder.Append(ITEMSELECTOR_KEY).Append(".").Append(mEquipTypeString).Append("_").Append(mSlotTypeString).Append(".").Append(ITEM_KEY).ToString();

			mCurrentLevel = Level.Item;

			if(isBlueprint)
			{
				InitialiseCardsFromStrings(objects,  mBlueprintsPrefab, "BLU");
			}
			else
			{
				InitialiseCardsFromStrings(objects, mResearchPrefab, "RES");
			}
		}
		#endregion

		#region Private

		protected override void RegisterNewCardEvents(ScrollingCardController c)
		{
			base.RegisterNewCardEvents(c);
		}

		/// <summary>
		/// Mirrors the event subscriptions made in SetupCardData for each card type.
		/// </summary>
		protected override void DeregisterNewCardEvents(ScrollingCardController c)
		{
			base.DeregisterNewCardEvents(c);

			if(c is HandheldItemSelectCard)
			{
				HandheldItemSelectCard card = c as HandheldItemSelectCard;
				card.OnQuickEquipEvent -= HandleOnQuickEquipEvent;
			}
			else if(c is HandheldResearchItemCard)
			{
				HandheldResearchItemCard resCard = c as HandheldResearchItemCard;
				resCard.OnEquipEvent -= HandleOnEquipEvent;
			}
			else if(c is HandheldBlueprintItemCardSelfManage)
			{
				HandheldBlueprintItemCardSelfManage blueCard = c as HandheldBlueprintItemCardSelfManage;
				blueCard.OnEquipEvent -= HandleOnEquipEvent;
			}
		}

		protected override void SetupCardData(ScrollingCardController c, string contextStr)
		{
			base.SetupCardData(c, contextStr);

			Context card = Context.Root.Get(contextStr);

			string techType;
			if(card.TryGetValue("techType", out techType) && techType != "BLU")
			{
			}

			// Item-select cards report quick-equip; research and blueprint cards report a plain
			// equip.
			if(c is HandheldItemSelectCard)
			{
				HandheldItemSelectCard selectCard = c as HandheldItemSelectCard;
				selectCard.OnQuickEquipEvent += HandleOnQuickEquipEvent;
			}
			else if(c is HandheldResearchItemCard)
			{
				HandheldResearchItemCard resCard = c as HandheldResearchItemCard;
				resCard.OnEquipEvent += HandleOnEquipEvent;
			}
			else if(c is HandheldBlueprintItemCardSelfManage)
			{
				HandheldBlueprintItemCardSelfManage blueCard = c as HandheldBlueprintItemCardSelfManage;
				blueCard.OnEquipEvent += HandleOnEquipEvent;
			}
		}

		/// <summary>
		/// Clears or creates both card lists, records the card type, and queues one loading card
		/// per instance, indexed by its position. mDialogKeyRef must already be set, because the
		/// settings paths are derived from it.
		/// </summary>
		private void InitialiseCardsFromStrings(string[] instances, GameObject prefab, string type)
		{
			if(mCardList == null)
			{
				mCardList = new List<ScrollingCardController>();
			}
			else
			{
				mCardList.Clear();
			}

			if(mLoadingCardList == null)
			{
				mLoadingCardList = new List<LoadingCardController>();
			}
			else
			{
				mLoadingCardList.Clear();
			}

			mItemType = type;

			for(int id = 0; id < instances.Length; id++)
			{
				AddLoadingCard(instances[id], id);
			}

			SetClientSettingsPaths(mDialogKeyRef);
			RequestNewScrollPosition();
		}

		/// <summary>
		/// At item level a loading card that has faded in is replaced by a real card at the same
		/// position and loading index; any other card is passed to DestroyLoadingCard.
		/// </summary>
		protected override void HandleOnCardFadedIn(ScrollingCardController obj)
		{
			if(mCurrentLevel == Level.Category)
			{
				base.HandleOnCardFadedIn(obj);
			}
			else
			{
				if(obj.IsLoading == true)
				{
					ScrollingCardController tempToDestroy;
					if(mItemType == "BLU")
					{
						tempToDestroy = AddCard(obj.InstanceString, mBlueprintsPrefab, "BLU");

					}
					else
					{
						tempToDestroy = AddCard(obj.InstanceString, mResearchPrefab, "RES");
					}
					tempToDestroy.transform.localPosition = obj.gameObject.transform.localPosition;
					tempToDestroy.LoadingCardIndex = obj.LoadingCardIndex;
					tempToDestroy.FadeIn(0.0f);
				}
				else
				{
					DestroyLoadingCard(obj);
				}
			}
		}

		protected override void ReplaceLoadingCard(LoadingCardController loadingCard)
		{
			if(mCurrentLevel == Level.Category)
			{
				 base.ReplaceLoadingCard(loadingCard);
			}
			else
			{
				// Unhooked first so this loading card cannot be handled twice.
				loadingCard.OnLoadReady -= OnLoadingCardReady;
				ScrollingCardController c = null;
				if(mItemType == "BLU")
				{
					c = AddCard(loadingCard.InstanceString, mBlueprintsPrefab, "BLU");
				}
				else
				{
					c = AddCard(loadingCard.InstanceString, mResearchPrefab, "RES");
				}
				c.transform.localPosition = loadingCard.gameObject.transform.localPosition;
				c.LoadingCardIndex = loadingCard.LoadingCardIndex;
				c.FadeIn(0.0f);
			}
		}

		/// <summary>
		/// Returns null when no prefab is given. Otherwise it adds the card under the table,
		/// registers its events and initialises it by type, then wires it to the scroll view and
		/// depth.
		/// </summary>
		protected ScrollingCardController AddCard(string contextStr, GameObject customPrefab = null,  string type = "")
		{
			if (customPrefab == null)
			{
				return null;
			}

			ScrollingCardController c = NGUITools.AddChild(mCardTable.gameObject, customPrefab).GetComponent<ScrollingCardController>();
			DebugUtils.Assert(c != null, "No scrolling card component on card");
			mCardList.Add(c);

			RegisterNewCardEvents(c);

			c.SetParentController(this);

			// Research cards open in level-select mode and get the lab that researches this item.
			// The parent dialog is passed on only when it is a ManageModuleV2Controller.
			if(type == "RES")
			{
				HandheldResearchItemCard cc = c as HandheldResearchItemCard;

				DebugUtils.Assert(cc != null, "Card is a 'RES' type but not a HandheldResearchItemCard. Type: ", c.GetType().FullName);
				if(cc != null)
				{
					cc.SetCardMode(HandheldResearchItem.CardMode.LevelSelect);
					if(mParentDialog !=null)
					{
						ManageModuleV2Controller pDialog = mParentDialog as ManageModuleV2Controller;

						if(pDialog != null)
						{
							// The card is added to mCardList before Init, so the first card gets
							// index 1.
							cc.Init(mCardList.Count, contextStr, ResearchHelper.Inst.GetResearchLabForItem(contextStr), pDialog);
						}
						else
						{
							cc.Init(mCardList.Count, contextStr, ResearchHelper.Inst.GetResearchLabForItem(contextStr));
						}
					}
					else
					{
						cc.Init(mCardList.Count, contextStr, ResearchHelper.Inst.GetResearchLabForItem(contextStr));
					}
				}
			}
			else
			{
				// Any other type is expected to be "BLU" and gets the plain Init.
				DebugUtils.Assert(type == "BLU", "Card is an unexpected type, excepted 'BLU' received: ", type, ", ClassType: ", c.GetType().FullName);
				c.Init(mCardList.Count, contextStr);
			}

			SetupCardData(c, contextStr);

			// Lets a drag that starts on the card scroll the list.
			UIDragScrollView scrollView = c.gameObject.AddComponent<UIDragScrollView>();
			if (scrollView != null)
			{
				scrollView.scrollView = mScrollView;
			}


			AdjustCardDepth(c.gameObject);

			return c;
		}

		/// <summary>
		/// Rebuilds the categories from the cached list without filtering again. DestroyCardList
		/// runs while the level is still Item, so the open category is saved for SetScrollPos.
		/// </summary>
		private void ReloadCategoryList()
		{
			DestroyCardList();
			mDialogKeyRef = StringUtil.EmptyStringBuilder.Append(ITEMSELECTOR_KEY).Append(".").Append(mEquipTypeString).Append("_").Append(mSlotTypeString).Append(".").Append(CATEGORY_KEY).ToString();
			mCurrentLevel = Level.Category;
			InitialiseCardsFromStrings(equipmentCategoryList, null, -1); 


		}

		protected override void DestroyCardList()
		{
			base.DestroyCardList();

			// Saves the open category only when leaving the item level with both the path and the
			// category set.
			if(mCurrentLevel == Level.Item && !string.IsNullOrEmpty(mClientSettingsLastCategoryPath) && !string.IsNullOrEmpty(mCategory))
			{
				ClientSettingsManager.Inst.SetSetting(mClientSettingsLastCategoryPath, mCategory);
			}
		}

		/// <summary>
		/// Only the category level reacts to selection; item cards act through their equip events.
		/// </summary>
		protected override void HandleOnCardSelected(ScrollingCardController obj)
		{
			if(mCurrentLevel == Level.Category)
			{
				Context category = Context.Root.Get(obj.ContextPath);
				// mCategory falls back to an empty string, which later disables saving and
				// matching the category.
				if(!category.TryGetValue("type", out mCategory))
				{
					mCategory = string.Empty;
				}
				InitLevelItems(GetLevels(obj.ContextPath), BlueprintHelper.IsBlueprintOrCreatedByBlueprint(category));
			}

		}

		/// <summary>
		/// Returns null for any equip type other than Ship or Module.
		/// </summary>
		private string[] GetLevels(string contextPath)
		{
			if(mEquipType == HandheldSingleIBar.IBarType.Ship)
			{
				return SearchListForLevels(contextPath, RootView.Inst.ShipEquipmentTypeList());
			}
			else
			{
				if(mEquipType == HandheldSingleIBar.IBarType.Module)
				{
					return SearchListForLevels(contextPath, RootView.Inst.ModuleComponentTypeList());
				}
				return null;
			}

		}

		/// <summary>
		/// Builds the level paths for one category, e.g. "objects.weap_laser_mc1_c3_01" becomes
		/// "weap_laser_mc1_c3", and each table entry containing it yields
		/// "objects.RES_&lt;entry&gt;", or "BLU_" when the path is blueprint-related. Matching is
		/// by substring, so longer names containing the key also match.
		/// </summary>
		private string[] SearchListForLevels(string contextPath, string[] list)
		{
			string context = "RES";
			if (BlueprintHelper.IsBlueprintOrCreatedByBlueprint(contextPath))
			{
				context = "BLU";
			}

			List<string> retList = new List<string>();
			string cleanContext = StringUtil.EmptyStringBuilder.Append(contextPath).Replace("objects.", string.Empty).ToString();
			cleanContext = cleanContext.Substring(0, cleanContext.Length - 3);
			for(int id = 0; id < list.Length; id++)
			{
				if(list[id].Contains(cleanContext))
				{
					string data = StringUtil.EmptyStringBuilder.Append("objects.").Append(context).Append("_").Append(list[id]).ToString();
					Context target = Context.Root.Get(data);
					// Persistent completed items appear only if the player owns one.
					if(PersistentComponentController.IsPersistentComponent(target.Get("completedItem")))
					{
						if(!PersistentComponentController.PlayerHasComponent(target.Get("completedItem")))
							continue;
					}
					else 
					{
						bool displayCount = target.GetValueOrElse("completedItem.consumableContext.displayCount", 0) != 0;

						// Blueprint levels without displayCount need an existing blueprint; unlike
						// the category filter, the piece count is not checked.
						if (!displayCount && context == "BLU")
						{
							string blueprintId = StringUtil.EmptyStringBuilder.Append("BLU_").Append(list[id]).ToString();
							BlueprintController blu = RootView.Inst.BaseControl.GetBlueprint(blueprintId);
							if(blu == null)
							{
								continue;
							}
						}
					}
					retList.Add(data);
				}
			}

			return retList.ToArray();
		}

		/// <summary>
		/// Finds the open ship factory or manage module dialog by tag and reads the item type from
		/// the card. Research cards use "researchItem.type", paths containing "objects" use
		/// "completedItem.type", and all others use "type.completedItem.type". If the dialog or key
		/// is missing, nothing happens and this dialog stays open.
		/// </summary>
		private void HandleOnEquipEvent(ScrollingCardController obj)
		{
			bool isRes = obj is HandheldResearchItemCard;

			if(mEquipType == HandheldSingleIBar.IBarType.Ship)
			{
				DialogPackage dp = Singleton<UIManager>.Inst.GetDialogPackageWithTag("Ship Factory");
				if(dp != null && dp.Dialog != null)
				{
					HandheldShipFactoryDialog d = dp.Dialog as HandheldShipFactoryDialog;
					if(d != null)
					{
						Context c = Context.Root.Get(obj.ContextPath);
						
						//handle case where we are selecting from the item selector, not a research card
						string key = "type.completedItem.type";
						if(obj.ContextPath.Contains("objects"))
						{
							//objects.weap_laser_mc1_c3_01
							key = "completedItem.type";
						}

						if(isRes)
						{
							key = "researchItem.type";
						}

						string res;
						if(c.TryGetValue(key, out res))
						{
							// Slot is the type minus its three-character level suffix, e.g.
							// "weap_laser_mc1_c3_01" gives "weap_laser_mc1_c3".
							string resultSlot = res.Substring(0, res.Length - 3);

							d.Details.SpawnItemList(resultSlot);

							string resultContext = StringUtil.EmptyStringBuilder.Append("objects.").Append(res).ToString();

							if(mInsertItemOnSelect)
							{
								// Equips the exact level chosen only when the caller asked for
								// insertion; otherwise only the item list is shown.
								d.Details.EquipSpecificItem(resultContext);
							}

							Close();
						}
					}
				}
			}
			else if(mEquipType == HandheldSingleIBar.IBarType.Module)
			{
				// Same flow as the ship branch, aimed at the manage module dialog.
				DialogPackage dp = Singleton<UIManager>.Inst.GetDialogPackageWithTag("Manage Module");
				if(dp != null && dp.Dialog != null)
				{
					HandheldManageModuleDialog d = dp.Dialog as HandheldManageModuleDialog;
					if(d != null)
					{
						Context c = Context.Root.Get(obj.ContextPath);

						//handle case where we are selecting from the item selector, not a research card
						string key = "type.completedItem.type";
						if(obj.ContextPath.Contains("objects"))
						{
							//objects.weap_laser_mc1_c3_01
							key = "completedItem.type";
						}

						if(isRes)
						{
							key = "researchItem.type";
						}

						string res;
						if(c.TryGetValue(key, out res))
						{
							string resultSlot = res.Substring(0, res.Length - 3);
							d.Details.SpawnItemList(resultSlot);

							string resultContext = StringUtil.EmptyStringBuilder.Append("objects.").Append(res).ToString();

							if(mInsertItemOnSelect)
							{
								d.Details.EquipSpecificItem(resultContext);
							}

							Close();
						}
					}
				}
			}
		}

		/// <summary>
		/// Reads "type" from the card id rather than its context path and, when inserting, equips
		/// the highest-level item for the slot instead of a specific one.
		/// </summary>
		private void HandleOnQuickEquipEvent(ScrollingCardController obj)
		{
			if(mEquipType == HandheldSingleIBar.IBarType.Ship)
			{
				DialogPackage dp = Singleton<UIManager>.Inst.GetDialogPackageWithTag("Ship Factory");
				if(dp != null && dp.Dialog != null)
				{
					HandheldShipFactoryDialog d = dp.Dialog as HandheldShipFactoryDialog;
					if(d != null)
					{
						Context c = Context.Root.Get(obj.CardId);
						string res;
						if(c.TryGetValue("type", out res))
						{
							string resultSlot = res.Substring(0, res.Length - 3);
							d.Details.SpawnItemList(resultSlot);

							if(mInsertItemOnSelect)
							{
								d.Details.EquipHighestLevelItem(resultSlot);
							}

							Close();
						}
					}
				}
			}
			else if(mEquipType == HandheldSingleIBar.IBarType.Module)
			{
				DialogPackage dp = Singleton<UIManager>.Inst.GetDialogPackageWithTag("Manage Module");
				if(dp != null && dp.Dialog != null)
				{
					HandheldManageModuleDialog d = dp.Dialog as HandheldManageModuleDialog;
					if(d != null)
					{
						Context c = Context.Root.Get(obj.CardId);
						string res;
						if(c.TryGetValue("type", out res))
						{
							string resultSlot = res.Substring(0, res.Length - 3);
							d.Details.SpawnItemList(resultSlot);

							if(mInsertItemOnSelect)
							{
								d.Details.EquipHighestLevelItem(resultSlot);
							}

							Close();
						}
					}
				}
			}
		}

		/// <summary>
		/// Removing before adding keeps each lab subscribed once even if this runs again.
		/// </summary>
		private void GetResearchLabs()
		{
			mLabControllers = new List<ModuleController>();
			foreach(ModuleController c in Singleton<RootView>.Inst.BaseControl.FindAllObjectsOf<ModuleController>())
			{
				Context context = Context.Root.Get(c.FullContextStr);
				string cat = context.GetValueOrElse("type.category", string.Empty);
				if(!string.IsNullOrEmpty(cat) && cat == "research")
				{
					mLabControllers.Add(c);
					c.OnResearchComplete -= HandleOnResearchComplete;
					c.OnResearchComplete += HandleOnResearchComplete;
				}
			}
		}

		/// <summary>
		/// At item level completions are ignored; at category level the list reloads only when the
		/// completed id matches a listed category.
		/// </summary>
		private void HandleOnResearchComplete(string id)
		{
			if(mCurrentLevel == Level.Category && ItemInList(id))
			{
				ReloadCategoryList();
			}
		}

		/// <summary>
		/// Maps the slot code to the prefix used in the settings key; any other value, null
		/// included, gives "weap".
		/// </summary>
		private string DetermineEquipmentCategory(string itemSlot)
		{
			if(itemSlot == "AM")
			{
				return "arm";
			}

			if(itemSlot == "SP")
			{
				return "spe";
			}

			if(itemSlot == "HI")
			{
				return "shi";
			}

			return "weap";
		}

		/// <summary>
		/// True when itemType contains any listed category's type minus its last three characters.
		/// </summary>
		private bool ItemInList(string itemType)
		{
			foreach(string item in equipmentCategoryList)
			{
				Context context = Context.Root.Get(item);
				string type = context.GetValueOrElse("type", string.Empty);
				if(!string.IsNullOrEmpty(type) && itemType.Contains(type.Substring(0, type.Length - 3)))
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Checks the blueprint snapshot taken in Init, matching on "type.type".
		/// </summary>
		public bool BlueprintExists(string type)
		{
			foreach(BlueprintController bp in mBlueprintControllers)
			{
				if(bp.CurrentContext.GetValueOrElse("type.type", string.Empty) == type)
				{
					return true;
				}
			}
			return false;
		}
		/// <summary>
		/// A pending snap sets the bar to snapPosition/(listWidth-panelWidth), e.g. 300/(1200-800)
		/// gives 0.75, and then clears the snap flag. Without a snap, a saved value is restored.
		/// </summary>
		protected override void SetScrollPos()
		{
			if(mScrollView == null)
			{
				return;
			}

			UIPanel panel = mScrollView.GetComponent<UIPanel>();
			float panelWidth = panel.GetViewSize().x;

			float listWidth = GetTotalListWidth();
		
			//find scroll position...
			if (mSnapToCategory)
			{
				if (mSnapPosition > 0)
				{
					{
						float scrollValue = mSnapPosition / (listWidth-panelWidth);
						Mathf.Clamp( scrollValue, 0, 1);
						mScrollView.horizontalScrollBar.value = scrollValue;
					}
				}
				else
				{
						mScrollView.horizontalScrollBar.value = 0;
				}

				mSnapToCategory = false;
			}
			else
			{
				float val;
				if (ClientSettingsManager.Inst.TryGetSetting(mClientSettingsScrollPositionPath, out val))
				{
					string lastClickedCategory;
					// The saved position applies at category level, or at item level only when the
					// last saved category equals the open one.
					if (mCurrentLevel == Level.Category || ((string.IsNullOrEmpty(mClientSettingsLastCategoryPath) == false && !string.IsNullOrEmpty(mCategory)) && ClientSettingsManager.Inst.TryGetSetting(mClientSettingsLastCategoryPath, out lastClickedCategory) == true && lastClickedCategory == mCategory))
					{
						// Lists narrower than the panel cannot scroll, so the bar resets to 0.
						if (listWidth > panelWidth)
						{
								mScrollView.horizontalScrollBar.value = val;
						}
						else
						{
								mScrollView.horizontalScrollBar.value = 0;
						}
					}
					else
					{
						mScrollView.horizontalScrollBar.value = 0;
					}
				}
			}
		}


		/// <summary>
		/// At item level, back returns to the category list instead of closing the dialog.
		/// </summary>
		public override void BackButtonClose()
		{
			if(mCurrentLevel == Level.Item)
			{
				ReloadCategoryList();
			}
			else
			{
				base.BackButtonClose();
			}
		}
		#endregion
	}
}
