/*
 * Runs an item market dialog in one of two layouts, chosen by whether m_RightHandContainer is
 * assigned: a tabbed layout where category tabs pick a store and a right panel shows the chosen
 * entry, or a list layout that starts with storefront rows and drills into one store. InitDialog
 * subscribes to the shared ItemMarketController and then opens a tab, a store or the storefront
 * list. Opening a store requests its inventory, empties the table and locks buttons and tabs with
 * mIsLoading set, and OnCategoryItemsLoaded later builds rows from the market context tree,
 * unlocks the controls and runs the one-shot first-load callback. Theme sounds follow opening,
 * purchasing and closing, a change to base combat closes the dialog, and the selected tab is saved
 * to client settings on destroy.
 */
using System;
using System.Collections.Generic;

using UnityEngine;

using Lib.Core.Logging;
using Lib.Core.Utils;
using Lib.Core.Process;
using Lib.Engine.UIManagement;
using Lib.Engine.Components.GUI;
using Lib.Engine.Audio;
using Lib.Engine.Event;
using Lib.Engine.ClientSettings;
using Lib.Engine.GameData;

using Game.Entity;
using Game.Controllers.Base;
using Game.UIControllers.Common.MultiStateButton;
using Game.UIControllers.ItemMarket.InitData;
using Game.UIControllers.MultiStoreMenu;

namespace Game.UIControllers.ItemMarket
{
	/// <summary>
	/// Controls the Item Market dialog for regular and boutique store.
	/// </summary>
	public class ItemMarketDialogController : StoreFlowDialogController, IPropertyInitialisableDialog<ItemMarketInitData>
	{
		#region Fields and Properties

		private static Logger log = Log.GetLoggerForClass(typeof(ItemMarketDialogController));

		/// <summary>
		/// Seconds the scheduler waits before playing the purchase voice line, which starts after
		/// the buy sound effect.
		/// </summary>
		private const float PURCHASE_VOICE_DELAY = 1.25f;
		/// <summary>
		/// Client setting that holds the selected tab's category key; written on destroy and read
		/// back by GetFirstAvailableTab(true).
		/// </summary>
		private const string CLIENT_SETTING_KEY = "market.tab";

		/// <summary>
		/// Receives the ItemMarketRowData rows and is cleared and refilled each time the view
		/// switches between storefronts and a store.
		/// </summary>
		[SerializeField]
		private DynamicTaldevexTableComponent m_ItemTable;
		[SerializeField]
		private GenericUIPoolComponent mItemPool;
		[SerializeField]
		private UIWidget m_CardDepthProvider;

		/// <summary>
		/// When assigned, the dialog uses the tabbed layout; when null it uses the list layout with
		/// storefront navigation.
		/// </summary>
		[SerializeField]
		private GameObject m_RightHandContainer;

		[SerializeField]
		private GameObject mStoreFront;

		[SerializeField]
		private GameObject mSaleItem;

		[SerializeField]
		private GameObject mInteriorDisplay;

		[SerializeField]
		private GameObject mExteriorDisplay;

		/// <summary>
		/// Prefab cloned under mTabRow once per enabled category by CreateTabs.
		/// </summary>
		[SerializeField]
		private GameObject mTabBtn;

		[SerializeField]
		private GameObject mTabRow;

		/// <summary>
		/// When null, OnItemSelected leaves the right side untouched and OnCategoryEnabledUpdated
		/// ignores category changes.
		/// </summary>
		[SerializeField]
		private ItemMarketDialogItemController mRightSupportPanel;

		/// <summary>
		/// Visible from DisplayStoreForTarget until a matching OnCategoryItemsLoaded arrives.
		/// </summary>
		[SerializeField]
		private GameObject m_LoadingElements;

		[SerializeField]
		private MultiStateButton m_DealButton;

		[SerializeField]
		private MultiStateButton m_CoinButton;

		[SerializeField]
		private MultiStateButton m_BackButton;

		[SerializeField]
		private UILabel m_DialogTitle;

        private ItemMarketController mMarketController = null;

