/*
 * Runs the resources tab of the store dialog. On Start, if a StoreController exists, it closes the
 * store when open, subscribes, and opens it again. Otherwise it waits for the root view's
 * store-ready event, requests the store through base comms, and shows the loading sprite. Loaded
 * store data reveals the content and refreshes its context, and updates from the bind dispatch
 * trigger a store reload. The table starts invisible, and Update repositions the layout over a few
 * frames before making it visible. Destruction removes all subscriptions and closes the store.
 */
namespace Game.UIControllers.StoreDialog.Components.ResourcesProtection
{
    using global::Game.Controllers.Base;
    using global::Game.Entity;
    using global::Game.UIControllers.Common.Tab;
    using Lib.Core.Process;
    using Lib.Core.Utils;
    using Lib.Engine.Components;
    using Lib.Engine.GameData;
    using UnityEngine;

    /// <summary>
    /// Handles resources tab content in the store dialog. 
    /// </summary>
    public sealed class ResourcesTabContent : TabContent
    {
        #region Attributes
                
        /// <summary>
        /// The tab content to show
        /// </summary>
        public GameObject mContent;

        /// <summary>
        /// The logo to show when loading
        /// </summary>
        public GameObject mLoadingSprite;

        /// <summary>
        /// The table containing the storeitem
        /// </summary>
        /// InspectorHelper: storeitem table
        [SerializeField]
        private GameObject mTable;

        /// <summary>
        /// Its bind updates call ReloadStore, which asks the store to refresh its data.
        /// </summary>
        public ContextBindDispatchComponent mBindDispatch;
        
        private StoreController mStoreController = null;
        /// <summary>
        /// Set while a reload is pending or while StoreDataLoaded runs, so ReloadStore ignores bind
        /// updates until StoreDataLoaded finishes.
        /// </summary>
        private bool mReloadingStore = false;
        /// <summary>
        /// Frame counter for the delayed reposition in Update; it is never reset, so the sequence
        /// runs once per component lifetime.
        /// </summary>
        private int mRepositionCounter = 0;

        /// <summary>
        /// A value of -1 means the buy-coins button has not been clicked yet.
        /// </summary>
        private float mBuyCoinsSpamProtectionTime = -1;
        #endregion

        #region Public methods
                
        private void Start()
        {            
            mStoreController = Singleton<RootView>.Inst.BaseControl.FindFirstObj<StoreController>();
            if (mStoreController != null)
            {
                // Closing an already open store first means the OpenStore call below acts on a
                // closed store.
                if (mStoreController.IsOpen)
                {
                    mStoreController.CloseStore();
                }

                // Subscribing before OpenStore lets the tab catch a data-loaded event raised by
                // opening.
                RegisterToStoreControllerEvents();
                RegisterToBindDispatchEvents();
                mStoreController.OpenStore();

                mLoadingSprite.SetActive(false);
            }
            else
            {
                // Removing before adding avoids a double subscription if Start runs for a second
                // instance.
                Singleton<RootView>.Inst.OnStoreReady -= HandleOnStoreReady;
                Singleton<RootView>.Inst.OnStoreReady += HandleOnStoreReady;
                Singleton<RootView>.Inst.BaseComms.Store();

                mLoadingSprite.SetActive(true);
                mContent.SetActive(false);
            }

            if(mTable != null)
            {
                // The table is hidden until Update has repositioned it; without a table there is
                // nothing to lay out, so Update is disabled.
                mTable.GetComponent<UIWidget>().alpha = 0;
            }
            else
            {
                this.enabled = false;
            }
        }

        /// <summary>
        /// Counter values 0 and 1 only count, 2 and 3 also reposition, and at 4 the table becomes
        /// visible and Update stops, which is two waiting frames, two layout passes and then the
        /// reveal.
        /// </summary>
        void Update()
        {
            if(mRepositionCounter > 3)
            {
                if (mTable != null)
                {
                    mTable.GetComponent<UIWidget>().alpha = 1;
                }
                this.enabled = false;                
            }
            else if (mRepositionCounter > 1)
            {
                Reposition();
                mRepositionCounter++;
            }
            else
            {
                mRepositionCounter++;
            }
        }

