/*
 * Controls the blueprints dialog, sorting blueprint context paths into five tab lists and showing
 * the current tab's list in a table through a sort-and-filter component. InitDialog registers
 * events, reads the blueprint feature version, loads the lists, picks the first tab, installs
 * custom filters and fills the table. A tab switch saves sort settings and the leaving tab's
 * scroll position, then rebuilds the filters and refills. Filter changes refill the table, base
 * combat closes the dialog, and destruction stores the tab and unsubscribes. The mJustLaunched
 * flag lets a fill right after launch jump to and select a target blueprint.
 */
using Game.UIControllers.TableSort;
using Lib.Core.Logging;
using Lib.Core.Utils;
using Lib.Engine.ClientSettings;
using Lib.Engine.Components;
using Lib.Engine.Components.GUI;
using Lib.Engine.GameData;
using Lib.Engine.UIManagement;
using System.Collections.Generic;
using UnityEngine;

namespace Game.UIControllers.Blueprints.DynamicBlueprintsDialog
{
    class BlueprintsDialogController : global::Game.UIControllers.MultiStoreMenu.StoreFlowDialogController, IPropertyInitialisableDialog<BlueprintsInitData>
    {
        /// <summary>
        /// Client setting key holding the last open tab as an int. It is written on destroy and
        /// read by SetInitialTab when no launch tab or target is given.
        /// </summary>
        private const string BLUEPRINTS_SETTINGS_SAVED_TAB = "dialog.blueprints.tab";

        [SerializeField]
        private DynamicTaldevexTableComponent m_BlueprintsTaldevexTable;

        [SerializeField]
        private TableSortComponent m_BlueprintsTableSort;

        [SerializeField]
        private TabControllerComponent m_DialogTabs;

        /// <summary>
        /// In this class only its count is read, to size mTabScrollPos, so it must cover every
        /// BlueprintTabs value used as an index.
        /// </summary>
        [SerializeField]
        private List<BlueprintTabs> m_TabOrder;

        private int mLaunchTab;
        /// <summary>
        /// Full context path of a blueprint to show and select. It also chooses the first tab, and
        /// while set it stops tab switches from restoring saved scroll positions.
        /// </summary>
        private string mTargetBlueprintContextPath;

        /// <summary>
        /// Current blueprint feature version; items whose own blueprintVersion is higher are left
        /// out of the lists.
        /// </summary>
        private int mBlueprintVersion;

        private BlueprintTabs mCurrentTab;
        /// <summary>
        /// Set before each launch-time fill so ScrollBlueprintsTableAndSelect makes one attempt to
        /// jump to the target. It is cleared after that attempt when a target path exists.
        /// </summary>
        private bool mJustLaunched;
        /// <summary>
        /// Scroll position per tab, indexed by the tab's enum value.
        /// </summary>
        private float[] mTabScrollPos;

        /// <summary>
        /// Each list holds "objects.&lt;code&gt;" context paths and is rebuilt on each InitDialog.
        /// </summary>
        private List<string> mHullsList;
        private List<string> mWeaponsList;
        private List<string> mArmorList;
        private List<string> mShieldsList;
        private List<string> mSpecialsList;
        private static Lib.Core.Logging.Logger log = Lib.Core.Logging.Log.GetLoggerForClass(typeof(BlueprintsDialogController));


        protected override string DialogTag { get { return "Blueprints"; } }

        public override void InitFromDebugConsole(string[] args)
        {
            base.InitFromDebugConsole(args);

            int initTab = 0;
            string targetBlueprintPath = string.Empty;
            // Optional arguments are a tab index followed by a target path; int.Parse throws on a
            // non-numeric first argument.
            if(args.Length > 0)
            {
                initTab = int.Parse(args[0]);
                if(args.Length > 1)
                {
                    targetBlueprintPath = args[1];
                }
            }

            // During base combat without full base data, a popup is shown instead of opening the
            // dialog.
            if(Singleton<global::Game.Entity.RootView>.Inst.BaseInCombat && !Singleton<global::Game.Entity.RootView>.Inst.HasFullBaseDataLoaded)
            {
                Singleton<GameEventManager>.Inst.AddPopupDialog("buabp", "/dialog.messagebox.buabp");
            }
            else
            {
                InitDialog(new BlueprintsInitData { TargetTab = initTab, TargetBlueprintContextPath = targetBlueprintPath });
            }
        }