		/// <summary>
		/// Rows currently in the table, keyed by category id for storefront and proprietor rows, or
		/// by item index string for item rows; set to null on destroy.
		/// </summary>
		private Dictionary<string, ItemMarketRowData> mTaldevexRows = new Dictionary<string, ItemMarketRowData>();
		private List<ItemMarketTabBtn> mTabs = new List<ItemMarketTabBtn>();

		private SoundObject mMarketOpenSound = null;

		/// <summary>
		/// Taken from the init data and run once after the first matching item load, then cleared.
		/// </summary>
		private Call mOnInitialPageLoadedCallback = null;

		/// <summary>
		/// Adds a StorefrontInternal row ahead of the item rows when a store finishes loading.
		/// </summary>
		private bool mShowProprietor = false;
		/// <summary>
		/// When true the back button closes the dialog instead of returning to the storefront list.
		/// </summary>
		private bool mBackButtonQuits = false;
		/// <summary>
		/// True while the storefront list is shown; gates OnPanelClick and picks which display
		/// objects OnItemSelected shows.
		/// </summary>
		private bool mParentStoreMode = true;
		/// <summary>
		/// Sticks to true after any successful purchase until the storefront list is shown again,
		/// and suppresses the close voice line.
		/// </summary>
		private bool mHasPurchased = false;
		private bool mIsLoading = false;

		/// <summary>
		/// Category whose items the dialog expects; loads for any other category are ignored; empty
		/// while storefronts are listed.
		/// </summary>
		private string mCurrentCategory = string.Empty;

		/// <summary>
		/// Dialog Tag.
		/// </summary>
		protected override string DialogTag
		{
			get { return "MarketItem"; }
		}

		#endregion //Fields and Properties

		#region Base Overrides

		public override void InitFromDebugConsole(string[] args)
		{
			if (Singleton<RootView>.Inst.BaseInCombat == true)
			{
				CloseAll();
				return;
			}

			base.InitFromDebugConsole(args);

			// With no argument the tab stays empty, so InitDialog falls back to its default
			// category choice.
			string tab = string.Empty;
			if (args.Length >= 1)
			{
				tab = args[0];
			}

			InitDialog(new ItemMarketInitData() { MarketLink = tab, ShowProprietor = false });
		}

		/// <summary>
		/// Set up the UI based on the type of store
		/// </summary>
		public void InitDialog(ItemMarketInitData data)
		{
			// The market is refused while the base is in combat.
			if (Singleton<RootView>.Inst.BaseInCombat == true)
			{
				CloseAll();
				return;
			}

            string cat = data.MarketLink;
            mOnInitialPageLoadedCallback = data.CallOnFirstLoad;
			mShowProprietor = data.ShowProprietor;
			ItemMarketController marketController = Singleton<RootView>.Inst.BaseControl.ItemMarket;
            gameObject.SetContext(marketController.FullContextStr);
			m_LoadingElements.SetActive(false);
			mMarketController = marketController;
			// Category redirects are set up before the title lookup, and registration unsubscribes
			// first, so a repeated InitDialog does not attach handlers twice.
			mMarketController.InitCatContextRedirects();
			RegisterToItemMarketController();
			if (m_DialogTitle != null)
			{
				// For FullContextStr "m" and link "gear" the path is "m.cat.gear.themePath.title";
				// a missing value gives an empty title, and the result is processed through the
				// scratch context and upper-cased.
				string path = StringUtil.EmptyStringBuilder
					.Append(marketController.FullContextStr).Append(".cat.").Append(data.MarketLink).Append(".themePath.title")
					.ToString();
				m_DialogTitle.text = Context.Scratch.Process(Context.Root.GetValueOrElse(path, string.Empty)).ToUpper();
			}

			if (m_RightHandContainer != null)
			{
				if (mTabBtn != null
					&& mTabRow != null)
				{
					// Tabs are built before the default category is chosen; OnTabClicked then
					// resets every tab's selection, so the tab actually opened ends up selected.
					CreateTabs(cat);
				}
				if (string.IsNullOrEmpty(cat) && marketController.SortedCategoryKeys != null)
				{
					// Prefers the saved tab if it is still enabled and listed, else the first
					// enabled category in sorted order, else empty.
					cat = GetFirstAvailableTab(true);
				}
				log.Trace("Market opened for category: ", cat);
				// The leading "/" makes this path match the ContextPath given to each tab in
				// CreateTabs, which OnTabClicked compares for equality.
				OnTabClicked(StringUtil.EmptyStringBuilder
					.Append("/").Append(mMarketController.FullContextStr).Append(".cat.").Append(cat)
					.ToString(), cat);
			}
			else
			{
				// With no link the storefront list is shown; with a link the store opens directly.
				if (string.IsNullOrEmpty(cat))
				{
					DisplayStoreFronts();
				}
				else
				{
					log.Trace("Market opened for category: ", cat);
					DisplayStoreForTarget(cat);
					// Must follow DisplayStoreForTarget, which resets this flag to false; with no
					// storefront list behind it, back closes the dialog.
					mBackButtonQuits = true;
				}
			}
		}

