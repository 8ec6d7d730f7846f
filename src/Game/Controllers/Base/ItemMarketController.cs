/*
 * Keeps a UI context tree in step with store data that arrives as tokenised server events, and
 * sends purchase requests back through Comms. DispatchEvent routes each event code to a response
 * handler, which writes costs, contents, redirects and timers into CurrentContext.
 * OnBasePropertySet adds derived redirect entries whenever a category or item property changes.
 * Quantity purchases are tracked per "category.item" key by ItemPurchaseProgress objects, whose
 * state drives the item's pendingPurchase flag and a timeout. Offers and inventories each own
 * scheduled ProgressProcess timers, so Dispose must run to unregister them.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Analytics;
using Lib.Engine.Event;
using Lib.Engine.GameData;

namespace Game.Controllers.Base
{
	public sealed class ItemMarketController : BaseObjectController
	{
		/// <summary>
		/// Filter used by ParseItemDataArray: it receives one entry already split on ':' and
		/// returns false to leave that entry out of the list.
		/// </summary>
		private delegate bool CanAddItemData(string[] data);

		/// <summary>
		/// Fires when items have been loaded for a category. 
		/// 
		/// Game data type: /items/....
		/// </summary>
		/// <param name="category"></param>
		/// <param name="numItems"></param>
		public delegate void CategoryItemsLoadedDelegate(string category, int numItems);

		/// <summary>
		/// Fires when the purchase is completed from the server. 
		/// 
		/// Game data type: /items/....
		/// </summary>
		/// <param name="success"></param>
		public delegate void ItemPurchasedDelegate(bool success, string packId, string categoryId);

		/// <summary>
		/// Written to the item context as its integer value (None 0, PendingPurchase 1,
		/// PostPurchase 2), so the order of members is part of what the UI reads.
		/// </summary>
		private enum PurchaseState
		{
			None,
			PendingPurchase,
			PostPurchase,
		}

		public const string ANALYTICS_DIRECT_PURCHASE = "item_market_direct";

		/// <summary>
		/// Short codes compared against tokens[2] of an incoming event in DispatchEvent.
		/// </summary>
		private const string EVENT_ITEM_DEPENDS = "idp";
		private const string EVENT_ITEM_RESOURCE_COST = "irc";
		private const string EVENT_ITEM_CONSUMABLE_COST = "icc";
		private const string EVENT_ITEM_ALL_COST = "iac";
		private const string EVENT_ITEM_CONTENTS = "ict";
		private const string EVENT_END_ITEM_LIST = "eil";
		private const string EVENT_INVENTORY_TIMES = "invt";
		private const string EVENT_SORTED_CATEGORIES = "catl";
		private const string EVENT_PURCHASE_SUCCESS = "pps";
		private const string EVENT_PURCHASE_FAIL = "ppf";
		private const string EVENT_DIRECT_PURCHASE_FAIL = "dpf";
		private const string EVENT_DIRECT_PURCHASE_FAIL_FATAL = "dpff";
		private const string EVENT_DIRECT_PURCHASE_SUCCESS = "dps";
		private const string EVENT_OFFER_INFO = "oi";
		private const string EVENT_OFFER_TIMES = "ot";
		private const string EVENT_DELETE_OFFER_INFO = "doi";
		private const string EVENT_END_OF_OFFER_INFO = "eoo";
		public const string EVENT_STORE_PAGES_RECEIVED = "smp";

		/// <summary>
		/// Key names under CurrentContext that handlers write to and the UI reads from.
		/// </summary>
		public const string CONTEXT_COINS_COST = "coins";
		public const string CONTEXT_RESOURCE_COST = "resCost";
		public const string CONTEXT_CONSUMABLE_COST = "consCost";
		public const string CONTEXT_ALL_COST = "allCost";
		public const string CONTEXT_ITEM_CONTENTS = "contents";
		public const string CONTEXT_CATEGORIES = "cat";
		public const string CONTEXT_INVENTORIES = "inv";
		public const string CONTEXT_INVENTORY_TIMER_START = "start";
		public const string CONTEXT_INVENTORY_TIMER_END = "end";
		public const string CONTEXT_INVENTORY_ACTIVE = "active";
		public const string CONTEXT_PENDING_PURCHASE = "pendingPurchase";
		public const string CONTEXT_OFFER_INFO = "offerInfo";

		public const string STATIC_INVENTORY = "static";

		private static Logger log = Log.GetLoggerForClass(typeof(BaseObjectController));

		/// <summary>
		/// Matches property names with exactly one segment between "cat." and ".key", such as
		/// "cat.weapons.key", but not "cat.a.b.key".
		/// </summary>
		private Regex mCategoryStartRegex = new Regex(@"^cat\.[^\.]+\.key$");

		/// <summary>
		/// Inventory timers keyed by inventory id; an entry is replaced, with the old timer
		/// disposed, each time new times arrive for that id.
		/// </summary>
		private Dictionary<string, InventoryTimer> mInventories = new Dictionary<string, InventoryTimer>();
		/// <summary>
		/// Live purchase trackers keyed by PurchaseProgressId, "category.item"; an entry is removed
		/// when its state returns to None.
		/// </summary>
		private Dictionary<string, ItemPurchaseProgress> mItemPurchaseProgress = new Dictionary<string, ItemPurchaseProgress>();
		private Dictionary<string, OfferAdditionalData> mOfferAdditionalData = new Dictionary<string, OfferAdditionalData>();

		/// <summary>
		/// Null until the first "catl" event arrives.
		/// </summary>
		private string[] mSortedCategoryKeys;
		/// <summary>
		/// Category and item count from the most recent end-of-listing event;
		/// RequestPurchaseByItemKey only accepts purchases against this category.
		/// </summary>
		private string mLastCategoryListing = string.Empty;
		private int mLastCategoryCount;

		public event CategoryItemsLoadedDelegate OnCategoryItemsLoaded;
		public event ItemPurchasedDelegate OnPurchaseCompleted;
		public event Action OnMarketCategoryEnabled;

		public string[] SortedCategoryKeys { get { return mSortedCategoryKeys; } }

		/// <summary>
		/// Prepars the item market controller
		/// </summary>
		/// <param name="controller"></param>
		/// <param name="context"></param>
		/// <param name="isPlacement"></param>
		public override void Init(BaseController controller, string context, bool isPlacement)
		{
			// Base initialisation runs first so CurrentContext is available for the placeholder
			// inventory entries below.
			base.Init(controller, context, isPlacement);

			// Create some blank context so UI won't 'splode
			Context contextInv = CurrentContext.Get(CONTEXT_INVENTORIES);
			// The "static" inventory is marked active and given default start/end timer data, so
			// bindings to it resolve before any inventory-times event arrives.
			Context contextStatic = contextInv.Get(STATIC_INVENTORY);
			contextStatic[CONTEXT_INVENTORY_ACTIVE] = 1;

			// Create default data
			ProgressProcess.WriteDefaultData(contextStatic.Get(CONTEXT_INVENTORY_TIMER_START));
			ProgressProcess.WriteDefaultData(contextStatic.Get(CONTEXT_INVENTORY_TIMER_END));
		}

		/// <summary>
		/// Removes a active components and cleans up
		/// </summary>
		public override void Dispose()
		{
			// Tear-down order: base first, then purchase trackers, then inventory timers, then
			// offer data; each owns scheduled processes that must be unregistered.
			base.Dispose();

			CleanAllPurchaseProgressStates();

			if (mInventories != null)
			{
				foreach (InventoryTimer timer in mInventories.Values)
				{
					// Timers already disposed are skipped so none is disposed twice.
					if (timer.IsDisposed == false)
					{
						timer.Dispose();
					}
				}
				mInventories = null;
			}

			if (mOfferAdditionalData != null)
			{
				// The field is set to null before the loop, so the dictionary being enumerated can
				// no longer be reached through the field while its entries are disposed.
				var oad = mOfferAdditionalData;
				mOfferAdditionalData = null;

				foreach (OfferAdditionalData data in oad.Values)
				{
					data.Dispose();
				}
			}
		}

		/// <summary>
		/// tokens[2] holds the event code and tokens[3] onward its arguments; lists arrive as
		/// ';'-separated strings with empty entries dropped. Every recognised code returns true,
		/// and unknown codes fall through to the base controller.
		/// </summary>
		public override bool DispatchEvent(string[] tokens)
		{
			switch (tokens[2])
			{
				case EVENT_SORTED_CATEGORIES:	// Sorted category keys
					mSortedCategoryKeys = tokens[3].Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
					return true;
				case EVENT_ITEM_DEPENDS:
					ResponseOnItemDepends(tokens[3], tokens[4].Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries));
					return true;
				case EVENT_ITEM_RESOURCE_COST:		// Resource cost data
					// These two codes are acknowledged with true but change no state.
					return true; // Deprecated
				case EVENT_ITEM_CONSUMABLE_COST:	// Consumable cost data
					return true; // Deprecated
				case EVENT_ITEM_ALL_COST:
					ResponseOnAllCost(tokens[3], tokens[4].Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries));
					return true;
				case EVENT_ITEM_CONTENTS:			// Single item content
					ResponseOnItemContents(tokens[3], tokens[4].Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries));
					return true;
				case EVENT_END_ITEM_LIST:			// End of item listing from category callback
					// int.Parse throws on a malformed count, so the payload must be a plain
					// integer.
					ResponseOnEndItemList(tokens[3], int.Parse(tokens[4]));
					return true;
				case EVENT_INVENTORY_TIMES:			// Data about timing of inventory
					// Times are parsed with the invariant culture so a '.' decimal point is read
					// the same whatever the device locale is.
					ResponseOnInventoryTimes(tokens[3], float.Parse(tokens[4], System.Globalization.CultureInfo.InvariantCulture), float.Parse(tokens[5], System.Globalization.CultureInfo.InvariantCulture));
					return true;
				case EVENT_PURCHASE_SUCCESS:
					ResponseOnPurchaseCompleted(true, tokens[3], tokens[4], tokens[5]);
					return true;
				case EVENT_PURCHASE_FAIL:
					ResponseOnPurchaseCompleted(false, tokens[3], tokens[4], tokens[5]);
					return true;
				case EVENT_OFFER_INFO:
					ResponseOnOfferInfo(tokens[3], tokens[4], tokens[5]);
					return true;
				case EVENT_OFFER_TIMES:
					ResponseOnOfferTimes(tokens[3], float.Parse(tokens[4], System.Globalization.CultureInfo.InvariantCulture));
					return true;
				case EVENT_DELETE_OFFER_INFO:
					DeleteOfferData(tokens[3]);
					return true;
				case EVENT_END_OF_OFFER_INFO:
					ResponseOnEndOfOfferInfo(tokens[3]);
					return true;
				case EVENT_DIRECT_PURCHASE_FAIL_FATAL:
					ResponseOnDirectPurchaseFailFatal(tokens[3], tokens[4]);
					return true;
				case EVENT_DIRECT_PURCHASE_FAIL:
					ResponseOnDirectPurchaseFail(tokens[3], tokens[4], tokens[5]);
					return true;
				case EVENT_DIRECT_PURCHASE_SUCCESS:
					ResponseOnDirectPurchaseSuccess(tokens[3]);
					return true;
				case EVENT_STORE_PAGES_RECEIVED:
					ResponseOnStoreMenuPagesReceived(tokens);
					return true;
				default:
					return base.DispatchEvent(tokens);
			}
		}

		public override void OnBasePropertySet(string name, object value)
		{
			// Branches are tested in order and only the first match runs; base.OnBasePropertySet
			// is still called for every name at the end.
			if (mCategoryStartRegex.IsMatch(name))
			{
				// Category key changed
				// Need to redirect the item context
				string categoryPath = name.Substring(0, name.Length - 3) + "itms";
				// The factory names the list after the new key value and supplies the list when
				// the path has to be created.
				CurrentContext.Get(categoryPath, () => { return new ContextList("CategoryItems." + (string)value); });
			}
			else if (name.EndsWith(".saleBanner"))
			{
				// Strips the last segment: "cat.a.itms.2.saleBanner" gives the item path
				// "cat.a.itms.2".
				string itemPath = name.Substring(0, name.LastIndexOf('.'));
				Context itemContext = CurrentContext.Get(itemPath);
				ContextUtils.CreateSaleTagContext(itemContext, (string)value, itemContext.GetValueOrElse("saleBannerParam", string.Empty));
			}
			else if (name.EndsWith(".itemTheme"))
			{
				string themePath = "dialog.marketItemTheme." + (string)value;
				// An unknown theme name falls back to the single-item theme, so the item always
				// gets a theme redirect that resolves.
				if (Context.Root.Exists(themePath) == null)
				{
					themePath = "dialog.marketItemTheme.MARKET_ITEM_THEME_SINGLE";
				}

				string itemPath = name.Substring(0, name.LastIndexOf('.')) + ".theme";
				CurrentContext[itemPath] = ">!/" + themePath;
			}
			else if (name.EndsWith(".inv"))
			{
				// Builds a redirect to this controller's own inventory entry: name "cat.a.inv"
				// with value "static" writes "cat.a.invData" = ">/<full context>.inv.static".
				CurrentContext[name + "Data"] = StringUtil.EmptyStringBuilder.Append(">/").Append(FullContextStr).Append(".inv.").Append(value).ToString();
			}
			else if (name.EndsWith(".consTheme"))
			{
				string consRedirectPath = "dialog.consumableCostTheme.";
				string consRedirectValue = consRedirectPath + value.ToString();
				// The same lookup-then-default pattern as the item theme: a missing consumable
				// theme uses CONSUMABLE_COST_THEME_DEFAULT.
				if (Context.Root.Exists(consRedirectValue) == null)
				{
					consRedirectValue = consRedirectPath + "CONSUMABLE_COST_THEME_DEFAULT";
				}
				CurrentContext[name + "Data"] = ">!/" + consRedirectValue;
			}
			else if (name.EndsWith(".itemTitle"))
			{
				string titleRedirectPath = "dialog.itemTitle.";
				string titleRedirectValue = titleRedirectPath + value.ToString();
				// A missing title entry falls back to ITEM_TITLE_DEFAULT.
				if (Context.Root.Exists(titleRedirectValue) == null)
				{
					titleRedirectValue = titleRedirectPath + "ITEM_TITLE_DEFAULT";
				}
				CurrentContext[name + "Data"] = ">!/" + titleRedirectValue;
			}
			else if (name.EndsWith(".itemDescription"))
			{
				string descRedirectPath = "dialog.itemPackDescription.";
				string descRedirectValue = descRedirectPath + value.ToString();
				// A missing description entry falls back to ITEM_DESCR_DEFAULT.
				if (Context.Root.Exists(descRedirectValue) == null)
				{
					descRedirectValue = descRedirectPath + "ITEM_DESCR_DEFAULT";
				}
				CurrentContext[name + "Data"] = ">!/" + descRedirectValue;
			}
			else if (name.StartsWith("cat.") && name.EndsWith(".enabled") && (int)value == 1 && OnMarketCategoryEnabled != null)
			{
				OnMarketCategoryEnabled.Invoke();
			}

			base.OnBasePropertySet(name, value);
		}

		#region Response Handlers
		private void ResponseOnDirectPurchaseFailFatal(string itemId, string reason)
		{
			// The reason is written only to the local error log; the remote report carries just
			// the item id.
			log.Error("Failed direct purchase of '", itemId, "'. Reason: ", reason);
			log.Remote("ERROR.ItemMarketController.ResponseOnDirectPurchaseFailFatal", "Failed direct purchase of '", itemId, "'.");

			Lib.Core.Utils.Singleton<AnalyticsService>.Inst.LogFunnel(
				ANALYTICS_DIRECT_PURCHASE,
				"cancel",
				"failed_start_purchase",
				itemId,
				new Dictionary<string, object> { { "reasonId", reason } }
				);
		}

		private void ResponseOnDirectPurchaseFail(string itemId, string reason, string category)
		{
			log.Info("Failed direct purchase of '", itemId, "' in category '", category, "'. Reason: ", reason);

			// A direct purchase refused with a reason is logged as a funnel step, not a cancel,
			// and is then forwarded to the parent controller along with the category.
			Lib.Core.Utils.Singleton<AnalyticsService>.Inst.LogFunnel(
				ANALYTICS_DIRECT_PURCHASE,
				"step",
				"not_enough_to_purchase",
				itemId,
				new Dictionary<string, object> { { "reasonId", reason } }
				);

			Controller.TriggerItemMarketDirectPurchaseFail(itemId, category, reason, this);
		}

		private void ResponseOnDirectPurchaseSuccess(string itemId)
		{
			log.Info("Successfully completed direct purchase of ", itemId);

			// The funnel step argument here is the "end" string held by
			// CONTEXT_INVENTORY_TIMER_END.
			Lib.Core.Utils.Singleton<AnalyticsService>.Inst.LogFunnel(
				ANALYTICS_DIRECT_PURCHASE,
				CONTEXT_INVENTORY_TIMER_END,
				"completed_direct_purchase",
				itemId
				);
		}

		private void ResponseOnItemDepends(string path, string[] depsData)
		{
			// Dependencies are stored as one ';'-joined string under "<path>.depends", after empty
			// entries have been dropped in DispatchEvent.
			CurrentContext[StringUtil.EmptyStringBuilder.Append(path).Append(".depends").ToString()] = string.Join(";", depsData);
		}

		private void ResponseOnStoreMenuPagesReceived(string[] tokens)
		{
			// The page list is read only when the payload token is present; otherwise the existing
			// page context is left unchanged.
			if (tokens.Length >= 4)
			{
				SetStaticStoreMenuPageContext(tokens[3].Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries));
			}
		}

		private void SetStaticStoreMenuPageContext(string[] storePageData)
		{
			// Writes to a fixed root path outside this controller's context; the list is emptied
			// and rebuilt each time.
			ContextList storePageList = Context.Root.Get("/dialog.StoreMenu.storePages", () => { return new ContextList(storePageData.Length, "storePages"); });
			storePageList.ClearData("CLEARALL");
			for (int i = 0; i < storePageData.Length; i++)
			{
				// Each entry must be "type:sortOrder", for example "shop:2;bundles:1" gives two
				// pages; sortOrder is stored as the raw string.
				string[] subdata = storePageData[i].Split(':');
				Context pageData = storePageList.Get("NEW");
				pageData["type"] = subdata[0];
				pageData["sortOrder"] = subdata[1];
			}
		}

		/// <summary>
		/// Rebuilds the list at contextKey from entries of the form "Type:quantity". Each kept
		/// entry gets a type redirect to "/objects.Type" and an int quantity. Indices come from a
		/// separate counter, so entries rejected by canProcess leave no gaps: ["Coins:50","Wood:3"]
		/// with the coins filter gives a single entry "0" for Wood with quantity 3.
		/// </summary>
		private ContextList ParseItemDataArray(Context itemContext, string contextKey, string[] costData, CanAddItemData canProcess = null)
		{
			// Clearing first removes entries left over from a longer earlier list.
			itemContext.ClearData(contextKey);
			ContextList contextList = itemContext.Get(contextKey, () => { return new ContextList(costData.Length, contextKey); });

			int actualDataCount = 0;
			for (int i = 0; i < costData.Length; i++)
			{
				string[] resArray = costData[i].Split(':');
				if (canProcess == null || canProcess(resArray) == true)
				{
					Context costItemContext = contextList.Get(actualDataCount.ToString());
					costItemContext["type"] = ">!/objects." + resArray[0];
					costItemContext["quantity"] = int.Parse(resArray[1]);
					actualDataCount++;
				}
			}

			return contextList;
		}

		private void ResponseOnItemResourceCost(string path, string[] resData)
		{
			Context itemContext = CurrentContext.Get(path);
			// Coins are reset to 0 first so a cost without coins does not keep an earlier coin
			// value.
			itemContext[CONTEXT_COINS_COST] = 0;
			ParseItemDataArray(itemContext, CONTEXT_RESOURCE_COST, resData, (string[] data) =>
			{
				// The coin amount is lifted into its own field and kept out of the list by
				// returning false.
				if (data[0] == "Coins")
				{
					itemContext[CONTEXT_COINS_COST] = int.Parse(data[1]);
					return false;
				}
				return true;
			});
		}

		private void ResponseOnConsumableCost(string path, string[] consData)
		{
			Context itemContext = CurrentContext.Get(path);
			ParseItemDataArray(itemContext, CONTEXT_CONSUMABLE_COST, consData);
		}

		private void ResponseOnAllCost(string path, string[] allCostData)
		{
			Context itemContext = CurrentContext.Get(path);
			ParseItemDataArray(itemContext, CONTEXT_ALL_COST, allCostData);
		}

		private void ResponseOnItemContents(string path, string[] contents)
		{
			Context itemContext = CurrentContext.Get(path);
			ContextList contList = ParseItemDataArray(itemContext, CONTEXT_ITEM_CONTENTS, contents);
			// Post-processes the freshly built contents list, reading each entry's type through
			// the redirect that ParseItemDataArray just wrote.
			contList.ForEachListValue((int contentIndex, object obj) =>
			{
				Context c = obj as Context;
				if (c != null)
				{
					Context itemType = c.Get("type");
					string itemTypeName = itemType.GetValueOrElse("type", string.Empty);
					string itemTag = itemType.GetValueOrElse("tag", string.Empty);
					// Image redirect defaults to the object type; only completed blueprints change
					// it below.
					c["imageTypeRedir"] = c.GetRawValue("type");
					if (itemTag == "Blueprint")
					{	
						int itemQuantity = c.GetValueOrElse("quantity", 0);
						int itemPieceRequirement = itemType.GetValueOrElse("pieces", 0);
						// Enough blueprint pieces are shown as one finished item. A type without a
						// "pieces" value reads as 0, so it counts as complete for any non-negative
						// quantity.
						if (itemQuantity >= itemPieceRequirement)
						{
							// Redirect to completed blueprint
							c["quantity"] = 1;
							c["invCategoryData"] = ">!/categories.BlueprintFull";
							c["imageTypeRedir"] = c.GetRawValue("type").ToString() + ".completedItem";
						}
					}

					// Only entries that the blueprint branch did not set get the type's own
					// inventory category redirect.
					if (c.Exists("invCategoryData") == null)
					{
						c["invCategoryData"] =  StringUtil.EmptyStringBuilder.Append(">!/objects.").Append(itemTypeName).Append(".invCategoryData").ToString();
					}
				}
			});
		}

		/// <summary>
		/// Clears the pendingPurchase flag on every item in "cat.&lt;category&gt;.itms"; numItems
		/// is only used in the log.
		/// </summary>
		private void FinaliseItems(string category, int numItems)
		{
			string path = StringUtil.EmptyStringBuilder.Append(CONTEXT_CATEGORIES).Append('.').Append(category).Append(".itms").ToString();

			log.Info("Finalising ", numItems, " in category ", category, ", List Path: ", path);

			ContextList items = CurrentContext.Exists(path) as ContextList;
			if (items != null)
			{
				items.ForEachListValue((int index, object obj) =>
				{
					Context itemContext = obj as Context;
					if (itemContext != null)
					{
						itemContext[CONTEXT_PENDING_PURCHASE] = 0;
					}
				});
			}
			else
			{
				log.Remote("ERROR.ItemMarketController.FinaliseItems", "Unable to find valid items context list at path: ", path);
			}
		}

		private void ResponseOnEndItemList(string category, int numItems)
		{
			// These are stored before listeners are notified, so RequestPurchaseByItemKey called
			// from an OnCategoryItemsLoaded handler already sees the new listing.
			mLastCategoryListing = category;
			mLastCategoryCount = numItems;

			FinaliseItems(category, numItems);

			log.Info("Finished loading data for ", numItems, " in ", category);

			if (OnCategoryItemsLoaded != null)
			{
				OnCategoryItemsLoaded(category, numItems);
			}
		}

		private void ResponseOnInventoryTimes(string inventoryId, float startTimeRem, float endTimeRem)
		{
			// Get creates the inventory context when missing, so times may arrive for an id not
			// seen before.
			Context invContext = CurrentContext.Get(CONTEXT_INVENTORIES).Get(inventoryId);

			InventoryTimer existingTimer = null;
			if (mInventories.TryGetValue(inventoryId, out existingTimer) == true && existingTimer != null)
			{
				// The old timer is disposed first so its scheduled processes stop writing into the
				// same context the new timer will use.
				existingTimer.Dispose();
			}

			mInventories[inventoryId] = new InventoryTimer(invContext, startTimeRem, endTimeRem);
		}

		private void ResponseOnPurchaseCompleted(bool success, string packId, string categoryId, string quantity)
		{
			log.Info("Purchase completed. Success: ", success, ", PackId: ", packId, ", CategoryId: ", categoryId, ", Quantity: ", quantity);

			// A result may arrive after the tracker was removed (for example after its timeout),
			// so one is created again here. If the item context no longer exists, the method
			// returns without raising OnPurchaseCompleted.
			ItemPurchaseProgress purchaseProgress = GetOrCreateItemPurchaseProgress(categoryId, packId);
			if (purchaseProgress == null)
			{
				return;
			}

			// Success moves to PostPurchase, which starts the short restock timer; failure moves
			// to None, which removes and disposes the tracker.
			purchaseProgress.State = success ? PurchaseState.PostPurchase : PurchaseState.None;

			if (OnPurchaseCompleted != null)
			{
				OnPurchaseCompleted(success, packId, categoryId);
			}
		}

		/// <summary>
		/// With create false, unknown ids return null. A new entry lives at "&lt;full
		/// context&gt;.offerInfo.&lt;id&gt;" and deletes itself through OnOfferTimedOut when its
		/// end timer completes.
		/// </summary>
		private OfferAdditionalData GetOrCreateOfferData(string id, bool create = true)
		{
			OfferAdditionalData data;
			if (mOfferAdditionalData.TryGetValue(id, out data) == true)
			{
				return data;
			}
			if (create == false)
			{
				return null;
			}

			string id_fcp = StringUtil.EmptyStringBuilder.Append(FullContextStr).Append('.').Append(ItemMarketController.CONTEXT_OFFER_INFO).Append('.').Append(id).ToString();

			OfferAdditionalData created =
					new OfferAdditionalData(id, id_fcp, Lib.Engine.GameData.Context.Root.Get(id_fcp), Call<OfferAdditionalData>.Make(OnOfferTimedOut));

			mOfferAdditionalData.Add(id, created);
			return created;
		}

		/// <summary>
		/// The deleted notification is sent even when the id was not being tracked.
		/// </summary>
		private void DeleteOfferData(string id)
		{
			OfferAdditionalData data;
			if (mOfferAdditionalData.TryGetValue(id, out data) == true)
			{
				mOfferAdditionalData.Remove(id);
				CurrentContext.Get(ItemMarketController.CONTEXT_OFFER_INFO).ClearData(id);
				data.Dispose();
			}
			Controller.TriggerOnItemMarketOfferDeleted(id);
		}
		/// <summary>
		/// Timer-completion callback: an offer whose end time passes is removed exactly as if a
		/// delete event had arrived.
		/// </summary>
		private void OnOfferTimedOut(OfferAdditionalData data)
		{
			DeleteOfferData(data.Id);
		}

		private void ResponseOnOfferInfo(string id, string marketLink, string theme)
		{
			// Info and times events may arrive in either order; whichever comes first creates the
			// entry.
			OfferAdditionalData data = GetOrCreateOfferData(id);
			data.SetMarketLink(marketLink);
			data.SetTheme(theme);
		}
		private void ResponseOnOfferTimes(string id, float endTime)
		{
			OfferAdditionalData data = GetOrCreateOfferData(id);
			data.SetEndTime(endTime);
		}

		private void ResponseOnEndOfOfferInfo(string id)
		{
			// Only offers already created by an info or times event are announced as loaded.
			OfferAdditionalData data = GetOrCreateOfferData(id, false);
			if (data != null)
			{
				Controller.TriggerOnItemMarketOfferDataLoaded(id, data.FullContextPath, data.OfferContext);
			}
		}
		#endregion

		#region Item Purchasing
		public void RequestInventoryContents(string inventoryId)
		{
			// All purchase trackers are dropped before a new listing is requested, since item ids
			// are list positions that the new listing may reuse.
			CleanAllPurchaseProgressStates();

			Comms.List(this.Id, inventoryId);
		}

		public void RequestPurchaseByItemKey(string categoryId, string itemKey)
		{
			log.Info("Requesting purchase by item key. Category: ", categoryId, ", ItemKey: ", itemKey, ", Last Loaded Category: ", mLastCategoryListing, ", Category Content Length: ", mLastCategoryCount);

			// Item keys are looked up only in the most recently loaded listing; any other category
			// is rejected.
			if (categoryId != mLastCategoryListing)
			{
				log.Remote("ERROR.ItemMarketController.RequestPurchaseByItemKey", "Requested category does not match the last loaded category");
				return;
			}

			string categoryItemsPath = StringUtil.EmptyStringBuilder.Append(CONTEXT_CATEGORIES).Append('.').Append(categoryId).Append(".itms").ToString();
			Context categoryItems = CurrentContext.Exists(categoryItemsPath) as Context;
			if (categoryItems == null)
			{
				log.Remote("ERROR.ItemMarketController.RequestPurchaseByItemKey", "Category contents are null");
				return;
			}

			// Scans positions 0 to mLastCategoryCount-1 comparing "<index>.key"; the first match
			// is bought with its index string as item id and quantity 1.
			for (int contentIndex = 0; contentIndex < mLastCategoryCount; contentIndex++)
			{
				string contentIndexPath = contentIndex.ToString();
				string currentItemKey = categoryItems.GetValueOrElse(contentIndexPath + ".key", string.Empty);
				if (currentItemKey == itemKey)
				{
					log.Info("Requesting purchase from current listing. ItemKey: ", itemKey, ", Index: ", contentIndexPath);
					RequestPurchaseItem(categoryId, contentIndexPath, 1);
					return;
				}
			}

			log.Remote("ERROR.ItemMarketController.RequestPurchaseByItemKey", "Unable to find item in current listing");
		}

		public void RequestPurchaseItem(string categoryId, string itemId, int quantity)
		{
			string itemProgressId = PurchaseProgressId(categoryId, itemId);
			// A second request for the same category and item is ignored while a tracker still
			// exists, which includes the short post-purchase period.
			if (mItemPurchaseProgress.ContainsKey(itemProgressId) == true)
			{
				log.Error("Request to start a puchase when item is already being purchased");
				return; // Already being actively purchased right now
			}

			Context itemContext = GetItemContext(categoryId, itemId);
			if (itemContext == null)
			{
				log.Error("Requested to purchase an item which does not exist. Category: ", categoryId, ", Item: ", itemId);
				log.Remote("ERROR.ItemMarketController.RequestPurchaseItem", "Requested to purchase an item which does not exist.");
				return;
			}

			ItemPurchaseProgress purchaseProgress = GetOrCreateItemPurchaseProgress(categoryId, itemId);
			if (purchaseProgress == null)
			{
				return;
			}

			// Pending state is set before the request is sent; it starts the purchase timeout and
			// sets pendingPurchase to 1 in the item context.
			purchaseProgress.State = PurchaseState.PendingPurchase;

			Comms.PurchaseFromStoreQuantity(this.Id, itemId, quantity);
		}

		/// <summary>
		/// Purchases the item via the id given
		/// </summary>
		/// <param name="itemId"></param>
		public void RequestDirectPurchase(string itemId)
		{
			// Direct purchases create no tracker; their results come back through the "dps", "dpf"
			// and "dpff" events.
			log.Trace("Requesting direct purchase of item ", itemId);
			Comms.PurchaseFromStoreDirect(this.Id, itemId);
		}

		public int GetStoreSessionId()
		{
			int storeSessionId;
			if (CurrentContext != null && Comms != null)
			{
				// Returns the current id and then asks for it to be incremented, so the value read
				// here is the one before the increment. -1 means there is no context or comms, or
				// no stored id.
				storeSessionId = CurrentContext.GetValueOrElse<int>("storeSessionId", -1);
				Comms.RequestIncrementStoreSessionId();
			}
			else
			{
				storeSessionId = -1;
			}
			return storeSessionId;
		}

		private string PurchaseProgressId(string categoryId, string itemId)
		{
			// Key format "category.item", for example "weapons" and "3" give "weapons.3".
			return StringUtil.EmptyStringBuilder.Append(categoryId).Append('.').Append(itemId).ToString();
		}

		private ItemPurchaseProgress GetOrCreateItemPurchaseProgress(string categoryId, string itemId)
		{
			Context itemContext = GetItemContext(categoryId, itemId);
			if (itemContext == null)
			{
				log.Error("Requested to purchase an item which does not exist. Category: ", categoryId, ", Item: ", itemId);
				log.Remote("ERROR.ItemMarketController.GetOrCreateItemPurchaseProgress", "Requested to create purchase state for an item which does not exist.");
				return null;
			}
			
			string itemProgressId = PurchaseProgressId(categoryId, itemId);
			
			ItemPurchaseProgress purchaseProgress;
			// An existing tracker is reused only while still alive; a disposed one is replaced
			// under the same key.
			if (mItemPurchaseProgress.TryGetValue(itemProgressId, out purchaseProgress) == true && Disposable.IsAlive(purchaseProgress) == true)
			{
				return purchaseProgress;
			}

			ItemPurchaseProgress newPurchaseProgress = new ItemPurchaseProgress(this, itemContext, categoryId, itemId);
			mItemPurchaseProgress[itemProgressId] = newPurchaseProgress;
			
			return newPurchaseProgress;
		}
		
		private void DisposePurchaseProgress(string categoryId, string itemId)
		{
			string itemPurchaseId = PurchaseProgressId(categoryId, itemId);
			ItemPurchaseProgress purchaseProgress;
			// Called by a tracker whose state became None; the entry is removed before disposal so
			// lookups stop finding it.
			if (mItemPurchaseProgress.TryGetValue(itemPurchaseId, out purchaseProgress) && Disposable.IsAlive(purchaseProgress))
			{
				mItemPurchaseProgress.Remove(itemPurchaseId);
				purchaseProgress.Dispose();
			}
		}

		private void CleanAllPurchaseProgressStates()
		{
			// ItemPurchaseProgress.Dispose does not call back into this controller, so the
			// dictionary is not changed during this loop; it is cleared afterwards in one step.
			foreach (ItemPurchaseProgress purchaseProgress in mItemPurchaseProgress.Values)
			{
				if (Disposable.IsAlive(purchaseProgress))
				{
					purchaseProgress.Dispose();
				}
			}

			mItemPurchaseProgress.Clear();
		}

		/// <summary>
		/// Gives every category with a non-empty key a theme redirect built from its "visType"
		/// value; an empty visType still yields a path with no theme name.
		/// </summary>
		public void InitCatContextRedirects()
		{
			Context catContext = CurrentContext.Get(CONTEXT_CATEGORIES);
			foreach (string categoryId in catContext.Keys)
			{
				if (categoryId != string.Empty)
				{
					Context category = catContext.Get(categoryId);
					string themeStr = ">/dialog.marketCategoryThemes." + category.GetValueOrElse("visType", string.Empty);
					category["themePath"] = themeStr;
				}
			}
		}

		/// <summary>
		/// Returns the context at "cat.&lt;categoryId&gt;.itms.&lt;itemId&gt;", or null when the
		/// path is absent or holds a non-Context value.
		/// </summary>
		public Context GetItemContext(string categoryId, string itemId)
		{
			string itemPath = StringUtil.EmptyStringBuilder.Append(CONTEXT_CATEGORIES).Append('.').Append(categoryId).Append(".itms.").Append(itemId).ToString();
			return CurrentContext.Exists(itemPath) as Context;
		}

		/// <summary>
		/// One content entry that cannot be received in full: WillGet is 0 when nothing fits, or
		/// the remaining room when only part fits.
		/// </summary>
		public struct PurchaseAtMaxError
		{
			public int Requested;
			public int WillGet;
			public Context TypeContext;
		}

		public struct CanPurchaseResult
		{
			public bool IsAnythingClaimable;
			public List<PurchaseAtMaxError> AtMaxErrors;
			public ContextList Contents;

			public bool HasAtMaxError
			{
				get { return AtMaxErrors != null && AtMaxErrors.Count > 0; }
			}
		}
		
		/// <summary>
		/// Checks each content entry of an item against the owner's remaining room. Entries with no
		/// type context or a total of 0 or less are ignored. IsAnythingClaimable is true when at
		/// least one entry can be received in full or in part. Contents is returned, or null when
		/// the item has no contents list.
		/// </summary>
		public CanPurchaseResult CheckCanPurchase(string category, string itemId, int purchaseQuantity)
		{
			string consPath = StringUtil.EmptyStringBuilder.Append(CONTEXT_CATEGORIES).Append('.').Append(category).Append(".itms.").Append(itemId).Append('.').Append(CONTEXT_ITEM_CONTENTS).ToString();
			
			ContextList conts = CurrentContext.Exists(consPath) as ContextList;
			if (conts == null)
			{
				log.Warn("Unable to find item at path: ", consPath);
				return new CanPurchaseResult() { IsAnythingClaimable = false, AtMaxErrors = null, Contents = conts };
			}
			
			int numCanPurchase = 0;
			List<PurchaseAtMaxError> errors = null;
			conts.ForEachListValue((int key, object data) =>
			{
				Context itemData = data as Context;
				if (itemData != null)
				{
					Context cons = itemData.Exists("type") as Context;
					if (cons != null)
					{
						// The total requested for the entry: quantity 5 with purchaseQuantity 2
						// gives 10.
						int num = itemData.GetValueOrElse("quantity", 0) * purchaseQuantity;
						if (num > 0)
						{
							bool isUnlimited = false;
							int rem = global::Game.Utils.GameContextUtils.GetRemainingTillMax(cons, out isUnlimited);
							// This is tested before isUnlimited, so an entry with no room left is
							// recorded as an error even when it is flagged unlimited.
							if (rem <= 0)
							{
								// Cannot purchase
								if (errors == null)
								{
									errors = new List<PurchaseAtMaxError>();
								}
								errors.Add(new PurchaseAtMaxError() { Requested = num, WillGet = 0, TypeContext = itemData });
							}
							else if (rem >= num)
							{
								// Can purchase full amount
								numCanPurchase++;
							}
							else if (isUnlimited)
							{
								// Can purchase full amount
								numCanPurchase++;
							}
							else
							{
								// Can purchase part of amount
								numCanPurchase++;
								if (errors == null)
								{
									errors = new List<PurchaseAtMaxError>();
								}
								errors.Add(new PurchaseAtMaxError() { Requested = num, WillGet = rem, TypeContext = itemData });
							}
						}
					}
				}
			});
			
			return new CanPurchaseResult() { IsAnythingClaimable = numCanPurchase > 0, AtMaxErrors = errors, Contents = conts };
		}
		
		#endregion

		#region Inventory Definitions

		/// <summary>
		/// Holds the context and optional end timer for one offer; the callback given at
		/// construction is called once the end timer completes.
		/// </summary>
		private sealed class OfferAdditionalData : Disposable
		{
			private string mId;
			private string mFullContextPath;
			private Context mOfferContext;

			private ProgressProcess mTimer;
			private Call<OfferAdditionalData> mOnTimerCompleted; 

			internal OfferAdditionalData(string id, string fullContextPath, Context offerContext, Call<OfferAdditionalData> onTimerCompleted)
			{
				mId = id;
				mFullContextPath = fullContextPath;
				mOfferContext = offerContext;
				mOnTimerCompleted = onTimerCompleted;

				// Some basic default settings so we don't get a lot of warnings
				mOfferContext["marketLink"] = string.Empty;
				mOfferContext["theme"] = ">!/dialog.peakPlaySectorActivityTheme.ACTIVITY_THEME_DEFAULT_BLANK";
				Lib.Engine.Event.ProgressProcess.WriteDefaultData(mOfferContext.Get("timer"));
			}

			internal string Id { get { return mId; } }
			internal string FullContextPath { get { return mFullContextPath; } }
			internal Context OfferContext { get { return mOfferContext; } }

			public override void Dispose()
			{
				Singleton<Scheduler>.Inst.SafeUnregisterAndDispose(ref mTimer);

				base.Dispose();
			}

			internal void SetMarketLink(string link)
			{
				mOfferContext["marketLink"] = link;
			}

			internal void SetTheme(string theme)
			{
				// Only themes that already exist under the activity theme root are accepted;
				// otherwise the error is reported and the previous theme stays.
				string fcp = "dialog.peakPlaySectorActivityTheme." + theme;
				Context allowedContext = Context.Root.Exists(fcp) as Context;
				if (allowedContext != null)
				{
					mOfferContext["theme"] = ">!/" + fcp;
				}
				else
				{
					log.Remote("ERROR.OfferAdditionalData.SetTheme", "Offer theme data is invalid: ", theme);
				}
			}

			internal void SetEndTime(float time)
			{
				// A new end time replaces any running timer, which is unregistered and disposed
				// first.
				Singleton<Scheduler>.Inst.SafeUnregisterAndDispose(ref mTimer);

				mTimer = new ProgressProcess();
				mTimer.Init(Lib.Core.Process.Call.Make(OnTimerComplete), time, 0.0f, mOfferContext.Get("timer"));

				Singleton<Scheduler>.Inst.Register(mTimer);
			}

			internal void OnTimerComplete()
			{
				// The reference is cleared before the callback, because the callback can lead to
				// Dispose, which then finds no timer to unregister.
				mTimer = null;
				if (mOnTimerCompleted != null)
				{
					mOnTimerCompleted.Process(this);
				}
			}
		}
		/// <summary>
		/// Drives the "active" flag of one inventory context from two countdowns: it becomes 1 when
		/// the start time is reached and 0 when the end time is reached.
		/// </summary>
		private sealed class InventoryTimer : Disposable
		{
			private Context mInventoryContext;
			private ProgressProcess mStartTimer;
			private ProgressProcess mEndTimer;

			public InventoryTimer(Context invContext, float startTimeRem, float endTimeRem)
			{
				mInventoryContext = invContext;
				// Active only when the start has already passed and the end has not: start 0 and
				// end 30 gives 1, start 10 and end 40 gives 0 until the start timer completes.
				mInventoryContext[CONTEXT_INVENTORY_ACTIVE] = (startTimeRem <= 0.0f && endTimeRem > 0.0f) ? (object)1 : (object)0;

				// Make progress timers
				Context startTimeContext = mInventoryContext.Get(CONTEXT_INVENTORY_TIMER_START);
				Context endTimeContext = mInventoryContext.Get(CONTEXT_INVENTORY_TIMER_END);

				ProgressProcess.WriteDefaultData(startTimeContext);
				ProgressProcess.WriteDefaultData(endTimeContext);

				// Timers are created only for positive remaining times; a non-positive time leaves
				// the default data written above.
				if (startTimeRem > 0.0f)
				{
					mStartTimer = new ProgressProcess();
					mStartTimer.Init(Lib.Core.Process.Call.Make(OnStartTimerCompleted), startTimeRem, 0.0f, startTimeContext);

					Singleton<Scheduler>.Inst.Register(mStartTimer);
				}
				if (endTimeRem > 0.0f)
				{
					mEndTimer = new ProgressProcess();
					mEndTimer.Init(Lib.Core.Process.Call.Make(OnEndTimerCompleted), endTimeRem, 0.0f, endTimeContext);

					Singleton<Scheduler>.Inst.Register(mEndTimer);
				}
			}

			public override void Dispose()
			{
				base.Dispose();

				Singleton<Scheduler>.Inst.SafeUnregisterAndDispose(ref mStartTimer);
				Singleton<Scheduler>.Inst.SafeUnregisterAndDispose(ref mEndTimer);
			}

			private void OnStartTimerCompleted()
			{
				mStartTimer = null;
				mInventoryContext[CONTEXT_INVENTORY_ACTIVE] = 1;
			}

			private void OnEndTimerCompleted()
			{
				mEndTimer = null;
				mInventoryContext[CONTEXT_INVENTORY_ACTIVE] = 0;
			}
		}
		#endregion

		#region Item Purchase Progress Definitions

		/// <summary>
		/// Tracks one quantity purchase. PendingPurchase waits for the server result and falls back
		/// to None after its timeout. PostPurchase holds the item for a short time after success
		/// and then also goes to None, which removes the tracker from the parent.
		/// </summary>
		private sealed class ItemPurchaseProgress : Disposable
		{
			private const float PURCHASE_TIMEOUT_TIME = 10.0f;
			private const float FAKE_RESTOCK_TIME = 2.0f;

			private ItemMarketController mParent;

			private string mCategoryId;
			private string mItemId;
			private Context mItemContext;

			private PurchaseState mState;
			private ScheduledCall mPurchaseWaitTimer;

			internal ItemPurchaseProgress(ItemMarketController parent, Context context, string itemCategory, string itemId)
			{
				mParent = parent;
				mCategoryId = itemCategory;
				mItemId = itemId;
				mItemContext = context;
				mPurchaseWaitTimer = null;
			}

			internal PurchaseState State
			{
				get
				{
					return mState;
				}
				set
				{
					// Setting the same state again does nothing, so a running timer is not
					// restarted.
					if (mState == value)
					{
						return;
					}

					mState = value;
					// Any timer from the previous state is stopped before the new state's timer is
					// started.
					Singleton<Scheduler>.Inst.SafeUnregisterAndDispose(ref mPurchaseWaitTimer);

					if (mState != PurchaseState.None)
					{
						mPurchaseWaitTimer = new ScheduledCall(Lib.Core.Process.Call.Make(OnPurchaseTimeout),
								(mState == PurchaseState.PendingPurchase ? PURCHASE_TIMEOUT_TIME : FAKE_RESTOCK_TIME));
						Singleton<Scheduler>.Inst.Register(mPurchaseWaitTimer);
					}

					// This is written before disposal, so reaching None still resets the item's
					// pendingPurchase flag to 0.
					mItemContext[CONTEXT_PENDING_PURCHASE] = (int)mState;
					if (mState == PurchaseState.None)
					{
						mParent.DisposePurchaseProgress(mCategoryId, mItemId);
					}
				}
			}

			public override void Dispose()
			{
				base.Dispose();

				Singleton<Scheduler>.Inst.SafeUnregisterAndDispose(ref mPurchaseWaitTimer);
			}

			private void OnPurchaseTimeout()
			{
				// Both timed states end here, so a pending purchase with no reply, or a finished
				// restock delay, frees the item for another purchase.
				State = PurchaseState.None;
			}
		}
		#endregion
	}
}
