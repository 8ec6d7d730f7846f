/*
 * Shows one item-market offer whose data lives in the shared context tree at the path given to
 * Init. It builds a row for each contents entry, or passes a mystery-box type to the info loader,
 * and a cost row for each resCost and consCost entry. For an offer with a single contents entry it
 * also adds the item's prerequisite rows and, for hull items, a paper doll delivered through a
 * load callback. The purchase quantity is kept both in the shared "dialog.itemmarket" context and
 * in the offer's own context, and every change goes through the Quantity setter, which recomputes
 * per-cost totals. Init must run before any button handler, because Quantity reads
 * mPurchaseQuantityContext, which stays null until then. Purchase requests go to the
 * GameEventManager singleton, and the dialog closes itself when the owning market controller
 * reports that it was disposed.
 */
using System;
using System.Text;
using UnityEngine;
using Lib.Engine.GameData;
using Lib.Core.Utils;
using Lib.Core.Logging;
using Lib.Engine.Components;
using Lib.Engine.Components.GUI;
using Lib.Core.Process;
using Game.Utils;
using Game.UIControllers.DynamicStore;
using Game.UIControllers.ShipFactory.Components;
using System.Collections.Generic;
using Lib.Engine.UIManagement;
using System.Linq;
using Game.UIControllers.MysteryBox;
using Lib.Core.Data;
using Game.Controllers.Base;

namespace Game.UIControllers.ItemMarket
{
	class PackageDetailPopupDialog : DialogController
	{
		[SerializeField]
		private GameObject m_OfferItemDisplay; // the types and items displayed by the offer controllers

        [SerializeField]
        private GameObject m_OfferCostItemDisplay; // the types and items displayed by the cost controllers
        
        [SerializeField]
        private TaldevexTableComponent m_ItemTable; // Table responsible for the item displays

        [SerializeField]
        private TaldevexTableComponent m_CostTable; // Table responsible for the item cost info

        [SerializeField]
        private GameObject m_PrereqItemPrefab;

        [SerializeField]
        private GameObject m_PrereqPrefab;
        
        [SerializeField]
        private TaldevexTableComponent m_ItemPrereqTable;

        [SerializeField]
        private GameObject m_PaperDollContainer;

        [SerializeField]
        private MysteryBoxInfoLoader m_MysteryBoxInfoLoader;

        /// <summary>
        /// Shared context node for every instance of this dialog; Init resets its purchasequantity
        /// to 1 so an earlier offer's amount does not carry over.
        /// </summary>
        private const string PURCHASE_QUANTITY_CONTEXT_PATH = "dialog.itemmarket";
		
		/// <summary>
		/// Prerequisite rows currently shown; ClearPreReqsList destroys them before a new set is
		/// added.
		/// </summary>
		private List<PrerequisiteItem> mItemPreReqList = new List<PrerequisiteItem>();
		protected GameObject mCurrentPaperDoll;
		protected HullSlotGroup mLoadingGroup;

		private static Logger log = Log.GetLoggerForClass(typeof(PackageDetailPopupDialog));

        /// <summary>
        /// Set once the disposal handler starts closing, so a second disposal notification does not
        /// call Close again.
        /// </summary>
        private bool mDisposing = false;
        private string mFullContextPath = string.Empty;
        /**
         * depth for generating items in place
         */
		private int mNextDepth = -1;