		private void ResolveOnBaseCombatStateChanged(bool baseInCombat)
		{
			if (baseInCombat == true)
			{
				CloseAll();
			}
		}

		/// <summary>
		/// Unsubscribes first so each handler is attached only once even if this runs again.
		/// </summary>
		private void RegisterToItemMarketController()
		{
			UnregisterFromItemMarketController();
			if (mMarketController != null)
			{
				mMarketController.OnCategoryItemsLoaded += OnCategoryItemsLoaded;
				mMarketController.OnPurchaseCompleted += OnItemPurchased;
				mMarketController.OnMarketCategoryEnabled += OnCategoryEnabledUpdated;
			}
			Singleton<RootView>.Inst.OnBaseCombatStateChanged += ResolveOnBaseCombatStateChanged;
		}

		private void UnregisterFromItemMarketController()
		{
			if (mMarketController != null)
			{
				mMarketController.OnCategoryItemsLoaded -= OnCategoryItemsLoaded;
				mMarketController.OnPurchaseCompleted -= OnItemPurchased;
				mMarketController.OnMarketCategoryEnabled -= OnCategoryEnabledUpdated;
			}
			Singleton<RootView>.Inst.OnBaseCombatStateChanged -= ResolveOnBaseCombatStateChanged;
		}

		/// <summary>
		/// Close this dialog.
		/// </summary>
		public override void Close()
		{
			// The close sound is resolved before unsubscribing, while mCurrentCategory and the
			// controller are still available.
			TriggerCloseSound();
			UnregisterFromItemMarketController();
			base.Close();
		}

		/// <summary>
		/// Called after Destroy has been called on this object.
		/// </summary>
		/// <remarks>
		/// This call will be after all calls to RemoveAllListeners, so any call made here
		/// will not have any event listeners.
		/// For example, this is the proper place to call Process.Disposable.CleanUp.
		/// </remarks>
		protected override void OnTaldevexDestroy()
		{
			// Settings are saved first, while mTabs still holds the tab components.
			SaveClientSettings();
			UnregisterFromItemMarketController();
			if (mTaldevexRows != null)
			{
				mTaldevexRows.Clear();
			}
			mTaldevexRows = null;
			FadeOutOpenSound();
			base.OnTaldevexDestroy();
		}

		/// <summary>
		/// Saves the key of a selected tab with a non-empty key; if several are selected the last
		/// one wins, and with none the stored setting is left unchanged.
		/// </summary>
		private void SaveClientSettings()
		{
			if (m_RightHandContainer != null
				&& mTabs != null
				&& Disposable.IsAlive(mMarketController) == true
				&& Disposable.IsAlive(Singleton<ClientSettingsManager>.Inst) == true)
			{
				foreach (ItemMarketTabBtn tab in mTabs)
				{
					if (tab != null
						&& tab.IsSelected == true
						&& string.IsNullOrEmpty(tab.CategoryKey) == false)
					{
						Singleton<ClientSettingsManager>.Inst.SetSetting(CLIENT_SETTING_KEY, tab.CategoryKey);
					}
				}
			}
		}

		/// <summary>
		/// Backbutton on Android will call this.
		/// </summary>
		public override void BackButtonClose()
		{
			// The tabbed layout, a directly linked store or a pending load closes the dialog;
			// otherwise back leaves a store for the storefront list, which sets mBackButtonQuits
			// so the next back closes.
			if (m_RightHandContainer != null
				|| mBackButtonQuits == true
				|| mIsLoading == true)
			{
				base.BackButtonClose();
			}
			else
			{
				DisplayStoreFronts();
			}
		}
		#endregion //Base Overrides