        public void InitDialog(BlueprintsInitData data)
        {
            mLaunchTab = data.TargetTab;
            mTargetBlueprintContextPath = data.TargetBlueprintContextPath;

            // Registration first removes the handlers, so calling InitDialog again does not
            // subscribe them twice.
            RegisterControllerEvents();

            mJustLaunched = true;

            // Read before LoadBlueprints, which compares each item's version against it.
            mBlueprintVersion = Singleton<global::Game.Entity.RootView>.Inst.GetFeatureVersion("blueprint_version");

            LoadBlueprints();

            // Allocated before SetInitialTab because that method's fill may record the target's
            // scroll position into this array.
            mTabScrollPos = new float[m_TabOrder.Count];
            for (int i = 0; i < mTabScrollPos.Length; ++i)
            {
                mTabScrollPos[i] = 0.0f;
            }

            SetInitialTab();

            UpdateCurrentFilter(mCurrentTab);
            AddCustomFilters();
            // Re-armed because SetInitialTab's fill already consumed the flag when a target is
            // set. This fill, the first one with custom filters, then jumps to and selects the
            // target again.
            mJustLaunched = true;
            UpdateTaldevexTable();
        }

        private void AddCustomFilters()
        {
            // Filters are cleared and created fresh on each call, so tab switches never stack
            // them.
            if (m_BlueprintsTableSort != null)
            {
                m_BlueprintsTableSort.ClearCustomFilters();

                // The Hull tab gets only the pieces and complete filters; other tabs also get the
                // ship filter, the base filter and the four item-type filters.
                if (mCurrentTab == BlueprintTabs.Hull)
                {
                    m_BlueprintsTableSort.AddCustomFilter(new BlueprintPiecesFilter());
                    m_BlueprintsTableSort.AddCustomFilter(new BlueprintCompleteFilter());
                }
                else
                {
                    m_BlueprintsTableSort.AddCustomFilter(new BlueprintPiecesFilter());
                    m_BlueprintsTableSort.AddCustomFilter(new BlueprintCompleteFilter());
                    m_BlueprintsTableSort.AddCustomFilter(new BlueprintShipItemsFilter());
                    m_BlueprintsTableSort.AddCustomFilter(new BlueprintBaseItemsFilter());

                    BlueprintEnergyItemsFilter energyFilter = new BlueprintEnergyItemsFilter();
                    BlueprintExplosiveItemsFilter explosiveFilter = new BlueprintExplosiveItemsFilter();
                    BlueprintProjectileItemsFilter projectileFilter = new BlueprintProjectileItemsFilter();
                    BlueprintAlienItemsFilter alienFilter = new BlueprintAlienItemsFilter();

                    // Each type filter gets the other three so its Filter can read their Selected
                    // flags. For example, the projectile filter consults energy, explosive and
                    // alien for a paired "grav" category.
                    energyFilter.Init(explosiveFilter, projectileFilter, alienFilter);
                    explosiveFilter.Init(energyFilter, projectileFilter, alienFilter);
                    projectileFilter.Init(energyFilter, explosiveFilter, alienFilter);
                    alienFilter.Init(energyFilter, explosiveFilter, projectileFilter);

                    m_BlueprintsTableSort.AddCustomFilter(energyFilter);
                    m_BlueprintsTableSort.AddCustomFilter(explosiveFilter);
                    m_BlueprintsTableSort.AddCustomFilter(projectileFilter);
                    m_BlueprintsTableSort.AddCustomFilter(alienFilter);
                }
            }
        }

        private void RegisterControllerEvents()
        {
            DeregisterControllerEvents();
            Singleton<global::Game.Entity.RootView>.Inst.OnBaseCombatStateChanged += HandleOnBaseCombatStateChanged;
            if (m_DialogTabs != null)
            {
                m_DialogTabs.OnTabEnabled += HandleOnDialogTabSelected;
            }
            if(m_BlueprintsTableSort != null)
            {
                m_BlueprintsTableSort.OnFiltersChanged += HandleOnBlueprintsSortChanged;
            }
        }

        private void DeregisterControllerEvents()
        {
            Singleton<global::Game.Entity.RootView>.Inst.OnBaseCombatStateChanged -= HandleOnBaseCombatStateChanged;
            if (m_DialogTabs != null)
            {
                m_DialogTabs.OnTabEnabled -= HandleOnDialogTabSelected;
            }
            if (m_BlueprintsTableSort != null)
            {
                m_BlueprintsTableSort.OnFiltersChanged -= HandleOnBlueprintsSortChanged;
            }
        }