        /**
         * This function initializes the package detail view
         * @param   contextPath    the context containing the offer item data
         */
        public void Init(string contextPath, string key, ItemMarketController storeItemController)
        {
            // The shared quantity is reset before anything else runs, since the Quantity property
            // reads and writes this node.
            mPurchaseQuantityContext = Context.Root.Get(PURCHASE_QUANTITY_CONTEXT_PATH);
            mPurchaseQuantityContext["purchasequantity"] = 1;

			mFullContextPath = contextPath;
            mItemMarketController = storeItemController;
            gameObject.SetContext(mFullContextPath);
            RegisterControllerEvents();
            mCategoryId = key;

            // The offer is looked up with Exists and checked for null, so a missing offer logs and
            // closes the dialog instead of building rows.
            var itemContext = Context.Root.Exists(mFullContextPath) as Context;

            if (itemContext != null)
            {
                itemContext["purchasequantity"] = 1;
                mItemId = itemContext.GetValueOrElse("id", string.Empty);
                // A missing available entry defaults to 1000, zero is raised to 1 and a negative
                // value becomes 1000, so mMaxAvailable is at least 1 afterwards; e.g. available =
                // -1 gives 1000 and available = 0 gives 1.
                mMaxAvailable = itemContext.GetValueOrElse("available", 1000);
                if (mMaxAvailable == 0)
                {
                    mMaxAvailable = 1;
                }
                if (mMaxAvailable < 0)
                {   
                    mMaxAvailable = 1000;
                }
                // Computes the per-cost totals for quantity 1; UpdateQuantityLimitData then
                // derives the shared purchaselimit from how much more of each content item the
                // player can hold.
                UpdateCostData(itemContext);
                UpdateQuantityLimitData(itemContext);
            }
            else
            {
                // The error is logged both locally and remotely, then the method returns before
                // any rows are built.
                log.Error("Attempted to display offer for an offer that isn't in context: ", mFullContextPath, " . Closing dialog!");
                log.Remote("Error.PackageDetailPopupDialog.Init", "Attempted to display offer for an offer that isn't in context: ", mFullContextPath, " . Closing dialog!");
                this.Close();
                return;
            }
            ShowOfferDetails();
            ShowOfferCosts();
           
            // With no contents node the prerequisite panel keeps whatever active state the prefab
            // has; with two or more entries it is hidden.
            var contents = itemContext.Exists("contents") as Context;
            if (contents == null){ return; }
            mIsMultiOffer = (contents.Keys.Count() > 1);
            if(!mIsMultiOffer){
               
                // The single entry's type is read under key "0", so a one-entry offer is expected
                // to key its entry by index zero.
                string type = contents.GetValueOrElse("0.type", string.Empty);
                // If we have a valid final item, display the prereqs
                if (!string.IsNullOrEmpty(type))
                {
                    InitItemPrereqs(type);
                    var item = Context.Root.Get("objects." + type);
                    // The hull check prefers finalItemType.tag and falls back to the object's own
                    // tag; any tag containing the substring Hull loads a paper doll.
                    var finalItemTypeTag = item.GetValueOrElse("finalItemType.tag", string.Empty);
                    if (string.IsNullOrEmpty(finalItemTypeTag))
                    {
                        finalItemTypeTag = item.GetValueOrElse("tag", string.Empty);
                    }
                    if (!string.IsNullOrEmpty(finalItemTypeTag) && finalItemTypeTag.Contains("Hull"))
                    {
                        LoadPaperDoll(type);
                    }
                }
            } else {
                m_PrereqPrefab.SetActive(false);
            }
        }
		/**
         * This function Is in charge of generating item objects in place as needed or displaying
         * The information for the proper card types
         */
        private void ShowOfferDetails()
        {
            var Contents = Context.Root.Exists(mFullContextPath + ".contents") as Context;
            if (Contents == null) { return; }
			int largestNumber = 0;
            // When the first entry's final item tag is MysteryBox, the loader gets that type and
            // no per-entry rows are made, whatever other entries exist.
            bool isMysteryBox = Contents.GetValueOrElse("0.type.finalItemType.tag", string.Empty) == "MysteryBox";
            if ( isMysteryBox ) 
            {
                m_MysteryBoxInfoLoader.Init( Contents.GetValueOrElse("0.type.finalItemType.type", string.Empty) );
            } 
            else 
            {
                foreach (string key in Contents.Keys)
                {
                    // Each item row receives an absolute path of the form /<offer
                    // path>.contents.<key>.
                    string newContext = new StringBuilder().Append("/").Append(mFullContextPath).Append(".contents.").Append(key).ToString();
                    // The counter rises once per entry, giving rows named OFFER_ITEM_00,
                    // OFFER_ITEM_01 and so on.
                    CreateItem(newContext, largestNumber);
                    largestNumber++;
                }
            }
        }

