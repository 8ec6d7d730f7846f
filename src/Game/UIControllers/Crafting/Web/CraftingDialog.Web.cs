/*
 * Drives the crafting and inventory dialog: four tab tables (recipes, fusion recipes, inventory,
 * materials), each backed by a list of context paths and a TableSortComponent that filters and
 * orders that list. Init chooses full mode or single-item mode, subscribes to table, tab, sort and
 * base events, and then switches tab; HandleOnTabEnabled builds the recipe pair or the inventory
 * pair of tables the first time one of its tabs is shown. Base events later add or remove paths in
 * those lists, and either repopulate a table at once or queue its sort in mPendingRefreshes so
 * that Update refilters it on the next frame. A shared "dialog.crafting" context carries the
 * recipe being crafted and the last workshop state from one bind update to the next.
 */
namespace Game.UIControllers.Crafting.Web {
    using global::Game.Controllers;
    using global::Game.Controllers.Base;
    using global::Game.Entity;
    using global::Game.UIController.Crafting.Web;
    using global::Game.UIControllers.Common;
    using global::Game.UIControllers.TableSort;
    using Lib.Core;
    using Lib.Core.Process;
    using Lib.Core.Utils;
    using Lib.Engine.ClientSettings;
    using Lib.Engine.GameData;
    using Lib.Engine.UIManagement;
    using System;
    using System.Collections.Generic;
    using Lib.Engine.Components.GUI;
    using Lib.Engine.Components;
    using UnityEngine;
    using global::Game.UIControllers.Common.Crafting;

    //-------------------------------------------------------------------------
    /// <summary>
    /// Primary dialog for the inventory / crafting open world system.
    /// </summary>
    public class CraftingDialog : DialogController {

        /// <summary>
        /// Client settings key under which Close stores the last tab index, so that Init(DONT_CARE)
        /// can reopen on it.
        /// </summary>
        const string CLIENT_SETTINGS_SAVED_TAB = "dialog.crafting.tab";

        /// <summary>
        /// The numeric values are tab indices passed straight to SetTab; DONT_CARE (-1) means
        /// "restore the saved tab" rather than naming a tab.
        /// </summary>
        public enum OPEN_TO_TAB {
            DONT_CARE = -1,
            CRAFTING = 0,
            INVENTORY = 1,
            FUSION = 2,
            MATERIALS = 3
        };

        //-------------------------------------------------------------------------
        // Serialized fields

        [SerializeField] private bool m_MobileMode;

        /// <summary>
        /// Shared pool handed to every RecipeItemData row; pressing one of its items reaches
        /// HandleOnPoolItemPressed.
        /// </summary>
        [SerializeField] private GenericUIPoolComponent m_RecipeItemPool;

		/// <summary>
		/// Each table below is paired with a sort component; the sort filters and orders the
		/// matching m...List, and the table only shows the result.
		/// </summary>
		[SerializeField] private DynamicTaldevexTableComponent m_ItemTable;
		[SerializeField] private TableSortComponent m_ItemTableSort;
        [SerializeField] private GameObject m_ItemRightPanel;

        [SerializeField] private DynamicTaldevexTableComponent m_FusionTable;
		[SerializeField] private TableSortComponent m_FusionTableSort;

		[SerializeField] private DynamicTaldevexTableComponent m_InventoryTable;
		[SerializeField] private TableSortComponent m_InventoryTableSort;
        [SerializeField] private GameObject m_InventoryRightPanel;

		[SerializeField] private DynamicTaldevexTableComponent m_MaterialsTable;
		[SerializeField] private TableSortComponent m_MaterialsTableSort;

        [SerializeField] private TabControllerComponent m_TabController;

        /// <summary>
        /// Raises OnBindUpdate, which drives HandleOnCraftingBindUpdate to follow the workshop's
        /// crafting state.
        /// </summary>
        [SerializeField] private ContextBindDispatchComponent m_CraftingBindDispatchComponent;

        [SerializeField] private ContextLabelComponent m_DialogTitle;
        [SerializeField] private GameObject m_WebBackButton;

        /// <summary>
        /// Master path lists, one per table, unfiltered. They stay null until the table's Init...
        /// method runs, and GetCurrent... methods check that null before using them.
        /// </summary>
        private List<string> mRecipeList;
        public TabControllerComponent TabController { get { return m_TabController; } }
        private List<string> mFusionList;
        private List<string> mInventoryList;
        private List<string> mMaterialsList;
        private Context mDialogContext;
        /// <summary>
        /// ';'-separated item type names when the dialog is opened for specific items, e.g. "A;B";
        /// empty means full mode, and most branches test this field.
        /// </summary>
        private string mSingleItemMode = string.Empty;
        /// <summary>
        /// Name of the tab last reported by OnTabEnabling; an empty value makes both GetCurrent...
        /// methods return null.
        /// </summary>
        private string mCurrentTab = string.Empty;
        /// <summary>
        /// Sorts whose tables need refiltering. Handlers add to it and set enabled, so several
        /// changes within one frame lead to a single refilter per sort in Update.
        /// </summary>
        private List<TableSortComponent> mPendingRefreshes = new List<TableSortComponent>();

        private RightHandPanelComponent mRecipeRightPanelComponent;
        private RightHandPanelComponent mInventoryRightPanelComponent;

        /// <summary>
        /// Remembered so Close can tell a dialog opened straight to the inventory tab apart from
        /// one the user moved to.
        /// </summary>
        OPEN_TO_TAB mOpenedToTab = OPEN_TO_TAB.DONT_CARE;

        /// <summary>
        /// Acts as a one-shot deferred refresh: handlers set enabled = true, this runs on the next
        /// frame, refilters each queued sort once, and then disables itself until another change is
        /// queued.
        /// </summary>
        private void Update()
        {
            if (mPendingRefreshes.Count > 0) {
                foreach (var r in mPendingRefreshes) {
                    r.TriggerFiltersChanged(false);
                }
                mPendingRefreshes.Clear();
            }
            enabled = false;
        }

