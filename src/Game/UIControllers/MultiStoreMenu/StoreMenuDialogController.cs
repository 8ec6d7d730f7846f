/*
 * Builds the store menu as a table of store pages drawn from two sources. The first is item market
 * categories that have a visual type and are enabled. The second is entries in the dialog
 * context's storePages list whose /dialog.storePages definition has both a visual type and a
 * prefab. InitDialog prepares the dialog context, subscribes to the store-ready and item-selected
 * events and asks BaseComms for the store. The table is filled on OnShow, filled again when the
 * store-ready event arrives while the dialog is waiting for it, and refilled whenever the bind
 * component sees a category's enabled flag change. After each fill the init data's scroll or open
 * target is applied, and selecting a page either opens a dedicated dialog or queues the page's own
 * prefab.
 */
#region Using

using System;
using System.Collections.Generic;

using Game.Entity;
using Game.UIControllers.Blueprints;
using Game.UIControllers.ItemMarket.InitData;

using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Components;
using Lib.Engine.Components.GUI;
using Lib.Engine.GameData;
using Lib.Engine.UIManagement;

using UnityEngine;

#endregion // Using

namespace Game.UIControllers.MultiStoreMenu
{
    /// <summary>
    /// Controller for the store dialog.
    /// </summary>
	internal class StoreMenuDialogController : StoreFlowDialogController, IPropertyInitialisableDialog<StoreMenuInitData>
	{
        #region Fields

        /// <summary>
        /// Shared logger, used here only for the remote error raised when a selection delivers data
        /// of the wrong type.
        /// </summary>
        private static readonly Lib.Core.Logging.Logger log = Log.GetLoggerForClass(typeof(StoreMenuDialogController));

        /// <summary>
        /// Its rows are the StorePageItemData list built by AddEntriesToTaldevexTable, and its
        /// OnItemSelected event drives page selection.
        /// </summary>
        [SerializeField]
        private DynamicTaldevexTableComponent m_StoreTable;
        /// <summary>
        /// InitDialog points this at /dialog.StoreMenu, and its full context path becomes the
        /// prefix of every store page path; mDialogContext is only assigned when this component is
        /// present.
        /// </summary>
        [SerializeField]
        private ContextPathComponent m_PathComponent;
        /// <summary>
        /// Receives the category paths on every rebuild and holds a reference back to this
        /// controller so that it can trigger rebuilds.
        /// </summary>
        [SerializeField]
        private StoreMenuItemMarketEnabledBindComponent m_MarketEnabledBindComponent;

        /// <summary>
        /// Context holding isValid, requiresAmber and the storePages list that the table is built
        /// from.
        /// </summary>
        private Context mDialogContext;
        private StoreMenuInitData mInitData;
        /// <summary>
        /// Set when a store request is sent, and cleared by the first store-ready event, which is
        /// the only one that rebuilds the table.
        /// </summary>
        private bool mWaitingForStoreReady;
        /// <summary>
        /// Stops the open target from being opened again on later rebuilds; InitDialog resets it so
        /// each initialisation can open it once.
        /// </summary>
        private bool mOpenTargetHandled;

        #endregion // Fields

        #region Properties

        protected override string DialogTag
        {
            get
            {
                return "StoreMenu";
            }
        }

        #endregion // Properties

        #region Dialog Methods