        /// <summary>
        /// Stretchers are updated first, then widget anchors, then every nested table, and finally
        /// the root table is flagged to reposition.
        /// </summary>
        private void Reposition()
        {
            if (mTable != null)
            {
                var stretchers = mTable.GetComponentsInChildren<UIStretch>();
                foreach (var stretcher in stretchers)
                {
                    stretcher.UpdateNow();
                }

                var widgets = mTable.GetComponentsInChildren<UIWidget>();
                foreach (var widget in widgets)
                {
                    widget.UpdateAnchors();
                }

                var tables = mTable.GetComponentsInChildren<UITable>();
                foreach (var table in tables)
                {
                    table.repositionNow = true;
                }

                mTable.GetComponent<UITable>().repositionNow = true;
            }
        }

        private void HandleOnStoreReady()
        {
            // The controller may not have existed at Start, so it is searched for again once the
            // store is ready.
            if (mStoreController == null)
            {
                mStoreController = Singleton<RootView>.Inst.BaseControl.FindFirstObj<StoreController>();
            }

            if (mStoreController != null)
            {
                // Unsubscribes once the controller is found; if it is still missing, the tab stays
                // subscribed and tries again on the next ready event.
                Singleton<RootView>.Inst.OnStoreReady -= HandleOnStoreReady;

                RegisterToStoreControllerEvents();
                RegisterToBindDispatchEvents();
                
                // Called directly because the store data is already available when this event
                // fires.
                StoreDataLoaded();
            }
        }
        
        protected override void OnTaldevexDestroy()
        {
            Singleton<RootView>.Inst.OnStoreReady -= HandleOnStoreReady;
            ClearBindDispatchEvents();
            

            if (mStoreController != null)
            {
                ClearStoreControllerEvents();
                // Closes the store that Start or the ready path opened.
                mStoreController.CloseStore();                            
            }

            base.OnTaldevexDestroy();
        }
        #endregion

        #region Private/Protected methods 
        private void RegisterToStoreControllerEvents()
        {
            if (mStoreController == null)
            {
                return;
            }

            // Clears first so the data-loaded handler is attached at most once.
            ClearStoreControllerEvents();
            mStoreController.OnStoreDataLoaded += StoreDataLoaded;
        }

        private void ClearStoreControllerEvents()
        {
            if (mStoreController == null)
            {
                return;
            }

            mStoreController.OnStoreDataLoaded -= StoreDataLoaded;
        }

        private void RegisterToBindDispatchEvents()
        {
            if (mBindDispatch == null)
            {
                return;
            }

            // Clears first; StoreDataLoaded calls this again on the first load, and the clear
            // keeps that from adding a second handler.
            ClearBindDispatchEvents();
            mBindDispatch.OnBindUpdate += ReloadStore;
        }

        private void ClearBindDispatchEvents()
        {
            if (mBindDispatch == null)
            {
                return;
            }

            mBindDispatch.OnBindUpdate -= ReloadStore;
        }
        #endregion

        #region Private/Private Methods
        
        /// <summary>
        /// Called on the Buy Coins Button of the store item for coins
        /// </summary>
        public void OnBuyCoinsButtonClick()
        {

            // One-second throttle: a click at 10.0 sets the gate to 11.0, a click at 10.5 is
            // ignored, and a click at 11.0 opens the dialog again.
            if (mBuyCoinsSpamProtectionTime < 0f || Time.time >= mBuyCoinsSpamProtectionTime)
            {
                mBuyCoinsSpamProtectionTime = Time.time + 1.0f;
                Singleton<GameEventManager>.Inst.OpenBuyCoinsDialog();
            }
        }
        
        private void StoreDataLoaded()
        {
            // Holding the flag while the context refreshes makes any bind updates it triggers skip
            // ReloadStore.
            mReloadingStore = true;
            // The first load swaps the loading sprite for the content; later loads only refresh
            // the context.
            if (!mContent.activeSelf)
            {
                mLoadingSprite.SetActive(false);
                mContent.SetActive(true);
                mContextPath.RefreshContext();
                RegisterToBindDispatchEvents();
            }
            else
            {
                mContextPath.RefreshContext();
            }
            mReloadingStore = false;
        }

        /// <summary>
        /// Runs only after the controller is found, since the dispatch is registered only at that
        /// point; the flag stays set until the resulting StoreDataLoaded clears it.
        /// </summary>
        private void ReloadStore(Context context)
        {
            //Refresh the store to see if there is any item that is not purchased.
            if (!mReloadingStore)
            {
                mReloadingStore = true;
                mStoreController.StoreDataChanged();
                mStoreController.OpenStore();   
            }
        }
        #endregion
    }
        
}