		#region Controller

		/// <summary>
		/// Load up all stores and display the results
		/// </summary>
		private void DisplayStoreFronts()
		{
			// The close sound runs before mCurrentCategory is cleared, because TriggerCloseSound
			// looks up the category being left.
			FadeOutOpenSound();
			TriggerCloseSound();
			mBackButtonQuits = true;
			mParentStoreMode = true;
			mHasPurchased = false;
			mCurrentCategory = string.Empty;
			m_ItemTable.Clear(true);
			mTaldevexRows.Clear();
			if (Disposable.IsAlive(mMarketController) == true
				&& mMarketController.CurrentContext != null)
			{
				mMarketController.InitCatContextRedirects();
				Context categories = mMarketController.CurrentContext.Get("cat");
				if (mMarketController.SortedCategoryKeys != null)
				{
					foreach (string category in mMarketController.SortedCategoryKeys)
					{
						// Categories missing from the context, or whose "enabled" value is
						// anything but 1 (missing counts as 0), get no row.
						Context cat = categories.Exists(category) as Context;
						if (cat != null)
						{
							bool enabled = cat.GetValueOrElse("enabled", 0) == 1;
							if (enabled == true)
							{
								string path = StringUtil.EmptyStringBuilder.Append("/").Append(mMarketController.FullContextStr).Append(".cat.").Append(category).ToString();
								// Storefront rows use the absolute "/"-rooted path and are keyed
								// by category.
								ItemMarketRowData rowData = new ItemMarketRowData()
								{
									ContextPath = path,
									ItemPool = mItemPool,
									DisplayType = ItemMarketDisplayType.StorefrontExternal, 
									TargetId = category,
									CategoryId = category
								};
								mTaldevexRows[category] = rowData;
								m_ItemTable.AddItem(rowData);
							}
						}
					}
				}
			}
			m_ItemTable.OnDataUpdated(true);
		}

		public void OnPanelClick(string cat)
		{
			// Clicks on panels are ignored once a store is open.
			if(mParentStoreMode == true)
			{
				DisplayStoreForTarget(cat);
			}
		}
		
		public void OnBackToProprietorsButtonClick()
		{
			// Only in the list layout, when no load is pending and a store is open.
			if (m_RightHandContainer == null
				&& mIsLoading == false
				&& mParentStoreMode == false)
			{
				DisplayStoreFronts();
			}
		}
		
		/// <summary>
		/// Load up a specific store and display the results
		/// </summary>
		/// <param name="targetCat"></param>
		private void DisplayStoreForTarget(string targetCat)
		{
			mBackButtonQuits = false;
			mParentStoreMode = false;
			mMarketController.RequestInventoryContents(targetCat);
			mCurrentCategory = targetCat;
			log.Trace("Displaying store: ", targetCat);
			m_ItemTable.Clear(true);
			mTaldevexRows.Clear();
			if (mMarketController != null
				&& mMarketController.IsDisposed == false
				&& mMarketController.CurrentContext != null)
			{
				mMarketController.InitCatContextRedirects();
				// Relative "cat.<id>" path resolved against the controller's CurrentContext,
				// unlike the "/"-rooted tab paths.
				string path = StringUtil.EmptyStringBuilder.Append("cat.").Append(targetCat).ToString();
				if (m_RightHandContainer != null)
				{
					m_RightHandContainer.SetContext(path);
				}
				PlayStartSound(mMarketController.CurrentContext.Get(path));
			}
			// Until OnCategoryItemsLoaded arrives the table stays empty, tab clicks are ignored
			// through mIsLoading, and the coin, deal, back and tab controls are disabled.
			m_ItemTable.OnDataUpdated(false);
			mIsLoading = true;
			m_LoadingElements.SetActive(true);
			if(m_CoinButton != null)
			{
				m_CoinButton.ButtonEnabled = false;
			}
			if (m_DealButton != null)
			{
				m_DealButton.ButtonEnabled = false;
			}
			if(m_RightHandContainer != null)
			{
				LockTabs(true);
			}
			m_BackButton.ButtonEnabled = false;
		}