        /**
         * This function is responsible for checking and displaying the costs to the user 
         */
        private void ShowOfferCosts()
        {
            // One counter spans both loops, so consumable cost rows continue the numbering; e.g.
            // two resCost keys take indices 0 and 1 and the first consCost key gets 2.
            int largestNumber = 0;

            var resourceCost = Context.Root.Exists(mFullContextPath + ".resCost") as Context;
            if (resourceCost != null)
            {
                foreach (string key in resourceCost.Keys)
                {
                    // Cost rows receive only resCost.<key> or consCost.<key>, without the offer
                    // path, unlike the absolute paths given to item rows.
                    string newContext = new StringBuilder().Append("resCost.").Append(key).ToString();
                    CreateCostItem(newContext, largestNumber);
                    largestNumber++;
                }
            }
            var usableCost = Context.Root.Exists(mFullContextPath + ".consCost") as Context;
            if (usableCost != null)
            {
                foreach (string key in usableCost.Keys)
                {
                    string newContext = new StringBuilder().Append("consCost.").Append(key).ToString();
                    CreateCostItem(newContext, largestNumber);
                    largestNumber++;
                }
            }
        }
        /**
         * this function is responsible for the creation of the new item display for each object that is to be put
         * in the package display list
         */
		private void CreateItem(string itemContext, int index)
        {

            var newItem = NGUITools.AddChild(m_ItemTable.gameObject, m_OfferItemDisplay);
            // setup new item's name
            var workingIndex = (index >= 10) ? index.ToString() : new StringBuilder().Append("0").Append(index.ToString()).ToString();
            // Indices below 10 are zero-padded to two digits, e.g. 3 becomes OFFER_ITEM_03 while
            // 12 stays OFFER_ITEM_12.
            newItem.name = new StringBuilder().Append("OFFER_ITEM_").Append(workingIndex).ToString();
            
            var itemContextInstance = Context.Root.Get(itemContext);
			// hideMore is written on the content entry before the details controller initialises
			// from that same path.
			itemContextInstance["hideMore"] = 0;
            var itemDetails = newItem.GetComponent<DynamicStoreItemDetailsController>();
            itemDetails.Init(itemContext);
            
            // The first row to be created fixes the depth; later item rows reuse it instead of
            // recomputing it from the table.
            if (mNextDepth == -1)
            {
                mNextDepth = NGUITools.CalculateNextDepth(m_ItemTable.gameObject);
            }
            NGUITools.AdjustDepth(newItem, mNextDepth);
            // The table is repositioned after every added row, not once at the end.
            m_ItemTable.Reposition();
        }
        /**
         * this object is responsible for generating the cost card display for the requested cost cards to be displayed
         */
        private void CreateCostItem(string itemContext, int index)
        {
            var newCostItem = NGUITools.AddChild(m_CostTable.gameObject, m_OfferCostItemDisplay);
            var workingIndex = (index >= 10) ? index.ToString() : new StringBuilder().Append("0").Append(index.ToString()).ToString();
            // Cost rows use the same OFFER_ITEM_ name prefix as item rows, but live in the
            // separate cost table.
            newCostItem.name = new StringBuilder().Append("OFFER_ITEM_").Append(workingIndex).ToString();
            newCostItem.SetContext(itemContext);
            if (mNextDepth == -1)
            {
                // If item rows were created first, their depth is reused here rather than one
                // computed from the cost table.
                mNextDepth = NGUITools.CalculateNextDepth(m_CostTable.gameObject);
            }
            NGUITools.AdjustDepth(newCostItem, mNextDepth);
            m_CostTable.Reposition();
        }