        private void SaveTableSortSettings()
        {
            // Settings are saved only once the table has initialised.
            if (m_BlueprintsTableSort != null && m_BlueprintsTaldevexTable != null && m_BlueprintsTaldevexTable.Initialised)
            {
                m_BlueprintsTableSort.SaveSettings();
            }
        }

        private void UpdateCurrentFilter(BlueprintTabs tab)
        {
            if(m_BlueprintsTableSort != null)
            {
                // Each tab maps to its own name on the sort component. An unknown tab keeps the
                // previous name and only logs a warning.
                switch(tab)
                {
                    case BlueprintTabs.Hull:
                        m_BlueprintsTableSort.CurrentSelectedFilters = "hulls";
                        break;
                    case BlueprintTabs.Weapon:
                        m_BlueprintsTableSort.CurrentSelectedFilters = "weapons";
                        break;
                    case BlueprintTabs.Armor:
                        m_BlueprintsTableSort.CurrentSelectedFilters = "armor";
                        break;
                    case BlueprintTabs.Shield:
                        m_BlueprintsTableSort.CurrentSelectedFilters = "shields";
                        break;
                    case BlueprintTabs.Special:
                        m_BlueprintsTableSort.CurrentSelectedFilters = "specials";
                        break;
                    default:
                        log.Warn("No filter settings will be saved.");
                        break;
                }
            }
        }

        protected override void OnTaldevexDestroy()
        {
            // Saves the tab as its int value, which SetInitialTab casts back on the next open.
            // Handlers are removed before the base teardown runs.
            Singleton<ClientSettingsManager>.Inst.SetSetting(BLUEPRINTS_SETTINGS_SAVED_TAB, (int)mCurrentTab);
            SaveTableSortSettings();
            DeregisterControllerEvents();

            base.OnTaldevexDestroy();
        }

        private void LoadBlueprints()
        {
            string[] blueprintsArray = Singleton<global::Game.Entity.RootView>.Inst.BlueprintsList();
            string[] eventBlueprints = Singleton<global::Game.Entity.RootView>.Inst.EventBlueprints();

            mHullsList = new List<string>();
            mWeaponsList = new List<string>();
            mArmorList = new List<string>();
            mShieldsList = new List<string>();
            mSpecialsList = new List<string>();
            // Regular blueprints are added before event blueprints. A code present in both arrays
            // is added twice, since the lists don't check for duplicates.
            for (int i = 0; i < blueprintsArray.Length; ++i)
            {
                AssignBlueprintToTab(blueprintsArray[i]);
            }

            for (int i = 0; i < eventBlueprints.Length; ++i)
            {
                AssignBlueprintToTab(eventBlueprints[i]);
            }
        }

        private void AssignBlueprintToTab(string blueprintCode)
        {
            // Example: code "X" gives the path "objects.X", and that string is what the lists and
            // the target path are compared against.
            string blueprintContext = "objects." + blueprintCode;
            Context blueprintObjectContext = Context.Root.Get(blueprintContext);
            string blueprintCategory = blueprintObjectContext.GetValueOrElse("finalItemType.invCategory", string.Empty);
            // A missing dependsOn reads as "None", so only items whose dependency contains
            // Unobtainium are skipped.
            bool labUnlockLimited = blueprintObjectContext.GetValueOrElse("finalItemType.dependsOn", "None").Contains("Unobtainium");
            if(labUnlockLimited == false)
            {
                switch (blueprintCategory)
                {
                    case "Hull":
                        AddItemToBlueprintList(mHullsList, blueprintObjectContext, blueprintContext);
                        break;
                    // Formations share the hull list, matching ParseCategoryDataToTab.
                    case "Formation":
                        AddItemToBlueprintList(mHullsList, blueprintObjectContext, blueprintContext);
                        break;
                    case "Weapon":
                        AddItemToBlueprintList(mWeaponsList, blueprintObjectContext, blueprintContext);
                        break;
                    case "Armor":
                        AddItemToBlueprintList(mArmorList, blueprintObjectContext, blueprintContext);
                        break;
                    case "Shield":
                        AddItemToBlueprintList(mShieldsList, blueprintObjectContext, blueprintContext);
                        break;
                    case "Special":
                        AddItemToBlueprintList(mSpecialsList, blueprintObjectContext, blueprintContext);
                        break;
                    // Unknown or missing categories are logged and dropped.
                    default:
                        log.Warn("Unknown Blueprint Type: ", blueprintCategory, " for context path ", blueprintContext);
                        break;
                }
            }
        }