		#endregion //Controller

		#region Async Response Actions

		private void OnItemPurchased(bool success, string packId, string categoryId)
		{
			// Sticky flag: a failed purchase never clears an earlier success.
			mHasPurchased = mHasPurchased || success;
			PlayPurchaseSound(success, packId, categoryId);
		}

        private void OnCategoryItemsLoaded(string category, int itemCount)
        {
            // A load for a category other than the current one is dropped, and the controls stay
            // locked until the matching load arrives.
            if (mCurrentCategory != category)
            {
			log.Warn("Items loaded for store[", category, "] but current category does not match: ", mCurrentCategory);
                return;
            }
            if (IsDisposed == false
				&& m_LoadingElements != null)
            {
                m_LoadingElements.SetActive(false);
            }
			if (mMarketController != null
				&& mMarketController.IsDisposed == false
				&& mMarketController.CurrentContext != null)
            {
				log.Trace("Items loaded for store : ", category, ", NumItems: ", itemCount);
				mMarketController.InitCatContextRedirects();
				string categoryPath = StringUtil.EmptyStringBuilder.Append("cat.").Append(category).ToString();
				Context categoryContext = mMarketController.CurrentContext.Get(categoryPath);
				if (mShowProprietor == true)
				{
					ItemMarketRowData rowData = new ItemMarketRowData()
					{
						ContextPath = categoryPath,
						ItemPool = mItemPool,
						DisplayType = ItemMarketDisplayType.StorefrontInternal,
						CategoryId = category,
						TargetId = category
					};
					mTaldevexRows[category] = rowData;
                	m_ItemTable.AddItem(rowData);
				}
				Context items = categoryContext.Get("itms");
				// Items are stored under "itms" with index keys; for itemCount 3 the keys are
				// "0","1","2", with paths "cat.<id>.itms.0" and so on, and each row's TargetId is
				// the item's "id" value. With itemCount 0 only the proprietor row, if any, is
				// added.
				for (int idx = 0; idx < itemCount; idx++)
				{
					string itemKey = idx.ToString();
					string path = StringUtil.EmptyStringBuilder.Append(categoryPath).Append(".itms.").Append(itemKey).ToString();
					Context item = items.Get(itemKey);
					string packId = item.GetValueOrElse("id", string.Empty);
					ItemMarketRowData rowData = new ItemMarketRowData()
					{
						ContextPath = path,
						ItemPool = mItemPool,
						DisplayType = ItemMarketDisplayType.Item,
						CategoryId = category,
						TargetId = packId
					};
					mTaldevexRows[itemKey] = rowData;
	                m_ItemTable.AddItem(rowData);
				}
                m_ItemTable.OnDataUpdated(true);
            }
			// Controls unlock even when the controller is gone and no rows were added.
			mIsLoading = false;
			if(m_CoinButton != null)
			{
				m_CoinButton.ButtonEnabled = true;
			}
			if (m_DealButton != null)
			{
				m_DealButton.ButtonEnabled = true;
			}
			if(m_RightHandContainer != null)
			{
				LockTabs(false);
			}
			m_BackButton.ButtonEnabled = true;

			if (mOnInitialPageLoadedCallback != null)
			{
				// The field is cleared before the call so the callback runs only once, even if it
				// causes another load.
				Call call = mOnInitialPageLoadedCallback;
				mOnInitialPageLoadedCallback = null;
				call.Process();
			}
		}

		/// <summary>
		/// Only the tabbed layout reacts, and an empty target is ignored.
		/// </summary>
		public void OnItemSelected(string target, bool isStoreFront, string categoryId, string targetId)
		{
			if (m_RightHandContainer == null || string.IsNullOrEmpty(target) == true)
			{
				return;
			}

            m_RightHandContainer.SetContext(target);
			string[] split = target.Split('.');
			string cat = string.Empty;
			// Drops the first three dot-separated segments: "/a.b.cat.gear.itms.2" splits into six
			// parts and gives "gear.itms.2"; how much remains depends on how many segments
			// FullContextStr has.
			for (int idx = 3; idx < split.Length; idx++)
			{
				cat += split[idx];
				if (idx + 1 < split.Length)
				{
					cat += ".";
				}
			}
			if(mRightSupportPanel != null)
			{
				// The storefront object shows in storefront mode or for storefront entries, and
				// the sale item only for entries that are not storefronts.
				mStoreFront.SetActive(mParentStoreMode || isStoreFront);

				if (mInteriorDisplay != null)
				{
					mInteriorDisplay.SetActive(!mParentStoreMode);
				}
				if (mExteriorDisplay != null)
				{
					mExteriorDisplay.SetActive(mParentStoreMode);
				}
				mSaleItem.SetActive(!isStoreFront);
				mRightSupportPanel.Init(cat, isStoreFront, categoryId, targetId);
				// Highlights the table rows whose TargetId equals the target string.
				OnClick(target);
			}
		}