        /// <summary>
        /// Initialise this instance.
        /// </summary>
        /// <param name="singleRecipeItem">Single recipe item.</param>
        public void Init(string singleRecipeItem) {
            // When the base is already in combat the dialog closes instead of initialising;
            // ResponseOnBaseCombatStateChanged does the same if combat starts while it is open.
            if (RootView.Inst.BaseInCombat) {
                CloseAll();
                return;
            }

            // register active recipe and inventory parents
            if (m_ItemRightPanel != null) {
                // Requires each right panel to hold at least one RightHandPanelComponent, active
                // or not; with none, indexing [0] throws.
                mRecipeRightPanelComponent = m_ItemRightPanel.GetComponentsInChildren<RightHandPanelComponent>(true)[0];
            }
            if (m_InventoryRightPanel != null) {
                mInventoryRightPanelComponent = m_InventoryRightPanel.GetComponentsInChildren<RightHandPanelComponent>(true)[0];
            }

			// Both keys are reset before the first bind update, so HandleOnCraftingBindUpdate
			// never reads "craft" as the previous state left over from an earlier opening.
			mDialogContext = Context.Root.Get("dialog.crafting");
			mDialogContext["craftingRecipe"] = string.Empty;
            mDialogContext["factoryState"] = string.Empty;

            // Single recipe mode
            this.mSingleItemMode = singleRecipeItem;
            // The title is read from finalItemType.nameAndLevel, run through Context.Root.Process
            // and upper-cased; when that value is missing or empty the title label is left as it
            // is.
            Context recipeContext = Context.Root.Get("/objects." + singleRecipeItem);

            if (m_DialogTitle != null) {
                string nameAndLevel = recipeContext.GetValueOrElse("finalItemType.nameAndLevel", string.Empty);
                if (!string.IsNullOrEmpty(nameAndLevel)) {
                    m_DialogTitle.SetText(Context.Root.Process(nameAndLevel).ToUpper());
                }
            }

            // Single-item mode turns off sorting on all four tables, and RegisterEvents also skips
            // the filter-change subscriptions in this mode.
            m_ItemTableSort.DisableSort();
            m_InventoryTableSort.DisableSort();
            m_MaterialsTableSort.DisableSort();
            m_FusionTableSort.DisableSort();

            if (m_WebBackButton != null) {
                m_WebBackButton.SetActive(true);
            }

            // Seeds craftingRecipe and factoryState from the workshop now, before any table is
            // built from them.
            HandleOnCraftingBindUpdate(null);
            // RegisterEvents runs before SetTab, so HandleOnTabEnabled is already subscribed when
            // the tab changes.
            RegisterEvents();

            // Start on the crafting tab for single item mode
            m_TabController.SetTab(0);
        }


        /// <summary>
        /// Initialise this instance.
        /// </summary>
        /// <param name="section">Section.</param>
        public void Init(OPEN_TO_TAB section) {
            if (RootView.Inst.BaseInCombat) {
                CloseAll();
                return;
            }

            // register active recipe and inventory parents
            if (m_ItemRightPanel != null) {
                mRecipeRightPanelComponent = m_ItemRightPanel.GetComponentsInChildren<RightHandPanelComponent>(true)[0];
            }
            if (m_InventoryRightPanel != null) {
                mInventoryRightPanelComponent = m_InventoryRightPanel.GetComponentsInChildren<RightHandPanelComponent>(true)[0];
            }

            // The back button is shown only in single-item mode; full mode hides it.
            if (m_WebBackButton != null) {
                m_WebBackButton.SetActive(false);
            }

			mDialogContext = Context.Root.Get("dialog.crafting");
			mDialogContext["craftingRecipe"] = string.Empty;
			mDialogContext["factoryState"] = string.Empty;

			// Full mode only: the recipe and fusion tables get a NotCompleteFilter, and the recipe
			// table also gets RecipeTabSort. Single-item mode adds neither.
			m_ItemTableSort.AddCustomFilter(new NotCompleteFilter());
			m_FusionTableSort.AddCustomFilter(new NotCompleteFilter());
			m_ItemTableSort.AddCustomSort(new RecipeTabSort());

            HandleOnCraftingBindUpdate(null);
            RegisterEvents();
            // Any real tab (0 to 3) is opened and remembered in mOpenedToTab; DONT_CARE falls
            // through to the saved index, and if no setting exists the tab controller keeps its
            // current tab.
            if ((int)section > -1) {
                mOpenedToTab = section;
                m_TabController.SetTab((int)section);
            } else {
                int idx;
                if (ClientSettingsManager.Inst.TryGetSetting<int>(CLIENT_SETTINGS_SAVED_TAB, out idx)) {
                    // SetTab is skipped when the saved index already matches the current tab.
                    if (idx != m_TabController.CurrentTabIndex) {
                        m_TabController.SetTab(idx);
                    }
                }
            }
        }

        public override void Close() {
            // Single-item mode saves neither the tab nor the sort settings.
            if (string.IsNullOrEmpty(mSingleItemMode)) {
                // A dialog opened directly to INVENTORY (index 1) and closed on that tab leaves
                // the saved tab untouched; closing it on any other tab still saves that tab.
                if (!(mOpenedToTab == OPEN_TO_TAB.INVENTORY && m_TabController.CurrentTabIndex == 1)) {
                    ClientSettingsManager.Inst.SetSetting<int>(CLIENT_SETTINGS_SAVED_TAB, m_TabController.CurrentTabIndex);
                }

				// Only tables that were built save sort settings; a tab never visited in this
				// session keeps whatever was saved before.
				if (m_ItemTable.Initialised) m_ItemTableSort.SaveSettings();
				if (m_FusionTable.Initialised) m_FusionTableSort.SaveSettings();
				if (m_InventoryTable.Initialised) m_InventoryTableSort.SaveSettings();
				if (m_MaterialsTable.Initialised) m_MaterialsTableSort.SaveSettings();
			}

            base.Close();
        }

        protected override void OnTaldevexDestroy() {
            // Unsubscribes from the long-lived RootView and BaseControl events before the base
            // teardown, so those sources do not keep calling into a destroyed dialog.
            DeregisterEvents();
            base.OnTaldevexDestroy();
        }