        /**
         * This function handles the registration and delegate assignment used as part of this controller
         */
        private void RegisterControllerEvents()
        {
            // Removing the handler before adding it means a repeated Init with the same controller
            // leaves a single subscription.
            UnregisterControllerEvents();
            if (mItemMarketController != null)
            {
                mItemMarketController.OnDisposed += OnOfferItemDisposed;
            }
            
        }
        /**
         * This function tears down the delegate suscriptions that are a part of this object.
         */
        private void UnregisterControllerEvents()
        {
            if (mItemMarketController != null)
            {
                mItemMarketController.OnDisposed -= OnOfferItemDisposed;
            }
        }
        /**
         * This function fires when te OfferController controller fires upon its destruction.
         * @remarks this is used here to check for the disposing boolean 
         */
        private void OnOfferItemDisposed()
        {
            // The flag is set before Close, so a repeated notification does not close the dialog
            // twice.
            if (mDisposing == false)
            {
                UnregisterControllerEvents();
                mDisposing = true;
                Close();
            }
        }

        /**
         * this function relies on the buttons existance in prefab form to be used 
         * but is primarily an intermediate fuction that passes on the request from 
         * the Offer controller
         */
        public void OnPurchaseClick()
        {
			// Sends the purchase with the current category, offer id and quantity, then closes;
			// OnTradeButtonClicked sends the same request but keeps the dialog open.
			Singleton<GameEventManager>.Inst.PurchaseItemFromMarket(  mCategoryId , mItemId, Quantity);
            Close();
        }

        protected override void OnTaldevexDestroy()
        {
            // On destruction only the offer's own purchasequantity goes back to 1; the shared
            // dialog node is reset by the next Init.
            var context = Context.Root.Exists(mFullContextPath) as Context;
            if (context != null)
            {
              context["purchasequantity"] = 1;
            }
            UnregisterControllerEvents();
            // Clearing the reference after unsubscribing keeps later unregister calls from
            // touching the old controller.
            mItemMarketController = null;
            base.OnTaldevexDestroy();
        }
        /**
         * This function is used as an intermediary that passes the button click on to the events manager
         * so that the request to purchase an item can be completed
         */
        public void OnTradeButtonClicked()
        {
			Singleton<GameEventManager>.Inst.PurchaseItemFromMarket( mCategoryId , mItemId, Quantity );
        }	

		// Responds to request dialog route
		public void OnAdditionalResourceButtonClick()
		{
			// Passes the full offer path rather than the category and offer id.
			Singleton<GameEventManager>.Inst.OnItemConsCostClick(mFullContextPath);
		}

		
		private ItemMarketController mItemMarketController;

		private Context mPurchaseQuantityContext;
		
		private int mMaxCanPurchase = 0;
		private bool mIsMultiOffer = false;
		/// <summary>
		/// Upper bound for the add button; Init normalises it to at least 1.
		/// </summary>
		private int mMaxAvailable = 1;
		private string mCategoryId = string.Empty;
		private string mItemId = string.Empty;
		
		/// <summary>
		/// While false, UpdateCostData skips the per-resource division and mMaxCanPurchase stays
		/// equal to mMaxAvailable.
		/// </summary>
		private bool mLimitBulkByTransactionLimits = false;
		
		public void OnAddItemButtonClick()
		{
			int currentQuantity = Quantity;
			int nextQuantity = currentQuantity + 1;
			
			// Stepping past the maximum clamps to it, e.g. at 5 with a maximum of 5 the next value
			// stays 5; Math.Max keeps the result at least 1.
			if ( nextQuantity > mMaxAvailable )
			{
				nextQuantity = Math.Max( mMaxAvailable, 1 );
			}
			
			Quantity = nextQuantity;
		}
		
		
		public void OnRemoveItemClick()
		{
			int currentQuantity = Quantity;
			int nextQuantity = currentQuantity - 1;
			
			// Quantity never drops below 1; at 1 the remove button leaves it at 1.
			if ( nextQuantity < 1 )
			{
				nextQuantity = 1;
			}
			
			Quantity = nextQuantity;
		}