        /// <summary>
        /// The path and context are set up before anything reads mDialogContext, and events are
        /// registered before the store request so the store-ready handler is already attached when
        /// a reply comes.
        /// </summary>
        public void InitDialog(StoreMenuInitData data)
        {
            if (m_PathComponent != null)
            {
                m_PathComponent.Path = "/dialog.StoreMenu";
                mDialogContext = Context.Root.Get(m_PathComponent.FullContextPath);
                // isValid stays 0 until HandleOnStoreReady sets it to 1; requiresAmber stays 0
                // until a page is selected.
                mDialogContext["isValid"] = 0;
                mDialogContext["requiresAmber"] = 0;

            }

            mInitData = data;
            mOpenTargetHandled = false;
            RegisterEvents();

            // Without BaseComms no request is sent and the waiting flag is not set here, so a
            // later store-ready event only marks the context valid.
            if (Singleton<RootView>.Inst.BaseComms != null)
            {
                Singleton<RootView>.Inst.BaseComms.Store();
                mWaitingForStoreReady = true;
            }

            // Gives the bind component its callback target, so that a change to a bound enabled
            // flag calls AddEntriesToTaldevexTable.
            m_MarketEnabledBindComponent.StoreMenuController = this;
        }

        /// <summary>
        /// The table is filled before the base show runs, using whatever category and page data
        /// exists now; it is rebuilt once the store is ready.
        /// </summary>
        protected override void OnShow()
        {
            AddEntriesToTaldevexTable();
            base.OnShow();
        }

        /// <summary>
        /// Handlers are detached before base destruction so that neither the singleton nor the
        /// table keeps calling into a destroyed dialog.
        /// </summary>
        protected override void OnTaldevexDestroy()
        {
            UnregisterEvents();
            base.OnTaldevexDestroy();
        }

        /// <summary>
        /// Unsubscribing first means repeated InitDialog calls leave exactly one handler on each
        /// event, because removing a delegate that is not attached does nothing.
        /// </summary>
        private void RegisterEvents()
        {
            UnregisterEvents();
            Singleton<RootView>.Inst.OnStoreReady += HandleOnStoreReady;

            if (m_StoreTable != null)
            {
                m_StoreTable.OnItemSelected += HandleOnItemSelected;
            }
        }

        private void UnregisterEvents()
        {
            Singleton<RootView>.Inst.OnStoreReady -= HandleOnStoreReady;

            if (m_StoreTable != null)
            {
                m_StoreTable.OnItemSelected -= HandleOnItemSelected;
            }
        }

        private void HandleOnStoreReady()
        {
            if (m_PathComponent != null)
            {
                // Guarded by the path component because mDialogContext is only assigned when that
                // component exists.
                mDialogContext["isValid"] = 1;
            }
            if (mWaitingForStoreReady)
            {
                AddEntriesToTaldevexTable();
                mWaitingForStoreReady = false;
            }
        }