        //-------------------------------------------------------------------------
        // Event Registration
        private void RegisterEvents() {
            // Removing the handlers first keeps a repeated Init from subscribing each handler
            // twice; removing one that was never added has no effect on a C# event.
            DeregisterEvents();
            // Register table events for showing stats
			m_ItemTable.OnItemSelected += HandleOnItemSelect;
			m_FusionTable.OnItemSelected += HandleOnItemSelect;

            // register tab changing
            m_TabController.OnTabEnabling += HandleOnTabEnabled;

            RootView.Inst.OnBaseCombatStateChanged += ResponseOnBaseCombatStateChanged;

            // Base object events and filter changes matter only in full mode, where the lists are
            // built from the whole base; single-item lists are fixed when they are built.
            if (string.IsNullOrEmpty(mSingleItemMode)) {
                // Register table population from filter changes
				m_ItemTableSort.OnFiltersChanged += HandleOnItemFiltersChanged;
				m_FusionTableSort.OnFiltersChanged += HandleOnFusionFiltersChanged;
				m_InventoryTableSort.OnFiltersChanged += HandleOnIngredientsFiltersChanged;
				m_MaterialsTableSort.OnFiltersChanged += HandleOnMaterialsFiltersChanged;

                if (RootView.Inst.BaseControl != null) {
                    RootView.Inst.BaseControl.OnObjectRemoved += HandleOnObjectRemoved;
                    RootView.Inst.BaseControl.OnNewBaseObject += HandleOnNewBaseObject;
                    RootView.Inst.BaseControl.OnIngredientQuantityChanged += HandleOnIngredientQuantityChanged;
                    RootView.Inst.BaseControl.OnAllMysteryBoxesOpened += HandleOnAllBoxesOpened;
                }
            }

            m_CraftingBindDispatchComponent.OnBindUpdate += HandleOnCraftingBindUpdate;

			m_RecipeItemPool.OnItemPressed += HandleOnPoolItemPressed;
        }

        /// <summary>
        /// Mirrors RegisterEvents and branches on mSingleItemMode in the same way, so it removes
        /// the same set of handlers as long as that field has not changed in between.
        /// </summary>
        private void DeregisterEvents() {
			// Register table events for showing stats
			m_ItemTable.OnItemSelected -= HandleOnItemSelect;
			m_FusionTable.OnItemSelected -= HandleOnItemSelect;

			m_TabController.OnTabEnabling -= HandleOnTabEnabled;
			RootView.Inst.OnBaseCombatStateChanged -= ResponseOnBaseCombatStateChanged;

			if (string.IsNullOrEmpty(mSingleItemMode)) {
                // Register table population from filter changes
				m_ItemTableSort.OnFiltersChanged -= HandleOnItemFiltersChanged;
				m_FusionTableSort.OnFiltersChanged -= HandleOnFusionFiltersChanged;
				m_InventoryTableSort.OnFiltersChanged -= HandleOnIngredientsFiltersChanged;
				m_MaterialsTableSort.OnFiltersChanged -= HandleOnMaterialsFiltersChanged;

                if (RootView.Inst.BaseControl != null) {
                    RootView.Inst.BaseControl.OnObjectRemoved -= HandleOnObjectRemoved;
                    RootView.Inst.BaseControl.OnNewBaseObject -= HandleOnNewBaseObject;
                    RootView.Inst.BaseControl.OnIngredientQuantityChanged -= HandleOnIngredientQuantityChanged;
                    RootView.Inst.BaseControl.OnAllMysteryBoxesOpened -= HandleOnAllBoxesOpened;
                }
            }

            m_CraftingBindDispatchComponent.OnBindUpdate -= HandleOnCraftingBindUpdate;

            m_RecipeItemPool.OnItemPressed -= HandleOnPoolItemPressed;
		}

        /// <summary>
        /// Only the start of combat matters here: true closes every dialog, and false is ignored.
        /// </summary>
        void ResponseOnBaseCombatStateChanged(bool baseInCombat) {
            if (baseInCombat) {
                CloseAll();
            }
        }

        /// <summary>
        /// Handles tab changes on the dialog.
        /// </summary>
        /// <param name="tabName">Tab name.</param>
        private void HandleOnTabEnabled(string tabName) {
            // mCurrentTab drives GetCurrentTaldevexTable and GetCurrentSortedItemsList. Tab names
            // not listed here leave both methods returning null.
            mCurrentTab = tabName;
            // Recipe and fusion share one right panel and are built together by InitItemTable;
            // inventory and materials share the other panel and are built together by
            // InitInventoryTable. Each case points the panel at the table of the chosen tab and
            // shows only the matching panel.
            switch (tabName) {
                case "ItemView":
                case "FusionView":
                    if (mRecipeRightPanelComponent != null) {
                        mRecipeRightPanelComponent.Table = (tabName == "ItemView") ? m_ItemTable : m_FusionTable;
                    }
                    InitItemTable();

                    if (m_InventoryRightPanel != null) m_InventoryRightPanel.SetActive(false);
                    if (m_ItemRightPanel != null) m_ItemRightPanel.SetActive(true);
                    break;
                case "InventoryView":
                case "MaterialsView":
                    if (mInventoryRightPanelComponent != null) {
                        mInventoryRightPanelComponent.Table = (tabName == "InventoryView") ? m_InventoryTable : m_MaterialsTable;
                    }
                    InitInventoryTable();
                    if (m_InventoryRightPanel != null) m_InventoryRightPanel.SetActive(true);
                    if (m_ItemRightPanel != null) m_ItemRightPanel.SetActive(false);
                    break;
            }

            // In single-item mode the tab strip is hidden after the first tab change, so only the
            // starting tab can be seen.
            if (!string.IsNullOrEmpty(mSingleItemMode)) {
                m_TabController.gameObject.SetActive(false);
            }
        }