        private void AddItemToBlueprintList(List<string> itemList, Context currentContext, string contextPath)
        {
            // An item without blueprintVersion defaults to the current version and is kept. With
            // feature version 3, an item at version 4 is dropped and one at version 3 is kept.
            int currentBlueprintItemVersionCode = currentContext.GetValueOrElse("blueprintVersion", mBlueprintVersion);
            if (mBlueprintVersion >= currentBlueprintItemVersionCode)
            {
                itemList.Add(contextPath);
            }
        }

        private BlueprintTabs ParseCategoryDataToTab(string category)
        {
            switch(category)
            {
                case "Hull":
                    return BlueprintTabs.Hull;
                case "Formation":
                    return BlueprintTabs.Hull;
                case "Weapon":
                    return BlueprintTabs.Weapon;
                case "Armor":
                    return BlueprintTabs.Armor;
                case "Shield":
                    return BlueprintTabs.Shield;
                case "Special":
                    return BlueprintTabs.Special;
                // Unknown or empty categories fall back to the Hull tab.
                default:
                    return BlueprintTabs.Hull;
            }
        }

        private void SetInitialTab()
        {
            // Precedence runs as follows: a launch tab above 0 with no target, then the target's
            // category, then the saved setting. A launch tab of 0 with no target therefore uses
            // the saved tab, and any target overrides the launch tab.
            if(mLaunchTab > 0 && string.IsNullOrEmpty(mTargetBlueprintContextPath))
            {
                mCurrentTab = (BlueprintTabs)mLaunchTab;
                if(m_DialogTabs != null)
                {
                    m_DialogTabs.SetTab(mLaunchTab);
                }
            }
            else if(!string.IsNullOrEmpty(mTargetBlueprintContextPath))
            {
                // The target's tab comes from its finalItemType.invCategory; a missing category
                // lands on Hull through the fallback.
                Context objectContext = Context.Root.Get(mTargetBlueprintContextPath);
                string category = objectContext.GetValueOrElse("finalItemType.invCategory", string.Empty);
                mCurrentTab = ParseCategoryDataToTab(category);
                if(m_DialogTabs != null)
                {
                    m_DialogTabs.SetTab((int)mCurrentTab);
                }
            }
            else
            {
                int savedTab = Singleton<ClientSettingsManager>.Inst.GetSettingOrElse(BLUEPRINTS_SETTINGS_SAVED_TAB, 0);
                // The saved integer is cast unchecked, so a stored value outside the enum reaches
                // UpdateTaldevexTable's error branch.
                mCurrentTab = (BlueprintTabs)(savedTab);
                if (m_DialogTabs != null)
                {
                    m_DialogTabs.SetTab(savedTab);
                }
            }
            UpdateCurrentFilter(mCurrentTab);
            // Within InitDialog this fill runs before AddCustomFilters, so it uses whatever
            // filters the sort component already held.
            mJustLaunched = true;
            UpdateTaldevexTable();
        }

        private void HandleOnDialogTabSelected(string tabName)
        {
            // Re-selecting the shown tab does nothing, which avoids a save and rebuild. Tab names
            // are compared against the enum names.
            if(mCurrentTab.ToString() == tabName)
            {
                return;
            }
            SaveTableSortSettings();
            if(m_BlueprintsTaldevexTable != null)
            {
                // Stores the leaving tab's scroll position before mCurrentTab changes.
                mTabScrollPos[(int)mCurrentTab] = m_BlueprintsTaldevexTable.ScrollPosition;
            }
            switch (tabName)
            {
                case "Hull":
                    mCurrentTab = BlueprintTabs.Hull;
                    break;
                case "Weapon":
                    mCurrentTab = BlueprintTabs.Weapon;
                    break;
                case "Armor":
                    mCurrentTab = BlueprintTabs.Armor;
                    break;
                case "Shield":
                    mCurrentTab = BlueprintTabs.Shield;
                    break;
                case "Special":
                    mCurrentTab = BlueprintTabs.Special;
                    break;
                // An unknown name keeps the current tab but still rebuilds the filters and refills
                // the table.
                default:
                    log.Error("Unknown Tab: ", tabName);
                    break;
            }
            UpdateCurrentFilter(mCurrentTab);
            AddCustomFilters();
            UpdateTaldevexTable();

            // Saved scroll is restored only when no target path was given, since the target path
            // stays set until the next InitDialog.
            if (m_BlueprintsTaldevexTable != null && string.IsNullOrEmpty(mTargetBlueprintContextPath))
            {
                m_BlueprintsTaldevexTable.ScrollPosition = mTabScrollPos[(int)mCurrentTab];
                m_BlueprintsTaldevexTable.OnDataUpdated(true);
            }
        }