		private void OnCategoryEnabledUpdated()
		{
			if (mRightSupportPanel == null
				|| IsDisposed == true)
			{
				return;
			}

			// Rebuilds the tabs, keeping the current category if it is still enabled and otherwise
			// taking the first enabled one without consulting settings; the store is not reloaded
			// here.
			ClearTabs(true);
			if (string.IsNullOrEmpty(mCurrentCategory) || CurrentCategoryExists() == false)
			{
				mCurrentCategory = GetFirstAvailableTab();
			}
			CreateTabs(mCurrentCategory);
		}

		private bool CurrentCategoryExists()
		{
			// True only when the category exists and its "enabled" value is 1.
			Context cat = mMarketController.CurrentContext.Exists("cat." + mCurrentCategory) as Context;
			if (cat != null)
			{
				return cat.GetValueOrElse("enabled", 0) == 1;
			}
			return false;
		}

		private string GetFirstAvailableTab(bool fromSettings = false)
		{
			if (fromSettings == true)
			{
				string tabFromSettings = Singleton<ClientSettingsManager>.Inst.GetSettingOrElse<string>(CLIENT_SETTING_KEY, string.Empty);
				// The saved tab is used only if it is enabled and still present in
				// SortedCategoryKeys; a saved but disabled "b" falls through to the loop below.
				if (string.IsNullOrEmpty(tabFromSettings) == false
					&& mMarketController.CurrentContext.GetValueOrElse(StringUtil.EmptyStringBuilder.Append("cat.").Append(tabFromSettings).Append(".enabled").ToString(), 0) == 1)
				{
					foreach (string key in mMarketController.SortedCategoryKeys)
					{
						if (key == tabFromSettings)
						{
							return tabFromSettings;
						}
					}
				}
			}

			// Requires SortedCategoryKeys to be non-null, and returns empty when no category is
			// enabled.
			for (int j = 0; j < mMarketController.SortedCategoryKeys.Length; j++)
			{
				string cat = mMarketController.SortedCategoryKeys[j];
				Context catData = mMarketController.CurrentContext.Exists("cat." + cat) as Context;
				if (catData != null && catData.GetValueOrElse("enabled", 0) == 1)
				{
					return cat;
				}
			}

			return string.Empty;
		}

		#endregion //Async Response Actions

		#region Start View Tabs Controller
		private void CreateTabs(string marketLink)
		{
			// Adds one tab per enabled category in sorted order and appends it to mTabs without
			// clearing it, so a rebuild must call ClearTabs first.
			if (mTabRow == null
				|| mTabBtn == null)
			{
				return;
			}

			GameObject tabBtn = null;

			int counter = 0;
			if (mMarketController != null
				&& mMarketController.IsDisposed == false
				&& mMarketController.CurrentContext != null)
			{
				mMarketController.InitCatContextRedirects();
				Context categories = mMarketController.CurrentContext.Get("cat");
				if (mMarketController.SortedCategoryKeys != null)
				{
					foreach (string category in mMarketController.SortedCategoryKeys)
					{
						Context cat = categories.Exists(category) as Context;
						if (cat != null)
						{
							bool enabled = cat.GetValueOrElse("enabled", 0) == 1;
							if (enabled == true)
							{
								string path = StringUtil.EmptyStringBuilder.Append('/').Append(mMarketController.FullContextStr).Append(".cat.").Append(category).ToString();
								tabBtn = NGUITools.AddChild(mTabRow, mTabBtn);
								if (tabBtn != null)
								{
									ItemMarketTabBtn tabControl = tabBtn.GetComponent<ItemMarketTabBtn>();
									if (tabControl != null
										&& tabControl.IsDisposed == false)
									{
										// With an empty link the first created tab starts
										// selected; otherwise the tab whose category equals the
										// link does. Tab names are their creation index, and each
										// click callback carries that tab's path and category.
										bool selectFirst = counter == 0 && string.IsNullOrEmpty(marketLink) == true;
										tabControl.name = counter.ToString();
										tabControl.Init(category, path, (selectFirst || marketLink == category), Call.Make<string, string>(OnTabClicked, path, category));
										mTabs.Add(tabControl);
										counter++;
									}
									// Places the tab's widget depth relative to
									// m_CardDepthProvider.
									NGUITools.AdjustDepth(tabBtn, m_CardDepthProvider.depth);
								}
							}
						}
					}
					UIGrid grid = mTabRow.GetComponent<UIGrid>();
					if (grid != null)
					{
						// Makes the grid lay out the newly added children.
						grid.repositionNow = true;
					}
				}
			}
		}