        //-------------------------------------------------------------------------
        // Populate tables
        private void InitItemTable() {
            // Both recipe tables are built in one pass, so the method returns only once both
            // report Initialised.
            if (m_FusionTable.Initialised && m_ItemTable.Initialised) {
                return;
            }

            mFusionList = new List<string>();
            mRecipeList = new List<string>();

            // single item check
            if (!string.IsNullOrEmpty(mSingleItemMode)) {
                // Example: "A;B" gives the paths "/objects.A" and "/objects.B"; each is kept only
                // if cur >= 1 and deprecated != 1. The first path kept becomes autoIndex and is
                // clicked as row 0, which fills the right panel.
                string[] recipeTypes = mSingleItemMode.Split(';');
                string autoIndex = string.Empty;
                for (int i = 0; i < recipeTypes.Length; i++) {
                    // Retrieve context of item type.
                    string recipeContextStr = "/objects." + recipeTypes[i];
                    Context recipeContext = Context.Root.Get(recipeContextStr);

                    // Only show recipes in table that are crafted and not deprecated
                    if (recipeContext.GetValueOrElse("cur", 0) >= 1 && recipeContext.GetValueOrElse("deprecated", 0) != 1) {
                        mRecipeList.Add(recipeContextStr);
                        if (string.IsNullOrEmpty(autoIndex)) autoIndex = recipeContextStr;
                    }
                }

                // The unsorted list is passed in directly because sorting is disabled in this
                // mode; the fusion list stays empty here.
                PopulateRecipeTable(m_ItemTable, mRecipeList, mRecipeList.Count, true);

                if (!string.IsNullOrEmpty(autoIndex)) {
                    m_ItemTable.OnItemClicked(0, autoIndex);
                }
            } else {
                // Import recipe lists from ItemDB
                string[] recipeList = RootView.Inst.RecipeList();
                for (int i = 0; i < recipeList.Length; i++) {
                    // Retrieve context of item type.
                    string contextStr = "/objects." + recipeList[i];
                    Context recipeContext = Context.Root.Get(contextStr);

                    // Only show recipes in table that are crafted and not deprecated
                    if (recipeContext.GetValueOrElse("cur", 0) >= 1 &&
                        recipeContext.GetValueOrElse("deprecated", 0) != 1 &&
                        ShouldBeVisible(recipeContext)) {
                        if (IsFusion(recipeContext)) {
                            mFusionList.Add(contextStr);
                        } else {
                            mRecipeList.Add(contextStr);
                        }
                    }
                }

				// ScrapeFilters is fed the full list before SortList so that the available filter
				// options match every recipe, while unfilteredCount still passes the full count.
				m_FusionTableSort.ScrapeFilters(mFusionList);
				PopulateRecipeTable(m_FusionTable, m_FusionTableSort.SortList(mFusionList), mFusionList.Count, true);

                m_ItemTableSort.ScrapeFilters(mRecipeList);
				PopulateRecipeTable(m_ItemTable, m_ItemTableSort.SortList(mRecipeList), mRecipeList.Count, true);

                // default selection
                if (mRecipeRightPanelComponent != null) {
                    // Selects a default row only in full mode; single-item mode chose its row
                    // above through autoIndex.
                    mRecipeRightPanelComponent.SelectDefault();
                }
            }
        }

        public bool ShouldBeVisible(Context recipeContext) {
            // The recipe in progress in the workshop (set by HandleOnCraftingBindUpdate) is always
            // shown, whatever the display-item rule below says.
            if (mDialogContext.GetValueOrElse("craftingRecipe", string.Empty) == recipeContext.GetValueOrElse("type", string.Empty)) {
                return true;
            }

            // some items we do not want to show explicitly
            string displayItem = recipeContext.GetValueOrElse("recipeDisplayItem", string.Empty);
            // A recipe that names a recipeDisplayItem is shown only while that item's
            // consumableInstance.displayCount is above zero; recipes without one are always shown.
            if (!string.IsNullOrEmpty(displayItem)) {
                Context recipeObjectDisplayItem = Context.Root.Get("objects." + displayItem);
                return recipeObjectDisplayItem.GetValueOrElse("consumableInstance.displayCount", 0) > 0;
            }

            return true;
        }

        private void InitInventoryTable() {
            // Same pairing as InitItemTable: returns only once both inventory-side tables are
            // built.
            if (m_MaterialsTable.Initialised && m_InventoryTable.Initialised) return;

            mMaterialsList = new List<string>();
            mInventoryList = new List<string>();

            // Check for single item mode
            if (!string.IsNullOrEmpty(mSingleItemMode)) {
                // Single-item mode lists only the parts of each given type. A type with
                // parts.count = 2 reads parts.0.typeName and parts.1.typeName, and a part shared
                // by two types is added once. The inventory list stays empty.
                string[] recipeTypes = mSingleItemMode.Split(';');
                for (var t = 0; t < recipeTypes.Length; t++) {
                    Context tInContext = Context.Root.Get("/objects." + recipeTypes[t]);

                    int pts = tInContext.GetValueOrElse("parts.count", 0);

                    for (int i = 0; i < pts; i++) {
                        string localIn = "/objects." + tInContext.GetValueOrElse("parts." + i + ".typeName", string.Empty);

                        if (!mMaterialsList.Contains(localIn)) {
                            mMaterialsList.Add(localIn);
                        }
                    }
                }

                PopulateInventoryTable(m_MaterialsTable, mMaterialsList, mMaterialsList.Count, true);
            } else {
                // export the active objects in the inventory tabl
                BaseController baseController = RootView.Inst.BaseControl;

                // Retrieve ConsumableControllers and seperate them into the inventory and materials table.
                List<ConsumableController> consumableControllerList = baseController.FindAllObjectsOf<ConsumableController>();
                // Disposed controllers are skipped. Material consumables
                // (ConsumableController.IsMaterial) go to the materials list and all other
                // consumables to inventory, each by its instance path (FullContextStr).
                foreach (var consumableController in consumableControllerList) {
                    if (!consumableController.IsDisposed) {
                        if (IsMaterial(consumableController)) {
                            mMaterialsList.Add(consumableController.FullContextStr);
                        } else {
                            mInventoryList.Add(consumableController.FullContextStr);
                        }
                    }
                }

                // MysteryBox controllers need to be added in the items table. (For CB)
                List<MysteryBoxController> mysteryBoxControllerList = baseController.FindAllObjectsOf<MysteryBoxController>();
                // Mystery boxes always go to the inventory list, because IsMaterial returns false
                // for anything that is not a ConsumableController.
                foreach (var mysteryBoxController in mysteryBoxControllerList) {
                    if (!mysteryBoxController.IsDisposed) {
                        mInventoryList.Add(mysteryBoxController.FullContextStr);

                        // We do not need to use an event to remove
                        // Opened Mystery Boxes as they dispose upon removal.
                    }
                }

                // Retrieve all unique persistent consumables in the player's inventory.
                List<string> persistantConsumableList = PersistentComponentController.GetUniquePersistentComponents();
                // Persistent components are added as the strings returned by
                // GetUniquePersistentComponents, with no duplicate check against what is already
                // in the list.
                foreach (var persistantConsumable in persistantConsumableList) {
                    mInventoryList.Add(persistantConsumable);
                }

                // Runs after the real instances are collected: it adds recipe parts the player
                // owns none of (displayCount 0) by type path, so they still appear in the tables.
                string[] recipeList = RootView.Inst.RecipeList();
                for (int i = 0; i < recipeList.Length; i++) {
                    AddNewRecipe(recipeList[i]);
                }

                // ScrapeFilters sees the full list before sorting, as for the recipe tables.
                m_MaterialsTableSort.ScrapeFilters(mMaterialsList);
                PopulateInventoryTable(m_MaterialsTable, m_MaterialsTableSort.SortList(mMaterialsList), mMaterialsList.Count, true);

                m_InventoryTableSort.ScrapeFilters(mInventoryList);
                PopulateInventoryTable(m_InventoryTable, m_InventoryTableSort.SortList(mInventoryList), mInventoryList.Count, true);

                // default selection
                if (mInventoryRightPanelComponent != null) {
                    mInventoryRightPanelComponent.SelectDefault();
                }
            }
        }