		private int Quantity
		{
			get
			{
				// Reads the shared dialog node and returns 1 when the key is absent.
				return mPurchaseQuantityContext.GetValueOrElse( "purchasequantity", 1 );
			}
			set
			{
				log.Trace("Setting quantity to ", value);
				// The value is written to the shared node and mirrored to the offer's context,
				// then costs are recomputed; if the offer is no longer in the tree, only the
				// shared value changes.
				mPurchaseQuantityContext[ "purchasequantity" ] = value;
				
				Context itemContext = Context.Root.Exists( mFullContextPath ) as Context;
				
				if ( itemContext != null )
				{
					itemContext[ "purchasequantity" ] = value;
					
					UpdateCostData( itemContext );
				}
			}
		}
		
		
		private void UpdateCostData( Context context )
		{
			Context transactionContext = Context.Root.Get( PURCHASE_QUANTITY_CONTEXT_PATH );
			
			mMaxCanPurchase = mMaxAvailable;
			
			int transactionQuantity = Quantity;
			
			// Each allCost entry's quantity is the price of one purchased unit, so the total is
			// that price times the chosen amount; e.g. 25 per unit with 3 chosen writes
			// currentcost 75.
			Context costContext = context.Get("allCost");
			
			foreach( string costKey in costContext.Keys )
			{
				string contextPath = "cost." + costKey;
				
				Context cost = costContext.Get(costKey);
				
				// Total units at this cost
				int quantity = cost.GetValueOrElse( "quantity", 1 );

                 
				Context resource = cost.Get("type");

				string tag = resource.GetValueOrElse("tag", string.Empty);
				
				// This local only holds the division result below; the currentstock written later
				// is the player's instance.cur value.
				int currentStock = 100;
				
				// Retrieve player's current stock of this resource
				int resourceCurrentStock = resource.GetValueOrElse("instance.cur", 0);
				
				// Coins costs skip the capacity logic, and only their current stock and total are
				// published.
				if ( tag != "Coins" )
				{
				
					// Retrieve player's max of this resource
					int resourceMax = resource.GetValueOrElse("instance.max", 1);

                    // For Amber resources and for consumables, the player's current amount
                    // replaces the stored max as the capacity.
                    if (tag == "Resource" && cost.GetValueOrElse("type", string.Empty) == "Amber")
                    {
                        resourceMax = resourceCurrentStock;
                    }
                    if (tag == "Consumable")
                    {
                        resourceMax = resourceCurrentStock; 
                    }
                    if ( mLimitBulkByTransactionLimits )
                    {
                        // Integer division, e.g. a max of 250 at 100 per unit gives 2; a result of
                        // 0 still lets the cap fall only to 1.
                        currentStock = resourceMax / quantity;
                        log.Trace("Can purchase ", currentStock, " units at ", quantity, " ", tag, " with max ", resourceMax);

                        if (currentStock < mMaxCanPurchase)
                        {
                            mMaxCanPurchase = Math.Max(currentStock, 1);
                        }
                    }
				}
				
				// Results are written as cost.<key>.currentstock and cost.<key>.currentcost in the
				// shared dialog node.
				transactionContext[ contextPath + ".currentstock" ] = resourceCurrentStock;
				transactionContext[ contextPath + ".currentcost" ] = transactionQuantity * quantity;
			}

			// The published hard limit is the offer's normalised availability.
			transactionContext[ "hardlimit" ] = mMaxAvailable;
		}
		