		private void ClearTabs(bool soft = false)
		{
			if (mTabs != null)
			{
				// Destroys each tab's GameObject; a soft clear keeps the emptied list for
				// CreateTabs to refill, while a hard clear sets it to null.
				while (mTabs.Count > 0)
				{
					ItemMarketTabBtn tab = mTabs[0];
					mTabs.Remove(tab);
					Destroy(tab.gameObject);
					tab = null;
				}
				mTabs.Clear();
			}
			if (soft == false)
			{
				mTabs = null;
			}
		}

		private void OnTabClicked(string contextStr, string key)
		{
			// Clicks during a pending load are ignored, so a second store request cannot start.
			if (mIsLoading == true)
			{
				return;
			}
			OnItemSelected(contextStr, true, string.Empty, string.Empty);

			foreach (ItemMarketTabBtn tab in mTabs)
			{
				// Updates each tab's visual state and writes 1 or 0 to "isActive" in its context,
				// so bound UI can follow the selection.
				tab.SetSelected(contextStr == tab.ContextPath);
				Context tabContext = Context.Root.Get(tab.ContextPath);
				tabContext["isActive"] = contextStr == tab.ContextPath ? 1 : 0;
			}

			// Scroll is reset before the new store's rows replace the old ones.
			m_ItemTable.ScrollPosition = 0f;
			DisplayStoreForTarget(key);
		}

		public void OnClick(string target)
		{
		  // Searches all item controllers under the table, not only the rows in mTaldevexRows.
		  ItemMarketDialogItemController[] itemControllers = m_ItemTable.GetComponentsInChildren<ItemMarketDialogItemController>();
            foreach (ItemMarketDialogItemController controller in itemControllers)
			{
                controller.ShowSelected(target == controller.ItemData.TargetId);
			}
		}

		private void LockTabs(bool locked)
		{
			foreach (ItemMarketTabBtn tab in mTabs)
			{
				// Toggles the enabled flag of each tab component.
				tab.enabled = !locked;
			}
		}
		#endregion //Start View Tabs Controller

		#region Sound Controller