        /// <summary>
        /// Replaces the table's whole contents with the given already-sorted paths, each wrapped as
        /// RecipeItemData sharing m_RecipeItemPool. unfilteredCount is the size of the master list
        /// before filtering, and OnDataUpdated receives the inverse of isManual.
        /// </summary>
        private void PopulateRecipeTable(DynamicTaldevexTableComponent table, List<string> recipes, int unfilteredCount, bool isManual) {
            table.TotalNonFilteredItems = unfilteredCount;

            // populate the table
            table.Clear(true);
            table.AddItemsTransformed(recipes, delegate (string recipeItem) {
                return new RecipeItemData() { RecipePath = recipeItem,	ItemPool = m_RecipeItemPool };
            }, false);
            table.OnDataUpdated(!isManual);
        }

        /// <summary>
        /// Same as PopulateRecipeTable, except the path strings are added as the row data without a
        /// wrapper.
        /// </summary>
        private void PopulateInventoryTable(DynamicTaldevexTableComponent table, List<string> items, int unfilteredCount, bool isManual) {
            table.TotalNonFilteredItems = unfilteredCount;

            // populate the table
            table.Clear(true);
            table.AddItems(items, false);
            Debug.Log("popuplating : " + items.Count);
            table.OnDataUpdated(!isManual);
        }

        //-------------------------------------------------------------------------
        // Event Handling

        // Filter changed
        private void HandleOnItemFiltersChanged(bool isManual) {
			// Rebuilds the table from the master list under the current filters. Only a manual
			// change resets the selection, and only when the recipe panel is showing this table.
			PopulateRecipeTable(m_ItemTable, m_ItemTableSort.SortList(mRecipeList), mRecipeList.Count, isManual);

            if (isManual && mRecipeRightPanelComponent != null && mRecipeRightPanelComponent.Table == m_ItemTable) {
                mRecipeRightPanelComponent.SelectDefault();
            }
        }

        private void HandleOnFusionFiltersChanged(bool isManual) {
			PopulateRecipeTable(m_FusionTable, m_FusionTableSort.SortList(mFusionList), mFusionList.Count, isManual);

            if (isManual && mRecipeRightPanelComponent != null && mRecipeRightPanelComponent.Table == m_FusionTable) {
                mRecipeRightPanelComponent.SelectDefault();
            }
        }

        /// <summary>
        /// A manual change always resets the selection. After a non-manual refilter, the current
        /// selection is kept while the table still holds its path, and the default is selected when
        /// the selection is gone or was never set. All of this happens only when the inventory
        /// panel is showing this table.
        /// </summary>
        private void HandleOnIngredientsFiltersChanged(bool isManual) {
			PopulateInventoryTable(m_InventoryTable, m_InventoryTableSort.SortList(mInventoryList), mInventoryList.Count, isManual);
			if (mInventoryRightPanelComponent != null && mInventoryRightPanelComponent.Table == m_InventoryTable) {
                if (isManual) { 
                    mInventoryRightPanelComponent.SelectDefault();
				}
				else if(mInventoryRightPanelComponent.CurrentSelectedData != null) {
					var path = mInventoryRightPanelComponent.CurrentSelectedData.ToString();
					if(!m_InventoryTable.ContainsData(path)) {
						mInventoryRightPanelComponent.SelectDefault();
					}
				}
				else {
					mInventoryRightPanelComponent.SelectDefault();
				}
			}
        }

        private void HandleOnMaterialsFiltersChanged(bool isManual) {
            Debug.Log("Filters Changed");
            PopulateInventoryTable(m_MaterialsTable, m_MaterialsTableSort.SortList(mMaterialsList), mMaterialsList.Count, isManual);
            
            if (isManual && mInventoryRightPanelComponent != null && mInventoryRightPanelComponent.Table == m_MaterialsTable) {
                mInventoryRightPanelComponent.SelectDefault();
            }
        }

        // Bind change
        private void HandleOnCraftingBindUpdate(Context c) {
            // The workshop's activeProcess.tag is the current factory state; "craft" copies the
            // recipe being crafted into the dialog context, which ShouldBeVisible reads.
            Context workshopContext = Context.Root.Get("instances.base.Workshop");
            string currentFactoryState = workshopContext.GetValueOrElse("activeProcess.tag", string.Empty);

            if (currentFactoryState == "craft") {
                mDialogContext["craftingRecipe"] = workshopContext.GetValueOrElse("craftingRecipe", string.Empty);
            } else {
                mDialogContext["craftingRecipe"] = string.Empty;

                // if we are not crafting in palm mode, close the dialog
                if (!string.IsNullOrEmpty(mSingleItemMode) && !mSingleItemMode.Contains(";")) {
                    // Read before factoryState is overwritten at the end of this method; the
                    // stored value is always the state from the previous call.
                    string oldState = mDialogContext.GetValueOrElse("factoryState", string.Empty);
                    if (oldState == "craft" &&
                        currentFactoryState == "NONE") {
                        Context recipeContext = Context.Root.Get("/objects." + mSingleItemMode);
                        if (recipeContext.GetValueOrElse("productType.consumableInstance.displayCount", 0) >= 1) {
                            BackButtonClose();
                        }
                    }
                }
            }

            mDialogContext["factoryState"] = currentFactoryState;
        }