		void UpdateQuantityLimitData( Context context )
		{
			// Starts at 1000 and falls to the smallest per-entry limit; with no contents entries
			// the shared purchaselimit stays 1000.
			int overallMax = 1000;
			
			Context contentsContext = context.Get("contents");
			
			foreach( string key in contentsContext.Keys )
			{
				Context contents = contentsContext.Get(key);
				
				// Total units in pack
				int quantity = contents.GetValueOrElse( "quantity", 1 );
				
				Context item = contents.Get("type");
                bool singleInstanced = false;

				// Gives how many more of this item the player can still hold; the division below
				// turns that into whole bundles.
				int currentStock = GameContextUtils.GetRemainingTillMax(item,out singleInstanced);
				

				// An entry with no room left forces the overall limit to 0, and later entries
				// cannot raise it, because only smaller values replace it.
				if ( currentStock <= 0 )
				{
					overallMax = 0;
					
					// Safety belt
					contents[ "purchaselimit" ] = 0;
				}
				else
				{
					
					// How many of these can the player buy (in this bundle)
					int limit = currentStock / quantity;
					// E.g. room for 7 with 3 per bundle gives 2, while room for 2 with 3 per
					// bundle gives 0, which also drives overallMax to 0.
					contents[ "purchaselimit" ] = limit;
					
					if ( limit < overallMax )
					{
						overallMax = limit;
					}
				}
			}
			
			Context r = Context.Root.Get( PURCHASE_QUANTITY_CONTEXT_PATH );
			
			r[ "purchaselimit" ] = overallMax;
		}

        /**
         * This function handles the display for the prereqs
         */
        private void DisplayPreReqs(string prerequisites, string typeName)
        {
            // clear the existing pre reqs
            ClearPreReqsList();

            // Dependencies come from DependencyUtils by type name; an empty tag means there is no
            // data and the list stays cleared.
            DependencyData data = DependencyUtils.GetDependencies(typeName);
            if (string.IsNullOrEmpty(data.Tag))
            {
                return;
            }
            for (int i = 0; i < data.RequirementsData.Count; i++)
            {
                // Blueprint requirements are left out of the displayed list.
                if (data.RequirementsData[i].Tag != "Blueprint")
                {
                    AddPreRequisite(data.RequirementsData[i]);
                }
            }

            // A single full reposition runs after all rows are added.
            m_ItemPrereqTable.FullReposition();
        }

        /**
         * This function handles the clearing of the list
         * used for the buttons
         */
        private void ClearPreReqsList()
        {
            // Iterates from the end, so removing entries does not shift the indices still to be
            // visited.
            if (mItemPreReqList.Count > 0)
            {
                for (int i = mItemPreReqList.Count - 1; i >= 0; --i)
                {
                    PrerequisiteItem itemDisplay = mItemPreReqList[i];
                    mItemPreReqList.Remove(itemDisplay);
                    NGUITools.Destroy(itemDisplay.gameObject);
                }
            }
        }