		private void PlayPurchaseSound(bool success, string packId, string categoryId)
		{
			// Sounds play only for a successful purchase in the category currently shown.
			if (success
				&& categoryId == mCurrentCategory
				&& Disposable.IsAlive(mMarketController) == true)
			{
				Context categoryContext = mMarketController.CurrentContext.Exists("cat." + categoryId) as Context;
				if (categoryContext != null)
				{
					Context theme = categoryContext.Exists("themePath") as Context;
					if (theme == null)
					{
						log.Error("Unable to play purchase sound, no theme data for category found.");
					}
					else
					{
						// The item's tag is read from the theme context at
						// "itms.<packId>.type.tag", so it is empty when that entry is absent.
						string tagKey = StringUtil.EmptyStringBuilder.Append("itms.").Append(packId).Append(".type.tag").ToString();
						string tag = theme.GetValueOrElse(tagKey, string.Empty);
						string sfx = theme.GetValueOrElse("marketBuySfx", string.Empty);
						if (string.IsNullOrEmpty(sfx) == false)
						{
							SoundInitParams so = Singleton<AudioEngine>.Inst.GetSoundFromBankName(sfx);
							if (so != null)
							{
								Singleton<AudioEngine>.Inst.Play(so);
							}
						}

						string voiceSfx = null;
						// A "MysteryBox" item uses the strongbox voice line when the theme sets
						// one; otherwise, or if it is empty, the generic purchase line is used.
						if (tag == "MysteryBox")
						{
							voiceSfx = theme.GetValueOrElse("purchaseStrongboxSfx", string.Empty);
						}
						if (string.IsNullOrEmpty(voiceSfx) == true)
						{
							voiceSfx = theme.GetValueOrElse("purchaseGenericSfx", string.Empty);
						}

						if (string.IsNullOrEmpty(voiceSfx) == false)
						{
							// The voice line is scheduled PURCHASE_VOICE_DELAY seconds later
							// instead of being played at once.
							Singleton<Scheduler>.Inst.Register(new ScheduledCall(Call.Make<string>(Singleton<CharacterVoiceManager>.Inst.Play, voiceSfx), PURCHASE_VOICE_DELAY));
						}
					}
				}
			}
		}

		private void TriggerCloseSound()
		{
			// Nothing plays from the storefront list, where mCurrentCategory is empty.
			if (string.IsNullOrEmpty(mCurrentCategory) == false
				&& Disposable.IsAlive(mMarketController) == true)
			{
				Context categoryContext = mMarketController.CurrentContext.Exists("cat." + mCurrentCategory) as Context;
				if (categoryContext != null)
				{
					PlayCloseSound(categoryContext);
				}
			}
		}

		private void PlayCloseSound(Context categoryContext)
		{
			Context theme = categoryContext.Exists("themePath") as Context;
			if (theme == null)
			{
				log.Error("Unable to play close sound, no theme data for category found.");
			}
			else
			{
				// A voice that is still speaking is faded out instead of starting the close line,
				// and the close line is skipped after any purchase.
				if (Singleton<CharacterVoiceManager>.Inst.IsVoicePlaying() == true)
				{
					Singleton<CharacterVoiceManager>.Inst.FadeOutCurrentVoice();
				}
				else
				{
					string sfx;
					if (mHasPurchased == false
						&& theme.TryGetValue("closeSfx", out sfx) == true
						&& string.IsNullOrEmpty(sfx) == false)
					{
						Singleton<CharacterVoiceManager>.Inst.Play(sfx);
					}
				}
			}
		}

		private void PlayStartSound(Context categoryContext)
		{
			Context theme = categoryContext.Exists("themePath") as Context;
			if (theme == null)
			{
				log.Error("Unable to play start sound, no theme data for category found.");
			}
			else
			{
				// Any earlier open sound is faded before the new one starts.
				FadeOutOpenSound();
				string sfx = theme.GetValueOrElse("openSfx", string.Empty);
				string voice = theme.GetValueOrElse("openVoiceSfx", string.Empty);
				
				if (string.IsNullOrEmpty(sfx) == false)
				{
					SoundInitParams so = Singleton<AudioEngine>.Inst.GetSoundFromBankName(sfx);
					if (so != null)
					{
						// The callbacks track the sound object so FadeOutOpenSound can reach it
						// later.
						so.OnPlay.Add(OnOpenSoundPlayed);
						so.OnDispose.Add(OnOpenSoundDisposed);
						Singleton<AudioEngine>.Inst.Play(so);
					}
				}
				if (string.IsNullOrEmpty(voice) == false)
				{
					Singleton<CharacterVoiceManager>.Inst.Play(voice);
				}
			}
		}

		private void FadeOutOpenSound()
		{
			if (mMarketOpenSound != null)
			{
				mMarketOpenSound.FadeOut();
			}
		}

		private void OnOpenSoundPlayed(SoundObject so)
		{
			mMarketOpenSound = so;
		}

		private void OnOpenSoundDisposed(SoundObject so)
		{
			// Clears only when it is the same object, so a late dispose of an earlier sound does
			// not drop the reference to a newer one.
			if (mMarketOpenSound == so)
			{
				mMarketOpenSound = null;
			}
		}

		#endregion //Sound Controller
	}
}