        /// <summary>
        /// Adds the parts of one recipe to the inventory or materials list, choosing the list with
        /// the category check. It can run before InitInventoryTable (from HandleOnNewBaseObject),
        /// which is why each list is created here when still null. overrideCur lets it skip the cur
        /// &gt;= 1 check.
        /// </summary>
        private void AddNewRecipe(string recipeType, bool overrideCur = false) {
            string recipeContextStr = "/objects." + recipeType;
            if (mInventoryList == null) {
                mInventoryList = new List<string>();
            }
            if (mMaterialsList == null) {
                mMaterialsList = new List<string>();
            }

            Context recipeContext = Context.Root.Get(recipeContextStr);

            if (recipeContext.GetValueOrElse("cur", 0) >= 1 || overrideCur) {
                int partsCount = recipeContext.GetValueOrElse("parts.count", 0);

                // Create list of parts in both inventory and materials tables
                for (int i = 0; i < partsCount; i++) {
                    Context partContext = recipeContext.Get("parts." + i);

                    string partPath = "/objects." + partContext.GetValueOrElse("typeName", string.Empty);
                    List<string> list = IsMaterial(partPath) ? mMaterialsList : mInventoryList;

                    // Only a part whose type displayCount is exactly 0 is added, and only once. A
                    // missing value defaults to -1 and is skipped, as is any part with a positive
                    // count.
                    if (!list.Contains(partPath)
                        && Context.Root.GetValueOrElse(partPath + ".consumableInstance.displayCount", -1) == 0) {
                        list.Add(partPath);
                    }
                }
            }
        }

        /// <summary>
        /// Consumables and mystery boxes are listed by instance path, so the removed instance's
        /// path is dropped. Persistent components are listed by type path, which is dropped only
        /// once no controller of that type is left.
        /// </summary>
        private void HandleOnObjectRemoved(ObjectController controller) {
            if (controller is ConsumableController || controller is MysteryBoxController) {
                string currentPath = controller.FullContextStr;

                // When a removed Part or Pattern still has a context, its type path, e.g.
                // "/objects.X" for type.type = X, is added to the materials list so the material
                // stays listed after its instance is gone.
                if (m_MaterialsTable.Initialised) {
                    Context controllerContext = Context.Root.Exists(currentPath) as Context;
                    if (controllerContext != null) {
                        string itemType = controllerContext.GetValueOrElse("type.invCategory", string.Empty);
                        if (itemType == "Part" || itemType == "Pattern") {
                            string partPath = "/objects." + controllerContext.GetValueOrElse("type.type", string.Empty);
                            if (!mMaterialsList.Contains(partPath)) {
                                mMaterialsList.Add(partPath);
                            }
                        }
                    }
                }

                // not a typical inventory category
                if (IsMaterial(controller)) {
                    if (m_MaterialsTable.Initialised) {
                        mMaterialsList.Remove(currentPath);
                        if (!mPendingRefreshes.Contains(m_MaterialsTableSort)) {
                            mPendingRefreshes.Add(m_MaterialsTableSort);
                            enabled = true;
                        }
                    }
                } else {
                    if (m_InventoryTable.Initialised) {
                        mInventoryList.Remove(currentPath);
                        if (!mPendingRefreshes.Contains(m_InventoryTableSort)) {
                            mPendingRefreshes.Add(m_InventoryTableSort);
                            enabled = true;
                        }
                    }
                }
            } else if (controller is PersistentComponentController) {
                string currentPath = controller.CurrentContext.GetValueOrElse("type.type", string.Empty);

                // Counts the persistent controllers of the same type that BaseControl still
                // returns; the type path is removed from inventory only when that count is 0.
                int persistentParts = 0;
                List<PersistentComponentController> persistentList = RootView.Inst.BaseControl.FindAllObjectsOf<PersistentComponentController>();
                foreach (var persistent in persistentList) {
                    if (persistent.CurrentContext.GetValueOrElse("type.type", string.Empty) == currentPath) {
                        persistentParts++;
                    }
                }

                if (m_InventoryTable.Initialised && persistentParts == 0) {
                    mInventoryList.Remove("/objects." + currentPath);
                    if (!mPendingRefreshes.Contains(m_InventoryTableSort)) {
                        mPendingRefreshes.Add(m_InventoryTableSort);
                        enabled = true;
                    }
                }
            }
        }

        private void HandleOnNewBaseObject(BaseObjectController controller) {
            if (controller is ConsumableController) {
                var aConsumable = controller as ConsumableController;
				// A Pattern can unlock recipes through a comma-separated type.discoverRecipes
				// value. Example: "A,B" adds "/objects.A" and "/objects.B" as recipes and, when
				// the inventory side is built or showing, adds their missing parts as well.
				if (aConsumable.ConsumableObjectType == ConsumableController.ConsumableType.Pattern) {
					string discoverRecipes = aConsumable.CurrentContext.GetValueOrElse("type.discoverRecipes", string.Empty);
					if (!string.IsNullOrEmpty(discoverRecipes)) {
						string[] types = discoverRecipes.Split(',');
						foreach (string t in types) {
							AddNewRecipeItem("/objects." + t);

							// Update inventory / materials tables
							if (m_InventoryTable.Initialised || m_TabController.CurrentTabName == "InventoryView") {
								AddNewRecipe(t);
							}
						}
					}
				}
				// A new instance replaces the type path that AddNewRecipe may have added for an
				// unowned part. The removal only changes the lists, and AddNewInventoryItem then
				// adds the instance path and repopulates if that path was absent.
				string type2 = "/objects." + controller.CurrentContext.GetValueOrElse("type.type", string.Empty);
				if (mInventoryList != null) {
					if (mInventoryList.Contains(type2)) {
						mInventoryList.Remove(type2);
					}
				}
				if (mMaterialsList != null) {
					if (mMaterialsList.Contains(type2)) {
						mMaterialsList.Remove(type2);
					}
				}
				AddNewInventoryItem(controller);
			}
			else if (controller is MysteryBoxController) {
				AddNewInventoryItem(controller);
			}
			else if (controller is PersistentComponentController) {
				string path = "/objects." + controller.CurrentContext.GetValueOrElse("type.type", string.Empty);

				// Persistent components are listed by type path, so a second instance of the same
				// type does not add a row. The table is repopulated at once rather than queued in
				// mPendingRefreshes.
				if (m_InventoryTable.Initialised || m_TabController.CurrentTabName == "InventoryView") {
					if (mInventoryList != null) {
                        if (!mInventoryList.Contains(path)) {
                            mInventoryList.Add(path);
                            m_InventoryTableSort.ScrapeFilters(mInventoryList);
                            PopulateInventoryTable(m_InventoryTable, m_InventoryTableSort.SortList(mInventoryList), mInventoryList.Count, false);
                        }
                    }
				}
			}
		}