        /// <summary>
        /// Collects two lists: page items to show, and every category path that has a visual type,
        /// which the bind component watches. Items are sorted and pushed into the table, then the
        /// init targets are applied, so a rebuild replaces all rows.
        /// </summary>
        public void AddEntriesToTaldevexTable()
        {
            List<StorePageItemData> storePageContextPaths = new List<StorePageItemData>();

            List<string> pageContextPaths = new List<string>();

            // Add the item market as a store page, if it is enabled
            if (Singleton<RootView>.Inst.BaseControl.ItemMarket != null)
            {
                // Category entries sit under the item market context's "cat" map; when that map is
                // missing, only the storePages entries are shown.
                ContextMap categoryMap = Singleton<RootView>.Inst.BaseControl.ItemMarket.CurrentContext.Exists("cat") as ContextMap;
                if (categoryMap != null)
                {
                    foreach (string category in categoryMap.Keys)
                    {
                        Context categoryContext = categoryMap.Get(category);
                        string categoryVisType = string.Empty;
                        // Categories without a visType are skipped completely: they are neither
                        // shown nor watched for enable changes.
                        if (categoryContext.TryGetValue("visType", out categoryVisType) && !string.IsNullOrEmpty(categoryVisType))
                        {
                            // For example, a FullContextStr of "market" and a category of
                            // "weapons" give "/market.cat.weapons".
                            string itemMarketContextPath = StringUtil.EmptyStringBuilder.Append('/').Append(Singleton<RootView>.Inst.BaseControl.ItemMarket.FullContextStr).Append(".cat.").Append(category).ToString();
                            string itemMarket = "/dialog.marketCategoryThemes." + categoryVisType;
                            string title = categoryContext.GetValueOrElse("key", string.Empty);
                            // A missing sortOrder defaults to int.MaxValue, so such pages sort
                            // after every page that has an order.
                            int sortOrder = categoryContext.GetValueOrElse("sortOrder", int.MaxValue);
                            // Only a stored value of exactly 1 counts as enabled.
                            bool enabled = categoryContext.GetValueOrElse("enabled", 0) == 1;

                            if (enabled)
                            {
                                // Ends with the "ItemMarket" override, which StorePageItemSelected
                                // matches to open the item market instead of queuing this prefab.
                                StorePageItemData item = new StorePageItemData(title, itemMarketContextPath, itemMarket, "GameAssets/UI/Prefabs/Desktop/ItemMarketV2/ItemMarket-Dialog.prefab", title, sortOrder, "MarketItem", true, "ItemMarket");
                                storePageContextPaths.Add(item);
                            }
                            // Added even when the category is disabled, so enabling it later
                            // triggers the bind component and a rebuild that shows it.
                            pageContextPaths.Add(itemMarketContextPath);
                        }
                    }
                }
            }

            if (m_MarketEnabledBindComponent != null)
            {
                m_MarketEnabledBindComponent.SetBindString(pageContextPaths);
            }

            // Store pages come from the dialog context's storePages list; when it is absent, only
            // market categories are shown.
            ContextList storePageList = mDialogContext.Exists("storePages") as ContextList;
            
            if(storePageList !=null)
            {
                foreach(KeyValuePair<int, object> page in storePageList.GetKeyValueIterator())
                {
                    Context pageContext = page.Value as Context;
                    if (pageContext != null)
                    {
                        string store = pageContext.GetValueOrElse("type", string.Empty);
                        Context storePageContext = Context.Root.Exists("/dialog.storePages." + store) as Context;
                        // hasNew is cleared on every page entry before its definition is checked,
                        // including entries that are then skipped.
                        pageContext["hasNew"] = 0;
                        if (storePageContext != null)
                        {
                            string visualTypeContextPath = string.Empty;
                            string resourcePath = string.Empty;
                            // A page is dropped unless its definition has both a non-empty
                            // visualType and a non-empty prefab.
                            if(storePageContext.TryGetValue("visualType", out visualTypeContextPath) &&
                                !string.IsNullOrEmpty(visualTypeContextPath) &&
                                storePageContext.TryGetValue("prefab", out resourcePath) && 
                                !string.IsNullOrEmpty(resourcePath))
                            {
                                // The row path uses the list key, for example "<full
                                // path>.storePages.3" for key 3.
                                string storePageContextPath = StringUtil.EmptyStringBuilder.Append(m_PathComponent.FullContextPath).Append(".storePages.").Append(page.Key).ToString();
                                string theme = "/dialog.marketCategoryThemes." + visualTypeContextPath;
                                // Sort order and type come from the page entry, while the tag,
                                // requiresAmber and override come from the shared definition.
                                int sortOrder = pageContext.GetValueOrElse("sortOrder", int.MaxValue);
                                string tag = storePageContext.GetValueOrElse("dialogTag", string.Empty);
                                bool requiresAmber = storePageContext.GetValueOrElse("requiresAmber", 0) == 1;
                                string dialogOpenOverride = storePageContext.GetValueOrElse("dialogOpenOverride", string.Empty);
                                string type = pageContext.GetValueOrElse("type", string.Empty);

                                StorePageItemData item = new StorePageItemData(type, storePageContextPath, theme, resourcePath, string.Empty, sortOrder, tag, requiresAmber, dialogOpenOverride);

                                storePageContextPaths.Add(item);
                            }
                        }
                    }
                }
            }
            // Sorts ascending by SortOrder; List.Sort is not stable, so pages with equal orders
            // can appear in any relative order.
            storePageContextPaths.Sort((StorePageItemData a, StorePageItemData b) => a.SortOrder.CompareTo(b.SortOrder));

            m_StoreTable.Clear(true);
            m_StoreTable.AddItems(storePageContextPaths, false);

            // Called after the rows are replaced so that the table refreshes its display, and the
            // init targets are then applied to the final sorted list, so found indices match table
            // rows.
            m_StoreTable.OnDataUpdated(true);
            PerformDialogInitialisationOperations(storePageContextPaths);
        }