        private void HandleOnBaseCombatStateChanged(bool baseInCombat)
        {
            // Entering combat closes the dialog; leaving combat does nothing.
            if(baseInCombat)
            {
                CloseAll();
            }
        }

        private void HandleOnBlueprintsSortChanged(bool isManual)
        {
            // Any filter change, manual or not, refills the table from the full list.
            UpdateTaldevexTable();
        }

        private void UpdateTaldevexTable()
        {
            if(m_BlueprintsTaldevexTable != null)
            {
                // The table is cleared first so the tab's list replaces the previous rows.
                m_BlueprintsTaldevexTable.Clear(true);
                switch(mCurrentTab)
                {
                    case BlueprintTabs.Hull:
                        AddTaldevexTableItems(mHullsList);
                        break;
                    case BlueprintTabs.Weapon:
                        AddTaldevexTableItems(mWeaponsList);
                        break;
                    case BlueprintTabs.Armor:
                        AddTaldevexTableItems(mArmorList);
                        break;
                    case BlueprintTabs.Shield:
                        AddTaldevexTableItems(mShieldsList);
                        break;
                    case BlueprintTabs.Special:
                        AddTaldevexTableItems(mSpecialsList);
                        break;
                    default:
                        log.Error("Invalid current tab selected. Tab: ", mCurrentTab, " of index ", (int)mCurrentTab);
                        break;
                }
            }
        }

        private void AddTaldevexTableItems(List<string> itemList)
        {
            if (m_BlueprintsTableSort != null)
            {
                // Filters are scraped from the full list before sorting. TotalNonFilteredItems
                // gets the full count, while only the sorted, possibly filtered, list is shown.
                m_BlueprintsTableSort.ScrapeFilters(itemList);
                List<string> sortedList = m_BlueprintsTableSort.SortList(itemList);
                m_BlueprintsTaldevexTable.TotalNonFilteredItems = itemList.Count;
                m_BlueprintsTaldevexTable.AddItems(sortedList, true);
                ScrollBlueprintsTableAndSelect(sortedList);
            }
            else
            {
                // Without a sort component the raw list is shown unsorted.
                m_BlueprintsTaldevexTable.AddItems(itemList, true);
                ScrollBlueprintsTableAndSelect(itemList);
            }
        }

        private void ScrollBlueprintsTableAndSelect(List<string> itemList)
        {
            if(mJustLaunched && m_BlueprintsTaldevexTable != null && !string.IsNullOrEmpty(mTargetBlueprintContextPath))
            {
                // The match is an exact path comparison. FindIndex gives -1 when the target is
                // filtered out or belongs to another tab; then no jump happens, but the flag is
                // still cleared.
                int index = itemList.FindIndex(item => item.Equals(mTargetBlueprintContextPath));
                if(index >= 0 && index < itemList.Count)
                {
                    m_BlueprintsTaldevexTable.JumpToItem(index, DynamicTaldevexTableComponent.Alignment.CENTRE);
                    m_BlueprintsTaldevexTable.OnItemClicked(m_BlueprintsTaldevexTable.GetDataObjectWithId(index), itemList[index]);
                    mTabScrollPos[(int)mCurrentTab] = m_BlueprintsTaldevexTable.ScrollPosition;
                }
                mJustLaunched = false;
            }
        }
    }

    class BlueprintsInitData : DialogInitProperties
    {
        /// <summary>
        /// Cast to BlueprintTabs; only values above 0 take effect, and only when no target path is
        /// set.
        /// </summary>
        public int TargetTab
        {
            get { return targetTab; }
            set { targetTab = value; }
        }

        /// <summary>
        /// Full context path such as "objects.&lt;code&gt;". It must equal a list entry exactly to
        /// be jumped to and selected.
        /// </summary>
        public string TargetBlueprintContextPath
        {
            get { return targetBlueprintContextPath; }
            set { targetBlueprintContextPath = value; }
        }

        private string targetBlueprintContextPath;
        private int targetTab;
    }
}