        private void HandleOnIngredientQuantityChanged() {
            // Only recipe tables that are built and have the "CUncraftable" filter selected are
            // queued; other filter selections leave the tables as they are.
            RefreshRecipies(m_FusionTable, m_FusionTableSort);
            RefreshRecipies(m_ItemTable, m_ItemTableSort);
        }

        private void RefreshRecipies(DynamicTaldevexTableComponent table, TableSortComponent sort) {
            if (table.Initialised && sort.IsFilterSelected("CUncraftable") && !mPendingRefreshes.Contains(sort)) {
                mPendingRefreshes.Add(sort);
                enabled = true;
            }
        }

        //---------------------------------------------------------------------
        // Helpers

        // Add new to lists, overwrite any old based on the same index
        public void AddNewInventoryItem(BaseObjectController controller) {
            // A list is extended only when its table is built or its tab is current; otherwise the
            // later InitInventoryTable call will find the object anyway. Each insert rescrapes the
            // filters and repopulates the whole table at once.
            if (IsMaterial(controller)) {
                if (m_MaterialsTable.Initialised || m_TabController.CurrentTabName == "MaterialsView") {
                    if (!mMaterialsList.Contains(controller.FullContextStr)) {
                        mMaterialsList.Add(controller.FullContextStr);
						m_MaterialsTableSort.ScrapeFilters(mMaterialsList);
						PopulateInventoryTable(m_MaterialsTable, m_MaterialsTableSort.SortList(mMaterialsList), mMaterialsList.Count, false);
					}
				}
			}
			else if (m_InventoryTable.Initialised || m_TabController.CurrentTabName == "InventoryView") {
				if (!mInventoryList.Contains(controller.FullContextStr)) {
					mInventoryList.Add(controller.FullContextStr);
					m_InventoryTableSort.ScrapeFilters(mInventoryList);
					PopulateInventoryTable(m_InventoryTable, m_InventoryTableSort.SortList(mInventoryList), mInventoryList.Count, false);
				}
			}
		}

        // Generally only new recipes are added here in the event they are discovered
        public void AddNewRecipeItem(string itemString) {
            // Routes by the recipe's "filter" value (containing "Fusion" or not), skips deprecated
            // recipes and duplicates, and repopulates only a built or visible table. Unlike
            // InitItemTable, it does not check cur or ShouldBeVisible.
            Context recipeContext = Context.Root.Get(itemString);

            // sort recipe
            if (IsFusion(itemString)) {
                if (m_FusionTable.Initialised || m_TabController.CurrentTabName == "FusionView") {
                    if (!mFusionList.Contains(itemString) && recipeContext.GetValueOrElse("deprecated", 0) != 1) {
                        mFusionList.Add(itemString);
						m_FusionTableSort.ScrapeFilters(mFusionList);
						PopulateRecipeTable(m_FusionTable, m_FusionTableSort.SortList(mFusionList), mFusionList.Count, false);
					}
				}
			}
			else if (m_ItemTable.Initialised || m_TabController.CurrentTabName == "ItemView") {
				if (!mRecipeList.Contains(itemString) && recipeContext.GetValueOrElse("deprecated", 0) != 1) {
					mRecipeList.Add(itemString);
					m_ItemTableSort.ScrapeFilters(mRecipeList);
					PopulateRecipeTable(m_ItemTable, m_ItemTableSort.SortList(mRecipeList), mRecipeList.Count, false);
				}
			}
		}

        private bool IsMaterial(string itemContextString) {
			Context context = Context.Root.Get(itemContextString);
			return IsMaterial(context);
		}

		/// <summary>
		/// Category-based test used for type paths: Part, Pattern, Core and Scrap count as
		/// materials, and a missing invCategory does not.
		/// </summary>
		private bool IsMaterial(Context itemContext) {
			string invCat = itemContext.GetValueOrElse("invCategory", string.Empty);
			return invCat == "Part"
				|| invCat == "Pattern"
				|| invCat == "Core"
				|| invCat == "Scrap";
		}

		/// <summary>
		/// Instance-based test: a consumable answers through its own IsMaterial flag, and every
		/// other controller type (mystery boxes, persistent components) counts as inventory.
		/// </summary>
		private bool IsMaterial(ObjectController controller) {
			if (controller is ConsumableController) {
				ConsumableController con = (ConsumableController)controller;
				return con.IsMaterial;
			}
			return false;
		}

		private bool IsFusion(string recipeContextString) {
            Context recipeContext = Context.Root.Get(recipeContextString);
            return IsFusion(recipeContext);
        }

        private bool IsFusion(Context recipeContext) {
            // Substring match: a filter value such as "Weapon,Fusion" counts as fusion.
            return recipeContext.GetValueOrElse("filter", string.Empty).Contains("Fusion");
        }

        public void OnHelpButtonPressed() {
            GameEventManager.Inst.OpenCraftingInfoPopop();
        }

        //-------------------------------------------------------------------------
        // Event Handling
        // On pool item pressed
        protected virtual void HandleOnPoolItemPressed(string path) {
            // The pressed path is reduced to its item type, "/objects." + type.type; the popup and
            // the right panel both work from that type.
            Context dataContext = Context.Root.Get(path);
            string itemType = "/objects." + dataContext.GetValueOrElse("type.type", string.Empty);

            // Do not open inventory or materials for mobile mode
            if (m_MobileMode) {
                // The handheld layout opens a stats popup for the type instead of switching to the
                // inventory tables; OnStatsPopupLoaded receives the type path bound here.
                UIManager.Inst.QueueDialog(
                    "StatsPopup",
                     "UIAssets/Prefabs/Platforms/HandheldDevice/Crafting/Handheld-CraftingInventoryItemPopup.prefab",
                    Call<GameObject>.Make<string>(
                            OnStatsPopupLoaded,
                            itemType),
                            RootView.LAYER_PRIMARY_SUB_DIALOGS,
                            0
                 );
            } else {
                // Handle objects with instances
                string checkedPath = itemType;
                Context itemContext = Context.Root.Get(itemType);
                // Owned items appear in the tables by instance path, so the path being looked for
                // becomes "instances.base." plus the instance Id. Example: displayCount 3 with Id
                // 42 gives "instances.base.42". A displayCount of 0 keeps the type path that
                // AddNewRecipe uses.
                if (itemContext.GetValueOrElse("consumableInstance.displayCount", -1) != 0) {
                    checkedPath = "instances.base." + itemContext.GetValueOrElse("consumableInstance.Id", -1);
                }

                // Initialise the tables if they have not been initialised
                if (!m_InventoryTable.Initialised && !m_MaterialsTable.Initialised) {
                    InitInventoryTable();
                }

                DynamicTaldevexTableComponent taldevexTable = m_InventoryTable;
                if (IsMaterial(itemContext)) {
                    taldevexTable = m_MaterialsTable;
                }
                
                // Populate the right panel appropriately
                if(taldevexTable.Data != null) { 
                    // Clicking the matching row lets the table drive the right panel as a normal
                    // selection would.
                    for (int i = 0; i < taldevexTable.Data.Count; i++) {
                        if (taldevexTable.Data[i].ToString() == checkedPath) {
                            taldevexTable.OnItemClicked(i, itemType);
                            if (m_InventoryRightPanel != null) m_InventoryRightPanel.SetActive(true);
                            if (m_ItemRightPanel != null) m_ItemRightPanel.SetActive(false);
                            return;
                        }
                    }
                }

                // We can assume we need to populate the right panel ourselves
                if (m_InventoryRightPanel != null) {
                    var rightpanel = m_InventoryRightPanel.GetComponentsInChildren<RightHandPanelComponent>(true)[0];
                    rightpanel.OnItemSelected(99999999, itemType);
                    m_InventoryRightPanel.SetActive(true);
                }

                if (m_ItemRightPanel != null) m_ItemRightPanel.SetActive(false);
            }
        }