        /// <summary>
        /// A non-empty ScrollTarget takes precedence and is applied on every rebuild, so in that
        /// case OpenTarget is never used. The open target is opened on the first rebuild that
        /// contains it: if it is missing at OnShow but present after store-ready, it opens then.
        /// </summary>
        private void PerformDialogInitialisationOperations(List<StorePageItemData> storePageContextPaths)
        {
            if (!string.IsNullOrEmpty(mInitData.ScrollTarget))
            {
                // Matches the page Type exactly, including case.
                int indexOf = storePageContextPaths.FindIndex(item => item.Type.Equals(mInitData.ScrollTarget));
                if (indexOf >= 0)
                {
                    m_StoreTable.JumpToItem(indexOf, DynamicTaldevexTableComponent.Alignment.CENTRE);
                }
            }
            else if (!mOpenTargetHandled && !string.IsNullOrEmpty(mInitData.OpenTarget))
            {
                int indexOf = storePageContextPaths.FindIndex(item => item.Type.Equals(mInitData.OpenTarget));
                if (indexOf >= 0)
                {
                    mOpenTargetHandled = true;
                    StorePageItemSelected(storePageContextPaths[indexOf]);
                }
            }
        }

        /// <summary>
        /// The path argument is not used; anything other than StorePageItemData is only logged.
        /// </summary>
        private void HandleOnItemSelected(object itemData, string path)
        {
            StorePageItemData newItemData = itemData as StorePageItemData;
            if (newItemData != null)
            {
                StorePageItemSelected(newItemData);
            }
            else
            {
                log.Remote("ERROR.StoreMenuDialogController.HandleOnItemSelected", "Item Data passed to this function was not the expected type: ", itemData == null ? "NULL" : itemData.GetType().Name);
            }
        }

        #endregion // Dialog Methods

        #region Methods

        /// <summary>
        /// Records whether the chosen page requires amber in the dialog context, then routes by
        /// override: "BuyCoins", "Blueprints" and "ItemMarket" open their own dialogs, and any
        /// other value, including empty, queues the page prefab under its dialog tag on the primary
        /// dialog layer.
        /// </summary>
        private void StorePageItemSelected(StorePageItemData data)
        {
            Context dialogContext = Context.Root.Exists("/dialog.StoreMenu") as Context;
            if(dialogContext != null)
            {
                dialogContext["requiresAmber"] = data.RequiresAmber ? 1 : 0;
            }

            switch (data.DialogOpenOverride)
            {
                case "BuyCoins":
                    Singleton<GameEventManager>.Inst.OpenBuyCoinsDialog(string.Empty, false, false);
                    break;
                case "Blueprints":
                    Singleton<UIManager>.Inst.QueueDialog(new Blueprints.DynamicBlueprintsDialog.BlueprintsInitData());
                    break;
                case "ItemMarket":
                    Singleton<UIManager>.Inst.QueueDialog(new ItemMarketInitData
                    {
                        MarketLink = data.MarketCategory,
                        ShowProprietor = false
                    });
                    break;
                default:
                    Singleton<UIManager>.Inst.QueueDialog(data.DialogTag, data.Prefab, Call<GameObject>.EmptyCall, RootView.LAYER_PRIMARY_DIALOGS, 0);
                    break;
            }
        }
        #endregion // Methods
    }
}