        /**
         * this assumes the item is created... this handles the formatting for the button
         */
        private void AddPreRequisite(RequirementData data)
        {
            var reqRowPrefab = m_PrereqItemPrefab;

            // If no depth has been set yet, it is computed from the whole dialog rather than from
            // the prerequisite table.
            if (mNextDepth == -1)
            {
                mNextDepth = NGUITools.CalculateNextDepth(gameObject);
            }
            var objRow = NGUITools.AddChild(m_ItemPrereqTable.gameObject, reqRowPrefab);
            NGUITools.AdjustDepth(objRow, mNextDepth);
            var itemDisplay = objRow.GetComponent<PrerequisiteItem>();
            // Only rows whose prefab carries a PrerequisiteItem are initialised and tracked in the
            // list.
            if (itemDisplay != null)
            {
                itemDisplay.Init(data);
                if (mItemPreReqList == null)
                {
                    mItemPreReqList = new List<PrerequisiteItem>();
                }
                mItemPreReqList.Add(itemDisplay);
            }
        }
        /**
         * this function is responsible for handling initial setup of the prereqs
         *
         */
        private void InitItemPrereqs(string itemContext)
        {
            // Get the final item type and see what it depends on
            var itemInfo = Context.Root.Get("objects." + itemContext);
            //test for completeItem path
            string basePath = string.Empty;
            // completedItem takes precedence over finalItemType; with neither, dependsOn and type
            // are read from the object root.
            if (itemInfo.Exists("completedItem") != null)
            {
                basePath = "completedItem.";
            }
            else if (itemInfo.Exists("finalItemType") != null)
            {
                basePath = "finalItemType.";
            }
            string dependsOn = itemInfo.GetValueOrElse(new StringBuilder().Append(basePath).Append("dependsOn").ToString(), string.Empty);
            string typeName = itemInfo.GetValueOrElse(new StringBuilder().Append(basePath).Append("type").ToString(), string.Empty);
            var testBaseItem = false;
            // test dependnets
            var dependents = dependsOn.Split(new char[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries);
            // dependsOn is split on commas with empty parts dropped, e.g. "a,,b" yields two
            // context paths, each looked up with Context.Root.Get.
            foreach (var dependent in dependents)
            {
                var dependentInfo = Context.Root.Get(dependent);
                // If any direct dependency itself depends on something containing Unobtainium, the
                // whole prerequisite panel is hidden.
                if (dependentInfo.GetValueOrElse("dependsOn", string.Empty).Contains("Unobtainium"))
                {
                    testBaseItem = true;
                    break;
                }
            }

            // Prerequisites show only when both dependsOn and type are set and neither level
            // mentions Unobtainium, and the panel appears only if at least one non-Blueprint row
            // was added.
            if (!string.IsNullOrEmpty(dependsOn) && !string.IsNullOrEmpty(typeName) && !dependsOn.Contains("Unobtainium") && !testBaseItem)
            {
                DisplayPreReqs(dependsOn, typeName);
                m_PrereqPrefab.SetActive(mItemPreReqList.Count > 0);

            }
            else
            {
                m_PrereqPrefab.SetActive(false);
            }
        }
		
		private void LoadPaperDoll( string hullType )
		{
			// Any earlier paper doll is destroyed first, so the container holds a single instance.
			if (mCurrentPaperDoll != null)
			{
				NGUITools.Destroy(mCurrentPaperDoll);
				mCurrentPaperDoll = null;
			}
			
			
			// The load result arrives through the OnHullLoaded callback, with hullType passed back
			// as its second argument.
			Singleton<DataManager>.Inst.Load<string>("GameAssets/UI/Prefabs/Shared/HullLayouts/Flipped/" + hullType + ".prefab",
                                            					(new Delegate<object, string>(OnHullLoaded)), hullType);
		}
		
		protected virtual void OnHullLoaded(object obj, string hullType)
		{
				var newHull = obj as GameObject;
				// The loaded prefab is instanced under the container and takes the container
				// widget's depth.
				var newPaperDoll = NGUITools.AddChild(m_PaperDollContainer.gameObject, newHull);
				NGUITools.AdjustDepth(newPaperDoll, m_PaperDollContainer.GetComponent<UIWidget>().depth);
				mCurrentPaperDoll = newPaperDoll;

				mLoadingGroup = mCurrentPaperDoll.GetComponent<HullSlotGroup>();
				if (mLoadingGroup != null)
				{
					// Mark paperdoll as such
					mLoadingGroup.PaperDoll = true;
					UITextureComponent textureComponent = mLoadingGroup.LayoutImage.GetComponent<UITextureComponent>();
					if(textureComponent != null)
					{
						// Binds the layout texture to the hull object's layoutPath; e.g. for hull
						// type X the root path is [/objects.X.layoutPath].
						textureComponent.SetRootPath(new StringBuilder().Append("[/objects.").Append(hullType).Append(".layoutPath]").ToString());
					}
					//set depth
					mLoadingGroup.NextAvailDepth = NGUITools.CalculateNextDepth(gameObject);

					//initialize empty paperdoll
					mLoadingGroup.InitPaperDollWithEmptySlots();
				}
		}
	}//END Class
}//END Namespace