        // Return current table, sorter, and context depending on tab
        public DynamicTaldevexTableComponent GetCurrentTaldevexTable() {
            // A table is returned only after its tab has been built (its list is non-null) and its
            // fields are assigned; any other tab name gives null.
            switch (mCurrentTab) {
                case "ItemView":
                    if (mRecipeList != null && m_ItemTable != null && m_ItemTableSort != null) return m_ItemTable;
                    break;
                case "FusionView":
                    if (mFusionList != null && m_FusionTable != null && m_FusionTableSort != null) return m_FusionTable;
                    break;
                case "InventoryView":
                    if (mInventoryList != null && m_InventoryTable != null && m_InventoryTableSort != null) return m_InventoryTable;
                    break;
                case "MaterialsView":
                    if (mMaterialsList != null && m_MaterialsTable != null && m_MaterialsTableSort != null) return m_MaterialsTable;
                    break;
            }

            return null;
        }

        public List<string> GetCurrentSortedItemsList() {
            switch (mCurrentTab) {
                case "ItemView":
                    // Re-applies the sort's current filters and order to the master list on each
                    // call, and follows the same null rules as GetCurrentTaldevexTable.
                    if (mRecipeList != null && m_ItemTable != null && m_ItemTableSort != null) return m_ItemTableSort.SortList(mRecipeList);
                    break;
                case "FusionView":
                    if (mFusionList != null && m_FusionTable != null && m_FusionTableSort != null) return m_FusionTableSort.SortList(mFusionList);
                    break;
                case "InventoryView":
                    if (mInventoryList != null && m_InventoryTable != null && m_InventoryTableSort != null) return m_InventoryTableSort.SortList(mInventoryList);
                    break;
                case "MaterialsView":
                    if (mMaterialsList != null && m_MaterialsTable != null && m_MaterialsTableSort != null) return m_MaterialsTableSort.SortList(mMaterialsList);
                    break;
            }

            return null;
        }


        // Toggle portrait left panel because item button was pressed
        private void HandleOnItemSelect(object itemData, string path) {
            // Selecting a recipe or fusion row shows the recipe panel and hides the inventory
            // panel.
            if (m_InventoryRightPanel != null) m_InventoryRightPanel.SetActive(false);
            if (m_ItemRightPanel != null) m_ItemRightPanel.SetActive(true);
        }

        /// <summary>
        /// Callback for the queued popup; dataPath is the item type path bound in
        /// HandleOnPoolItemPressed. Init is called only when the loaded object has the dialog
        /// component.
        /// </summary>
        private void OnStatsPopupLoaded(GameObject obj, string dataPath) {
            var dialog = obj.GetComponent<CraftingInventoryItemPopupDialog>();
            if (dialog != null) dialog.Init(dataPath, false);
        }

        /// <summary>
        /// Adds up displayCount values, taking them from the inventory list when it has been built
        /// and otherwise from a scan of the base. In the scan each undisposed mystery box counts as
        /// 1; e.g. consumables with counts 3 and 5 plus one box give 9.
        /// </summary>
        private int NumberOfInventoryItems() {
            int inventoryNumber = 0;
            if (mInventoryList != null) {
                foreach (var controllerString in mInventoryList) {
                    inventoryNumber += Context.Root.Get(controllerString).GetValueOrElse("displayCount", 0);
                }
            } else {
                // export the active objects in the inventory tabl
                BaseController baseController = RootView.Inst.BaseControl;

                // Get all ConsumableController's and increment inventoryNum accordingly.
                List<ConsumableController> consumableControllerList = baseController.FindAllObjectsOf<ConsumableController>();
                foreach (var consumableController in consumableControllerList) {
                    if (!consumableController.IsDisposed && !IsMaterial(consumableController)) {
                        inventoryNumber += consumableController.CurrentContext.GetValueOrElse("displayCount", 0);
                    }
                }

                // MysteryBox controllers are non-consumables and need their own check and increment. (For CB)
                List<MysteryBoxController> mysteryBoxControllerList = baseController.FindAllObjectsOf<MysteryBoxController>();
                foreach (var mysteryBoxController in mysteryBoxControllerList) {
                    if (!mysteryBoxController.IsDisposed) {
                        inventoryNumber++;
                    }
                }
            }

            return inventoryNumber;
        }

        /// <summary>
        /// Handle mystery box open.
        /// </summary>
        /// <param name="successCount">Success count.</param>
        /// <param name="failCount">Fail count.</param>
        /// <param name="obtainedItems">Obtained items.</param>
        private void HandleOnAllBoxesOpened(int successCount, int failCount, string obtainedItems) {
            // If anything failed to be added to inventory go to materials
            if (failCount != 0 && successCount > 0) {
                // Index 3 is the value OPEN_TO_TAB.MATERIALS carries; the tab changes only when
                // some boxes succeeded and some failed, never when all succeeded or all failed.
                m_TabController.SetTab(3);
            }
        }
    }
}
